using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorseSense.Tests
{
    // A fresh world and config folder for each test; the plugin is loaded the way the loader does it.
    public abstract class Loaded : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "norsesense-" + Guid.NewGuid().ToString("N"));
        protected Player Player;

        protected Loaded()
        {
            Sim.Reset();
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
        }

        protected string ConfigFile => Path.Combine(ConfigDir, "NorseSense.cfg");

        protected void Load(bool welcomed = true)
        {
            if (Player == null) Player = World.Create();
            Chainloader.Load(typeof(Plugin));
            if (welcomed) Plugin.WelcomeShown.Value = true;
            Sim.Frame();
        }

        protected void Unload()
        {
            foreach (var plugin in UnityEngine.Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None))
                UnityEngine.Object.DestroyImmediate(plugin.gameObject);
            Chainloader.PluginInfos.Clear();
        }

        protected System.Collections.Generic.List<string> Messages => MessageHud.instance.m_messages;

        protected void Tap(KeyCode key)
        {
            Sim.Tap(key);
            Sim.Frame();
        }

        public void Dispose()
        {
            // The engine logs an exception thrown in Update or OnGUI and goes on, as the real one does.
            string error = Sim.Log.FirstOrDefault(line => line.StartsWith("Exception"));
            Unload();
            World.Destroy();
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
            Assert.Null(error);
        }
    }
}
