// Stand-in for BepInEx, the mod loader that loads the plug-in: only what src/ and its host use.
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
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    /// <summary>Gives each plug-in a log named after it and its own BepInEx/config/&lt;GUID&gt;.cfg.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// This stub writes straight to the console, whereas BepInEx passes the message to its log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public abstract string SerializedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            _value = Clamp(value);
        }

        public event EventHandler? SettingChanged;

        /// <summary>A changed value is kept in range, announced, and written to the file at once.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                _file.Save();
            }
        }

        public override string SerializedValue => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";

        private T Clamp(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
    }

    /// <summary>Reads the saved `[Section]` / `Key = value` lines once; binding the same key again gives the same entry.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                    _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var bound))
                return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (_saved.TryGetValue((section, key), out var text))
            {
                // Only a FormatException is caught here. BepInEx catches any failure to parse a
                // saved value, logs a warning and keeps the default.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription ?? new ConfigDescription(""));
            _entries[(section, key)] = entry;
            // Unlike BepInEx, which saves the file after binding a new entry, this stub writes
            // nothing until a value changes or Save is called.
            return entry;
        }

        /// <summary>
        /// Keys read from the file but never bound are dropped on save here, whereas BepInEx keeps
        /// them and writes them back.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.Values.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                    lines.AddRange(new[] { "", $"# {entry.Description.Description}", $"{entry.Key} = {entry.SerializedValue}" });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllLines(_path, lines);
        }
    }
}
