// Stand-in for the BepInEx mod loader's plugin base, logger and config file (the loader is not
// served here). The config file is read at start and written by Save, grouped by section.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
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
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    public static class Paths
    {
        // BepInEx/config under the working directory, unless a host points it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine(string.Format("[Info   : {0}] {1}", source, data)); }
        public void LogWarning(object data) { Console.WriteLine(string.Format("[Warning: {0}] {1}", source, data)); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        public override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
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

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
            Value = defaultValue;
        }

        // Values outside the acceptable range are clamped, whether set in code or read from file.
        public T Value
        {
            get { return value; }
            // Setting Value here only clamps and stores. In BepInEx it also raises SettingChanged
            // and, by default, saves the file.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        // Culture-invariant text, as it stands in the file; text that does not parse is ignored.
        internal override string Text
        {
            get { return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture); }
            set
            {
                // Only FormatException is caught, and silently. BepInEx ignores any value it
                // cannot convert and logs a warning naming the setting.
                try { Value = (T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // What the file held at start and no Bind has claimed yet; kept so Save does not drop it.
        private readonly List<string[]> unclaimed = new List<string[]>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    unclaimed.Add(new[] { section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim() });
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Takes the value the file holds; an entry the file lacks is written to it at once.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            string[] held = unclaimed.FirstOrDefault(u => u[0] == section && u[1] == key);
            if (held == null)
            {
                Save();
                return entry;
            }
            unclaimed.Remove(held);
            entry.Text = held[2];
            return entry;
        }

        public void Save()
        {
            var lines = entries.Select(e => new { section = e.Section, key = e.Key, note = e.Description.Description, text = e.Text })
                .Concat(unclaimed.Select(u => new { section = u[0], key = u[1], note = "", text = u[2] }));
            using (StreamWriter w = new StreamWriter(CreateFolder(path)))
            {
                foreach (var group in lines.GroupBy(l => l.section))
                {
                    w.WriteLine(string.Format("[{0}]", group.Key));
                    w.WriteLine();
                    foreach (var l in group)
                    {
                        // Only the description goes above each entry here. BepInEx also writes a
                        // plugin header and each setting's type and default value.
                        if (l.note.Length > 0) w.WriteLine("# " + l.note);
                        w.WriteLine(string.Format("{0} = {1}", l.key, l.text));
                        w.WriteLine();
                    }
                }
            }
        }

        private static string CreateFolder(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }
    }
}
