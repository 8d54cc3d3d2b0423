/*
 * Stand-in for BepInEx's settings file. Bind hands back an entry holding the file's value when the
 * file has that key and it parses, else the default, then rewrites the file with every bound entry
 * under its [Section] header, the description as a comment above. Values the file holds for keys
 * nobody has bound yet are kept, so a hand edit survives the writes made while binding.
 */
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
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase bound = _entries.Find(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // A value that doesn't parse keeps the default.
            if (_fileValues.TryGetValue((section, key), out string raw) && TryParse(raw, out T value))
                entry.SetLoaded(value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.Find(e => e.Section == section && e.Key == key) as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>
        /// Only bool, int, float and enum types parse here. A file value for any other type, such
        /// as string, is ignored and the default is kept. BepInEx's converters read strings and
        /// several other types as well.
        /// </summary>
        private static bool TryParse<T>(string raw, out T value)
        {
            object parsed = null;
            Type type = typeof(T);
            if (type == typeof(bool) && bool.TryParse(raw, out bool b)) parsed = b;
            else if (type == typeof(int) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) parsed = i;
            else if (type == typeof(float) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) parsed = f;
            else if (type.IsEnum && Enum.TryParse(type, raw, true, out object e) && Enum.IsDefined(type, e)) parsed = e;
            value = parsed != null ? (T)parsed : default;
            return parsed != null;
        }

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Select(e => e.Section).Concat(_fileValues.Keys.Select(k => k.Item1)).Distinct();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                // Each entry is written with only its description and default as comments. BepInEx
                // also writes a setting-type line for each entry.
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                    text.Append("\n## ").Append(entry.Description).Append("\n# Default value: ")
                        .Append(Serialize(entry.BoxedDefault)).Append('\n')
                        .Append(entry.Key).Append(" = ").Append(Serialize(entry.BoxedValue)).Append('\n');
                foreach (var orphan in _fileValues.Where(p => p.Key.Item1 == section
                             && !_entries.Exists(e => e.Section == section && e.Key == p.Key.Item2)))
                    text.Append('\n').Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }
        public abstract object BoxedDefault { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        public override object BoxedValue => _value;
        public override object BoxedDefault => DefaultValue;

        public event EventHandler SettingChanged;

        // Only a new value is saved and announced.
        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void SetLoaded(T value) => _value = value;
    }
}
