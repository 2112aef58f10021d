/*
 * Harmony postfix, run last among postfixes on UnitEditorManager.LoadIcon, that sets the icon
 * again from the blueprint's sprite through UnitEditorPortrait.Load.
 */
using HarmonyLib;
using Landfall.TABS.UnitEditor;
namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitEditorManager),"LoadIcon")]
    internal static class UnitEditorPortraitLoadPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitEditorManager __instance,Landfall.TABS.UnitBlueprint blueprint) { UnitEditorPortrait.Load(__instance,blueprint); }
    }
}
