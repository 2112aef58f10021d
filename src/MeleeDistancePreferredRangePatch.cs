/*
 * Two Harmony hooks on UnitAPI pass control to MeleeDistanceRuntime. A postfix overrides the
 * preferred range the game computed, and a prefix forces the unit's distances before its ECS
 * values are updated.
 */
using HarmonyLib;
using Landfall.TABS.AI;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.GetPrefferedRange))]
    internal static class MeleeDistancePreferredRangePatch
    {
        /// <summary>
        /// Priority.First runs this postfix ahead of other postfixes, so they see the overridden
        /// range.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(UnitAPI __instance, ref float __result)
        {
            MeleeDistanceRuntime.Preferred(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.UpdateECSValues))]
    internal static class MeleeDistanceEcsRangePatch
    {
        private static void Prefix(UnitAPI __instance)
        {
            MeleeDistanceRuntime.BeforeEcsUpdate(__instance);
        }
    }
}
