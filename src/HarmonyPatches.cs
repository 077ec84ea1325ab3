/*
 * Harmony patches hook the marker manager and layout mode into the game's map table, hover text,
 * text-input check and inventory. A use on a map table's switch with the modifier held opens
 * MarkerManager for that table and skips the game's own interaction. The table's read and write
 * hover texts get a hint naming the modifier. While the manager or layout mode is open,
 * TextInput.IsVisible reports true and InventoryGui.Show is skipped. MarkerManagerHooks holds the
 * shared checks that the feature is enabled and the modifier is held.
 */
using HarmonyLib;
using UnityEngine;

namespace NorseSense
{
    // Modifier + use on a map table opens the marker manager instead.
    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    internal static class TableSwitchPatch
    {
        private static bool Prefix(Switch __instance, Humanoid character, bool hold,
                                   ref bool __result)
        {
            // Returning true lets the original Interact run, so a held use, a disabled feature,
            // another character or no modifier all fall back to normal table use.
            if (hold || !MarkerManagerHooks.Enabled ||
                character != Player.m_localPlayer || !MarkerManagerHooks.ModifierHeld())
            {
                return true;
            }

            // Switches that are not on or under a MapTable fall through to the game's handling.
            var table = __instance.GetComponentInParent<MapTable>();
            if (table == null)
            {
                return true;
            }

            MarkerManager.Instance?.Open(table);
            // Setting __result to true reports the use as handled, and returning false skips the
            // original, so the table's own read or write action does not also run.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(MapTable), nameof(MapTable.GetReadHoverText))]
    internal static class TableReadHoverPatch
    {
        private static void Postfix(ref string __result) =>
            MarkerManagerHooks.AppendHint(ref __result);
    }

    [HarmonyPatch(typeof(MapTable), nameof(MapTable.GetWriteHoverText))]
    internal static class TableWriteHoverPatch
    {
        private static void Postfix(ref string __result) =>
            MarkerManagerHooks.AppendHint(ref __result);
    }

    // Count the marker manager and layout mode as open text input.
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class TextInputVisiblePatch
    {
        private static void Postfix(ref bool __result)
        {
            if (MarkerManager.IsOpen || LayoutMode.Active)
            {
                // Only ever forces true; when neither window is open the game's own answer stands.
                __result = true;
            }
        }
    }

    // Keep the inventory shut while the marker manager or layout mode is open.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryShowPatch
    {
        /// <summary>
        /// A Harmony prefix returning false skips Show, so the inventory cannot open over either
        /// window.
        /// </summary>
        private static bool Prefix() => !MarkerManager.IsOpen && !LayoutMode.Active;
    }

    internal static class MarkerManagerHooks
    {
        internal static bool WindowOpen;

        internal static bool Enabled =>
            Plugin.EnableMarkerManager.Value && !Compat.CartographyManagerDisabled;

        internal static bool ModifierHeld()
        {
            KeyCode key = Plugin.ManagerModifier.Value;
            // KeyCode.None means no modifier is bound, which counts as never held.
            return key != KeyCode.None && BepInEx.UnityInput.Current.GetKey(key);
        }

        internal static void AppendHint(ref string text)
        {
            if (!Enabled || Plugin.ManagerModifier.Value == KeyCode.None)
            {
                return;
            }

            // The hint is appended first and the whole text is then localized, so $KEY_Use becomes
            // the bound use key.
            text += string.Format(
                "\n[<color=yellow><b>{0} + $KEY_Use</b></color>] Manage markers",
                Plugin.ManagerModifier.Value);
            text = Localization.instance.Localize(text);
        }
    }
}
