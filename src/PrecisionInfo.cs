using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// The build panel's measuring, shown in place mode while the fine modifier is held: whether
// the ghost piece is snapped to another piece or hanging free, and how far its lowest point
// is above whatever it rests on.
//
// Every check here reuses the game's own geometry rather than copying it: the game's snap
// points, a ray straight down for what lies below, and the ghost's own renderer bounds for
// the piece's extent.
internal class PrecisionInfo : MonoBehaviour
{
    /// <summary>
    /// Snap search and the height ray run ten times a second, not every frame.
    /// </summary>
    private const float RefreshInterval = 0.1f;
    private const float SnapRange = 4f;
    /// <summary>
    /// Caps the white dots drawn, so a large build nearby does not flood the screen with draw
    /// calls.
    /// </summary>
    private const int MaxPoints = 120;

    // A snap counts as made when two snap points are within this distance.
    private const float SnappedDistance = 0.02f;

    // In pixels at a screen height of 1080, scaled up on taller screens.
    private const float DotSize = 8f;
    /// <summary>
    /// The snapped pair is drawn larger so it covers the ordinary dots at the same spot.
    /// </summary>
    private const float SnappedDotSize = 13f;

    private static readonly Color GhostDotColor = Ui.Alpha(Ui.GoldColor, 0.95f);
    private static readonly Color PieceDotColor = new Color(1f, 1f, 1f, 0.75f);
    private static readonly Color SnappedColor = Ui.GoodColor;

    internal static InfoRow HeightLine;
    internal static InfoRow SnapLine;

    private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    private static int _belowMask;
    private static Texture2D _dot;
    private readonly List<Transform> _ghostPoints = new List<Transform>();
    private readonly List<Transform> _piecePoints = new List<Transform>();
    private readonly List<Piece> _pieces = new List<Piece>();
    private Vector3 _snapA;
    private Vector3 _snapB;
    private bool _snapped;
    private bool _active;
    private float _timer;

    private void Update()
    {
        var player = Player.m_localPlayer;
        var ghostObj = player != null && player.InPlaceMode() && BuildHelpers.FineModifierHeld()
            ? PlacementGhost(player)
            : null;
        // An inactive ghost is treated as no ghost, which hides both rows.
        var ghostPiece = ghostObj != null && ghostObj.activeInHierarchy ? ghostObj.GetComponent<Piece>() : null;

        // A cultivator hoe aims at the ground, a terrain or biome tool paints the ground:
        // none of them is a placement ghost, and what they call the "piece" behind the ray
        // is never what gets placed.
        if (ghostPiece == null || ghostObj.GetComponent<Plant>() != null ||
            ghostObj.GetComponent<TerrainOp>() != null)
        {
            _active = false;
            SnapLine = null;
            HeightLine = null;
            return;
        }

        _active = true;
        _timer -= Time.deltaTime;
        if (_timer > 0f)
            return;
        _timer = RefreshInterval;

        UpdateSnapPoints(ghostPiece);
        HeightLine = Height(ghostObj);
    }

    private void UpdateSnapPoints(Piece ghostPiece)
    {
        _ghostPoints.Clear();
        _piecePoints.Clear();
        _pieces.Clear();
        ghostPiece.GetSnapPoints(_ghostPoints);
        // Pieces are found by distance from the ghost's origin, so snap points of large pieces
        // whose origin is beyond 4 m are missed.
        Piece.GetSnapPoints(ghostPiece.transform.position, SnapRange, _piecePoints, _pieces);

        // The ghost's own snap points are not something it can snap to.
        _piecePoints.RemoveAll(t => t == null || t.IsChildOf(ghostPiece.transform));

        _snapped = false;
        // The search starts at the snap threshold, so only pairs within 2 cm can count, and among
        // them the closest pair wins.
        var best = SnappedDistance;
        foreach (var mine in _ghostPoints)
        {
            foreach (var other in _piecePoints)
            {
                var d = Vector3.Distance(mine.position, other.position);
                if (d <= best)
                {
                    best = d;
                    _snapped = true;
                    _snapA = mine.position;
                    _snapB = other.position;
                }
            }
        }

        // Runs after the search so an earlier snapped state is cleared; a piece with no snap
        // points shows no snap row at all.
        if (_ghostPoints.Count == 0)
        {
            SnapLine = null;
            return;
        }

        SnapLine = _snapped
            ? new InfoRow("Snap", "Snapped", $"{_ghostPoints.Count} snap points on this piece", Tone.Good)
            : new InfoRow("Snap", "Free",
                _piecePoints.Count > 0 ? "move a gold point onto a white one" : "no snap points nearby");
    }

    private static InfoRow Height(GameObject ghost)
    {
        // Checked against zero so the layer lookup runs once; the mask is cached across calls.
        if (_belowMask == 0)
            _belowMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        var renderers = ghost.GetComponentsInChildren<Renderer>();
        var box = new Bounds();
        var found = false;
        foreach (var r in renderers)
        {
            if (!r.enabled)
                continue;
            // Only mesh renderers count toward the extent, so particle or line effects on the
            // ghost do not widen or lower the box.
            if (r is not MeshRenderer && r is not SkinnedMeshRenderer)
                continue;
            if (!found)
            {
                box = r.bounds;
                found = true;
            }
            else
            {
                box.Encapsulate(r.bounds);
            }
        }

        if (!found)
            return null;

        // The ghost sits just above its support (its feet clip into it a little), so the ray
        // starts 5 cm above its lowest point instead of at it.
        var feet = new Vector3(box.center.x, box.min.y + 0.05f, box.center.z);
        // Ray length 50 m; anything further shows as "Over 50 m up".
        if (!Physics.Raycast(feet, Vector3.down, out var hit, 50f, _belowMask))
            return new InfoRow("Height", "Over 50 m up");

        // Measured from the box bottom, not from the ray start, so the 5 cm lift does not skew the
        // number.
        var above = box.min.y - hit.point.y;
        var below = hit.collider.GetComponentInParent<Heightmap>() != null
            ? "the ground"
            : NameBelow(hit.collider);
        // Anything within 5 cm counts as resting on the support, matching the ray's lift.
        if (above < 0.05f)
            return new InfoRow("Height", $"On {below}");
        return new InfoRow("Height", $"<b>{above:0.00} m</b> above {below}");
    }

    private static string NameBelow(Collider collider)
    {
        var piece = collider.GetComponentInParent<Piece>();
        if (piece != null)
            return Localization.instance.Localize(piece.m_name);
        var hover = collider.GetComponentInParent<Hoverable>()?.GetHoverName();
        if (string.IsNullOrEmpty(hover))
            return "something";
        return Localization.instance.Localize(hover);
    }

    private void OnGUI()
    {
        // Only the Repaint event draws, so the dots are not drawn again for layout and input
        // events.
        if (!_active || Event.current.type != EventType.Repaint || !Plugin.ShowBuildInfo.Value)
            return;
        if (Hud.IsUserHidden() || Hud.IsPieceSelectionVisible() || Menu.IsVisible())
            return;

        var cam = Utils.GetMainCamera();
        if (cam == null)
            return;
        if (_dot == null)
            _dot = MakeDot();

        // Dot size scales with the screen height, so the markers stay the same proportion of
        // the screen on larger displays.
        var unit = Mathf.Max(1f, Screen.height / 1080f);
        var size = DotSize * unit;
        var big = SnappedDotSize * unit;

        var drawn = 0;
        foreach (var t in _piecePoints)
        {
            // A destroyed transform ends the list early; the rest waits for the next refresh.
            if (t == null)
                break; // placements changed since the last refresh
            if (++drawn > MaxPoints)
                break;
            Dot(cam, t.position, size, PieceDotColor);
        }

        // Drawn after, so the ghost's gold points sit on top of the white ones.
        foreach (var t in _ghostPoints)
        {
            if (t != null)
                Dot(cam, t.position, size, GhostDotColor);
        }

        if (_snapped)
        {
            Dot(cam, _snapA, big, SnappedColor);
            Dot(cam, _snapB, big, SnappedColor);
        }
    }

    private static void Dot(Camera cam, Vector3 world, float size, Color color)
    {
        var sp = cam.WorldToScreenPoint(world);
        // Points behind the camera project with negative depth and would draw mirrored, so they
        // are skipped.
        if (sp.z <= 0f)
            return;

        var old = GUI.color;
        GUI.color = color;
        // GUI space has its origin at the top, screen space at the bottom, hence the flip of y.
        GUI.DrawTexture(new Rect(sp.x - size * 0.5f, Screen.height - sp.y - size * 0.5f, size, size), _dot);
        GUI.color = old;
    }

    // A light disc with a dark rim and a soft edge, on a transparent square so nothing is
    // drawn around it.
    private static Texture2D MakeDot()
    {
        const int n = 16;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, name = "NorseSense_SnapDot" };
        var c = (n - 1) * 0.5f;
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // Alpha fades over the last pixel before radius 8, giving the soft edge.
                var alpha = Mathf.Clamp01(n * 0.5f - d);
                // Pixels past radius 5.5 are dark, forming the rim around the light centre.
                var light = d > 5.5f ? 0.15f : 1f;
                tex.SetPixel(x, y, new Color(light, light, light, alpha));
            }
        }
        tex.Apply(false);
        return tex;
    }

    private void OnDestroy()
    {
        if (_dot != null)
            Destroy(_dot);
    }
}
