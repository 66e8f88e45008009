// Stand-in for BepInEx.Configuration: ConfigFile.Bind reading and writing a plain `<GUID>.cfg` ([Section], then
// `Key = Value` with the description as `#` comments), ConfigEntry<T>.Value with SettingChanged, and
// AcceptableValueRange clamping what is read or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// Tags are dropped here, while BepInEx keeps them in the description's Tags property.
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigEntryBase.Text(MinValue)} to {ConfigEntryBase.Text(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal string Section { get; }
        internal string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal event Action<object> Changed;
        internal void OnChanged(object sender) => Changed?.Invoke(sender);

        internal static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        public string GetSerializedValue() => Text(BoxedValue);

        // A value that does not parse is ignored with a warning, as BepInEx does.
        public void SetSerializedValue(string value)
        {
            try
            {
                value = value.Trim();
                BoxedValue = SettingType == typeof(string) ? value : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal string Comments()
        {
            var sb = new StringBuilder();
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(Text(DefaultValue)).Append('\n');
            // For a [Flags] enum, BepInEx also writes a line saying several values may be given,
            // separated by commas; this stub writes only the names.
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            return sb.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        private T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override string ToString() => $"{Section}.{Key} = {GetSerializedValue()}";
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file for keys nothing has bound yet; they are kept when the file is written.
        private readonly Dictionary<(string section, string key), string> _orphans = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx first throws for a setting type it has no converter for and for a section or
            // key with characters it cannot write; this stub checks neither, so any type and any
            // key bind.
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
                _orphans.Remove((section, key));
            }
            entry.Changed += _ => Save();
            Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else _orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var all = _entries.Select(e => (e.Section, e.Key, entry: e, value: (string)null))
                .Concat(_orphans.Select(o => (o.Key.section, o.Key.key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var section in all.GroupBy(x => x.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var (_, key, entry, value) in section)
                {
                    if (entry != null) sb.Append(entry.Comments());
                    sb.Append(key).Append(" = ").Append(entry != null ? entry.GetSerializedValue() : value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
