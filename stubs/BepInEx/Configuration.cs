// Stand-in for BepInEx's config system (BepInEx.Configuration): a .cfg file of [Section] and
// `Key = value` lines, read and written through the ini-parser package. Keys and sections are
// case-sensitive. Saved values that nothing binds stay as orphans until bound or dropped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IniParser.Model;
using IniParser.Parser;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Saved values that no entry binds (raw text).</summary>
        internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        /// <summary>
        /// Each call adds a new entry, even for a definition that is already bound, and both
        /// entries are then written. BepInEx's Bind returns the entry already bound under that
        /// section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                entry.SetSerializedValue(saved);
                OrphanedEntries.Remove(definition);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Every saved value is an orphan until an entry binds it.</summary>
        private void Load()
        {
            var parser = new IniDataParser();
            parser.Configuration.CommentString = "#";
            IniData data = parser.Parse(File.ReadAllText(ConfigFilePath));
            foreach (SectionData section in data.Sections)
                foreach (KeyData key in section.Keys)
                    OrphanedEntries[new ConfigDefinition(section.SectionName, key.KeyName)] = key.Value;
        }

        /// <summary>Writes the bound entries in the order they were bound, then the orphans.</summary>
        public void Save()
        {
            var data = new IniData();
            data.Configuration.CommentString = "#";
            foreach (ConfigEntryBase e in _entries)
            {
                SectionData section = Section(data, e.Definition.Section);
                section.Keys.AddKey(e.Definition.Key, e.GetSerializedValue());
                KeyData key = section.Keys.GetKeyData(e.Definition.Key);
                key.Comments.Add("# " + e.Description.Description);
                key.Comments.Add(" Setting type: " + e.SettingType.Name);
                key.Comments.Add(" Default value: " + ConfigEntryBase.ToText(e.DefaultValue));
            }
            foreach (KeyValuePair<ConfigDefinition, string> o in OrphanedEntries)
                Section(data, o.Key.Section).Keys.AddKey(o.Key.Key, o.Value);
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, data.ToString());
        }

        private static SectionData Section(IniData data, string name)
        {
            if (!data.Sections.ContainsSection(name)) data.Sections.AddSection(name);
            return data.Sections.GetSectionData(name);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The acceptable values are dropped, so no entry here is checked or clamped; BepInEx keeps
        /// them and clamps each value that is set.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description ?? "";
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("", null);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);

        /// <summary>Reads the text as the setting's type; text that does not read leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Text that does not parse is dropped silently; BepInEx also keeps the old value, but
            // it logs a warning.
            try
            {
                string text = value.Trim();
                BoxedValue = SettingType == typeof(bool) ? bool.Parse(text)
                    : SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
            }
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting a new value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
