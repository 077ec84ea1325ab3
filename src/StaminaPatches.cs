/*
 * Lets the local player's build stamina cost be scaled by a configured multiplier chosen by the
 * tool in the right hand. A Harmony postfix on Player.GetBuildStamina multiplies the result.
 */
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    internal static class StaminaPatches
    {
        internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        // 1 for anyone but the local player
        internal static float GetToolMultiplier(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return 1f;
            var shared = RightItem(player)?.m_shared;
            if (shared == null) return 1f;
            // The tool is matched by its shared name token; the hammer and cultivator use their
            // settings through ServerLimits.Min, and any other tool gives 1.
            switch (shared.m_name)
            {
                case "$item_hammer": return ServerLimits.Min(Plugin.BuildStaminaMultiplier);
                case "$item_cultivator": return ServerLimits.Min(Plugin.SowStaminaMultiplier);
                default: return 1f;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    internal static class BuildStaminaPatch
    {
        /// <summary>
        /// Scales the original result: a cost of 5 with multiplier 0.5 becomes 2.5.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
            => __result *= StaminaPatches.GetToolMultiplier(__instance);
    }
}
