// Stand-in for BepInEx's config file: entries bound by section and key, written to a plain text
// file (sections, descriptions as comments, Key = value) and read back, so a hand edit counts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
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
        public abstract string Describe();
    }

    // A value set outside the range is moved to the nearer end.
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx rejects a minimum that is not below the maximum with an ArgumentException; this
        /// stub has no such check.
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
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string Describe()
        {
            return "from " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamped(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                T v = Clamped(value);
                if (Equals(v, _value)) return;
                // A changed value raises no SettingChanged event here, unlike BepInEx's
                // ConfigEntry, which raises one before the save.
                _value = v;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamped(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file for keys not bound yet, by "section\nkey".
        private readonly Dictionary<string, string> _unbound = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding the same section and key twice adds a second entry in this stub, whereas
            // BepInEx returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            string text;
            if (_unbound.TryGetValue(section + "\n" + key, out text))
            {
                _unbound.Remove(section + "\n" + key);
                Take(entry, text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again; a value that does not parse leaves its entry as it was.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int at = line.IndexOf('=');
                if (at <= 0) continue;
                string key = line.Substring(0, at).Trim();
                string value = line.Substring(at + 1).Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null) _unbound[section + "\n" + key] = value;
                else Take(entry, value);
            }
        }

        /// <summary>
        /// Values read from the file for keys never bound are not written back here, so a save
        /// drops them; BepInEx writes its orphaned entries back into the file.
        /// </summary>
        public void Save()
        {
            StringBuilder b = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                b.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                {
                    b.Append('\n');
                    foreach (string line in e.Description.Description.Split('\n')) b.Append("# ").Append(line.TrimEnd()).Append('\n');
                    b.Append("# Default: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) b.Append("# Accepted: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    if (e.SettingType.IsEnum) b.Append("# One of: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    b.Append(e.Definition.Key).Append(" = ").Append(Write(e.BoxedValue)).Append('\n');
                }
                b.Append('\n');
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, b.ToString(), new UTF8Encoding(false));
        }

        internal static string Write(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return (value ?? "").ToString().Replace("\r", "").Replace("\n", " ");
        }

        private static void Take(ConfigEntryBase entry, string text)
        {
            Type t = entry.SettingType;
            try
            {
                if (t == typeof(string)) entry.BoxedValue = text;
                else if (t == typeof(bool)) entry.BoxedValue = bool.Parse(text);
                else if (t.IsEnum) entry.BoxedValue = Enum.Parse(t, text, true);
                else entry.BoxedValue = Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }
    }
}
