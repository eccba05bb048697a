// Plain stand-in of BepInEx 5 for building and running the plug-in off the game: plug-in
// attributes, BaseUnityPlugin, a .cfg-backed ConfigFile, console logging, Paths and a Chainloader
// that puts each [BepInPlugin] class on a GameObject. Only what the plug-in calls is here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    /// <summary>Folders of the game install; the host points them at a game folder.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ProcessName { get; private set; }

        /// <summary>Host call: game folder and executable name, as BepInEx reads them at start.</summary>
        public static void SetGame(string gameRoot, string processName)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ProcessName = processName;
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            PluginInfo info;
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            // BepInEx 5 passes false here, so a config file is first written by a Bind. This stub
            // passes true, so the file is rewritten as soon as the plug-in is built. No entry is
            // bound yet, so the file is left empty until the first Bind saves again; stored values
            // survive only in memory.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? ".", meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Host call: loads every [BepInPlugin] class of the DLLs under Paths.PluginPath onto one kept
        /// GameObject, dependencies first, skipping plug-ins bound to another process or missing a
        /// hard dependency.
        /// </summary>
        public static void LoadPlugins()
        {
            var types = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                .Select(Assembly.LoadFrom).SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var guids = new HashSet<string>(types.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            // A plug-in waits for the ones it depends on that are present.
            var ordered = new List<Type>();
            while (types.Count > 0)
            {
                Type next = types.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => !guids.Contains(d.DependencyGUID) || ordered.Any(o => o.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)))
                    ?? types[0];
                types.Remove(next);
                ordered.Add(next);
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var log = new ManualLogSource("BepInEx");
            foreach (Type t in ordered)
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                var processes = t.GetCustomAttributes<BepInProcess>().ToList();
                if (processes.Count > 0 && !processes.Any(p => string.Equals(p.ProcessName, Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    log.LogWarning("Skipping [" + meta.Name + "] because of process filters");
                    continue;
                }
                var missing = t.GetCustomAttributes<BepInDependency>()
                    .FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    log.LogError("Could not load [" + meta.Name + "] because it is missing " + missing.DependencyGUID);
                    continue;
                }
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                ManagerObject.AddComponent(t);
            }
        }

        /// <summary>Host call: forgets every loaded plug-in, for a fresh start.</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            ManagerObject = null;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>Every line logged, as "[Level:Source] message", so a run can read the log back.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> LineLogged;

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
            LineLogged?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws an ArgumentException unless minValue is below maxValue; this stub accepts
        /// any pair, including a reversed one.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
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

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize()
        {
            object v = BoxedValue;
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
        }

        internal void Deserialize(string text, Type type)
        {
            // BepInEx logs a warning when a stored value cannot be parsed; this stub drops the
            // failure silently, and the entry keeps its clamped default.
            try
            {
                BoxedValue = type.IsEnum ? Enum.Parse(type, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                T v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnEntryChanged();
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            // In BepInEx, setting BoxedValue goes through Value, which raises SettingChanged and
            // saves. This stub only clamps and stores, so a value read from the file during Bind
            // raises no event.
            set { _value = Clamp((T)value); }
        }

        private T Clamp(T value)
        {
            AcceptableValueBase range = Description?.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }
    }

    /// <summary>A BepInEx-style .cfg file: [Section] headers and Key = Value lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = true;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string stored;
            if (_stored.TryGetValue(section + "\n" + key, out stored))
                entry.Deserialize(stored, typeof(T));
            _entries.Add(entry);
            // BepInEx saves here only when SaveOnConfigSet is true; this stub saves on every new
            // binding.
            Save();
            return entry;
        }

        /// <summary>
        /// BepInEx Reload writes the values it reads into entries already bound and keeps the rest
        /// as orphaned entries. This stub only refills the lookup that Bind reads, so an entry
        /// bound earlier keeps its current value after Reload.
        /// </summary>
        public void Reload()
        {
            _stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Unlike BepInEx, which also writes back orphaned entries, this stub writes only bound
        /// entries, so lines for keys not yet bound are dropped from the file. It also omits the
        /// file header and the setting type, default value and acceptable-range comment lines.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description))
                        sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, handed on to Lib.Harmony's UnpatchAll for this id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
