// Plain stand-in for the plug-in loader's configuration part, written from its callers: a cfg
// file of sections and `key = value` lines, entries bound to it, and values on disk that no
// entry has claimed yet (orphans), which are written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped in this stub, while BepInEx keeps them in the description's
        /// Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that the minimum lies below the maximum, while BepInEx throws
        /// an ArgumentException for such a range.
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
            if (!(value is T v))
                return value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            DefaultValue = ClampValue(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // Text that does not parse keeps the value as it is and is reported; nothing is thrown.
        public void SetSerializedValue(string value)
        {
            object parsed = null;
            string text = value?.Trim();
            // This stub parses only string, bool and float, so stored text for a setting of any
            // other type is reported and ignored. BepInEx converts every type its TOML converter
            // supports.
            bool ok = SettingType == typeof(string) ? (parsed = value) != null
                : SettingType == typeof(bool) ? bool.TryParse(text, out bool b) && (parsed = b) != null
                : SettingType == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && (parsed = f) != null;
            if (ok)
                BoxedValue = parsed;
            else
                Console.Out.WriteLine($"[Warning:Config] Ignored \"{value}\" for {Definition}: not a valid {SettingType.Name}; keeping {GetSerializedValue()}");
        }

        internal object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)DefaultValue;
        }

        // A new value is clamped, and saved when the file saves on each change.
        public T Value
        {
            get { return _value; }
            set
            {
                // Here every set saves, even when the value is unchanged, and no SettingChanged
                // event is raised. BepInEx returns early on an equal value and raises that event
                // on a real change.
                _value = (T)ClampValue(value);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        // Set while a stored value is applied, which is no change to save.
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Read();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // The stored value, when the file holds one, else the default.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.Remove(configDefinition, out string stored))
            {
                _loading = true;
                try { entry.SetSerializedValue(stored); }
                finally { _loading = false; }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        // Drops a bound entry; values on disk that are not bound stay.
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        // Every value on disk is held as an orphan until an entry is bound to it.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (line.IndexOf('=') > 0)
                    _orphans[new ConfigDefinition(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        // Each section, sorted, with its entries and orphans sorted by key; an entry's
        // description, type, default and range go above it as comments.
        public void Save()
        {
            var sections = new SortedDictionary<string, SortedDictionary<string, object>>(StringComparer.Ordinal);
            void Put(ConfigDefinition d, object item)
            {
                if (!sections.TryGetValue(d.Section, out SortedDictionary<string, object> keys))
                    sections[d.Section] = keys = new SortedDictionary<string, object>(StringComparer.Ordinal);
                keys[d.Key] = item;
            }
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in _entries)
                Put(pair.Key, pair.Value);
            foreach (KeyValuePair<ConfigDefinition, string> pair in _orphans)
                Put(pair.Key, pair.Value);
            var text = new StringBuilder();
            foreach (KeyValuePair<string, SortedDictionary<string, object>> section in sections)
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (KeyValuePair<string, object> item in section.Value)
                {
                    if (item.Value is ConfigEntryBase entry)
                    {
                        if (entry.Description.Description.Length > 0)
                            text.Append("## ").AppendLine(entry.Description.Description);
                        text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null)
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.Append(item.Key).Append(" = ").AppendLine(item.Value is ConfigEntryBase e ? e.GetSerializedValue() : (string)item.Value);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void Changed()
        {
            if (!_loading && SaveOnConfigSet)
                Save();
        }
    }
}
