// Stand-in for BepInEx: plug-in attributes, the plug-in base with its logger, config and info, the
// config file with typed, range-clamped entries and change events, and a chainloader that loads the
// plug-in classes of a DLL onto one manager object kept across scenes.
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
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.Loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
            // The file goes under a BepInEx/config folder beside the plug-in DLL and gets no
            // plug-in header; BepInEx itself uses its config folder under the game root and heads
            // the file with the plug-in's name, version and GUID.
            Config = new ConfigFile(Path.Combine(Path.GetDirectoryName(Info.Location), "BepInEx", "config", Info.Metadata.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static PluginInfo Loading;

        /// <summary>
        /// Adds each plug-in class of the DLL, in a component of one manager object that survives
        /// scene loads; its Awake runs at once.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            var assembly = Assembly.LoadFrom(dllPath);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var loaded = new List<BaseUnityPlugin>();
            // BepInDependency is never read, so plug-ins load in reflection order with no
            // dependency check, while BepInEx's chainloader orders plug-ins by their dependencies
            // and skips any whose dependency is missing.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                Loading = new PluginInfo { Metadata = metadata, Location = Path.GetFullPath(dllPath) };
                loaded.Add((BaseUnityPlugin)manager.AddComponent(type));
                Loading = null;
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Each call goes straight to Engine.Print; BepInEx instead raises a log event that its
        /// registered listeners handle.
        /// </summary>
        private void Log(string level, object data) => Engine.Print($"[{level,-7}: {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Serialized { get; }
        internal abstract Type SettingType { get; }
        internal abstract string DefaultSerialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
            this.defaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        /// <summary>Clamped to its acceptable values; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal void Load(string text) => value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        internal override string Serialized => Format(value);
        internal override string DefaultSerialized => Format(defaultValue);
        internal override Type SettingType => typeof(T);
        private static string Format(T v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A "[Section]" and "Key = value" file. Entries read from the file but not bound are kept and
    /// written back; comments are rewritten from the bound entries' descriptions on save.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string section, string key), string> unbound = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Here a key that is already bound is stored again as unbound instead of updating its
        /// entry, and there is no reload event; BepInEx sets the bound entries' values and raises
        /// ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var pair = line.Split('=', 2);
                    unbound[(section, pair[0].Trim())] = pair[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (unbound.Remove((section, key), out var text)) entry.Load(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            var sections = entries.Select(e => e.Section).Concat(unbound.Keys.Select(k => k.section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                lines.Add("[" + section + "]");
                foreach (var entry in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + entry.DefaultSerialized);
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Key + " = " + entry.Serialized);
                }
                foreach (var ((_, key), text) in unbound.Where(u => u.Key.section == section))
                {
                    lines.Add("");
                    lines.Add(key + " = " + text);
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
