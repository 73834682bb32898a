/*
 * Stand-in for the BepInEx IL2CPP plug-in loader, which these machines lack: the plugin attribute,
 * the loader's folders, a log source writing to the console, a config file read from plain
 * "[Section]" and "Key = Value" lines, and BasePlugin with AddComponent on the loader's own
 * GameObject. Also UnpatchSelf, which the loader's Harmony build has and Lib.Harmony lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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

    public static class Paths
    {
        /// <summary>Where the loader looks for "GUID.cfg": BepInEx/config under the game folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();

        /// <summary>A missing file leaves every entry at its default.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) _values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The file's value when it converts to T, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_values.TryGetValue((section, key), out string text))
            {
                try { return new ConfigEntry<T>((T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
                catch (Exception) { }
            }
            return new ConfigEntry<T>(defaultValue);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static GameObject _manager;

        /// <summary>Names the log source and the config file after the plugin's attribute.</summary>
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => true;

        /// <summary>Adds the component to the loader's own GameObject, made on first use.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (_manager == null) _manager = new GameObject("BepInEx_Manager");
            return _manager.AddComponent<T>();
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
