// Stand-in for the mod loader's Harmony helper (UnpatchSelf), written from the mod's calls; not the loader's code.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made with this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
