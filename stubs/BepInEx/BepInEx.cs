// Stand-in for the BepInEx plugin loader: the plugin base class, its attributes, paths, the loaded
// plugin list, logging and the .cfg settings file. Only the members the plugin calls; not BepInEx's code.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable here so a host can choose the folder; in BepInEx plugins can only read it,
        /// because the loader sets it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>
    /// Empty in this stub; BepInEx's PluginInfo carries the plugin's metadata, instance and
    /// location.
    /// </summary>
    public sealed class PluginInfo
    {
    }

    /// <summary>The logger and the .cfg file come from the class's [BepInPlugin].</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] fails here with a NullReferenceException on metadata;
            // BepInEx throws an InvalidOperationException instead.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID; the host adds the ones it plays.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels here; BepInEx's LogLevel also has None, Fatal, Message, Debug and All.
    /// </summary>
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    /// <summary>Writes to the console.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is accepted here; BepInEx throws an ArgumentException unless minValue is below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDescription description)
        {
            ConfigFile = file;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    /// <summary>Setting Value keeps it in range, saves the file and raises SettingChanged.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, T value, ConfigDescription description)
            : base(file, description)
        {
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                // Saves on every change here; BepInEx saves only while the file's SaveOnConfigSet
                // is true, which is its default, and it also raises the file's own SettingChanged
                // event.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value) => Description?.AcceptableValues is null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>The section and key of a setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    /// <summary>
    /// Reads and writes a .cfg file of [Section] headers and "Key = value" lines. Values the file
    /// holds that nothing has bound yet stay orphaned entries, are written back, and are taken
    /// over by the first Bind of their section and key.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var value = OrphanedEntries.TryGetValue(definition, out var text) ? Parse(text, defaultValue) : defaultValue;
            OrphanedEntries.Remove(definition);
            var entry = new ConfigEntry<T>(this, value, configDescription);
            _entries[definition] = entry;
            Save();
            return entry;
        }

        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Finds a bound entry only, never an orphaned value.</summary>
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(new ConfigDefinition(section, key), out var bound);
            entry = bound as ConfigEntry<T>;
            return entry != null;
        }

        public void Save()
        {
            var values = OrphanedEntries.ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (var pair in _entries) values[pair.Key] = Format(pair.Value.BoxedValue);
            var lines = new List<string>();
            foreach (var section in values.GroupBy(pair => pair.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + section.Key + "]");
                foreach (var pair in section)
                {
                    // Only the description is written, as a ## line; BepInEx also writes the
                    // setting's type, default value and acceptable values as # comments, plus a
                    // header that names the plugin.
                    if (_entries.TryGetValue(pair.Key, out var entry) && !string.IsNullOrEmpty(entry.Description?.Description))
                        lines.Add("## " + entry.Description.Description);
                    lines.Add(pair.Key.Key + " = " + pair.Value);
                }
            }

            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var split = line.IndexOf('=');
                if (split > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        private static T Parse<T>(string text, T defaultValue)
        {
            try { return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
            {
                return defaultValue;
            }
        }

        private static string Format(object value) => value is bool flag
            ? (flag ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
