/*
 * Decides whether an existing unit's blueprint can be loaded as defaults into the unit editor,
 * then loads a copy of it. Nothing opens while a unit is being tested. While editing a sub-unit
 * (isSubUnitTo set), it opens only if RiderUnitEditor.Active allows it. Apply works on the copy
 * from UnitDefaultsData.Duplicate, offers it to RiderUnitEditor first, and otherwise loads it
 * through the manager.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitDefaultsSelection
    {
        /// <summary>
        /// Private UnitEditorManager fields read and cleared through reflection.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SubUnit = AccessTools.Field(typeof(UnitEditorManager), "isSubUnitTo"), Loaded = AccessTools.Field(typeof(UnitEditorManager), "loadedUnit");
        internal static bool CanOpen(UnitEditorManager manager) { if (manager == null || UnitEditorManager.isTestingUnit) return false; UnitBlueprint parent = SubUnit.GetValue(manager) as UnitBlueprint; return parent == null || RiderUnitEditor.Active(manager); }
        internal static bool Allows(UnitEditorManager manager, UnitBlueprint source) { return CanOpen(manager) && source?.Entity != null && source.UnitBase != null && RiderUnitEditor.AllowsDefaults(manager, source); }
        internal static void Apply(UnitEditorManager manager, UnitBlueprint source, string name)
        {
            // Callers should check Allows first, because a refusal here is an exception rather
            // than a false result.
            if (!Allows(manager, source)) throw new InvalidOperationException("This unit cannot be used in the current editor or rider attachment.");
            UnitBlueprint blueprint=UnitDefaultsData.Duplicate(source);
            // A null, empty or whitespace name keeps the copied name.
            if (!string.IsNullOrWhiteSpace(name)) blueprint.Entity.Name=name;
            // True means the rider editor consumed the blueprint, so the normal LoadUnit path is
            // skipped.
            if (RiderUnitEditor.LoadDefaults(manager,blueprint)) return;
            manager.LoadUnit(blueprint);
            // LoadUnit treats an unchanged asset as an attempt to close. The new unit
            // still needs the editor's normal unsaved-change state and prompt.
            Loaded.SetValue(manager,null);
        }
    }
}
