/*
 * Draws a spawn-safety overlay around the local player. A ground-hugging mesh grid has its cells
 * coloured by SpawnRules.Classify. Line rings mark base-piece areas, the piece being placed,
 * nests, creature spawners and an active raid, and an IMGUI legend summarises them all. Update
 * drives everything on timers: a coroutine rebuilds the grid and spreads the work over frames,
 * cell colours are repainted every 0.1 s so the placement preview follows the ghost, and markers
 * refresh every 1.5 s. UpdateColors and RefreshRaid publish counters that BuildLegend reads during
 * OnGUI's layout pass. Every overlay object except the ghost ring hangs under one root that is
 * toggled with the view mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorseSense
{
    internal class SpawnView : MonoBehaviour
    {
        private const float GroundOffset = .15f;                // metres above the ground, avoids z-fighting
        /// <summary>
        /// Seconds between periodic grid rebuilds; Update also starts one early once the player is
        /// more than two cells from the last grid centre.
        /// </summary>
        private const float GridRefreshInterval = 2f;
        /// <summary>
        /// Seconds between refreshes of the base outlines, the nest and spawner markers, and the
        /// raid ring.
        /// </summary>
        private const float MarkerRefreshInterval = 1.5f;

        private static readonly Color BaseRingColor = Ui.Alpha(Ui.GoodColor, .85f);
        private static readonly Color NestTriggerColor = Ui.Alpha(Ui.WarnColor, .8f);
        private static readonly Color NestSpawnColor = Ui.Alpha(Ui.BadColor, .9f);
        private static readonly Color SpawnerActiveColor = Ui.Alpha(Ui.BadColor, .8f);
        private static readonly Color SpawnerBlockedColor = Ui.Alpha(Ui.GoodColor, .8f);

        /// <summary>
        /// Reflective accessor for Player's private placement ghost field; UpdateGhost reads it
        /// only while the player is in place mode.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");


        private static Material _material;              // shared by every overlay renderer

        private GameObject _viewRoot;
        private Mesh _mesh;                             // the grid, one quad per cell
        /// <summary>
        /// _verts and _colors hold four entries per cell in quad order; they are reallocated only
        /// when the grid dimension changes.
        /// </summary>
        private Vector3[] _verts;
        private Color[] _colors;
        private SpawnCell[] _cells;                     // last computed row-major
        /// <summary>
        /// Per-cell point as returned through Classify's ref argument, parallel to _cells;
        /// UpdateColors tests it against the ghost sphere.
        /// </summary>
        private Vector3[] _cellPoints;
        private float[] _heights;                       // (n+1)^2 grid point heights
        private int _n;                                 // grid dimension in cells
        private float _gridTimer;
        private float _colorTimer;
        private float _markerTimer;
        /// <summary>
        /// Player position when the last rebuild started; the distance trigger in Update measures
        /// from here.
        /// </summary>
        private Vector3 _gridCenter;
        /// <summary>
        /// Counters filled by UpdateColors for the legend; a RaidOnly cell counts both as exposed
        /// and raid-only, and _exposedLeft excludes cells repainted as ghost preview.
        /// </summary>
        private int _protected, _exposed, _steep, _preview, _exposedLeft, _water, _raidOnly;
        /// <summary>
        /// True when no ghost is active and no cell is Protected; then the whole grid is drawn
        /// clear and the legend shows the no-base hint.
        /// </summary>
        private bool _noBase;

        // line renderers
        private LineRenderer _ghostRing;                // the piece being placed
        private LineRenderer _raidRing;                 // active raid zone

        // base piece spheres: one continuous outline per cluster
        private readonly List<LineRenderer> _outline = new List<LineRenderer>();
        private readonly List<Vector3> _sphereCenters = new List<Vector3>();
        private readonly List<float> _sphereRadii = new List<float>();
        private readonly List<Vector3> _arc = new List<Vector3>();
        private RandomEvent _raidRingEvent;             // identity only, fields mutate during the event
        /// <summary>
        /// Hash of the current sphere set; outlines are rebuilt only when it changes, and
        /// ClearMarkers resets it to 0 so a non-empty set is redrawn.
        /// </summary>
        private int _outlineKey;
        private GameObject _ghost;                      // building ghost
        private EffectArea _ghostArea;                  // its player base area
        /// <summary>
        /// Set each frame by UpdateGhost; _ghostCenter and _ghostRadius are only meaningful while
        /// this is true, since they are not updated when the ghost has no base area.
        /// </summary>
        private bool _ghostActive;
        private Vector3 _ghostCenter;
        private float _ghostRadius;
        /// <summary>
        /// Ghost centre at the last ring draw; set to infinity when the ghost changes so the next
        /// frame always redraws.
        /// </summary>
        private Vector3 _ghostRingDrawnAt;

        // overlay legend
        private int _baseValue;
        private int _unlockedRaids;
        private readonly BaseView.Legend _legend = new BaseView.Legend();

        /// <summary>
        /// Markers keyed by the scene component; a destroyed Unity key compares equal to null,
        /// which RefreshSpawners uses to purge entries.
        /// </summary>
        private readonly Dictionary<SpawnArea, GameObject> _nestMarkers = new Dictionary<SpawnArea, GameObject>();
        private readonly Dictionary<CreatureSpawner, LineRenderer> _spawnerMarkers = new Dictionary<CreatureSpawner, LineRenderer>();
        /// <summary>
        /// Scratch list of keys to remove, because a dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        private readonly List<UnityEngine.Object> _toRemove = new List<UnityEngine.Object>();


        // cells classified per frame while rebuilding the grid
        private const int CellsPerFrame = 1500;

        /// <summary>
        /// Keeps Update from starting a second RebuildGrid coroutine while one is still running.
        /// </summary>
        private bool _rebuilding;

        // --- init ---

        private void Awake()
        {
            // The root starts inactive and Update turns it on only in spawn view; everything under
            // it hides together.
            _viewRoot = new GameObject("View");
            _viewRoot.transform.SetParent(transform, false);
            _viewRoot.SetActive(false);

            var gridObj = new GameObject("Grid");
            gridObj.transform.SetParent(_viewRoot.transform, false);
            // 32-bit indices are needed because at the 128-cell cap the grid has 128×128×4 =
            // 65,536 vertices, one past the 16-bit index range.
            _mesh = new Mesh { name = "NorseSense_SpawnGrid", indexFormat = IndexFormat.UInt32 };
            // Vertices and colours are rewritten on every rebuild and every colour pass.
            _mesh.MarkDynamic();
            gridObj.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = gridObj.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            _raidRing = CreateLine(_viewRoot.transform, "RaidRing", SpawnRules.RaidColor, .4f);
            _raidRing.gameObject.SetActive(false);

            // Parented to this object rather than the view root, so the ring can show while
            // building even when the spawn view is off.
            _ghostRing = CreateLine(transform, "GhostRing", SpawnRules.PreviewColor, .25f);
            _ghostRing.gameObject.SetActive(false);
        }

        // coroutines stop with the component, so a rebuild in flight never finishes
        private void OnDisable()
        {
            // Cleared here so Update can start a fresh rebuild after the component is enabled
            // again.
            _rebuilding = false;
        }

        private void OnDestroy()
        {
            // The mesh was created in code, so it is destroyed explicitly with the component.
            if (_mesh != null) Destroy(_mesh);
        }

        // --- every frame ---

        private void Update()
        {
            // Without a local player or zone system everything is hidden and all markers are
            // destroyed.
            var player = Player.m_localPlayer;
            var zs = ZoneSystem.instance;
            if (player == null || zs == null)
            {
                _viewRoot.SetActive(false);
                _ghostRing.gameObject.SetActive(false);
                ClearMarkers();
                return;
            }

            UpdateGhost(player);
            bool spawnView = BaseView.Mode == ViewMode.Spawns;
            // Outside spawn view the ghost ring still shows when PreviewWhileBuilding is on.
            bool showGhostRing = _ghostActive && (spawnView || Plugin.PreviewWhileBuilding.Value);
            _ghostRing.gameObject.SetActive(showGhostRing);
            // 0.0025 is 0.05 m squared, so the ring is redrawn only after the ghost moves more
            // than 5 cm.
            if (showGhostRing && (_ghostCenter - _ghostRingDrawnAt).sqrMagnitude > .0025f)
            {
                DrawRing(_ghostRing, _ghostCenter, _ghostRadius);
                _ghostRingDrawnAt = _ghostCenter;
            }

            if (!spawnView)
            {
                // Leaving spawn view destroys the markers, so they are created fresh on return.
                if (_viewRoot.activeSelf) { _viewRoot.SetActive(false); ClearMarkers(); }
                return;
            }

            if (!_viewRoot.activeSelf)
            {
                _viewRoot.SetActive(true);
                // Zeroing the timers makes the first active frame rebuild the grid, repaint
                // colours and refresh markers at once.
                _gridTimer = _markerTimer = _colorTimer = 0f;
            }

            var playerPos = player.transform.position;
            float dt = Time.deltaTime;
            _gridTimer -= dt;
            // Rebuild when the interval expires or the player drifts more than two cells (4 m with
            // 2 m cells), but never while a rebuild is in flight.
            if (!_rebuilding && (_gridTimer <= 0f ||
                Utils.DistanceXZ(playerPos, _gridCenter) > Plugin.OverlayCellSize.Value * 2f))
            {
                _gridTimer = GridRefreshInterval;
                StartCoroutine(RebuildGrid(playerPos));
            }

            _colorTimer -= dt;
            if (_colorTimer <= 0f)
            {
                // A 0.1 s cadence keeps the pulsing preview and the ghost position current between
                // rebuilds.
                _colorTimer = .10f;
                UpdateColors();
            }

            _markerTimer -= dt;
            if (_markerTimer <= 0f)
            {
                _markerTimer = MarkerRefreshInterval;
                RefreshBaseRings(playerPos);
                RefreshSpawners(playerPos);
                RefreshRaid(player);
            }
        }

        // the ghost is a fresh object after each piece placement
        private void UpdateGhost(Player player)
        {
            // A new ghost object, compared by reference, resets the cached area and ring position,
            // then takes the first child EffectArea flagged PlayerBase, inactive children
            // included.
            var ghost = player.InPlaceMode() ? PlacementGhost(player) : null;
            if (ghost != _ghost)
            {
                _ghost = ghost;
                _ghostArea = null;
                _ghostRingDrawnAt = new Vector3(float.PositiveInfinity, 0, 0);
                if (ghost != null)
                    foreach (var area in ghost.GetComponentsInChildren<EffectArea>(true))
                        if ((area.m_type & EffectArea.Type.PlayerBase) != 0) { _ghostArea = area; break; }
            }
            // Re-evaluated every frame because the ghost can be hidden or moved without being
            // replaced.
            _ghostActive = _ghostArea != null && _ghost.activeInHierarchy &&
                           TryGetSphere(_ghostArea, out _ghostCenter, out _ghostRadius);
        }

        /// <summary>
        /// For a sphere collider the radius is scaled by the largest absolute lossy-scale axis, so
        /// radius 10 with scale (1,2,1) gives 20. Any other enabled collider falls back to its
        /// bounds centre and X half-extent. Otherwise it returns false with zeros.
        /// </summary>
        private static bool TryGetSphere(EffectArea area, out Vector3 center, out float radius)
        {
            var col = area.GetComponent<Collider>();
            if (col is SphereCollider sphere)
            {
                var s = sphere.transform.lossyScale;
                radius = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                center = sphere.transform.TransformPoint(sphere.center);
                return true;
            }
            if (col != null && col.enabled)
            {
                center = col.bounds.center;
                radius = col.bounds.extents.x;
                return true;
            }
            center = Vector3.zero;
            radius = 0f;
            return false;
        }


        // --- the grid ---

        // coroutine so heights and classification spread over frames
        private IEnumerator RebuildGrid(Vector3 playerPos)
        {
            // Set inside the coroutine and cleared in finally, so the yield break below also
            // releases the guard.
            _rebuilding = true;
            try
            {
            var raids = SpawnRules.UnlockedRaids(Player.m_localPlayer);
            var zs = ZoneSystem.instance;
            float cell = Plugin.OverlayCellSize.Value;
            float radius = Plugin.OverlayRadius.Value;
            // Cells per side: radius 40 and cell 2 give ceil(80/2) = 40. The clamp to 4..128 means
            // very small cells cover less than the radius.
            int n = Mathf.Clamp(Mathf.CeilToInt(radius * 2f / cell), 4, 128);
            _gridCenter = playerPos;
            // Snaps to the cell lattice, then steps back n/2 cells with integer division, so the
            // grid stays world-aligned as the player moves: x = 101, cell 2, n = 40 gives 100 − 40
            // = 60.
            float originX = Mathf.Floor(playerPos.x / cell) * cell - n / 2 * cell;
            float originZ = Mathf.Floor(playerPos.z / cell) * cell - n / 2 * cell;
            float water = zs.m_waterLevel;

            // heights first; the new arrays stay local till complete
            var heights = new float[(n + 1) * (n + 1)];
            var cells = new SpawnCell[n * n];
            var points = new Vector3[n * n];
            // One counter spans both passes: heights yield every 3×CellsPerFrame samples,
            // classification every CellsPerFrame cells.
            int work = 0;
            for (int z = 0; z <= n; z++)
                for (int x = 0; x <= n; x++)
                {
                    var p = new Vector3(originX + x * cell, playerPos.y, originZ + z * cell);
                    // A failed ground lookup falls back to the player's height, and no height goes
                    // below the water level, so the grid lies on the surface over water.
                    heights[z * (n + 1) + x] =
                        Mathf.Max(zs.GetGroundHeight(p, out float h) ? h : playerPos.y, water) +
                        GroundOffset;
                    if (++work % (CellsPerFrame * 3) == 0) yield return null;
                }
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // the zone system can vanish mid-rebuild (map teardown): finish cleanly, restart on next refresh
                    if (ZoneSystem.instance == null) yield break;
                    // Row-major index, matching the quad order in the vertex arrays.
                    int c = z * n + x;
                    var p = new Vector3(originX + x * cell + cell * .5f, playerPos.y, originZ + z * cell + cell * .5f);
                    // Cells beyond the circular radius stay Unknown and are drawn clear; Classify
                    // may adjust p through ref, and that adjusted point is stored.
                    cells[c] = Utils.DistanceXZ(p, playerPos) > radius ? SpawnCell.Unknown : SpawnRules.Classify(ref p, raids);
                    points[c] = p;
                    if (++work % CellsPerFrame == 0) yield return null;
                }

            // The index buffer and array sizes depend only on n. Each cell is the two triangles
            // (v,v+1,v+2) and (v,v+2,v+3). Clear first so old triangles never index past the new
            // vertex array.
            if (n != _n)
            {
                _n = n;
                _verts = new Vector3[n * n * 4];
                _colors = new Color[n * n * 4];
                var indices = new int[n * n * 6];
                for (int i = 0; i < n * n; i++)
                {
                    int v = i * 4, t = i * 6;
                    indices[t] = v; indices[t + 1] = v + 1; indices[t + 2] = v + 2;
                    indices[t + 3] = v; indices[t + 4] = v + 2; indices[t + 5] = v + 3;
                }
                _mesh.Clear();
                _mesh.vertices = _verts;
                _mesh.colors = _colors;
                _mesh.triangles = indices;
            }
            // Published only after both passes finish, so UpdateColors never reads half-filled
            // arrays.
            _heights = heights;
            _cells = cells;
            _cellPoints = points;
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    int v = (z * n + x) * 4;
                    float wx = originX + x * cell, wz = originZ + z * cell;
                    // Corners go (x,z), (x,z+1), (x+1,z+1), (x+1,z), each taking its height from
                    // the shared (n+1)² lattice so neighbouring quads meet without gaps.
                    _verts[v] = new Vector3(wx, heights[z * (n + 1) + x], wz);
                    _verts[v + 1] = new Vector3(wx, heights[(z + 1) * (n + 1) + x], wz + cell);
                    _verts[v + 2] = new Vector3(wx + cell, heights[(z + 1) * (n + 1) + x + 1], wz + cell);
                    _verts[v + 3] = new Vector3(wx + cell, heights[z * (n + 1) + x + 1], wz);
                }
            _mesh.vertices = _verts;
            _mesh.RecalculateBounds();
            // Repainted at once so the new geometry never shows colours from the previous layout.
            UpdateColors();
            }
            finally { _rebuilding = false; }
        }

        // runs often (not only on rebuild) so the ghost preview tracks building placement
        private void UpdateColors()
        {
            // Nothing to paint until the first rebuild completes.
            if (_cells == null) return;
            float ghostR2 = _ghostRadius * _ghostRadius;
            var preview = SpawnRules.PreviewColor;
            // The factor runs between 0.2 and 1.0 of the base alpha at 6 rad/s.
            preview.a *= .6f + .4f * Mathf.Sin(Time.time * 6f);     // gentle pulse on the preview
            _protected = _exposed = _steep = _preview = _exposedLeft = _water = _raidOnly = 0;
            // _noBase can only start true when there is no ghost, and the scan stops at the first
            // Protected cell.
            _noBase = !_ghostActive;
            for (int i = 0; i < _cells.Length && _noBase; i++)
                if (_cells[i] == SpawnCell.Protected) _noBase = false;

            for (int i = 0; i < _cells.Length; i++)
            {
                Color c;
                switch (_cells[i])
                {
                    case SpawnCell.Protected: c = SpawnRules.ProtectedColor; _protected++; break;
                    case SpawnCell.Steep: c = SpawnRules.SteepColor; _steep++; break;
                    case SpawnCell.Exposed: c = SpawnRules.ExposedColor; _exposed++; break;
                    case SpawnCell.RaidOnly: c = SpawnRules.RaidOnlyColor; _exposed++; _raidOnly++; break;
                    case SpawnCell.Water: c = SpawnRules.WaterColor; _water++; break;
                    default: c = Color.clear; break;
                }
                // Steep cells also take the preview colour inside the ghost sphere, but are not
                // counted in _exposedLeft.
                bool monsterSpawnable = _cells[i] == SpawnCell.Exposed || _cells[i] == SpawnCell.RaidOnly;
                // The ghost test uses full 3D distance from the cell point to the sphere centre.
                if (_ghostActive && (monsterSpawnable || _cells[i] == SpawnCell.Steep) &&
                    (_cellPoints[i] - _ghostCenter).sqrMagnitude <= ghostR2)
                { c = preview; _preview++; }
                else if (monsterSpawnable) _exposedLeft++;
                // With no base in view and no ghost, every cell, preview included, is cleared.
                if (_noBase) c = Color.clear;
                int v = i * 4;
                _colors[v] = _colors[v + 1] = _colors[v + 2] = _colors[v + 3] = c;
            }
            _mesh.colors = _colors;
        }

        // --- markers ---

        // one continuous outline per cluster, skipping arcs covered by other pieces' spheres
        private void RefreshBaseRings(Vector3 playerPos)
        {
            // Collects spheres of active, enabled PlayerBase areas within MaxDisplayDistance; with
            // ShowBaseRings off the list stays empty and every outline is hidden below.
            _sphereCenters.Clear();
            _sphereRadii.Clear();
            if (Plugin.ShowBaseRings.Value)
            {
                float maxDist = Plugin.MaxDisplayDistance.Value;
                foreach (var area in EffectArea.GetAllAreas())
                {
                    if (area == null || (area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                    var col = area.GetComponent<Collider>();
                    if (col == null || !col.enabled || !area.gameObject.activeInHierarchy) continue;
                    if (Utils.DistanceXZ(area.transform.position, playerPos) > maxDist) continue;
                    if (!TryGetSphere(area, out var center, out float radius)) continue;
                    _sphereCenters.Add(center);
                    _sphereRadii.Add(radius);
                }
            }

            // Order-sensitive hash of centres and radii; int arithmetic wraps. A match with the
            // last value means the drawn outlines are still current.
            int signature = _sphereCenters.Count;
            for (int i = 0; i < _sphereCenters.Count; i++)
                signature = signature * 31 + _sphereCenters[i].GetHashCode() * 7 + _sphereRadii[i].GetHashCode();
            if (signature == _outlineKey) return;
            _outlineKey = signature;

            int used = 0;
            for (int p = 0; p < _sphereCenters.Count; p++)
            {
                var c = _sphereCenters[p];
                float r = _sphereRadii[p];
                // About one segment per half metre, clamped to 24..200: radius 10 gives 24 (20
                // raised to the minimum), radius 30 gives 60.
                int segments = Mathf.Clamp(Mathf.CeilToInt(r * 2f), 24, 200);
                // start on an uncovered point so no run wraps the loop seam
                int start = 0;
                // If every point is covered, start stays 0 and the loop below yields no arc.
                for (int s = 0; s < segments; s++)
                    if (!OnOutline(p, Point(c, r, s, segments))) { start = s; break; }
                _arc.Clear();
                // Runs to segments inclusive, so the start point is revisited and a fully
                // uncovered circle closes; each covered point ends the current run.
                for (int s = 0; s <= segments; s++)
                {
                    var pt = Point(c, r, (start + s) % segments, segments);
                    if (OnOutline(p, pt)) _arc.Add(Grounded(pt));
                    else used = FlushArc(used);
                }
                used = FlushArc(used);
            }
            // Renderers not used this pass are hidden and kept in the pool for reuse.
            for (int i = used; i < _outline.Count; i++)
                if (_outline[i].gameObject.activeSelf) _outline[i].gameObject.SetActive(false);
        }

        private static Vector3 Point(Vector3 c, float r, int s, int segments)
        {
            float a = s * Mathf.PI * 2f / segments;
            return new Vector3(c.x + Mathf.Cos(a) * r, c.y, c.z + Mathf.Sin(a) * r);
        }

        // a point is on the outline unless another piece's sphere covers it
        private bool OnOutline(int self, Vector3 p)
        {
            // Covered means more than 5 cm inside another sphere in XZ, so points near another
            // circle's edge still count as outline.
            for (int j = 0; j < _sphereCenters.Count; j++)
                if (j != self && Utils.DistanceXZ(p, _sphereCenters[j]) < _sphereRadii[j] - .05f)
                    return false;
            return true;
        }

        private static Vector3 Grounded(Vector3 p)
        {
            var zs = ZoneSystem.instance;
            // Sits on the ground, or the water surface if higher, then lifts 15 cm above the
            // grid's own offset.
            if (zs != null && zs.GetGroundHeight(p, out float h)) p.y = Mathf.Max(h, zs.m_waterLevel);
            p.y += GroundOffset + .15f;
            return p;
        }

        private int FlushArc(int used)
        {
            // Runs of fewer than two points are dropped, since a line needs two.
            if (_arc.Count < 2) { _arc.Clear(); return used; }
            // The pool grows on demand; index used is the next free renderer.
            if (used >= _outline.Count)
                _outline.Add(CreateLine(_viewRoot.transform, "BaseOutline", BaseRingColor, .12f));
            var lr = _outline[used];
            // Arcs are open; CreateLine's loop default would join the ends across a covered gap.
            lr.loop = false;
            lr.positionCount = _arc.Count;
            lr.SetPositions(_arc.ToArray());
            lr.gameObject.SetActive(true);
            _arc.Clear();
            return used + 1;
        }

        // nest trigger/spawn rings and creature spawner discs; spawners recolor when a base blocks them
        private void RefreshSpawners(Vector3 playerPos)
        {
            float maxDist = Plugin.MaxDisplayDistance.Value;
            bool show = Plugin.ShowSpawners.Value;
            if (show)
            {
                // Nest markers are created only for nearby nests and kept, hidden, when the player
                // moves away. The rings use trigger distance and spawn radius read at creation.
                foreach (var area in UnityEngine.Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
                {
                    bool near = Utils.DistanceXZ(area.transform.position, playerPos) <= maxDist;
                    // A stored marker whose object was destroyed counts as missing and is
                    // recreated.
                    if (!_nestMarkers.TryGetValue(area, out var parent) || parent == null)
                    {
                        if (!near) continue;
                        parent = new GameObject("Nest");
                        parent.transform.SetParent(_viewRoot.transform, false);
                        var pos = area.transform.position;
                        DrawRing(CreateLine(parent.transform, "Trigger", NestTriggerColor, .15f), pos, area.m_triggerDistance);
                        DrawRing(CreateLine(parent.transform, "Spawn", NestSpawnColor, .2f), pos, area.m_spawnRadius);
                        _nestMarkers[area] = parent;
                    }
                    parent.SetActive(near);
                }
                foreach (var sp in UnityEngine.Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
                {
                    var pos = sp.transform.position;
                    bool near = Utils.DistanceXZ(pos, playerPos) <= maxDist;
                    if (!_spawnerMarkers.TryGetValue(sp, out var lr) || lr == null)
                    {
                        if (!near) continue;
                        lr = CreateLine(_viewRoot.transform, "Spawner", SpawnerActiveColor, .2f);
                        // A fixed 1.5 m disc at the spawner's own height, without following the
                        // ground.
                        DrawRing(lr, pos, 1.5f, false);
                        _spawnerMarkers[sp] = lr;
                    }
                    lr.gameObject.SetActive(near);
                    if (near)
                    {
                        // Blocked when the spawner may not spawn inside a base and its position
                        // lies in a PlayerBase area.
                        bool blocked = !sp.m_spawnInPlayerBase &&
                                       EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, 0f) != null;
                        lr.startColor = lr.endColor = blocked ? SpawnerBlockedColor : SpawnerActiveColor;
                    }
                }
            }
            // Purges entries whose component was destroyed, or every entry when ShowSpawners is
            // off.
            _toRemove.Clear();
            foreach (var kv in _nestMarkers)
                if (kv.Key == null || !show) _toRemove.Add(kv.Key);
            foreach (SpawnArea area in _toRemove)
            {
                if (_nestMarkers[area] != null) Destroy(_nestMarkers[area]);
                _nestMarkers.Remove(area);
            }
            _toRemove.Clear();
            foreach (var kv in _spawnerMarkers)
                if (kv.Key == null || !show) _toRemove.Add(kv.Key);
            foreach (CreatureSpawner sp in _toRemove)
            {
                if (_spawnerMarkers[sp] != null) Destroy(_spawnerMarkers[sp].gameObject);
                _spawnerMarkers.Remove(sp);
            }
        }

        private void RefreshRaid(Player player)
        {
            // Cached for BuildLegend and refreshed on each marker interval.
            _baseValue = player.GetBaseValue();
            _unlockedRaids = SpawnRules.CountUnlockedRaids(player);
            var evt = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            _raidRing.gameObject.SetActive(evt != null);
            // Redrawn only when a different event object appears, using its position and range at
            // that moment.
            if (evt != null && evt != _raidRingEvent) DrawRing(_raidRing, evt.m_pos, evt.m_eventRange);
            _raidRingEvent = evt;
        }

        private void ClearMarkers()
        {
            // Destroys rather than hides; resetting _outlineKey and _raidRingEvent makes the next
            // refresh redraw.
            foreach (var lr in _outline)
                if (lr != null) Destroy(lr.gameObject);
            _outline.Clear();
            _outlineKey = 0;
            foreach (var kv in _nestMarkers)
                if (kv.Value != null) Destroy(kv.Value);
            foreach (var kv in _spawnerMarkers)
                if (kv.Value != null) Destroy(kv.Value.gameObject);
            _nestMarkers.Clear();
            _spawnerMarkers.Clear();
            _raidRingEvent = null;
        }

        // --- shared helpers ---

        internal static Material GetMaterial()
        {
            // Created once and shared. The first shader found in the list is used, and queue 3100
            // draws after Unity's default transparent queue of 3000.
            if (_material != null) return _material;
            Shader shader = null;
            foreach (var name in new[] { "Sprites/Default", "Hidden/Internal-Colored", "Unlit/Color" })
            {
                shader = Shader.Find(name);
                if (shader != null) break;
            }
            _material = new Material(shader) { renderQueue = 3100 };
            return _material;
        }

        /// <summary>
        /// Defaults to a closed world-space loop; callers set loop false for open arcs.
        /// </summary>
        internal static LineRenderer CreateLine(Transform parent, string name, Color color, float width)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            var lr = obj.AddComponent<LineRenderer>();
            lr.sharedMaterial = GetMaterial();
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.startWidth = lr.endWidth = width;
            lr.startColor = lr.endColor = color;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>
        /// Uses the same segment rule as the outlines. With followGround each point sits on ground
        /// or water, whichever is higher, otherwise at center.y.
        /// </summary>
        internal static void DrawRing(LineRenderer lr, Vector3 center, float radius, bool followGround = true)
        {
            var zs = ZoneSystem.instance;
            int segments = Mathf.Clamp(Mathf.CeilToInt(radius * 2f), 24, 200);
            lr.positionCount = segments;
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                var p = new Vector3(center.x + Mathf.Cos(a) * radius, center.y, center.z + Mathf.Sin(a) * radius);
                if (followGround && zs != null && zs.GetGroundHeight(p, out float h))
                    p.y = Mathf.Max(h, zs.m_waterLevel);
                p.y += GroundOffset + .15f;             // .15 above the ground tint
                lr.SetPosition(i, p);
            }
        }

        private void AddLegendRow(Color c, string text) => _legend.Add(c, text);

        // reads the cell counters and values published by UpdateColors and RefreshRaid
        private void BuildLegend()
        {
            _legend.Clear();
            if (_noBase)
            {
                _legend.BarFraction = -1f;
                _legend.Add("<color=#b9ad98>No base here. A workbench, fire or bed protects the ground around it.</color>");
            }
            else
            {
                if (_protected > 0) AddLegendRow(SpawnRules.ProtectedColor, "Safe: nothing spawns");
                if (_exposedLeft > 0) AddLegendRow(SpawnRules.ExposedColor, "Monsters can spawn");
                if (_raidOnly > 0) AddLegendRow(SpawnRules.RaidOnlyColor, "Only raids can spawn");
                if (_steep > 0) AddLegendRow(SpawnRules.SteepColor, "Too steep for most monsters");
                if (_water > 0) AddLegendRow(SpawnRules.WaterColor, "Water, only serpents");
                if (_ghostActive) AddLegendRow(SpawnRules.PreviewColor, "Safe once placed");
            }
            if (Plugin.ShowSpawners.Value && _nestMarkers.Count > 0)
                AddLegendRow(NestSpawnColor, "Nest: workbenches don't stop it");

            // The bar's denominator is non-water cells inside the radius: Protected, Exposed
            // (which includes RaidOnly) and Steep.
            int insideZone = _protected + _exposed + _steep;
            if (!_noBase)
            {
                if (insideZone == 0)
                {
                    _legend.BarFraction = 0f;
                    _legend.BarText = "<color=#b9ad98>No ground to protect in view</color>";
                    _legend.BarColor = new Color(.5f, .5f, .5f, .6f);
                }
                else
                {
                    // Preview cells count as safe: 30 protected plus 10 preview over 80 gives 50%.
                    int pct = Mathf.RoundToInt(100f * (_protected + _preview) / insideZone);
                    float f = pct / 100f;
                    _legend.BarFraction = f;
                    _legend.BarText = $"<b>{pct}%</b> safe" + (_preview > 0 ? " <size=12><color=#b9ad98>once placed</color></size>" : "");
                    // Blends from the exposed to the protected colour by the fraction, using the
                    // exact protected colour at 100%.
                    var c = f >= .999f ? SpawnRules.ProtectedColor
                        : Color.Lerp(SpawnRules.ExposedColor, SpawnRules.ProtectedColor, f);
                    c.a = .95f;
                    _legend.BarColor = c;
                }
            }

            if (_unlockedRaids > 0 && !_noBase)
                _legend.Add(_baseValue >= SpawnRules.RaidBaseValue
                    ? "<color=#f0b04a>Raids can come here</color>"
                    : $"Raids won't come here <color=#b9ad98>(needs {SpawnRules.RaidBaseValue}+ base pieces like fires and beds)</color>");

            if (Compat.SpawnRulesChangedBy != null)
                _legend.Add($"<color=#f0b04a>Spawn rules changed by {Compat.SpawnRulesChangedBy}: may be off</color>");
            if (Compat.RaidRulesChangedBy != null)
                _legend.Add($"<color=#f0b04a>Raid rules changed by {Compat.RaidRulesChangedBy}: may be off</color>");

            var evt = _raidRingEvent;
            if (evt != null)
            {
                // Remaining time rounded up and shown as m:ss, so 125 s becomes 2:05.
                int secs = Mathf.Max(0, Mathf.CeilToInt(evt.m_duration - evt.m_time));
                AddLegendRow(SpawnRules.RaidColor, $"Raid active: {evt.GetHudText()} ({secs / 60}:{secs % 60:00})");
            }
        }

        private void OnGUI()
        {
            if (BaseView.Mode != ViewMode.Spawns || !BaseView.LegendVisible) return;
            // Built only in the Layout pass so the following Repaint pass draws the same content.
            if (Event.current.type == EventType.Layout) BuildLegend();
            BaseView.DrawLegend(_legend);
        }
    }
}
