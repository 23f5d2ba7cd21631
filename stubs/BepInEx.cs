// Stand-in for the host BepInEx: the attributes, plug-in base class, config file and logger
// that the plug-in uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Reads the subclass's BepInPlugin and gives it a logger and its config file, as the
        // loader does for each plug-in.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here only changes the property: nothing is saved and no change event
        /// fires, unlike BepInEx, which by default saves the file on each set.
        /// </summary>
        public T Value { get; set; }

        // Written as the user would type it: true/false, numbers in the invariant culture.
        internal string Text => Value is bool ? Value.ToString().ToLowerInvariant() : TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(Value);
    }

    // A file of "[Section]" headers, "## description" comments and "Key = Value" lines.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> bound =
            new List<(string, string, string, Func<string>)>();

        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();

        // The file is read once, so values not yet bound survive the writes that Bind makes.
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (fileValues.TryGetValue(section + "\n" + key, out text))
            {
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }

            // Binding the same section and key twice makes a second entry and a second line in the
            // file here, unlike BepInEx, which returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(value);
            bound.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter writer = new StreamWriter(path))
            {
                foreach (var group in bound.GroupBy(entry => entry.Section))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    writer.WriteLine();
                    foreach (var entry in group)
                    {
                        writer.WriteLine("## " + entry.Description);
                        writer.WriteLine(entry.Key + " = " + entry.Text());
                        writer.WriteLine();
                    }
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes straight to the console here, unlike BepInEx, which hands each entry to its
            // registered log listeners.
            Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }
}
