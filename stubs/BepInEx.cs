// Stand-in for BepInEx, the mod loader that hosts the plug-in: its plug-in attributes, the plug-in
// base class with its log and config file, and BepInEx.Configuration. A config file lives at
// <Paths.ConfigPath>/<GUID>.cfg as one [Section] per section and "Key = value" lines in the
// invariant culture; values stored there are read back when a setting is bound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>The loader's folders; the host points ConfigPath where the config files belong.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Nothing here checks that minValue is at most maxValue, whereas BepInEx's
        /// AcceptableValueRange throws an ArgumentException when minValue is greater.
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
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract string SerializedValue { get; }

        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, ConfigDescription description) : base(definition, description)
        {
            _file = file;
            _value = Clamp(value);
        }

        /// <summary>Setting it clamps to the range, saves the file and raises SettingChanged when the value changes.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(clamped, _value)) return;
                _value = clamped;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Convert.ToString writes a bool as True or False, whereas BepInEx writes true or false.
        /// </summary>
        public override string SerializedValue => Convert.ToString(_value, CultureInfo.InvariantCulture);

        private T Clamp(T value) => Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;

        /// <summary>
        /// Convert.ChangeType cannot turn a string into an enum, so this stub replaces a stored
        /// enum value with the default. BepInEx parses enums by name.
        /// </summary>
        internal static bool TryParse(string text, out T value)
        {
            try
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                value = default;
                return false;
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _stored = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                {
                    _stored[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }

        /// <summary>The value stored in the file under that section and key when it parses as T, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var value = _stored.TryGetValue(definition, out var text) && ConfigEntry<T>.TryParse(text, out var stored) ? stored : defaultValue;
            var entry = new ConfigEntry<T>(this, definition, value, configDescription);
            _entries[definition] = entry;
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(configDefinition.Section, configDefinition.Key, defaultValue, configDescription);

        /// <summary>Drops the entry and its stored value, so the next save leaves it out of the file.</summary>
        public bool Remove(ConfigDefinition key) => _stored.Remove(key) | _entries.Remove(key);

        /// <summary>Writes every bound entry and every stored value that nothing bound, sections in name order.</summary>
        public void Save()
        {
            var lines = new List<string>();
            var values = _stored.ToDictionary(kv => kv.Key, kv => (text: kv.Value, description: (string)null));
            foreach (var entry in _entries.Values) values[entry.Definition] = (entry.SerializedValue, entry.Description?.Description);
            foreach (var section in values.GroupBy(kv => kv.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                foreach (var (definition, (text, description)) in section.OrderBy(kv => kv.Key.Key, StringComparer.Ordinal))
                {
                    // Only the description precedes a key here. BepInEx also writes the setting's
                    // type, default value and acceptable values as comment lines.
                    if (description != null) lines.Add("## " + description);
                    lines.Add($"{definition.Key} = {text}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
