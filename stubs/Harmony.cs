// Extension the plugin calls on Lib.Harmony's Harmony, which lacks it: removes this instance's patches.
namespace HarmonyLib {
    public static class HarmonyExtensions {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
