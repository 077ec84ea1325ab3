using HarmonyLib;

namespace NorseSense
{
    // While the free camera is on, removal only goes ahead for pieces within the player's own reach.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class FreecamRemoveReachPatch
    {
        /// <summary>
        /// Returning false skips the game's own RemovePiece, and __result then reports that nothing
        /// was removed.
        /// </summary>
        private static bool Prefix(Player __instance, ref bool __result)
        {
            // The game's removal runs unchanged when the free camera is off, for any player but
            // the local one, or when the piece is within reach.
            if (!Freecam.Active || __instance != Player.m_localPlayer || Freecam.RemoveInReach(__instance))
                return true;

            __result = false;
            return false;
        }
    }
}
