// Stand-in for BepInEx, the plug-in loader: a small working replacement for its config file, its
// log source and the loader call that finds a [BepInPlugin] class and puts it on a GameObject.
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
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is dropped here, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Puts every [BepInPlugin] class of the assembly on one manager GameObject, as BepInEx does.
        public static void Load(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (var t in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(t);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _sourceName;
        public ManualLogSource(string sourceName) { _sourceName = sourceName; }
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] _acceptableValues;
        public AcceptableValueList(params T[] acceptableValues) { _acceptableValues = acceptableValues; }
        public override bool IsValid(object value) => value is T v && _acceptableValues.Contains(v);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal ConfigFile File;
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            File = file; Definition = definition; Description = description;
        }
        public abstract object BoxedValue { get; set; }
        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, ConfigDescription description)
            : base(file, definition, description) { _value = value; }

        public T Value
        {
            get => _value;
            set
            {
                // a value outside the acceptable ones is not taken
                if (Description.AcceptableValues != null && !Description.AcceptableValues.IsValid(value)) return;
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                File.Changed(this);
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    // <guid>.cfg: [Section], a "## description" line and "Key = value" for each setting. A value
    // already in the file is the one a Bind reads; the file is written again on every change.
    public class ConfigFile
    {
        readonly string _path;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> _inFile = new Dictionary<(string, string), string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            // saveOnInit is ignored: where no file exists, BepInEx writes one at once, while here
            // nothing is written until the first Bind.
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq && eq > 0)
                    _inFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var known = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            var value = defaultValue;
            if (_inFile.TryGetValue((section, key), out var text))
            {
                try
                {
                    var read = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                    // A value from the file that is not acceptable leaves the default, whereas
                    // BepInEx clamps it to the first acceptable value.
                    if (description.AcceptableValues == null || description.AcceptableValues.IsValid(read)) value = read;
                }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        void Save()
        {
            // Only bound entries are written, so a key read from the file but never bound is lost
            // on the next save; BepInEx writes such orphaned entries back.
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, sb.ToString());
        }
    }
}
