/*
 * Harmony hooks that keep the custom base editor in step with the unit editor. The editor is
 * attached after the base page opens. It is cancelled, and its editor settings cleared, when a
 * different base is selected. Back is routed to its open dialog.
 */
using HarmonyLib;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod;

[HarmonyPatch(typeof(UnitEditorBasePageUI), nameof(UnitEditorBasePageUI.Open))]
internal static class UnitBaseEditorOpenPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(UnitEditorBasePageUI __instance) => UnitBaseEditor.Ensure(__instance);
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SwitchUnitBase), typeof(int))]
internal static class UnitBaseEditorSwitchPatch
{
    private static void Prefix(UnitEditorManager __instance, int unitBaseIndex)
    {
        var previous = UnitRiderRuntime.Body(__instance)?.UnitBase;
        var current = unitBaseIndex >= 0 && unitBaseIndex < (__instance.UnitBases?.Length ?? 0)
            ? __instance.UnitBases[unitBaseIndex]?.UnitBaseBlueprint?.UnitBase : null;
        // Reselecting the same base keeps pending edits; an out-of-range index gives null, which
        // also counts as unchanged when no base is set.
        if (previous == current) return;
        UnitBaseEditor.Of(__instance)?.Cancel();
        UnitBaseData.ClearEditor(__instance);
    }
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.DiscardUnit))]
internal static class UnitBaseEditorBackPatch
{
    private static bool Prefix(UnitEditorManager __instance)
    {
        var dialog = UnitBaseEditor.Of(__instance)?.Dialog;
        // Returning false skips the original discard, so Back only steps the dialog; without a
        // dialog, or with a suspended one, discard runs as usual.
        if (dialog == null || dialog.Suspended) return true;
        dialog.Back();
        return false;
    }
}
