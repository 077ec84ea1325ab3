using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Area-of-effect tools: hold the modifier key while the piece ghost is out and scroll
// the mouse wheel, and the ghost grows into a grid sized by the tool. Every extra
// placement is charged like a normal one: materials, stamina and tool durability.

internal class AreaTools : MonoBehaviour
{
    /// <summary>
    /// Rechecking every frame would run no-build, ward and grow checks for up to 25 cells each
    /// frame; 0.1 s keeps the colours current at a tenth of the cost.
    /// </summary>
    const float ValidateInterval = 0.1f; // seconds between re-checking cell validity
    /// <summary>
    /// One wheel notch can report over several frames; without this pause a single flick would jump
    /// several shape steps.
    /// </summary>
    const float ScrollCooldown = 0.08f;
    /// <summary>
    /// At 1 the tile centres sit one radius apart, so neighbouring circles overlap by half and
    /// leave no gaps between them.
    /// </summary>
    const float TileSpacing = 1f; // terrain spacing as a multiple of the tile radius

    internal enum Kind { None, Plant, Terrain }

    // Size is kept in shape steps rather than counts. Each table runs smallest to largest
    // and its first shape is always a single blueprint, leaving the modifier key inert.
    // Counts are columns by rows; a 1 × n shape is one line (rows), anything else is columns × rows.
    static readonly int[,] PlantShapes = { { 1, 1 }, { 1, 3 }, { 1, 5 }, { 3, 3 }, { 5, 5 } };
    /// <summary>
    /// Sides need not grow with the index: a shape with a side over the server limit is passed
    /// over, even below the largest that fits.
    /// </summary>
    static readonly int[,] TerrainShapes = { { 1, 1 }, { 1, 3 }, { 2, 2 }, { 3, 3 }, { 4, 4 } };

    static int _plantShape;
    static int _terrainShape;

    internal static Kind Current;
    internal static int Columns = 1;
    internal static int Rows = 1;
    /// <summary>
    /// Refresh resets this and counts it up; the panel compares it with the cell count to choose
    /// the warning tone.
    /// </summary>
    internal static int Valid; // valid cells currently shown, centre included
    /// <summary>
    /// Capacity 25 matches the largest shape, 5 × 5, so the list never grows.
    /// </summary>
    static readonly List<Vector3> Cells = new List<Vector3>(25);
    static readonly List<bool> CellOk = new List<bool>(25);
    static Quaternion _gridRotation;
    static int _centerIndex;
    static float _spacing, _tileRadius, _growRadius, _scrollReadyAt;
    /// <summary>
    /// NaN means no yaw is held yet, so the next StableViewYaw call snaps to the current view.
    /// </summary>
    static float _stableYaw = float.NaN; // view-snapped yaw, held steady while placing

    static readonly Color GoodColor = new Color(0.45f, 1f, 0.45f, 0.9f);
    static readonly Color BadColor = new Color(1f, 0.3f, 0.2f, 0.9f);
    static readonly Color AreaColor = new Color(1f, 0.85f, 0.4f, 0.9f);

    static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces =
        AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
    static readonly AccessTools.FieldRef<Player, int> BuildRemoveDebt =
        AccessTools.FieldRefAccess<Player, int>("m_buildRemoveDebt");
    static readonly Func<Player, float> GetBuildStamina =
        AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetBuildStamina"), null, true);
    static readonly Func<Player, ItemDrop.ItemData, float> GetPlaceDurability =
        AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, float>>(
            AccessTools.Method(typeof(Player), "GetPlaceDurability"), null, true);

    readonly List<LineRenderer> _rings = new List<LineRenderer>();
    readonly List<Vector3> _ringDrawnAt = new List<Vector3>();
    LineRenderer _outline;
    float _timer;

    internal static bool ModifierHeld()
    {
        // The None check comes first, so a disabled binding never reaches the key query.
        return ServerLimits.Allowed(Plugin.AreaToolsEnabled)
            && Plugin.AreaModifier.Value != KeyCode.None && BepInEx.UnityInput.Current.GetKey(Plugin.AreaModifier.Value);
    }

    void Awake()
    {
        _outline = SpawnView.CreateLine(transform, "AreaOutline", AreaColor, 0.06f);
        _outline.gameObject.SetActive(false);
    }

    void Update()
    {
        // Scroll is handled before Refresh, so a size step shows in the same frame's grid.
        HandleScroll();

        _timer -= Time.deltaTime;
        bool validate = _timer <= 0f;
        if (validate) _timer = ValidateInterval;

        Refresh(Player.m_localPlayer, validate);
        DrawPreview();
    }

    static void HandleScroll()
    {
        // The piece menu and text fields use the wheel themselves, so the resize gives way to
        // them.
        if (!ScrollCaptured() || Plugin.IsTyping() || Hud.IsPieceSelectionVisible()) return;
        if (Time.time < _scrollReadyAt) return;

        float scroll = ZInput.GetMouseScrollWheel();
        if (Mathf.Abs(scroll) < 0.001f) return;
        // The cooldown starts only on real movement, so a still wheel doesn't block the next
        // notch.
        _scrollReadyAt = Time.time + ScrollCooldown;

        StepSize(scroll > 0f ? 1 : -1);
    }

    internal static bool ScrollCaptured()
    {
        return Current != Kind.None && ModifierHeld();
    }

    void OnDisable()
    {
        // Clearing the cells before the last draw hides every ring and the outline, since the
        // preview is active only with more than one cell.
        Current = Kind.None;
        Cells.Clear();
        DrawPreview();
    }

    // --- Detection ---

    static Kind KindOf(Player player, out Piece piece, out GameObject ghost)
    {
        piece = null;
        ghost = player != null && player.InPlaceMode() ? PlacementGhost.Invoke(player) : null;
        if (!ServerLimits.Allowed(Plugin.AreaToolsEnabled) || ghost == null || !ghost.activeInHierarchy) return Kind.None;

        piece = player.GetSelectedPiece();
        if (piece == null) return Kind.None;

        if (piece.GetComponent<Plant>() != null)
            return Compat.AreaPlantingDisabledBy == null ? Kind.Plant : Kind.None;

        if (piece.GetComponent<TerrainOp>() != null && ServerLimits.Allowed(Plugin.AreaTerrain) && Compat.AreaTerrainDisabledBy == null)
            return Kind.Terrain;

        return Kind.None;
    }

    // --- Grid ---

    static void Refresh(Player player, bool validate)
    {
        int previous = Cells.Count;
        Cells.Clear();
        // The validity list is only rebuilt on a validate tick or after an empty grid; between
        // ticks the cached results are reused by index, so cell order must stay the same from
        // frame to frame.
        if (validate || previous == 0) CellOk.Clear(); // an empty list lets the next valid cell append
        Valid = 0;

        Piece piece;
        GameObject ghost;
        Current = KindOf(player, out piece, out ghost);
        if (Current == Kind.None) return;

        int[,] shapes = Current == Kind.Plant ? PlantShapes : TerrainShapes;
        // The saved step is clamped here and not overwritten, so a server limit that is later
        // raised brings back the player's chosen size.
        int maxSide = Current == Kind.Plant ? ServerLimits.Max(Plugin.MaxPlantGrid) : ServerLimits.Max(Plugin.MaxHoeSize);
        int shape = Mathf.Clamp(Current == Kind.Plant ? _plantShape : _terrainShape, 0, MaxShape(shapes, maxSide));
        while (shape > 0 && !Fits(shapes, shape, maxSide)) shape--;
        Columns = shapes[shape, 0];
        Rows = shapes[shape, 1];

        Vector3 origin = ghost.transform.position;

        // Pieces that spin at random, and a single hoe line, follow the camera snapped to
        // 45 degrees; everything else takes the ghost's own yaw.
        if (Current == Kind.Plant)
        {
            Plant prefab = ghost.GetComponent<Plant>();
            _growRadius = prefab.m_growRadius;
            // With grow radius 0.5 the spacing is 1.05, so neighbouring plants stay just outside
            // each other's grow radius.
            _spacing = prefab.m_growRadius * 2f + 0.05f; // just clear of adjacent grow radii
            _gridRotation = piece.m_randomInitBuildRotation ? StableViewYaw() : Quaternion.Euler(0f, ghost.transform.eulerAngles.y, 0f);
        }
        else
        {
            _tileRadius = CoverRadius(piece.GetComponent<TerrainOp>().m_settings);
            _spacing = _tileRadius * TileSpacing;
            // A 1 × n hoe line follows the camera so it runs where the player looks instead of
            // turning with the ghost.
            _gridRotation = Columns == 1 && Rows > 1 ? StableViewYaw() : Quaternion.Euler(0f, ghost.transform.eulerAngles.y, 0f);
        }

        bool goesFlat = Current == Kind.Terrain && piece.GetComponent<TerrainOp>().m_settings.m_level;
        _raiseGrid = Current == Kind.Terrain && piece.GetComponent<TerrainOp>().m_settings.m_raise;
        for (int row = 0; row < Rows; row++)
        {
            for (int col = 0; col < Columns; col++)
            {
                // Integer division puts the centre at (n-1)/2. For 5 columns the offsets are
                // -2..2; for 4 they are -1..2, so even grids lean one step toward positive.
                Vector3 local = new Vector3(
                    (col - (Columns - 1) / 2) * _spacing, 0f,
                    (row - (Rows - 1) / 2) * _spacing);
                // Only the cell at local zero is the ghost's own spot; every shape in the tables
                // has one because the offset formula always yields zero for some index.
                if (local == Vector3.zero) _centerIndex = Cells.Count;

                Vector3 pos = origin + _gridRotation * local;
                // Levelling tiles keep the origin height, so the whole grid flattens to one level
                // instead of following the slope.
                if (!goesFlat && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float groundHeight))
                    pos.y = groundHeight;
                else if (goesFlat)
                    pos.y = origin.y; // one level across, at the origin's height

                int index = Cells.Count;
                Cells.Add(pos);

                // The base tile has already passed the player's available checks, so it counts without rerunning them.
                if (index >= CellOk.Count) CellOk.Add(local == Vector3.zero || CellAllowed(Current, ghost, pos));
                if (CellOk[index]) Valid++;
            }
        }
    }

    // Circle that must cover one tile's work, so adjacent ones leave none behind.
    static float CoverRadius(TerrainOp.Settings s)
    {
        // The order matters: a raise piece that also levels is measured by its raise radius, which
        // is the circle it actually changes.
        if (s.m_raise) return s.m_raiseRadius;
        if (s.m_level) return s.m_levelRadius;
        if (s.m_paintCleared) return s.m_paintRadius;
        if (s.m_smooth) return s.m_smoothRadius;
        return s.GetRadius();
    }

    static bool CellAllowed(Kind kind, GameObject ghost, Vector3 p)
    {
        if (Location.IsInsideNoBuildLocation(p) || !PrivateArea.CheckAccess(p, 0f, false, false)) return false;
        // Terrain only needs the no-build and ward checks; plants must also find the ground able
        // to grow them.
        return kind == Kind.Plant ? PlantPreview.WhyWontGrow(ghost.GetComponent<Plant>(), p) == null : true;
    }

    // Camera yaw snapped to 45 degrees, held until the view turns more than 35 degrees away from it.
    static Quaternion StableViewYaw()
    {
        float view = GameCamera.instance != null ? GameCamera.instance.transform.eulerAngles.y : 0f;
        // The 35-degree band is less than half of 45, so small mouse movements near a boundary
        // don't flip the grid back and forth.
        if (float.IsNaN(_stableYaw) || Mathf.Abs(Mathf.DeltaAngle(view, _stableYaw)) > 35f)
            _stableYaw = Mathf.Round(view / 45f) * 45f;
        return Quaternion.Euler(0f, _stableYaw, 0f);
    }

    // --- Rendering ---

    void DrawPreview()
    {
        // A single-cell grid draws nothing extra, since the ghost already shows that spot.
        bool active = Current != Kind.None && Cells.Count > 1;
        int wanted = active && Current == Kind.Plant ? Cells.Count : 0;
        while (_rings.Count < wanted)
        {
            _rings.Add(SpawnView.CreateLine(transform, "AreaCell", GoodColor, 0.04f));
            // Positive infinity makes the first distance test fail on purpose, so a new ring is
            // always drawn once.
            _ringDrawnAt.Add(Vector3.positiveInfinity);
        }

        // Rings beyond the current grid, and the centre's own, stay hidden.
        for (int i = 0; i < _rings.Count; i++)
        {
            LineRenderer lr = _rings[i];
            bool show = i < wanted && i != _centerIndex;
            if (lr.gameObject.activeSelf != show) lr.gameObject.SetActive(show);
            if (!show)
            {
                _ringDrawnAt[i] = Vector3.positiveInfinity;
                continue;
            }

            lr.startColor = lr.endColor = CellOk[i] ? GoodColor : BadColor;
            // A ring is redrawn only after its cell moves by more than 1 cm (squared distance
            // 0.0001), which saves rebuilding 20 points each frame.
            if ((Cells[i] - _ringDrawnAt[i]).sqrMagnitude >= 0.0001f)
            {
                DrawFlatRing(lr, Cells[i], _growRadius);
                _ringDrawnAt[i] = Cells[i];
            }
        }

        // Only the terrain grid gets an outline.
        bool showOutline = active && Current == Kind.Terrain;
        if (_outline.gameObject.activeSelf != showOutline) _outline.gameObject.SetActive(showOutline);
        if (showOutline)
            DrawSquare(_outline, AreaCenter(),
                (Columns - 1) * 0.5f * _spacing + _tileRadius, (Rows - 1) * 0.5f * _spacing + _tileRadius, _gridRotation);
    }

    static Vector3 AreaCenter()
    {
        Vector3 sum = Vector3.zero;
        foreach (Vector3 cell in Cells) sum += cell;
        Vector3 center = sum / Cells.Count;
        // The average sets x and z, but the height is taken from the centre cell so the outline
        // isn't lifted or sunk by sloped corners.
        center.y = Cells[_centerIndex].y;
        return center;
    }

    // Square path on the ground so the whole area reads as one unit; each of the 12
    // points per side re-samples the ground so the line follows the slope.
    static void DrawSquare(LineRenderer lr, Vector3 center, float halfX, float halfZ, Quaternion rotation)
    {
        const int SegmentsPerSide = 12;
        lr.positionCount = 4 * SegmentsPerSide;
        Vector3[] corners = { new Vector3(-halfX, 0f, -halfZ), new Vector3(-halfX, 0f, halfZ),
            new Vector3(halfX, 0f, halfZ), new Vector3(halfX, 0f, -halfZ) };
        for (int side = 0; side < 4; side++)
            for (int s = 0; s < SegmentsPerSide; s++)
            {
                Vector3 flat = Vector3.Lerp(corners[side], corners[(side + 1) % 4], s / (float)SegmentsPerSide);
                Vector3 pos = center + rotation * flat;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground)) pos.y = ground;
                // Lifting the line 0.3 keeps it from sinking into ground between the sample
                // points.
                pos.y += 0.3f;
                lr.SetPosition(side * SegmentsPerSide + s, pos);
            }
    }

    static void DrawFlatRing(LineRenderer lr, Vector3 center, float radius)
    {
        const int segments = 20;
        lr.positionCount = segments;
        for (int i = 0; i < segments; i++)
        {
            float a = i * Mathf.PI * 2f / segments;
            // Rings stay flat at the centre's height plus 0.08, unlike the outline, since a grow
            // radius is small.
            lr.SetPosition(i, new Vector3(center.x + Mathf.Cos(a) * radius, center.y + 0.08f, center.z + Mathf.Sin(a) * radius));
        }
    }

    internal static void StepSize(int direction)
    {
        if (Current == Kind.Plant)
            _plantShape = Step(PlantShapes, _plantShape, direction, ServerLimits.Max(Plugin.MaxPlantGrid));
        else if (Current == Kind.Terrain)
            _terrainShape = Step(TerrainShapes, _terrainShape, direction, ServerLimits.Max(Plugin.MaxHoeSize));
    }

    // One step up or down, passing over shapes with a side over maxSide.
    static int Step(int[,] shapes, int shape, int direction, int maxSide)
    {
        int max = MaxShape(shapes, maxSide);
        shape = Mathf.Clamp(shape + direction, 0, max);
        while (shape > 0 && shape < max && !Fits(shapes, shape, maxSide)) shape += direction;
        return shape;
    }

    static bool Fits(int[,] shapes, int i, int maxSide) => shapes[i, 0] <= maxSide && shapes[i, 1] <= maxSide;

    // Index of the largest shape that fits a side no bigger than maxSide; zero when none
    // fit, which leaves a single blueprint in play.
    static int MaxShape(int[,] shapes, int maxSide)
    {
        int max = 0;
        for (int i = 0; i < shapes.GetLength(0); i++)
            if (shapes[i, 0] <= maxSide && shapes[i, 1] <= maxSide) max = i;
        return max;
    }

    // --- Piece selection rows, right into the vanilla panel ---

    internal static void AddRows(InfoLines lines)
    {
        // Cells.Count greater than one also means the grid was built this frame, so Columns and
        // Rows are current.
        if (Current == Kind.None || Cells.Count <= 1) return;

        string shape = Columns == 1 ? string.Format("Row of {0}", Rows) : string.Format("{0} × {1}", Columns, Rows);

        if (Current == Kind.Plant)
            lines.Add(null, "Area", string.Format("{0}, {1} of {2} can grow", shape, Valid, Cells.Count),
                "one seed and stamina each", Valid == Cells.Count ? Tone.Good : Tone.Warn);
        else
            lines.Add(null, "Area", string.Format("{0}, {1} tiles", shape, Cells.Count),
                _raiseGrid ? "raised, then levelled flat: two hoe uses per tile" : "stamina and durability per tile",
                Valid == Cells.Count ? Tone.Normal : Tone.Warn);
    }

    internal static void AddHint(InfoLines lines)
    {
        if (Current != Kind.None && lines.HintKeys.Count == 0 && Plugin.AreaModifier.Value != KeyCode.None)
            lines.Hint(Ui.KeyName(Plugin.AreaModifier.Value) + " + Scroll", "Area size");
    }

    // --- Placement ---

    // Remembered at placement and placed on the next placement update, each cell
    // checked against what remains after the ones before it.
    static Piece _pending;
    static Quaternion _pendingRotation;
    static Vector3 _pendingCenter;
    static bool _raiseGrid;
    static readonly List<Vector3> PendingCells = new List<Vector3>(25);

    internal static void OnPlaced(Player player, Piece piece)
    {
        // Clearing the pending piece first means a placement that doesn't grow into an area can't
        // set off an older queue.
        _pending = null;
        // The grid is rebuilt with a full check at click time so the queued cells match what the
        // player saw.
        Refresh(player, true);
        if (Current == Kind.None || Cells.Count <= 1) return;

        PendingCells.Clear();
        Vector3 center = Cells[_centerIndex];
        for (int i = 0; i < Cells.Count; i++)
            if (Cells[i] != center) PendingCells.Add(Cells[i]);
        // Nearest first, so running out of materials, stamina or durability drops the outer cells.
        PendingCells.Sort((a, b) => (a - center).sqrMagnitude.CompareTo((b - center).sqrMagnitude));

        _pending = piece;
        _pendingCenter = center;
        // The ghost's rotation is read now; at the next update it may already have turned.
        _pendingRotation = PlacementGhost.Invoke(player).transform.rotation;
    }

    internal static void PlacePending(Player player)
    {
        Piece piece = _pending;
        // Cleared before anything else, so the queue runs once even if a placement below fails.
        _pending = null;
        if (piece == null) return;

        GameObject ghost = PlacementGhost.Invoke(player);
        ItemDrop.ItemData tool = StaminaPatches.RightItem.Invoke(player);
        PieceTable table = BuildPieces.Invoke(player);
        // Only plants and terrain pieces are ever queued, so anything without a Plant component is
        // handled as terrain.
        Kind kind = piece.GetComponent<Plant>() != null ? Kind.Plant : Kind.Terrain;
        int placed = 0;
        string stop = null;

        foreach (Vector3 cell in PendingCells)
        {
            // Every cell is checked again, since earlier pieces in this loop, or the wait for the
            // update, can change what is allowed.
            if (ghost == null || !CellAllowed(kind, ghost, cell)) continue;
            // Plants get a fresh random yaw each, much like a normal single seed placement would.
            Quaternion rotation = kind == Kind.Plant ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : _pendingRotation;
            stop = PlaceOne(player, piece, cell, rotation, tool, table);
            if (stop != null) break;
            placed++;
        }

        // A raised grid is levelled afterwards to the centre's raised height.
        TerrainOp op = piece.GetComponent<TerrainOp>();
        // Levelling is skipped if the raise stopped early, so a short grid isn't flattened around
        // a gap.
        Piece level = op != null && op.m_settings.m_raise && stop == null ? LevelPiece(table) : null;
        if (level != null)
        {
            // The target height is the centre's ground height plus the raise amount, where the
            // centre tile ends up after its own raise.
            float height = _pendingCenter.y + op.m_settings.m_raiseDelta;
            // The centre goes first: it was raised by the normal placement and must be levelled
            // along with the rest.
            List<Vector3> flatten = new List<Vector3>(PendingCells.Count + 1) { _pendingCenter };
            flatten.AddRange(PendingCells);
            foreach (Vector3 cell in flatten)
            {
                if (!CellAllowed(Kind.Terrain, ghost, cell)) continue;
                stop = PlaceOne(player, level, new Vector3(cell.x, height, cell.z), _pendingRotation, tool, table);
                if (stop != null) break;
            }
        }

        if (stop != null)
            Plugin.Tell("Area", string.Format("placed {0} of {1}, {2}", placed + 1, PendingCells.Count + 1, stop), Tone.Warn, false);
    }

    // Places one piece with the same costs as a normal placement; returns why it stopped, or null.
    static string PlaceOne(Player player, Piece piece, Vector3 pos, Quaternion rotation, ItemDrop.ItemData tool, PieceTable table)
    {
        bool free = player.PlacementCostDisabled;
        // Requirements are checked before the stamina and durability checks, so a shortage costs
        // nothing.
        if (!free && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return "out of materials";

        float stamina = GetBuildStamina.Invoke(player);
        if (player.GetStamina() < stamina) return "out of stamina";

        if (tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f) return "tool broken";

        player.PlacePiece(piece, pos, rotation, false, false);
        // The same materials are free when the world holds the piece's free-build key, even if
        // placement costs are on.
        if (!free && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            player.ConsumeResources(piece.m_resources, 0, -1, 1);
        player.UseStamina(stamina);

        if (table != null && table.m_skill != Skills.SkillType.None)
        {
            // Any remove debt is paid off before build skill is gained, so placing and removing
            // again earns no skill.
            if (BuildRemoveDebt.Invoke(player) > 0) BuildRemoveDebt.Invoke(player) -= 1;
            else player.RaiseSkill(table.m_skill, 1f);
        }

        if (tool != null && tool.m_shared.m_useDurability)
            tool.m_durability -= GetPlaceDurability.Invoke(player, tool) * Game.m_durabilityRate;
        return null;
    }

    static Piece LevelPiece(PieceTable table)
    {
        if (table == null) return null;
        foreach (GameObject prefab in table.m_pieces)
        {
            TerrainOp op = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
            // Only a level tool that doesn't also raise qualifies, or the levelling pass would
            // raise each tile again.
            if (op != null && op.m_settings.m_level && !op.m_settings.m_raise) return prefab.GetComponent<Piece>();
        }
        return null;
    }
}
[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class AreaToolsPlacementPatch
{
    static void Prefix(Player __instance, out int __state)
    {
        // The rotation is saved before the game handles the wheel, so it can be put back while the
        // wheel resizes the area.
        __state = BuildHelpers.PlaceRotation.Invoke(__instance);
    }

    static void Postfix(Player __instance, int __state)
    {
        if (__instance != Player.m_localPlayer) return;
        if (AreaTools.ScrollCaptured()) BuildHelpers.PlaceRotation.Invoke(__instance) = __state;
        // Queued cells are placed here, after the game's own placement update has run for the
        // frame.
        AreaTools.PlacePending(__instance);
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class AreaToolsZoomPatch
{
    static readonly AccessTools.FieldRef<GameCamera, float> Distance =
        AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

    static void Prefix(GameCamera __instance, out float __state)
    {
        __state = Distance.Invoke(__instance);
    }

    static void Postfix(GameCamera __instance, float __state)
    {
        // The zoom is put back so resizing with the wheel doesn't also move the camera.
        if (AreaTools.ScrollCaptured()) Distance.Invoke(__instance) = __state;
    }
}

// Holding the modifier with an area tool out doesn't crouch the player.
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class AreaToolsCrouchPatch
{
    static void Prefix(Player __instance, ref bool crouch)
    {
        if (crouch && __instance == Player.m_localPlayer && AreaTools.Current != AreaTools.Kind.None && AreaTools.ModifierHeld()) crouch = false;
    }
}

[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class AreaToolsClickPatch
{
    static void Postfix(Player __instance, Piece piece, bool __result)
    {
        if (__result && __instance == Player.m_localPlayer) AreaTools.OnPlaced(__instance, piece);
    }
}
