// Stand-in for the BepInEx 6 IL2CPP mod loader: plug-in attributes, paths, logging, the config file
// (really read and written in the loader's format) and the native hook interface (game on Windows x64 only).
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data)
        {
            // Prints straight to the console, while BepInEx hands the event to its registered log
            // listeners.
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value, object fallback);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value, object fallback) => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        public T[] AcceptableValues { get; }
        public override object Clamp(object value, object fallback) => AcceptableValues.Any(v => v.Equals((T)value)) ? value : fallback;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        internal void SetSerializedValue(string text)
        {
            // Parses with Convert.ChangeType, so enum settings never load here, and a bad value is
            // dropped silently. BepInEx converts through its TOML type converter and logs a
            // warning for a value it cannot parse.
            try { BoxedValue = Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
        internal string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => value = defaultValue;
        public T Value
        {
            get => value;
            set
            {
                var clamped = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value, DefaultValue);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                // Only raises SettingChanged. BepInEx also saves the file after a change while
                // SaveOnConfigSet is on, but this stub never writes it.
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// An INI-like file of [Section] headers, "Key = Value" lines and # comments. Values that no entry
    /// binds are kept and written back, as the loader does.
    /// </summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string Section, string Key), string> orphaned = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Each call adds a new entry, so binding the same section and key twice yields two
            // entries. BepInEx returns the existing one instead.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (orphaned.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            return entry;
        }

        public void Reload()
        {
            orphaned.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int index = line.IndexOf('=');
                if (index <= 0) continue;
                var key = (section, line[..index].Trim());
                var value = line[(index + 1)..].Trim();
                var entry = entries.FirstOrDefault(e => e.Section == key.section && e.Key == key.Item2);
                if (entry != null) entry.SetSerializedValue(value); else orphaned[key] = value;
            }
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(false));
            var sections = entries.Select(e => e.Section).Concat(orphaned.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                writer.WriteLine($"[{section}]");
                writer.WriteLine();
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description)) writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine($"# Default value: {Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)}");
                    writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                    writer.WriteLine();
                }
                foreach (var orphan in orphaned.Where(o => o.Key.Section == section))
                    writer.WriteLine($"{orphan.Key.Key} = {orphan.Value}");
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>What AddComponent created, in order, for the host's frame loop.</summary>
        public static readonly List<object> Components = new();
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            // Builds a plain instance and lists it. No Unity GameObject or IL2CPP type
            // registration is involved.
            var component = (T)Activator.CreateInstance(typeof(T), new Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase().Pointer);
            Components.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    public interface INativeDetour : IDisposable
    {
        /// <summary>
        /// Always throws in this stub, so any code that installs a native hook fails here.
        /// </summary>
        public static INativeDetour CreateAndApply<T>(IntPtr from, T to, out T original) where T : Delegate
            => throw new PlatformNotSupportedException("Native detours exist only in the game on Windows x64.");
    }
}
