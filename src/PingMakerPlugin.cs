/*
 * Boots the mod: Awake binds the settings, then applies the Harmony patches of this assembly, and
 * the nested patch classes hook into the game. Game.Start brings up network RPCs and the UI,
 * radial menu, settings and input singletons, Game.OnDestroy resets network state, and local spawn
 * and peer-info events send the local player's colour. Other patches block the alternate attack or
 * player input while ping UI needs it, free the cursor while a menu is open, and refresh map pins
 * and player icons after the minimap's own updates.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PingMaker.Core;
using PingMaker.UI;
using PingMaker.Configuration;
using PingMaker.Network;
using PingMaker.Visuals;

namespace PingMaker
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class PingMakerPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.author.pingmaker";
        public const string ModName = "PingMaker";
        public const string ModVersion = "1.2.4";

        public static PingMakerPlugin Instance { get; private set; }
        /// <summary>
        /// Reading Log before Awake has set Instance throws a NullReferenceException, since it
        /// dereferences Instance.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;

        private Harmony m_harmony;

        void Awake()
        {
            Instance = this;

            // Регистрация нативных конфигураций
            ModConfig.Init(Config);

            // Settings are bound before PatchAll, so patched methods that read ModConfig find the
            // entries already created. The Harmony id is ModGUID, which UnpatchSelf uses to remove
            // just this mod's patches.
            m_harmony = new Harmony(ModGUID);
            m_harmony.PatchAll();

            Log.LogInfo($"[PingMaker] Мод v{ModVersion} успешно инициализирован.");
        }

        void OnDestroy()
        {
            // The null-conditional covers the case where Awake never got as far as creating the
            // Harmony instance.
            m_harmony?.UnpatchSelf();
        }

        // ======================================================================
        // Harmony патчи
        // ======================================================================

        [HarmonyPatch(typeof(Game), "Start")]
        static class GameStartPatch
        {
            /// <summary>
            /// Runs after Game.Start. RegisterRPC comes first, and PingManagerUI must exist before
            /// RadialMenu because the radial menu is parented to its transform. Any exception is
            /// logged rather than rethrown, so a failure here does not escape into the game's
            /// start.
            /// </summary>
            static void Postfix()
            {
                try
                {
                    NetworkSync.RegisterRPC();

                    PingManagerUI.EnsureExists();
                    if (PingManagerUI.Instance != null)
                    {
                        RadialMenu.EnsureExists(PingManagerUI.Instance.transform);
                    }

                    PingSettingsGUI.EnsureExists();
                    PingController.EnsureExists();

                    Log.LogInfo("[PingMaker] Системы UI, настроек, ввода и сетевой синхронизации запущены.");
                }
                catch (Exception ex)
                {
                    Log.LogError($"[{ModName}] Ошибка при инициализации в Game.Start: {ex}");
                }
            }
        }

        [HarmonyPatch(typeof(Game), "OnDestroy")]
        static class GameDestroyPatch
        {
            static void Prefix()
            {
                // As a prefix this resets network state before Game.OnDestroy runs.
                NetworkSync.Reset();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class PlayerOnSpawnedPatch
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's spawn triggers this; it sends its own colour first and
                // then asks the others for theirs.
                if (__instance == Player.m_localPlayer)
                {
                    NetworkSync.BroadcastLocalPlayerColor();
                    NetworkSync.RequestAllPlayerColors();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        static class ZNetPeerInfoPatch
        {
            /// <summary>
            /// Every peer-info RPC resends the local colour once a local player exists, so a newly
            /// joined peer receives it; before that, the spawn patch sends it.
            /// </summary>
            static void Postfix()
            {
                if (Player.m_localPlayer != null)
                {
                    NetworkSync.BroadcastLocalPlayerColor();
                }
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        static class SuppressAltAttackOnPingPatch
        {
            /// <summary>
            /// The ref parameters change the arguments SetControls itself receives, so while a ping
            /// suppresses the alternate attack both the press and the hold reach it as false.
            /// </summary>
            static void Prefix(ref bool secondaryAttack, ref bool secondaryAttackHold)
            {
                if (PingController.Instance != null && PingController.Instance.IsSuppressingAltAttack)
                {
                    secondaryAttack = false;
                    secondaryAttackHold = false;
                }
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        static class SuppressPlayerInputWhenSettingsOpenPatch
        {
            /// <summary>
            /// Overwrites TakeInput's return value after it runs, so while the settings window is
            /// open the player controller sees no input.
            /// </summary>
            static void Postfix(ref bool __result)
            {
                if (PingSettingsGUI.IsOpen)
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        static class GameCameraUpdateMouseCapturePatch
        {
            /// <summary>
            /// While the settings window or the colour wheel is open, returning false skips the
            /// camera's own capture logic, so it cannot re-lock the cursor. The cursor is unlocked
            /// and shown on every call instead.
            /// </summary>
            static bool Prefix()
            {
                if (PingSettingsGUI.IsOpen || (RadialMenu.Instance != null && RadialMenu.Instance.IsOpen))
                {
                    ZCursor.LockState = CursorLockMode.None;
                    ZCursor.Show();
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        static class MinimapUpdatePinsPatch
        {
            /// <summary>
            /// Runs after each Minimap.UpdatePins, so pin colours and player icons are reapplied on
            /// top of the game's own pin refresh.
            /// </summary>
            static void Postfix()
            {
                // Динамическое обновление цвета пинов на карте (Map Pins Color Sync)
                PingManagerUI.Instance?.UpdateMapPinsColor();

                if (Minimap.instance != null)
                {
                    PlayerMapTracker.UpdateMinimap(Minimap.instance);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePlayerMarker")]
        static class MinimapUpdatePlayerMarkerPatch
        {
            /// <summary>
            /// Runs after the game's own local marker update, so the tracker's changes are applied
            /// on top of it.
            /// </summary>
            static void Postfix()
            {
                if (Minimap.instance != null)
                {
                    PlayerMapTracker.UpdateLocalPlayer(Minimap.instance);
                }
            }
        }
    }
}
