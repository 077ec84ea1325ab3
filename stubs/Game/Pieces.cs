// Stand-in for the game: build pieces, their wear and support, material tints, crafting stations, extensions and fires.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Sprite m_icon;
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly, m_notOnWood, m_notOnTiltingSurface, m_inCeilingOnly, m_notOnFloor, m_waterPiece, m_noInWater, m_noClipping;
    public ZNetView m_mustConnectTo;
    public float m_connectRadius;
    public bool m_mustBeAboveConnected;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public float m_spaceRequirement;
    public float m_blockRadius;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public bool m_randomInitBuildRotation;
    public bool m_canBeRemoved = true;
    ZNetView m_nview;
    long m_creator;
    static readonly List<Piece> s_allPieces = new List<Piece>();

    /// <summary>
    /// The piece registers itself in s_allPieces on Awake. The static searches below scan that
    /// list, not physics overlaps.
    /// </summary>
    void Awake() { m_nview = GetComponent<ZNetView>(); s_allPieces.Add(this); }
    ZNetView NView => m_nview != null ? m_nview : (m_nview = GetComponent<ZNetView>());
    void OnDestroy() => s_allPieces.Remove(this);

    // A placement ghost: the player's copy of a piece on the ghost layer.
    public static bool IsGhost(GameObject go)
    {
        int l = LayerMask.NameToLayer("ghost");
        return go != null && go.layer == (l < 0 ? 31 : l);
    }
    bool Counts() => this != null && gameObject.activeInHierarchy && !IsGhost(gameObject);

    public int GetComfort() => m_comfort;
    public bool CanBeRemoved() => m_canBeRemoved;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (NView != null && NView.IsValid()) NView.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator() => NView != null && NView.IsValid() ? NView.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    static readonly int s_colorId = Shader.PropertyToID("_Color");
    static readonly int s_emissionId = Shader.PropertyToID("_EmissionColor");
    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        if (MaterialMan.instance == null) return;
        if (enabled) { MaterialMan.instance.SetValue(gameObject, s_colorId, Color.red); MaterialMan.instance.SetValue(gameObject, s_emissionId, Color.red * 0.7f); }
        else { MaterialMan.instance.ResetValue(gameObject, s_colorId); MaterialMan.instance.ResetValue(gameObject, s_emissionId); }
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece.Counts() && piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }

    // Snap points: the children named "_snappoint".
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform t in GetComponentsInChildren<Transform>())
            if (t.name == "_snappoint") points.Add(t);
    }
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece.Counts() && Vector3.Distance(piece.transform.position, point) < radius) { pieces.Add(piece); piece.GetSnapPoints(points); }
    }

}

// A piece's health, wear and support; its highlight goes through the material tints.
public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public float m_health = 100f;
    public float m_healthNow = -1f;
    public bool m_noRoofWear = true;
    public float m_roofCheckOffset;
    public bool m_supports = true;
    public MaterialType m_materialType = MaterialType.Wood;
    public float m_support = -1f;
    public Vector3 m_comOffset;
    public bool m_forceCorrectCOMCalculation;
    float m_highlightUntil = -1f;
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    static readonly int s_emissionId = Shader.PropertyToID("_EmissionColor");

    void Awake() => s_allInstances.Add(this);
    void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances()
    {
        var list = new List<WearNTear>();
        foreach (WearNTear w in s_allInstances) if (w != null && w.gameObject.activeInHierarchy && !Piece.IsGhost(w.gameObject)) list.Add(w);
        return list;
    }

    /// <summary>
    /// Health is read from the m_healthNow field here (a negative value means full), not from the
    /// network object where the game's class keeps it.
    /// </summary>
    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01((m_healthNow < 0f ? m_health : m_healthNow) / m_health);

    // True when something solid is above the point (the piece's own colliders aside).
    public static bool RoofCheck(Transform self, Vector3 pos, out Collider roof, float offset = 0f)
    {
        roof = null;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        Vector3 from = pos + Vector3.up * offset;
        for (int i = 0; i < 8; i++)
        {
            if (!Physics.Raycast(from, Vector3.up, out RaycastHit hit, 100f, mask, QueryTriggerInteraction.Ignore)) return false;
            if (self == null || !hit.collider.transform.IsChildOf(self)) { roof = hit.collider; return true; }
            from = hit.point + Vector3.up * 0.01f;
        }
        return false;
    }

    void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: case MaterialType.Marble: case MaterialType.Ashstone: case MaterialType.Ancient:
                maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = 0.125f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.07f; verticalLoss = 0.077f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; horizontalLoss = 0.1f; verticalLoss = 0.0833f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.15f; verticalLoss = 0.1f; break;
        }
    }
    float GetMaxSupport() { GetMaterialProperties(out float max, out _, out _, out _); return max; }
    float GetMinSupport() { GetMaterialProperties(out _, out float min, out _, out _); return min; }
    // The support the piece has now: set by the world, full when not set.
    float GetSupport() => m_support < 0f ? GetMaxSupport() : m_support;

    public void Highlight()
    {
        if (MaterialMan.instance == null) return;
        MaterialMan.instance.SetValue(gameObject, s_emissionId, new Color(0.6f, 0.8f, 1f) * 0.3f);
        m_highlightUntil = Time.time + 0.2f;
    }

    void Update()
    {
        if (m_highlightUntil >= 0f && Time.time >= m_highlightUntil) { m_highlightUntil = -1f; ResetHighlight(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetHighlight()
    {
        if (MaterialMan.instance != null) MaterialMan.instance.ResetValue(gameObject, s_emissionId);
    }
}

// Shader values set per object, kept so they can be read back.
public partial class MaterialMan
{
    /// <summary>
    /// Here the instance is always present, as a plain object. In the game it is a component in the
    /// scene, so it can be null before the scene makes it.
    /// </summary>
    public static MaterialMan instance { get; } = new MaterialMan();
    readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// This stub only stores the value for TryGetValue to read back. It ignores updateAll and
    /// touches no renderer, unlike the game's class, which sets the value on the object's
    /// materials.
    /// </summary>
    public void SetValue(GameObject go, int nameID, Color value, bool updateAll = true)
    {
        Prune();
        if (!m_values.TryGetValue(go, out var d)) m_values[go] = d = new Dictionary<int, Color>();
        d[nameID] = value;
    }
    public void ResetValue(GameObject go, int nameID)
    {
        if (go != null && m_values.TryGetValue(go, out var d)) { d.Remove(nameID); if (d.Count == 0) m_values.Remove(go); }
    }
    public bool TryGetValue(GameObject go, int nameID, out Color value)
    {
        value = default;
        return go != null && m_values.TryGetValue(go, out var d) && d.TryGetValue(nameID, out value);
    }
    void Prune()
    {
        var gone = new List<GameObject>();
        foreach (GameObject go in m_values.Keys) if (go == null) gone.Add(go);
        foreach (GameObject go in gone) m_values.Remove(go);
    }
}

public partial class CraftingStation : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 20f;
    public float m_extraRangePerLevel = 4f;
    public bool m_craftRequireRoof = true;
    public Transform m_roofCheckPoint;
    public bool m_craftRequireFire;
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    void Awake() => m_allStations.Add(this);
    void OnDestroy() => m_allStations.Remove(this);
    bool Counts() => this != null && gameObject.activeInHierarchy && !Piece.IsGhost(gameObject);

    // 1 plus the extensions in reach.
    public int GetLevel()
    {
        var exts = new List<StationExtension>();
        StationExtension.FindExtensions(this, transform.position, exts);
        return 1 + exts.Count;
    }
    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation s in m_allStations)
            if (s.Counts() && s.m_name == name && Vector3.Distance(s.transform.position, point) < range) stations.Add(s);
    }
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null; float bestDist = range;
        foreach (CraftingStation s in m_allStations)
        {
            if (!s.Counts() || s.m_name != name) continue;
            float d = Vector3.Distance(s.transform.position, point);
            if (d < bestDist) { best = s; bestDist = d; }
        }
        return best;
    }
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
            if (s.Counts() && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange()) return s;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize($"{m_name}\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;
}

// An extension serves the stations of its kind within its reach; a kind counts once unless it stacks.
public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    static List<StationExtension> m_allExtensions = new List<StationExtension>();

    void Awake() => m_allExtensions.Add(this);
    void OnDestroy() => m_allExtensions.Remove(this);

    string PieceName() { Piece p = GetComponent<Piece>(); return p != null ? p.m_name : Utils.GetPrefabName(gameObject); }

    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        extensions.Clear();
        foreach (StationExtension e in m_allExtensions)
        {
            if (e == null || !e.gameObject.activeInHierarchy || Piece.IsGhost(e.gameObject) || e.m_craftingStation == null
                || e.m_craftingStation.m_name != station.m_name || Vector3.Distance(e.transform.position, pos) >= e.m_maxStationDistance) continue;
            if (!e.m_stack && extensions.Exists(x => x.PieceName() == e.PieceName())) continue;
            extensions.Add(e);
        }
    }
}

// A fire: fuel and state in its network object, burning down over time; blocked when buried or covered just above, wet in rain without a roof or in wind without cover.
public partial class Fireplace : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public bool m_canTurnOff;
    ZNetView m_nview;
    bool m_blocked;
    bool m_wet;
    float m_nextCheck;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void Start()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (Piece.IsGhost(gameObject) || m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
    }

    bool IsBurning() => m_infiniteFuel || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f
        && m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1);

    void Update()
    {
        if (Piece.IsGhost(gameObject) || m_nview == null || !m_nview.IsValid()) return;
        if (Time.time >= m_nextCheck) { m_nextCheck = Time.time + 2f; CheckEnvironment(); }
        // Every instance burns fuel each frame by Time.deltaTime. The game's fire burns only on
        // the network object's owner, by the time since its last update, which is stored in the
        // object's data.
        if (!m_infiniteFuel && IsBurning() && !m_blocked)
        {
            ZDO zdo = m_nview.GetZDO();
            float burn = Time.deltaTime / Mathf.Max(0.01f, m_secPerFuel) * (m_wet ? 2f : 1f);
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel, 0f) - burn));
        }
    }

    void CheckEnvironment()
    {
        Vector3 p = transform.position;
        bool buried = Heightmap.GetHeight(p, out float ground) && ground > p.y + m_checkTerrainOffset;
        bool covered = false;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        if (Physics.Raycast(p + Vector3.up * 0.1f, Vector3.up, out RaycastHit hit, 0.8f, mask, QueryTriggerInteraction.Ignore) && !hit.collider.transform.IsChildOf(transform)) covered = true;
        m_blocked = buried || covered;
        Vector3 coverPoint = p + Vector3.up * m_coverCheckOffset;
        bool rain = EnvMan.IsWet() && !Cover.IsUnderRoof(coverPoint);
        bool wind = false;
        if (!rain && EnvMan.instance != null && EnvMan.instance.GetWindIntensity() > 0.8f)
        {
            Cover.GetCoverForPoint(coverPoint, out float cover, out _, 0.5f);
            wind = cover < 0.7f;
        }
        m_wet = rain || wind;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        if (m_infiniteFuel) return Localization.instance.Localize(m_name);
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        return Localization.instance.Localize($"{m_name} ( $piece_fire_fuel {Mathf.Ceil(fuel)}/{m_maxFuel} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }
    public string GetHoverName() => m_name;
}

// World building: pieces, stations, wards, base areas and fires.
public static partial class World
{
    static GameObject PieceObject(string prefabName, string name, Vector3 pos, float yaw, Vector3 size, bool active)
    {
        GameObject go = new GameObject(prefabName);
        if (!active) go.SetActive(false);
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        go.layer = LayerMask.NameToLayer("piece");
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = name;
        return go;
    }

    // A building piece standing in the world on its position: a box of the size on the piece layer, with wear and support of its material.
    public static Piece AddPiece(string prefabName, string name, Vector3 pos, Vector3 size, float yaw = 0f, WearNTear.MaterialType material = WearNTear.MaterialType.Wood)
    {
        GameObject go = PieceObject(prefabName, name, pos, yaw, size, true);
        go.AddComponent<WearNTear>().m_materialType = material;
        return go.GetComponent<Piece>();
    }

    // An inactive piece prefab (for piece tables and the scene's prefab list).
    public static Piece PiecePrefab(string prefabName, string name, Vector3 size, WearNTear.MaterialType material = WearNTear.MaterialType.Wood)
    {
        GameObject go = PieceObject(prefabName, name, Vector3.zero, 0f, size, false);
        go.AddComponent<WearNTear>().m_materialType = material;
        if (ZNetScene.instance != null) ZNetScene.instance.m_prefabs.Add(go);
        return go.GetComponent<Piece>();
    }

    // The scene's prefab of that name with the component, made the first time (the game's scene holds every prefab).
    static T ScenePrefab<T>(string prefabName, string name, Vector3 size) where T : Component
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) prefab = PiecePrefab(prefabName, name, size).gameObject;
        T found = prefab.GetComponent<T>();
        return found != null ? found : prefab.AddComponent<T>();
    }

    // A player base area (trigger sphere on the triggers' layer) as a child of the object.
    public static EffectArea AddArea(GameObject parent, float radius, EffectArea.Type type = EffectArea.Type.PlayerBase)
    {
        GameObject go = new GameObject("PlayerBase") { layer = LayerMask.NameToLayer("character_trigger") };
        go.transform.SetParent(parent.transform, false);
        SphereCollider sphere = go.AddComponent<SphereCollider>();
        sphere.radius = radius;
        sphere.isTrigger = true;
        EffectArea area = go.AddComponent<EffectArea>();
        area.m_type = type;
        return area;
    }

    // A crafting station with its base area (radius 20).
    public static CraftingStation AddStation(string prefabName, string name, Vector3 pos, float rangeBuild = 20f)
    {
        GameObject go = PieceObject(prefabName, name, pos, 0f, new Vector3(2f, 1f, 1f), true);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = name;
        station.m_rangeBuild = rangeBuild;
        GameObject roofCheck = new GameObject("roofcheck");
        roofCheck.transform.SetParent(go.transform, false);
        roofCheck.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        station.m_roofCheckPoint = roofCheck.transform;
        AddArea(go, 20f);
        ScenePrefab<CraftingStation>(prefabName, name, new Vector3(2f, 1f, 1f)).m_rangeBuild = rangeBuild;
        return station;
    }

    // A station extension of that station's kind.
    public static StationExtension AddExtension(string prefabName, string name, Vector3 pos, CraftingStation station)
    {
        GameObject go = PieceObject(prefabName, name, pos, 0f, new Vector3(1f, 1f, 1f), true);
        StationExtension ext = go.AddComponent<StationExtension>();
        ext.m_craftingStation = station;
        return ext;
    }

    // A ward built by that player, on or off.
    public static PrivateArea AddWard(Vector3 pos, long creator, bool enabled, float radius = 32f)
    {
        GameObject go = PieceObject("guard_stone", "$piece_guardstone", pos, 0f, new Vector3(0.5f, 2f, 0.5f), true);
        go.GetComponent<Piece>().SetCreator(creator);
        PrivateArea ward = go.AddComponent<PrivateArea>();
        ward.m_radius = radius;
        ward.SetEnabled(enabled);
        ScenePrefab<PrivateArea>("guard_stone", "$piece_guardstone", new Vector3(0.5f, 2f, 0.5f)).m_radius = radius;
        return ward;
    }

    // A fire with that much fuel, with its base area (radius 10) and burning area.
    public static Fireplace AddFire(Vector3 pos, float fuel, float maxFuel = 10f)
    {
        GameObject go = PieceObject("fire_pit", "$piece_firepit", pos, 0f, new Vector3(1.5f, 0.3f, 1.5f), true);
        Piece piece = go.GetComponent<Piece>();
        piece.m_comfort = 1;
        piece.m_comfortGroup = Piece.ComfortGroup.Fire;
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_maxFuel = maxFuel;
        fire.m_canTurnOff = true;
        go.GetComponent<ZNetView>().GetZDO()?.Set(ZDOVars.s_fuel, fuel);
        AddArea(go, 10f);
        AddArea(go, 1f, EffectArea.Type.Burning | EffectArea.Type.Heat | EffectArea.Type.Fire);
        return fire;
    }
}
