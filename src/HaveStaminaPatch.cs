using HarmonyLib;

namespace NorseSense;

// While placing, the stamina a check asks for is scaled by the tool
// multiplier. With a multiplier of zero or less the check always passes.
[HarmonyPatch(typeof(Player), nameof(Player.HaveStamina))]
internal static class HaveStaminaPatch
{
    private static void Prefix(Player __instance, ref float amount)
    {
        if (UpdatePlacementPatch.Active)
        {
            // The request is scaled, e.g. a multiplier of 0.5 turns a 10-point check into 5.
            amount *= StaminaPatches.GetToolMultiplier(__instance);
        }
    }

    private static void Postfix(Player __instance, ref bool __result)
    {
        if (!UpdatePlacementPatch.Active)
        {
            return;
        }

        bool noStaminaCost = StaminaPatches.GetToolMultiplier(__instance) <= 0f;
        // Only failures while the multiplier is zero or below are flipped; other failures stand.
        if (!__result && noStaminaCost)
        {
            __result = true;
        }
    }
}
