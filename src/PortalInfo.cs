using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Extra rows on a portal's hover text: how far the other end is and which way, the biome it
// opens onto, and why an unconnected portal is not pairing.
internal static class PortalInfo
{
    /// <summary>
    /// Half a second is short enough that a pairing made by the server shows up almost at once,
    /// long enough that the portal search runs about twice a second at most.
    /// </summary>
    private const float CacheTime = 0.5f;

    // The portal's net view is grabbed once instead of looked up by name every frame.
    private static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> NView =
        AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");

    private static TeleportWorld _cachedPortal;
    private static float _cachedAt;
    private static string _cached;

    // Eight compass points, starting at north and going clockwise.
    private static readonly string[] Compass =
        { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

    // Called every frame the hover text is open, kept light: the result is cached for half a
    // second and the ZDO listing, which is a search over every portal, only runs on a miss.
    internal static string Describe(TeleportWorld portal)
    {
        // A different portal always misses, so moving the cursor between two portals rebuilds at
        // once instead of showing the old one's text.
        if (portal == _cachedPortal && Time.time - _cachedAt < CacheTime)
            return _cached;

        _cachedPortal = portal;
        _cachedAt = Time.time;
        _cached = Build(portal);
        return _cached;
    }

    private static string Build(TeleportWorld portal)
    {
        var nview = NView(portal);
        if (nview == null || !nview.IsValid() || ZDOMan.instance == null)
            return null;

        var self = nview.GetZDO();
        // Portals with no tag compare as the empty string, so all untagged portals count as
        // sharing one tag.
        var tag = self.GetString(ZDOVars.s_tag, "");
        var linked = self.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

        // Only a host sees every portal, so a client marks its count with "+" and words the
        // unpaired reason less firmly.
        var server = ZNet.instance != null && ZNet.instance.IsServer();

        var sharing = 0;
        var free = 0;

        foreach (var zdo in ZDOMan.instance.GetPortalList())
        {
            // The portal itself is skipped, so sharing counts only the others; the displayed total
            // adds one back.
            if (zdo == self || zdo.GetString(ZDOVars.s_tag, "") != tag)
                continue;
            sharing++;
            if (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                free++;
        }

        // Only two portals can pair on one tag, so this row says so when more share it.
        var crowded = sharing >= 2
            ? $"\n<color=#f0b04a>{sharing + 1}{(server ? "" : "+")} portals share this tag, only two can " +
              "pair. Give each pair its own tag.</color>"
            : "";

        if (!linked.IsNone())
        {
            var dest = ZDOMan.instance.GetZDO(linked);
            if (dest == null)
            {
                // The other end is not in this client's zone, ask for it and fill the row in
                // on a later frame.
                ZDOMan.instance.RequestZDO(linked);
                return "<color=#b9ad98>Leads to: locating...</color>" + crowded;
            }

            return "Leads to: " + Where(portal.transform.position, dest.GetPosition()) + crowded;
        }

        // Names the reason the portal is not connected.
        string why;
        // Checked in this order: no other portal at all, then all others paired, then at least one
        // free.
        if (sharing == 0)
            why = server ? "No other portal has this tag. Build one with the same tag." :
                "Needs exactly one other portal with this tag.";
        else if (free == 0)
            why = "Every other portal with this tag is already paired.";
        else
            why = "A free match exists, the server pairs it within a few seconds.";

        return "<color=#f0b04a>" + why + "</color>" + crowded;
    }

    private static string Where(Vector3 from, Vector3 to)
    {
        var delta = to - from;
        // Height is dropped, so the distance and heading are on the map plane only.
        delta.y = 0f;
        var metres = delta.magnitude;

        // Example: 1234 m shows as "1.2 km", 987.6 m as "988 m".
        var distance = metres >= 1000f ? $"{metres / 1000f:0.0} km" : $"{metres:0} m";
        // Below a metre the heading is meaningless and is left out.
        var compass = metres < 1f
            ? ""
            : " " + Compass[Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 360f) / 45f) % 8];

        // The biome a portal leads to is a strong hint what sits there.
        var biome = WorldGenerator.instance != null
            ? ", " + Localization.instance.Localize("$biome_" + WorldGenerator.instance.GetBiome(to).ToString().ToLower())
            : "";

        return $"<b>{distance}</b>{compass}{biome}";
    }
}
