/*
 * Adds a formation editor to the game's unit editor pages and lets that editor borrow the
 * rider-selection list as a unit picker. Start and Open on each base page call Ensure, and Open
 * and Setup also call Refresh. While UnitFormationEditor.ActivePicker is set, it handles unit
 * selection, cell labels, Back and page navigation. DiscardUnit and the unit page's Update can be
 * skipped when the formation or base editor claims them.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorBasePageUI), "Start")]
    internal static class FormationBaseStartPatch
    {
        private static void Postfix(Landfall.TABS.UnitEditor.UnitEditorBasePageUI __instance)
        {
            UnitFormationEditor.Ensure(__instance);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorBasePageUI), "Open")]
    internal static class FormationBaseOpenPatch
    {
        private static void Postfix(Landfall.TABS.UnitEditor.UnitEditorBasePageUI __instance)
        {
            UnitFormationEditor.Ensure(__instance);
            // The null-conditional skips Refresh when no UnitFormationEditor component is on the
            // page.
            __instance.GetComponent<UnitFormationEditor>()?.Refresh();
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorUnitPage), "Setup")]
    internal static class FormationSubUnitVisibilityPatch
    {
        private static void Postfix(Landfall.TABS.UnitEditor.UnitEditorUnitPage __instance)
        {
            // Passing true also searches inactive children, so an editor on a hidden child object
            // is still refreshed.
            __instance.GetComponentInChildren<UnitFormationEditor>(true)?.Refresh();
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorRiderSelectCell), "SelectUnit")]
    internal static class FormationPickerSelectionPatch
    {
        /// <summary>
        /// First priority lets the picker see the click before other prefixes. A null picker yields
        /// true, so the game's SelectUnit runs. It is skipped only when SelectFromPicker reports
        /// true.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Landfall.TABS.UnitEditor.UnitEditorRiderSelectCell __instance)
        {
            return !UnitFormationEditor.ActivePicker?.SelectFromPicker(__instance) ?? true;
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorRiderSelectCell), "Setup")]
    internal static class FormationPickerNamePatch
    {
        private static void Postfix(Landfall.TABS.UnitEditor.UnitEditorRiderSelectCell __instance,
            Landfall.TABS.UnitBlueprint unit)
        {
            // Labels are rewritten only while a picker is active and the cell has a name text.
            if (UnitFormationEditor.ActivePicker != null && __instance.m_unitName != null)
            {
                __instance.m_unitName.text = UnitFormationEditor.ActivePicker.PickerName(unit);
            }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorListSelectScreen), "Back")]
    internal static class FormationPickerBackPatch
    {
        private static bool Prefix()
        {
            // With a picker open, Back cancels it with true and the game's own Back is skipped.
            if (UnitFormationEditor.ActivePicker == null) return true;
            UnitFormationEditor.ActivePicker.CancelPicker(true);
            return false;
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorUIManager), "NavigateToPage")]
    internal static class FormationPickerNavigationPatch
    {
        private static void Prefix(string pageName)
        {
            // Any page change except VOICESELECT cancels the picker with false, unlike Back, which
            // passes true.
            if (pageName != "VOICESELECT") UnitFormationEditor.ActivePicker?.CancelPicker(false);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "DiscardUnit")]
    internal static class FormationEditorBackPatch
    {
        private static bool Prefix(Landfall.TABS.UnitEditor.UnitEditorManager __instance)
        {
            // A true result from HandleBack consumes the discard. A missing editor or a false
            // result lets DiscardUnit run.
            return !UnitFormationEditor.Find(__instance)?.HandleBack() ?? true;
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorUnitPage), "Update")]
    internal static class FormationStatsPrimaryPagePatch
    {
        private static bool Prefix(Landfall.TABS.UnitEditor.UnitEditorUnitPage __instance)
        {
            // Update is skipped if either editor blocks it. An editor that Find or Of does not
            // return counts as not blocking.
            return !(UnitFormationEditor.Find(__instance.manager)?.BlocksPrimaryUpdate ?? false) &&
                   !(UnitBaseEditor.Of(__instance.manager)?.BlocksPage ?? false);
        }
    }
}
