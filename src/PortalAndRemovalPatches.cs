using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace NorseSense;

// Adds the portal's pairing and the items that would stop the player from teleporting to
// the portal's hover text.
[HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
internal static class PortalBlockersPatch
{
    /// <summary>
    /// A private field, read through Harmony; it lets every item through this portal.
    /// </summary>
    private static readonly AccessTools.FieldRef<TeleportWorld, bool> AllowAllItems =
        AccessTools.FieldRefAccess<TeleportWorld, bool>("m_allowAllItems");

    private static void Postfix(TeleportWorld __instance, ref string __result)
    {
        if (Player.m_localPlayer == null) return;

        if (Plugin.ShowPortalPairing.Value)
        {
            var info = PortalInfo.Describe(__instance);

            if (info != null) __result += "\n" + info;
        }

        if (!Plugin.ShowTeleportBlockers.Value || ZoneSystem.instance == null) return;

        // Everything may pass if the portal allows all items or the world key says so.
        var allowAll = AllowAllItems(__instance) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);

        // Items of tool tier 1000 or more are listed even when all items may pass.
        var blockers = Player.m_localPlayer.GetInventory().GetAllItems()
            .Where(i => i.m_shared.m_toolTier >= 1000 ||
                        (!allowAll && !i.m_shared.m_teleportable))
            .GroupBy(i => i.m_shared.m_name)
            .Select(g => $"{Localization.instance.Localize(g.Key)} x{g.Sum(i => i.m_stack)}")
            .ToList();

        // The text is appended, so it follows the game's own hover text.
        __result += blockers.Count == 0
            ? "\n<color=#9be07a>Your items can teleport</color>"
            : $"\n<color=#ff6f55>Can't teleport: {string.Join(", ", blockers)}</color>";
    }
}

// While locked, the local player can't remove pieces.
[HarmonyPatch(typeof(Player), "RemovePiece")]
internal static class RemovalLockPatch
{
    internal static bool Locked;
    private static float _lastMessage;

    private static bool Prefix(Player __instance, ref bool __result)
    {
        // Other players' removals are left to the game, as is everything while unlocked.
        if (!Locked || __instance != Player.m_localPlayer) return true;

        // The warning shows at most once a second, since removal is tried each frame while the key
        // is held.
        if (Time.time - _lastMessage > 1)
        {
            _lastMessage = Time.time;
            Plugin.Tell("Piece removal", $"locked, {Ui.KeyName(Plugin.RemovalLockKey.Value)} to unlock", Tone.Warn, true);
        }

        // Reports to the caller that nothing was removed, and the original method is skipped.
        __result = false;

        return false;
    }
}
