// Stand-in for BepInEx's configuration: a ConfigFile binds entries, saves them to its .cfg file
// as [Section] / Key = value text (the description as ## comments) and reads saved values back
// when bound again; AcceptableValueRange clamps, and SettingChanged fires on a change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) { return o != null && o.Section == Section && o.Key == Key; }
        public override bool Equals(object o) { return Equals(o as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check here; BepInEx throws when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty here, whereas BepInEx throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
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

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = desc ?? new ConfigDescription("");
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        public string GetSerializedValue() { return TypeConverter.Write(BoxedValue, SettingType); }
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TypeConverter.Read(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                ConfigFile.OnChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>
    /// Every Bind and every changed value saves the file at once. BepInEx's ConfigFile also has a
    /// SaveOnConfigSet switch and a file-wide SettingChanged event, which this class lacks.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> saved = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool loading;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }
        /// <summary>
        /// Any T is accepted here, whereas BepInEx throws ArgumentException for a type that its
        /// TOML type converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(def, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (saved.TryGetValue(def, out string text))
            {
                loading = true;
                entry.SetSerializedValue(text);
                loading = false;
            }
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }
        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(key, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntryBase this[string section, string key] { get { return entries[new ConfigDefinition(section, key)]; } }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal void OnChanged(ConfigEntryBase entry)
        {
            if (!loading) Save();
        }

        public void Reload()
        {
            saved.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            loading = true;
            foreach (var kv in entries)
                if (saved.TryGetValue(kv.Key, out string text)) kv.Value.SetSerializedValue(text);
            loading = false;
        }

        public void Save()
        {
            foreach (var kv in entries) saved[kv.Key] = kv.Value.GetSerializedValue();
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + "\n## Plugin GUID: " + owner.GUID + "\n\n");
            foreach (var sec in saved.Keys.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append("[" + sec.Key + "]\n\n");
                foreach (ConfigDefinition def in sec)
                {
                    if (entries.TryGetValue(def, out ConfigEntryBase e))
                    {
                        foreach (string d in e.Description.Description.Split('\n')) sb.Append("## " + d.TrimEnd('\r') + "\n");
                        sb.Append("# Setting type: " + e.SettingType.Name + "\n# Default value: " + TypeConverter.Write(e.DefaultValue, e.SettingType) + "\n");
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    }
                    sb.Append(def.Key + " = " + saved[def] + "\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    // Turns setting values into the text of the config file and back.
    static class TypeConverter
    {
        internal static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n");
            return value.ToString();
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
