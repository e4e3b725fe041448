// Stand-in for BepInEx (BepInEx.Configuration): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration {
    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub does not check the bounds. BepInEx throws ArgumentException when minValue is
        /// not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() {
            return "# Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
        }
    }

    public class ConfigDescription {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description) {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() { return Serialize(BoxedValue); }

        // Parses text as the setting's type (enums by name, numbers with the invariant culture) and
        // sets it like Value does: clamped, saved, SettingChanged on a change. Bad text is logged and ignored.
        public void SetSerializedValue(string text) {
            try {
                BoxedValue = Parse(text.Trim(), SettingType);
            } catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) {
                new ManualLogSource("BepInEx").LogWarning("Config value of setting \"" + Section + "." + Key
                    + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + text);
            }
        }

        protected object ClampValue(object value) {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        internal static string Serialize(object value) {
            if (value is bool b) {
                return b ? "true" : "false";
            }
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        internal static object Parse(string text, Type type) {
            if (type.IsEnum) {
                return Enum.Parse(type, text, true);
            }
            // This stub takes strings exactly as written, and Serialize writes them back
            // unchanged. BepInEx unescapes backslash sequences such as \n when it reads a string
            // setting and escapes them when it saves.
            if (type == typeof(string)) {
                return text;
            }
            if (type == typeof(bool)) {
                return bool.Parse(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void Write(StringBuilder sb) {
            if (Description.Description != "") {
                sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).AppendLine();
            }
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(Serialize(DefaultValue));
            if (Description.AcceptableValues != null) {
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            } else if (SettingType.IsEnum) {
                sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
            }
            sb.Append(Key).Append(" = ").AppendLine(GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) {
            _value = (T)ClampValue(defaultValue);
        }

        // Setting clamps through the acceptable range; a changed value is saved and raises SettingChanged.
        public T Value {
            get => _value;
            set {
                T v = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) {
                    return;
                }
                _value = v;
                if (ConfigFile.SaveOnConfigSet) {
                    ConfigFile.Save();
                }
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue {
            get => Value;
            set => Value = (T)value;
        }
    }

    // A .cfg file in BepInEx's plain format. Values found in the file are used when a setting is bound;
    // the whole file is written after each Bind and each value change.
    public class ConfigFile {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null) {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit) {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase old)) {
                return old as ConfigEntry<T> ?? throw new ArgumentException("The setting " + section + "." + key + " is already bound with another type");
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_orphans.TryGetValue((section, key), out string text)) {
                _orphans.Remove((section, key));
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            // This stub saves after every new Bind, whatever SaveOnConfigSet is. BepInEx saves
            // there only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        // Lookup for the host's "set SECTION KEY VALUE".
        public bool TryGetEntry(string section, string key, out ConfigEntryBase entry) {
            return _entries.TryGetValue((section, key), out entry);
        }

        public void Reload() {
            if (!File.Exists(ConfigFilePath)) {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#")) {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2);
                } else if (eq > 0) {
                    var id = (section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(id, out ConfigEntryBase e)) {
                        e.SetSerializedValue(text);
                    } else {
                        _orphans[id] = text;
                    }
                }
            }
        }

        public void Save() {
            var sb = new StringBuilder();
            if (_owner != null) {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var cmp = StringComparer.InvariantCulture;
            foreach (string section in _entries.Keys.Concat(_orphans.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, cmp)) {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in _entries.Values.Where(x => x.Section == section).OrderBy(x => x.Key, cmp)) {
                    e.Write(sb);
                    sb.AppendLine();
                }
                foreach (var o in _orphans.Where(x => x.Key.Item1 == section).OrderBy(x => x.Key.Item2, cmp)) {
                    sb.Append(o.Key.Item2).Append(" = ").AppendLine(o.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
