// Stand-in for BepInEx's logging and configuration: log sources write through Unity's Debug log,
// and settings live in memory (nothing is written to a .cfg file).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogError(object data) => UnityEngine.Debug.LogError("[" + SourceName + "] " + data);
        public void LogWarning(object data) => UnityEngine.Debug.LogWarning("[" + SourceName + "] " + data);
        public void LogInfo(object data) => UnityEngine.Debug.Log("[" + SourceName + "] " + data);
        public void LogDebug(object data) => UnityEngine.Debug.Log("[" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, string description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description) : base(definition, description) => value = defaultValue;

        /// <summary>Raised when Value changes.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            // Values are stored exactly as given; BepInEx's setter first clamps them to the
            // entry's acceptable-value range, which this stub does not have.
            set
            {
                if (EqualityComparer<T>.Default.Equals(value, this.value)) return;
                this.value = value;
                // Only this entry's event fires; in BepInEx the owning ConfigFile also raises its
                // own SettingChanged and, by default, saves the file.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        // The stand-in keeps settings in memory only; the file named is never written.
        public ConfigFile(string configPath, bool saveOnInit) { }

        public ICollection<ConfigEntryBase> Values => entries.Values;

        // Binding the same section and key again returns the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (!entries.TryGetValue(definition.ToString(), out ConfigEntryBase entry))
                entries[definition.ToString()] = entry = new ConfigEntry<T>(definition, defaultValue, description);
            return (ConfigEntry<T>)entry;
        }
    }
}
