// Stand-in for the loader's own Harmony build: UnpatchSelf, which the Lib.Harmony package spells UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
