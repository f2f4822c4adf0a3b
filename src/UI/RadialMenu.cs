/*
 * Shows a ring of colour swatches, one for each `PlayerColors.Palette` entry, so the player can
 * choose a personal ping colour. `Awake` builds the UI once and hides it. `Open` places the ring
 * at a screen point and preselects the stored colour. While the menu is open, `Update` turns the
 * mouse angle around that point into a hovered sector. `ConfirmSelection` either rejects a colour
 * another player holds, or writes it to config, saves, broadcasts it and reports it, and then
 * closes the menu. The fields `m_isOpen`, `m_hoveredIndex`, `m_centerPos` and `m_sectors` carry
 * state between these calls, so `Open` must come before `Update` and `ConfirmSelection` act on a
 * sector.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PingMaker.Configuration;
using PingMaker.Core;
using PingMaker.Network;
using PingMaker.Visuals;

namespace PingMaker.UI
{
    /// <summary>
    /// Секторное колесо выбора цвета личного маячка с точной геометрией ПКМ,
    /// живым HUD-меню, центром и цветовыми подписями секторов.
    /// </summary>
    public class RadialMenu : MonoBehaviour
    {
        /// <summary>
        /// Set in `Awake`, so it points at the most recently awakened instance.
        /// </summary>
        public static RadialMenu Instance { get; private set; }

        private bool m_isOpen;
        private int m_hoveredIndex = -1;

        private Vector2 m_centerPos;
        private Vector2 m_openMousePos;

        private GameObject m_menuRoot;
        private CanvasGroup m_canvasGroup;

        private Text m_centerTitle;
        private Text m_centerPlayerName;
        private Text m_centerColorLabel;

        private readonly List<ColorSectorItem> m_sectors = new List<ColorSectorItem>();

        public bool IsOpen => m_isOpen;

        /// <summary>
        /// Creates the menu only when none exists. `AddComponent` runs `Awake` at once, which
        /// already assigns `Instance` and builds the UI before the assignment below repeats it.
        /// </summary>
        public static void EnsureExists(Transform parent)
        {
            if (Instance != null) return;
            var go = new GameObject("PingMaker_RadialMenu");
            go.transform.SetParent(parent, false);
            Instance = go.AddComponent<RadialMenu>();
        }

        /// <summary>
        /// The UI is built before `Hide`, so `m_menuRoot` exists and the menu starts closed.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            BuildUI();
            Hide();
        }

        /// <summary>
        /// Sectors are added in palette order, so `m_sectors[i].Index` equals `i`. `Update`,
        /// `UpdateHover` and `ConfirmSelection` use the hovered index directly as a list position.
        /// </summary>
        private void BuildUI()
        {
            m_menuRoot = new GameObject("ColorMenuContainer", typeof(RectTransform), typeof(CanvasGroup));
            m_menuRoot.transform.SetParent(transform, false);
            var rt = m_menuRoot.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(400, 400);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            m_canvasGroup = m_menuRoot.GetComponent<CanvasGroup>();

            var outerObj = new GameObject("OuterRing", typeof(RectTransform), typeof(Image));
            outerObj.transform.SetParent(m_menuRoot.transform, false);
            outerObj.GetComponent<RectTransform>().sizeDelta = new Vector2(300, 300);
            outerObj.GetComponent<Image>().sprite = ProceduralIcons.GetColorPaletteRingSprite();

            // One font object is shared by all three centre labels.
            var font = Font.CreateDynamicFontFromOSFont("Arial", 14);

            var centerObj = new GameObject("CenterDisplay", typeof(RectTransform));
            centerObj.transform.SetParent(m_menuRoot.transform, false);
            var centerRt = centerObj.GetComponent<RectTransform>();
            centerRt.sizeDelta = new Vector2(160, 120);
            centerRt.anchoredPosition = Vector2.zero;

            var titleObj = new GameObject("Title", typeof(RectTransform), typeof(Text), typeof(Outline));
            titleObj.transform.SetParent(centerObj.transform, false);
            var titleRt = titleObj.GetComponent<RectTransform>();
            titleRt.sizeDelta = new Vector2(160, 18);
            titleRt.anchoredPosition = new Vector2(0, 26);
            m_centerTitle = titleObj.GetComponent<Text>();
            m_centerTitle.font = font;
            m_centerTitle.fontSize = 11;
            m_centerTitle.fontStyle = FontStyle.Normal;
            m_centerTitle.alignment = TextAnchor.MiddleCenter;
            m_centerTitle.text = "ЛИЧНЫЙ ЦВЕТ";
            m_centerTitle.color = new Color(0.8f, 0.85f, 0.9f, 0.8f);
            titleObj.GetComponent<Outline>().effectColor = Color.black;

            var pNameObj = new GameObject("PlayerName", typeof(RectTransform), typeof(Text), typeof(Outline));
            pNameObj.transform.SetParent(centerObj.transform, false);
            var pNameRt = pNameObj.GetComponent<RectTransform>();
            pNameRt.sizeDelta = new Vector2(160, 24);
            pNameRt.anchoredPosition = new Vector2(0, 4);
            m_centerPlayerName = pNameObj.GetComponent<Text>();
            m_centerPlayerName.font = font;
            m_centerPlayerName.fontSize = 15;
            m_centerPlayerName.fontStyle = FontStyle.Bold;
            m_centerPlayerName.alignment = TextAnchor.MiddleCenter;
            // Placeholder text that `Open` replaces with the local player's name when a player
            // exists.
            m_centerPlayerName.text = "Викинг";
            m_centerPlayerName.color = Color.yellow;
            pNameObj.GetComponent<Outline>().effectColor = Color.black;

            var colNameObj = new GameObject("ColorName", typeof(RectTransform), typeof(Text), typeof(Outline));
            colNameObj.transform.SetParent(centerObj.transform, false);
            var colNameRt = colNameObj.GetComponent<RectTransform>();
            colNameRt.sizeDelta = new Vector2(160, 20);
            colNameRt.anchoredPosition = new Vector2(0, -20);
            m_centerColorLabel = colNameObj.GetComponent<Text>();
            m_centerColorLabel.font = font;
            m_centerColorLabel.fontSize = 12;
            m_centerColorLabel.fontStyle = FontStyle.Bold;
            m_centerColorLabel.alignment = TextAnchor.MiddleCenter;
            // Placeholder text that `UpdateHover` replaces with the hovered colour's name whenever
            // the index is in range.
            m_centerColorLabel.text = "Жёлтый";
            m_centerColorLabel.color = Color.white;
            colNameObj.GetComponent<Outline>().effectColor = Color.black;

            // Each swatch centre sits 105 units from the menu centre.
            float radius = 105f;
            int count = PlayerColors.Palette.Length;
            // Sector width in degrees, for example 45 for an eight-colour palette. `Update`
            // recomputes the same width from `m_sectors.Count`, so both places must stay in step.
            float anglePerSector = 360f / count;

            var swatchSprite = ProceduralIcons.GetColorCircleSprite();
            var checkSprite = ProceduralIcons.GetCheckmarkSprite();

            for (int i = 0; i < count; i++)
            {
                var def = PlayerColors.Palette[i];

                // Sector 0 sits at the top (90°), and later indices step clockwise. With 8
                // colours, i = 2 gives 0°, which puts the swatch at (105, 0) on the right.
                float angleDeg = 90f - (i * anglePerSector);
                float angleRad = angleDeg * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
                var pos = dir * radius;

                var itemObj = new GameObject("Color_" + def.Name, typeof(RectTransform), typeof(Image));
                itemObj.transform.SetParent(m_menuRoot.transform, false);
                var itemRt = itemObj.GetComponent<RectTransform>();
                itemRt.sizeDelta = new Vector2(46, 46);
                itemRt.anchoredPosition = pos;

                var img = itemObj.GetComponent<Image>();
                img.sprite = swatchSprite;
                img.color = def.Color;

                var checkObj = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
                checkObj.transform.SetParent(itemObj.transform, false);
                var checkRt = checkObj.GetComponent<RectTransform>();
                checkRt.sizeDelta = new Vector2(26, 26);
                checkRt.anchoredPosition = Vector2.zero;
                var checkImg = checkObj.GetComponent<Image>();
                checkImg.sprite = checkSprite;
                checkImg.color = Color.black;
                // All checkmarks start hidden, and `RefreshCheckmarks` shows the one for the
                // active colour.
                checkObj.SetActive(false);

                var item = new ColorSectorItem
                {
                    Index = i,
                    Definition = def,
                    Rect = itemRt,
                    CircleImage = img,
                    CheckmarkImage = checkImg,
                    Direction = dir
                };
                m_sectors.Add(item);
            }
        }

        /// <summary>
        /// The mouse position at open time is stored so that `Update` can ignore small movements.
        /// The hovered index starts at the stored `ActiveColorIndex`, so confirming without moving
        /// keeps the current colour.
        /// </summary>
        public void Open(Vector2 screenCenter)
        {
            m_isOpen = true;
            m_centerPos = screenCenter;
            m_openMousePos = Input.mousePosition;
            m_hoveredIndex = ModConfig.ActiveColorIndex.Value;

            var rt = m_menuRoot.GetComponent<RectTransform>();
            if (PingManagerUI.Instance != null)
            {
                // The null camera treats the canvas as screen-space overlay. If the conversion
                // fails, or there is no `PingManagerUI`, the screen point is used directly as a
                // position.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(PingManagerUI.Instance.CanvasRect, screenCenter, null, out var localPos))
                {
                    rt.anchoredPosition = localPos;
                }
                else
                {
                    rt.position = screenCenter;
                }
            }
            else
            {
                rt.position = screenCenter;
            }

            if (Player.m_localPlayer != null)
            {
                m_centerPlayerName.text = Player.m_localPlayer.GetPlayerName();
            }

            // Alpha is reset to 1 each time the menu opens.
            m_menuRoot.SetActive(true);
            m_canvasGroup.alpha = 1f;

            // Checkmarks are refreshed before the hover highlight, and `UpdateHover` also rewrites
            // the centre labels and colours for the preselected sector.
            RefreshCheckmarks();
            UpdateHover(m_hoveredIndex);
        }

        /// <summary>
        /// The null check skips `SetActive` when the root has not been built.
        /// </summary>
        public void Hide()
        {
            m_isOpen = false;
            if (m_menuRoot != null) m_menuRoot.SetActive(false);
        }

        /// <summary>
        /// Does nothing but close when the hovered sector is invalid or already the active colour.
        /// The network ownership check runs before any config write, so a rejected colour leaves
        /// the settings unchanged. The menu always ends closed.
        /// </summary>
        public void ConfirmSelection()
        {
            if (m_hoveredIndex >= 0 && m_hoveredIndex < m_sectors.Count)
            {
                var newDef = m_sectors[m_hoveredIndex].Definition;
                if (ModConfig.ActiveColorIndex.Value != newDef.Id)
                {
                    // NETWORK COLOR LOCK CHECK
                    if (NetworkSync.IsColorTakenByOtherPlayer(newDef.Color, newDef.Id, out string takenBy))
                    {
                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                                $"<color=#FF5555>К сожалению, цвет {newDef.Name} уже занят игроком {takenBy}!</color>\nВыберите другой цвет.", 
                                0, null);
                        }
                        Hide();
                        return;
                    }

                    // Config is updated and saved before broadcasting, so the broadcast and the
                    // map update see the new colour.
                    ModConfig.ActiveColorIndex.Value = newDef.Id;
                    ModConfig.CustomPlayerColor.Value = newDef.Color;
                    // The hex setting is written only when it exists. It is the RGB form without
                    // alpha, for example "FF0000" for pure red.
                    if (ModConfig.CustomColorHex != null)
                    {
                        ModConfig.CustomColorHex.Value = ColorUtility.ToHtmlStringRGB(newDef.Color);
                    }
                    ModConfig.Save();
                    
                    NetworkSync.BroadcastLocalPlayerColor();

                    if (Minimap.instance != null)
                    {
                        PlayerMapTracker.UpdateLocalPlayer(Minimap.instance);
                    }

                    if (Player.m_localPlayer != null)
                    {
                        // The hex string goes into rich-text colour tags, so both the tag and the
                        // colour name appear in the chosen colour.
                        string hex = ColorUtility.ToHtmlStringRGB(newDef.Color);
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, 
                            $"<color=#{hex}>[PingMaker]</color> Ваш личный цвет пинга: <color=#{hex}><b>{newDef.Name}</b></color>", 
                            0, null);
                    }

                    PingMakerPlugin.Log.LogInfo($"[PingMaker] Выбран личный цвет через колесо: {newDef.Name} ({newDef.Color})");
                }
            }
            Hide();
        }

        public Color GetActiveChosenColor()
        {
            return PlayerColors.GetActiveColor();
        }

        /// <summary>
        /// Shows the checkmark only on the sector whose `Index` matches the stored
        /// `ActiveColorIndex`.
        /// </summary>
        private void RefreshCheckmarks()
        {
            int activeIdx = ModConfig.ActiveColorIndex.Value;
            for (int i = 0; i < m_sectors.Count; i++)
            {
                bool isActive = m_sectors[i].Index == activeIdx;
                m_sectors[i].CheckmarkImage.gameObject.SetActive(isActive);
            }
        }

        /// <summary>
        /// The hover changes only after the mouse has moved more than 32 px from where it was at
        /// open and is more than 22 px from the centre. Otherwise the preselected sector stays.
        /// </summary>
        private void Update()
        {
            if (!m_isOpen) return;

            Vector2 currentMousePos = Input.mousePosition;
            Vector2 mouseDeltaFromOpen = currentMousePos - m_openMousePos;
            Vector2 relativeToCenter = currentMousePos - m_centerPos;

            if (mouseDeltaFromOpen.magnitude > 32f && relativeToCenter.magnitude > 22f)
            {
                float angleRad = Mathf.Atan2(relativeToCenter.y, relativeToCenter.x);
                float angleDeg = angleRad * Mathf.Rad2Deg;

                float northBasedAngle = (90f - angleDeg + 360f) % 360f;
                float sectorAngle = 360f / m_sectors.Count;
                // Adding half a sector centres each sector on its swatch, and the modulo wraps the
                // top back to 0. With 8 sectors, mouse to the right gives north angle 90, (90 +
                // 22.5) / 45 = 2.5, so index 2. North angle 350 gives 8.28, floor 8, and 8 % 8 =
                // 0.
                int index = Mathf.FloorToInt((northBasedAngle + (sectorAngle * 0.5f)) / sectorAngle) % m_sectors.Count;

                if (index != m_hoveredIndex)
                {
                    UpdateHover(index);
                }
            }
        }

        /// <summary>
        /// Enlarges only the hovered swatch (×1.35) and resets all others to scale 1. When the
        /// index is in range, it tints the player name and colour label with the hovered colour.
        /// </summary>
        private void UpdateHover(int index)
        {
            m_hoveredIndex = index;

            for (int i = 0; i < m_sectors.Count; i++)
            {
                var sec = m_sectors[i];
                if (i == index)
                {
                    sec.Rect.localScale = Vector3.one * 1.35f;
                }
                else
                {
                    sec.Rect.localScale = Vector3.one;
                }
            }

            if (index >= 0 && index < m_sectors.Count)
            {
                var sec = m_sectors[index];
                m_centerColorLabel.text = sec.Definition.Name;
                m_centerColorLabel.color = sec.Definition.Color;
                m_centerPlayerName.color = sec.Definition.Color;
            }
        }

        /// <summary>
        /// Per-swatch record built once in `BuildUI` and kept in palette order.
        /// </summary>
        private class ColorSectorItem
        {
            public int Index;
            public PlayerColorDefinition Definition;
            public RectTransform Rect;
            public Image CircleImage;
            public Image CheckmarkImage;
            public Vector2 Direction;
        }
    }
}
