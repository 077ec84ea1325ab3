// The host's part: load the plugin as the loader does, then a small world; run frames and press a few keys.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string configDir = Path.Combine(Path.GetTempPath(), "norsesense-host");
if (Directory.Exists(configDir)) Directory.Delete(configDir, true);
Directory.CreateDirectory(configDir);
Paths.ConfigPath = configDir;

// The loader loads plugins when the game starts, before any world.
Chainloader.Load(typeof(NorseSense.Plugin));
World.Create();
Sim.Seconds(7f);
System.Console.WriteLine("Messages:");
foreach (string message in MessageHud.instance.m_messages) System.Console.WriteLine("  " + message);

Sim.Tap(KeyCode.F7);
Sim.Seconds(0.5f);
System.Console.WriteLine("After F7, drawn on screen:");
foreach (Drawn drawn in Sim.Drawn)
    if (!string.IsNullOrEmpty(drawn.Text)) System.Console.WriteLine($"  {drawn.Kind} \"{drawn.Text}\" at {drawn.Rect}");

System.Console.WriteLine("Settings file " + Path.Combine(configDir, "NorseSense.cfg") + ", sections:");
foreach (string line in File.ReadAllLines(Path.Combine(configDir, "NorseSense.cfg")))
    if (line.StartsWith("[")) System.Console.WriteLine("  " + line);
