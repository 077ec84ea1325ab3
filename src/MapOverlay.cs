/*
 * Paints a square texture of spawn classifications centred on the local player and overlays it on
 * both the small and large map. Update decides visibility from the view mode, the config and the
 * game singletons, builds the overlay images on first need, and starts a Scan coroutine when the
 * refresh timer runs out or the player moves away. Scan classifies grid cells over several frames,
 * then uploads the pixels and publishes the new origin and size in the same step. LateUpdate uses
 * those values each frame to place the texture over the map's visible window. The _scanning flag
 * keeps a second scan from starting while one runs.
 */
namespace NorseSense;

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Spawn overlay for the map: one texture covering a square around the player, shown through a
/// RawImage inside a RectMask2D so it clips to the frame of the small minimap and the large map alike.
/// </summary>
internal class MapOverlay : MonoBehaviour
{
  /// <summary>
  /// Seconds between rescans while the player stays within 16 units of the last scan centre.
  /// </summary>
  private const float RefreshInterval = 5f;
  // Grid cells classified per frame before the scan yields.
  private const int CellsPerFrame = 1500;

  // Semi-transparent map tints, not saturated next to the base map so the terrain shows through.
  private static readonly Color32 ProtectedPixel = (Color32)Ui.Alpha(Ui.GoodColor, 0.5f);
  private static readonly Color32 ExposedPixel = (Color32)Ui.Alpha(Ui.BadColor, 0.65f);
  private static readonly Color32 SteepPixel = (Color32)Ui.Alpha(Ui.WarnColor, 0.35f);
  private static readonly Color32 RaidOnlyPixel = (Color32)Ui.Alpha(Ui.WarnColor, 0.6f);
  private static readonly Color32 WaterPixel = new(205, 205, 205, 40);
  private static readonly Color32 ClearPixel = new(0, 0, 0, 0);

  private Texture2D _texture;
  private bool _visible;
  private RawImage _small, _large;
  private Minimap _map;
  private float _originX, _originZ, _size;
  /// <summary>
  /// Set while a Scan coroutine runs; OnDisable also clears it together with visibility.
  /// </summary>
  private bool _scanning;
  private float _timer;
  private Vector3 _scanCenter;

  private void Update()
  {
    Player player = Player.m_localPlayer;
    _map = Minimap.instance;
    bool show = BaseView.Mode == ViewMode.Spawns && Plugin.ShowOnMap.Value &&
                player != null && _map != null && ZoneSystem.instance != null;
    // The images are only enabled or disabled when visibility actually changes.
    if (show != _visible)
    {
      _visible = show;
      if (_small != null) _small.enabled = show;
      if (_large != null) _large.enabled = show;
    }
    if (!show) return;
    EnsureImages();
    // The timer keeps counting down during a scan, so if a scan takes longer than the interval,
    // the next one starts as soon as it finishes.
    _timer -= Time.deltaTime;
    if (_scanning) return;
    // For example, with 2 seconds left on the timer, moving 17 units from the last centre starts a
    // rescan at once.
    if (_timer <= 0f || Utils.DistanceXZ(player.transform.position, _scanCenter) > 16f)
    {
      _timer = RefreshInterval;
      StartCoroutine(Scan(player.transform.position));
    }
  }

  private void LateUpdate()
  {
    // Realign every frame: the map images' uvRect changes as the maps pan and zoom.
    if (!_visible || _map == null || _texture == null || _size <= 0f) return;
    Align(_small, _map.m_mapImageSmall);
    Align(_large, _map.m_mapImageLarge);
  }

  private void OnDisable()
  {
    _scanning = false;
    _visible = false;
    if (_small != null) _small.enabled = false;
    if (_large != null) _large.enabled = false;
  }

  private void EnsureImages()
  {
    if (_small == null) _small = CreateImage(_map.m_mapImageSmall);
    if (_large == null) _large = CreateImage(_map.m_mapImageLarge);
  }

  private RawImage CreateImage(RawImage mapImage)
  {
    RectTransform parent = new GameObject("NorseSense_SpawnMask",
      typeof(RectTransform), typeof(RectMask2D)).transform as RectTransform;
    // The mask is stretched over the whole map image, so the overlay is clipped at the map's
    // frame.
    parent.SetParent(mapImage.transform, false);
    parent.anchorMin = Vector2.zero;
    parent.anchorMax = Vector2.one;
    parent.offsetMin = parent.offsetMax = Vector2.zero;
    GameObject go = new GameObject("NorseSense_SpawnOverlay",
      typeof(RectTransform), typeof(RawImage));
    go.transform.SetParent(parent, false);
    RawImage image = go.GetComponent<RawImage>();
    image.raycastTarget = false;
    image.texture = _texture;
    // The image stays hidden until the first scan has created the texture.
    image.enabled = _texture != null;
    return image;
  }

  /// <summary>
  /// Turns the overlay's world square into anchors relative to the map's visible uv window. For
  /// example, with world 1000 and _originX -100, minX is 0.4; with uv.x 0.3 and width 0.2, the left
  /// anchor is 0.5, the middle of the visible map.
  /// </summary>
  private void Align(RawImage image, RawImage mapImage)
  {
    if (image == null || mapImage == null) return;
    image.enabled = _texture != null;
    if (!image.enabled) return;
    float world = _map.m_textureSize * _map.m_pixelSize;
    Rect uv = mapImage.uvRect;
    float minX = _originX / world + 0.5f;
    float minZ = _originZ / world + 0.5f;
    float uvSize = _size / world;
    RectTransform rect = image.rectTransform;
    rect.anchorMin = new Vector2((minX - uv.x) / uv.width, (minZ - uv.y) / uv.height);
    rect.anchorMax = new Vector2((minX + uvSize - uv.x) / uv.width, (minZ + uvSize - uv.y) / uv.height);
    rect.offsetMin = rect.offsetMax = Vector2.zero;
  }

  private IEnumerator Scan(Vector3 center)
  {
    List<RandomEvent> raids = SpawnRules.UnlockedRaids(Player.m_localPlayer);
    _scanning = true;
    _scanCenter = center;
    float cell = Mathf.Max(2f, Plugin.OverlayCellSize.Value);
    float radius = Plugin.MapOverlayRadius.Value;
    // For example, radius 200 and cell 4 give 100 cells per side, clamped to the range 8 to 256.
    int n = Mathf.Clamp(Mathf.CeilToInt(radius * 2f / cell), 8, 256);
    // The origin is snapped to multiples of cell, then shifted back by half the grid, using
    // integer division.
    float originX = Mathf.Floor(center.x / cell) * cell - (n / 2) * cell;
    float originZ = Mathf.Floor(center.z / cell) * cell - (n / 2) * cell;
    Color32[] pixels = new Color32[n * n];
    int done = 0, safe = 0;
    for (int z = 0; z < n; z++)
    {
      for (int x = 0; x < n; x++)
      {
        // If the world or the player disappears during the scan, it stops and the texture keeps
        // its previous result.
        if (ZoneSystem.instance == null || Player.m_localPlayer == null)
        {
          _scanning = false;
          yield break;
        }
        // Classify takes the point by ref, and each cell builds a fresh point.
        Vector3 point = new Vector3(originX + (x + 0.5f) * cell, center.y, originZ + (z + 0.5f) * cell);
        Color32 color = ClearPixel;
        // Cells outside the radius stay clear, so the visible overlay is a disc inside the square
        // texture.
        if (Utils.DistanceXZ(point, center) <= radius)
        {
          switch (SpawnRules.Classify(ref point, raids))
          {
            case SpawnCell.Protected: color = ProtectedPixel; safe++; break;
            case SpawnCell.Exposed: color = ExposedPixel; break;
            case SpawnCell.Steep: color = SteepPixel; break;
            case SpawnCell.Water: color = WaterPixel; break;
            case SpawnCell.RaidOnly: color = RaidOnlyPixel; break;
          }
        }
        pixels[z * n + x] = color;
        // Yields every 1500 cells; a 100 by 100 grid takes about seven frames.
        if (++done % CellsPerFrame == 0) yield return null;
      }
    }
    // When no cell is protected, the whole overlay is cleared.
    if (safe == 0)
    {
      for (int i = 0; i < pixels.Length; i++) pixels[i] = ClearPixel;
    }
    // The texture is only recreated when the grid size changes, and both images are pointed at the
    // new one.
    if (_texture == null || _texture.width != n)
    {
      if (_texture != null) Destroy(_texture);
      _texture = new Texture2D(n, n, TextureFormat.RGBA32, false)
      {
        filterMode = FilterMode.Point,
        wrapMode = TextureWrapMode.Clamp,
        name = "NorseSense_SpawnMap"
      };
      if (_small != null) _small.texture = _texture;
      if (_large != null) _large.texture = _texture;
    }
    _texture.SetPixels32(pixels);
    _texture.Apply(false);
    // Origin and size are set after the upload with no yield in between, so LateUpdate always
    // aligns a texture with its matching placement.
    _originX = originX;
    _originZ = originZ;
    _size = n * cell;
    _scanning = false;
  }

  private void OnDestroy()
  {
    if (_texture != null) Destroy(_texture);
    // Destroying the mask parent also removes the overlay image under it.
    if (_small != null) Destroy(_small.transform.parent.gameObject);
    if (_large != null) Destroy(_large.transform.parent.gameObject);
  }
}
