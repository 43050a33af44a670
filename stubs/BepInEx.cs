// Stand-in for the BepInEx mod loader: plugin attribute and base class, .cfg config binding,
// console logging, and the chainloader that adds and removes plugins.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "BepInEx/config";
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

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject manager;

        /// <summary>Adds every [BepInPlugin] type of the assembly to one manager object, as the loader does at start.</summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly, string configPath)
        {
            Paths.ConfigPath = configPath;
            manager ??= new GameObject("BepInEx_Manager");
            return assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }

        public static void Unload()
        {
            if (manager != null) UnityEngine.Object.Destroy(manager);
            manager = null;
        }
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
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Takes any bounds without checking them, whereas BepInEx throws an ArgumentException when
        /// the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file) => this.file = file;
        /// <summary>
        /// Every value is lowercased, strings included, whereas BepInEx lowercases only booleans
        /// and keeps the case of strings.
        /// </summary>
        public override string Serialized => Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();

        public T Value
        {
            get => value;
            // Saves even when the value is unchanged and raises no SettingChanged event, whereas
            // BepInEx returns early on an equal value.
            set
            {
                Set(value);
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal void Set(T newValue) => value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(newValue) : newValue;
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<string, string> stored = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.Contains('=')) stored[section + "." + line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
                }
            // Saves even when the file already existed, rewriting it with no entries yet, whereas
            // BepInEx saves on init only when the file is missing; values read above stay in
            // stored until bound.
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value already in the file wins over the default; either is kept inside the acceptable range.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription };
            T value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entry.Set(value); entries.Add(entry);
            // Saves after every bind regardless of SaveOnConfigSet, whereas BepInEx saves here
            // only when that flag is true.
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine(entry.Key + " = " + entry.Serialized);
                }
                writer.WriteLine();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
