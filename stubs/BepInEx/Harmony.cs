// Stand-in for HarmonyX's Harmony.UnpatchSelf, over Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyUnpatchExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
