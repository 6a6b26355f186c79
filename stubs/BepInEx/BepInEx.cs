// Stand-in for the BepInEx plugin loader: the plugin attribute, BaseUnityPlugin with its Logger and
// Config, a ConfigFile in BepInEx's plain "[Section] / Key = Value" format, and console log sources.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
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

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value is a plain property here: setting it neither raises SettingChanged nor writes the
        /// file, unlike BepInEx, whose ConfigFile saves on each set by default.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<(string Section, string Key, string Value, string Description)> _entries = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _entries.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim(), null));
                }
            }
        }

        /// <summary>Reads the key's value from the file, or writes the key there with its default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            // Each call makes a new ConfigEntry even for a key already bound, where BepInEx
            // returns the existing entry.
            int index = _entries.FindIndex(e => e.Section == section && e.Key == key);
            if (index >= 0)
            {
                var found = _entries[index];
                _entries[index] = (section, key, found.Value, description);
                try { return new ConfigEntry<T> { Value = (T)converter.ConvertFromInvariantString(found.Value) }; }
                catch (Exception) { }
            }
            string text = converter.ConvertToInvariantString(defaultValue);
            if (defaultValue is bool) text = text.ToLowerInvariant();
            if (index >= 0) _entries[index] = (section, key, text, description);
            else _entries.Add((section, key, text, description));
            Save();
            return new ConfigEntry<T> { Value = defaultValue };
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description)) lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.Value);
                    lines.Add("");
                }
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx sends log events to its listeners, such
        /// as the console and disk log.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_sourceName}] {data}");
    }
}
