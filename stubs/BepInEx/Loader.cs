// Stand-in for the mod loader: plugin attributes, the plugin base class, loading, paths, input and logging (not the real loader).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        /// <summary>
        /// A version string that System.Version can't parse throws here, while BepInEx stores null
        /// instead.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, while BepInEx keeps it and loads the plugin only in a
        /// process of that name.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static partial class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }

    // Config, Info and Logger exist before the derived class's Awake runs, since the plugin binds in Awake.
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin] attribute");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.Instance != null)
                info = new PluginInfo { Metadata = meta };
            info.Instance = this;
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
            Logger = new ManualLogSource(meta.Name);
        }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
    }

    public static partial class UnityInput
    {
        public static IInputSystem Current { get; } = new EngineInput();

        private sealed class EngineInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Registers the plugin's info, makes its GameObject (named after the GUID) and adds the plugin to it.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.Name + " has no [BepInPlugin] attribute");
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            var go = new GameObject(meta.GUID);
            return (BaseUnityPlugin)go.AddComponent(pluginType);
        }

        // Another plugin, known only by its info (no instance).
        public static PluginInfo Add(string guid, string name)
        {
            var info = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0") };
            PluginInfos[guid] = info;
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public static List<string> Lines { get; } = new List<string>();
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            string line = $"[{level}: {SourceName}] {data}";
            Lines.Add(line);
            System.Console.WriteLine(line);
        }
    }
}
