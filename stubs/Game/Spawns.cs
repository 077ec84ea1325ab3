// Stand-in for the game: spawn rules, raids (random events), nests, creature spawners and monsters.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public float m_minAltitude, m_maxAltitude = 1000f;
        public float m_minTilt, m_maxTilt = 35f;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public bool m_inForest = true, m_outsideForest = true;
        public bool m_inLava, m_outsideLava = true;
        public float m_minOceanDepth, m_maxOceanDepth;
    }

    public const float PlayerNoSpawnRadius = 40f;
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    static List<SpawnSystem> m_instances = new List<SpawnSystem>();

    void Awake() => m_instances.Add(this);
    void OnDestroy() => m_instances.Remove(this);

    // The point on the ground is good when nothing blocks it, no base protects it, no player is near and the rule's altitude and tilt fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return false;
        zs.GetGroundData(ref spawnPoint, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea area, out Heightmap hmap);
        if (hmap == null || zs.IsBlocked(spawnPoint) || EffectArea.IsPointInsideArea(spawnPoint, EffectArea.Type.PlayerBase, 0f) != null) return false;
        foreach (Player p in Player.GetAllPlayers())
            if (Vector3.Distance(p.transform.position, spawnPoint) < PlayerNoSpawnRadius) return false;
        // Only the rule's altitude and tilt are checked here, so its forest and ocean-depth limits
        // have no effect in this stub, unlike the game, which checks those as well.
        float altitude = spawnPoint.y - zs.m_waterLevel;
        if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) return false;
        float tilt = Vector3.Angle(Vector3.up, normal);
        return tilt >= spawn.m_minTilt && tilt <= spawn.m_maxTilt;
    }

    // A point 40 to 80 m from a player in the rule's biome where the rule can spawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        foreach (Player p in allPlayers)
            for (int i = 0; i < 20; i++)
            {
                Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(PlayerNoSpawnRadius, PlayerNoSpawnRadius * 2f);
                Vector3 point = p.transform.position + new Vector3(dir.x, 0f, dir.y);
                if (WorldGenerator.instance == null || (WorldGenerator.instance.GetBiome(point) & spawn.m_biome) == 0) continue;
                if (IsSpawnPointGood(spawn, ref point)) { spawnCenter = point; targetPlayer = p; return true; }
            }
        spawnCenter = Vector3.zero; targetPlayer = null;
        return false;
    }
}

public partial class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

// Extra spawn rules of a heightmap's corner.
public partial class AltBiome
{
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}

public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public bool m_nearBaseOnly = true;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public float m_duration = 60f;
    public float m_eventRange = 60f;
    public string m_startMessage = "";
    public Vector3 m_pos;
    public float m_time;

    public string GetHudText() => Localization.instance.Localize(m_startMessage);
}

// Raids: the list of events, the running one and the rules for where one may start.
public partial class RandEventSystem : MonoBehaviour
{
    public sealed class PlayerEventData
    {
        public Vector3 position;
        public HashSet<string> possibleEvents = new HashSet<string>();
        public int baseValue;
    }

    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    RandomEvent m_activeEvent;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public RandomEvent GetActiveEvent() => m_activeEvent;
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_activeEvent = ev;
        if (ev != null) { ev.m_pos = pos; ev.m_time = 0f; }
    }

    void Update()
    {
        if (m_activeEvent == null) return;
        m_activeEvent.m_time += Time.deltaTime;
        if (m_activeEvent.m_time > m_activeEvent.m_duration) m_activeEvent = null;
    }

    bool InValidBiome(RandomEvent ev, Vector3 point) =>
        WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(point) & ev.m_biome) != 0;

    bool HaveGlobalKeys(RandomEvent ev, List<PlayerEventData> players)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return false;
        foreach (string key in ev.m_requiredGlobalKeys) if (!zs.GetGlobalKey(key)) return false;
        foreach (string key in ev.m_notRequiredGlobalKeys) if (zs.GetGlobalKey(key)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CheckBase(RandomEvent ev, PlayerEventData player) => !ev.m_nearBaseOnly || player.baseValue >= 3;

    [MethodImpl(MethodImplOptions.NoInlining)]
    List<Vector3> GetValidEventPoints(RandomEvent ev, List<PlayerEventData> players)
    {
        var points = new List<Vector3>();
        foreach (PlayerEventData p in players)
            if (CheckBase(ev, p) && InValidBiome(ev, p.position)) points.Add(p.position);
        return points;
    }
}

// A nest: spawns within its radius while a player is within its trigger distance.
public partial class SpawnArea : MonoBehaviour
{
    public float m_triggerDistance = 60f;
    public float m_spawnRadius = 2f;
}

public partial class CreatureSpawner : MonoBehaviour
{
    public bool m_spawnInPlayerBase;
}

public partial class MonsterAI : MonoBehaviour
{
}
