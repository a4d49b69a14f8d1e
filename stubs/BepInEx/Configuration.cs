// Plain stand-in for BepInEx's settings files (BepInEx.Configuration), written from the plug-in's calls;
// not BepInEx's code. A ConfigFile reads and writes a real .cfg file: [Section] headers, "## description"
// lines, "# Setting type/Default value/Acceptable ..." notes and "Key = Value" lines. Keys in the file that
// nothing has bound are kept and written back. A file that can't be read makes every Bind throw.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A setting needs a key.", nameof(key));
            if (section == null) throw new ArgumentNullException(nameof(section));
            foreach (var text in new[] { section, key })
                if (text.Trim() != text || text.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                    throw new ArgumentException("\"" + text + "\" can't be a section or key: it has a character a .cfg file can't hold there.");
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty one in this stub, while BepInEx's own
            // ConfigDescription throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Only a maximum below the minimum throws here, so a range whose two ends are equal is
            // accepted. BepInEx's own AcceptableValueRange throws unless the minimum is strictly
            // lower than the maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The range's largest value is below its smallest.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlConverter.Write(MinValue, typeof(T)) + " to " + TomlConverter.Write(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("The list of values is empty.");
            AcceptableValues = acceptableValues;
        }

        // A value not in the list reads as the list's first entry.
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T t && AcceptableValues.Any(v => v.Equals(t));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlConverter.Write(v, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        private static BepInEx.Logging.ManualLogSource _log;
        private static BepInEx.Logging.ManualLogSource ConfigLog => _log ??= BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public string GetSerializedValue() => TomlConverter.Write(BoxedValue, SettingType);

        // A value that can't be read leaves the setting as it is.
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlConverter.Read(value, SettingType); }
            catch (Exception e)
            {
                ConfigLog.LogWarning(
                    "Setting " + Definition + " can't be read from \"" + value + "\" (" + e.Message + "); it keeps " + GetSerializedValue() + ".");
            }
        }

        protected object ClampValue(object value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable != null ? acceptable.Clamp(value) : value;
        }

        internal abstract void RaiseSettingChanged(object sender);

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        // The lines this entry writes into the file.
        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlConverter.Write(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)\n");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)DefaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void RaiseSettingChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private readonly object _gate = new object();
        private Exception _readFailure;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public int Count => _entries.Count;

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            // A failure to read is kept and thrown from Bind, the first call that needs the file.
            try
            {
                if (File.Exists(ConfigFilePath) || Directory.Exists(ConfigFilePath)) Reload();
                else if (saveOnInit) Save();
            }
            catch (Exception e)
            {
                _readFailure = e;
            }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_gate) return _entries[key]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_readFailure != null)
                throw new InvalidDataException("The settings file " + ConfigFilePath + " could not be read: " + _readFailure.Message, _readFailure);
            if (!TomlConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " can't be kept in a settings file.");
            if (configDescription?.AcceptableValues != null && !configDescription.AcceptableValues.ValueType.IsAssignableFrom(typeof(T)))
                throw new ArgumentException("The acceptable values of " + configDefinition + " are of another type than the setting.");
            lock (_gate)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException("Setting " + configDefinition + " is bound already with type " + existing.SettingType.Name + ".");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_gate)
            {
                entry = _entries.TryGetValue(configDefinition, out var found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_gate) return _entries.ContainsKey(key);
        }

        public void Reload()
        {
            lock (_gate)
            {
                var values = Parse(ConfigFilePath);
                _readFailure = null;
                OrphanedEntries.Clear();
                foreach (var pair in values)
                {
                    if (_entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                    else OrphanedEntries[pair.Key] = pair.Value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_gate)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n').Append('\n');
                }
                var all = _entries.Select(p => (p.Key, Entry: p.Value, Text: (string)null))
                    .Concat(OrphanedEntries.Select(p => (p.Key, Entry: (ConfigEntryBase)null, Text: p.Value)));
                // Sections are sorted by ordinal character codes here, so "Zeta" is written before
                // "alpha". BepInEx's own Save sorts them with the default culture-aware string
                // comparer.
                foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (var item in section)
                    {
                        item.Entry?.WriteDescription(sb);
                        sb.Append(item.Key.Key).Append(" = ").Append(item.Entry != null ? item.Entry.GetSerializedValue() : item.Text).Append("\n\n");
                    }
                }
                var folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (changed is null) throw new ArgumentNullException(nameof(changed));
            changed.RaiseSettingChanged(sender);
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet && _readFailure == null) Save();
        }

        // Reads "key = value" lines by section; anything else but blanks, comments and headers is an error.
        private static Dictionary<ConfigDefinition, string> Parse(string path)
        {
            if (Directory.Exists(path)) throw new IOException(path + " is a folder, not a settings file.");
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            int number = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                number++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // Here a non-blank, non-comment line with no '=', or one that starts with '=',
                // makes the whole file unreadable, so every later Bind on this file throws.
                // BepInEx's own Reload skips such a line and reads the rest.
                if (eq <= 0)
                    throw new InvalidDataException("Line " + number + " of " + path + " is neither blank, a comment, a [Section] nor \"key = value\": " + line);
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    // Turns setting values into the text a .cfg file holds, and back.
    internal static class TomlConverter
    {
        /// <summary>
        /// Only strings, bools, enums, primitive numbers and decimal pass this stub's check.
        /// BepInEx's own converter also takes other registered types, such as Unity's Color and
        /// Vector3, and these make Bind throw here.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);

        public static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
