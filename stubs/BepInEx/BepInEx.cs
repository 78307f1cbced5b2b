// Stand-in for BepInEx, the plugin loader that the game runs under: the plugin attributes, BaseUnityPlugin, the
// list of loaded plugins, the settings and the log. Not the loader itself: the start adds the plugins to a manager
// object as BepInEx does. Settings come from BepInEx/config/<GUID>.cfg below the working folder when it exists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped here, while BepInEx keeps the dependency GUID and flags and
        /// its loader acts on them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// A plugin lists itself under its GUID, and gets its settings file and its log source.
        /// </summary>
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, metadata is null and the next line throws
            // NullReferenceException, where BepInEx throws InvalidOperationException.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = this, Metadata = metadata };
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it and writes it into the
        /// settings file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// There is no check that the minimum is not above the maximum, which BepInEx rejects with
        /// an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    /// <summary>
    /// A value that is not in the list falls back to the first one.
    /// </summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues) => values = acceptableValues;

        public override object Clamp(object value) => Array.IndexOf(values, value) >= 0 ? value : values[0];
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptable;
        private T value;

        internal ConfigEntry(AcceptableValueBase acceptableValues, T value)
        {
            acceptable = acceptableValues;
            Value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var accepted = acceptable == null ? value : (T)acceptable.Clamp(value);
                if (!Equals(accepted, this.value))
                {
                    this.value = accepted;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, string> fileValues = new Dictionary<ConfigDefinition, string>();
        private readonly Dictionary<ConfigDefinition, object> entries = new Dictionary<ConfigDefinition, object>();

        /// <summary>
        /// Reads "[Section]" headers and "Key = Value" lines; "#" starts a comment line.
        /// </summary>
        public ConfigFile(string path)
        {
            // Nothing is ever written back: BepInEx creates the file and saves defaults and
            // changed values to it, and this stub only reads it.
            if (!File.Exists(path))
            {
                return;
            }
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') is var equals and > 0)
                {
                    fileValues[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key again returns the entry bound first, so both callers see one value.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound))
            {
                return (ConfigEntry<T>)bound;
            }
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues, fileValues.TryGetValue(definition, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue);
            entries[definition] = entry;
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key) | fileValues.Remove(key);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
