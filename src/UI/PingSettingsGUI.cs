/*
 * Shows a settings window for the ping features, drawn with Unity's immediate-mode GUI. Update
 * watches the open and close keys, keeps the cursor unlocked while the window is shown, and
 * catches the next key press while a rebind is pending. OnGUI builds the styles once and redraws
 * the window every frame through DrawWindowContents. Most controls write straight into ModConfig
 * entries as they change, and Close saves them to disk. Color choices go through TryApplyPreset or
 * TryApplyCustomColor, which refuse any color NetworkSync reports as used by another player;
 * otherwise they save, broadcast the color and refresh the map.
 */
using System;
using PingMaker.Configuration;
using PingMaker.Core;
using PingMaker.Network;
using PingMaker.Visuals;
using UnityEngine;

namespace PingMaker.UI
{
    /// <summary>
    /// A single component that lives on its own persistent GameObject. The open flag and the rebind
    /// flag together decide what Update and OnGUI do each frame.
    /// </summary>
    public class PingSettingsGUI : MonoBehaviour
    {
        /// <summary>
        /// Set both by EnsureExists and by Awake, so a component added in any other way also
        /// becomes the instance.
        /// </summary>
        public static PingSettingsGUI? Instance { get; private set; }
        /// <summary>
        /// Reports false while no instance exists, so callers can check it before EnsureExists has
        /// run.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance.m_isOpen;

        /// <summary>
        /// Gates all drawing in OnGUI and all cursor handling in Update.
        /// </summary>
        private bool m_isOpen;
        /// <summary>
        /// True while a rebind is pending. It is cleared when a key is captured, when the rebind
        /// button is clicked again, and by both Open and Close.
        /// </summary>
        private bool m_isRebinding;

        /// <summary>
        /// Holds the window position between frames. GUI.Window returns the dragged rectangle, and
        /// OnGUI stores it back here.
        /// </summary>
        private Rect m_windowRect;
        private Vector2 m_scrollPosition;

        /// <summary>
        /// When not null, a red notice is drawn for 8 seconds after the time stamped in
        /// m_duplicateWarningTime. Both apply methods clear it on success.
        /// </summary>
        private string? m_duplicateWarning;
        private float m_duplicateWarningTime;

        /// <summary>
        /// Shows or hides the HSV and hex block beneath the palette. It stays set across Close and
        /// Open.
        /// </summary>
        private bool m_showCustomColorTool;

        // Стили GUI из аутентичных средневековых скандинавских элементов
        private Font? m_valheimFont;
        /// <summary>
        /// Every style starts as null and is built on the first OnGUI call, because GUI.skin can
        /// only be read inside OnGUI.
        /// </summary>
        private GUIStyle? m_windowStyle;
        private GUIStyle? m_headerStyle;
        private GUIStyle? m_buttonStyle;
        private GUIStyle? m_rebindButtonStyle;
        private GUIStyle? m_previewBoxStyle;
        private GUIStyle? m_labelStyle;
        private GUIStyle? m_toggleStyle;
        private GUIStyle? m_saveButtonStyle;

        // Состояние HSV / Hex пипетки
        private string m_hexInputString = "";
        /// <summary>
        /// The picker's working color, kept as both HSV parts and RGB. Any edit updates all of
        /// them, and none of them reaches ModConfig until TryApplyCustomColor succeeds.
        /// </summary>
        private float m_hue = 0.1f;
        private float m_sat = 0.9f;
        private float m_val = 0.95f;
        private Color m_pickerColor = new Color(1.0f, 0.85f, 0.1f);

        /// <summary>
        /// Creates the window host on first use and does nothing if an instance already exists.
        /// DontDestroyOnLoad keeps the object alive through scene loads, so settings stay reachable
        /// after the world changes.
        /// </summary>
        public static void EnsureExists()
        {
            if (Instance != null) return;
            var go = new GameObject("PingMaker_SettingsGUI");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<PingSettingsGUI>();
        }

        /// <summary>
        /// Sizes the window to fit the current screen and centers it. Open repeats this, so a
        /// change in resolution takes effect the next time the window opens.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            // Высота строго адаптируется под монитор пользователя, чтобы слайдеры и кнопки сохранений были видны!
            float targetW = 550f;
            // The height is capped at 840 and leaves a 40-pixel margin. On a 1080-pixel screen it
            // is 840 with the top edge at y 120. On a 720-pixel screen it is 680 with the top edge
            // at 20. The width of 550 on a 1920-pixel screen places the left edge at x 685.
            float targetH = Mathf.Min(840f, Screen.height - 40f);
            m_windowRect = new Rect((Screen.width - targetW) * 0.5f, (Screen.height - targetH) * 0.5f, targetW, targetH);
        }

        /// <summary>
        /// Runs every frame even when the window is closed, because the settings key is the only
        /// way to open it.
        /// </summary>
        private void Update()
        {
            // Глобальная клавиша открытия окна настроек
            if (Input.GetKeyDown(ModConfig.SettingsKey.Value))
            {
                // Toggle goes through Open or Close, and both clear m_isRebinding. So a press of
                // the settings key during a rebind closes the window and is never taken as the new
                // ping key.
                Toggle();
            }
            else if (m_isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                // Close clears m_isRebinding before the rebind block below runs, so Escape during
                // a rebind closes the window and leaves the old ping key in place.
                Close();
            }

            // Поддерживаем захват курсора мыши для кликов
            if (m_isOpen)
            {
                // This runs every frame, not only in Open, so the cursor stays unlocked and
                // visible for as long as the window is shown.
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }

            // Ожидание нажатия новой клавиши для переназначения
            if (m_isRebinding)
            {
                // Checks every KeyCode in enum order and takes the first one that went down this
                // frame. Mouse buttons other than the left one can therefore be bound too.
                var keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
                foreach (var kc in keys)
                {
                    // The left button is skipped: it clicks the window's controls, and a click on
                    // the rebinding button cancels.
                    if (Input.GetKeyDown(kc) && kc != KeyCode.None && kc != KeyCode.Mouse0)
                    {
                        // Escape ends the rebind without assigning anything. Any other key is
                        // stored and saved at once, without waiting for Close.
                        if (kc != KeyCode.Escape)
                        {
                            ModConfig.PingKey.Value = kc;
                            ModConfig.Save();
                            if (Player.m_localPlayer != null)
                            {
                                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "[PingMaker] Клавиша пинга назначена на: <b>" + FormatKeyCodeName(kc) + "</b>");
                            }
                        }
                        // Cleared after the first matching key, whether it was bound or rejected,
                        // so each rebind takes exactly one press.
                        m_isRebinding = false;
                        break;
                    }
                }
            }
        }

        public void Toggle()
        {
            if (m_isOpen) Close();
            else Open();
        }

        /// <summary>
        /// Resets the transient state and loads the active color into the picker. After that the
        /// HSV sliders, the hex field and the working color all start from what is currently in
        /// use.
        /// </summary>
        public void Open()
        {
            m_isOpen = true;
            m_isRebinding = false;
            m_duplicateWarning = null;

            // Выгружаем актуальный цвет в пипетку при открытии
            var currentCol = PlayerColors.GetActiveColor();
            m_pickerColor = currentCol;
            // RGBToHSV writes straight into the three fields, which keeps the sliders in step with
            // m_pickerColor.
            Color.RGBToHSV(currentCol, out m_hue, out m_sat, out m_val);
            m_hexInputString = ColorUtility.ToHtmlStringRGB(currentCol);

            // Высота окна подстраивается по текущему разрешению монитора игрока!
            float targetW = 550f;
            float targetH = Mathf.Min(840f, Screen.height - 40f);
            m_windowRect = new Rect((Screen.width - targetW) * 0.5f, (Screen.height - targetH) * 0.5f, targetW, targetH);

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        /// <summary>
        /// Saves config on every close, whether the close came from the save button, Escape or the
        /// settings key. Slider and toggle edits written in DrawWindowContents reach disk here.
        /// </summary>
        public void Close()
        {
            m_isOpen = false;
            m_isRebinding = false;

            // The cursor is locked again only in play and only if no game menu, inventory or map
            // is open. If one is, the cursor stays free for that screen.
            if (Player.m_localPlayer != null && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen())
            {
                ZCursor.LockState = CursorLockMode.Locked;
                ZCursor.Hide();
            }

            ModConfig.Save();
        }

        /// <summary>
        /// Unity may call OnGUI several times a frame, once per GUI event. The null checks in
        /// InitStyles keep style creation to the first call.
        /// </summary>
        private void OnGUI()
        {
            if (!m_isOpen) return;

            // Must run before the window is drawn, because DrawWindowContents dereferences the
            // styles with the null-forgiving operator.
            InitStyles();

            // Очищаем любые внешние цветовые фильтры перед рисованием окна
            GUI.color = Color.white;
            // Resets the global tints, so a color left by another OnGUI caller does not tint this
            // window. The helpers below restore their own tints after each colored button.
            GUI.backgroundColor = Color.white;

            // The first argument is the window's fixed IMGUI id. The returned rectangle carries
            // any drag done through GUI.DragWindow inside DrawWindowContents.
            m_windowRect = GUI.Window(984321, m_windowRect, DrawWindowContents, "ᚱ • НАСТРОЙКИ PINGMAKER • ᛉ", m_windowStyle);
        }

        /// <summary>
        /// Lays out the whole window top to bottom. Section 1 holds the ping key, section 2 the
        /// color, section 3 display timing and toggles, and section 4 audio. All of it sits inside
        /// a scroll view, so a short window can still reach every control. The save button stays
        /// outside the scroll view and remains visible.
        /// </summary>
        private void DrawWindowContents(int windowID)
        {
            GUILayout.Space(2f);

            // Шмуцтитул в стиле классических каменных надписей
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("<color=#D8CFBE>« Личные метки, подсветка и трекеры карты »</color>", m_labelStyle!);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);

            // ExpandHeight lets the scroll view take whatever height is left between the subtitle
            // and the save button.
            m_scrollPosition = GUILayout.BeginScrollView(m_scrollPosition, GUILayout.ExpandHeight(true));

            // =========================================================
            // СЕКЦИЯ 1: КЛАВИША
            // =========================================================
            GUILayout.Label("  ᚠ  1. КЛАВИША БЫСТРОГО ПИНГА", m_headerStyle!);
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Текущая клавиша:", m_labelStyle!, GUILayout.Width(130f));

            // While a rebind is pending the button shows a prompt in the rebind style; otherwise
            // it shows the current key's readable name.
            string bindText = m_isRebinding ? ">>> ᛉ НАЖМИТЕ КНОПКУ МЫШИ / КЛАВИАТУРЫ ᛉ <<<" : "[ ᚱ  " + FormatKeyCodeName(ModConfig.PingKey.Value) + "  ᚱ ]";
            var bindStyle = m_isRebinding ? m_rebindButtonStyle : m_buttonStyle;
            // IMGUI buttons fire on mouse release. The press that started rebinding is therefore
            // already past, and only the next press other than the left button is captured.
            // Clicking again cancels.
            if (GUILayout.Button(bindText, bindStyle!, GUILayout.Height(34f)))
            {
                // A click flips the flag, so it both starts and cancels a rebind. The key itself
                // is caught in Update, not here.
                m_isRebinding = !m_isRebinding;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);

            // =========================================================
            // СЕКЦИЯ 2: ЦВЕТ ИГРОКА И ПАЛИТРА ПРЕСЕТОВ
            // =========================================================
            GUILayout.Label("  ᛟ  2. ЛИЧНЫЙ ЦВЕТ ВИКИНГА (МЕТКИ И КАРТА)", m_headerStyle!);
            GUILayout.Space(4f);

            // The notice disappears on its own once 8 seconds have passed since it was set.
            // Nothing clears the text itself until the next successful apply or Open.
            if (!string.IsNullOrEmpty(m_duplicateWarning) && (Time.time - m_duplicateWarningTime) < 8f)
            {
                // The background tint is saved and restored around the red box, so the tint does
                // not leak into the controls drawn after it.
                var oldBg = GUI.backgroundColor;
                GUI.backgroundColor = new Color(0.85f, 0.25f, 0.25f, 1.0f);
                GUILayout.BeginVertical(m_previewBoxStyle!);
                GUILayout.Label("<color=#FFAAAA><b>⚠ " + m_duplicateWarning + "</b></color>", m_labelStyle!);
                GUILayout.EndVertical();
                GUI.backgroundColor = oldBg;
                GUILayout.Space(4f);
            }

            // An index of -1 means the custom color is active. Any other value is a preset Id, as
            // stored by TryApplyPreset.
            int activeIdx = ModConfig.ActiveColorIndex.Value;
            Color currentColor = PlayerColors.GetActiveColor();
            string hexCode = ColorUtility.ToHtmlStringRGB(currentColor);
            string colName = PlayerColors.GetActiveColorName();

            GUILayout.BeginVertical(m_previewBoxStyle!);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Предпросмотр:", m_labelStyle!, GUILayout.Width(110f));
            string playerName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Викинг";
            // The preview uses the active color as a rich-text color tag. The "[24m]" part is
            // fixed sample text, not a real distance.
            GUILayout.Label($"<color=#{hexCode}><b>● {playerName} [{colName}] [24m]</b>  —  ваша стрелка и пинг</color>", m_labelStyle!);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(6f);
            DrawColorPaletteGrid(activeIdx);

            GUILayout.Space(6f);
            if (GUILayout.Button(m_showCustomColorTool ? "▲  СВЕРНУТЬ COLOR PICKER (ИНСТРУМЕНТ ВЫБОРА ЦВЕТА)" : "▼  ОТКРЫТЬ COLOR PICKER (ПОЛЗУНКИ ОТТЕНКА И ВВОД HEX-КОДА)", m_buttonStyle!, GUILayout.Height(28f)))
            {
                m_showCustomColorTool = !m_showCustomColorTool;
                if (m_showCustomColorTool)
                {
                    // Opening the picker reloads it from the color in use, which drops any
                    // unapplied edit left from earlier. Collapsing it keeps the working values.
                    m_pickerColor = currentColor;
                    Color.RGBToHSV(currentColor, out m_hue, out m_sat, out m_val);
                    m_hexInputString = hexCode;
                }
            }

            if (m_showCustomColorTool)
            {
                DrawCustomColorTool();
            }

            // =========================================================
            // СЕКЦИЯ 3: ТАЙМИНГИ И ОТОБРАЖЕНИЕ
            // =========================================================
            GUILayout.Space(10f);
            GUILayout.Label("  ᛏ  3. ПАРАМЕТРЫ ОТОБРАЖЕНИЯ", m_headerStyle!);
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            // Labels show the rounded value while the slider keeps the exact float. A value of
            // 12.6 shows as 13 but is stored as 12.6.
            GUILayout.Label($"Длительность 3D-метки: <color=#E5B85C><b>{Mathf.RoundToInt(ModConfig.PingDuration.Value)} сек</b></color>", m_labelStyle!, GUILayout.Width(220f));
            // Each slider writes back to config on every GUI pass. The range here is 5 to 60
            // seconds, and 5 to 30 for the creature highlight below.
            ModConfig.PingDuration.Value = GUILayout.HorizontalSlider(ModConfig.PingDuration.Value, 5f, 60f);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label($"Подсветка монстров: <color=#E5B85C><b>{Mathf.RoundToInt(ModConfig.CreatureHighlightDuration.Value)} сек</b></color>", m_labelStyle!, GUILayout.Width(220f));
            ModConfig.CreatureHighlightDuration.Value = GUILayout.HorizontalSlider(ModConfig.CreatureHighlightDuration.Value, 5f, 30f);
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            ModConfig.ShowDistance.Value = GUILayout.Toggle(ModConfig.ShowDistance.Value, "  Отображать дистанцию до цели [Xm]", m_toggleStyle!);
            ModConfig.ShowOffscreenArrow.Value = GUILayout.Toggle(ModConfig.ShowOffscreenArrow.Value, "  Отображать стрелку на краю экрана, если метка вне обзора", m_toggleStyle!);
            ModConfig.SyncToMinimap.Value = GUILayout.Toggle(ModConfig.SyncToMinimap.Value, "  Дублировать пинг временной отметкой на миникарте", m_toggleStyle!);
            ModConfig.ColorizeMapPlayers.Value = GUILayout.Toggle(ModConfig.ColorizeMapPlayers.Value, "  Окрашивать стрелки направления игроков на карте в их личный цвет", m_toggleStyle!);
            ModConfig.EnableRadialColorMenu.Value = GUILayout.Toggle(ModConfig.EnableRadialColorMenu.Value, "  Круговое радиальное меню цвета при удержании", m_toggleStyle!);

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Режим прицела захвата:", m_labelStyle!, GUILayout.Width(180f));
            // Values 1 and 2 have their own labels. Value 0, and any other value, shows the
            // standard label.
            string modeName = ModConfig.TargetReticleMode.Value switch { 1 => "Только при метке на существо", 2 => "Только при наведении прицела", _ => "При наведении и метке (Стандарт)" };
            if (GUILayout.Button("[  " + modeName + "  ]", m_buttonStyle!, GUILayout.Height(28f)))
            {
                // Cycles 0, 1, 2 and back to 0. An out-of-range value from the config file comes
                // back into range after one click, for example 5 becomes 0.
                ModConfig.TargetReticleMode.Value = (ModConfig.TargetReticleMode.Value + 1) % 3;
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Стиль стрелки захвата:", m_labelStyle!, GUILayout.Width(180f));
            // Any value other than 0 shows the top style, and a click then sets it to 0. Only 0
            // changes to 1.
            string styleName = ModConfig.ReticleArrowStyle.Value == 0 ? "↘ Диагональная (по умолчанию)" : "↓ Сверху";
            if (GUILayout.Button("[  " + styleName + "  ]", m_buttonStyle!, GUILayout.Height(28f)))
            {
                ModConfig.ReticleArrowStyle.Value = ModConfig.ReticleArrowStyle.Value == 0 ? 1 : 0;
            }
            GUILayout.EndHorizontal();

            // =========================================================
            // СЕКЦИЯ 4: АУДИО И ПРОЦЕДУРНЫЕ ЗВУКИ
            // =========================================================
            GUILayout.Space(8f);
            GUILayout.Label("  ᚢ  4. НАСТРОЙКИ ЗВУКА И ГРОМКОСТИ", m_headerStyle!);
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Стиль звука пинга:", m_labelStyle!, GUILayout.Width(160f));
            string presetName = ProceduralAudio.GetPresetName(ModConfig.PingSoundPreset.Value);
            if (GUILayout.Button("[  " + presetName + "  ]", m_buttonStyle!, GUILayout.Height(28f)))
            {
                // Cycles through the presets, and the new preset is previewed at once.
                ModConfig.PingSoundPreset.Value = (ModConfig.PingSoundPreset.Value + 1) % ProceduralAudio.PresetCount;
                ProceduralAudio.PlayPreview(ModConfig.PingSoundPreset.Value, ModConfig.MyPingVolume.Value * ModConfig.AudioVolume.Value);
            }
            // Plays the current preset again without changing it, at the same combined volume.
            if (GUILayout.Button("▶", m_buttonStyle!, GUILayout.Width(34f), GUILayout.Height(28f)))
            {
                ProceduralAudio.PlayPreview(ModConfig.PingSoundPreset.Value, ModConfig.MyPingVolume.Value * ModConfig.AudioVolume.Value);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // The slider stores a fraction from 0 to 1, and the label shows it as a percentage, so
            // 0.75 reads as 75%.
            GUILayout.Label($"Громкость моих пингов: <color=#E5B85C><b>{Mathf.RoundToInt(ModConfig.MyPingVolume.Value * 100f)}%</b></color>", m_labelStyle!, GUILayout.Width(220f));
            ModConfig.MyPingVolume.Value = GUILayout.HorizontalSlider(ModConfig.MyPingVolume.Value, 0.0f, 1.0f);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label($"Громкость пингов друзей: <color=#E5B85C><b>{Mathf.RoundToInt(ModConfig.OthersPingVolume.Value * 100f)}%</b></color>", m_labelStyle!, GUILayout.Width(220f));
            ModConfig.OthersPingVolume.Value = GUILayout.HorizontalSlider(ModConfig.OthersPingVolume.Value, 0.0f, 1.0f);
            GUILayout.EndHorizontal();

            GUILayout.Space(2f);
            ModConfig.MuteOtherPlayersPings.Value = GUILayout.Toggle(ModConfig.MuteOtherPlayersPings.Value, "  Полностью отключить звуки пингов от других игроков", m_toggleStyle!);

            GUILayout.EndScrollView();

            GUILayout.Space(6f);
            // Close saves the config, so this button and Escape both persist the settings.
            if (GUILayout.Button("ᛉ  СОХРАНИТЬ И ЗАКРЫТЬ  (Esc / ')  ᛉ", m_saveButtonStyle!, GUILayout.Height(38f)))
            {
                Close();
            }

            // Двигать окно можно за заголовок
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 28f));
        }

        // Рисование сетки 2 ряда по 4 кнопки (с выделением занятых оттенков)
        private void DrawColorPaletteGrid(int activeIdx)
        {
            // Assumes the palette has at least eight entries and draws them as two rows of four.
            // Position i counts as active when it equals the stored index, which lines up with the
            // Id that TryApplyPreset saves only if each definition's Id matches its position.
            var p = PlayerColors.Palette;

            GUILayout.BeginHorizontal();
            for (int i = 0; i < 4; i++)
            {
                DrawSingleColorButton(p[i], i == activeIdx);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            for (int i = 4; i < 8; i++)
            {
                DrawSingleColorButton(p[i], i == activeIdx);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            // Кнопка применения нашего уникального кастомного цвета
            bool isActiveCustom = activeIdx == -1;
            // This button shows the last applied color from CustomPlayerColor. TryApplyPreset
            // writes there too, so after a preset is picked this button shows that preset's hex.
            Color cActive = ModConfig.CustomPlayerColor.Value;
            string cHex = ColorUtility.ToHtmlStringRGB(cActive);
            string customLabel = isActiveCustom ? "✓ Свой уникальный цвет (#" + cHex + ")" : "★ Свой уникальный цвет (#" + cHex + ")";

            var oldBgC = GUI.backgroundColor;
            var oldFgC = GUI.contentColor;
            GUI.backgroundColor = cActive;
            // Picks text color by weighted brightness, using the usual 0.299, 0.587 and 0.114 luma
            // weights. Pure yellow scores 0.886 and gets black text, while pure blue scores 0.114
            // and gets white text.
            GUI.contentColor = cActive.r * 0.299f + cActive.g * 0.587f + cActive.b * 0.114f > 0.55f ? Color.black : Color.white;

            if (GUILayout.Button(customLabel, m_buttonStyle!, GUILayout.Height(32f)))
            {
                // Reapplies the stored custom color, with the same duplicate check, and opens the
                // picker. The picker keeps whatever working values it already held.
                TryApplyCustomColor(cActive);
                m_showCustomColorTool = true;
            }

            GUI.backgroundColor = oldBgC;
            GUI.contentColor = oldFgC;
        }

        private void DrawSingleColorButton(PlayerColorDefinition def, bool isActive)
        {
            // A taken preset still draws and can still be clicked. The click then lands in
            // TryApplyPreset, which repeats this check and shows the warning.
            bool taken = NetworkSync.IsColorTakenByOtherPlayer(def.Color, def.Id, out string owner);

            var oldBg = GUI.backgroundColor;
            var oldFg = GUI.contentColor;
            GUI.backgroundColor = def.Color;
            // Text color is chosen by Id rather than by brightness: Ids 0, 6 and 7 get black text
            // and all others white.
            GUI.contentColor = (def.Id == 0 || def.Id == 7 || def.Id == 6) ? Color.black : Color.white;

            string label;
            if (taken)
            {
                // A taken preset shows its owner on a second line instead of the active tick, even
                // if it is the active one.
                label = def.Name + "\n<size=9><color=#FF5555>[Занят: " + owner + "]</color></size>";
            }
            else
            {
                label = isActive ? $"✓ {def.Name}" : def.Name;
            }

            if (GUILayout.Button(label, m_buttonStyle!, GUILayout.Height(34f)))
            {
                TryApplyPreset(def);
            }

            // Restores the tints after each button, so every palette button is colored only by its
            // own definition.
            GUI.backgroundColor = oldBg;
            GUI.contentColor = oldFg;
        }

        // Блок ручного Color Picker HSV и Hex
        private void DrawCustomColorTool()
        {
            GUILayout.Space(4f);
            GUILayout.BeginVertical(m_previewBoxStyle!);
            GUILayout.Label("<color=#E5B85C><b>ИНСТРУМЕНТ НАСТРОЙКИ СВОЕГО ЦВЕТА (HSV / HEX):</b></color>", m_labelStyle!);
            GUILayout.Space(4f);

            // Ручной ввод HEX-кода
            GUILayout.BeginHorizontal();
            GUILayout.Label("HEX-код цвета:", m_labelStyle!, GUILayout.Width(100f));
            GUILayout.Label("#", m_labelStyle!, GUILayout.Width(10f));
            // The field allows at most 8 characters. Typing only changes the working color when
            // the text parses; invalid text stays in the field while the color keeps its last
            // value.
            string inputHex = GUILayout.TextField(m_hexInputString, 8, GUILayout.Width(80f), GUILayout.Height(24f));
            if (inputHex != m_hexInputString)
            {
                // Normalizes the text to trimmed upper case, then makes sure it parses with
                // exactly one leading hash. Both "ff8800" and "#ff8800" become a valid color.
                m_hexInputString = inputHex.Trim().ToUpperInvariant();
                if (ColorUtility.TryParseHtmlString("#" + m_hexInputString.TrimStart('#'), out var parsedCol))
                {
                    m_pickerColor = parsedCol;
                    Color.RGBToHSV(parsedCol, out m_hue, out m_sat, out m_val);
                }
            }

            // Кнопка вставки цвета из буфера обмена (Ctrl+V палитры)
            if (GUILayout.Button("Вставить", m_buttonStyle!, GUILayout.Width(75f), GUILayout.Height(24f)))
            {
                // Treats a missing clipboard as empty. On success the field is rewritten as
                // six-digit RGB, so "#00ff00" shows as 00FF00.
                string clip = GUIUtility.systemCopyBuffer != null ? GUIUtility.systemCopyBuffer.Trim() : "";
                if (!string.IsNullOrEmpty(clip) && ColorUtility.TryParseHtmlString("#" + clip.TrimStart('#'), out var parsedCol))
                {
                    m_pickerColor = parsedCol;
                    Color.RGBToHSV(parsedCol, out m_hue, out m_sat, out m_val);
                    m_hexInputString = ColorUtility.ToHtmlStringRGB(parsedCol);
                }
            }

            // Кнопка копирования текущего цвета из пипетки (Ctrl+C палитры)
            if (GUILayout.Button("Копировать", m_buttonStyle!, GUILayout.Width(90f), GUILayout.Height(24f)))
            {
                // Copies the working color, not the applied one, in #RRGGBB form.
                GUIUtility.systemCopyBuffer = "#" + ColorUtility.ToHtmlStringRGB(m_pickerColor);
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "[PingMaker] Скопирован код #" + ColorUtility.ToHtmlStringRGB(m_pickerColor));
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            // Слайдер Hue (Оттенок)
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Оттенок (Hue): <color=#E5B85C><b>{Mathf.RoundToInt(m_hue * 360f)}°</b></color>", m_labelStyle!, GUILayout.Width(170f));
            // Hue and saturation cover 0 to 1. The label shows hue in degrees, so 0.1 reads as
            // 36°.
            float newHue = GUILayout.HorizontalSlider(m_hue, 0f, 1f);
            // The color is rebuilt from HSV only when this slider actually moves. Without this
            // check, a color set by hex or paste would be replaced every frame by its HSV round
            // trip.
            if (!Mathf.Approximately(newHue, m_hue))
            {
                m_hue = newHue;
                m_pickerColor = Color.HSVToRGB(m_hue, m_sat, m_val);
                m_hexInputString = ColorUtility.ToHtmlStringRGB(m_pickerColor);
            }
            GUILayout.EndHorizontal();

            // Слайдер Saturation (Насыщенность)
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Насыщенность: <color=#E5B85C><b>{Mathf.RoundToInt(m_sat * 100f)}%</b></color>", m_labelStyle!, GUILayout.Width(170f));
            float newSat = GUILayout.HorizontalSlider(m_sat, 0f, 1f);
            if (!Mathf.Approximately(newSat, m_sat))
            {
                m_sat = newSat;
                m_pickerColor = Color.HSVToRGB(m_hue, m_sat, m_val);
                m_hexInputString = ColorUtility.ToHtmlStringRGB(m_pickerColor);
            }
            GUILayout.EndHorizontal();

            // Слайдер Value (Яркость)
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Яркость (Val): <color=#E5B85C><b>{Mathf.RoundToInt(m_val * 100f)}%</b></color>", m_labelStyle!, GUILayout.Width(170f));
            // Brightness starts at 0.2 rather than 0, so the sliders cannot reach colors darker
            // than that.
            float newVal = GUILayout.HorizontalSlider(m_val, 0.2f, 1f);
            if (!Mathf.Approximately(newVal, m_val))
            {
                m_val = newVal;
                m_pickerColor = Color.HSVToRGB(m_hue, m_sat, m_val);
                m_hexInputString = ColorUtility.ToHtmlStringRGB(m_pickerColor);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            var oldBg = GUI.backgroundColor;
            var oldFg = GUI.contentColor;
            GUI.backgroundColor = m_pickerColor;
            // Uses the same luma rule as the custom palette button, so the button text stays
            // readable on any picked color.
            GUI.contentColor = (m_pickerColor.r * 0.299f + m_pickerColor.g * 0.587f + m_pickerColor.b * 0.114f) > 0.55f ? Color.black : Color.white;

            if (GUILayout.Button("ᛉ  ВЫБРАТЬ И СОХРАНИТЬ ЭТОТ ЦВЕТ  (#" + m_hexInputString + ")  ᛉ", m_buttonStyle!, GUILayout.Height(34f)))
            {
                // Applying goes through the same duplicate check as the palette. A refused color
                // stays in the picker so it can be adjusted.
                TryApplyCustomColor(m_pickerColor);
            }

            GUI.backgroundColor = oldBg;
            GUI.contentColor = oldFg;
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Applies a preset unless another player already uses it. On refusal it sets the timed
        /// in-window warning and a center-screen message and leaves config untouched. On success it
        /// records the preset Id and color, saves, broadcasts the new color and refreshes the local
        /// player's map marker.
        /// </summary>
        private void TryApplyPreset(PlayerColorDefinition def)
        {
            if (NetworkSync.IsColorTakenByOtherPlayer(def.Color, def.Id, out string owner))
            {
                m_duplicateWarning = "К сожалению, цвет «" + def.Name + "» уже выбран игроком " + owner + "!\nПожалуйста, выберите другой цвет, чтобы не путаться на карте.";
                m_duplicateWarningTime = Time.time;
                
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#FF5555>Цвет «" + def.Name + "» уже занят игроком " + owner + "!</color>\nВыберите другой цвет.");
                }
                return;
            }

            m_duplicateWarning = null;
            ModConfig.ActiveColorIndex.Value = def.Id;
            // The preset's color is also copied into the custom color slots, which is why the
            // custom button and the hex setting follow the last preset chosen.
            ModConfig.CustomPlayerColor.Value = def.Color;
            // The hex entry is checked for null before use, so this code also runs when that
            // config entry is not bound.
            if (ModConfig.CustomColorHex != null)
            {
                ModConfig.CustomColorHex.Value = ColorUtility.ToHtmlStringRGB(def.Color);
            }
            ModConfig.Save();
            NetworkSync.BroadcastLocalPlayerColor();

            // The map refresh is skipped when no minimap exists, for example outside a world.
            if (Minimap.instance != null)
            {
                PlayerMapTracker.UpdateLocalPlayer(Minimap.instance);
            }

            if (Player.m_localPlayer != null)
            {
                var hex = ColorUtility.ToHtmlStringRGB(def.Color);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "[PingMaker] Выбран личный цвет: <color=#" + hex + "><b>" + def.Name + "</b></color>");
            }
        }

        /// <summary>
        /// Works like TryApplyPreset but stores -1 as the index. It asks about duplicates with -1
        /// as the Id, and the refusal text suggests shifting the hue.
        /// </summary>
        private void TryApplyCustomColor(Color col)
        {
            if (NetworkSync.IsColorTakenByOtherPlayer(col, -1, out string owner))
            {
                string hex = ColorUtility.ToHtmlStringRGB(col);
                m_duplicateWarning = "К сожалению, оттенок #" + hex + " уже выбран игроком " + owner + "!\nПожалуйста, сдвиньте оттенок на другой.";
                m_duplicateWarningTime = Time.time;

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#FF5555>Цвет #" + hex + " уже занят игроком " + owner + "!</color>\nВыберите другой оттенок.");
                }
                return;
            }

            m_duplicateWarning = null;
            // Setting -1 is what makes the palette grid mark the custom button as active.
            ModConfig.ActiveColorIndex.Value = -1;
            ModConfig.CustomPlayerColor.Value = col;
            if (ModConfig.CustomColorHex != null)
            {
                ModConfig.CustomColorHex.Value = ColorUtility.ToHtmlStringRGB(col);
            }
            ModConfig.Save();
            NetworkSync.BroadcastLocalPlayerColor();

            if (Minimap.instance != null)
            {
                PlayerMapTracker.UpdateLocalPlayer(Minimap.instance);
            }

            if (Player.m_localPlayer != null)
            {
                var hex = ColorUtility.ToHtmlStringRGB(col);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "[PingMaker] Выбран свой уникальный цвет: <color=#" + hex + "><b>#" + hex + "</b></color>");
            }
        }

        /// <summary>
        /// Gives mouse buttons and two punctuation keys readable Russian labels. Any other key
        /// falls back to its enum name, so Space shows as "Space".
        /// </summary>
        private string FormatKeyCodeName(KeyCode kc)
        {
            return kc switch
            {
                KeyCode.Mouse0 => "Левая кнопка мыши (ЛКМ)",
                KeyCode.Mouse1 => "Правая кнопка мыши (ПКМ)",
                KeyCode.Mouse2 => "Колёсико мыши (СКМ)",
                KeyCode.Mouse3 => "Боковая кнопка мыши 3",
                KeyCode.Mouse4 => "Боковая кнопка мыши 4",
                KeyCode.Mouse5 => "Боковая кнопка мыши 5",
                KeyCode.Mouse6 => "Боковая кнопка мыши 6",
                KeyCode.Quote => "' (русская э)",
                KeyCode.BackQuote => "~ (русская ё)",
                _ => kc.ToString()
            };
        }

        /// <summary>
        /// Builds each style once and reuses it afterward. The font search repeats on every call
        /// until a font whose name contains one of the three substrings is found. If none is found
        /// the styles get a null font, which makes IMGUI use the skin's default.
        /// </summary>
        private void InitStyles()
        {
            if (m_valheimFont == null)
            {
                var fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (var f in fonts)
                {
                    if (f != null && (f.name.Contains("Averia") || f.name.Contains("Norse") || f.name.Contains("Valheim")))
                    {
                        m_valheimFont = f;
                        break;
                    }
                }
            }

            if (m_windowStyle == null)
            {
                m_windowStyle = new GUIStyle(GUI.skin.window)
                {
                    normal = { background = ProceduralIcons.GetVikingWindowTexture(), textColor = new Color(0.95f, 0.8f, 0.45f, 1.0f) },
                    onNormal = { background = ProceduralIcons.GetVikingWindowTexture(), textColor = new Color(0.95f, 0.8f, 0.45f, 1.0f) },
                    border = new RectOffset(14, 14, 14, 14),
                    padding = new RectOffset(16, 16, 20, 16),
                    font = m_valheimFont,
                    fontStyle = FontStyle.Bold,
                    fontSize = 15,
                    alignment = TextAnchor.UpperCenter
                };
            }

            if (m_headerStyle == null)
            {
                m_headerStyle = new GUIStyle(GUI.skin.label)
                {
                    normal = { background = ProceduralIcons.GetVikingBannerTexture(), textColor = new Color(1.0f, 0.88f, 0.52f, 1.0f) },
                    border = new RectOffset(6, 6, 6, 6),
                    padding = new RectOffset(10, 10, 5, 5),
                    font = m_valheimFont,
                    fontStyle = FontStyle.Bold,
                    fontSize = 12,
                    alignment = TextAnchor.MiddleLeft
                };
            }

            if (m_buttonStyle == null)
            {
                m_buttonStyle = new GUIStyle(GUI.skin.button)
                {
                    normal = { background = ProceduralIcons.GetVikingButtonTexture(false, false), textColor = new Color(0.92f, 0.88f, 0.82f, 1.0f) },
                    hover = { background = ProceduralIcons.GetVikingButtonTexture(true, false), textColor = new Color(1.0f, 0.95f, 0.6f, 1.0f) },
                    active = { background = ProceduralIcons.GetVikingButtonTexture(false, true), textColor = Color.white },
                    border = new RectOffset(8, 8, 8, 8),
                    font = m_valheimFont,
                    fontStyle = FontStyle.Bold,
                    fontSize = 12,
                    richText = true,
                    alignment = TextAnchor.MiddleCenter
                };
            }

            if (m_rebindButtonStyle == null)
            {
                // The rebind and save styles copy m_buttonStyle, so they have to be built after
                // it; otherwise the copy would start from a null style.
                m_rebindButtonStyle = new GUIStyle(m_buttonStyle)
                {
                    normal = { background = ProceduralIcons.GetVikingButtonTexture(true, false), textColor = new Color(1.0f, 0.9f, 0.2f, 1.0f) },
                    fontStyle = FontStyle.Bold
                };
            }

            if (m_previewBoxStyle == null)
            {
                // The preview box style frames the color preview, the duplicate warning and the
                // picker block, and tinting it red turns it into the warning box.
                m_previewBoxStyle = new GUIStyle(GUI.skin.box)
                {
                    normal = { background = ProceduralIcons.GetVikingPreviewBoxTexture() },
                    border = new RectOffset(6, 6, 6, 6),
                    padding = new RectOffset(10, 10, 6, 6)
                };
            }

            if (m_labelStyle == null)
            {
                m_labelStyle = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    font = m_valheimFont,
                    fontSize = 12,
                    normal = { textColor = new Color(0.9f, 0.85f, 0.78f, 1.0f) },
                    alignment = TextAnchor.MiddleLeft
                };
            }

            if (m_toggleStyle == null)
            {
                m_toggleStyle = new GUIStyle(GUI.skin.toggle)
                {
                    font = m_valheimFont,
                    fontSize = 12,
                    normal = { textColor = new Color(0.88f, 0.84f, 0.78f, 1.0f) }
                };
            }

            if (m_saveButtonStyle == null)
            {
                m_saveButtonStyle = new GUIStyle(m_buttonStyle)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    normal = { background = ProceduralIcons.GetVikingButtonTexture(true, false), textColor = new Color(1.0f, 0.95f, 0.6f, 1.0f) }
                };
            }
        }
    }
}
