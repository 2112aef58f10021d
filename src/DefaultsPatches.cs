/*
 * Hooks the unit editor's load, clear, stat, blueprint and control-selection calls and routes each
 * one to UnitDefaultsEditor, which keeps a draft per editor. A load runs BeginLoad before the
 * original method, which may swap the blueprint, and FinishLoad after it. If the load throws, the
 * finalizer cleans up. The selection hooks put back a control's saved label before the game
 * updates it, then re-apply the imported name afterwards.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod;

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit), typeof(UnitBlueprint))]
internal static class DefaultsLoadPatch
{
    /// <summary>
    /// Runs ahead of other prefixes so that they and the original method all see the blueprint
    /// BeginLoad may put in through the ref parameter.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(UnitEditorManager __instance, ref UnitBlueprint blueprint)
        => UnitDefaultsEditor.BeginLoad(__instance, ref blueprint);
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(UnitEditorManager __instance) => UnitDefaultsEditor.FinishLoad(__instance);
    /// <summary>
    /// Returning the exception unchanged lets it propagate. The forced Clear removes a draft still
    /// marked as loading, which an ordinary Clear would skip.
    /// </summary>
    private static Exception Finalizer(UnitEditorManager __instance, Exception __exception)
    {
        if (__exception != null) UnitDefaultsEditor.Clear(__instance, true);
        return __exception;
    }
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.ClearUnit))]
internal static class DefaultsClearPatch
{
    [HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(UnitEditorManager __instance) => UnitDefaultsEditor.Clear(__instance);
}

[HarmonyPatch(typeof(UnitEditorManager), "SetStats")]
internal static class DefaultsStatsPatch
{
    /// <summary>
    /// Runs after the other postfixes so the merge sees the stats they wrote.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(UnitEditorManager __instance, UnitBlueprint blueprint)
        => UnitDefaultsEditor.MergeStats(__instance, blueprint);
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
internal static class DefaultsBlueprintPatch
{
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        => UnitDefaultsEditor.MergeBlueprint(__instance, __result);
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SelectMovementType))]
internal static class DefaultsMovementPatch
{
    /// <summary>
    /// Puts back the label flag saved by the previous selection before the game writes the new
    /// movement name into that label.
    /// </summary>
    private static void Prefix(UnitEditorManager __instance) => UnitDefaultsEditor.RestoreLabel(__instance, "movement");
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(UnitEditorManager __instance, int index)
        => UnitDefaultsEditor.Selected(__instance, "movement", index);
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SelectTargetingType))]
internal static class DefaultsTargetingPatch
{
    private static void Prefix(UnitEditorManager __instance) => UnitDefaultsEditor.RestoreLabel(__instance, "targeting");
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(UnitEditorManager __instance, int index)
        => UnitDefaultsEditor.Selected(__instance, "targeting", index);
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SetRider))]
internal static class DefaultsRiderPatch
{
    private static void Postfix(UnitEditorManager __instance) => UnitDefaultsEditor.Changed(__instance, "rider");
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.EquipedVoiceBundle))]
internal static class DefaultsVoicePatch
{
    private static void Prefix(UnitEditorManager __instance) => UnitDefaultsEditor.RestoreLabel(__instance, "voice");
    /// <summary>
    /// Passes no index, so Selected recognises the temporary voice by comparing bundles instead.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(UnitEditorManager __instance)
        => UnitDefaultsEditor.Selected(__instance, "voice");
}
