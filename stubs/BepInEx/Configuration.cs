// Stand-in for the mod loader's settings: a real .cfg file with sections, entries, value ranges and key shortcuts (not the real loader).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Any section and key are accepted here, while BepInEx throws for null names, names with
        /// leading or trailing whitespace, and names holding characters such as '=' or square
        /// brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// A null description becomes an empty one and the tags are dropped here, while BepInEx
        /// throws ArgumentNullException for a null description and keeps the tags in its Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract partial class AcceptableValueBase
    {
        /// <summary>
        /// The value type is ignored here, while BepInEx keeps it in a ValueType property.
        /// </summary>
        protected AcceptableValueBase(Type valueType) { }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// The bounds are not checked here, while BepInEx throws for a null bound or for a minimum
        /// above the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            DefaultValue = defaultValue; Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>
        /// A value that doesn't parse throws here, while BepInEx catches the failure, logs a
        /// warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                foreach (var line in Description.Description.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                var v = (T)ClampValue(value);
                if (Equals(_value, v)) return;
                _value = v;
                ConfigFile.EntrySet();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool _quiet;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        // Entries read from the file that no Bind has claimed; written back on Save.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(def, out var text))
            {
                Quietly(() => SetFromFile(entry, text));
                OrphanedEntries.Remove(def);
            }
            _entries[def] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Re-reads the file: bound entries take its values, the rest are kept as orphans.
        public void Reload()
        {
            var read = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (var raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            OrphanedEntries.Clear();
            Quietly(() =>
            {
                foreach (var pair in read)
                    if (_entries.TryGetValue(pair.Key, out var entry)) SetFromFile(entry, pair.Value);
                    else OrphanedEntries[pair.Key] = pair.Value;
            });
        }

        public void Save()
        {
            var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            StringBuilder Of(string s) => sections.TryGetValue(s, out var sb) ? sb : sections[s] = new StringBuilder();
            foreach (var entry in _entries.Values) { Of(entry.Definition.Section).Append('\n'); entry.Write(Of(entry.Definition.Section)); }
            foreach (var orphan in OrphanedEntries) Of(orphan.Key.Section).Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
            var all = new StringBuilder();
            foreach (var s in sections) all.Append('[').Append(s.Key).Append("]\n").Append(s.Value).Append('\n');
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, all.ToString());
        }

        internal void EntrySet()
        {
            if (SaveOnConfigSet && !_quiet) Save();
        }

        // A value the entry's type can't read leaves the entry as it was.
        private static void SetFromFile(ConfigEntryBase entry, string text)
        {
            try { entry.SetSerializedValue(text); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException) { }
        }

        private void Quietly(Action action)
        {
            bool was = _quiet;
            _quiet = true;
            try { action(); } finally { _quiet = was; }
        }
    }

    public static partial class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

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

    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        // The main key pressed this frame while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(k => Input.GetKey(k));

        // "L + LeftControl": the main key, then the modifiers.
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name throws here, while BepInEx catches the failure, logs an error and
        /// returns Empty. BepInEx also splits on spaces, commas, semicolons and bars, not only on
        /// '+'.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0)
                .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
