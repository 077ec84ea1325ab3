/*
 * Classifies a world point into a SpawnCell verdict, each with a matching tint colour, and lists
 * the raids a player could face. Classify samples the ground and returns the first check that
 * applies: no heightmap, blocked, inside a player base, steep, or exposed. Points below the water
 * level go first to InWater, which tests the regular spawn rules, then the heightmap's corner
 * alt-biome rules, then the given raids' rules, all through CouldSpawn. The regular rules come
 * from CandidatesFor, which keeps static caches that are rebuilt whenever the first SpawnSystem
 * instance changes. UnlockedRaids calls the events system's private eligibility checks through
 * reflected delegates.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NorseSense
{
    /// <summary>
    /// Whether a point of the world can have monsters spawn on it, raids included.
    /// </summary>
    internal static class SpawnRules
    {
        internal const float PlayerNoSpawnRadius = 40f;
        internal const float DefaultMaxTilt = 35f;

        internal const int RaidBaseValue = 3;

        /// <summary>
        /// Cosine of the default tilt limit, about 0.819 for 35 degrees; a ground normal whose y is
        /// below this leans more than 35 degrees from vertical.
        /// </summary>
        private static readonly float MinNormalY = Mathf.Cos(DefaultMaxTilt * Mathf.Deg2Rad);

        /// <summary>
        /// Each verdict has a palette colour with its own alpha. A raid point is drawn almost
        /// opaque at 0.90, and protected ground is drawn faintest at 0.13.
        /// </summary>
        internal static readonly Color ProtectedColor = Ui.Alpha(Ui.GoodColor, 0.13f);
        internal static readonly Color ExposedColor = Ui.Alpha(Ui.BadColor, 0.34f);
        internal static readonly Color SteepColor = Ui.Alpha(Ui.WarnColor, 0.20f);
        internal static readonly Color PreviewColor = Ui.Alpha(Ui.GoodColor, 0.45f);
        internal static readonly Color RaidColor = Ui.Alpha(Ui.BadColor, 0.90f);
        internal static readonly Color RaidOnlyColor = Ui.Alpha(Ui.WarnColor, 0.34f);
        internal static readonly Color WaterColor = new Color(0.8f, 0.8f, 0.8f, 0.12f);

        /// <summary>
        /// Looked up once by reflection. The field is static, so it is later read with a null
        /// target.
        /// </summary>
        private static readonly FieldInfo SpawnSystemsField = AccessTools.Field(typeof(SpawnSystem), "m_instances");
        /// <summary>
        /// Flat pool of every counted rule from the system named in _builtFor.
        /// </summary>
        private static readonly List<SpawnSystem.SpawnData> Candidates = new List<SpawnSystem.SpawnData>();
        /// <summary>
        /// Per-cell filtered views of Candidates, keyed by biome*8+area, so each biome and area
        /// pair is filtered only once.
        /// </summary>
        private static readonly Dictionary<int, List<SpawnSystem.SpawnData>> ByBiome =
            new Dictionary<int, List<SpawnSystem.SpawnData>>();
        /// <summary>
        /// Compared by reference against the current first SpawnSystem; a different instance clears
        /// both caches.
        /// </summary>
        private static SpawnSystem _builtFor;

        // RandEventSystem keeps this game logic private – reached the same
        // AccessTools way SpawnSystem's pools are above.
        private static readonly System.Func<RandEventSystem, RandomEvent, Vector3, bool> InValidBiome =
            AccessTools.MethodDelegate<System.Func<RandEventSystem, RandomEvent, Vector3, bool>>(
                AccessTools.Method(typeof(RandEventSystem), "InValidBiome"));
        /// <summary>
        /// Open instance delegate: the RandEventSystem passed first acts as the instance the
        /// private method runs on.
        /// </summary>
        private static readonly System.Func<RandEventSystem, RandomEvent, List<RandEventSystem.PlayerEventData>, bool> HaveGlobalKeys =
            AccessTools.MethodDelegate<System.Func<RandEventSystem, RandomEvent, List<RandEventSystem.PlayerEventData>, bool>>(
                AccessTools.Method(typeof(RandEventSystem), "HaveGlobalKeys"));
        private static readonly AccessTools.FieldRef<Player, List<string>> ReadyEvents =
            AccessTools.FieldRefAccess<Player, List<string>>("m_readyEvents");
        /// <summary>
        /// Reused single-entry list, cleared on each UnlockedRaids call, so every call needs no new
        /// list for the player argument.
        /// </summary>
        private static readonly List<RandEventSystem.PlayerEventData> TempPlayers = new List<RandEventSystem.PlayerEventData>();

        /// <summary>
        /// p is passed by ref because GetGroundData may update it, so the caller gets back the
        /// point as it was sampled. The order of checks decides precedence: blocked and
        /// base-protected ground win over water and slope.
        /// </summary>
        internal static SpawnCell Classify(ref Vector3 p, List<RandomEvent> raids)
        {
            ZoneSystem zone = ZoneSystem.instance;
            zone.GetGroundData(ref p, out Vector3 normal, out Heightmap.Biome biome,
                out Heightmap.BiomeArea area, out Heightmap hmap);
            // Without a heightmap there is no ground data to judge, so the point stays Unknown.
            if (hmap == null)
                return SpawnCell.Unknown;
            if (zone.IsBlocked(p))
                return SpawnCell.Blocked;
            if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, 0f))
                return SpawnCell.Protected;
            // Only below the water level is a point judged by the spawn rules themselves. A null
            // verdict falls through to the slope test.
            if (p.y < zone.m_waterLevel)
            {
                SpawnCell? verdict = InWater(p, normal, biome, area, hmap, raids);
                // In water but no spawn rules to read: judge it dry – the ground
                // above is what decides
                if (verdict != null)
                    return verdict.Value;
            }
            // Steeper than the default tilt limit
            if (normal.y < MinNormalY)
                return SpawnCell.Steep;
            return SpawnCell.Exposed;
        }

        /// <summary>
        /// Judges a point below the water level: Exposed when a regular spawn rule
        /// could place a monster there, RaidOnly when only a raid's rule could,
        /// Water otherwise, and null when the rules can't be read.
        /// </summary>
        private static SpawnCell? InWater(Vector3 p, Vector3 normal, Heightmap.Biome biome, Heightmap.BiomeArea area,
            Heightmap hmap, List<RandomEvent> raids)
        {
            // Null here means no SpawnSystem exists yet, and Classify then treats the point as
            // dry.
            List<SpawnSystem.SpawnData> all = CandidatesFor(biome, area);
            if (all == null)
                return null;
            float altitude = p.y - ZoneSystem.instance.m_waterLevel;
            // Negative marks the ocean depth as not yet sampled. CouldSpawn fills it through ref
            // at most once, and every later rule for this point reuses it.
            float depth = -1f;
            foreach (SpawnSystem.SpawnData spawn in all)
            {
                if (CouldSpawn(spawn, p, normal, altitude, hmap, ref depth))
                    return SpawnCell.Exposed;
            }
            try
            {
                // Corner alt-biome rules do not pass through CandidatesFor, so the Counts check
                // and the biome and area filter are applied inline.
                foreach (AltBiome alt in hmap.m_cornerAltBiomes)
                {
                    foreach (SpawnSystem.SpawnData spawn in alt.m_spawn)
                    {
                        if (!Counts(spawn) || (spawn.m_biome & biome) == 0 || (spawn.m_biomeArea & area) == 0)
                            continue;
                        if (CouldSpawn(spawn, p, normal, altitude, hmap, ref depth))
                            return SpawnCell.Exposed;
                    }
                }
            }
            catch (System.Exception)
            {
                // A corner list arriving unbuilt – fall back to the dry verdict
                return null;
            }
            // Raids carry their own m_spawn rules, so the same rule set
            // classifies them
            if (raids != null)
            {
                // Raid rules are tried only after every regular rule has failed, so a point that
                // both could reach reports Exposed, not RaidOnly.
                foreach (RandomEvent ev in raids)
                {
                    if (ev.m_spawn == null)
                        continue;
                    foreach (SpawnSystem.SpawnData spawn in ev.m_spawn)
                    {
                        if (!Counts(spawn) || (spawn.m_biome & biome) == 0 || (spawn.m_biomeArea & area) == 0)
                            continue;
                        if (CouldSpawn(spawn, p, normal, altitude, hmap, ref depth))
                            return SpawnCell.RaidOnly;
                    }
                }
            }
            return SpawnCell.Water;
        }

        /// <summary>
        /// Checks run from cheapest to most costly, and the first rule that is not met rejects the
        /// point. The world queries for forest, lava and depth run only when the rule limits them.
        /// </summary>
        private static bool CouldSpawn(SpawnSystem.SpawnData spawn, Vector3 p, Vector3 normal,
            float altitude, Heightmap hmap, ref float depth)
        {
            // Altitude is measured from the water level, so under water it is negative. For
            // example, a point 3 units down has altitude -3 and passes a rule with a minimum of
            // -5.
            if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude)
                return false;
            // Cos shrinks as the angle grows, so the tilt band inverts here
            if (normal.y < Mathf.Cos(Mathf.Deg2Rad * spawn.m_maxTilt) ||
                normal.y > Mathf.Cos(Mathf.Deg2Rad * spawn.m_minTilt))
                return false;
            // A bound of zero means no limit on that side, and the distance is measured from the
            // world centre in the XZ plane.
            if (spawn.m_minDistanceFromCenter > 0f || spawn.m_maxDistanceFromCenter > 0f)
            {
                float dist = Utils.LengthXZ(p);
                if (spawn.m_minDistanceFromCenter > 0f && dist < spawn.m_minDistanceFromCenter)
                    return false;
                if (spawn.m_maxDistanceFromCenter > 0f && dist > spawn.m_maxDistanceFromCenter)
                    return false;
            }
            // When both flags are set the rule accepts either case, so the forest query is
            // skipped.
            if (!spawn.m_inForest || !spawn.m_outsideForest)
            {
                bool inForest = WorldGenerator.InForest(p);
                if (!spawn.m_inForest && inForest || !spawn.m_outsideForest && !inForest)
                    return false;
            }
            if (!spawn.m_inLava || !spawn.m_outsideLava)
            {
                if (!spawn.m_inLava && ZoneSystem.instance.IsLava(p, true) ||
                    !spawn.m_outsideLava && !ZoneSystem.instance.IsLava(p, false))
                    return false;
            }
            // Equal minimum and maximum depths, such as both 0, mean the rule sets no depth limit,
            // so the depth is never sampled.
            if (spawn.m_minOceanDepth == spawn.m_maxOceanDepth)
                return true;
            if (depth < 0f)
                depth = hmap.GetOceanDepth(p);
            return depth >= spawn.m_minOceanDepth && depth <= spawn.m_maxOceanDepth;
        }

        /// <summary>
        /// Spawn rules by biome + area, pooled from the first SpawnSystem's lists
        /// and cached until that system changes.
        /// </summary>
        private static List<SpawnSystem.SpawnData> CandidatesFor(Heightmap.Biome biome, Heightmap.BiomeArea area)
        {
            // m_instances is read defensively
            List<SpawnSystem> instances = SpawnSystemsField != null
                ? SpawnSystemsField.GetValue(null) as List<SpawnSystem>
                : null;
            // Only the first SpawnSystem instance supplies rules.
            SpawnSystem system = instances != null && instances.Count > 0 ? instances[0] : null;
            if (system == null)
                return null;
            if (system != _builtFor)
            {
                _builtFor = system;
                Candidates.Clear();
                ByBiome.Clear();
                foreach (SpawnSystemList list in system.m_spawnLists)
                    Add(list.m_spawners);
            }
            // For example, biome value 4 with area value 2 gives key 34.
            int key = (int)biome * 8 + (int)area;
            // An empty result is cached too, so a cell with no rules is not filtered again.
            if (!ByBiome.TryGetValue(key, out List<SpawnSystem.SpawnData> forCell))
            {
                forCell = new List<SpawnSystem.SpawnData>();
                foreach (SpawnSystem.SpawnData spawn in Candidates)
                {
                    if ((spawn.m_biome & biome) != 0 && (spawn.m_biomeArea & area) != 0)
                        forCell.Add(spawn);
                }
                ByBiome[key] = forCell;
            }
            return forCell;
        }

        private static void Add(List<SpawnSystem.SpawnData> spawns)
        {
            if (spawns == null)
                return;
            foreach (SpawnSystem.SpawnData spawn in spawns)
            {
                if (Counts(spawn))
                    Candidates.Add(spawn);
            }
        }

        // Only enabled monster rules count; ocean rules with a negative
        // maximum altitude are left out
        private static bool Counts(SpawnSystem.SpawnData spawn)
        {
            // Only a prefab carrying MonsterAI counts. The ocean exclusion applies only when the
            // biome is exactly Ocean, not when Ocean is combined with other biome flags.
            return spawn != null && spawn.m_enabled && spawn.m_prefab != null &&
                   spawn.m_prefab.GetComponent<MonsterAI>() != null &&
                   !(spawn.m_biome == Heightmap.Biome.Ocean && spawn.m_maxAltitude < 0f);
        }

        /// <summary>
        /// The raids a player stands a chance of facing here – the events
        /// system's own eligibility (global keys + valid biome).
        /// </summary>
        internal static List<RandomEvent> UnlockedRaids(Player player)
        {
            // A new list is returned on every call. It stays empty when the events system, the
            // zone system or the player is missing.
            var result = new List<RandomEvent>();
            RandEventSystem events = RandEventSystem.instance;
            if (events == null || ZoneSystem.instance == null || player == null)
                return result;
            // A null ready list becomes an empty set, so when the restriction applies no event can
            // pass.
            List<string> ready = ReadyEvents(player);
            var data = new RandEventSystem.PlayerEventData
            {
                position = player.transform.position,
                possibleEvents = new HashSet<string>(ready ?? new List<string>()),
                baseValue = player.GetBaseValue()
            };
            TempPlayers.Clear();
            // The list holds only this player, so the global-key check judges this player alone.
            TempPlayers.Add(data);
            // Every enabled random near-base event in the player's biome is a
            // candidate
            bool restricted = ZoneSystem.instance.GetGlobalKey((GlobalKeys)17);
            foreach (RandomEvent ev in events.m_events)
            {
                if (!ev.m_enabled || !ev.m_random || !ev.m_nearBaseOnly)
                    continue;
                if (!HaveGlobalKeys(events, ev, TempPlayers))
                    continue;
                if (restricted && !data.possibleEvents.Contains(ev.m_name))
                    continue;
                // The biome check uses the player's own position, not the point being classified.
                if (InValidBiome(events, ev, data.position))
                    result.Add(ev);
            }
            return result;
        }

        /// <summary>
        /// Builds the whole list just to count it, so each call runs the full eligibility pass.
        /// </summary>
        internal static int CountUnlockedRaids(Player player) => UnlockedRaids(player).Count;
    }
}
