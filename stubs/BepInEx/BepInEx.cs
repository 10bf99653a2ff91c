// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in
// attributes, a base plug-in with Logger and Config ready before Awake, an ini-style config file with
// value ranges, and log sources printing to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the raw string here, unlike BepInEx, which parses it into a version
        /// object.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The Flags argument is dropped and no Flags property exists here, unlike BepInEx, which
        /// keeps it so a soft dependency can be told from a hard one.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        private static string _configPath;

        /// <summary>The folder of the config files (default BepInEx/config under the current directory), created when missing.</summary>
        public static string ConfigPath
        {
            get
            {
                var path = _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                Directory.CreateDirectory(path);
                return path;
            }
            set => _configPath = value;
        }
    }

    /// <summary>Logger and Config are built from the type's [BepInPlugin] before Awake runs.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four levels exist here, unlike BepInEx, whose flags enum also has None, Fatal, Message
    /// and All.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    /// <summary>Prints one line per message to the console and hands it to the listeners.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            // The source prints to the console itself here, unlike BepInEx, where a source only
            // raises its log event and a console listener prints it.
            Console.WriteLine(args.ToString());
            foreach (var listener in Logger.Listeners.ToArray()) listener.LogEvent(this, args);
        }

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
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check that minValue is below maxValue here, unlike BepInEx, which throws an
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = ClampValue(value);
        }

        public override object BoxedValue => _value;

        /// <summary>Setting clamps the value to its range, saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var clamped = ClampValue(value);
                if (Equals(clamped, _value)) return;
                _value = clamped;
                // Every change is saved at once here, unlike BepInEx, which saves only while the
                // file's SaveOnConfigSet is true.
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T ClampValue(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>An ini-style file: [Section] headers, "## description" comments and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            if (saveOnInit) Save();
        }

        private void Load()
        {
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            T value = defaultValue;
            if (_fileValues.TryGetValue((section, key), out var text))
            {
                // Text goes through Convert.ChangeType here, unlike BepInEx, which uses its TOML
                // type converter.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            var sections = _entries.Select(e => e.Section).Concat(_fileValues.Keys.Select(k => k.Item1)).Distinct();
            foreach (var section in sections)
            {
                lines.Add($"[{section}]");
                lines.Add(string.Empty);
                foreach (var entry in _entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description)) lines.Add("## " + entry.Description.Description);
                    if (entry.Description?.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                    lines.Add(string.Empty);
                }
                // Values in the file that nothing has bound yet are kept as they were.
                foreach (var orphan in _fileValues.Where(kv => kv.Key.Item1 == section && !_entries.Any(e => e.Section == section && e.Key == kv.Key.Item2)))
                {
                    lines.Add($"{orphan.Key.Item2} = {orphan.Value}");
                    lines.Add(string.Empty);
                }
            }
            // Only headers, descriptions, ranges and values are written here, unlike BepInEx,
            // which also writes a plug-in header and each setting's type and default value.
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
