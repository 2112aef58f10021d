/*
 * Skips the game's assassin poof when AssassinPoofCompatibility attaches it to a spawned unit;
 * otherwise the original runs.
 */
using HarmonyLib;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(AssassinPoofEffect), "DoThePoof")]
    internal static class NativeAssassinPoofManualOverridePatch
    {
        private static bool Prefix(AssassinPoofEffect __instance)
        {
            return !AssassinPoofCompatibility.TryAttachToSpawnedUnit(__instance);
        }
    }
}
