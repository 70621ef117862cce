// Stand-in for BepInEx (IL2CPP): plug-in metadata, the console log, config files under
// BepInEx/config and the base class that plug-ins derive from; the chainloader itself is the
// stand-in game's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute { public BepInProcess(string ProcessName) => this.ProcessName = ProcessName; public string ProcessName { get; } }

    public static class Paths
    {
        public static string GameRootPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        /// <summary>
        /// Writes only to the console, at three levels, unlike BepInEx, which has further levels
        /// such as Debug, Message and Fatal and routes each line through its log listeners,
        /// including the log file on disk.
        /// </summary>
        void Log(string level, object data) { lock (Console.Out) Console.WriteLine($"[{level}:{source}] {data}"); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
    }
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description) { File = file; Section = section; Key = key; Description = description; }
        public ConfigFile File { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract string Text { get; }
        public string GetSerializedValue() => Text;
        /// <summary>Sets the value from text, as a config manager does; unparsable text is refused.</summary>
        public void SetSerializedValue(string value) => BoxedValue = Parse(value) ?? throw new FormatException($"Not a value for {Key}: {value}");
        /// <summary>Parses a stored or typed value; an unparsable one gives null.</summary>
        internal abstract object? Parse(string text);
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(file, section, key, description) => value = defaultValue;
        public T Value
        {
            get => value;
            set
            {
                var clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value!);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                File.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => value!; set => Value = (T)value; }
        internal override string Text => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        internal override object? Parse(string text)
        {
            text = text.Trim();
            if (typeof(T).IsEnum) return Enum.TryParse(typeof(T), text, true, out var e) ? e : null;
            try { return Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (Exception) { return null; }
        }
    }
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A config file: bound entries read back their stored values; Save writes them all, and keeps unbound ones.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> stored = new();
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (System.IO.File.Exists(path))
            {
                string section = "";
                foreach (var raw in System.IO.File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is var i and > 0) stored[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs>? SettingChanged;
        public IEnumerable<ConfigEntryBase> Entries => entries;
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A key already bound with another type gives a second entry for the same section and
            // key here, unlike BepInEx, which throws an ArgumentException.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> known) return known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out var text) && entry.Parse(text) is T value)
                entry.BoxedValue = description.AcceptableValues == null ? value : description.AcceptableValues.Clamp(value);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!entries.Contains(entry)) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
        public void Save()
        {
            foreach (var e in entries) stored[(e.Section, e.Key)] = e.Text;
            var text = new StringBuilder();
            foreach (var section in stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var ((_, key), value) in stored.Where(p => p.Key.Item1 == section))
                {
                    var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                    // Each setting gets only its description as one "# " line, unlike BepInEx,
                    // which writes a "## " description line followed by lines for the setting
                    // type, the default value and any acceptable range.
                    if (entry != null) text.Append("# ").AppendLine(entry.Description.Description.ReplaceLineEndings(" "));
                    text.Append(key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static UnityEngine.GameObject? manager;
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
        /// <summary>Puts a new T on a kept game object.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            if (!manager) manager = new UnityEngine.GameObject("BepInEx_Manager");
            return manager!.AddComponent<T>();
        }
        public static IEnumerable<UnityEngine.GameObject> Kept => manager ? new[] { manager! } : Array.Empty<UnityEngine.GameObject>();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>BepInEx's helpers for behaviours; the plug-ins import the namespace but call none.</summary>
    public static class MonoBehaviourExtensions { }
}

namespace HarmonyLib
{
    /// <summary>BepInEx's Harmony fork has UnpatchSelf; the released Harmony names it UnpatchAll(Id).</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
