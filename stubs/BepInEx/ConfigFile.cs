// Stand-in for BepInEx's configuration file (BepInEx.Configuration.ConfigFile, ConfigDefinition, ConfigDescription); written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its [Section] and its key.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() { return Section.GetHashCode() * 397 ^ Key.GetHashCode(); }

        public override string ToString() { return Section + "." + Key; }
    }

    /// <summary>The text written above a setting, its optional value limits and free tags.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>
    /// A plug-in's settings file in BepInEx's text form. Values found in the file are kept until a
    /// Bind claims them; every Bind and every change writes the whole file again.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _ownerMetadata;
        // Insertion order is kept so entries are written in the order they were bound, as BepInEx does.
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly object _ioLock = new object();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            SaveOnConfigSet = true;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default) every Bind and every changed value rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; }

        /// <summary>Raised when any bound setting changes its value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) { return _entries.Select(e => e.Definition).ToList(); } }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) { return _byDefinition[key]; } }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) { return _byDefinition.ContainsKey(key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_byDefinition.TryGetValue(configDefinition, out existing))
                {
                    // Binding the same setting twice hands back the first entry.
                    return (ConfigEntry<T>)existing;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(entry);
                _byDefinition[configDefinition] = entry;
                string saved;
                if (_orphaned.TryGetValue(configDefinition, out saved))
                {
                    entry.SetSerializedValue(saved);
                    _orphaned.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        /// <summary>Reads the file again: values of bound settings are set, the others kept for later binds.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphaned.Clear();
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2)
                    {
                        continue;
                    }
                    ConfigDefinition definition = new ConfigDefinition(section, split[0].Trim());
                    string value = split[1].Trim();
                    ConfigEntryBase entry;
                    if (_byDefinition.TryGetValue(definition, out entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        _orphaned[definition] = value;
                    }
                }
            }
        }

        /// <summary>Writes every setting (and values read but not bound yet) in BepInEx's text form.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                StringBuilder text = new StringBuilder();
                if (_ownerMetadata != null)
                {
                    text.Append("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version).Append('\n');
                    text.Append("## Plugin GUID: " + _ownerMetadata.GUID).Append('\n');
                    text.Append('\n');
                }
                var all = _entries.Select(e => new { e.Definition, Entry = e, Value = e.GetSerializedValue() })
                    .Concat(_orphaned.Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append("[" + section.Key + "]").Append('\n');
                    foreach (var item in section)
                    {
                        text.Append('\n');
                        if (item.Entry != null)
                        {
                            item.Entry.WriteDescription(text);
                        }
                        text.Append(item.Definition.Key + " = " + item.Value).Append('\n');
                    }
                    text.Append('\n');
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>Called by an entry whose value changed: raises the events, then saves.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        internal static void Warn(string text)
        {
            InternalLog.Source.LogWarning(text);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
