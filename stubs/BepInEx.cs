// Stand-in for BepInEx: the plug-in base class and attributes, the settings file
// (BepInEx/config/<Guid>.cfg, "[section]" and "key = value" lines), the log, and the paths, with
// the current folder as the game folder.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped here; BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored here; BepInEx keeps it and uses it to order plug-ins and
        /// require the ones they depend on.
        /// </summary>
        public BepInDependency(string dependencyGuid) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }

    public static class Paths
    {
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-ins in BepInEx; here the host does that.</summary>
    public static class Chainloader { }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            // Writes straight to standard output; BepInEx instead passes log events to its
            // registered log listeners.
            lock (typeof(ManualLogSource)) System.Console.Out.WriteLine($"[{level}:{_source}] {data}");
            System.Console.Out.Flush();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        /// <summary>Values read from the file, by section and key, kept until their entry is bound.</summary>
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            string section = "";
            if (File.Exists(_path))
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                        _read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { System.Console.Error.WriteLine($"Setting {section}.{key} = {text} is not a {typeof(T).Name}; the default is used."); }
                _read.Remove((section, key));
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            var all = _entries.Select(e => (e.Section, e.Key, e.Text, e.Description.Description))
                .Concat(_read.Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Value, (string)null)));
            foreach (var group in all.GroupBy(e => e.Item1))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(e.Item4)) lines.Add("## " + e.Item4);
                    lines.Add($"{e.Item2} = {e.Item3}");
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string Text { get; }

        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description) => Value = defaultValue;

        /// <summary>Kept within the entry's acceptable range.</summary>
        public T Value
        {
            get => _value;
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        internal override string Text => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check is made that the minimum is below the maximum, unlike BepInEx, which throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
