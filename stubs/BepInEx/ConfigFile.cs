// Stand-in for BepInEx's ConfigFile: settings bound in code, persisted in BepInEx's plain .cfg format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _entryOrder = new List<ConfigEntryBase>();
        // Values read from the file that nothing has bound yet; written back on Save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> _orphanOrder = new List<ConfigDefinition>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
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

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Returns the entry already bound to section/key, or binds a new one: a value the file holds is
        /// parsed and clamped (unparsable text keeps the default); a setting the file lacks is written out.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }

            var definition = new ConfigDefinition(section, key);
            bool addedToFile;
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }

                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries.Add(definition, entry);
                _entryOrder.Add(entry);
                addedToFile = !_orphans.TryGetValue(definition, out string stored);
                if (!addedToFile)
                {
                    _orphans.Remove(definition);
                    _orphanOrder.Remove(definition);
                    _reloading = true;
                    try
                    {
                        entry.SetSerializedValue(stored);
                    }
                    finally
                    {
                        _reloading = false;
                    }
                }
            }

            // A setting already in the file leaves the file as it is, so text the plug-in reads back
            // right after binding (a legacy value, say) is still there.
            if (addedToFile)
            {
                // BepInEx saves after binding any new entry when SaveOnConfigSet is on, whether or
                // not the file held the key; this stub saves only for keys the file lacked and has
                // no SaveOnConfigSet switch.
                Save();
            }

            return entry;
        }

        /// <summary>Re-reads the file: bound settings take the stored values, other keys are kept as orphans.</summary>
        public void Reload()
        {
            // BepInEx raises the file's ConfigReloaded event after a reload; this stub has no such
            // event.
            lock (_ioLock)
            {
                _orphans.Clear();
                _orphanOrder.Clear();
                _reloading = true;
                try
                {
                    string section = string.Empty;
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }

                        int separator = line.IndexOf('=');
                        if (separator < 0) continue;
                        ConfigDefinition definition;
                        try
                        {
                            definition = new ConfigDefinition(section, line.Substring(0, separator).Trim());
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }

                        string value = line.Substring(separator + 1).Trim();
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            if (!_orphans.ContainsKey(definition)) _orphanOrder.Add(definition);
                            _orphans[definition] = value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        /// <summary>
        /// Writes every setting: sections in ordinal order; inside a section the bound settings in bind
        /// order with their descriptions, then the unbound keys from the file.
        /// </summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringBuilder(64 * 1024);
                if (_ownerMetadata != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(_ownerMetadata.Name).Append(" v").Append(_ownerMetadata.Version).AppendLine();
                    text.Append("## Plugin GUID: ").Append(_ownerMetadata.GUID).AppendLine();
                    text.AppendLine();
                }

                var sections = _entryOrder.Select(e => e.Definition.Section)
                    .Concat(_orphanOrder.Select(d => d.Section))
                    .Distinct()
                    .OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).Append(']').AppendLine();
                    foreach (ConfigEntryBase entry in _entryOrder.Where(e => e.Definition.Section == section))
                    {
                        text.AppendLine();
                        text.Append(entry.DescriptionText);
                        text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine();
                    }

                    foreach (ConfigDefinition orphan in _orphanOrder.Where(d => d.Section == section))
                    {
                        text.AppendLine();
                        text.Append(orphan.Key).Append(" = ").Append(_orphans[orphan]).AppendLine();
                    }

                    text.AppendLine();
                }

                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!_reloading)
            {
                Save();
            }
        }
    }
}
