// Stand-in for BepInEx 5's settings file: entries bound by section and key, kept in a .cfg text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // The entry bound under this section and key, or null.
        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (this[section, key] is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            // A value that the file can't give keeps the default.
            if (_fromFile.TryGetValue((section, key), out var text))
                try { entry.Load(text); } catch (Exception) { }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Values read from the file but never bound are dropped on save here, while BepInEx keeps
        /// such orphaned entries in the file.
        /// </summary>
        public void Save()
        {
            var s = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                s.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    s.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    s.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    s.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        s.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    s.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, s.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);

        // As a configuration manager does: the value from text, saved and announced.
        public void SetSerializedValue(string value) => BoxedValue = FromText(value);

        internal abstract void Load(string text);

        /// <summary>
        /// Text that does not parse throws from here, also through SetSerializedValue. BepInEx
        /// instead logs a warning there and keeps the old value.
        /// </summary>
        protected object FromText(string text) => SettingType.IsEnum
            ? Enum.Parse(SettingType, text.Trim(), true)
            : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);

        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Accept(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Accept(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(string text) => _value = Accept((T)FromText(text));

        // A value outside the acceptable ones is brought in: a range clamps it, a list falls back to the default.
        T Accept(T value) => Description.AcceptableValues == null || Description.AcceptableValues.IsValid(value)
            ? value
            : (T)Description.AcceptableValues.Clamp(value, DefaultValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract object Clamp(object value, object defaultValue);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        public override bool IsValid(object value) => value is T v && _values.Contains(v);
        /// <summary>
        /// A value off the list falls back to the entry's default here, while BepInEx's list gives
        /// its first acceptable value.
        /// </summary>
        public override object Clamp(object value, object defaultValue) => defaultValue;
        public override string ToDescriptionString() => "Acceptable values: " + string.Join(", ", _values);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        /// <summary>
        /// A minimum above the maximum is taken as given here, while BepInEx's range throws
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        public override bool IsValid(object value) => _min.CompareTo(value) <= 0 && _max.CompareTo(value) >= 0;
        public override object Clamp(object value, object defaultValue) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "Acceptable value range: From {0} to {1}", _min, _max);
    }
}
