// Stand-in for BepInEx 5 (BepInEx, BepInEx.Logging, BepInEx.Configuration): the plugin base class with its config
// file, logger and location, as the chainloader gives them to a plugin. The config file is plain ini.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, while BepInEx's attribute keeps it as a parsed Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Stores nothing and nothing checks it, unlike BepInEx, whose chainloader does not load a
        /// plugin whose dependency is missing or too old.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    public static class Paths
    {
        /// <summary>Set by the host; BepInEx/config under the current directory until then.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints each line to the console, as BepInEx's console does.</summary>
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        /// <summary>
        /// A minimum above the maximum is not rejected here, while BepInEx's constructor throws.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value)
        {
            T given = (T)value;
            return given.CompareTo(min) < 0 ? min : given.CompareTo(max) > 0 ? max : given;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        /// <summary>Kept within the entry's AcceptableValueRange.</summary>
        public T Value
        {
            get { return value; }
            // Setting a value here neither raises SettingChanged nor saves the file, while BepInEx
            // by default saves the config file on each set.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        internal override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>Takes the value already in the file when there is one, then saves the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice makes a second entry here, where BepInEx
            // hands back the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription };
            entry.Value = defaultValue;
            Load(entry);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in entries) Load(entry);
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in entries.OrderBy(entry => entry.Section).ThenBy(entry => entry.Key))
            {
                if (entry.Section != section) text.AppendLine("[" + (section = entry.Section) + "]").AppendLine();
                text.AppendLine("## " + entry.Description.Description);
                text.AppendLine(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        void Read()
        {
            stored.Clear();
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) stored[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        void Load(ConfigEntryBase entry)
        {
            string raw;
            if (stored.TryGetValue(entry.Section + "/" + entry.Key, out raw)) entry.BoxedValue = Convert.ChangeType(raw, entry.BoxedValue.GetType(), CultureInfo.InvariantCulture);
        }
    }
}
