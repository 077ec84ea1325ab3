using HarmonyLib;

namespace NorseSense;

// Tells the stamina patches whether they are running inside
// Player.UpdatePlacement for the local player.
//
// The Finalizer clears the flag even when the method throws.
[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class UpdatePlacementPatch
{
    internal static bool Active;

    private static void Prefix(Player __instance)
    {
        // Only the local player's placement counts; other players' UpdatePlacement calls leave the
        // flag false.
        Active = __instance == Player.m_localPlayer;
    }

    private static void Finalizer()
    {
        Active = false;
    }
}
