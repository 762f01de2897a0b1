// Stand-in for the BepInEx plugin loader, which cannot be had here: the plugin base class, the
// settings file (bound entries, saved on each value set and read back on the next start) and the
// log source. Only the members the plugin calls, written from those callers.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    /// <summary>Folders of the loader; the host points the root at the game's BepInEx folder.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>A plugin gets its settings file (config/&lt;GUID&gt;.cfg) and its log source when it is created.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            // BepInEx throws an InvalidOperationException naming the type when the BepInPlugin
            // attribute is missing; this stub reads meta.GUID regardless, so such a plugin fails
            // here with a NullReferenceException instead.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// These write straight to standard output with the source name; BepInEx instead raises a
        /// log event that its console and log-file listeners handle.
        /// </summary>
        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{SourceName}] {data}");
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
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
            : base(file, section, key, description) { _value = Clamped(value); }

        /// <summary>Setting a new value clamps it to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T v = Clamped(value);
                if (Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamped(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>A key press setting; IsDown reads the frame's input.</summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        /// <summary>
        /// Only the main key is checked here; a BepInEx shortcut can also carry modifier keys, all
        /// of which must be held, and its saved text lists them joined with plus signs, while this
        /// stub reads back a single key name.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    /// <summary>
    /// A settings file of [Section] blocks and "Key = value" lines. Values found in the file when it
    /// is opened are given to the entries bound under the same section and key.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            _saved.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (KeyValuePair<string, ConfigEntryBase> entry in _entries)
                if (_saved.TryGetValue(entry.Key, out string text))
                    entry.Value.BoxedValue = Parse(text, entry.Value.BoxedValue);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out ConfigEntryBase found)) return (ConfigEntry<T>)found;
            T value = _saved.TryGetValue(id, out string text) ? (T)Parse(text, defaultValue) : defaultValue;
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription);
            _entries[id] = entry;
            OnSettingChanged();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Writes every bound entry, grouped by section, and keeps unbound values found in the file.</summary>
        public void Save()
        {
            var values = new Dictionary<string, string>(_saved);
            foreach (KeyValuePair<string, ConfigEntryBase> e in _entries) values[e.Key] = Format(e.Value.BoxedValue);
            var sb = new StringBuilder();
            foreach (IGrouping<string, string> section in values.Keys.GroupBy(k => k.Split('\n')[0]).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (string k in section)
                {
                    // Each entry gets only its description line here; BepInEx's file also starts
                    // with a header naming the plugin and writes the setting's type, default value
                    // and acceptable values under each description.
                    if (_entries.TryGetValue(k, out ConfigEntryBase e) && e.Description != null && e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", " ")).Append('\n');
                    sb.Append(k.Split('\n')[1]).Append(" = ").Append(values[k]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        private static object Parse(string text, object like)
        {
            try
            {
                switch (like)
                {
                    case KeyboardShortcut _: return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text));
                    case string _: return text;
                    case bool _: return bool.Parse(text);
                    default: return Convert.ChangeType(text, like.GetType(), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { return like; }
        }
    }
}
