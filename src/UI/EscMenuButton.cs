/*
 * Adds one extra entry to the game's escape menu by cloning the menu's settings button and placing
 * the copy right after it. Clicking the copy toggles the PingMaker settings window. Harmony
 * postfixes on Menu.Start and Menu.Update both call EnsureButton, and the static s_buttonObj makes
 * each call after a clone return early. If Unity destroys the clone, the reference compares equal
 * to null, so the next Update builds a new one.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PingMaker.UI
{
    public static class EscMenuButton
    {
        /// <summary>
        /// Static, so one clone reference is shared by both patches and by every Menu instance.
        /// </summary>
        private static GameObject s_buttonObj;

        public static void EnsureButton(Menu menu)
        {
            if (menu == null || menu.m_settingsButton == null) return;

            if (s_buttonObj != null) return;

            Transform menuParent = menu.m_settingsButton.transform.parent;
            if (menuParent == null) return;

            try
            {
                // Cloning the settings button copies its visuals and layout components, so the new
                // entry matches the menu's style.
                s_buttonObj = Object.Instantiate(menu.m_settingsButton.gameObject, menuParent);
                s_buttonObj.name = "PingMaker_MenuButton";

                int siblingIdx = menu.m_settingsButton.transform.GetSiblingIndex();
                s_buttonObj.transform.SetSiblingIndex(siblingIdx + 1);

                Button btn = s_buttonObj.GetComponent<Button>();
                if (btn != null)
                {
                    // A fresh event drops the listeners copied from the settings button, so a
                    // click only toggles the PingMaker window.
                    btn.onClick = new Button.ButtonClickedEvent();
                    btn.onClick.AddListener(() => PingSettingsGUI.Instance?.Toggle());
                }

                var behaviours = s_buttonObj.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    // Matches the type name in any letter case; Destroy takes effect at the end of
                    // the frame.
                    if (behaviours[i] != null && behaviours[i].GetType().Name.ToLower().Contains("localize"))
                    {
                        Object.Destroy(behaviours[i]);
                    }
                }

                // TextMeshPro is tried first, and legacy Text only when no TMP_Text exists among
                // the children, inactive ones included.
                var tmpText = s_buttonObj.GetComponentInChildren<TMP_Text>(true);
                if (tmpText != null)
                {
                    tmpText.text = "ᚱ PingMaker";
                }
                else
                {
                    var text = s_buttonObj.GetComponentInChildren<Text>(true);
                    if (text != null)
                    {
                        text.text = "ᚱ PingMaker";
                    }
                }

                if (menu.menuEntriesParent != null)
                {
                    // Forces the layout group to position the inserted entry now rather than on a
                    // later layout pass.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(menu.menuEntriesParent);
                }

                PingMakerPlugin.Log.LogInfo("[PingMaker] Кнопка настроек успешно добавлена в ESC меню.");
            }
            catch (System.Exception ex)
            {
                // s_buttonObj may already hold the partly set-up clone here, and later calls then
                // return early without retrying.
                PingMakerPlugin.Log.LogWarning($"[PingMaker] Не удалось добавить кнопку в ESC меню: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(Menu), "Start")]
        private static class Menu_Start_Patch
        {
            private static void Postfix(Menu __instance)
            {
                EnsureButton(__instance);
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        private static class Menu_Update_Patch
        {
            private static void Postfix(Menu __instance)
            {
                // Runs every frame, so it stays cheap by returning early once the clone exists.
                EnsureButton(__instance);
            }
        }
    }
}
