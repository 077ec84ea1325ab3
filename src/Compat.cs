/*
 * Looks for other BepInEx plugins that overlap this one. It matches loaded plugin GUIDs and names
 * against keyword lists, and reads which Harmony owners have patched chosen game methods. Run sets
 * static flags and names that other code reads; with AutoCompat on, a matching plugin turns the
 * overlapping feature off. Each finding becomes a logged warning, also shown in game when that
 * setting is on and a local player exists, while some overlaps are only logged as info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    // Checks for other mods that touch the same things, reading Harmony's list of patches
    // rather than trying to detect behaviour. Better to warn than to guess a fix.
    internal static class Compat
    {
        /// <summary>
        /// Set as Run begins.
        /// </summary>
        internal static bool Checked;
        internal static bool FineRotationDisabled;
        internal static bool PlayerTweaksDisabled;
        internal static bool CartographyManagerDisabled;
        internal static bool FreecamDisabled;
        internal static string FreecamDisabledBy;

        /// <summary>
        /// Null unless a match was found. Otherwise it holds a plugin's display name, or for the
        /// rules fields it can hold a comma-separated list of patch owners.
        /// </summary>
        internal static string AreaPlantingDisabledBy;
        internal static string AreaTerrainDisabledBy;
        internal static string SpawnRulesChangedBy;
        internal static string RaidRulesChangedBy;
        internal static string PlantRulesChangedBy;
        internal static string TerrainRulesChangedBy;

        /// <summary>
        /// Lowercase keys matched as substrings of each plugin's lowercased GUID or name, so
        /// spellings with spaces and underscores are listed separately.
        /// </summary>
        private static readonly string[] RotationMods = { "gizmo" };
        private static readonly string[] PlayerTweakMods = { "valheim_plus", "valheimplus", "valheim plus" };
        private static readonly string[] SpawnMods = { "spawn_that", "spawnthat", "spawn that", "expand_world_spawns", "expand world spawns" };
        private static readonly string[] TableManagerMods = { "cartographyadmin", "cartography admin" };
        private static readonly string[] CameraBuildMods = { "buildcamera", "build camera", "build_camera", "freecam", "free cam", "freebuildcam" };
        private static readonly string[] PlantingMods = { "planteasily", "plant easily", "massfarming", "mass farming" };
        private static readonly string[] TerrainRadiusMods = { "advancedterrainmodifiers", "advanced terrain", "terraintools", "terrain tools", "hoeradius" };
        private static readonly string[] RaidMods = { "custom_raids", "customraids", "custom raids", "expand_world_events", "expand world events" };

        internal static void Run(string ownHarmonyId, ManualLogSource log)
        {
            Checked = true;
            // Without AutoCompat, matches that would turn a feature off are skipped and not warned
            // about.
            bool auto = Plugin.AutoCompat.Value;
            var warnings = new List<string>();

            string other = FindPlugin(RotationMods);
            if (other != null && auto)
            {
                // Letting both fight the rotation would be worse than letting neither do fine rotation.
                FineRotationDisabled = true;
                warnings.Add("Fine rotation is off because " + other + " handles piece rotation.");
            }

            other = FindPlugin(TableManagerMods);
            if (other != null && auto)
            {
                CartographyManagerDisabled = true;
                warnings.Add("The table marker manager is off because " + other + " provides one.");
            }

            other = FindPlugin(CameraBuildMods);
            if (other != null && auto)
            {
                FreecamDisabled = true;
                FreecamDisabledBy = other;
                warnings.Add("Freecam building is off because " + other + " provides a build camera.");
            }

            other = FindPlugin(PlantingMods);
            if (other != null && auto)
            {
                AreaPlantingDisabledBy = other;
                warnings.Add("Area planting and harvesting are off because " + other + " does them.");
            }

            other = FindPlugin(TerrainRadiusMods);
            if (other != null && auto)
            {
                AreaTerrainDisabledBy = other;
                warnings.Add("The bigger hoe is off because " + other + " changes the hoe's area.");
            }

            // Warned about whether or not AutoCompat is on; only the disable depends on it. The
            // stamina warning is added only when either multiplier is below 1.
            other = FindPlugin(PlayerTweakMods);
            if (other != null)
            {
                if (auto) PlayerTweaksDisabled = true;
                warnings.Add(auto
                    ? "Build distance and pickup range are left to " + other + "."
                    : other + " may also change build distance and pickup range.");
                if (Plugin.BuildStaminaMultiplier.Value < 1f || Plugin.SowStaminaMultiplier.Value < 1f)
                    warnings.Add(other + " may also change build stamina; the reductions will stack.");
            }

            // A named spawn mod takes precedence; otherwise any other owner of patches on these
            // four methods is reported.
            SpawnRulesChangedBy = FindPlugin(SpawnMods) ?? PatchOwners(ownHarmonyId,
                Method(typeof(SpawnSystem), "IsSpawnPointGood"),
                Method(typeof(SpawnSystem), "FindBaseSpawnPoint"),
                Method(typeof(EffectArea), "IsPointInsideArea"),
                Method(typeof(ZoneSystem), "IsBlocked"));
            if (SpawnRulesChangedBy != null)
                warnings.Add(SpawnRulesChangedBy + " changes spawn rules, so the spawn view may not be exact.");

            RaidRulesChangedBy = FindPlugin(RaidMods) ?? PatchOwners(ownHarmonyId,
                Method(typeof(RandEventSystem), "CheckBase"),
                Method(typeof(RandEventSystem), "GetValidEventPoints"),
                Method(typeof(EffectArea), "GetBaseValue"));
            if (RaidRulesChangedBy != null)
                warnings.Add(RaidRulesChangedBy + " changes raid rules, so the raid info may not be exact.");

            // Plant and terrain overlaps are found only through patches, with no name list.
            PlantRulesChangedBy = PatchOwners(ownHarmonyId,
                Method(typeof(Plant), "UpdateHealth"),
                Method(typeof(Plant), "HaveGrowSpace"),
                Method(typeof(Plant), "HaveRoof"));
            if (PlantRulesChangedBy != null)
                warnings.Add(PlantRulesChangedBy + " changes how plants grow, so the planting preview may not be exact.");

            TerrainRulesChangedBy = PatchOwners(ownHarmonyId,
                Method(typeof(TerrainComp), "ApplyToHeightmap"),
                Method(typeof(TerrainComp), "RaiseTerrain"),
                Method(typeof(TerrainComp), "LevelTerrain"));
            if (TerrainRulesChangedBy != null)
                warnings.Add(TerrainRulesChangedBy + " changes terrain editing, so the terrain limits may not be exact.");

            // Only logged, telling the player which setting to turn off if build placement
            // misbehaves in combination.
            string placement = PatchOwners(ownHarmonyId, Method(typeof(Player), "UpdatePlacementGhost"));
            if (placement != null && !FineRotationDisabled)
                log.LogInfo("Also patching build placement: " + placement + ". If fine rotation misbehaves, set the fine rotation modifier to None.");

            string stamina = PatchOwners(ownHarmonyId,
                Method(typeof(Player), "GetBuildStamina"),
                Method(typeof(Player), "HaveStamina"));
            if (stamina != null)
                log.LogInfo("Also patching stamina: " + stamina + ". Stamina multipliers will combine with theirs.");

            string markers = PatchOwners(ownHarmonyId, Method(typeof(Minimap), "AddSharedMapData"));
            if (markers != null)
                log.LogInfo("Also patching cartography table reading: " + markers + ". Marker filters run alongside it.");

            // Warnings are logged whether or not they are also shown in game.
            foreach (string w in warnings)
                log.LogWarning(w);
            if (warnings.Count == 0) log.LogInfo("No overlapping mods found.");

            if (Plugin.ShowCompatWarnings.Value && Player.m_localPlayer != null)
                foreach (string w in warnings)
                    Plugin.Tell("Norse Sense", w, Tone.Warn, false);
        }

        /// <summary>
        /// AccessTools.Method gives null when the method is not found, and PatchOwners skips nulls.
        /// </summary>
        private static MethodBase Method(Type type, string name) => AccessTools.Method(type, name);

        /// <summary>
        /// Returns the display name of the first loaded plugin whose GUID or name contains any key.
        /// When several match, the dictionary's enumeration order decides which one is returned.
        /// </summary>
        private static string FindPlugin(string[] keys)
        {
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                string guid = info.Metadata.GUID.ToLowerInvariant();
                string name = info.Metadata.Name.ToLowerInvariant();
                if (keys.Any(k => guid.Contains(k) || name.Contains(k)))
                    return info.Metadata.Name;
            }
            return null;
        }

        // Which other plugins own patches on any of these methods.
        private static string PatchOwners(string ownHarmonyId, params MethodBase[] methods)
        {
            var names = new HashSet<string>();
            foreach (var m in methods)
            {
                if (m == null) continue;
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                foreach (string owner in info.Owners)
                    if (owner != ownHarmonyId) names.Add(PluginName(owner));
            }
            return names.Count > 0 ? string.Join(", ", names) : null;
        }

        /// <summary>
        /// Looks the Harmony ID up as a plugin GUID; when no plugin has that GUID, the raw ID is
        /// returned.
        /// </summary>
        private static string PluginName(string harmonyId)
        {
            if (Chainloader.PluginInfos.TryGetValue(harmonyId, out var info)) return info.Metadata.Name;
            return harmonyId;
        }
    }
}
