// Plain stand-in for the plug-in loader's configuration part, written from its callers.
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
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj)
        {
            ConfigDefinition other = obj as ConfigDefinition;
            return other != null &&
                   string.Equals(Section, other.Section, StringComparison.Ordinal) &&
                   string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null)
            {
                throw new ArgumentNullException(nameof(minValue));
            }
            if (maxValue == null)
            {
                throw new ArgumentNullException(nameof(maxValue));
            }
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue must not be greater than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        // Values of another type are returned unchanged.
        public override object Clamp(object value)
        {
            if (!(value is T v))
            {
                return value;
            }
            if (MinValue.CompareTo(v) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(v) < 0)
            {
                return MaxValue;
            }
            return v;
        }

        public override bool IsValid(object value)
        {
            return value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) +
                   " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
            {
                throw new ArgumentException("Acceptable values of " + Definition + " are of type " +
                                            Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name);
            }
            DefaultValue = ClampValue(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return Serialize(BoxedValue);
        }

        // Text that does not parse keeps the current value and is reported, never thrown.
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (TryParse(value, SettingType, out parsed))
            {
                BoxedValue = parsed;
                return;
            }
            Console.Out.WriteLine("[Warning:Config] Ignored \"" + value + "\" for " + Definition + ": not a valid " +
                                  SettingType.Name + "; keeping " + GetSerializedValue());
        }

        internal object ClampValue(object value)
        {
            return Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
        }

        internal static string Serialize(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        internal static bool TryParse(string text, Type type, out object result)
        {
            result = null;
            if (text == null)
            {
                return false;
            }
            if (type == typeof(string))
            {
                result = text;
                return true;
            }
            string t = text.Trim();
            if (type == typeof(bool))
            {
                bool b;
                if (bool.TryParse(t, out b))
                {
                    result = b;
                    return true;
                }
            }
            else if (type == typeof(int))
            {
                int i;
                if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    result = i;
                    return true;
                }
            }
            else if (type == typeof(float))
            {
                float f;
                if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                {
                    result = f;
                    return true;
                }
            }
            else if (type == typeof(double))
            {
                double d;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    result = d;
                    return true;
                }
            }
            else if (type.IsEnum)
            {
                // By name only: Enum.TryParse would also take numbers.
                object e;
                if (t.Length > 0 && !char.IsDigit(t[0]) && t[0] != '-' && t[0] != '+' &&
                    Enum.TryParse(type, t, true, out e))
                {
                    result = e;
                    return true;
                }
            }
            return false;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)DefaultValue;
        }

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = (T)ClampValue(value);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = (T)value;
            }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from disk that no Bind has claimed yet; Save writes them back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        // Set while Bind or Reload apply stored text: no SettingChanged and no save for that.
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath ?? throw new ArgumentNullException(nameof(configPath));
            SaveOnConfigSet = true;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                ConfigEntryBase entry;
                if (key == null || !_entries.TryGetValue(key, out entry))
                {
                    throw new KeyNotFoundException("No setting is bound for " + key);
                }
                return entry;
            }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            return key != null && _entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null)
            {
                throw new ArgumentNullException(nameof(configDefinition));
            }
            ConfigEntryBase existing;
            if (_entries.TryGetValue(configDefinition, out existing))
            {
                ConfigEntry<T> typed = existing as ConfigEntry<T>;
                if (typed == null)
                {
                    throw new InvalidOperationException(configDefinition + " is already bound as " + existing.SettingType.Name);
                }
                return typed;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            string stored;
            if (_orphans.TryGetValue(configDefinition, out stored))
            {
                _orphans.Remove(configDefinition);
                ApplyStored(entry, stored);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // Drops a bound entry only; an orphaned value of the same name stays.
        public bool Remove(ConfigDefinition key)
        {
            return key != null && _entries.Remove(key);
        }

        // Values for bound entries are applied to them, the rest are kept as orphans.
        public void Reload()
        {
            _orphans.Clear();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            Dictionary<ConfigDefinition, string> read = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    // A repeated key: the later line wins.
                    read[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            foreach (KeyValuePair<ConfigDefinition, string> pair in read)
            {
                ConfigEntryBase entry;
                if (_entries.TryGetValue(pair.Key, out entry))
                {
                    ApplyStored(entry, pair.Value);
                }
                else
                {
                    _orphans[pair.Key] = pair.Value;
                }
            }
        }

        public void Save()
        {
            // Per section, bound entries and orphans together, each sorted by name.
            SortedDictionary<string, SortedDictionary<string, object>> sections =
                new SortedDictionary<string, SortedDictionary<string, object>>(StringComparer.Ordinal);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in _entries)
            {
                SectionOf(sections, pair.Key.Section)[pair.Key.Key] = pair.Value;
            }
            foreach (KeyValuePair<ConfigDefinition, string> pair in _orphans)
            {
                SectionOf(sections, pair.Key.Section)[pair.Key.Key] = pair.Value;
            }

            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, SortedDictionary<string, object>> section in sections)
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (KeyValuePair<string, object> item in section.Value)
                {
                    ConfigEntryBase entry = item.Value as ConfigEntryBase;
                    if (entry == null)
                    {
                        text.Append(item.Key).Append(" = ").AppendLine((string)item.Value);
                        text.AppendLine();
                        continue;
                    }
                    string description = entry.Description.Description;
                    if (description.Length > 0)
                    {
                        foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                        {
                            text.Append("## ").AppendLine(line);
                        }
                    }
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                    {
                        string range = entry.Description.AcceptableValues.ToDescriptionString();
                        if (!string.IsNullOrEmpty(range))
                        {
                            text.AppendLine(range);
                        }
                    }
                    text.Append(item.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                    text.AppendLine();
                }
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_loading)
            {
                return;
            }
            EventHandler<SettingChangedEventArgs> handler = SettingChanged;
            if (handler != null)
            {
                handler(this, new SettingChangedEventArgs(entry));
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        private void ApplyStored(ConfigEntryBase entry, string text)
        {
            bool was = _loading;
            _loading = true;
            try
            {
                entry.SetSerializedValue(text);
            }
            finally
            {
                _loading = was;
            }
        }

        private static SortedDictionary<string, object> SectionOf(
            SortedDictionary<string, SortedDictionary<string, object>> sections, string name)
        {
            SortedDictionary<string, object> section;
            if (!sections.TryGetValue(name, out section))
            {
                section = new SortedDictionary<string, object>(StringComparer.Ordinal);
                sections.Add(name, section);
            }
            return section;
        }
    }
}
