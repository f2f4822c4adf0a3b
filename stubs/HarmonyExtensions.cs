// Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony lacks (not part of the mod).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes only the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
