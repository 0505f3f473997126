// Stand-in for the BepInEx 5 loader: the plugin attribute and base class, a logger that writes to
// the console, and a config file that reads and writes BepInEx/config/<GUID>.cfg for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;
        /// <summary>
        /// The version argument is dropped here, whereas BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine($"[Info   :{sourceName}] {data}"); }
        public void LogWarning(object data) { Console.WriteLine($"[Warning:{sourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        public ConfigFile(string path) { this.path = path; }

        // Reads `key = value` under [section]; a missing key is written there with its description
        // and default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind makes a new entry, so binding one key twice gives two entries that do not
            // share a value; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues);
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            if (!lines.Contains($"[{section}]")) lines.Add($"[{section}]");
            int end = lines.IndexOf($"[{section}]") + 1;
            for (; end < lines.Count && !lines[end].StartsWith("["); end++)
            {
                string[] pair = lines[end].Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                {
                    entry.Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture);
                    return entry;
                }
            }
            lines.InsertRange(end, new[] { "# " + configDescription.Description, $"{key} = {defaultValue}", "" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            entry.Value = defaultValue;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptableValues;
        private T value;
        internal ConfigEntry(AcceptableValueBase acceptableValues) { this.acceptableValues = acceptableValues; }

        public T Value
        {
            get { return value; }
            // Only clamps and stores the value; unlike BepInEx, setting it raises no
            // SettingChanged event and does not save the file.
            set { this.value = acceptableValues == null ? value : (T)acceptableValues.Clamp(value); }
        }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { Description = description; AcceptableValues = acceptableValues; }
    }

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
}
