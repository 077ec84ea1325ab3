// Stand-in for the game engine's physics: colliders, the ground, layers and queries over them (not the real engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics queries: every Collider adds itself to a static list when built or
    /// cloned, and each query in Physics filters that list by enabled state, active GameObject,
    /// layer mask and trigger setting. Each remaining collider is turned into a world Shape (a box,
    /// a sphere or a height-field ground) that answers ray, sphere-cast, overlap and penetration
    /// tests. Raycast and SphereCast keep the nearest hit, and the overlap queries return every
    /// match.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct LayerMask
    {
        // Fixed layer table: index = layer number.
        static readonly string[] Names = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "ghost", "character_trigger" };
        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's layer settings; an unknown name gives -1 in both.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial class Rigidbody : Component { }

    public partial class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public Collider() { All.Add(this); }
        internal override void OnClone() { All.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal Shape WorldShape => ShapeAt(transform.position, transform.rotation);
        internal virtual Shape ShapeAt(Vector3 pos, Quaternion rot) => Shape.Box(pos, rot, Vector3.zero, Vector3.one, transform.lossyScale);
        public Bounds bounds => WorldShape.Bounds();
        public Vector3 ClosestPoint(Vector3 position) => WorldShape.Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!WorldShape.Ray(ray.origin, Physics.Norm(ray.direction), maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { point = ray.origin + Physics.Norm(ray.direction) * t, normal = n, distance = t, collider = this };
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot) => Shape.Box(pos, rot, center, size, transform.lossyScale);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot)
        {
            var s = transform.lossyScale;
            float k = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Shape { Kind = 1, C = pos + rot * Physics.Mul(center, s), R = rot, Rad = radius * k };
        }
    }

    // A mesh collider is treated as the box of its mesh's bounds (a unit box without a mesh).
    public partial class MeshCollider : Collider
    {
        /// <summary>
        /// convex has no setter and is always false here, unlike Unity, where it can be set.
        /// </summary>
        public bool convex { get; }
        public Mesh sharedMesh { get; set; }
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot) => sharedMesh != null
            ? Shape.Box(pos, rot, sharedMesh.bounds.center, sharedMesh.bounds.size, transform.lossyScale)
            : Shape.Box(pos, rot, Vector3.zero, Vector3.one, transform.lossyScale);
    }

    // The ground: Height(x, z) gives the world y of the surface; NaN where there is no ground.
    // Without Height the ground is flat at the transform's y. Solid below the surface, hit by rays from above.
    public partial class TerrainCollider : Collider
    {
        public Func<float, float, float> Height;
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot)
        {
            var h = Height; float y = pos.y;
            return new Shape { Kind = 2, C = pos, R = rot, Ground = h ?? ((x, z) => y) };
        }
    }

    internal partial struct Shape
    {
        public int Kind; // 0 box, 1 sphere, 2 ground
        public Vector3 C, H; public Quaternion R; public float Rad; public Func<float, float, float> Ground;

        public static Shape Box(Vector3 pos, Quaternion rot, Vector3 center, Vector3 size, Vector3 scale)
        {
            var h = Physics.Mul(size, scale) * 0.5f;
            return new Shape { Kind = 0, C = pos + rot * Physics.Mul(center, scale), R = rot, H = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z)) };
        }

        Vector3 Axis(int i) => R * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        Vector3 Local(Vector3 p) => Quaternion.Inverse(R) * (p - C);
        public float Gap(Vector3 p) => p.y - Ground(p.x, p.z); // NaN off the ground

        public Vector3 GroundNormal(Vector3 p)
        {
            const float e = 0.1f;
            var n = new Vector3(Ground(p.x - e, p.z) - Ground(p.x + e, p.z), 2 * e, Ground(p.x, p.z - e) - Ground(p.x, p.z + e));
            return float.IsNaN(n.x) || float.IsNaN(n.z) ? Vector3.up : Physics.Norm(n);
        }

        public Bounds Bounds()
        {
            if (Kind == 1) return new Bounds(C, Vector3.one * (2 * Rad));
            // The bounds of the ground are a fixed box around the transform position, unlike
            // Unity, where they follow the terrain's data.
            if (Kind == 2) return new Bounds(C, new Vector3(100000f, 20000f, 100000f));
            Vector3 a = Axis(0), b = Axis(1), c = Axis(2);
            var ext = new Vector3(Math.Abs(a.x) * H.x + Math.Abs(b.x) * H.y + Math.Abs(c.x) * H.z,
                                  Math.Abs(a.y) * H.x + Math.Abs(b.y) * H.y + Math.Abs(c.y) * H.z,
                                  Math.Abs(a.z) * H.x + Math.Abs(b.z) * H.y + Math.Abs(c.z) * H.z);
            return new Bounds(C, ext * 2);
        }

        // Nearest point of the shape; the point itself when inside. The ground: straight below/above.
        public Vector3 Closest(Vector3 p)
        {
            if (Kind == 0)
            {
                var q = Local(p);
                q = new Vector3(Math.Clamp(q.x, -H.x, H.x), Math.Clamp(q.y, -H.y, H.y), Math.Clamp(q.z, -H.z, H.z));
                return C + R * q;
            }
            if (Kind == 1)
            {
                var d = p - C; float l = d.magnitude;
                return l <= Rad ? p : C + d * (Rad / l);
            }
            float g = Ground(p.x, p.z);
            return float.IsNaN(g) ? p : new Vector3(p.x, g, p.z);
        }

        // Distance from outside to the shape (0 inside); the ground by its tangent plane.
        public float Distance(Vector3 p)
        {
            if (Kind == 2)
            {
                float f = Gap(p);
                return float.IsNaN(f) ? float.PositiveInfinity : f <= 0 ? 0 : f * GroundNormal(p).y;
            }
            return (p - Closest(p)).magnitude;
        }

        // Ray from outside (origins inside don't hit), dir normalized.
        public bool Ray(Vector3 o, Vector3 dir, float max, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.up;
            if (dir == Vector3.zero) return false;
            if (Kind == 0)
            {
                Vector3 lo = Local(o), ld = Quaternion.Inverse(R) * dir;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = 0;
                for (int i = 0; i < 3; i++)
                {
                    float oi = Get(lo, i), di = Get(ld, i), hi = Get(H, i);
                    if (Math.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                    float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; axis = i; }
                    exit = Math.Min(exit, t2);
                }
                if (enter > exit || enter <= 0 || enter > max) return false;
                t = enter;
                normal = Axis(axis) * (Get(ld, axis) > 0 ? -1f : 1f);
                return true;
            }
            if (Kind == 1)
            {
                var m = o - C; float b = Vector3.Dot(m, dir), c = Vector3.Dot(m, m) - Rad * Rad;
                if (c <= 0) return false;
                float disc = b * b - c;
                if (b > 0 || disc < 0) return false;
                t = -b - (float)Math.Sqrt(disc);
                if (t > max) return false;
                normal = Physics.Norm(o + dir * t - C);
                return true;
            }
            // Ground: march while above, then bisect the crossing.
            float f = Gap(o);
            if (f <= 0) return false;
            // A ray against the ground stops searching at 5000 units even when maxDistance is
            // infinite, unlike Unity, which has no such cap.
            float end = Math.Min(max, 5000f), prev = 0;
            if (Math.Abs(dir.y) > 0.9999f)
            {
                if (dir.y > 0 || float.IsNaN(f) || f / -dir.y > end) return false;
                t = f / -dir.y; normal = GroundNormal(o + dir * t);
                return true;
            }
            t = 0;
            while (t < end)
            {
                t = Math.Min(end, t + (float.IsNaN(f) ? 2f : Math.Clamp(f, 0.05f, 2f)));
                f = Gap(o + dir * t);
                if (f <= 0)
                {
                    float a = prev, b = t;
                    for (int i = 0; i < 24; i++) { float mid = (a + b) * 0.5f; float fm = Gap(o + dir * mid); if (fm > 0 || float.IsNaN(fm)) a = mid; else b = mid; }
                    t = b; normal = GroundNormal(o + dir * t);
                    return true;
                }
                prev = t;
            }
            return false;
        }

        // Sphere swept along dir (sphere tracing); shapes it overlaps at the start are not hit.
        public bool SphereCast(Vector3 o, float r, Vector3 dir, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0; point = o; normal = -dir;
            if (dir == Vector3.zero || Distance(o) <= r) return false;
            // A sphere cast stops at 5000 units or after 256 steps, so a long or grazing cast can
            // miss where Unity would report a hit.
            float end = Math.Min(max, 5000f);
            for (int i = 0; i < 256; i++)
            {
                var p = o + dir * t;
                float d = Distance(p) - r;
                if (d < 1e-4f)
                {
                    if (Kind == 2) { normal = GroundNormal(p); point = p - normal * r; }
                    else { point = Closest(p); normal = Physics.Norm(p - point); if (normal == Vector3.zero) normal = -dir; }
                    return true;
                }
                t += d;
                if (t > end) return false;
            }
            return false;
        }

        public bool OverlapSphere(Vector3 c, float r) => Distance(c) <= r;

        Vector3[] Corners()
        {
            var pts = new Vector3[9]; int k = 0;
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                pts[k++] = C + R * new Vector3(x * H.x, y * H.y, z * H.z);
            pts[8] = C;
            return pts;
        }

        // How deep a box/sphere goes below the ground (<= 0: not touching).
        float DepthBelow(Shape ground)
        {
            float depth = float.NegativeInfinity;
            if (Kind == 1) { float f = ground.Gap(C); return float.IsNaN(f) ? depth : Rad - f; }
            foreach (var p in Corners()) { float f = ground.Gap(p); if (!float.IsNaN(f)) depth = Math.Max(depth, -f); }
            return depth;
        }

        // Penetration of this shape into other: dir moves this shape out of other by dist.
        public static bool Penetration(Shape a, Shape b, out Vector3 dir, out float dist)
        {
            dir = Vector3.zero; dist = 0;
            if (a.Kind == 2 && b.Kind == 2) return false;
            if (b.Kind == 2) { dist = a.DepthBelow(b); dir = Vector3.up; return dist > 0; }
            if (a.Kind == 2) { dist = b.DepthBelow(a); dir = Vector3.down; return dist > 0; }
            if (a.Kind == 1 && b.Kind == 1)
            {
                var d = a.C - b.C; float l = d.magnitude;
                dist = a.Rad + b.Rad - l; dir = l > 1e-6f ? d / l : Vector3.up;
                return dist > 0;
            }
            if (a.Kind == 1) { bool r = Penetration(b, a, out dir, out dist); dir = -dir; return r; }
            if (b.Kind == 1)
            {
                var q = a.Closest(b.C); var v = b.C - q; float l = v.magnitude;
                if (l > 1e-6f) { dist = b.Rad - l; dir = -v / l; return dist > 0; }
                var lp = a.Local(b.C); float best = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    float gap = Get(a.H, i) - Math.Abs(Get(lp, i));
                    if (gap < best) { best = gap; dir = a.Axis(i) * (Get(lp, i) >= 0 ? -1f : 1f); }
                }
                dist = b.Rad + best;
                return true;
            }
            // Box against box: separating axes, the shallowest one gives the way out.
            var axes = new List<Vector3>(15);
            for (int i = 0; i < 3; i++) { axes.Add(a.Axis(i)); axes.Add(b.Axis(i)); }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
            {
                var c = Vector3.Cross(a.Axis(i), b.Axis(j));
                if (c.sqrMagnitude > 1e-8f) axes.Add(Physics.Norm(c));
            }
            var t = a.C - b.C; dist = float.PositiveInfinity;
            foreach (var ax in axes)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += Get(a.H, i) * Math.Abs(Vector3.Dot(a.Axis(i), ax)); rb += Get(b.H, i) * Math.Abs(Vector3.Dot(b.Axis(i), ax)); }
                float s = Vector3.Dot(t, ax), o = ra + rb - Math.Abs(s);
                if (o <= 0) { dist = 0; dir = Vector3.zero; return false; }
                if (o < dist) { dist = o; dir = s >= 0 ? ax : -ax; }
            }
            return true;
        }

        public bool OverlapBox(Shape box)
        {
            if (Kind == 2) return box.DepthBelow(this) >= 0;
            return Penetration(box, this, out _, out _);
        }
    }

    public static partial class Physics
    {
        /// <summary>
        /// Fixed to true, unlike Unity's Physics.queriesHitTriggers, which can be changed at run
        /// time.
        /// </summary>
        const bool QueriesHitTriggers = true;
        internal static Vector3 Norm(Vector3 v) { float l = v.magnitude; return l > 1e-9f ? v / l : Vector3.zero; }
        internal static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        // Every enabled collider on an active GameObject, on the mask's layers, triggers as asked.
        static List<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && QueriesHitTriggers;
            Collider.All.RemoveAll(c => c.m_destroyed);
            foreach (var c in Collider.All)
            {
                if (c.m_destroyed || !c.enabled || !c.gameObject.activeInHierarchy || c.isTrigger && !triggers) continue;
                int layer = c.gameObject.layer;
                if (layer < 0 || layer > 31 || (mask & (1 << layer)) == 0) continue;
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// The default layerMask of -1 takes every layer, unlike Unity, whose default skips the
        /// Ignore Raycast layer.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = Norm(direction); bool any = false;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                if (!c.WorldShape.Ray(origin, dir, maxDistance, out float t, out Vector3 n) || any && t >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c };
                any = true;
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = Norm(direction); bool any = false;
            foreach (var c in Live(layerMask, queryTriggerInteraction))
            {
                if (!c.WorldShape.SphereCast(origin, radius, dir, maxDistance, out float t, out Vector3 p, out Vector3 n) || any && t >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = p, normal = n, distance = t, collider = c };
                any = true;
            }
            return any;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Live(layerMask, queryTriggerInteraction).FindAll(c => c.WorldShape.OverlapSphere(position, radius)).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Shape { Kind = 0, C = center, R = orientation, H = halfExtents };
            return Fill(Live(mask, queryTriggerInteraction).FindAll(c => c.WorldShape.OverlapBox(box)).ToArray(), results);
        }

        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
            => Shape.Penetration(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB), out direction, out distance);
    }
}
