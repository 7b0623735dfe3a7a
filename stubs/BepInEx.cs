// Stand-in for the BepInEx mod loader: the plugin attribute, the config folder, the plugin base class, a
// config file that really reads and writes its [Section] / Key = value file, and a log that writes to the console.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' config files.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public string Description;

        internal abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal override string Text
        {
            get => Convert.ToString(Value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        /// <summary>The file's values by section and key, bound or not, and then every bound entry's.</summary>
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        /// <summary>The bound entries, in the order they were bound.</summary>
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            Read();
        }

        // An entry that takes the file's value where the file has one; the file then holds every bound entry
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (values.TryGetValue((section, key), out string text)) entry.Text = text;
            entries.Add(entry);
            Save();
            return entry;
        }

        // Reads the file into the bound entries; an entry the file lacks keeps its value
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in entries)
            {
                if (values.TryGetValue((entry.Section, entry.Key), out string text)) entry.Text = text;
            }
        }

        // Writes every bound entry, and the file's other keys, section by section
        public void Save()
        {
            foreach (ConfigEntryBase entry in entries) values[(entry.Section, entry.Key)] = entry.Text;
            List<string> lines = new List<string>();
            foreach (string section in values.Keys.Select(k => k.Item1).Distinct().ToList())
            {
                lines.Add("[" + section + "]");
                foreach ((string, string) key in values.Keys.Where(k => k.Item1 == section))
                {
                    ConfigEntryBase entry = entries.Find(e => e.Section == section && e.Key == key.Item2);
                    if (entry != null) lines.Add("## " + entry.Description);
                    lines.Add(key.Item2 + " = " + values[key]);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        // Takes the file's Key = value lines, under their [Section], in place of what was read before
        private void Read()
        {
            values.Clear();
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogDebug(object data)
        {
            Console.WriteLine("[Debug  :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }
    }
}
