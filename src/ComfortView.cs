/*
 * Shades a floor grid around the local player by the comfort a bed would get in each cell, and
 * rings the best sheltered cell. Update shows the view only in comfort mode with a player and zone
 * system present, and starts a Scan coroutine on a timer or when the player moves; _scanning keeps
 * one scan running at a time. Scan raycasts each cell for floor and tests cover and comfort,
 * spreading the work over frames. It then rewrites the vertex positions and colours of a mesh
 * whose triangles Allocate builds once per grid size. The summary fields it leaves feed the legend
 * drawn in OnGUI.
 */
using System.Collections;
using UnityEngine;

namespace NorseSense
{
    // Grid of floor cells around the player, shaded by the comfort a bed would get there. Cells
    // without shelter stay clear, and the sheltered cell with the most comfort is ringed.
    internal class ComfortView : MonoBehaviour
    {
        /// <summary>
        /// Half-width of the scanned area in metres; with Cell at 1 the grid is 24 by 24 cells.
        /// </summary>
        private const float Radius = 12f;
        private const float Cell = 1f;
        /// <summary>
        /// Cover is sampled this far above each floor hit, not at the floor itself.
        /// </summary>
        private const float StandHeight = 1f;
        /// <summary>
        /// Minimum cover fraction for a cell to count as sheltered; the cover must also be sound.
        /// </summary>
        private const float NeedCover = 0.8f;
        /// <summary>
        /// Lifts quads just above the floor surface they were raycast onto.
        /// </summary>
        private const float FloorOffset = 0.06f;
        private const float RefreshInterval = 3f;
        /// <summary>
        /// With 576 cells, a full scan yields nine times and so spans ten frames.
        /// </summary>
        private const int CellsPerFrame = 60;

        internal static readonly Color NoShelterColor = Color.clear;
        internal static readonly Color LowColor = Ui.Alpha(Ui.WarnColor, 0.35f);
        internal static readonly Color HighColor = Ui.Alpha(Ui.GoodColor, 0.45f);

        private static int _floorMask;

        private GameObject _root;
        private Mesh _mesh;
        private LineRenderer _bestRing;
        private Vector3[] _verts;
        private Color[] _colors;
        /// <summary>
        /// Per cell: -1 when outside the radius or without floor, 0 when uncovered, otherwise the
        /// comfort level of a covered cell.
        /// </summary>
        private int[] _levels;
        /// <summary>
        /// Grid side the current buffers and triangles were built for; 0 makes the next scan call
        /// Allocate.
        /// </summary>
        private int _n;
        private bool _active;
        /// <summary>
        /// True while a Scan coroutine runs, so Update never starts a second one over the same
        /// buffers.
        /// </summary>
        private bool _scanning;
        private float _timer;
        private Vector3 _scanCenter;

        /// <summary>
        /// _here is refreshed every frame; _best and _sheltered change only when a scan finishes.
        /// </summary>
        private int _best;
        private int _here;
        private int _sheltered;
        private readonly BaseView.Legend _legend = new BaseView.Legend();

        private void Awake()
        {
            _root = new GameObject("ComfortView");
            _root.transform.SetParent(transform, false);
            _root.SetActive(false);

            var gridObj = new GameObject("Grid");
            gridObj.transform.SetParent(_root.transform, false);
            // Marked dynamic because each scan rewrites every vertex position and colour.
            _mesh = new Mesh { name = "NorseSense_ComfortGrid", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            _mesh.MarkDynamic();
            gridObj.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = gridObj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = SpawnView.GetMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            _bestRing = SpawnView.CreateLine(_root.transform, "Best", HighColor, 0.08f);
            _bestRing.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
        }

        private void OnDisable()
        {
            // Stops any running scan so it cannot write into the mesh while disabled; clearing
            // _active makes the next Update re-enter the mode and rescan.
            StopAllCoroutines();
            _scanning = false;
            _active = false;
            if (_root != null) _root.SetActive(false);
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            bool want = BaseView.Mode == ViewMode.Comfort && player != null && ZoneSystem.instance != null;
            if (want != _active)
            {
                _active = want;
                _root.SetActive(want);
                if (!want)
                {
                    StopAllCoroutines();
                    _scanning = false;
                    // Clear also drops the triangles, so _n is reset to make the next scan rebuild
                    // them in Allocate.
                    _mesh.Clear();
                    _n = 0;
                }
                // Run a scan straight away: leaving the mode clears the grid, so returning would
                // otherwise show an empty map until the timer ran out.
                _timer = 0f;
            }

            if (!want) return;
            _here = player.GetComfortLevel();

            // The countdown keeps running during a scan, so a slow scan shortens the wait before
            // the next one.
            _timer -= Time.deltaTime;
            if (_scanning) return;
            // Rescan on a timer so shelter built nearby shows, and when the player moves more than
            // 3 m from the last scan's centre.
            if (_timer <= 0f || Utils.DistanceXZ(player.transform.position, _scanCenter) > 3f)
            {
                _timer = RefreshInterval;
                StartCoroutine(Scan(player.transform.position));
            }
        }

        private IEnumerator Scan(Vector3 center)
        {
            _scanning = true;
            _scanCenter = center;
            // The layer mask is built once and cached in a static.
            if (_floorMask == 0) _floorMask = LayerMask.GetMask("piece", "terrain", "Default", "static_solid");

            // Whole cells, so the grid keeps a stable 1 m lattice that slides with the player
            // instead of crawling under the camera.
            int n = Mathf.CeilToInt(Radius * 2f / Cell);
            if (n != _n) Allocate(n);
            // Example: center.x 103.7 floors to 103, and 103 minus 12 gives origin 91, so cell
            // centres run from 91.5 to 114.5.
            float originX = Mathf.Floor(center.x / Cell) * Cell - (n / 2) * Cell;
            float originZ = Mathf.Floor(center.z / Cell) * Cell - (n / 2) * Cell;

            int best = 0;
            int sheltered = 0;
            int bestCell = -1;
            // NaN marks cells with no usable floor; the mesh pass below checks for it.
            var floors = new float[n * n];

            for (int i = 0; i < n * n; i++)
            {
                // Time-boxed, so a big grid spreads over frames instead of stalling one.
                if (i > 0 && i % CellsPerFrame == 0)
                {
                    yield return null;
                    // If the local player is gone after a yield, the scan stops and the mesh keeps
                    // what the last finished scan drew.
                    if (Player.m_localPlayer == null)
                    {
                        _scanning = false;
                        yield break;
                    }
                }

                int x = i % n;
                int z = i / n;
                Vector3 at = new Vector3(originX + (x + 0.5f) * Cell, center.y, originZ + (z + 0.5f) * Cell);
                _levels[i] = -1;
                floors[i] = float.NaN;

                // Cells whose centre lies outside the 12 m circle stay at -1 and stay hidden,
                // which trims the square grid to a disc.
                if (Utils.DistanceXZ(at, center) > Radius) continue;
                // Casts from 1.4 m above the scan height down 4.5 m, so floors from 1.4 m above to
                // 3.1 m below count; the normal check rejects surfaces steeper than about 45
                // degrees.
                if (!Physics.Raycast(at + Vector3.up * 1.4f, Vector3.down, out var hit, 4.5f, _floorMask)
                    || hit.normal.y < 0.7f)
                    continue;
                floors[i] = hit.point.y;

                Vector3 foot = hit.point + Vector3.up * StandHeight;
                Cover.GetCoverForPoint(foot, out float cover, out bool sound, 0.5f);
                bool covered = sound && cover >= NeedCover;
                int level = SE_Rested.CalculateComfortLevel(covered, hit.point);
                // Uncovered cells record 0 whatever the comfort result, so they draw as no
                // shelter.
                _levels[i] = covered ? level : 0;

                if (covered)
                {
                    sheltered++;
                    // Strictly greater, so on a tie the first cell in scan order stays the ringed
                    // one.
                    if (level > best)
                    {
                        best = level;
                        bestCell = i;
                    }
                }
            }

            // Covered cells shade from low to high between this level and the best one found.
            int lowLevel = 2;
            for (int i = 0; i < n * n; i++)
            {
                int x = i % n;
                int z = i / n;
                int v = i * 4;
                float x0 = originX + x * Cell;
                float z0 = originZ + z * Cell;
                Color color = Color.clear;
                // Cells without floor are sunk 100 m below the scan height and left clear, which
                // keeps the quad count fixed while hiding them.
                float y = float.IsNaN(floors[i]) ? center.y - 100f : floors[i] + FloorOffset;
                // Level -1 stays clear. Color.Lerp clamps its factor, so levels at or below 2 take
                // LowColor. Example: best 6 and level 4 give (4 - 2) / 4 = 0.5. When best is 2 or
                // less, every covered cell takes HighColor.
                if (_levels[i] == 0)
                    color = NoShelterColor;
                else if (_levels[i] > 0)
                    color = Color.Lerp(LowColor, HighColor,
                        best > lowLevel ? (_levels[i] - lowLevel) / (float)(best - lowLevel) : 1f);
                // Each corner is inset 0.05 m, giving 0.9 m squares with 0.1 m gaps. Corner order
                // (low x, low z), (low x, high z), (high x, high z), (high x, low z) matches the
                // triangles built in Allocate.
                for (int corner = 0; corner < 4; corner++)
                {
                    _verts[v + corner] = new Vector3(
                        x0 + ((corner == 0 || corner == 1) ? 0.05f : Cell - 0.05f),
                        y,
                        z0 + ((corner == 0 || corner == 3) ? 0.05f : Cell - 0.05f));
                    _colors[v + corner] = color;
                }
            }

            // Only positions and colours change here; bounds are recomputed because the origin and
            // floor heights moved.
            _mesh.vertices = _verts;
            _mesh.colors = _colors;
            _mesh.RecalculateBounds();

            // Hidden when this scan found no covered cell.
            _bestRing.gameObject.SetActive(bestCell >= 0);
            if (bestCell >= 0)
            {
                Vector3 at = new Vector3(originX + (bestCell % n + 0.5f) * Cell, floors[bestCell] + FloorOffset,
                    originZ + (bestCell / n + 0.5f) * Cell);
                DrawFlatRing(_bestRing, at, 0.6f);
            }

            // Summaries are published only after the mesh is written, so the legend shows one
            // finished scan.
            _best = best;
            _sheltered = sheltered;
            _scanning = false;
        }

        /// <summary>
        /// Builds buffers for an n by n grid with two triangles per cell, (v, v+1, v+2) and (v,
        /// v+2, v+3). Clear comes first so the old triangles do not reference a vertex count that
        /// is changing.
        /// </summary>
        private void Allocate(int n)
        {
            _n = n;
            _verts = new Vector3[n * n * 4];
            _colors = new Color[n * n * 4];
            _levels = new int[n * n];
            var triangles = new int[n * n * 6];
            for (int i = 0; i < n * n; i++)
            {
                int v = i * 4;
                int t = i * 6;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            _mesh.Clear();
            _mesh.vertices = _verts;
            _mesh.colors = _colors;
            _mesh.triangles = triangles;
        }

        /// <summary>
        /// Approximates a circle with 24 points in the XZ plane, lifted 0.05 m above the given
        /// centre.
        /// </summary>
        private static void DrawFlatRing(LineRenderer lr, Vector3 center, float radius)
        {
            const int Segments = 24;
            lr.positionCount = Segments;
            for (int s = 0; s < Segments; s++)
            {
                float a = s * Mathf.PI * 2f / Segments;
                lr.SetPosition(s, new Vector3(
                    center.x + Mathf.Cos(a) * radius,
                    center.y + 0.05f,
                    center.z + Mathf.Sin(a) * radius));
            }
        }

        private void OnGUI()
        {
            if (!_active || !BaseView.LegendVisible) return;
            // Rebuilt only on the Layout event, so the Layout and Repaint passes of one GUI frame
            // draw the same entries.
            if (Event.current.type == EventType.Layout) BuildLegend();
            BaseView.DrawLegend(_legend);
        }

        private void BuildLegend()
        {
            _legend.Clear();
            // The bar needs a best level above zero to divide by; a comfort here above the best
            // clamps to a full bar.
            if (_best > 0)
            {
                // The comfort here against the best in reach.
                _legend.BarFraction = Mathf.Clamp01(_here / (float)_best);
                _legend.BarText = string.Format("Here <b>{0}</b>, best <b>{1}</b> <size=12><color={2}>(Rested {3:0} min)</color></size>",
                    _here, _best, Ui.Muted, ComfortInfo.RestedMinutes(_best));
                _legend.BarColor = Color.Lerp(LowColor, HighColor, _legend.BarFraction);
            }
            // With nothing sheltered, only the explanation is shown and the colour key is skipped.
            if (_sheltered == 0)
            {
                _legend.Add("<color=#b9ad98>No sheltered floor nearby. Comfort only counts under a roof.</color>");
                return;
            }
            _legend.Add(HighColor, "Most comfort (ringed)");
            _legend.Add(LowColor, "Less comfort");
        }
    }
}
