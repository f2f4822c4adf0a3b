// Stand-in for the BepInEx plug-in loader: the attribute, the plug-in base class, config files,
// log sources and the chainloader's part of loading (not part of the mod).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version argument is ignored in this stub, unlike BepInEx, which keeps it as the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] class of the assembly to a new GameObject, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var go = new GameObject(info.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                plugins.Add((BaseUnityPlugin)go.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract string GetSerializedValue();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(string section, string key, T value, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
            Value = value;
        }

        /// <summary>A value that is set is clamped by the description's AcceptableValueRange.</summary>
        public T Value
        {
            get => m_value;
            // Setting Value in this stub only clamps and stores it, unlike BepInEx, which also
            // raises SettingChanged and saves the file when the value changes.
            set => m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override string GetSerializedValue() => ConfigFile.Serialize(m_value);
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> m_stored = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            if (!File.Exists(m_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    m_stored[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Takes the value stored in the file when there is one. A setting new to the file is
        /// written at once, as the loader does.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            bool stored = m_stored.TryGetValue(section + "." + key, out string text);
            if (stored && TryDeserialize(text, out T parsed)) value = parsed;
            var entry = new ConfigEntry<T>(section, key, value, configDescription ?? new ConfigDescription(""));
            // Binding the same section and key twice adds a second entry in this stub, unlike
            // BepInEx, which returns the entry it already has.
            m_entries.Add(entry);
            if (!stored) Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            var sections = new List<string>();
            foreach (var e in m_entries)
            {
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            }
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (var e in m_entries)
                {
                    if (e.Section != section) continue;
                    lines.Add("## " + e.Description.Description);
                    lines.Add(e.Key + " = " + e.GetSerializedValue());
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllLines(m_path, lines);
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case Color c: return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string Hex(float channel) => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f).ToString("X2");

        private static bool TryDeserialize<T>(string text, out T value)
        {
            value = default;
            try
            {
                object parsed;
                if (typeof(T) == typeof(Color))
                {
                    if (!ColorUtility.TryParseHtmlString("#" + text, out Color c)) return false;
                    parsed = c;
                }
                else if (typeof(T).IsEnum) parsed = Enum.Parse(typeof(T), text);
                else parsed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
