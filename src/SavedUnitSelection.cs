/*
 * Makes custom units resolve to their saved blueprints and restores saved settings a custom unit
 * lacks. Blueprint lookups, user faction lists and the placement brush replace a custom unit with
 * the user database blueprint of the same GUID. Setting a blueprint as custom reloads missing
 * weapon, ability, flee, behaviour and base data from its unit file.
 */
namespace Tabs.PersistentHealth.Mod
{
    using System;
    using DM;
    using HarmonyLib;
    using Landfall.TABS;
    using Landfall.TABS.UnitPlacement;

    internal static class SavedUnitSelection
    {
        /// <summary>
        /// Null input, a missing lookup or a non-custom unit comes back unchanged. A custom unit is
        /// replaced only by a lookup result with the same GUID and a unit base.
        /// </summary>
        internal static UnitBlueprint Current(UnitBlueprint unit,
            Func<DatabaseID, UnitBlueprint> saved)
        {
            if (unit?.Entity == null || saved == null)
            {
                return unit;
            }
            DatabaseID id = unit.Entity.GUID;
            if (!unit.IsCustomUnit)
            {
                return unit;
            }
            UnitBlueprint current = saved(id);
            return current?.Entity?.GUID == id && current.UnitBase != null ? current : unit;
        }

        /// <summary>
        /// Rewrites the faction's unit array in place, entry by entry.
        /// </summary>
        internal static void RefreshFaction(Faction faction,
            Func<DatabaseID, UnitBlueprint> saved)
        {
            UnitBlueprint[] units = faction?.Units;
            if (units == null)
            {
                return;
            }
            for (int i = 0; i < units.Length; i++)
            {
                units[i] = Current(units[i], saved);
            }
        }

        /// <summary>
        /// Skips non-custom units and units without a file path. It also skips units whose weapon,
        /// ability, behaviour and base data all exist, with flee data present when flee applies.
        /// Otherwise every restorer reads the same file text. A missing file does nothing, and a
        /// read or parse failure is only logged.
        /// </summary>
        internal static void RestoreFromUnitFile(UnitBlueprint unit)
        {
            if (unit?.IsCustomUnit != true ||
                (UnitWeaponData.Get(unit)?.HasValues == true &&
                    UnitAbilityData.Get(unit)?.HasValues == true &&
                    (!FleeDistanceData.HasFlee(unit) ||
                        FleeDistanceData.Get(unit) != null) &&
                    UnitBehaviourData.Get(unit) != null &&
                    UnitBaseData.Get(unit) != null) ||
                string.IsNullOrEmpty(unit.FilePath))
            {
                return;
            }
            try
            {
                if (System.IO.File.Exists(unit.FilePath))
                {
                    string json = System.IO.File.ReadAllText(unit.FilePath);
                    UnitWeaponData.RestoreFileJson(unit, json);
                    UnitAbilityData.RestoreFileJson(unit, json);
                    FleeDistanceData.RestoreFileJson(unit, json);
                    UnitBehaviourData.RestoreFileJson(unit, json);
                    UnitBaseData.RestoreFileJson(unit, json);
                    StandaloneUnitData.RestoreFile(unit, json);
                }
            }
            catch (Exception ex)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not restore saved equipment settings: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ContentDatabase), nameof(ContentDatabase.GetUnitBlueprint),
        new[] { typeof(DatabaseID) })]
    internal static class SavedUnitLookupPatch
    {
        // Runs last so it sees the result of any other postfix on this lookup.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ContentDatabase __instance, ref UnitBlueprint __result)
        {
            __result = SavedUnitSelection.Current(__result,
                __instance.UserContentDatabase.GetUnitBlueprint);
        }
    }

    [HarmonyPatch(typeof(ContentDatabase), nameof(ContentDatabase.AddUserUnitBlueprint),
        new[] { typeof(UnitBlueprint) })]
    internal static class SavedFactionUnitsPatch
    {
        // Adding a user unit refreshes every user faction, so faction lists resolve to the
        // blueprints the user database now returns.
        private static void Postfix(ContentDatabase __instance)
        {
            foreach (Faction faction in __instance.GetUserFactions())
            {
                SavedUnitSelection.RefreshFaction(faction,
                    __instance.UserContentDatabase.GetUnitBlueprint);
            }
        }
    }

    /// <summary>
    /// The spawned unit is resolved again each time the getter is read.
    /// </summary>
    [HarmonyPatch(typeof(UnitPlacementBrush), "get_UnitToSpawn")]
    internal static class SavedPlacementUnitPatch
    {
        private static void Postfix(ref UnitBlueprint __result)
        {
            if (__result?.Entity == null)
            {
                return;
            }
            ContentDatabase database = ContentDatabase.Instance();
            __result = SavedUnitSelection.Current(__result,
                database.UserContentDatabase.GetUnitBlueprint);
        }
    }

    /// <summary>
    /// Marking a blueprint as custom triggers restoring missing settings from its file.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetCustomUnit),
        new[] { typeof(int), typeof(string) })]
    internal static class SavedWeaponLoadPatch
    {
        private static void Postfix(UnitBlueprint __instance) =>
            SavedUnitSelection.RestoreFromUnitFile(__instance);
    }
}
