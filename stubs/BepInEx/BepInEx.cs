// Stand-in for the BepInEx plug-in loader: plug-in attributes and base class, the loader that
// creates plug-ins in dependency order, config files, logs and paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Plug-ins are built from the type list given to Chainloader.Start rather than found on disk.
    /// Each is added to one persistent manager object, in an order where its dependencies come
    /// first. Each plug-in's constructor opens its own config file, named by its GUID, under the
    /// root set through Paths.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // The host's part: the game's folder, under which BepInEx keeps its files.
        public static void SetRoot(string gameRoot) => GameRootPath = gameRoot;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's part: a game start with these plug-ins installed. Each is created after the
        // ones it depends on; one whose hard dependency is missing is refused.
        public static void Start(params Type[] plugins)
        {
            PluginInfos.Clear();
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var pending = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            while (pending.Count > 0)
            {
                var next = pending.Values.First(t => Dependencies(t).All(d => !pending.ContainsKey(d.DependencyGUID)));
                var metadata = next.GetCustomAttribute<BepInPlugin>();
                pending.Remove(metadata.GUID);
                var missing = Dependencies(next).Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)
                    && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
            log.LogMessage("Chainloader startup complete");
        }

        private static IEnumerable<BepInDependency> Dependencies(Type t) => t.GetCustomAttributes<BepInDependency>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Messages go straight to the console here, while in BepInEx a log source passes them to
        /// the registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);

        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal object defaultValue;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        public T Value
        {
            get => value;
            set { this.value = value; file.Save(); }
        }

        internal override object BoxedValue => value;
    }

    // A plug-in's settings file: [Section] headers and "Key = value" lines, with comments.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            // With no file yet, nothing is written here and saveOnInit is ignored, while BepInEx
            // saves a new file at once when that flag is set.
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Each call adds a new entry, so binding the same section and key twice writes it twice.
        /// BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var value = saved.TryGetValue((section, key), out var text) ? (T)Parse(text, typeof(T)) : defaultValue;
            var entry = new ConfigEntry<T>(this, value) { section = section, key = key, description = description, defaultValue = defaultValue };
            entries.Add(entry);
            Save();
            return entry;
        }

        private static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        private static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add(string.Empty);
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.description)) lines.Add("## " + e.description);
                    lines.Add("# Setting type: " + e.BoxedValue.GetType().Name);
                    lines.Add("# Default value: " + Format(e.defaultValue));
                    lines.Add(e.key + " = " + Format(e.BoxedValue));
                    lines.Add(string.Empty);
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
