using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Which build pieces would come down if the one the player is aiming at were removed. The
// simulation builds the support graph around the aimed piece, runs a support pass from the
// ground with and without it, and reports the pieces that only fall in the second run. The
// falling pieces are tinted red.
internal class RemovalPreview : MonoBehaviour
{
    /// <summary>
    /// Pieces within 24 m are simulated; neighbours up to 30 m still lend their current support as
    /// a fixed value.
    /// </summary>
    private const float Range = 24f;
    private const float OutsideRange = 30f;
    /// <summary>
    /// The costly simulation reruns at most every 3 seconds on the same piece; aiming at a
    /// different piece reruns it at once.
    /// </summary>
    private const float RefreshInterval = 3f;
    private const int MaxIterations = 400;

    // The panel's falling row, null while nothing would come down.
    internal static InfoRow Line;

    private delegate void MaterialProps(
        WearNTear wnt,
        out float maxSupport,
        out float minSupport,
        out float horizontalLoss,
        out float verticalLoss);

    private static readonly Color FallColor = new Color(1f, 0.1f, 0.05f);
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Either delegate is null when the method cannot be bound, and Update then never shows the
    /// preview.
    /// </summary>
    private static readonly MaterialProps GetMaterial = Create<MaterialProps>("GetMaterialProperties");
    private static readonly Func<WearNTear, float> GetSupport = Create<Func<WearNTear, float>>("GetSupport");

    private static int _overlapMask;
    private static int _terrainLayer = -1;
    /// <summary>
    /// Shared overlap buffer; contacts past 128 for one collider are dropped.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[128];

    private readonly List<Node> _nodes = new List<Node>();
    private readonly Dictionary<WearNTear, int> _index = new Dictionary<WearNTear, int>();
    private readonly List<WearNTear> _falling = new List<WearNTear>();

    private WearNTear _aimed;
    private float _timer;

    private class Node
    {
        internal WearNTear Wnt;
        internal Vector3 Com;
        internal float Max;
        internal float Min;
        internal float Horizontal;
        internal float Vertical;
        internal bool Grounded;
        internal readonly List<Edge> Edges = new List<Edge>();
    }

    private struct Edge
    {
        internal int To;
        internal float Fixed;
        internal float Distance;
        internal bool Below;
        internal bool Angled;
        internal float AngleT;
        internal Vector3 Point;
    }

    private static T Create<T>(string name) where T : Delegate
    {
        try
        {
            var method = AccessTools.Method(typeof(WearNTear), name);
            return AccessTools.MethodDelegate<T>(method);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Norse Sense] Removal preview unavailable ({name}): {e.Message}");
            return null;
        }
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        // Only while the fine modifier is held or the removal lock is on.
        var show = Plugin.ShowRemovalPreview.Value
                   && (BuildHelpers.FineModifierHeld() || RemovalLockPatch.Locked);
        var candidate = player != null && player.InPlaceMode() && show
                        && GetMaterial != null && GetSupport != null
            ? player.GetHoveringPiece()
            : null;
        var wnt = candidate != null && candidate.CanBeRemoved()
            ? candidate.GetComponent<WearNTear>()
            : null;

        // A piece that supports nothing cannot bring anything down with it.
        if (wnt == null || !wnt.m_supports)
        {
            Clear();
            return;
        }

        _timer -= Time.deltaTime;
        // Expiry of the timer on the same piece also reruns it, so changes around it show up.
        if (wnt == _aimed && _timer > 0f)
            return;

        _timer = RefreshInterval;
        _aimed = wnt;

        // The old tint comes off before the new run, since the falling list is rebuilt from empty.
        Untint();
        Simulate(wnt);
        foreach (var f in _falling)
        {
            if (f != null)
                Tint(f);
        }

        Line = _falling.Count == 0
            ? null
            : new InfoRow(
                "Removing",
                $"<b>{_falling.Count}</b> piece{(_falling.Count == 1 ? "" : "s")} would fall",
                "tinted red",
                Tone.Warn);
    }

    private void OnDisable()
    {
        Clear();
    }

    // Takes the tint off too, so no piece stays red once the preview ends.
    private void Clear()
    {
        Untint();
        _aimed = null;
        Line = null;
    }

    // Resets only the two values this preview sets, then lets the repair view put its own
    // tint back.
    private void Untint()
    {
        foreach (var f in _falling)
        {
            if (f == null)
                continue;
            MaterialMan.instance.ResetValue(f.gameObject, ColorId);
            MaterialMan.instance.ResetValue(f.gameObject, EmissionId);

            // Repair's own tint takes priority while it is on (see RepairView).
            RepairView.Retint(f);
        }
        _falling.Clear();
    }

    // Through MaterialMan, so the values can be reset cleanly later.
    private static void Tint(WearNTear wnt)
    {
        MaterialMan.instance.SetValue(wnt.gameObject, ColorId, FallColor, false);
        MaterialMan.instance.SetValue(wnt.gameObject, EmissionId,
            FallColor * 0.6f, false);
    }

    // -------------------------------------------------------------------
    // Simulation
    // -------------------------------------------------------------------

    private void Simulate(WearNTear removed)
    {
        if (_overlapMask == 0)
        {
            // Pieces and static geometry, plus terrain so pieces sitting on a slope count as
            // touching it.
            _overlapMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            _terrainLayer = LayerMask.NameToLayer("terrain");
        }

        Build(removed.transform.position);
        if (!_index.TryGetValue(removed, out var skip))
            return;

        // Compared against a run without removal, so pieces that would fall anyway are not blamed
        // on the aimed one.
        var before = Fallen(-1);
        var after = Fallen(skip);
        for (var i = 0; i < _nodes.Count; i++)
        {
            // The removed piece itself is never listed as falling.
            if (i != skip && after[i] && !before[i])
                _falling.Add(_nodes[i].Wnt);
        }
    }

    // Builds the load-path graph of every piece within range of the removed one.
    private void Build(Vector3 center)
    {
        _nodes.Clear();
        _index.Clear();

        foreach (var inst in WearNTear.GetAllInstances())
        {
            if (inst == null || Vector3.Distance(inst.transform.position, center) > Range)
                continue;

            // Every piece gets a node, even one with m_supports off; such pieces are only skipped
            // as supporters of others.
            GetMaterial(inst, out var max, out var min, out var horizontal, out var vertical);
            _index[inst] = _nodes.Count;
            _nodes.Add(new Node
            {
                Wnt = inst,
                Com = inst.transform.position + inst.transform.rotation * inst.m_comOffset,
                Max = max,
                Min = min,
                Horizontal = horizontal,
                Vertical = vertical
            });
        }

        foreach (var node in _nodes)
            Connect(node);
    }

    private void Connect(Node node)
    {
        var own = node.Wnt.GetComponentsInChildren<Collider>(true);
        foreach (var collider in own)
        {
            if (collider.isTrigger || collider.attachedRigidbody != null)
                continue;

            // Half extents (with a 0.15 margin on each side) in the collider's own rotation,
            // at its world centre.
            Vector3 boxCenter;
            Vector3 halfSize;
            Quaternion rotation;
            if (collider is BoxCollider box)
            {
                rotation = box.transform.rotation;
                boxCenter = box.transform.position + box.transform.TransformVector(box.center);
                var scale = box.transform.lossyScale;
                halfSize = new Vector3(scale.x * box.size.x, scale.y * box.size.y, scale.z * box.size.z);
            }
            else
            {
                rotation = Quaternion.identity;
                boxCenter = collider.bounds.center;
                halfSize = collider.bounds.size;
            }

            // Adds 0.15 on each side, then halves. Example: a 2 m box side becomes 2.3 and a half
            // extent of 1.15.
            halfSize = (halfSize + Vector3.one * 0.3f) * 0.5f;

            var count = Physics.OverlapBoxNonAlloc(boxCenter, halfSize, Hits, rotation, _overlapMask);
            for (var i = 0; i < count; i++)
            {
                var other = Hits[i];
                if (other.attachedRigidbody != null || other.isTrigger)
                    continue;
                if (Array.IndexOf(own, other) >= 0)
                    continue;

                // Terrain grounds the node outright, giving it full support from the start of
                // every cycle.
                if (other.gameObject.layer == _terrainLayer)
                {
                    node.Grounded = true;
                    continue;
                }

                var otherWnt = other.GetComponentInParent<WearNTear>();
                // Any solid collider not belonging to a piece, such as rocks, also counts as
                // ground.
                if (otherWnt == null)
                {
                    node.Grounded = true;
                    continue;
                }
                if (!otherWnt.m_supports || otherWnt == node.Wnt)
                    continue;

                var otherCom = otherWnt.transform.position +
                               otherWnt.transform.rotation * otherWnt.m_comOffset;
                // The 0.1 keeps distances above zero, so touching pieces still lose a little
                // support.
                var distance = Vector3.Distance(node.Com, otherCom) + 0.1f;
                var horizontalDistance =
                    Vector3.Distance(node.Com, otherWnt.transform.position) + 0.1f;
                // The shorter of the two distances is used unless the piece forces the
                // centre-of-mass measure.
                if (horizontalDistance < distance && !node.Wnt.m_forceCorrectCOMCalculation)
                    distance = horizontalDistance;

                var edge = new Edge { Distance = distance };
                if (_index.TryGetValue(otherWnt, out var index))
                {
                    edge.To = index;
                }
                else
                {
                    // A piece outside the simulation: its current support, asked of the game
                    // only when it is near enough, counts as a fixed contribution.
                    edge.To = -1;
                    edge.Fixed = Vector3.Distance(otherWnt.transform.position,
                                     node.Wnt.transform.position) < OutsideRange
                        ? GetSupport(otherWnt)
                        : 0f;
                }

                var support = SupportPoint(node.Com, otherCom, other);
                // Only supports below or within 5 cm above the centre of mass can hold from under,
                // feeding the vertical and paired paths.
                if (support.y < node.Com.y + 0.05f)
                {
                    edge.Below = true;
                    edge.Point = support;
                    var dir = (support - node.Com).normalized;
                    if (dir.y < 0f)
                    {
                        edge.Angled = true;
                        // Maps steepness to 0..1 for the blend between horizontal and vertical
                        // loss; straight down gives 1.
                        edge.AngleT = Mathf.Acos(1f - Mathf.Abs(dir.y)) / (0.5f * Mathf.PI);
                    }
                }

                node.Edges.Add(edge);
            }
        }
    }

    // Where a load path meets a neighbour: the mesh itself for non-convex meshes (terrain),
    // the midpoint when even that misses, the nearest point otherwise.
    private static Vector3 SupportPoint(Vector3 com, Vector3 otherCom, Collider other)
    {
        if (other is MeshCollider mc && !mc.convex)
        {
            // Looks at most 10 m down; a miss falls back to the midpoint of the two centres.
            if (!mc.Raycast(new Ray(com, Vector3.down), out var hit, 10f))
                return (com + otherCom) * 0.5f;
            return hit.point;
        }
        return other.ClosestPoint(com);
    }

    // -------------------------------------------------------------------
    // Support pass, with one node skipped
    // -------------------------------------------------------------------

    // Returns the fall flags for the current graph, with the removed node (if any) taken as
    // already fallen, so its load path stops flowing and its dependents drop out in the
    // same fixpoint that decides everything else.
    private bool[] Fallen(int skip)
    {
        var count = _nodes.Count;
        var fell = new bool[count];
        var supports = new float[count];
        if (skip >= 0)
            fell[skip] = true;

        var supportPoints = new List<Vector3>();
        var verticalSupport = new List<float>();

        // At most 10 outer cycles; each one marks pieces below their minimum as fallen and
        // recomputes support from the ground up.
        for (var cycle = 0; cycle < 10; cycle++)
        {
            for (var i = 0; i < count; i++)
                supports[i] = !fell[i] && _nodes[i].Grounded ? _nodes[i].Max : 0f;

            for (var iteration = 0; iteration < MaxIterations; iteration++)
            {
                var changed = false;

                for (var i = 0; i < count; i++)
                {
                    var node = _nodes[i];
                    if (fell[i] || node.Grounded)
                        continue;

                    var newSupport = 0f;
                    supportPoints.Clear();
                    verticalSupport.Clear();

                    foreach (var edge in node.Edges)
                    {
                        var contribution = edge.To >= 0
                            ? (fell[edge.To] ? 0f : supports[edge.To])
                            : edge.Fixed;
                        if (contribution <= 0f)
                            continue;

                        newSupport = Mathf.Max(newSupport,
                            contribution - node.Horizontal * edge.Distance * contribution);

                        if (!edge.Below)
                            continue;

                        if (edge.Angled)
                        {
                            newSupport = Mathf.Max(newSupport,
                                contribution - Mathf.Lerp(node.Horizontal, node.Vertical, edge.AngleT)
                                * edge.Distance * contribution);
                        }

                        supportPoints.Add(edge.Point);
                        verticalSupport.Add(contribution - node.Vertical * edge.Distance * contribution);
                    }

                    for (var a = 0; a < supportPoints.Count - 1; a++)
                    {
                        var av = supportPoints[a] - node.Com;
                        av.y = 0f;
                        for (var b = a + 1; b < supportPoints.Count; b++)
                        {
                            var contribution = (verticalSupport[a] + verticalSupport[b]) * 0.5f;
                            if (contribution <= newSupport)
                                continue;
                            var bv = supportPoints[b] - node.Com;
                            bv.y = 0f;
                            // Two supports below on roughly opposite sides, at least 100 degrees
                            // apart in plan, can carry the average of their vertical values.
                            if (Vector3.Angle(av, bv) >= 100f)
                                newSupport = contribution;
                        }
                    }

                    newSupport = Mathf.Min(newSupport, node.Max);
                    // Changes under 0.001 are ignored so the pass settles instead of creeping.
                    if (newSupport <= supports[i] + 0.001f)
                        continue;
                    supports[i] = newSupport;
                    changed = true;
                }

                if (!changed)
                    break;
            }

            var newlyFallen = false;
            for (var i = 0; i < count; i++)
            {
                // Support is only compared with the minimum after propagation settles, so a piece
                // is not dropped before its neighbours lift it.
                if (fell[i] || supports[i] >= _nodes[i].Min)
                    continue;
                fell[i] = true;
                newlyFallen = true;
            }
            if (!newlyFallen)
                break;
        }

        return fell;
    }
}
