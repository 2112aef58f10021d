/*
 * Adjusts the unit editor and ECS unit startup through Harmony patches that forward to two support
 * classes. Base switching is intercepted before it runs, and stat cells and movement-type labels
 * are adjusted after the game has initialized them. ECS initialization is wrapped so that state
 * captured before the call is restored afterwards, whether the call succeeds or throws.
 */
using System;
using HarmonyLib;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SwitchUnitBase), new[] { typeof(int) })]
    internal static class UnitEditorManagerArmMovementSwitchBasePatch
    {
        private static void Prefix(UnitEditorManager __instance)
        {
            UnitCreatorArmMovementStatSupport.PreserveArmMovementWhileSwitchingBase(__instance);
        }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), nameof(UnitEditorStatCell.Init), new[] { typeof(UnitEditorManager.StatsWrapper) })]
    internal static class UnitEditorArmMovementStatCellInitPatch
    {
        private static void Postfix(
            UnitEditorStatCell __instance,
            UnitEditorManager.StatsWrapper stat)
        {
            UnitCreatorArmMovementStatSupport.ConfigureArmMovementCell(__instance, stat);
        }
    }

    [HarmonyPatch(typeof(UnitEditorUnitPage), nameof(UnitEditorUnitPage.UpdateMovementType), new[] { typeof(UnitEditorManager.MovementTypeWrapper) })]
    internal static class UnitEditorMeleeDistanceLabelPatch
    {
        private static void Postfix(
            UnitEditorUnitPage __instance,
            UnitEditorManager.MovementTypeWrapper movementTypeWrapper)
        {
            UnitCreatorMeleeDistanceMovementSupport.ConfigureMovementTypeLabel(__instance, movementTypeWrapper);
        }
    }

    [HarmonyPatch(typeof(global::Landfall.TABS.AI.UnitAPI), nameof(global::Landfall.TABS.AI.UnitAPI.InitializeECSUnit))]
    internal static class UnitApiMeleeDistanceInitializationPatch
    {
        /// <summary>
        /// Harmony passes the value assigned to __state here to this patch's Postfix and Finalizer
        /// for the same call. Because it is an out parameter, it is assigned on every path.
        /// </summary>
        private static void Prefix(global::Landfall.TABS.AI.UnitAPI __instance, out MeleeDistanceEcsSwapState __state)
        {
            __state = UnitCreatorMeleeDistanceMovementSupport.PrepareUnitForEcs(__instance);
        }

        private static void Postfix(MeleeDistanceEcsSwapState __state)
        {
            UnitCreatorMeleeDistanceMovementSupport.RestoreMovementMarkers(__state);
        }

        /// <summary>
        /// Harmony runs the finalizer even when the original method throws, and in that case the
        /// Postfix is skipped. Markers are restored here only when __exception is non-null, because
        /// on success the Postfix has already restored them.
        /// </summary>
        private static Exception Finalizer(Exception __exception, MeleeDistanceEcsSwapState __state)
        {
            if (__exception != null)
            {
                UnitCreatorMeleeDistanceMovementSupport.RestoreMovementMarkers(__state);
            }

            // Returning the exception unchanged rethrows it to the caller; returning null would
            // swallow it.
            return __exception;
        }
    }
}
