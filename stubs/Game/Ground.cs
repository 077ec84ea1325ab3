// Stand-in for the game: the ground (zones, heightmaps, biomes, terrain edits), areas, cover, weather, water and small utilities.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    static int s_solidMask;

    void Awake() { instance = this; if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator(); }
    void OnDestroy() { if (instance == this) { instance = null; WorldGenerator.instance = null; } }

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float h) ? h : p.y;
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        return Heightmap.GetHeight(p, out height);
    }

    // Snaps p onto the ground and tells its normal, biome, biome area and heightmap.
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        normal = Vector3.up; biome = Heightmap.Biome.None; biomeArea = Heightmap.BiomeArea.Everything;
        if (hmap == null) return;
        hmap.GetWorldHeight(p, out float h);
        p.y = h;
        normal = hmap.GetNormal(p);
        biome = hmap.GetBiome(p);
        biomeArea = hmap.GetBiomeArea(p);
    }

    // Something solid (not the ground) stands at this point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocked(Vector3 p)
    {
        if (s_solidMask == 0) s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        return Physics.Raycast(p + Vector3.up * 2000f, Vector3.down, 4000f, s_solidMask, QueryTriggerInteraction.Ignore);
    }

    public bool IsLava(Vector3 p, bool defaultTrue = false)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        return h == null ? defaultTrue : h.IsLava(p);
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString().ToLowerInvariant());
}

// A square grid of ground heights centred on its transform, with a biome and marks (cultivated, lava, forest) per vertex.
public partial class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    [Flags] public enum Mark : byte { None = 0, Cultivated = 1, Lava = 2, Forest = 4 }

    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    public AltBiome[] m_cornerAltBiomes = new AltBiome[0];
    float[] m_heights, m_baseHeights;
    Biome[] m_biomes;
    Mark[] m_marks;
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    void Awake()
    {
        s_heightmaps.Add(this);
        int terrain = LayerMask.NameToLayer("terrain");
        if (terrain >= 0) gameObject.layer = terrain;
        TerrainCollider tc = GetComponent<TerrainCollider>();
        if (tc == null) tc = gameObject.AddComponent<TerrainCollider>();
        tc.Height = (x, z) => Inside(x, z) ? Sample(Heights, x, z) : float.NaN;
    }
    void OnDestroy() => s_heightmaps.Remove(this);

    int N => m_width + 1;
    void Ensure()
    {
        if (m_heights != null && m_heights.Length == N * N) return;
        m_heights = new float[N * N]; m_baseHeights = new float[N * N]; m_biomes = new Biome[N * N]; m_marks = new Mark[N * N];
        for (int i = 0; i < m_heights.Length; i++) { m_heights[i] = m_baseHeights[i] = transform.position.y; m_biomes[i] = m_biome; }
    }
    float Size => m_width * m_scale;
    Vector3 Origin => transform.position - new Vector3(Size * 0.5f, 0f, Size * 0.5f);
    bool Inside(float x, float z) { Vector3 o = Origin; return x >= o.x && z >= o.z && x <= o.x + Size && z <= o.z + Size; }
    void Cell(float x, float z, out float fx, out float fz) { Vector3 o = Origin; fx = Mathf.Clamp((x - o.x) / m_scale, 0f, m_width); fz = Mathf.Clamp((z - o.z) / m_scale, 0f, m_width); }
    int Nearest(Vector3 p) { Ensure(); Cell(p.x, p.z, out float fx, out float fz); return Mathf.RoundToInt(fz) * N + Mathf.RoundToInt(fx); }
    float Sample(float[] a, float x, float z)
    {
        Ensure();
        Cell(x, z, out float fx, out float fz);
        int x0 = Mathf.Min((int)fx, m_width - 1), z0 = Mathf.Min((int)fz, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float a0 = Mathf.Lerp(a[z0 * N + x0], a[z0 * N + x0 + 1], tx), a1 = Mathf.Lerp(a[(z0 + 1) * N + x0], a[(z0 + 1) * N + x0 + 1], tx);
        return Mathf.Lerp(a0, a1, tz);
    }

    public static Heightmap FindHeightmap(Vector3 p)
    {
        foreach (Heightmap h in s_heightmaps)
            if (h != null && h.isActiveAndEnabled && h.Inside(p.x, p.z)) return h;
        return null;
    }
    public static bool GetHeight(Vector3 p, out float height)
    {
        Heightmap h = FindHeightmap(p);
        height = p.y;
        return h != null && h.GetWorldHeight(p, out height);
    }
    public bool GetWorldHeight(Vector3 p, out float height)
    {
        height = p.y;
        if (!Inside(p.x, p.z)) return false;
        height = Sample(Heights, p.x, p.z);
        return true;
    }
    // The height before any terrain edit.
    public bool GetWorldBaseHeight(Vector3 p, out float height)
    {
        height = p.y;
        if (!Inside(p.x, p.z)) return false;
        height = Sample(BaseHeights, p.x, p.z);
        return true;
    }
    public Vector3 GetNormal(Vector3 p)
    {
        float d = m_scale;
        float hx0 = Sample(Heights, p.x - d, p.z), hx1 = Sample(Heights, p.x + d, p.z);
        float hz0 = Sample(Heights, p.x, p.z - d), hz1 = Sample(Heights, p.x, p.z + d);
        return new Vector3(hx0 - hx1, 2f * d, hz0 - hz1).normalized;
    }
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (waterAlwaysOcean && ZoneSystem.instance != null && GetWorldHeight(point, out float h) && h < ZoneSystem.instance.m_waterLevel - oceanLevel)
            return Biome.Ocean;
        int i = Nearest(point); // Nearest first: it makes the arrays
        return m_biomes[i];
    }
    // Median when the ground 8 m around has the same biome, else at a biome's edge.
    public BiomeArea GetBiomeArea(Vector3 p)
    {
        Biome b = GetBiome(p);
        foreach (Vector3 d in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
        {
            Vector3 q = p + d * 8f;
            if (Inside(q.x, q.z) && GetBiome(q) != b) return BiomeArea.Edge;
        }
        return BiomeArea.Median;
    }
    public float GetOceanDepth(Vector3 p)
    {
        if (ZoneSystem.instance == null || !GetWorldHeight(p, out float h)) return 0f;
        return Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - h);
    }
    Mark MarkAt(Vector3 p) { int i = Nearest(p); return m_marks[i]; }
    public bool IsCultivated(Vector3 p) => (MarkAt(p) & Mark.Cultivated) != 0;
    public bool IsLava(Vector3 p) => (MarkAt(p) & Mark.Lava) != 0;
    public bool IsForest(Vector3 p) => (MarkAt(p) & Mark.Forest) != 0;

    // The terrain edits of this heightmap, made when first needed.
    public TerrainComp GetTerrainComp()
    {
        TerrainComp c = GetComponent<TerrainComp>();
        return c != null ? c : gameObject.AddComponent<TerrainComp>();
    }

    // Calls f for every vertex within the radius (a square of that half-size when square) with its index and position.
    public void ForEachVertex(Vector3 center, float radius, bool square, Action<int, Vector3> f)
    {
        Ensure();
        Vector3 o = Origin;
        for (int z = 0; z < N; z++)
            for (int x = 0; x < N; x++)
            {
                Vector3 v = new Vector3(o.x + x * m_scale, m_heights[z * N + x], o.z + z * m_scale);
                float dx = Mathf.Abs(v.x - center.x), dz = Mathf.Abs(v.z - center.z);
                if (square ? (dx <= radius && dz <= radius) : dx * dx + dz * dz <= radius * radius) f(z * N + x, v);
            }
    }
    // Sets the ground (original and current) from a function of x and z.
    public void SetHeights(Func<float, float, float> height) => ForEachVertex(transform.position, Size, true, (i, v) => m_heights[i] = m_baseHeights[i] = height(v.x, v.z));
    public void SetMark(Vector3 center, float radius, Mark mark, bool on) => ForEachVertex(center, radius, false, (i, v) => m_marks[i] = on ? m_marks[i] | mark : m_marks[i] & ~mark);
    internal float[] Heights { get { Ensure(); return m_heights; } }
    internal float[] BaseHeights { get { Ensure(); return m_baseHeights; } }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>
    /// The biome comes here from the heightmap under the point, and is Ocean where there is none.
    /// The game's world generator computes it from the world seed and the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 p)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        return h != null ? h.GetBiome(p) : Heightmap.Biome.Ocean;
    }
    public static bool InForest(Vector3 p)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        return h != null && h.IsForest(p);
    }
}

// A terrain tool's effect: placed (not as a ghost) it edits the heightmaps around it and goes away.
public partial class TerrainOp : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
    [Serializable]
    public partial class Settings
    {
        public bool m_level; public float m_levelRadius = 2f; public float m_levelOffset;
        public bool m_raise; public float m_raiseRadius = 2f; public float m_raisePower = 1f; public float m_raiseDelta;
        public bool m_smooth; public float m_smoothRadius = 2f; public float m_smoothPower = 3f;
        public bool m_paintCleared; public float m_paintRadius = 2f; public PaintType m_paintType = PaintType.Dirt;
        public bool m_square = true;
        public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);
    }
    public Settings m_settings = new Settings();

    void Start()
    {
        if (Piece.IsGhost(gameObject)) return;
        Vector3 p = transform.position;
        float r = m_settings.GetRadius();
        var done = new HashSet<Heightmap>();
        foreach (Vector3 q in new[] { p, p + new Vector3(r, 0, r), p + new Vector3(-r, 0, r), p + new Vector3(r, 0, -r), p + new Vector3(-r, 0, -r) })
        {
            Heightmap h = Heightmap.FindHeightmap(q);
            if (h == null || !done.Add(h)) continue;
            h.GetTerrainComp().DoOperation(p, m_settings);
        }
        Destroy(gameObject);
    }
}

// The edits made to one heightmap: height offsets from the original (at most 8 m either way) and paint.
public partial class TerrainComp : MonoBehaviour
{
    public const float MaxOffset = 8f;
    Heightmap m_hmap;
    Heightmap Hmap => m_hmap != null ? m_hmap : (m_hmap = GetComponent<Heightmap>());

    public void DoOperation(Vector3 pos, TerrainOp.Settings s)
    {
        if (s.m_level) LevelTerrain(pos + Vector3.up * s.m_levelOffset, s.m_levelRadius, s.m_square);
        if (s.m_raise && s.m_raiseDelta != 0f) RaiseTerrain(pos, s.m_raiseRadius, s.m_raiseDelta, s.m_square, s.m_raisePower);
        if (s.m_smooth) SmoothTerrain(pos, s.m_smoothRadius, s.m_square, s.m_smoothPower);
        if (s.m_paintCleared) PaintCleared(pos, s.m_paintRadius, s.m_paintType);
        ApplyToHeightmap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        float[] h = Hmap.Heights;
        float top = worldPos.y + delta;
        Hmap.ForEachVertex(worldPos, radius, square, (i, v) => h[i] = delta > 0f ? Mathf.Max(h[i], top) : Mathf.Min(h[i], top));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        float[] h = Hmap.Heights;
        Hmap.ForEachVertex(worldPos, radius, square, (i, v) => h[i] = worldPos.y);
    }

    public void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        float[] h = Hmap.Heights;
        float sum = 0f; int n = 0;
        Hmap.ForEachVertex(worldPos, radius, square, (i, v) => { sum += h[i]; n++; });
        if (n == 0) return;
        float mean = sum / n, t = Mathf.Clamp01(1f / Mathf.Max(1f, power));
        Hmap.ForEachVertex(worldPos, radius, square, (i, v) => h[i] = Mathf.Lerp(h[i], mean, t));
    }

    /// <summary>
    /// Only cultivation is tracked here: Cultivate sets the mark and every other type clears it. In
    /// the game, Dirt and Paved paint their own ground looks.
    /// </summary>
    public void PaintCleared(Vector3 worldPos, float radius, TerrainOp.PaintType type) =>
        Hmap.SetMark(worldPos, radius, Heightmap.Mark.Cultivated, type == TerrainOp.PaintType.Cultivate);

    // Keeps the heights within the limit around the original ground and hands them to the heightmap's collider.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyToHeightmap()
    {
        float[] h = Hmap.Heights, b = Hmap.BaseHeights;
        for (int i = 0; i < h.Length; i++) h[i] = Mathf.Clamp(h[i], b[i] - MaxOffset, b[i] + MaxOffset);
    }
}

public partial class Location : MonoBehaviour
{
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    static readonly List<Location> s_all = new List<Location>();
    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);
    public static bool IsInsideNoBuildLocation(Vector3 p)
    {
        foreach (Location l in s_all)
            if (l != null && l.m_noBuild && l.isActiveAndEnabled && Utils.DistanceXZ(l.transform.position, p) < l.m_exteriorRadius) return true;
        return false;
    }
}

// An area given by its collider (a sphere as a rule): base, fire, heat...
public partial class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public Type m_type = Type.None;
    Collider m_collider;
    static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    void Awake() { m_collider = GetComponent<Collider>(); s_allAreas.Add(this); }
    void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;

    bool Counts(Type type) => this != null && (m_type & type) != 0 && isActiveAndEnabled && !Piece.IsGhost(gameObject)
        && (m_collider != null || (m_collider = GetComponent<Collider>()) != null) && m_collider.enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_allAreas)
            if (a.Counts(type) && Vector3.Distance(a.m_collider.ClosestPoint(p), p) <= radius) return a;
        return null;
    }

    public static EffectArea IsPointPlus025InsideBurningArea(Vector3 p) => IsPointInsideArea(p + Vector3.up * 0.25f, Type.Burning, 0f);

    // How many base areas have their centre within the radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetBaseValue(Vector3 p, float radius)
    {
        int n = 0;
        foreach (EffectArea a in s_allAreas)
            if (a.Counts(Type.PlayerBase) && Vector3.Distance(a.transform.position, p) < radius) n++;
        return n;
    }
}

// A ward: enabled state, creator and permitted players in its network object.
public partial class PrivateArea : MonoBehaviour
{
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    ZNetView m_nview;
    Piece m_piece;
    static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); if (!Piece.IsGhost(gameObject)) m_allAreas.Add(this); }
    void Start() { if (Piece.IsGhost(gameObject)) m_allAreas.Remove(this); }
    void OnDestroy() => m_allAreas.Remove(this);

    ZDO Zdo { get { if (m_nview == null) m_nview = GetComponent<ZNetView>(); if (m_piece == null) m_piece = GetComponent<Piece>(); return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null; } }
    bool IsEnabled() => Zdo != null && Zdo.GetBool(ZDOVars.s_enabled, false);
    public void SetEnabled(bool enabled) => Zdo?.Set(ZDOVars.s_enabled, enabled);
    bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID)
    {
        ZDO z = Zdo;
        if (z == null) return false;
        int n = z.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < n; i++) if (z.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }
    bool HaveLocalAccess()
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return (Zdo != null && m_piece != null && m_piece.GetCreator() == me) || IsPermitted(me);
    }

    // False when an enabled ward covering the point does not let the local player in.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored here, while in the game flash makes a ward
        // that refuses access flash.
        foreach (PrivateArea a in m_allAreas)
            if (a != null && a.IsEnabled() && a.IsInside(point, radius) && !a.HaveLocalAccess()) return false;
        return true;
    }
}

public partial class ShieldGenerator : MonoBehaviour
{
    public float m_radius = 10f;
    static readonly List<ShieldGenerator> s_all = new List<ShieldGenerator>();
    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);
    public static bool IsInsideShield(Vector3 p)
    {
        foreach (ShieldGenerator s in s_all)
            if (s != null && s.isActiveAndEnabled && !Piece.IsGhost(s.gameObject) && Vector3.Distance(s.transform.position, p) < s.m_radius) return true;
        return false;
    }
}

// Cover from rays cast in every direction around a point.
public static partial class Cover
{
    const int RayCount = 48;
    const float RayLength = 30f;
    static Vector3[] s_rays;
    static int s_mask;
    static int Mask => s_mask != 0 ? s_mask : (s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"));
    static int RoofMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

    static Vector3[] Rays()
    {
        if (s_rays != null) return s_rays;
        s_rays = new Vector3[RayCount];
        float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
        for (int i = 0; i < RayCount; i++)
        {
            float y = 1f - (i + 0.5f) / RayCount * 2f, r = Mathf.Sqrt(1f - y * y), a = golden * i;
            s_rays[i] = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
        }
        return s_rays;
    }

    // The share of rays from the point that hit something, and whether one straight up does.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float startOffset = 0.5f)
    {
        int hits = 0;
        foreach (Vector3 d in Rays())
            if (Physics.Raycast(startPos + d * startOffset, d, RayLength - startOffset, Mask, QueryTriggerInteraction.Ignore)) hits++;
        coverPercentage = hits / (float)RayCount;
        underRoof = IsUnderRoof(startPos);
    }

    public static bool IsUnderRoof(Vector3 p) => Physics.Raycast(p, Vector3.up, 100f, RoofMask, QueryTriggerInteraction.Ignore);
}

// Weather: whether it rains now and how strong the wind is.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_wet;
    public float m_windIntensity;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsWet() => instance != null && instance.m_wet;
    public float GetWindIntensity() => m_windIntensity;
}

public partial class Floating : MonoBehaviour
{
    // Below the surface of a water volume there, or below the sea level.
    public static bool IsUnderWater(Vector3 p, ref WaterVolume volume)
    {
        foreach (WaterVolume w in WaterVolume.s_all)
            if (w != null && w.isActiveAndEnabled && w.Covers(p) && p.y < w.GetWaterSurface(p)) { volume = w; return true; }
        volume = null;
        return ZoneSystem.instance != null && p.y < ZoneSystem.instance.m_waterLevel;
    }
}

// A body of water: its collider's area, its surface at the transform's height.
public partial class WaterVolume : MonoBehaviour
{
    internal static readonly List<WaterVolume> s_all = new List<WaterVolume>();
    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);
    internal bool Covers(Vector3 p)
    {
        Collider c = GetComponent<Collider>();
        if (c == null) return false;
        Bounds b = c.bounds;
        return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;
    }
    /// <summary>
    /// The surface here is flat at the transform's height, while the game's water volumes add
    /// waves, so their surface varies with position and time.
    /// </summary>
    public float GetWaterSurface(Vector3 p) => transform.position.y;
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static Camera GetMainCamera() => Camera.main;
    public static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        using (var z = new GZipStream(output, CompressionLevel.Fastest)) z.Write(data, 0, data.Length);
        return output.ToArray();
    }
    public static byte[] Decompress(byte[] data)
    {
        using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}

// World building: the ground and the world's systems.
public static partial class World
{
    // The game's ground and weather systems and flat meadow ground (256 m square) at height 0, water at -1.
    static void CreateGround(GameObject main)
    {
        main.AddComponent<ZoneSystem>().m_waterLevel = -1f;
        main.AddComponent<EnvMan>();
        main.AddComponent<RandEventSystem>();
        AddHeightmap(Vector3.zero, 256, 1f, Heightmap.Biome.Meadows);
    }

    // A heightmap of width x width cells of the given size, centred at the point, flat at its height.
    public static Heightmap AddHeightmap(Vector3 center, int width, float scale, Heightmap.Biome biome)
    {
        GameObject go = new GameObject("Heightmap");
        go.transform.position = center;
        Heightmap h = go.AddComponent<Heightmap>();
        h.m_width = width; h.m_scale = scale; h.m_biome = biome;
        return h;
    }
}
