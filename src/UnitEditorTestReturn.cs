using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    // Hands control back to UnitEditorTestReturn when an editor unit test ends.
    [HarmonyPatch(typeof(UnitEditorManager), "StopTestingUnit")]
    internal static class EditorTestReturnPatch
    {
        /// <summary>
        /// Runs after StopTestingUnit so the editor has finished tearing down the test before the
        /// draft state is restored.
        /// </summary>
        private static void Postfix(UnitEditorManager __instance) { UnitEditorTestReturn.Restore(__instance); }
    }
    // Lets UnitEditorTestReturn apply its draft to the blueprint returned for testing.
    [HarmonyPatch(typeof(UnitEditorManager), "GetBlueprint")]
    internal static class EditorTestDraftPatch
    {
        /// <summary>
        /// Runs after other GetBlueprint postfixes so the draft is applied to the final blueprint
        /// that the test receives.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitEditorManager __instance, UnitBlueprint __result) { UnitEditorTestReturn.ApplyDraft(__instance, __result); }
    }

}
