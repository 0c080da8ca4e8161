// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
// base class, its config file in the loader's plain "[Section]" / "Key = value" form, and a log
// written to standard output.
using System;
using System.Collections;
using System.Collections.Generic;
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public sealed class PluginInfo
    {
        /// <summary>Path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' config files; the host may point it elsewhere before loading.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to standard output, unlike BepInEx, which passes each entry to its log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Objects for other plug-ins to read, such as the settings window.</summary>
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    /// <summary>
    /// Holds only a main key with no modifier keys, unlike the BepInEx shortcut. IsDown and
    /// Deserialize here ignore modifiers, and a text with several keys fails to parse.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
        public static KeyboardShortcut Deserialize(string s) => new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), s, true));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;

        public string GetSerializedValue() => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            object o => o.ToString(),
        };

        /// <summary>
        /// A value that cannot be converted throws here, unlike BepInEx, which logs a warning and
        /// keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            // SaveOnConfigSet starts false in this stub, unlike BepInEx, where it defaults to
            // true, so no change reaches the disk unless the flag is set.
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(T value) => _value = value;

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>Setting it clamps the value to the acceptable range, then tells SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var v = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
                if (Equals(v, _value)) return;
                _value = v;
                OnSettingChanged();
            }
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _read = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        /// <summary>When set, every change of a value is written to disk at once.</summary>
        public bool SaveOnConfigSet { get; set; }

        /// <summary>Reads the file's values, if it exists, for the settings bound later.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(defaultValue) { ConfigFile = this, Definition = def, Description = configDescription };
            _entries[def] = entry;
            if (_read.TryGetValue(def, out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { System.Console.WriteLine($"[Warning:BepInEx] Bad value '{text}' for {key} in {ConfigFilePath}"); }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                    w.WriteLine();
                }
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
