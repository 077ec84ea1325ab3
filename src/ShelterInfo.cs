/*
 * Judges whether the player's spot counts as sheltered by casting 17 rays from the player's centre
 * and counting how many hit solid layers. The result is returned as an info row. When the covered
 * share is too low or there is no roof, the rays that hit nothing are turned into camera-relative
 * directions. These are packed into a compass bitmask and put into words in Summary. Each call to
 * Describe refills the shared Open list and Summary.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

internal static class ShelterInfo
{
    // Rays start a little away from the player and reach this far; enough of them have to hit
    // something for the spot to count as covered.
    private const float RayDistance = 30f;
    /// <summary>
    /// Each ray starts 0.5 out along its direction and is shortened by the same amount, so its far
    /// end stays at 30 units.
    /// </summary>
    private const float MinDistance = 0.5f;
    /// <summary>
    /// This is the share of rays that must hit. With 17 rays, 14 hits is 82% and passes, while 13
    /// is 76% and does not.
    /// </summary>
    private const float NeedCover = 0.8f;

    private static int _mask;

    // Straight up, the eight sides around, and eight more slanting upwards.
    private static readonly Vector3[] Rays =
    [
        new(0, 1, 0),
        new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1),
        new(-1, 0, -1), new(1, 0, -1), new(-1, 0, 1), new(1, 0, 1),
        new(-1, 1, 0), new(1, 1, 0), new(0, 1, 1), new(0, 1, -1),
        new(-1, 1, -1), new(1, 1, -1), new(-1, 1, 1), new(1, 1, 1),
    ];

    /// <summary>
    /// Ordered clockwise from ahead, matching the 45-degree steps that Direction returns.
    /// </summary>
    private static readonly string[] Sides =
    [
        "ahead", "ahead right", "to the right", "behind right",
        "behind", "behind left", "to the left", "ahead left",
    ];

    // The direction of every ray that hit nothing, as an index into Sides, or Above for
    // straight up.
    private static readonly List<int> Open = [];

    private const int Above = 8;

    // The reason in words, for the hover text.
    internal static string Summary;

    internal static InfoRow Describe(Player player, bool always)
    {
        // The layer mask is built on first use and then reused.
        if (_mask == 0)
            _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        var center = player.GetCenterPoint();
        var roofed = Cover.IsUnderRoof(center);

        // Unless always is set, nothing is reported when there is no roof.
        if (!roofed && !always) return null;

        // Rotating by minus the camera's yaw turns world directions into directions relative to
        // where the camera faces.
        var heading = Quaternion.Euler(0, -(GameCamera.instance != null ? GameCamera.instance.transform.eulerAngles.y : 0), 0);

        Open.Clear();
        Summary = null;

        var hits = 0;
        foreach (var ray in Rays)
        {
            var origin = center + ray * MinDistance;

            if (Physics.Raycast(origin, ray, RayDistance - MinDistance, _mask))
            {
                hits++;
                continue;
            }

            Open.Add(Direction(heading * ray));
        }

        var coverage = (float)hits / Rays.Length;
        var detail = $"{coverage * 100:0}% covered, needs {NeedCover * 100:0}%";

        // Shelter needs both enough hits and a roof over the centre point.
        if (coverage >= NeedCover && roofed)
            return new InfoRow("Shelter", "Yes", detail, Tone.Good, Icon);

        // Bit n is set for each open side, and bit 8 for straight up. For example, open ahead and
        // above gives 1 | 256 = 257.
        var compass = 0;
        foreach (var direction in Open)
            compass |= 1 << direction;

        var sides = new List<int>();
        foreach (var direction in Open)
            if (direction != Above && !sides.Contains(direction))
                sides.Add(direction);

        var title = !roofed
            ? "No roof above"
            : sides.Count == 1
                ? "Open " + Sides[sides[0]]
                : "Open";

        Summary = !roofed
            ? "no roof above"
            : sides.Count == 0
                ? "open"
                : sides.Count <= 2
                    ? "open " + string.Join(" and ", sides.ConvertAll(s => Sides[s]))
                    : $"open on {sides.Count} sides";

        return new InfoRow("Shelter", title, detail, Tone.Warn, Icon) { Compass = compass };
    }

    private static Sprite Icon => Ui.StatusIcon(SEMan.s_statusEffectShelter);

    /// <summary>
    /// A straight-up ray has no horizontal part and maps to Above. Other rays take their angle from
    /// +z toward +x, wrapped to 0–360 and rounded to the nearest 45 degrees. For example, 45
    /// degrees gives 1, and 355 degrees rounds to 8, which % 8 folds back to 0.
    /// </summary>
    private static int Direction(Vector3 local) =>
        Mathf.Abs(local.x) < 0.01f && Mathf.Abs(local.z) < 0.01f
            ? Above
            : Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, 360) / 45) % 8;
}
