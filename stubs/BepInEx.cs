// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plugin attribute, the plugin base class that the loader hands Info, Logger and Config, the .cfg
// file with its entries, and the log source. Loader holds the host's side.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, unlike BepInEx, whose attribute keeps it
        /// as its Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    // Host side: where the loader found the plugin and where it keeps the .cfg files.
    public static class Loader
    {
        // The plugin assembly's path; null means the plugin assembly's own path.
        public static string PluginLocation { get; set; }

        // Null means BepInEx/config under the working directory.
        public static string ConfigFolder { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = Loader.PluginLocation ?? GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            string folder = Loader.ConfigFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Config = new ConfigFile(Path.Combine(folder, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        public KeyCode MainKey { get; }

        /// <summary>
        /// Only the main key is checked here; BepInEx's shortcut can also carry modifier keys and
        /// counts as down only while they are held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        // Host side: every line logged so far.
        public List<string> Lines { get; } = new List<string>();

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check here that the minimum lies below the maximum; BepInEx's constructor
        /// throws an ArgumentException when it does not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description is stored as it is in this stub, while BepInEx throws
            // ArgumentNullException for it.
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            this.file = file;
            value = (T)Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public override object BoxedValue => value;

        // A new value is clamped, saved, and SettingChanged is raised before the setter returns.
        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void Load(T loaded) => value = (T)Clamp(loaded);
    }

    // The .cfg file: "[Section]" headers and "Key = Value" lines; '#' lines are comments.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value comes from the file when it holds the key, else the default; the file is then
        // written back with every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a section and key that are already bound makes a second entry in this stub,
            // which Save then writes twice; BepInEx returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out string text) && TryParse(text, typeof(T), out object loaded))
                entry.Load((T)loaded);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            // Only bound entries are written, so a key read from the file but not yet bound is
            // dropped from it by the first Save; BepInEx keeps such orphaned values in the file.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append("# Default value: ").AppendLine(ToText(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.Append(e.Key).Append(" = ").AppendLine(ToText(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Colours are written as RRGGBBAA in hex, shortcuts as the key's name, enums by name.
        internal static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case Color c: return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(x => ((int)Math.Round(Math.Max(0f, Math.Min(1f, x)) * 255f)).ToString("X2")));
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(bool)) value = bool.Parse(text);
                else if (type == typeof(int)) value = int.Parse(text, CultureInfo.InvariantCulture);
                else if (type == typeof(float)) value = float.Parse(text, CultureInfo.InvariantCulture);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(KeyboardShortcut)) value = new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
                else if (type == typeof(Color) && (text.Length == 6 || text.Length == 8))
                {
                    float Channel(int i) => i < text.Length ? int.Parse(text.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
                    value = new Color(Channel(0), Channel(2), Channel(4), Channel(6));
                }
                return value != null;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return false;
            }
        }
    }
}
