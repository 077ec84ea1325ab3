// Stand-in for the game: network objects (ZDO, ZDOMan, ZNet, ZNetScene, ZNetView), packages and routed RPCs between peers in one process.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same number in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static partial class ZDOExtraData
{
    public enum ConnectionType { Portal }
}

// The keys the plugin and the stand-in read from ZDOs.
public static partial class ZDOVars
{
    public static readonly int s_data = "data".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
}

// A network object's data: prefab, position, owner, values by key hash and connections.
public partial class ZDO
{
    public ZDOID m_uid;
    internal bool m_valid;
    internal int m_sector = -1;
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; ZDOMan.instance?.UpdateSector(this); }
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type); else m_connections[type] = target;
    }
}

// All network objects of the world, by id and by sector of 64 m.
public partial class ZDOMan
{
    public static ZDOMan instance;
    public const float SectorSize = 64f;
    public const int SectorsWide = 128;
    internal static readonly HashSet<int> s_portalPrefabs = new HashSet<int>();
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsWide * SectorsWide];
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    // Ids asked for with RequestZDO that this peer does not hold.
    public readonly HashSet<ZDOID> m_requested = new HashSet<ZDOID>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_valid = true };
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetPosition(position);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    // Every peer shares this process's objects, so a missing one can only be remembered as asked for.
    public void RequestZDO(ZDOID id) { if (GetZDO(id) == null) m_requested.Add(id); }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        zdo.m_sector = -1;
        zdo.m_valid = false;
    }

    internal void UpdateSector(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        var pos = zdo.GetPosition();
        int x = Math.Clamp((int)Math.Floor(pos.x / SectorSize) + SectorsWide / 2, 0, SectorsWide - 1);
        int y = Math.Clamp((int)Math.Floor(pos.z / SectorSize) + SectorsWide / 2, 0, SectorsWide - 1);
        int sector = y * SectorsWide + x;
        if (sector == zdo.m_sector) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sector = sector;
    }

    public List<ZDO> GetPortalList()
    {
        var list = new List<ZDO>();
        foreach (var zdo in m_objectsByID.Values)
            if (s_portalPrefabs.Contains(zdo.GetPrefab())) list.Add(zdo);
        return list;
    }

    // The server's pairing: a portal whose partner is gone or retagged is freed, then free portals
    // with the same tag are connected two by two.
    public void ConnectPortals()
    {
        var portals = GetPortalList();
        foreach (var zdo in portals)
        {
            var other = GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (other == null || other.GetString(ZDOVars.s_tag) != zdo.GetString(ZDOVars.s_tag) ||
                other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != zdo.m_uid)
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }
        foreach (var zdo in portals)
        {
            if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            foreach (var other in portals)
            {
                if (other == zdo || !other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() ||
                    other.GetString(ZDOVars.s_tag) != zdo.GetString(ZDOVars.s_tag)) continue;
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
                other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
                break;
            }
        }
    }
}

// A connection to another peer.
public partial class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) { m_uid = uid; }
}

// The session: this peer's id, server or client, the connected peers; it makes the ZDOMan and ZRoutedRpc.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_nextUid = 1;
    public bool m_isServer = true;
    public bool m_isAdmin;
    // On a client the first peer is the server; on a server these are the clients.
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private long m_uid;
    private float m_portalTimer;

    private void Awake()
    {
        instance = this;
        m_uid = s_nextUid++;
        new ZDOMan(m_uid);
        ZRoutedRpc.instance = new ZRoutedRpc(m_uid);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZRoutedRpc.s_peers.Clear();
    }

    private void Update()
    {
        if (!m_isServer || ZDOMan.instance == null) return;
        m_portalTimer -= Time.deltaTime;
        if (m_portalTimer > 0f) return;
        m_portalTimer = 1f;
        ZDOMan.instance.ConnectPortals();
    }

    public long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];
}

// Prefabs by name and the live instance of each ZDO.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        foreach (var prefab in m_prefabs)
            if (prefab != null && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }

    public GameObject FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view.gameObject : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }
}

// A game object's link to its ZDO, made when the object wakes in the world, with RPCs by name.
public partial class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    private void Awake()
    {
        // A copy made by Instantiate starts with its own ZDO and handlers.
        m_zdo = null;
        m_functions = new Dictionary<int, Action<long, object[]>>();
        Init();
    }

    private void OnEnable() => Init();

    private void Init()
    {
        if (m_zdo != null || ZDOMan.instance == null || !gameObject.activeInHierarchy) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, PrefabHash(gameObject));
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // The owner keeps the ZDO's position with the object's.
    private void Update()
    {
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner() && m_zdo.GetPosition() != transform.position)
            m_zdo.SetPosition(transform.position);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    internal static int PrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)ZRoutedRpc.Copy(args[0]));

    // Every peer shares the one instance, so the call runs its handler here, sent by this peer.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        f(ZDOMan.instance != null ? ZDOMan.instance.GetSessionID() : 0L, parameters);
    }
}

// Binary data with the writes and reads the game uses.
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public int GetPos() => (int)m_stream.Position;
    public byte[] GetArray() => m_stream.ToArray();
}

// RPCs by name between peers. Every peer of this process has one (s_peers); a host or a test makes
// another with new ZRoutedRpc(id) to stand as the other end: it sees what reached it in m_received,
// answers through its own handlers and sends with InvokeRoutedRPC as that peer.
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public static readonly List<ZRoutedRpc> s_peers = new List<ZRoutedRpc>();

    public sealed class Received { public long m_sender; public string m_method; public object[] m_parameters; }

    public readonly long m_id;
    public readonly List<Received> m_received = new List<Received>();
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc(long id) { m_id = id; s_peers.Add(this); }

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)Copy(args[0]));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    // Everybody reaches every peer, this one included; an id reaches that peer only.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (var peer in s_peers.ToArray())
            if (targetPeerID == Everybody || peer.m_id == targetPeerID) peer.Handle(m_id, methodName, parameters);
    }

    private void Handle(long sender, string methodName, object[] parameters)
    {
        var copies = Array.ConvertAll(parameters, Copy);
        m_received.Add(new Received { m_sender = sender, m_method = methodName, m_parameters = copies });
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, copies);
    }

    // A package reaches each receiver as a fresh copy read from its start.
    internal static object Copy(object value) => value is ZPackage pkg ? new ZPackage(pkg.GetArray()) : value;
}
