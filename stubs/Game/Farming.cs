// Stand-in for the game: plants growing from seeds, pickables (crops), vines and the list of slowly updated objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Objects the game updates now and then; registered while enabled.
public partial class SlowUpdate : MonoBehaviour
{
    static readonly List<SlowUpdate> s_allInstances = new List<SlowUpdate>();
    void OnEnable() => s_allInstances.Add(this);
    void OnDisable() => s_allInstances.Remove(this);
    void OnDestroy() => s_allInstances.Remove(this);
    public static List<SlowUpdate> GetAllInstaces() => s_allInstances;
}

// A seed: grows into one of its grown prefabs after its grow time when its spot lets it.
public partial class Plant : SlowUpdate, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, NoAttachPiece, TooHot, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 0.5f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround = true;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateHeat, m_tolerateCold;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_attachDistance;
    public double m_plantedAt = -1;
    Status m_status = Status.Healthy;
    float m_chosenGrowTime = -1f;
    float m_nextUpdate;
    static readonly Collider[] s_hits = new Collider[64];
    static int s_roofMask, s_spaceMask, s_pieceMask;

    void Start()
    {
        if (m_plantedAt < 0) m_plantedAt = Time.time;
        if (!Piece.IsGhost(gameObject)) UpdateHealth(0.0);
    }

    void Update()
    {
        if (Piece.IsGhost(gameObject) || Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 1f;
        UpdatePlant();
    }

    public Status GetStatus() => m_status;

    float GetGrowTime()
    {
        // The grow time is drawn from the shared Unity random state here. The game seeds the draw
        // from the plant's network object, so every peer picks the same grow time.
        if (m_chosenGrowTime < 0f) m_chosenGrowTime = Random.Range(m_growTime, Mathf.Max(m_growTime, m_growTimeMax));
        return m_chosenGrowTime;
    }
    /// <summary>
    /// Time is counted here in Time.time from a field. The game keeps the planting time in the
    /// plant's network object and counts it in network time.
    /// </summary>
    double TimeSincePlanted() => Time.time - (m_plantedAt < 0 ? Time.time : m_plantedAt);

    // Checks the spot, then grows (or dies) once the grow time has passed.
    public void UpdatePlant()
    {
        double time = TimeSincePlanted();
        UpdateHealth(time);
        if (time < GetGrowTime()) return;
        if (m_status == Status.Healthy) Grow();
        else if (m_destroyIfCantGrow) Destroy(gameObject);
    }

    void Grow()
    {
        if (m_grownPrefabs.Length > 0)
        {
            GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
            GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
            grown.name = prefab.name;
            grown.SetActive(true);
        }
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateHealth(double timeSincePlanted)
    {
        Vector3 p = transform.position;
        Heightmap h = Heightmap.FindHeightmap(p);
        bool shielded = ShieldGenerator.IsInsideShield(p);
        Heightmap.Biome biome = h != null ? h.GetBiome(p) : Heightmap.Biome.None;
        if (h != null && (biome & m_biome) == 0) m_status = Status.WrongBiome;
        else if (h != null && m_needCultivatedGround && !h.IsCultivated(p)) m_status = Status.NotCultivated;
        else if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded) m_status = Status.TooHot;
        else if (!m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !shielded) m_status = Status.TooCold;
        else if (HaveRoof()) m_status = Status.NoSun;
        else if (!HaveGrowSpace()) m_status = Status.NotEnoughSpace;
        else if (m_attachDistance > 0f && GetClosestAttachObject(p) == null) m_status = Status.NoAttachPiece;
        else m_status = Status.Healthy;
    }

    bool Own(Collider c) => c.transform.IsChildOf(transform);

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveRoof()
    {
        if (s_roofMask == 0) s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        Vector3 from = transform.position;
        for (int i = 0; i < 8; i++)
        {
            if (!Physics.Raycast(from, Vector3.up, out RaycastHit hit, 100f, s_roofMask, QueryTriggerInteraction.Ignore)) return false;
            if (!Own(hit.collider)) return true;
            from = hit.point + Vector3.up * 0.01f;
        }
        return false;
    }

    // No other collider within the grow radius (a plant only while it grows), no vine within the vine radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool HaveGrowSpace()
    {
        if (s_spaceMask == 0) s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        int n = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_hits, s_spaceMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            if (Own(s_hits[i]) || Piece.IsGhost(s_hits[i].gameObject)) continue;
            Plant other = s_hits[i].GetComponentInParent<Plant>();
            if (other == null || other.GetStatus() == Status.Healthy) return false;
        }
        if (m_growRadiusVines > 0f)
        {
            n = Physics.OverlapSphereNonAlloc(transform.position, m_growRadiusVines, s_hits, s_spaceMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!Own(s_hits[i]) && s_hits[i].GetComponentInParent<Vine>() != null) return false;
        }
        return true;
    }

    // The nearest piece collider within the attach distance.
    public Collider GetClosestAttachObject(Vector3 from)
    {
        if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece");
        Collider best = null; float bestDist = float.MaxValue;
        int n = Physics.OverlapSphereNonAlloc(from, m_attachDistance, s_hits, s_pieceMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            if (Own(s_hits[i]) || Piece.IsGhost(s_hits[i].gameObject)) continue;
            float d = Vector3.Distance(s_hits[i].ClosestPoint(from), from);
            if (d < bestDist) { best = s_hits[i]; bestDist = d; }
        }
        return best;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + (m_status == Status.Healthy ? "" : " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )"));
    public string GetHoverName() => m_name;
}

// Something to pick: gives its item; a crop (no respawn time) is gone after picking, others come back after their respawn time.
public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    bool m_picked;
    float m_pickedAt;

    public bool CanBePicked() => !m_picked && m_itemPrefab != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked() || character == null) return false;
        ItemDrop drop = m_itemPrefab.GetComponent<ItemDrop>();
        if (drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = m_amount;
            item.m_dropPrefab = m_itemPrefab;
            // The item goes straight into the character's inventory here, while in the game
            // picking drops the item into the world beside the pickable.
            character.GetInventory().AddItem(item);
        }
        if (m_respawnTimeMinutes <= 0f) Destroy(gameObject);
        else { m_picked = true; m_pickedAt = Time.time; }
        return true;
    }

    void Update()
    {
        if (m_picked && Time.time - m_pickedAt >= m_respawnTimeMinutes * 60f) m_picked = false;
    }

    string ItemName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : Utils.GetPrefabName(gameObject);
    }
    public string GetHoverText() => CanBePicked() ? Localization.instance.Localize(ItemName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup") : "";
    public string GetHoverName() => ItemName();
}

public partial class Vine : MonoBehaviour
{
}

// World building: seeds, crops and terrain tools' pieces.
public static partial class World
{
    // An inactive crop prefab that gives the item when picked (a crop does not respawn).
    public static Pickable CropPrefab(string prefabName, GameObject itemPrefab)
    {
        GameObject go = new GameObject(prefabName);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("piece_nonsolid");
        go.AddComponent<SphereCollider>().radius = 0.2f;
        Pickable pick = go.AddComponent<Pickable>();
        pick.m_itemPrefab = itemPrefab;
        return pick;
    }

    // An inactive seed piece prefab: planted, it grows into the crop after the grow time; it costs one of the seed item.
    public static Plant SeedPrefab(string prefabName, string name, GameObject seedItem, GameObject grownPrefab, float growTime = 10f)
    {
        GameObject go = new GameObject(prefabName);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("piece_nonsolid");
        go.AddComponent<SphereCollider>().radius = 0.2f;
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_randomInitBuildRotation = true;
        if (seedItem != null) piece.m_resources = new[] { new Piece.Requirement { m_resItem = seedItem.GetComponent<ItemDrop>(), m_amount = 1 } };
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = name;
        plant.m_grownPrefabs = grownPrefab != null ? new[] { grownPrefab } : new GameObject[0];
        plant.m_growTime = plant.m_growTimeMax = growTime;
        if (ZNetScene.instance != null) ZNetScene.instance.m_prefabs.Add(go);
        return plant;
    }

    // An inactive terrain tool piece prefab (hoe or cultivator): placed, it edits the ground with these settings.
    public static TerrainOp TerrainPrefab(string prefabName, string name, TerrainOp.Settings settings)
    {
        GameObject go = new GameObject(prefabName);
        go.SetActive(false);
        go.AddComponent<Piece>().m_name = name;
        TerrainOp op = go.AddComponent<TerrainOp>();
        op.m_settings = settings;
        return op;
    }
}
