using System;
using UnityEngine;

namespace PingMaker.Configuration
{
    public class PlayerColorDefinition
    {
        public int Id;
        public string Name;
        public Color Color;

        public PlayerColorDefinition(int id, string name, Color color)
        {
            Id = id;
            Name = name;
            Color = color;
        }
    }

    /// <summary>
    /// Палитра личных цветов игроков. Id каждого цвета равен его индексу: окно настроек и колесо
    /// сравнивают индекс с сохранённым ActiveColorIndex.
    /// </summary>
    public static class PlayerColors
    {
        // Светлые цвета стоят под Id 0, 6 и 7 (в окне настроек у них чёрный текст). Любые два цвета
        // дальше порога NetworkSync.AreColorsTooSimilar.
        public static readonly PlayerColorDefinition[] Palette =
        {
            new PlayerColorDefinition(0, "Жёлтый", new Color(1f, 0.85f, 0.1f)),
            new PlayerColorDefinition(1, "Красный", new Color(0.9f, 0.15f, 0.15f)),
            new PlayerColorDefinition(2, "Синий", new Color(0.2f, 0.45f, 1f)),
            new PlayerColorDefinition(3, "Зелёный", new Color(0.2f, 0.8f, 0.25f)),
            new PlayerColorDefinition(4, "Фиолетовый", new Color(0.65f, 0.3f, 0.95f)),
            new PlayerColorDefinition(5, "Оранжевый", new Color(1f, 0.5f, 0.05f)),
            new PlayerColorDefinition(6, "Голубой", new Color(0.35f, 0.9f, 1f)),
            new PlayerColorDefinition(7, "Белый", new Color(0.95f, 0.95f, 0.95f)),
        };

        /// <summary>
        /// -1 (или индекс вне палитры) означает свой цвет из ModConfig.CustomPlayerColor.
        /// </summary>
        public static Color GetActiveColor()
        {
            int idx = ModConfig.ActiveColorIndex.Value;
            return idx >= 0 && idx < Palette.Length ? Palette[idx].Color : ModConfig.CustomPlayerColor.Value;
        }

        public static string GetActiveColorName()
        {
            int idx = ModConfig.ActiveColorIndex.Value;
            return idx >= 0 && idx < Palette.Length ? Palette[idx].Name : "Свой #" + ColorUtility.ToHtmlStringRGB(ModConfig.CustomPlayerColor.Value);
        }

        public static PlayerColorDefinition GetColorById(int id)
        {
            return Array.Find(Palette, def => def.Id == id);
        }
    }
}
