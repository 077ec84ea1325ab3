/*
 * Adds detail to a crafting station's hover text and builds the info row shown while an extension
 * piece is being placed. The hover patch calls Describe, which reuses a cached string for half a
 * second and otherwise runs Build. Build looks up the station's buildable extension kinds through
 * TypesFor, fills the shared Attached list once, and then HasAttached and ExtraCopies read that
 * same list. Attached, Stations and Parts are static scratch lists reused across helpers, so the
 * order of calls decides what each one holds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Everything a station's hover text leaves out: the number of levels, the pieces
// still missing, which ones attach to a different station, and why a station is
// sitting idle.
internal static class StationInfo
{
    /// <summary>
    /// Reads the game's private static list of every registered extension. Nearest and ExtraCopies
    /// walk all of it and skip null entries.
    /// </summary>
    internal static readonly AccessTools.FieldRef<List<StationExtension>> AllExtensions
        = AccessTools.StaticFieldRefAccess<List<StationExtension>>(AccessTools.Field(typeof(StationExtension), "m_allExtensions"));

    // The hover text is asked for every frame, so the answer is kept for half
    // a second.
    private const float CacheTime = 0.5f;

    /// <summary>
    /// Minimum roof cover fraction WhyUnusable asks for: a cover of 0.55 gives "too exposed, cover
    /// 55% of 70%".
    /// </summary>
    private const float NeedCover = 0.7f;
    /// <summary>
    /// A missing kind whose nearest placed copy is closer than this to the station is reported as
    /// out of reach instead of as not built.
    /// </summary>
    private const float NearbyRange = 15f;

    /// <summary>
    /// The scene ExtensionTypes was filled from; any other instance, null included, makes TypesFor
    /// rebuild the table.
    /// </summary>
    private static ZNetScene _typesScene;
    /// <summary>
    /// Keyed by station m_name; each list holds one piece per piece name.
    /// </summary>
    private static readonly Dictionary<string, List<Piece>> ExtensionTypes = new();

    private static readonly List<StationExtension> Attached = new();
    private static readonly List<CraftingStation> Stations = new();
    private static readonly List<string> Parts = new();
    /// <summary>
    /// Returned by TypesFor for stations with no extension kinds, so callers must not add to it.
    /// </summary>
    private static readonly List<Piece> Empty = new();
    private static CraftingStation _cachedStation;
    private static float _cachedAt;
    private static string _cached;

    internal static string Describe(CraftingStation station)
    {
        // Hits only for the same station within 0.5 s: asked at t=10.0 and t=10.3 it returns one
        // string, at t=10.6 it rebuilds. A null result is cached the same way.
        if (station == _cachedStation && Time.time - _cachedAt < CacheTime)
        {
            return _cached;
        }

        _cachedStation = station;
        _cachedAt = Time.time;
        _cached = Build(station);
        return _cached;
    }

    private static string Build(CraftingStation station)
    {
        var lines = new List<string>(6);
        Vector3 pos = station.transform.position;
        List<Piece> types = TypesFor(station.m_name);

        // Attached stays filled for the rest of Build; HasAttached and ExtraCopies both depend on
        // it.
        Attached.Clear();
        StationExtension.FindExtensions(station, pos, Attached);

        if (types.Count > 0)
        {
            // The bare station counts as level 1 and each attached extension adds one: 2 attached
            // out of 4 kinds reads "Level 3 of 5".
            lines.Add($"Level <b>{1 + Attached.Count}</b> of {1 + types.Count}");

            Parts.Clear();
            foreach (StationExtension ext in Attached)
            {
                Parts.Add(Name(ext));
            }

            if (Parts.Count > 0)
            {
                lines.Add("<color=#9be07a>" + string.Join(", ", Parts) + "</color>");
            }

            // Pieces the player has not discovered yet are counted, not named.
            Player player = Player.m_localPlayer;

            // Parts now collects the missing kinds, after the attached names were already written
            // out.
            Parts.Clear();
            var undiscovered = 0;
            foreach (Piece piece in types)
            {
                if (HasAttached(piece.m_name))
                {
                    continue;
                }

                // Looks for the nearest placed copy anywhere. It is only reported as misplaced
                // when it lies within 15 m and no other station of the same kind has it in reach;
                // a copy 6.2 m away with a 5 m limit reads "6.2 m away, must be within 5 m".
                StationExtension nearest = Nearest(piece.m_name, pos, out float dist);
                if (nearest != null && dist < NearbyRange && !ServesOtherStation(nearest, station))
                {
                    lines.Add($"<color=#f0b04a>{Name(nearest)}: {dist:0.0} m away, must be within {nearest.m_maxStationDistance:0.#} m</color>");
                }
                else if (player != null && !player.IsRecipeKnown(piece.m_name))
                {
                    // Recipes the local player doesn't know are counted rather than named.
                    undiscovered++;
                }
                else
                {
                    Parts.Add(Localization.instance.Localize(piece.m_name));
                }
            }

            if (undiscovered > 0)
            {
                Parts.Add(undiscovered == 1 ? "1 not discovered yet" : $"{undiscovered} not discovered yet");
            }

            if (Parts.Count > 0)
            {
                lines.Add("<color=#b9ad98>Not built: " + string.Join(", ", Parts) + "</color>");
            }

            // ExtraCopies clears Parts, so it has to run after the "Not built" line has been
            // added.
            string extras = ExtraCopies(station, pos);
            if (extras != null)
            {
                lines.Add("<color=#b9ad98>Doesn't count: second " + extras + " (each kind counts once)</color>");
            }
        }

        // The craft-blocking reason is checked even for stations that have no extension kinds.
        string blocked = WhyUnusable(station);
        if (blocked != null)
        {
            lines.Add("<color=#ff6f55>Can't craft: " + blocked + "</color>");
        }

        // Null tells the hover patch to leave the game's text as it is.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    // What placing this extension would do to the stations in its reach.
    internal static InfoRow DescribeGhost(StationExtension ghost, Vector3 pos)
    {
        if (ghost.m_craftingStation == null)
        {
            return null;
        }

        string what = Localization.instance.Localize(ghost.m_craftingStation.m_name);
        string piece = Localization.instance.Localize(ghost.GetComponent<Piece>()?.m_name ?? "");

        Stations.Clear();
        // Every same-named station within the ghost's own max distance of the spot where it would
        // be placed.
        CraftingStation.FindStationsInRange(ghost.m_craftingStation.m_name, pos, ghost.m_maxStationDistance, Stations);

        if (Stations.Count == 0)
        {
            // With nothing in reach, a closest station within 50 m only supplies the distance
            // hint.
            CraftingStation closest = CraftingStation.FindClosestStationInRange(ghost.m_craftingStation.m_name, pos, 50f);
            string hint = closest != null ? $"nearest is {Vector3.Distance(closest.transform.position, pos):0.0} m away" : null;
            return new InfoRow(what, $"None within {ghost.m_maxStationDistance:0.#} m", hint, Tone.Bad, ghost.m_craftingStation.m_icon);
        }

        var upgrades = 0;
        CraftingStation nearest = null;
        var nearestDist = float.MaxValue;
        foreach (CraftingStation station in Stations)
        {
            Attached.Clear();
            StationExtension.FindExtensions(station, station.transform.position, Attached);

            // A stacking extension always adds a level; any other kind adds one only if the
            // station has no piece of that name yet.
            if (ghost.m_stack || !HasAttached(ghost.GetComponent<Piece>()?.m_name))
            {
                upgrades++;
            }

            float dist = Vector3.Distance(station.transform.position, pos);
            if (dist < nearestDist)
            {
                nearest = station;
                nearestDist = dist;
            }
        }

        // The level shown is that of the nearest station.
        Attached.Clear();
        // Stations is not empty here, so the loop has set nearest. Attached is refilled because it
        // still holds the last station from the loop.
        StationExtension.FindExtensions(nearest, nearest.transform.position, Attached);
        int level = 1 + Attached.Count;
        bool lands = ghost.m_stack || !HasAttached(ghost.GetComponent<Piece>()?.m_name);

        // The reach count is shown only when more than one station would be affected.
        string reachHint = Stations.Count > 1 ? $"upgrades {upgrades} of {Stations.Count} {what}s in reach" : null;

        return lands
            ? new InfoRow(what, $"Level {level} » <b>{level + 1}</b>", reachHint, Tone.Good, ghost.m_craftingStation.m_icon)
            : new InfoRow(what, $"Already has a {piece}, stays level {level}", reachHint, Tone.Warn, ghost.m_craftingStation.m_icon);
    }

    // Why the game refuses to craft here: no roof, too little cover, or no fire.
    private static string WhyUnusable(CraftingStation station)
    {
        // The roof test runs only when the station requires a roof and has a check point; no roof
        // is reported before too little cover.
        if (station.m_craftRequireRoof && station.m_roofCheckPoint != null)
        {
            Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float cover, out bool hasRoof, 0.5f);

            if (!hasRoof)
            {
                return "no roof above";
            }

            if (cover < NeedCover)
            {
                return $"too exposed, cover {cover * 100f:0}% of {NeedCover * 100f:0}%";
            }
        }

        // The fire test runs after the roof test, so only the first failing reason is shown.
        if (station.m_craftRequireFire && !EffectArea.IsPointPlus025InsideBurningArea(station.transform.position))
        {
            return "needs a fire nearby";
        }

        return null;
    }

    /// <summary>
    /// Compares by piece name against whatever the last FindExtensions left in Attached.
    /// </summary>
    private static bool HasAttached(string pieceName)
    {
        foreach (StationExtension ext in Attached)
        {
            if (ext.GetComponent<Piece>()?.m_name == pieceName)
            {
                return true;
            }
        }

        return false;
    }

    // The nearest placed extension with that piece name.
    private static StationExtension Nearest(string pieceName, Vector3 pos, out float dist)
    {
        StationExtension best = null;
        // Stays at float.MaxValue, with null returned, when no extension has that name.
        dist = float.MaxValue;

        foreach (StationExtension ext in AllExtensions())
        {
            if (ext == null || ext.GetComponent<Piece>()?.m_name != pieceName)
            {
                continue;
            }

            float d = Vector3.Distance(ext.transform.position, pos);
            if (d < dist)
            {
                best = ext;
                dist = d;
            }
        }

        return best;
    }

    // Whether the extension is in reach of another station of its kind.
    private static bool ServesOtherStation(StationExtension ext, CraftingStation self)
    {
        // Overwrites the shared Stations list. Build is the only caller and does not loop over
        // Stations, so it only needs the answer.
        Stations.Clear();
        CraftingStation.FindStationsInRange(ext.m_craftingStation.m_name, ext.transform.position, ext.m_maxStationDistance, Stations);
        foreach (CraftingStation station in Stations)
        {
            if (station != self)
            {
                return true;
            }
        }

        return false;
    }

    // Extensions in reach of this station that it does not count, each name once.
    private static string ExtraCopies(CraftingStation station, Vector3 pos)
    {
        // Counts a non-stacking extension of this station's kind that is within its own max
        // distance of the station but is not in Attached.
        Parts.Clear();
        foreach (StationExtension ext in AllExtensions())
        {
            if (ext == null
                || ext.m_stack
                || Attached.Contains(ext)
                || ext.m_craftingStation == null
                || ext.m_craftingStation.m_name != station.m_name
                || Vector3.Distance(ext.transform.position, pos) >= ext.m_maxStationDistance)
            {
                continue;
            }

            string name = Name(ext);
            // Each name is listed only once, even when several copies are left over.
            if (!Parts.Contains(name))
            {
                Parts.Add(name);
            }
        }

        return Parts.Count == 0 ? null : string.Join(", ", Parts);
    }

    private static string Name(StationExtension ext)
    {
        // Falls back to the game object's name when the extension has no Piece.
        return Localization.instance.Localize(ext.GetComponent<Piece>()?.m_name ?? ext.name);
    }

    // The buildable extension pieces of each station, collected once per scene.
    private static List<Piece> TypesFor(string stationName)
    {
        // The table is rebuilt only when the ZNetScene instance changes, not on every call.
        ZNetScene scene = ZNetScene.instance;
        if (scene != _typesScene)
        {
            ExtensionTypes.Clear();
            _typesScene = scene;

            HashSet<string> buildable = BuildablePieces();
            if (scene != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    // Only prefabs that appear in some item's build table are kept.
                    if (prefab == null || !buildable.Contains(prefab.name))
                    {
                        continue;
                    }

                    var ext = prefab.GetComponent<StationExtension>();
                    Piece piece = ext != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null || ext.m_craftingStation == null)
                    {
                        continue;
                    }

                    if (!ExtensionTypes.TryGetValue(ext.m_craftingStation.m_name, out List<Piece> list))
                    {
                        ExtensionTypes[ext.m_craftingStation.m_name] = list = new List<Piece>();
                    }

                    // Duplicate piece names are skipped, so a station's level count counts each
                    // kind only once.
                    if (!list.Exists(p => p.m_name == piece.m_name))
                    {
                        list.Add(piece);
                    }
                }
            }
        }

        return ExtensionTypes.TryGetValue(stationName, out List<Piece> found) ? found : Empty;
    }

    // Only pieces somebody can actually place are wanted: those in any item's
    // build table.
    private static HashSet<string> BuildablePieces()
    {
        // Returns an empty set when there is no ObjectDB, which leaves every station with no kinds
        // for that scene.
        var names = new HashSet<string>();
        if (ObjectDB.instance == null)
        {
            return names;
        }

        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            PieceTable pieces = (item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null);
            if (pieces == null)
            {
                continue;
            }

            foreach (GameObject piece in pieces.m_pieces)
            {
                if (piece != null)
                {
                    names.Add(piece.name);
                }
            }
        }

        return names;
    }
}

[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
internal static class StationHoverPatch
{
    /// <summary>
    /// Adds the station details on a new line below the game's text, only when the option is on and
    /// a local player exists.
    /// </summary>
    private static void Postfix(CraftingStation __instance, ref string __result)
    {
        if (!Plugin.ShowStationInfo.Value || Player.m_localPlayer == null)
        {
            return;
        }

        string info = StationInfo.Describe(__instance);
        if (info != null)
        {
            __result = __result + "\n" + info;
        }
    }
}
