/*
 * Covers starting and stopping the plugin. The tests check that an old config file carries over to
 * the new sections, that patches and views are removed and restored when the enable switch flips,
 * that the welcome message shows only once, and the order in which F7 steps through the view
 * modes. The config test writes its file before Load so the plugin finds it on start.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NorseSense.Tests
{
    public class StartTests : Loaded
    {
        [Fact]
        public void FirstStartCarriesTheOldSettingsOver()
        {
            // Old section names: Spawn Display's Enabled must become Mode = Spawns, the legend
            // position keeps 0.25, and the Ships section drops out.
            File.WriteAllText(Path.Combine(ConfigDir, "ralteza.norsesense.cfg"),
                "[Spawn Display]\nEnabled = true\n\n[Base View]\nLegend position X = 0.25\n\n" +
                "[Building]\nRemoval lock toggle key = F9\n\n[Ships]\nShow ship info = true\n");
            Load();

            string cfg = File.ReadAllText(ConfigFile);
            foreach (var section in new[] { "1. General", "2. Base View", "6. Map and Portals" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.DoesNotContain("[Ships]", cfg);
            Assert.DoesNotContain("[Spawn Display]", cfg);
            Assert.Equal(ViewMode.Spawns, Plugin.BaseViewMode.Value);
            Assert.Equal(0.25f, Plugin.LegendX.Value);
            // The removal key does not keep its old value: F9 in the old file, F6 after loading.
            Assert.Equal(KeyCode.F6, Plugin.RemovalLockKey.Value.MainKey);
            Assert.Contains("Mode = Spawns", cfg);
            Assert.Contains("Legend position X = 0.25", cfg);
            Assert.Contains("Removal lock toggle key = F6", cfg);
        }

        [Fact]
        public void TurningThePluginOffRemovesEveryPatchAndView()
        {
            Load();
            // UpdatePlacement is one method the plugin patches, checked here to tell whether its
            // patches are on.
            var placement = AccessTools.Method(typeof(Player), "UpdatePlacement");
            var view = Resources.FindObjectsOfTypeAll<SpawnView>().Single();
            Assert.Contains("NorseSense", Harmony.GetPatchInfo(placement).Owners);

            Plugin.BuildDistance.Value = 12f;
            // The build distance setting reaches the player at once.
            Assert.Equal(12f, Player.m_maxPlaceDistance);
            Plugin.ModEnabled.Value = false;
            Sim.Frame();
            // Harmony.GetPatchInfo returns null once nothing patches the method, so null is
            // treated as having no owners.
            Assert.DoesNotContain("NorseSense", Harmony.GetPatchInfo(placement)?.Owners ?? new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[0]));
            Assert.False(view.gameObject.activeSelf);
            // While the plugin is off, the player's place distance no longer holds the configured
            // 12.
            Assert.NotEqual(12f, Player.m_maxPlaceDistance);
            Assert.Contains("off", Messages.Last());

            Plugin.ModEnabled.Value = true;
            Sim.Frame();
            Assert.Contains("NorseSense", Harmony.GetPatchInfo(placement).Owners);
            Assert.True(view.gameObject.activeSelf);
            Assert.Equal(12f, Player.m_maxPlaceDistance);
        }

        [Fact]
        public void WelcomeShowsOnceAfterSixSecondsInTheWorld()
        {
            Player = World.Create();
            // The intro timer starts high, and the checks at 15 and 16.5 seconds bracket the
            // moment the welcome appears.
            Player.s_introTimer = 10f;
            Load(welcomed: false);
            Sim.Seconds(15f);
            Assert.DoesNotContain(Messages, m => m.Contains("base view"));
            Sim.Seconds(1.5f);
            Assert.Single(Messages, m => m.Contains("F7 base view, F8 build info, F10 freecam, L Ctrl + L move panels"));
            Sim.Seconds(7f);
            // Seven more seconds still leave exactly one welcome.
            Assert.Single(Messages, m => m.Contains("base view"));

            Unload();
            // Reloading with welcomed false again still leaves exactly one matching message after
            // 7 seconds.
            Load(welcomed: false);
            Sim.Seconds(7f);
            Assert.Single(Messages, m => m.Contains("base view"));
        }

        [Fact]
        public void BaseViewKeyCyclesTheModesInTheCycle()
        {
            Load();
            var seen = new System.Collections.Generic.List<ViewMode>();
            // From Off, each tap steps to the next mode, and the cycle wraps back to Off after
            // Comfort.
            for (int i = 0; i < 4; i++) { Tap(KeyCode.F7); Sim.Frame(); seen.Add(Plugin.BaseViewMode.Value); }
            Assert.Equal(new[] { ViewMode.Spawns, ViewMode.Repairs, ViewMode.Comfort, ViewMode.Off }, seen);

            // With the cycle restricted to two flags, the next tap from Off lands on Spawns and
            // the one after on Comfort.
            Plugin.BaseViewModes.Value = ViewModes.Spawns | ViewModes.Comfort;
            Tap(KeyCode.F7);
            Sim.Frame();
            Assert.Equal(ViewMode.Spawns, Plugin.BaseViewMode.Value);
            Assert.Contains("F7\nNext\nSpawns\nComfort\n", Sim.DrawnText()); // the tabs skip Repairs
            Tap(KeyCode.F7);
            // Checked with no frame in between, so the tap alone sets the mode.
            Assert.Equal(ViewMode.Comfort, Plugin.BaseViewMode.Value);
        }
    }
}
