// Stand-in for the game: the map (minimap and large map, pins, explored area, shared map data), map tables, switches and portals.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Version
{
    // Shared map data: 2 and on carry the explored area; 3 adds each pin's author.
    public enum SharedMap { V2 = 2, V3 = 3 }
}

public static partial class Splatform
{
    public readonly partial struct PlatformUserID
    {
        public readonly string m_userID;
        public PlatformUserID(string userID) { m_userID = userID; }
        public override string ToString() => m_userID ?? "";
    }
}

// Puts its text through the localization whenever it is enabled, from the text it woke with.
public partial class Localize : MonoBehaviour
{
    private string m_originalText;
    private void Awake() { var text = GetComponent<TMP_Text>(); if (text != null) m_originalText = text.text; }
    private void OnEnable()
    {
        var text = GetComponent<TMP_Text>();
        if (text != null && m_originalText != null && Localization.instance != null) text.text = Localization.instance.Localize(m_originalText);
    }
}

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }
    /// <summary>
    /// Only five icon types exist here. The game's pin type enum also has kinds such as death, bed
    /// and player markers, so a type read from shared data beyond these has no entry in m_icons,
    /// and GetSprite gives null for it.
    /// </summary>
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public Toggle m_publicPosition;
    public int m_textureSize = 128;
    public float m_pixelSize = 64f;
    public float m_smallZoom = 0.02f;
    public float m_showNamesZoom = 0.05f;
    public float m_exploreRadius = 100f;
    private float m_largeZoom = 0.1f;
    private GameObject m_pinNamePrefab;
    /// <summary>
    /// Pins are only kept in this list. This stub never makes an icon or a name object for them on
    /// either map, unlike the game's minimap, which draws each pin.
    /// </summary>
    private List<PinData> m_pins = new List<PinData>();
    /// <summary>
    /// The explored area is only a flag per map pixel. No fog texture is drawn from it here, unlike
    /// the game's map, which covers unexplored ground with fog.
    /// </summary>
    private bool[] m_explored;
    private readonly Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();

    public float LargeZoom => m_largeZoom;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        var canvas = new GameObject("map_canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(transform, false);
        m_mapImageSmall = MapImage("small_map", canvas.transform);
        var small = m_mapImageSmall.rectTransform;
        small.anchorMin = small.anchorMax = Vector2.one;
        small.pivot = Vector2.one;
        small.sizeDelta = new Vector2(256f, 256f);
        small.anchoredPosition = new Vector2(-20f, -20f);
        m_mapImageLarge = MapImage("large_map", canvas.transform);
        var large = m_mapImageLarge.rectTransform;
        large.anchorMin = Vector2.zero;
        large.anchorMax = Vector2.one;
        large.offsetMin = large.offsetMax = Vector2.zero;

        var check = new GameObject("public_position", typeof(RectTransform), typeof(Toggle));
        check.transform.SetParent(m_mapImageLarge.transform, false);
        var rt = (RectTransform)check.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
        rt.sizeDelta = new Vector2(200f, 30f);
        rt.anchoredPosition = new Vector2(20f, 20f);
        m_publicPosition = check.GetComponent<Toggle>();
        var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(check.transform, false);
        label.GetComponent<TMP_Text>().text = "Public position";
        label.AddComponent<Localize>();

        m_pinNamePrefab = new GameObject("pin_name", typeof(RectTransform));
        m_pinNamePrefab.SetActive(false);
        m_pinNamePrefab.transform.SetParent(transform, false);
        var pinText = new GameObject("text", typeof(RectTransform), typeof(TextMeshProUGUI));
        pinText.transform.SetParent(m_pinNamePrefab.transform, false);
        pinText.GetComponent<TMP_Text>().fontSize = 20f;

        foreach (PinType type in Enum.GetValues(typeof(PinType))) m_icons[type] = Icon(type);
        SetMapMode(m_mode);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private static RawImage MapImage(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(parent, false);
        return go.GetComponent<RawImage>();
    }

    // A 32 px icon per pin type, each its own colour, so the icons can be told apart.
    private static Sprite Icon(PinType type)
    {
        var tex = new Texture2D(32, 32) { name = "mapicon_" + type.ToString().ToLowerInvariant() };
        int n = (int)type;
        var c = new Color32((byte)(80 + 70 * (n % 3)), (byte)(80 + 50 * (n % 4)), (byte)(230 - 25 * n), 255);
        var px = new Color32[32 * 32];
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
                px[y * 32 + x] = (x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f) <= 14f * 14f ? c : new Color32(0, 0, 0, 0);
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) Explore(player.transform.position, m_exploreRadius);
        // The map key (not while a text field, menu or the inventory takes the keys); Escape closes the large map.
        if (Input.GetKeyDown(KeyCode.M) && Player.TakeInput()) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Escape)) SetMapMode(MapMode.Small);
        if (m_mode == MapMode.Large && Input.mouseScrollDelta.y != 0f)
            m_largeZoom = Mathf.Clamp(m_largeZoom * (Input.mouseScrollDelta.y > 0f ? 0.8f : 1.25f), 0.01f, 1f);
        // The maps centre on the player; the large one keeps its pixels square.
        Vector3 centre = player != null ? player.transform.position : Vector3.zero;
        float world = m_textureSize * m_pixelSize;
        float mx = centre.x / world + 0.5f, my = centre.z / world + 0.5f;
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom / 2f, my - m_smallZoom / 2f, m_smallZoom, m_smallZoom);
        var size = m_mapImageLarge.rectTransform.rect;
        float h = size.width > 0f ? m_largeZoom * size.height / size.width : m_largeZoom;
        m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom / 2f, my - h / 2f, m_largeZoom, h);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_mapImageSmall.gameObject.SetActive(mode == MapMode.Small);
        m_mapImageLarge.gameObject.SetActive(mode == MapMode.Large);
    }

    public void Explore(Vector3 p, float radius)
    {
        int cx = (int)Math.Floor(p.x / m_pixelSize) + m_textureSize / 2, cy = (int)Math.Floor(p.z / m_pixelSize) + m_textureSize / 2;
        int r = (int)Math.Ceiling(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                    m_explored[y * m_textureSize + x] = true;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private Sprite GetSprite(PinType type) => m_icons.TryGetValue(type, out var sprite) ? sprite : null;

    // Shared map data: version, explored area, then the saved pins (own pins under the local player's id),
    // merged with the pins of the old data that are not on this map.
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        var explored = (bool[])m_explored.Clone();
        var pins = new List<PinData>();
        foreach (var pin in m_pins)
            if (pin.m_save)
                pins.Add(new PinData { m_pos = pin.m_pos, m_type = pin.m_type, m_name = pin.m_name, m_checked = pin.m_checked,
                    m_ownerID = pin.m_ownerID == 0L ? me : pin.m_ownerID, m_author = pin.m_author });
        if (oldMapData != null)
        {
            var old = new ZPackage(oldMapData);
            var version = (Version.SharedMap)old.ReadInt();
            var oldExplored = ReadExploredArray(old, version);
            if (oldExplored != null)
            {
                for (int i = 0; i < explored.Length; i++) explored[i] |= oldExplored[i];
                foreach (var pin in ReadPins(old, version))
                    if (!pins.Exists(p => p.m_ownerID == pin.m_ownerID && (p.m_pos - pin.m_pos).sqrMagnitude <= 1f)) pins.Add(pin);
            }
        }
        var pkg = new ZPackage();
        pkg.Write((int)Version.SharedMap.V3);
        pkg.Write(m_textureSize);
        foreach (bool e in explored) pkg.Write(e);
        pkg.Write(pins.Count);
        foreach (var pin in pins)
        {
            pkg.Write(pin.m_ownerID);
            pkg.Write(pin.m_name);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write(pin.m_author.ToString());
        }
        return pkg.GetArray();
    }

    // Adds the explored area and the pins this map lacks (none within 1 m); true when anything was new.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSharedMapData(byte[] dataArray)
    {
        var pkg = new ZPackage(dataArray);
        var version = (Version.SharedMap)pkg.ReadInt();
        var explored = ReadExploredArray(pkg, version);
        if (explored == null) return false;
        bool changed = false;
        for (int i = 0; i < m_explored.Length; i++)
            if (explored[i] && !m_explored[i]) { m_explored[i] = true; changed = true; }
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var pin in ReadPins(pkg, version))
        {
            if (m_pins.Exists(p => (p.m_pos - pin.m_pos).sqrMagnitude <= 1f)) continue;
            AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID == me ? 0L : pin.m_ownerID, pin.m_author);
            changed = true;
        }
        return changed;
    }

    // The explored area as written by GetSharedMapData; null when it is not this map's size.
    private List<bool> ReadExploredArray(ZPackage pkg, Version.SharedMap version)
    {
        if ((int)version < 2) return null;
        int size = pkg.ReadInt();
        if (size != m_textureSize) return null;
        var list = new List<bool>(size * size);
        for (int i = 0; i < size * size; i++) list.Add(pkg.ReadBool());
        return list;
    }

    private static List<PinData> ReadPins(ZPackage pkg, Version.SharedMap version)
    {
        var pins = new List<PinData>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            pins.Add(new PinData
            {
                m_ownerID = pkg.ReadLong(), m_name = pkg.ReadString(), m_pos = pkg.ReadVector3(), m_type = (PinType)pkg.ReadInt(),
                m_checked = pkg.ReadBool(), m_save = true,
                m_author = new Splatform.PlatformUserID((int)version >= 3 ? pkg.ReadString() : "")
            });
        return pins;
    }
}

// A thing to use: its callbacks are set by the object it belongs to (a map table's read and write).
public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public Func<Switch, Humanoid, bool> m_onUse;
    public Func<string> m_onHover;
    public string m_name = "";
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character);

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
}

// A cartography table: reading adds its stored map to the player's, writing stores the player's map in it.
public partial class MapTable : MonoBehaviour
{
    public string m_name = "Map table";
    public Switch m_readSwitch;
    public Switch m_writeSwitch;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<ZPackage>("MapData", RPC_MapData);
        Wire();
    }

    private void Start() => Wire();

    private void Wire()
    {
        // Without switches set, the first two Switch children are read and write.
        var found = GetComponentsInChildren<Switch>(true);
        if (m_readSwitch == null && found.Length > 0) m_readSwitch = found[0];
        if (m_writeSwitch == null && found.Length > 1) m_writeSwitch = found[1];
        if (m_readSwitch != null) { m_readSwitch.m_onUse = OnRead; m_readSwitch.m_onHover = GetReadHoverText; }
        if (m_writeSwitch != null) { m_writeSwitch.m_onUse = OnWrite; m_writeSwitch.m_onHover = GetWriteHoverText; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetReadHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Read map");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetWriteHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Record map");

    private bool OnRead(Switch caller, Humanoid user)
    {
        if (m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_data);
        if (data == null) return false;
        Minimap.instance.AddSharedMapData(Utils.Decompress(data));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnWrite(Switch caller, Humanoid user)
    {
        if (m_nview == null || !m_nview.IsValid() || Minimap.instance == null) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        byte[] old = m_nview.GetZDO().GetByteArray(ZDOVars.s_data);
        byte[] table = old != null ? Utils.Decompress(old) : null;
        if (table != null) Minimap.instance.AddSharedMapData(table); // the table's markers join the player's map first
        byte[] data = Minimap.instance.GetSharedMapData(table);
        m_nview.InvokeRPC("MapData", new ZPackage(Utils.Compress(data)));
        return true;
    }

    private void RPC_MapData(long sender, ZPackage pkg) => m_nview.GetZDO().Set(ZDOVars.s_data, pkg.GetArray());
}

// A portal: its tag lives in its ZDO, the server pairs it with another of the same tag.
public partial class TeleportWorld : MonoBehaviour, Hoverable
{
    public string m_name = "Portal";
    public bool m_allowAllItems;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDOMan.s_portalPrefabs.Add(ZNetView.PrefabHash(gameObject));
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";
    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string tag = GetText();
        return Localization.instance.Localize(m_name + " \"" + (tag == "" ? "(no tag)" : tag) + "\"\n[<color=yellow><b>$KEY_Use</b></color>] Set tag");
    }

    public string GetHoverName() => m_name;
}

public static partial class World
{
    // A portal with a tag; the server pairs portals of the same tag within a second.
    public static TeleportWorld AddPortal(Vector3 pos, string tag)
    {
        var go = new GameObject("portal");
        go.transform.position = pos;
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = new Vector3(3f, 3f, 0.5f);
        var portal = go.AddComponent<TeleportWorld>();
        portal.SetText(tag);
        return portal;
    }

    // A map table piece (set its creator with Piece.SetCreator) with its read and write switches, each a box to aim at and use.
    public static MapTable AddMapTable(Vector3 pos)
    {
        var go = new GameObject("map_table");
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "Map table";
        Switch Part(string name, float x)
        {
            var part = new GameObject(name);
            part.layer = LayerMask.NameToLayer("piece");
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = new Vector3(x, 1f, 0f);
            part.AddComponent<BoxCollider>().size = new Vector3(0.9f, 1f, 1f);
            return part.AddComponent<Switch>();
        }
        var read = Part("read", -0.5f);
        var write = Part("write", 0.5f);
        var table = go.AddComponent<MapTable>();
        table.m_readSwitch = read;
        table.m_writeSwitch = write;
        return table;
    }
}
