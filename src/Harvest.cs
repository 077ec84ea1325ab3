/*
 * When the local player picks something with the harvest key held, MassFarming also picks every
 * other pickable of the same prefab within the server-limited radius, nearest first. For crops, it
 * then starts a coroutine that replants seeds at each picked spot. MassFarmingPickPatch records
 * whether the pickable was pickable before Interact, and it calls OnPicked only after a real,
 * non-repeat pick by a player. The _picking flag keeps the nested Interact calls from starting
 * another mass pick. The seed lookup is built lazily and shared by crop detection and replanting,
 * which spends seeds, stamina and cultivator durability until the first shortage.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    // Picking with the harvest key held also picks every matching pickable
    // within the harvest radius, nearest first, and replants crops afterwards.
    internal class MassFarming : MonoBehaviour
    {
        /// <summary>
        /// Seconds the replant coroutine waits before placing anything.
        /// </summary>
        private const float ReplantDelay = 0.4f;

        /// <summary>
        /// Set in Awake and needed to start the coroutine from static code; OnPicked does nothing
        /// until a MassFarming component exists.
        /// </summary>
        private static MassFarming _instance;
        /// <summary>
        /// True while the nearby pickables are being picked; their Interact calls pass back through
        /// the patch into OnPicked, and this flag makes those calls return at once.
        /// </summary>
        private static bool _picking;
        /// <summary>
        /// Null until the first SeedFor call, which fills it.
        /// </summary>
        private static Dictionary<string, Piece> _seedFor;

        private void Awake() => _instance = this;

        /// <summary>
        /// All four must hold: the server allows area harvest, no compatible mod has disabled it, a
        /// key is bound, and that key is down.
        /// </summary>
        internal static bool KeyHeld() => ServerLimits.Allowed(Plugin.HarvestArea) &&
                                          Compat.AreaPlantingDisabledBy == null &&
                                          Plugin.HarvestKey.Value != KeyCode.None &&
                                          BepInEx.UnityInput.Current.GetKey(Plugin.HarvestKey.Value);

        internal static void OnPicked(Pickable picked, Player player)
        {
            if (_picking || _instance == null || player != Player.m_localPlayer ||
                !KeyHeld())
            {
                return;
            }

            // The crop check on the first pickable decides replanting for the whole batch, since
            // every other pickable shares its prefab name.
            bool replant = ServerLimits.Allowed(Plugin.Replant) && IsCrop(picked);

            string name = Utils.GetPrefabName(picked.gameObject);
            // The first picked position leads the list, and the others follow in the order they
            // are picked.
            var spots = new List<Vector3> { picked.transform.position };

            float range = ServerLimits.Max(Plugin.HarvestRadius);
            Vector3 center = picked.transform.position;

            var nearby = new List<Pickable>();
            foreach (var other in Object.FindObjectsByType<Pickable>(
                FindObjectsSortMode.None))
            {
                // Skips the pickable already picked, anything not ready to pick, other prefabs,
                // and anything past range measured on the XZ plane, so height differences do not
                // count.
                if (other == picked || !other.CanBePicked() ||
                    Utils.GetPrefabName(other.gameObject) != name ||
                    Utils.DistanceXZ(other.transform.position, center) > range)
                {
                    continue;
                }
                nearby.Add(other);
            }
            // who comes first gets the seed, so be consistent
            nearby.Sort((a, b) =>
                Utils.DistanceXZ(a.transform.position, center).CompareTo(
                    Utils.DistanceXZ(b.transform.position, center)));

            // Cleared in finally, so an exception from one Interact cannot leave the flag stuck
            // and disable mass picking for good.
            _picking = true;
            try
            {
                foreach (var other in nearby)
                {
                    // Pickables inside a ward the player can't access are skipped and get no
                    // replant spot.
                    if (!PrivateArea.CheckAccess(other.transform.position, 0f, false, false))
                    {
                        continue;
                    }
                    // repeat is false, so this passes through the patch's Postfix, which reaches
                    // OnPicked and returns because _picking is set.
                    other.Interact(player, false, false);
                    spots.Add(other.transform.position);
                }
            }
            finally
            {
                _picking = false;
            }

            if (replant)
            {
                // The coroutine runs on the component instance and keeps the spots list it was
                // given.
                _instance.StartCoroutine(Replant(player, name, spots));
            }
        }

        // a crop doesn't respawn and has a seed that grows it
        private static bool IsCrop(Pickable p) => p.m_respawnTimeMinutes <= 0f &&
                                                  SeedFor(Utils.GetPrefabName(
                                                      p.gameObject)) != null;

        // Maps each grown prefab's name to the seed piece that plants it,
        // gathered once from every tool's piece table.
        private static Piece SeedFor(string crop)
        {
            // Built on the first call only; later calls just look up the name.
            if (_seedFor == null)
            {
                _seedFor = new Dictionary<string, Piece>();
                if (ObjectDB.instance == null)
                {
                    return null;
                }

                foreach (var item in ObjectDB.instance.m_items)
                {
                    // Only items whose ItemDrop carries a build piece table are searched.
                    var table = item != null
                        ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces
                        : null;
                    if (table == null)
                    {
                        continue;
                    }

                    foreach (var prefab in table.m_pieces)
                    {
                        var plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                        if (plant == null)
                        {
                            continue;       // not every piece here is a seed
                        }

                        // A seed can grow into several prefabs, and each of them maps back to that
                        // seed.
                        foreach (var grown in plant.m_grownPrefabs)
                        {
                            // The first seed found for a grown name is kept, so later tables
                            // cannot replace it.
                            if (grown != null && !_seedFor.ContainsKey(grown.name))
                            {
                                _seedFor[grown.name] = prefab.GetComponent<Piece>();
                            }
                        }
                    }
                }
            }
            // Keys are grown prefab names, which match Utils.GetPrefabName of the picked crop.
            return _seedFor.TryGetValue(crop, out var seed) ? seed : null;
        }

        // Order is nearest first, so what runs out of stamina or seeds first
        // is the crops at the end.
        private static IEnumerator Replant(Player player, string kind,
                                           List<Vector3> spots)
        {
            yield return new WaitForSeconds(ReplantDelay);

            var seed = SeedFor(kind);
            // The tool is the first inventory item whose piece table holds this seed.
            var tool = Cultivator(player, seed);
            // The player can change or be gone after the delay, so both are checked again here.
            if (seed == null || tool == null || player == null ||
                player != Player.m_localPlayer)
            {
                yield break;
            }

            var plant = seed.GetComponent<Plant>();
            // Example: attack stamina 10, multiplier 1, farming skill factor 0.5 gives 10 − 10 ×
            // 0.5 × 0.5 = 7.5 stamina per seed.
            float cost = tool.m_shared.m_attack.m_attackStamina *
                         ServerLimits.Min(Plugin.SowStaminaMultiplier);
            cost -= cost * 0.5f * player.GetSkillFactor(Skills.SkillType.Farming);

            // With placement cost disabled, the seed requirement check and resource use are both
            // skipped.
            bool free = player.PlacementCostDisabled;
            int done = 0;
            string stopped = null;

            foreach (var spot in spots)
            {
                // A shortage breaks out and ends replanting for all remaining spots, while a
                // warded or unsuitable spot only skips itself.
                if (!free && !player.HaveRequirements(seed, Player.RequirementMode.CanBuild))
                {
                    stopped = "out of seeds";
                    break;
                }
                if (player.GetStamina() < cost)
                {
                    stopped = "out of stamina";
                    break;
                }
                if (tool.m_shared.m_useDurability && tool.m_durability <= 0f)
                {
                    stopped = "cultivator broken";
                    break;
                }
                if (!PrivateArea.CheckAccess(spot, 0f, false, false))
                {
                    continue;
                }

                var heightmap = Heightmap.FindHeightmap(spot);
                // The spot's biome must overlap the plant's biome mask, and ground must be
                // cultivated when the plant needs it.
                if (heightmap == null ||
                    (heightmap.GetBiome(spot, 0.02f, false) & plant.m_biome) == 0 ||
                    (plant.m_needCultivatedGround && !heightmap.IsCultivated(spot)))
                {
                    continue;
                }

                // Each seed gets a random yaw.
                player.PlacePiece(seed, spot,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), false, false);
                // Seeds are not consumed when costs are off or the world holds the piece's
                // free-build global key.
                if (!free && !ZoneSystem.instance.GetGlobalKey(seed.FreeBuildKey()))
                {
                    player.ConsumeResources(seed.m_resources, 0, -1, 1);
                }
                player.UseStamina(cost);
                player.RaiseSkill(Skills.SkillType.Farming, 1f);
                if (tool.m_shared.m_useDurability)
                {
                    // Wear per seed comes from the game's private GetPlaceDurability, scaled by
                    // the global durability rate.
                    tool.m_durability -= GetPlaceDurability(player, tool) *
                                         Game.m_durabilityRate;
                }
                done++;
            }

            // Reported only on a shortage, and the count includes the first picked spot; five
            // spots with seeds gone after three give "3 of 5, out of seeds".
            if (stopped != null)
            {
                Plugin.Tell("Replant", done + " of " + spots.Count + ", " + stopped,
                            Tone.Warn, false);
            }
        }

        /// <summary>
        /// Returns the first inventory item whose piece table holds a prefab whose Piece is the
        /// seed, or null.
        /// </summary>
        private static ItemDrop.ItemData Cultivator(Player player, Piece seed)
        {
            if (player == null || seed == null)
            {
                return null;
            }

            foreach (var item in player.GetInventory().GetAllItems())
            {
                var table = item.m_shared.m_buildPieces;
                if (table == null)
                {
                    continue;
                }
                foreach (var prefab in table.m_pieces)
                {
                    if (prefab != null && prefab.GetComponent<Piece>() == seed)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Bound once at class load to Player's private GetPlaceDurability through AccessTools.
        /// </summary>
        private static readonly System.Func<Player, ItemDrop.ItemData, float> GetPlaceDurability =
            AccessTools.MethodDelegate<System.Func<Player, ItemDrop.ItemData, float>>(
                AccessTools.Method(typeof(Player), "GetPlaceDurability"));
    }

    // Note whether the pickable could be picked before the interaction, and
    // hand a real pick on afterwards.
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    internal static class MassFarmingPickPatch
    {
        /// <summary>
        /// Read before Interact runs, because a successful pick makes CanBePicked false afterwards.
        /// </summary>
        private static void Prefix(Pickable __instance, out bool __state) =>
            __state = __instance.CanBePicked();

        private static void Postfix(Pickable __instance, Humanoid character,
                                    bool repeat, bool __state)
        {
            // Only a pickable that was ready beforehand, picked by a player without holding use,
            // starts a mass pick.
            if (!__state || repeat || !(character is Player player))
            {
                return;
            }
            MassFarming.OnPicked(__instance, player);
        }
    }
}
