// Stand-in for BepInEx: the plugin attribute, the base plugin class with its logger and
// config file, and Paths. The host (examples/Server) sets Paths.ConfigPath and creates
// the plugin as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays a plain string in this stub; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// This stub writes each entry straight to standard output; BepInEx instead hands it to its
        /// registered log listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    // A .cfg file in BepInEx's form: "[Section]" headers and "Key = Value" lines, with
    // "##" description comments.
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _read = new Dictionary<string, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) _read = ReadFile();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and Save then writes
        /// both; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_read.TryGetValue(section + "." + key, out string raw)) entry.SetSerializedValue(raw);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _read = ReadFile();
            foreach (ConfigEntryBase e in _entries)
                if (_read.TryGetValue(e.Section + "." + e.Key, out string raw)) e.SetSerializedValue(raw);
        }

        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        private void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != section) continue;
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Serialize(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, object defaultValue, string description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        // A value that can't be read keeps the one the entry has.
        public abstract void SetSerializedValue(string raw);

        internal static string Serialize(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value only stores it in this stub; in BepInEx the setter raises SettingChanged
        /// and, with SaveOnConfigSet on, saves the file.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get { return Value; } }

        public ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        public override void SetSerializedValue(string raw)
        {
            try
            {
                Value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), raw, true)
                    : (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine("[Warning:   BepInEx] " + Section + "." + Key + ": cannot read '" + raw + "'; kept " + Serialize(Value) + ".");
            }
        }
    }
}
