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
        /// <summary>
        /// No characters are checked here. BepInEx's constructor throws for a section or key that
        /// contains "=", newlines, tabs, backslashes, quotes or brackets, or that starts or ends
        /// with whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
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

    /// <summary>The text written above a setting and its optional value limits.</summary>
    public class ConfigDescription
    {
        /// <summary>
        /// This stub keeps a null description and takes no tags. BepInEx's constructor throws
        /// ArgumentNullException for a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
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

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Raised when any bound setting changes its value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) { return _byDefinition[key]; } }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) { return _byDefinition.ContainsKey(key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>
        /// Each call adds a new entry, even when the definition is already bound, so a second Bind
        /// of one setting leaves two entries and Save writes both. BepInEx instead returns the
        /// entry already bound under that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            lock (_ioLock)
            {
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(entry);
                _byDefinition[configDefinition] = entry;
                string saved;
                if (_orphaned.TryGetValue(configDefinition, out saved))
                {
                    entry.SetSerializedValue(saved);
                    _orphaned.Remove(configDefinition);
                }
                Save();
                return entry;
            }
        }

        /// <summary>Reads the file: its values are kept for later binds.</summary>
        public void Reload()
        {
            // Every line read goes into _orphaned, so a Reload after a Bind leaves bound values
            // unchanged, and the next Save writes the key twice. BepInEx's Reload also sets values
            // on entries that are already bound and raises ConfigReloaded.
            lock (_ioLock)
            {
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
                    _orphaned[definition] = split[1].Trim();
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
                text.Append("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version).Append('\n');
                text.Append("## Plugin GUID: " + _ownerMetadata.GUID).Append('\n');
                text.Append('\n');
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
            Save();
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
