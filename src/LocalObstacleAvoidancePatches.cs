/*
 * Hooks the unit AI into LocalObstacleAvoidance through Harmony. Unit initialization attaches and
 * initializes the avoidance component and a FastUnitCollisionGuard. Prefixes on SetMovementSpeed
 * and SetLookDirection let avoidance record and rewrite each request. The tracing controller's
 * LateUpdate is skipped while a detour steers.
 */
using Landfall.TABS;
using Landfall.TABS.AI;
using HarmonyLib;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod {
    [HarmonyPatch(typeof(BetterTracingController), "LateUpdate")]
    internal static class BetterTracingDetourPriorityPatch {
        /// <summary>
        /// Returning false skips the original LateUpdate, so the controller doesn't override the
        /// detour heading.
        /// </summary>
        private static bool Prefix(BetterTracingController __instance) {
            return __instance.GetComponent<LocalObstacleAvoidance>()?.IsSteering != true;
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class BetterTracingSafetyInitPatch {
        private static void Postfix(UnitAPI __instance) {
            if (__instance == null) return;
            (__instance.GetComponent<LocalObstacleAvoidance>()
                ?? __instance.gameObject.AddComponent<LocalObstacleAvoidance>())
                .Initialize(__instance);
            (__instance.GetComponent<FastUnitCollisionGuard>()
                ?? __instance.gameObject.AddComponent<FastUnitCollisionGuard>())
                .Initialize(__instance.GetComponent<Unit>());
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed",
        new System.Type[] { typeof(float), typeof(bool) })]
    internal static class BetterTracingObstacleMovementPatch {
        // Low priority orders these prefixes after higher-priority ones, so they see the speed and
        // heading those prefixes leave.
        [HarmonyPriority(-10)]
        private static void Prefix(UnitAPI __instance, float movementSpeed) {
            __instance?.GetComponent<LocalObstacleAvoidance>()?.ObserveMovement(movementSpeed);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection",
        new System.Type[] { typeof(Vector3), typeof(bool) })]
    internal static class BetterTracingObstacleDirectionPatch {
        [HarmonyPriority(-10)]
        private static void Prefix(UnitAPI __instance, ref Vector3 localDirection) {
            __instance?.GetComponent<LocalObstacleAvoidance>()
                ?.AdjustDirection(ref localDirection);
        }
    }
}
