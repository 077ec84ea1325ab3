/*
 * Forecasts whether the seed on the local player's placement ghost will grow, and draws ground
 * rings for that seed and for nearby planted plants. Update reads the ghost every frame, but the
 * physics and plant queries run at most every 0.2 s. Each refresh publishes the verdict through
 * the static Line for the info card and refills _neighbours, which OnGUI then reads to draw reason
 * labels in farm mode. PlayerTweaks, a separate piece, stores the local player's own build
 * distance and pickup range once, applies the configured values, and restores the stored values
 * when it is turned off.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    // Overworld planting preview. The vanilla `Plant` pieces (Acorn … Troll
    // Cauldron) are seeds you plant in open ground; vanilla shows nothing
    // except a "too close" popup once one dies. This keeps vanilla's own
    // per-plant rules (radius, biome, cultivation, climbing) and turns them
    // into forecasts, all without touching vanilla's prefab settings:
    //
    //   • planting preview — while holding a seed, a ground ring shows its
    //     grow radius (green = will grow here, red = won't) and the info
    //     card says why it won't;
    //   • neighbour rings — every planted seed near the cursor gets one too;
    //   • farm mode — hold a cultivator: reasons above every seed and plant
    //     that isn't growing, a spacing ring on every plant, and the line
    //     that answers "will that fireflower fit here?".
    //
    // The "needs sky" verdict only rules out an obstruction found by one ray
    // straight up; plants also die standing under cave overhangs, and
    // vanilla doesn't expose the underlying light level for a forecast.
    internal class PlantPreview : MonoBehaviour
    {
        /// <summary>
        /// Ring search radius when not in farm mode; FarmRange is used instead while a cultivator
        /// is held.
        /// </summary>
        private const float NeighbourRange = 8f;
        private const float FarmRange = 20f;
        /// <summary>
        /// Caps on drawn rings, in normal and farm mode.
        /// </summary>
        private const int MaxNeighbourRings = 60;
        private const int MaxFarmRings = 150;
        private const int MaxReasons = 30;
        private const float RefreshInterval = 0.2f;
        /// <summary>
        /// Search radius for the reverse-spacing check in WhyWontGrow; grown neighbours with no
        /// collider inside this radius are not considered.
        /// </summary>
        private const float NeighbourReach = 3f;
        private static readonly Color GrowColor = Ui.Alpha(Ui.GoodColor, 0.9f);
        private static readonly Color BlockedColor = Ui.Alpha(Ui.BadColor, 0.95f);
        private static readonly Color HealthyPlantColor = Ui.Alpha(Ui.GoodColor, 0.45f);
        private static readonly Color UnhealthyPlantColor = Ui.Alpha(Ui.BadColor, 0.8f);
        /// <summary>
        /// Reflection accessor for the player's private placement ghost object.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        /// <summary>
        /// Shared buffer for the non-alloc overlap queries, holding at most 64 hits, so colliders
        /// beyond that in a crowded spot are not seen. Each query overwrites it, so every loop
        /// reads its results before the next query runs.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Caches per piece table whether any of its pieces carries a Plant, so each table is
        /// scanned once. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<PieceTable, bool> PlantTables = new Dictionary<PieceTable, bool>();
        /// <summary>
        /// Built lazily on the first WhyWontGrow call; a zero _roofMask marks them as not yet
        /// built.
        /// </summary>
        private static int _spaceMask, _roofMask;

        /// <summary>
        /// Current planting verdict for the info card; null whenever no seed ghost is shown.
        /// </summary>
        internal static InfoRow Line;

        private LineRenderer _ghostRing;
        private readonly List<LineRenderer> _rings = new List<LineRenderer>();
        private readonly List<Plant> _neighbours = new List<Plant>();
        private float _timer;
        private bool _farm;

        private void Awake()
        {
            // Created once and kept hidden until a seed ghost appears.
            _ghostRing = SpawnView.CreateLine(transform, "PlantGhostRing", GrowColor, 0.06f);
            _ghostRing.gameObject.SetActive(false);
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            var ghost = player != null && player.InPlaceMode() ? PlacementGhost(player) : null;
            var ghostPlant = ghost != null && ghost.activeInHierarchy && Plugin.ShowPlantingPreview.Value
                ? ghost.GetComponent<Plant>() : null;
            // Evaluated every frame, not throttled, so OnGUI labels disappear as soon as the
            // cultivator is put away.
            _farm = Plugin.ShowFarmCheck.Value && player != null && player.InPlaceMode() &&
                    HoldsCultivator(player);
            // Without a seed ghost, the verdict and ghost ring are cleared at once. Only farm mode
            // goes on refreshing rings; otherwise every ring is hidden.
            if (ghostPlant == null)
            {
                Line = null;
                if (_ghostRing.gameObject.activeSelf) _ghostRing.gameObject.SetActive(false);
                if (!_farm)
                {
                    Hide();
                    return;
                }
            }
            // Countdown throttle. At 60 fps the expensive part runs roughly every 12th frame.
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = RefreshInterval;

            if (ghostPlant == null)
            {
                // Farm mode with no seed in hand: rings and labels for plants within FarmRange of
                // the player.
                UpdateNeighbourRings(null, player.transform.position, show: true);
                return;
            }

            var pos = ghost.transform.position;
            var blocked = WhyWontGrow(ghostPlant, pos);
            // When another mod is reported as changing plant rules, both verdicts carry its name
            // as a note.
            var rulesCaveat = Compat.PlantRulesChangedBy != null
                ? "may not be exact: " + Compat.PlantRulesChangedBy : null;
            var what = Localization.instance.Localize(ghostPlant.m_name);
            Line = blocked == null
                ? new InfoRow("Planting", what + " will grow here", rulesCaveat, Tone.Good)
                : new InfoRow("Planting", "Won't grow, " + blocked, rulesCaveat, Tone.Bad);

            _ghostRing.gameObject.SetActive(true);
            _ghostRing.startColor = _ghostRing.endColor = blocked == null ? GrowColor : BlockedColor;
            SpawnView.DrawRing(_ghostRing, pos, ghostPlant.m_growRadius);
            // In farm mode rings centre on the player; otherwise they centre on the ghost and
            // appear only if spacing display is enabled. With show false, UpdateNeighbourRings
            // empties the list and hides every ring.
            UpdateNeighbourRings(ghostPlant, _farm ? player.transform.position : pos,
                show: _farm || Plugin.ShowPlantSpacing.Value);
        }

        private static bool HoldsCultivator(Player player)
        {
            // A held tool counts as a cultivator when its build table contains at least one piece
            // with a Plant component.
            var table = StaminaPatches.RightItem(player)?.m_shared.m_buildPieces;
            if (table == null) return false;
            if (!PlantTables.TryGetValue(table, out var isPlantTable))
            {
                isPlantTable = false;
                foreach (var piece in table.m_pieces)
                    if (piece != null && piece.GetComponent<Plant>() != null)
                    {
                        isPlantTable = true;
                        break;
                    }
                PlantTables[table] = isPlantTable;
            }
            return isPlantTable;
        }

        private void OnGUI()
        {
            // OnGUI runs several times per frame for layout and input; drawing only on Repaint
            // avoids duplicate labels.
            if (!_farm || Event.current.type != EventType.Repaint) return;
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            var shown = 0;
            foreach (var plant in _neighbours)
            {
                if (plant == null) continue;
                var status = plant.GetStatus();
                if (status == Plant.Status.Healthy) continue;
                // Anchored 0.3 m above the plant. A screen z of zero or less means the point is
                // behind the camera. The y value is flipped because GUI coordinates start at the
                // top of the screen.
                var screen = cam.WorldToScreenPoint(plant.transform.position + Vector3.up * 0.3f);
                if (screen.z <= 0f) continue;
                Ui.Label(new Rect(screen.x - 80f, Screen.height - screen.y, 160f, 20f),
                    "<color=#ff6f55>" + Reason(status) + "</color>", Ui.SmallCenter);
                // Only drawn labels count toward the cap of 30. _neighbours is sorted
                // nearest-first only when it overflowed its own cap, so otherwise list order
                // decides which plants get a label.
                if (++shown >= MaxReasons) break;
            }
        }

        /// <summary>
        /// Short label text for each status; any status not listed falls back to its enum name.
        /// </summary>
        private static string Reason(Plant.Status status)
        {
            switch (status)
            {
                case Plant.Status.NoSun: return "no open sky";
                case Plant.Status.NotEnoughSpace: return "too close";
                case Plant.Status.WrongBiome: return "wrong biome";
                case Plant.Status.NotCultivated: return "not cultivated";
                case Plant.Status.NoAttachPiece: return "nothing to climb";
                case Plant.Status.TooHot: return "too hot";
                case Plant.Status.TooCold: return "too cold";
                default: return status.ToString();
            }
        }

        private void Hide()
        {
            Line = null;
            if (_ghostRing.gameObject.activeSelf) _ghostRing.gameObject.SetActive(false);
            for (var i = 0; i < _rings.Count; i++)
                if (_rings[i].gameObject.activeSelf) _rings[i].gameObject.SetActive(false);
        }

        private void UpdateNeighbourRings(Plant ghostPlant, Vector3 pos, bool show)
        {
            // Rebuilt on every refresh; OnGUI reads the same list between refreshes.
            _neighbours.Clear();
            if (show)
            {
                var range = _farm ? FarmRange : NeighbourRange;
                foreach (var instance in SlowUpdate.GetAllInstaces())
                    if (instance is Plant p && p != ghostPlant && Utils.DistanceXZ(p.transform.position, pos) < range)
                        _neighbours.Add(p);
                var max = _farm ? MaxFarmRings : MaxNeighbourRings;
                // Sorting runs only when the list overflows. For example, 200 plants in farm range
                // are sorted nearest first and the farthest 50 are dropped.
                if (_neighbours.Count > max)
                {
                    _neighbours.Sort((a, b) =>
                        Utils.DistanceXZ(a.transform.position, pos).CompareTo(Utils.DistanceXZ(b.transform.position, pos)));
                    _neighbours.RemoveRange(max, _neighbours.Count - max);
                }
            }
            // The ring pool grows to the largest count needed and never shrinks; surplus rings are
            // hidden below.
            while (_rings.Count < _neighbours.Count)
                _rings.Add(SpawnView.CreateLine(transform, "PlantRing", HealthyPlantColor, 0.04f));
            for (var i = 0; i < _rings.Count; i++)
            {
                var ring = _rings[i];
                if (i >= _neighbours.Count)
                {
                    if (ring.gameObject.activeSelf) ring.gameObject.SetActive(false);
                    continue;
                }
                var plant = _neighbours[i];
                ring.gameObject.SetActive(true);
                // Ring colour follows the plant's current status, so a plant that stops growing
                // turns red on the next refresh.
                ring.startColor = ring.endColor = plant.GetStatus() == Plant.Status.Healthy
                    ? HealthyPlantColor : UnhealthyPlantColor;
                SpawnView.DrawRing(ring, plant.transform.position, plant.m_growRadius);
            }
        }

        // Null when growing is plausible, otherwise the first reason —
        // checked in the same order Plant.UpdatePlant applies them, so a
        // spot needing both light and space blames the light, like the
        // game's status tooltip does once the plant tries to grow.
        internal static string WhyWontGrow(Plant plant, Vector3 pos)
        {
            // Biome, cultivation and climate checks need a heightmap; where none is found they are
            // skipped and only the physics checks apply.
            var heightmap = Heightmap.FindHeightmap(pos);
            if (heightmap != null)
            {
                var biome = heightmap.GetBiome(pos);
                // m_biome is a flag mask; an AND of zero means the spot's biome is not among the
                // allowed ones.
                if ((biome & plant.m_biome) == 0) return "wrong biome";
                if (plant.m_needCultivatedGround && !heightmap.IsCultivated(pos))
                    return "ground isn't cultivated";
                // Standing inside a shield cancels both the heat and cold verdicts.
                var shielded = ShieldGenerator.IsInsideShield(pos);
                if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded)
                    return "too hot";
                if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth ||
                                              biome == Heightmap.Biome.Mountain) && !shielded)
                    return "too cold";
            }
            if (_roofMask == 0)
            {
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            // Any hit within 100 m straight up on the roof layers counts as no sky; the first
            // collider hit is named.
            if (Physics.Raycast(pos, Vector3.up, out var roof, 100f, _roofMask))
                return "no open sky (" + NameOf(roof.collider) + " above)";
            // Inside the grow radius, any collider whose own object has no Plant blocks. A plant
            // blocks only when it is healthy, so neighbours that are already failing are ignored.
            // Because Hits is shared, each hit is read before the next query.
            var count = Physics.OverlapSphereNonAlloc(pos, plant.m_growRadius, Hits, _spaceMask);
            for (var i = 0; i < count; i++)
            {
                var other = Hits[i].GetComponent<Plant>();
                if (other == null) return "too close to " + NameOf(Hits[i]);
                if (other.GetStatus() == Plant.Status.Healthy)
                    return "too close to " + Localization.instance.Localize(other.m_name);
            }
            // Reverse rule, approximated by footprint: an already-grown
            // neighbour whose radius covers this spot would be the one to
            // stop growing.
            var footprint = FootprintRadius(plant.gameObject);
            count = Physics.OverlapSphereNonAlloc(pos, NeighbourReach, Hits, _spaceMask);
            for (var i = 0; i < count; i++)
            {
                var neighbour = Hits[i].GetComponentInParent<Plant>();
                // Skips colliders belonging to the checked plant itself, and plants that are
                // already failing.
                if (neighbour == null || neighbour == plant) continue;
                if (neighbour.GetStatus() != Plant.Status.Healthy) continue;
                if (Utils.DistanceXZ(neighbour.transform.position, pos) < neighbour.m_growRadius + footprint)
                    return Localization.instance.Localize(neighbour.m_name) + " would stop growing";
            }
            // Only plants with a vine radius check for vines nearby.
            if (plant.m_growRadiusVines > 0f)
            {
                count = Physics.OverlapSphereNonAlloc(pos, plant.m_growRadiusVines, Hits, _spaceMask);
                for (var i = 0; i < count; i++)
                    if (Hits[i].GetComponentInParent<Vine>() != null)
                        return "too close to a vine";
            }
            // Climbing plants need an attach object within reach of this spot.
            if (plant.m_attachDistance > 0f &&
                plant.GetClosestAttachObject(pos) == null)
                return "nothing to climb on";
            return null;
        }

        /// <summary>
        /// Largest horizontal half-extent of the seed's solid colliders, capped at 0.5 m. For
        /// example, extents (0.3, 1.2, 0.7) give 0.7, which is capped to 0.5. With no solid
        /// colliders the result is 0. Bounds are world-aligned boxes, so the seed's rotation
        /// affects the result.
        /// </summary>
        internal static float FootprintRadius(GameObject seed)
        {
            var radius = 0f;
            foreach (var collider in seed.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger) continue;
                var extents = collider.bounds.extents;
                radius = Mathf.Max(radius, Mathf.Max(extents.x, extents.z));
            }
            return Mathf.Min(radius, 0.5f);
        }

        /// <summary>
        /// Picks a readable name: the hover name first, then the piece name, then the root prefab
        /// name with underscores turned into spaces.
        /// </summary>
        private static string NameOf(Collider collider)
        {
            var hoverable = collider.GetComponentInParent<Hoverable>();
            var name = hoverable?.GetHoverName();
            if (!string.IsNullOrEmpty(name)) return Localization.instance.Localize(name);
            var piece = collider.GetComponentInParent<Piece>();
            if (piece != null) return Localization.instance.Localize(piece.m_name);
            return Utils.GetPrefabName(collider.transform.root.gameObject).Replace('_', ' ');
        }
    }

    // Applies the configured build distance and auto-pickup range to the
    // local player, restoring the player's own values when disabled.
    internal static class PlayerTweaks
    {
        private static Player _player;
        private static float _origPlaceDistance, _origPickupRange;

        /// <summary>
        /// Runs the full Apply only when the local player object changes; a config change needs an
        /// explicit Apply call.
        /// </summary>
        internal static void Update()
        {
            if (Player.m_localPlayer != _player) Apply();
        }

        internal static void Apply()
        {
            var player = Player.m_localPlayer;
            // The stored values are restored only onto the same player they were read from. The
            // player is then forgotten, so the next enable stores fresh values.
            if (player == null || Compat.PlayerTweaksDisabled || !Plugin.ModEnabled.Value)
            {
                if (player != null && player == _player)
                {
                    player.m_maxPlaceDistance = _origPlaceDistance;
                    player.m_autoPickupRange = _origPickupRange;
                }
                _player = null;
                return;
            }
            // Values are stored once per player, so later Apply calls don't overwrite them with
            // the modded values.
            if (player != _player)
            {
                _player = player;
                _origPlaceDistance = player.m_maxPlaceDistance;
                _origPickupRange = player.m_autoPickupRange;
            }
            // A result of zero or less keeps the player's stored value instead.
            var distance = ServerLimits.MaxOrVanilla(Plugin.BuildDistance);
            var pickup = ServerLimits.MaxOrVanilla(Plugin.PickupRange);
            player.m_maxPlaceDistance = distance > 0f ? distance : _origPlaceDistance;
            player.m_autoPickupRange = pickup > 0f ? pickup : _origPickupRange;
        }
    }
}
