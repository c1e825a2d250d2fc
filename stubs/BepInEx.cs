/*
 * Stand-in for the BepInEx 5 mod loader, which needs the game to run: only the members DorveRa
 * calls. A plug-in's config lives in Paths.ConfigPath/GUID.cfg: Bind reads a value from it (or
 * takes the default, clamped to its acceptable range) and writes the file, as does setting a
 * value and Save. Chainloader.PluginInfos holds the loaded plug-ins; ManualLogSource prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The Flags argument is dropped here, while the real BepInEx attribute keeps it in its
        /// Flags property so the chain loader can tell hard dependencies from soft ones.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        /// <summary>The config folder; the host sets it.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    /// <summary>A plug-in: its info from the chain loader, its log and its own config file.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var i) ? i : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        /// <summary>Setting clamps to the acceptable range and, with SaveOnConfigSet, writes the file.</summary>
        public T Value
        {
            get => value;
            // Here every set saves the file, even when the value has not changed, and no
            // SettingChanged event is raised. BepInEx returns early when the new value equals the
            // old one and raises SettingChanged when it differs.
            set
            {
                this.value = Description?.AcceptableValues is AcceptableValueBase a ? (T)a.Clamp(value) : value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override string Text => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Reads "Key = value" lines under "[Section]" headers from an existing file.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    read[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here. BepInEx hands back the
        /// entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var e = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            entries.Add(e);
            try
            {
                if (read.TryGetValue(section + "\n" + key, out var s)) defaultValue = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            e.Value = defaultValue;
            return e;
        }

        /// <summary>
        /// Only bound entries are written here, so any read value that was never bound is lost.
        /// BepInEx keeps such values as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new StreamWriter(ConfigFilePath))
                foreach (var g in entries.GroupBy(e => e.Section))
                {
                    w.WriteLine($"[{g.Key}]");
                    foreach (var e in g) w.WriteLine($"\n## {e.Description?.Description}\n{e.Key} = {e.Text}");
                    w.WriteLine();
                }
        }
    }
}
