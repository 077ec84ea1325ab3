using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorseSense;

// Map layers for wards & crafting stations and for portals, drawn over the large map. Each layer has a
// toggle stacked above the Public position checkbox, and the data behind them is rescanned every few
// seconds. Wards are tinted by access and enabled state; portals without a connection get their own
// colour, and connected pairs are joined by a line.
internal class MapLayers : MonoBehaviour
{
    private const float RescanInterval = 3f;
    private const int SectorsPerFrame = 20000;
    private const float LineWidth = 2f;
    private const float DotSize = 10f;
    private const float FillAlpha = 0.12f;

    private static readonly Color StationColor = new(Ui.GoldColor.r, Ui.GoldColor.g, Ui.GoldColor.b, 0.85f);
    private static readonly Color WardYoursColor = Ui.Alpha(Ui.GoodColor, 0.9f);
    private static readonly Color WardOtherColor = Ui.Alpha(Ui.BadColor, 0.9f);
    private static readonly Color WardOffColor = new(0.75f, 0.75f, 0.75f, 0.6f);
    private static readonly Color PortalColor = new(1f, 1f, 1f, 0.85f);
    private static readonly Color UnpairedColor = Ui.Alpha(Ui.WarnColor, 0.95f);

    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors =
        AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
    private static readonly AccessTools.FieldRef<Minimap, GameObject> PinNamePrefab =
        AccessTools.FieldRefAccess<Minimap, GameObject>("m_pinNamePrefab");

    /// <summary>
    /// Must stay in ascending order, because RingFor takes the first size that fits.
    /// </summary>
    private static readonly int[] RingSizes = { 32, 64, 128, 256, 512 };

    // Ward and station radii read off the prefabs, keyed by prefab hash.
    private readonly Dictionary<int, float> _wardPrefabs = new();
    private readonly Dictionary<int, float> _stationPrefabs = new();

    private enum AreaKind { Station, WardYours, WardOther, WardOff }
    private struct Area
    {
        public Vector3 Pos;
        public float Radius;
        public AreaKind Kind;
    }

    private struct Portal
    {
        public Vector3 Pos;
        public string Tag;
        public bool Paired;
        public bool TargetKnown;
        public Vector3 Target;
        public bool DrawLine; // false when the other end of the pair also shows one, so pairs aren't drawn twice
    }

    private bool _prefabsRead;
    private bool _scanning;
    private float _timer; // 0 so there is something to show the moment the map opens

    private Minimap _map;
    private RectTransform _root;
    private Toggle _wardToggle;
    private Toggle _portalToggle;
    private Texture2D[] _ringTextures; // one outlined circle per marker size
    private Texture2D _disc;
    private TMP_Text _pinFont;

    private List<Area> _areas = new();
    private List<Portal> _portals = new();

    private readonly List<RawImage> _rings = new();
    private readonly List<RawImage> _fills = new();
    private readonly List<RawImage> _lines = new();
    private readonly List<RawImage> _dots = new();
    private readonly List<TMP_Text> _labels = new();

    private void Update()
    {
        _map = Minimap.instance;
        var onMap = _map != null && _map.m_mode == Minimap.MapMode.Large && Player.m_localPlayer != null
                    && ZDOMan.instance is not null;
        if (onMap) EnsureUi();

        // Turning both layers off hides the root, but the toggles are not under it and stay
        // visible.
        var show = onMap && (Plugin.MapWards.Value || Plugin.MapPortals.Value);
        if (_root != null) _root.gameObject.SetActive(show);
        if (!show) return;

        _timer -= Time.deltaTime;
        // Only one scan runs at a time. The timer restarts when a scan starts, not when it ends.
        if (_scanning || _timer > 0f) return;
        _timer = RescanInterval;
        StartCoroutine(Scan());
    }

    private void LateUpdate()
    {
        // Draws only while Update has left the root active.
        if (_root == null || !_root.gameObject.activeSelf || _map == null) return;

        SyncToggle(_wardToggle, Plugin.MapWards.Value);
        SyncToggle(_portalToggle, Plugin.MapPortals.Value);
        Draw();
    }

    // Disabling the component hides the layer and the toggle rows with it.
    private void OnDisable()
    {
        _scanning = false; // a half-finished scan left set blocks every scan after this one
        if (_root != null) _root.gameObject.SetActive(false);
        if (_wardToggle != null) _wardToggle.gameObject.SetActive(false);
        if (_portalToggle != null) _portalToggle.gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        if (_wardToggle != null) _wardToggle.gameObject.SetActive(true);
        if (_portalToggle != null) _portalToggle.gameObject.SetActive(true);
    }

    private void OnDestroy()
    {
        if (_root != null) Destroy(_root.gameObject);
        if (_wardToggle != null) Destroy(_wardToggle.gameObject);
        if (_portalToggle != null) Destroy(_portalToggle.gameObject);
        if (_ringTextures != null)
            foreach (var t in _ringTextures) Destroy(t);
        if (_disc != null) Destroy(_disc);
    }

    private void ReadPrefabs()
    {
        if (_prefabsRead || ZNetScene.instance == null) return;
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            // Keyed by the same hash that AddArea gets back from zdo.GetPrefab().
            var hash = prefab.name.GetStableHashCode();
            var area = prefab.GetComponent<PrivateArea>();
            // Only wards owned by the Players faction count as wards.
            if (area != null && area.m_ownerFaction == Character.Faction.Players)
                _wardPrefabs[hash] = area.m_radius;
            var station = prefab.GetComponent<CraftingStation>();
            // Stations with no build range are never listed, so they draw nothing.
            if (station != null && station.m_rangeBuild > 0f) _stationPrefabs[hash] = station.m_rangeBuild;
        }
        _prefabsRead = true;
    }

    private IEnumerator Scan()
    {
        ReadPrefabs();
        if (!_prefabsRead) yield break; // ZNetScene isn't up yet; read again on the next pass
        _scanning = true;

        var areas = new List<Area>();
        var portals = new List<Portal>();

        if (Plugin.MapWards.Value)
        {
            var me = Player.m_localPlayer.GetPlayerID();
            for (int i = 0; ; )
            {
                // Leaving mid-scan clears _scanning and keeps the previous _areas and _portals,
                // since the swap at the end is never reached.
                if (ZDOMan.instance == null || Player.m_localPlayer == null) { _scanning = false; yield break; }
                // The sector array is fetched again after every yield rather than held across
                // frames. Once i reaches its current length the loop ends.
                var sectors = Sectors(ZDOMan.instance);
                if (sectors == null || i >= sectors.Length) break;
                // Sectors are scanned in batches of SectorsPerFrame per frame, so 100000 sectors
                // take five frames; the pass yields after each batch.
                var end = Mathf.Min(i + SectorsPerFrame, sectors.Length);
                for (; i < end; i++)
                {
                    var sector = sectors[i];
                    if (sector == null) continue;
                    foreach (var zdo in sector) AddArea(zdo, me, areas);
                }
                yield return null;
            }
        }

        if (Plugin.MapPortals.Value && ZDOMan.instance != null)
        {
            var drawn = new HashSet<ZDOID>(); // a paired portal is in each other's list too; draw the line once
            foreach (var zdo in ZDOMan.instance.GetPortalList())
            {
                if (!zdo.IsValid()) continue;
                // A portal with no tag gets an empty string and shows no label.
                var portal = new Portal { Pos = zdo.GetPosition(), Tag = zdo.GetString(ZDOVars.s_tag, "") };
                var other = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (!other.IsNone()) // the other end may not be loaded, in which case the line is left out
                {
                    portal.Paired = true;
                    var otherZdo = ZDOMan.instance.GetZDO(other);
                    if (otherZdo != null)
                    {
                        portal.TargetKnown = true;
                        portal.Target = otherZdo.GetPosition();
                        // The first end of a pair to be seen draws the line. The second finds its
                        // partner already in drawn and skips it.
                        portal.DrawLine = !drawn.Contains(other);
                    }
                }
                // Every portal is recorded, paired or not, so its partner can tell whether the
                // line is already taken.
                drawn.Add(zdo.m_uid);
                portals.Add(portal);
            }
        }

        // The finished lists replace the old ones whole, so Draw never reads a half-filled list. A
        // layer that is switched off ends up with an empty list.
        _areas = areas;
        _portals = portals;
        _scanning = false;
    }

    private void AddArea(ZDO zdo, long me, List<Area> areas)
    {
        var prefab = zdo.GetPrefab();
        if (_wardPrefabs.TryGetValue(prefab, out var wardRadius))
        {
            AreaKind kind;
            // A ward with no enabled flag reads as off. Off wards are WardOff whatever the
            // player's access.
            if (!zdo.GetBool(ZDOVars.s_enabled, false)) kind = AreaKind.WardOff;
            else kind = HasAccess(zdo, me) ? AreaKind.WardYours : AreaKind.WardOther;
            areas.Add(new Area { Pos = zdo.GetPosition(), Radius = wardRadius, Kind = kind });
        }
        else if (_stationPrefabs.TryGetValue(prefab, out var stationRadius))
        {
            // The range depends on which upgrade tier the station is at, which lives on the instance.
            var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            var station = instance != null ? instance.GetComponent<CraftingStation>() : null;
            // Without a loaded instance, the prefab's base build range stands.
            if (station != null) stationRadius = station.GetStationBuildRange();
            areas.Add(new Area { Pos = zdo.GetPosition(), Radius = stationRadius, Kind = AreaKind.Station });
        }
    }

    // Mirrors PrivateArea.CheckAccess for the local player: the creator, or anyone on the permitted list.
    private static bool HasAccess(ZDO zdo, long me)
    {
        if (zdo.GetLong(ZDOVars.s_creator, 0L) == me) return true;
        var count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == me) return true;
        return false;
    }

    // The layer is a full-size child of the large map image, with marks placed in its local coordinates.
    private void EnsureUi()
    {
        if (_root == null)
        {
            // The pooled marks were children of the lost root, so the lists are emptied and Get
            // builds new ones under the new root.
            _rings.Clear(); _fills.Clear(); _lines.Clear(); _dots.Clear(); _labels.Clear();
            _pinFont = null;
            var surface = _map.m_mapImageLarge;

            // Clipped to the map image, since rings and lines reach past its edges.
            var go = new GameObject("NorseSense_MapLayers", typeof(RectTransform), typeof(RectMask2D));
            _root = (RectTransform)go.transform;
            _root.SetParent(surface.transform, false);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = _root.offsetMax = Vector2.zero;
            // Textures are not tied to the root and are only made once.
            if (_ringTextures == null) MakeTextures();
        }

        if (_wardToggle == null)
            _wardToggle = MakeToggle("Wards and stations", 1, v => Plugin.MapWards.Value = v);
        if (_portalToggle == null)
            _portalToggle = MakeToggle("Portals", 2, v => Plugin.MapPortals.Value = v);
    }

    // A copy of the Public position checkbox stacked above it, with its own label (the Localize component
    // goes, since it would rewrite the label back to the checkbox's text). Without the checkbox there is
    // no toggle.
    private Toggle MakeToggle(string label, int slot, UnityEngine.Events.UnityAction<bool> onChange)
    {
        var original = _map.m_publicPosition;
        if (original == null) return null;

        var go = Instantiate(original.gameObject, original.transform.parent);
        go.name = "NorseSense_MapToggle_" + slot;
        var toggle = go.GetComponent<Toggle>();
        toggle.onValueChanged = new Toggle.ToggleEvent(); // drops the listeners copied from the original
        // Set without notify, so the initial value does not run the listener and write the config
        // back.
        toggle.SetIsOnWithoutNotify(slot == 1 ? Plugin.MapWards.Value : Plugin.MapPortals.Value);
        toggle.onValueChanged.AddListener(onChange);
        foreach (var text in go.GetComponentsInChildren<TMP_Text>(true))
        {
            foreach (var component in text.GetComponents<MonoBehaviour>())
                if (component != null && component.GetType().Name == "Localize") Destroy(component);
            text.text = label;
        }

        var rt = (RectTransform)go.transform;
        var source = (RectTransform)original.transform;
        // Slot 1 sits 1.15 checkbox heights above the original and slot 2 sits 2.3 above, leaving
        // a gap of 0.15 heights between rows.
        rt.anchoredPosition = source.anchoredPosition + new Vector2(0f, source.rect.height * 1.15f * slot);
        return toggle;
    }

    private static void SyncToggle(Toggle toggle, bool value)
    {
        // Set without notify, so following the config does not fire onChange and write the value
        // back.
        if (toggle != null && toggle.isOn != value) toggle.SetIsOnWithoutNotify(value);
    }

    // Outlined circles in a few sizes; each ring uses the smallest one at least as large as it is drawn.
    private void MakeTextures()
    {
        _ringTextures = new Texture2D[RingSizes.Length];
        for (int i = 0; i < RingSizes.Length; i++) _ringTextures[i] = Circle(RingSizes[i], true);
        _disc = Circle(64, false);
    }

    // Anti-aliased in the alpha channel only, coloured entirely per request - black anti-aliasing edges would
    // bleed through the fill's tint.
    private static Texture2D Circle(int size, bool ring)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "NorseSense_MapCircle"
        };
        var px = new Color32[size * size];
        // The centre lies between pixels, e.g. 15.5 for size 32, so the circle is symmetric on
        // both axes.
        var centre = (size - 1) * 0.5f;
        // One pixel is kept free at the edge: size 32 gives radius 15.
        var radius = size * 0.5f - 1f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var d = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
                // A ring is opaque within 0.5 px of radius - 1 and fades out by 1.5 px. For size
                // 32 that is full at d 13.5 to 14.5 and gone at 12.5 and 15.5. A disc is full up
                // to radius + 0.5 and fades over the next pixel.
                var a = ring ? Mathf.Clamp01(1f - Mathf.Abs(d - (radius - 1f)) + 0.5f)
                             : Mathf.Clamp01(radius - d + 0.5f);
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        tex.SetPixels32(px);
        tex.Apply(false);
        return tex;
    }

    private void Draw()
    {
        var uv = _map.m_mapImageLarge.uvRect;
        var rect = _root.rect;
        var worldSize = _map.m_textureSize * _map.m_pixelSize;
        // If the rect is 1000 wide, uv.width is 0.1 and worldSize is 20000, this gives 1000 / 2000
        // = 0.5 px per metre.
        var px = rect.width / (uv.width * worldSize); // local map pixels per world metre at this zoom
        var showTags = _map.LargeZoom < _map.m_showNamesZoom;

        int r = 0, f = 0, l = 0, d = 0, t = 0;
        if (Plugin.MapWards.Value)
            foreach (var area in _areas)
            {
                var center = ToLocal(area.Pos, uv, rect, worldSize);
                var diameter = area.Radius * 2f * px;
                // Rings under 3 px are skipped. A 32 m radius at 0.04 px per metre is only 2.56 px
                // across.
                if (diameter < 3f) continue;
                // The radius is the margin, so a ring whose centre is off the surface but whose
                // edge reaches in is still drawn.
                if (!Visible(center, diameter * 0.5f, rect)) continue;
                var color = ColorOf(area.Kind);
                // Only enabled wards get a fill. Stations and disabled wards are outlines alone.
                if (area.Kind == AreaKind.WardYours || area.Kind == AreaKind.WardOther)
                    Place(Get(_fills, f++, _disc), center, diameter, new Color(color.r, color.g, color.b, FillAlpha));
                var ring = Get(_rings, r++, RingFor(diameter));
                // Get sets the texture only when it creates a mark. A pooled ring may hold another
                // size, so the texture is set again every frame.
                ring.texture = RingFor(diameter);
                Place(ring, center, diameter, color);
            }

        if (Plugin.MapPortals.Value)
            foreach (var portal in _portals)
            {
                var center = ToLocal(portal.Pos, uv, rect, worldSize);
                if (portal.TargetKnown && portal.DrawLine)
                {
                    var to = ToLocal(portal.Target, uv, rect, worldSize);
                    // The box test can pass lines that only come near a corner. The RectMask2D on
                    // the root clips what lies outside.
                    if (Visible(center, 0f, rect) || Visible(to, 0f, rect) || Crosses(center, to, rect))
                        PlaceLine(Get(_lines, l++, Texture2D.whiteTexture), center, to, PortalColor);
                }
                // The line is placed before this check, so a portal off the surface still shows
                // its line.
                if (!Visible(center, DotSize, rect)) continue;
                Place(Get(_dots, d++, _disc), center, DotSize, portal.Paired ? PortalColor : UnpairedColor);
                if (showTags && !string.IsNullOrEmpty(portal.Tag))
                {
                    var label = GetLabel(t++);
                    // Without a pin font there are no labels. The dot is still drawn.
                    if (label == null) continue;
                    label.text = portal.Tag;
                    label.color = portal.Paired ? Color.white : UnpairedColor;
                    // The tag hangs below the marker rather than on top of it.
                    label.rectTransform.anchoredPosition = center + new Vector2(0f, -12f);
                }
            }

        // Marks beyond what this frame used are hidden but kept for reuse.
        Hide(_rings, r); Hide(_fills, f); Hide(_lines, l); Hide(_dots, d);
        for (int i = t; i < _labels.Count; i++)
            if (_labels[i] != null && _labels[i].gameObject.activeSelf) _labels[i].gameObject.SetActive(false);
    }

    private static Color ColorOf(AreaKind kind) => kind switch
    {
        AreaKind.WardYours => WardYoursColor,
        AreaKind.WardOther => WardOtherColor,
        AreaKind.WardOff => WardOffColor,
        _ => StationColor
    };

    private Texture2D RingFor(float diameter)
    {
        for (int i = 0; i < RingSizes.Length; i++)
            if (RingSizes[i] >= diameter) return _ringTextures[i];
        return _ringTextures[RingSizes.Length - 1];
    }

    // World x and z scaled by the world size into [0, 1] map coordinates, then into the visible part of the
    // map that the uvRect selects.
    private static Vector2 ToLocal(Vector3 world, Rect uv, Rect rect, float worldSize)
    {
        // The world origin is the map centre. With worldSize 20000, x = 5000 gives mapX 0.75. With
        // uv.x 0.7 and uv.width 0.1 that lands halfway across the rect.
        var mapX = world.x / worldSize + 0.5f;
        var mapY = world.z / worldSize + 0.5f;
        return new Vector2((mapX - uv.x) / uv.width * rect.width, (mapY - uv.y) / uv.height * rect.height);
    }

    private static bool Visible(Vector2 p, float margin, Rect rect) =>
        p.x >= -margin && p.y >= -margin && p.x <= rect.width + margin && p.y <= rect.height + margin;

    // Whether the bounding box of a line overlaps the surface, for lines whose ends are both off it.
    private static bool Crosses(Vector2 a, Vector2 b, Rect rect) =>
        Mathf.Max(a.x, b.x) >= 0f && Mathf.Min(a.x, b.x) <= rect.width &&
        Mathf.Max(a.y, b.y) >= 0f && Mathf.Min(a.y, b.y) <= rect.height;

    private RawImage Get(List<RawImage> pool, int index, Texture texture)
    {
        while (pool.Count <= index)
        {
            var go = new GameObject("NorseSense_MapMark", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(_root, false);
            var image = go.GetComponent<RawImage>();
            image.raycastTarget = false;
            image.texture = texture;
            var rt = image.rectTransform;
            // Anchored at the bottom-left corner, so anchoredPosition counts from the same origin
            // that ToLocal uses.
            rt.anchorMin = rt.anchorMax = Vector2.zero; // sizes in the surface's own pixels
            pool.Add(image);
        }
        var pooled = pool[index];
        if (!pooled.gameObject.activeSelf) pooled.gameObject.SetActive(true);
        return pooled;
    }

    private TMP_Text GetLabel(int index)
    {
        while (_labels.Count <= index)
        {
            var font = PinNameFont();
            if (font == null) return null;
            var go = new GameObject("NorseSense_PortalTag", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(_root, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            text.font = font.font;
            text.fontSharedMaterial = font.fontSharedMaterial;
            text.fontSize = Mathf.Max(14f, font.fontSize * 0.85f);
            text.alignment = TextAlignmentOptions.Top; // with a top pivot, the anchored point is the top edge
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.raycastTarget = false;

            var rt = text.rectTransform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(200f, 30f);
            _labels.Add(text);
        }
        var label = _labels[index];
        if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        return label;
    }

    // The font of the map's own pin names, taken off the pin name prefab.
    private TMP_Text PinNameFont()
    {
        if (_pinFont != null) return _pinFont;
        var prefab = PinNamePrefab(_map);
        _pinFont = prefab != null ? prefab.GetComponentInChildren<TMP_Text>(true) : null;
        return _pinFont;
    }

    private static void Place(RawImage image, Vector2 center, float size, Color color)
    {
        var rt = image.rectTransform;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.localRotation = Quaternion.identity;
        rt.anchoredPosition = center;
        rt.sizeDelta = new Vector2(size, size);
        image.color = color;
    }

    // A bar pivoted at its left centre, so its local x axis runs along the line from the anchored point.
    private static void PlaceLine(RawImage image, Vector2 from, Vector2 to, Color color)
    {
        var rt = image.rectTransform;
        var delta = to - from;
        rt.pivot = new Vector2(0f, 0.5f);
        rt.anchoredPosition = from;
        rt.sizeDelta = new Vector2(delta.magnitude, LineWidth);
        // The angle comes from the direction: delta (0, 10) rotates the bar by 90 degrees.
        rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        image.color = color;
    }

    private static void Hide(List<RawImage> pool, int used)
    {
        for (int i = used; i < pool.Count; i++)
            if (pool[i] != null && pool[i].gameObject.activeSelf) pool[i].gameObject.SetActive(false);
    }
}
