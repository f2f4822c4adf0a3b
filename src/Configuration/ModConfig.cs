/*
 * Holds every user setting of the mod as a static BepInEx ConfigEntry, bound once by Init to a
 * section and key of the plugin's config file with a default, a description and, for many entries,
 * an AcceptableValueRange. All fields stay null until Init runs, so Init has to come before any
 * reader touches a .Value; the plugin's Awake makes that call before applying its Harmony patches.
 * Readers in this code read .Value when they need it rather than copying it, so a changed setting
 * is seen on the next read. Save writes the current values back through the stored ConfigFile.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PingMaker.Configuration
{
    public static class ModConfig
    {
        /// <summary>
        /// Key bindings, filled by Init under the Keys section with key names that differ from
        /// these field names.
        /// </summary>
        public static ConfigEntry<KeyCode> PingKey;
        public static ConfigEntry<KeyCode> AlternativePingKey;
        public static ConfigEntry<KeyCode> ClearPingsKey;
        public static ConfigEntry<KeyCode> SettingsKey;

        public static ConfigEntry<KeyCode> RadialMenuKey;

        /// <summary>
        /// Distances and durations whose allowed ranges are set when Init binds them.
        /// </summary>
        public static ConfigEntry<float> PingDuration;
        public static ConfigEntry<float> MaxPingDistance;
        public static ConfigEntry<float> SoundDistance;

        /// <summary>
        /// PreferredColor is a free-form string with no validator, while the three channel entries
        /// are each limited to 0 to 1.
        /// </summary>
        public static ConfigEntry<string> PreferredColor;
        public static ConfigEntry<float> ColorRed;
        public static ConfigEntry<float> ColorGreen;
        public static ConfigEntry<float> ColorBlue;

        public static ConfigEntry<bool> ShowPlayerName;
        public static ConfigEntry<bool> ShowDistance;
        public static ConfigEntry<float> MarkerScale;

        public static ConfigEntry<bool> ShowOffscreenArrow;

        // Опции отметок существ
        public static ConfigEntry<int> CreatureReticleColorMode;
        /// <summary>
        /// PingMarker3D places the creature arrow diagonally for 0 and vertically for any other
        /// value.
        /// </summary>
        public static ConfigEntry<int> ReticleArrowStyle;
        /// <summary>
        /// PingMarker3D builds no creature ring and no creature arrow when this is 2.
        /// </summary>
        public static ConfigEntry<int> TargetReticleMode;
        public static ConfigEntry<string> ArrowColorHex;

        // Иконки игроков на карте
        public static ConfigEntry<bool> ColorizeMapPlayers;
        public static ConfigEntry<int> PlayerMapIconScale; // 1 (10px), 2 (15px), 3 (20px)
        public static ConfigEntry<int> MapIconStyle;

        // Личный цвет игрока, колесо цвета, лимиты пингов и звук
        public static ConfigEntry<int> ActiveColorIndex;
        /// <summary>
        /// CustomPlayerColor and CustomColorHex both start from the first palette colour; nothing
        /// in Init keeps them equal after that.
        /// </summary>
        public static ConfigEntry<Color> CustomPlayerColor;
        public static ConfigEntry<string> CustomColorHex;
        public static ConfigEntry<float> HoldTimeForMenu;
        public static ConfigEntry<bool> EnableRadialColorMenu;
        public static ConfigEntry<int> MaxActivePingsPerPlayer;
        public static ConfigEntry<float> CreatureHighlightDuration;
        public static ConfigEntry<bool> SyncToMinimap;
        public static ConfigEntry<float> AudioVolume;
        public static ConfigEntry<float> MyPingVolume;
        public static ConfigEntry<float> OthersPingVolume;
        public static ConfigEntry<bool> MuteOtherPlayersPings;
        public static ConfigEntry<int> PingSoundPreset;

        /// <summary>
        /// Kept so Save can reach the file after Init returns.
        /// </summary>
        private static ConfigFile s_config;

        /// <summary>
        /// Bind returns an entry whose value comes from the file when that section and key are
        /// already stored there, and from the default otherwise. The section and key strings, not
        /// the field names, identify a setting, so renaming a key such as KeyPingLocation leaves
        /// the stored value unread and brings back the default.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            s_config = config;

            PingKey = config.Bind("Keys", "KeyPingLocation", KeyCode.Mouse2,
                "Кнопка мыши для стандартного пинга местности (1 = ПКМ, 2 = СКМ, 3 = Mouse 4, 4 = Mouse 5, 5 = Mouse 5)");
            AlternativePingKey = config.Bind("Keys", "KeyPingCreature", KeyCode.Mouse3,
                "Кнопка мыши для пинга существ и боссов (1 = ПКМ, 2 = СКМ, 3 = Mouse 4, 4 = Mouse 5, 5 = Mouse 5)");
            ClearPingsKey = config.Bind("Keys", "KeyClearPings", KeyCode.LeftAlt,
                "Очистка всех своих пингов");
            SettingsKey = config.Bind("Keys", "KeyToggleMenu", KeyCode.P,
                "Открыть/Закрыть меню пингов");
            RadialMenuKey = config.Bind("Keys", "KeyRadialMenu", KeyCode.Mouse4,
                "Кнопка мыши для вызова кругового меню пингов (Mouse 1 = ПКМ, Mouse 2 = СКМ, Mouse 3 = Mouse 4, Mouse 4 = Mouse 5, Mouse 5 = Mouse 5)");

            // BepInEx clamps values bound with an AcceptableValueRange, so a PingDuration of 60
            // written in the file is read as 50 and one of 5 as 10.
            PingDuration = config.Bind("Settings", "PingDuration", 20f,
                new ConfigDescription("Продолжительность жизни отметки (секунд)", new AcceptableValueRange<float>(10f, 50f)));
            MaxPingDistance = config.Bind("Settings", "PingMaxDistance", 50f,
                new ConfigDescription("Максимальная дальность отправки пинга", new AcceptableValueRange<float>(5f, 200f)));
            SoundDistance = config.Bind("Settings", "SoundDistance", 25f,
                new ConfigDescription("Дальность воспроизведения звука пинга", new AcceptableValueRange<float>(5f, 100f)));

            // No range or list check applies here; the string is stored as written.
            PreferredColor = config.Bind("Settings", "PreferredColor", "Red",
                "Цвет пингов (Red, Green, Blue, Yellow, Cyan, Magenta, Orange, White, Black или HEX #RRGGBB)");

            // The file keys are Key_Red, Key_Green and Key_Blue, not the field names.
            ColorRed = config.Bind("Settings", "Key_Red", 1.0f,
                new ConfigDescription("Красная компонента цвета (0.0 - 1.0)", new AcceptableValueRange<float>(0f, 1f)));
            ColorGreen = config.Bind("Settings", "Key_Green", 0f,
                new ConfigDescription("Зеленая компонента цвета (0.0 - 1.0)", new AcceptableValueRange<float>(0f, 1f)));
            ColorBlue = config.Bind("Settings", "Key_Blue", 0f,
                new ConfigDescription("Синяя компонента цвета (0.0 - 1.0)", new AcceptableValueRange<float>(0f, 1f)));

            MarkerScale = config.Bind("Settings", "MarkerScale", 1.2f,
                new ConfigDescription("Масштаб (размер) 3D иконки перекрестия на экране", new AcceptableValueRange<float>(0.5f, 3f)));

            ShowPlayerName = config.Bind("Settings", "ShowPlayerName", true,
                "Отображать имя автора пинга под перекрестием");

            ShowDistance = config.Bind("Settings", "ShowDistance", true,
                "Отображать расстояние до цели над перекрестием");

            ShowOffscreenArrow = config.Bind("Settings", "ShowOffscreenArrow", true,
                "Отображать 3D направляющую стрелку, указывающую в сторону пинга, если цель за пределами экрана");

            // Limited to 0 to 3; a value of 7 in the file is clamped to 3.
            CreatureReticleColorMode = config.Bind("Settings", "CreatureReticleColorMode", 0,
                new ConfigDescription("Режим цвета красных перекрестий для существ и боссов (0 - Пинк, 1 - Ярко-красный, 2 - Красное боевое свечение, 3 - Кастомный цвет)", new AcceptableValueRange<int>(0, 3)));

            ReticleArrowStyle = config.Bind("Settings", "ReticleArrowStyle", 0,
                new ConfigDescription("Стиль направленной стрелки для существ и боссов (0 - По диагонали (45°), 1 - Вертикальный)", new AcceptableValueRange<int>(0, 1)));

            TargetReticleMode = config.Bind("Settings", "TargetReticleMode", 0,
                new ConfigDescription("Режим индикаторов захвата цели для существ и боссов (0 - Стандартный, 1 - Анимированный динамика мощи, 2 - Минималистичный чистый без лишних элементов)", new AcceptableValueRange<int>(0, 2)));
            // Stored as a plain string with a leading '#', unlike CustomColorHex, which holds six
            // digits without it.
            ArrowColorHex = config.Bind("Settings", "ArrowColorHex", "#ffffff",
                "Пользовательский цвет направляющей стрелки в формате HEX (например #ff0000)");

            // The field ColorizeMapPlayers is stored under the key ShowPlayerMapIcons and is off
            // by default.
            ColorizeMapPlayers = config.Bind("Settings", "ShowPlayerMapIcons", false,
                "Включить/Отключить иконки других связанных игроков на вашей графической карте (Minimap) и большой карте");

            // Default 2; file values outside 1 to 3 are clamped to the nearest end.
            PlayerMapIconScale = config.Bind("Settings", "PlayerMapIconScale", 2,
                new ConfigDescription("Масштаб иконок игроков на карте (1 - 10x10, 2 - 15x15, 3 - 20x20)", new AcceptableValueRange<int>(1, 3)));

            MapIconStyle = config.Bind("Settings", "MapIconStyle", 0,
                new ConfigDescription("Форма иконок игроков на карте (0 - Круглая (Circle), 1 - Ромб (Diamond))", new AcceptableValueRange<int>(0, 1)));

            // -1 means the custom colour; any other value is a PlayerColors.Palette Id.
            ActiveColorIndex = config.Bind("Settings", "ActiveColorIndex", 0,
                "Личный цвет игрока: номер цвета палитры (0-7) или -1 для своего цвета");
            // The default is read from PlayerColors.Palette at bind time, so the palette must have
            // an entry at index 0 when Init runs.
            CustomPlayerColor = config.Bind("Settings", "CustomPlayerColor", PlayerColors.Palette[0].Color,
                "Свой уникальный цвет игрока (используется при ActiveColorIndex = -1)");
            // ColorUtility.ToHtmlStringRGB yields six hex digits without '#', the format this
            // entry's description asks for.
            CustomColorHex = config.Bind("Settings", "CustomColorHex", ColorUtility.ToHtmlStringRGB(PlayerColors.Palette[0].Color),
                "HEX-код своего цвета (шесть цифр без #)");

            // Seconds, with no range attached, so any float in the file is accepted.
            HoldTimeForMenu = config.Bind("Settings", "HoldTimeForMenu", 0.3f,
                "Время удержания клавиши пинга (секунд) до открытия колеса цвета");
            EnableRadialColorMenu = config.Bind("Settings", "EnableRadialColorMenu", true,
                "Открывать круговое меню цвета при удержании клавиши пинга");

            // Plain integer with no range attached.
            MaxActivePingsPerPlayer = config.Bind("Settings", "MaxActivePingsPerPlayer", 3,
                "Максимум одновременных пингов от одного игрока");
            // Limited to 5 to 30 seconds.
            CreatureHighlightDuration = config.Bind("Settings", "CreatureHighlightDuration", 18f,
                new ConfigDescription("Длительность подсветки отмеченного существа (секунд)", new AcceptableValueRange<float>(5f, 30f)));
            SyncToMinimap = config.Bind("Settings", "SyncToMinimap", true,
                "Дублировать пинг временной отметкой на миникарте");

            // Overall, own-ping and others'-ping volumes are three separate entries, each limited
            // to 0 to 1.
            AudioVolume = config.Bind("Settings", "AudioVolume", 0.8f,
                new ConfigDescription("Общая громкость звуков пингов", new AcceptableValueRange<float>(0f, 1f)));
            MyPingVolume = config.Bind("Settings", "MyPingVolume", 0.5f,
                new ConfigDescription("Громкость моих пингов", new AcceptableValueRange<float>(0f, 1f)));
            OthersPingVolume = config.Bind("Settings", "OthersPingVolume", 0.5f,
                new ConfigDescription("Громкость пингов других игроков", new AcceptableValueRange<float>(0f, 1f)));
            MuteOtherPlayersPings = config.Bind("Settings", "MuteOtherPlayersPings", false,
                "Полностью отключить звуки пингов от других игроков");
            // The upper bound follows ProceduralAudio.PresetCount, so with N presets the accepted
            // values are 0 to N-1 and a larger stored value is clamped to N-1.
            PingSoundPreset = config.Bind("Settings", "PingSoundPreset", 0,
                new ConfigDescription("Стиль звука пинга (0 - Мягкий щелчок, 1 - Кристальный звон, 2 - Рог викингов, 3 - Деревянный стук, 4 - Без звука)", new AcceptableValueRange<int>(0, PingMaker.Core.ProceduralAudio.PresetCount - 1)));
        }

        /// <summary>
        /// Writes every bound setting to the file that Init was given.
        /// </summary>
        public static void Save()
        {
            // The null-conditional makes Save a no-op if Init has not run yet.
            s_config?.Save();
        }
    }
}
