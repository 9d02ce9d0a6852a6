// Stand-in for BepInEx, the plugin loader that runs inside the game: the plugin attribute and
// metadata, config entries, log sources, the IL2CPP base plugin and the chainloader's plugin list.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
        public string GUID { get; } public string Name { get; } public Version Version { get; }
    }
    public sealed class PluginInfo { public BepInPlugin Metadata { get; set; } public object Instance { get; set; } }
}
namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        private readonly string name;
        public ManualLogSource(string name) => this.name = name;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogDebug(object data) => Write("Debug", data);
        /// <summary>
        /// Prints straight to the console, unlike BepInEx, whose log sources hand each message to
        /// the registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{name}] {data}");
    }
}
namespace BepInEx.Configuration {
    public sealed class ConfigEntry<T> { public T Value { get; set; } }
    public sealed class ConfigFile {
        private readonly Dictionary<(string, string), object> entries = new();
        /// <summary>
        /// The description is ignored and nothing is read from or saved to a config file, unlike
        /// BepInEx, which keeps entries in the plugin's .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            if (!entries.TryGetValue((section, key), out var entry)) entries[(section, key)] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }
}
namespace BepInEx.Unity.IL2CPP {
    public abstract class BasePlugin {
        protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; } = new ConfigFile();
        public abstract void Load();
        public virtual bool Unload() => false;
        public T AddComponent<T>() where T : UnityEngine.Component => new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>();
    }
    public sealed class IL2CPPChainloader {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
        /// <summary>The chainloader's own work for one plugin type: list it, create it and call Load.</summary>
        public PluginInfo LoadPlugin(Type type) {
            var metadata = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException($"{type} has no [BepInPlugin].");
            var info = Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata };
            var plugin = (BasePlugin)Activator.CreateInstance(type); info.Instance = plugin;
            plugin.Load(); return info;
        }
    }
}
