// Stand-in for the part of BepInEx, the mod loader, that the plug-in and the host use. BepInEx
// cannot be had here: settings stay in memory and the log goes to the console.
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config; the host sets it.</summary>
        public static string ConfigPath { get; set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Each plug-in gets a log source named after it and its own settings.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Chainloader
    {
        private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        static Chainloader()
        {
            // Once loaded, a mod's assembly is found by its name, as in the game; one that was
            // never loaded is not found.
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                Loaded.TryGetValue(new AssemblyName(e.Name).Name, out Assembly assembly) ? assembly : null;
        }

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads a mod's assembly as from BepInEx/plugins, then creates each plug-in class in it
        /// and calls its Awake. Start and Update follow on the frames the host runs.
        /// </summary>
        public static Assembly Load(string path)
        {
            Assembly assembly = Assembly.LoadFile(Path.GetFullPath(path));
            Loaded[assembly.GetName().Name] = assembly;
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
                PluginInfos[meta.GUID] = new PluginInfo { Instance = plugin };
                MonoBehaviour.Add(plugin);
            }
            return assembly;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        /// <summary>Returns the entry already bound under that section and key, else a new one holding the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            if (_entries.TryGetValue((section, key), out object bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(defaultValue);
            _entries[(section, key)] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((key.Section, key.Key), out object bound) ? bound as ConfigEntry<T> : null;
            return entry != null;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
    }
}
