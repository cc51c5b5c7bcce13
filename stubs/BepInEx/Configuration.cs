// Stand-in for BepInEx configuration: a settings file of typed, described entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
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
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue has to be at least minValue");
            }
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

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description ?? new ConfigDescription("", null);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValueBoxed { get; }

        public event EventHandler SettingChanged;

        // Parses a value as written in the file; false when it is malformed.
        internal bool TrySetSerializedValue(string text)
        {
            if (!ConfigFile.TryParse(SettingType, text, out object value)) return false;
            BoxedValue = value;
            return true;
        }

        protected void OnSettingChanged()
        {
            ConfigFile.OnEntryChanged();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            _value = ClampValue(defaultValue);
        }

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        public override object DefaultValueBoxed => DefaultValue;

        public T Value
        {
            get => _value;
            set
            {
                T v = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        private T ClampValue(T value) =>
            Description.AcceptableValues != null && value != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _stored;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _stored = ReadFile();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        // A value already in the file wins over the default; the file is then written back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Any T is accepted here, while BepInEx throws an ArgumentException when its TOML
            // converter cannot handle T.
            ConfigEntryBase known = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_stored.TryGetValue((section, key), out string text))
            {
                _reloading = true;
                try { entry.TrySetSerializedValue(text); }
                finally { _reloading = false; }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so a key read from the file but never bound is
            // dropped on save, while BepInEx keeps such orphaned entries in the file.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in section)
                {
                    if (e.Description.Description.Length > 0)
                    {
                        foreach (string line in e.Description.Description.Split('\n'))
                        {
                            sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        }
                    }
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultValueBoxed)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                    {
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(e.Definition.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnEntryChanged()
        {
            if (!_reloading) Save();
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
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
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            // Only string, bool, int and float are read back here, while BepInEx's converter also
            // handles enums, double and other types; a stored value of any other type fails, and
            // the entry keeps its default.
            if (type == typeof(string)) { value = Unescape(text); return true; }
            if (type == typeof(bool) && bool.TryParse(text, out bool b)) { value = b; return true; }
            if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) { value = i; return true; }
            if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) { value = f; return true; }
            return false;
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
