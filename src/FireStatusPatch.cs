/*
 * Appends a coloured line to a fireplace's hover text saying why a lit fire is out or burning low.
 * Postfix runs after the game builds the text and asks Problem for a reason. Problem reads the
 * fire's networked fuel and on/off state and two private flags through field references, and
 * returns null when there is nothing to explain. A blocked fire gets the bad colour, a wet one the
 * warning colour.
 */
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Says in the hover text why a lit fire is not burning or is burning low.
[HarmonyPatch(typeof(Fireplace), "GetHoverText")]
internal static class FireStatusPatch
{
    internal static readonly AccessTools.FieldRef<Fireplace, ZNetView> NView =
        AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

    private static readonly AccessTools.FieldRef<Fireplace, bool> Blocked =
        AccessTools.FieldRefAccess<Fireplace, bool>("m_blocked");

    private static readonly AccessTools.FieldRef<Fireplace, bool> Wet =
        AccessTools.FieldRefAccess<Fireplace, bool>("m_wet");

    private static void Postfix(Fireplace __instance, ref string __result)
    {
        // Skips when the feature is off or there is no text to extend, so the status line never
        // appears on its own.
        if (!Plugin.ShowFireStatus.Value || string.IsNullOrEmpty(__result)) return;

        var problem = Problem(__instance, out var tone);

        if (problem != null) __result += $"\n<color={(tone == Tone.Bad ? Ui.Bad : Ui.Warn)}>{problem}</color>";
    }

    internal static string Problem(Fireplace fire, out Tone tone)
    {
        tone = Tone.None;

        // A fire with infinite fuel never goes out.
        if (fire.m_infiniteFuel) return null;

        var nview = NView(fire);

        // Without a valid network view there is no ZDO to read fuel or state from, so no reason is
        // given.
        if (nview == null || !nview.IsValid()) return null;

        var zdo = nview.GetZDO();

        // Out of fuel or switched off: nothing to explain.
        if (zdo.GetFloat(ZDOVars.s_fuel, 0) <= 0 || zdo.GetInt(ZDOVars.s_state, 1) != 1) return null;

        if (Blocked(fire))
        {
            tone = Tone.Bad;

            var position = fire.transform.position;
            // The fire counts as buried when the terrain height at its position is above its own
            // height plus the check offset. For example, y 10, offset 0.5 and ground 10.8 give
            // buried. If the height lookup fails, the smoke reason is given instead.
            var buried = Heightmap.GetHeight(position, out var ground) && ground > position.y + fire.m_checkTerrainOffset;

            return buried
                ? "Not burning: buried in the ground"
                : "Not burning: something is too close above the flames, the smoke can't get out";
        }

        if (!Wet(fire)) return null;

        // Rain is blamed only when the environment is wet and the point one cover offset above the
        // fire has no roof. Otherwise the text blames wind and cover.
        var rainNoRoof = EnvMan.IsWet() && !Cover.IsUnderRoof(fire.transform.position + Vector3.up * fire.m_coverCheckOffset);
        var reason = rainNoRoof ? "rain and no roof above" : "strong wind and not enough cover (needs 70%)";

        tone = Tone.Warn;

        // Fires that can be turned off are reported as going out; the rest only burn low.
        return fire.m_canTurnOff
            ? "Goes out: " + reason
            : "Burning low: " + reason;
    }
}
