// Stand-in for the loader's settings file: binds entries and reads and writes a readable .cfg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries
        = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    // Values read from the file for keys nobody has bound (yet); Bind takes them, Save writes the rest back.
    private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
    private readonly object m_lock = new object();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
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
    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    // Host-facing look-ups (the `settings` and `set` commands).
    public ICollection<ConfigDefinition> Keys => m_entries.Keys;
    public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];
    public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];
    public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        // Any T is accepted here, unlike BepInEx, whose Bind throws when TomlTypeConverter has no
        // converter for the type.
        var definition = new ConfigDefinition(section, key);
        lock (m_lock)
        {
            if (m_entries.TryGetValue(definition, out ConfigEntryBase bound))
            {
                return bound as ConfigEntry<T> ?? throw new ArgumentException(
                    definition + " is already bound as " + bound.SettingType.Name);
            }

            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
            {
                throw new ArgumentException(definition + ": the acceptable values are not of type " + typeof(T).Name);
            }

            T value = defaultValue;
            if (m_orphans.TryGetValue(definition, out string text))
            {
                m_orphans.Remove(definition);
                // A value that no longer parses falls back to the default, as a fresh file would.
                try { value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { }
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription, value);
            m_entries[definition] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }
    }

    // Reads the file again: bound entries take its values (raising SettingChanged), the rest stay orphans.
    public void Reload()
    {
        lock (m_lock)
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int split = line.IndexOf('=');
                    if (split <= 0)
                    {
                        continue;
                    }

                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        // A hand-edited value that does not parse leaves the entry as it was.
                        try { entry.SetSerializedValue(value); }
                        catch (Exception) { }
                    }
                    else
                    {
                        m_orphans[definition] = value;
                    }
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }
    }

    public void Save()
    {
        lock (m_lock)
        {
            var text = new StringBuilder();
            // Bound entries in bind order, then orphans, grouped by section in order of first appearance.
            var all = m_entries.Keys.Concat(m_orphans.Keys);
            foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigDefinition definition in section)
                {
                    text.Append('\n');
                    if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        }

                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ")
                            .Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                        if (entry.Description.AcceptableValues != null)
                        {
                            text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        }

                        text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                    }
                    else
                    {
                        text.Append(definition.Key).Append(" = ").Append(m_orphans[definition]).Append('\n');
                    }
                }

                text.Append('\n');
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet)
        {
            Save();
        }
    }
}
