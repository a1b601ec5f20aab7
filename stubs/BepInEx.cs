// Stand-in for the BepInEx mod loader: the plug-in base class with its config file, the plug-in
// attribute, the config folder, and the loader that finds a [BepInPlugin] class and adds it as a
// component. The config file is plain text: [Section] headers and "key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads the plug-in in an assembly as the loader does: its [BepInPlugin] class is added as
        /// a component of a manager object that outlives every scene, so its Awake runs now.
        /// </summary>
        public static BaseUnityPlugin Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                Directory.CreateDirectory(Paths.ConfigPath);
                GameObject manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                return (BaseUnityPlugin)manager.AddComponent(type);
            }
            return null;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal ConfigFile File;
        internal abstract string Serialized { get; }
        internal abstract void Load(string text, bool quiet);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                File.OnChanged(this);
            }
        }

        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void Load(string text, bool quiet)
        {
            T v = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            if (quiet) _value = v;
            else Value = v;
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private bool _loading;

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, File = this };
            entry.Load(Convert.ToString(defaultValue, CultureInfo.InvariantCulture), true);
            _entries.Add(entry);
            if (_read.TryGetValue(section + "." + key, out string text)) Apply(entry, text, true);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            _read.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            _loading = true;
            foreach (ConfigEntryBase e in _entries)
                if (_read.TryGetValue(e.Section + "." + e.Key, out string text)) Apply(e, text, false);
            _loading = false;
        }

        private static void Apply(ConfigEntryBase entry, string text, bool quiet)
        {
            try { entry.Load(text, quiet); }
            catch (Exception) { Console.WriteLine("[Warning: BepInEx] Bad value for " + entry.Key + ": " + text); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase e in _entries)
            {
                if (e.Section != section) lines.Add((section == null ? "" : "\n") + "[" + (section = e.Section) + "]");
                lines.Add("# " + e.Description);
                lines.Add(e.Key + " = " + e.Serialized);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            if (!_loading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
