/*
 * A component that every 0.2 s finds where a height-changing terrain tool is aimed and stores a
 * "Ground" row in the static Line. In place mode the spot is the placement ghost. Otherwise it is
 * a camera ray hit on terrain within 5 m of the player, for a held item whose terrain hit spawns a
 * TerrainOp. OnGUI draws the row only for that held-item case; in place mode the row is just left
 * in Line.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Terrain can be moved at most 8 m away from its generated height. Shows how
// much is left before that limit is hit where a terrain tool is aimed, and how
// far the ground there is from the original.
internal class TerrainInfo : MonoBehaviour
{
    private const float MaxOffset = 8f;
    private const float PickaxeReach = 5f;
    private const float RefreshInterval = 0.2f;

    internal static InfoRow Line;

    private static BaseHeightFn CreateBaseHeight()
    {
        try
        {
            return AccessTools.MethodDelegate<BaseHeightFn>(
                AccessTools.Method(typeof(Heightmap), "GetWorldBaseHeight"));
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[Norse Sense] Terrain limits unavailable: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Null when the method can't be bound; Update then publishes nothing.
    /// </summary>
    private static readonly BaseHeightFn GetWorldBaseHeight = CreateBaseHeight();
    private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    /// <summary>
    /// A custom delegate because Func can't carry the out parameter.
    /// </summary>
    private delegate bool BaseHeightFn(Heightmap heightmap, Vector3 worldPos, out float height);

    private static bool ChangesHeight(TerrainOp.Settings s)
    {
        return s.m_level || s.m_raise || s.m_smooth;
    }

    private static InfoRow Describe(Vector3 pos)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(pos);
        if (heightmap == null || !heightmap.GetWorldHeight(pos, out float height))
        {
            return null;
        }

        float baseHeight;
        try
        {
            // Any NullReferenceException from the base-height lookup is treated as "no reading".
            if (!GetWorldBaseHeight(heightmap, pos, out baseHeight))
            {
                return null;
            }
        }
        catch (NullReferenceException)
        {
            return null;
        }

        float delta = height - baseHeight;
        // With delta the ground's offset from its generated height, dig is delta + 8 and raise is
        // 8 − delta. Ground 3 m above the original gives dig 11 and raise 5; ground 7.96 m below
        // gives dig 0.04 and reads "At the dig limit".
        float dig = Mathf.Max(0f, delta + MaxOffset);
        float raise = Mathf.Max(0f, MaxOffset - delta);

        string current = Mathf.Abs(delta) < 0.05f
            ? "Untouched"
            : delta > 0f
                ? $"{delta:0.0} m above original"
                : $"{-delta:0.0} m below original";

        if (dig < 0.05f)
        {
            return new InfoRow("Ground", "At the dig limit", $"{current}, limit is ±{MaxOffset:0} m", Tone.Bad);
        }

        if (raise < 0.05f)
        {
            return new InfoRow("Ground", "At the raise limit", $"{current}, limit is ±{MaxOffset:0} m", Tone.Bad);
        }

        // A warning tone appears once less than 1 m is left in either direction.
        return new InfoRow("Ground", current, $"can dig {dig:0.0} m, raise {raise:0.0} m", dig < 1f || raise < 1f ? Tone.Warn : Tone.Good);
    }

    private float _timer;
    private bool _pickaxe;
    private Sprite _toolIcon;

    private void Update()
    {
        // Counts down between refreshes so the raycast and lookups run only five times a second.
        _timer -= Time.deltaTime;
        if (_timer > 0f)
        {
            return;
        }

        _timer = RefreshInterval;
        // Cleared on every refresh, so the row disappears as soon as no tool is aimed.
        Line = null;
        _pickaxe = false;

        Player player = Player.m_localPlayer;
        if (player == null || !Plugin.ShowTerrainLimits.Value || GetWorldBaseHeight == null)
        {
            return;
        }

        if (player.InPlaceMode())
        {
            // The ghost moves with the aim, so wherever it sits is the spot
            // the tool will hit.
            GameObject ghost = PlacementGhost(player);
            Piece piece = player.GetSelectedPiece();
            if (ghost == null || !ghost.activeInHierarchy || piece == null)
            {
                return;
            }

            TerrainOp terrain = piece.GetComponent<TerrainOp>();
            // Tools that only paint or otherwise leave the height alone get no row.
            if (terrain != null && ChangesHeight(terrain.m_settings))
            {
                Line = Describe(ghost.transform.position);
            }

            return;
        }

        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        var hitSpawn = weapon?.m_shared.m_spawnOnHitTerrain;
        var tool = hitSpawn != null ? hitSpawn.GetComponent<TerrainOp>() : null;

        if (tool == null || !ChangesHeight(tool.m_settings) || GameCamera.instance == null)
        {
            return;
        }

        // A camera ray that has to hit terrain within the tool's reach.
        if (_terrainMask == 0)
        {
            _terrainLayer = LayerMask.NameToLayer("terrain");
            _terrainMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
        }

        Transform cam = GameCamera.instance.transform;
        // Pieces and static solids are in the mask so they block the ray. Only a ray whose first
        // hit is terrain, within 50 m of the camera and 5 m of the player, counts.
        if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, _terrainMask)
            && hit.collider.gameObject.layer == _terrainLayer
            && Vector3.Distance(hit.point, player.transform.position) < PickaxeReach)
        {
            Line = Describe(hit.point);
            // The GUI draws only when Describe actually produced a row.
            _pickaxe = Line != null;
            _toolIcon = weapon.GetIcon();
        }
    }

    private static int _terrainMask;
    private static int _terrainLayer;

    private readonly InfoLines _lines = new InfoLines();

    private void OnGUI()
    {
        if (!_pickaxe || Line == null || !Plugin.ShowBuildInfo.Value)
        {
            return;
        }

        // Hidden while the HUD is hidden or a menu, the inventory or the map is open.
        if (Hud.IsUserHidden() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
        {
            return;
        }

        _lines.Clear();
        _lines.Add(Line, _toolIcon);
        InfoBox.Draw(_lines);
    }
}
