/*
 * Harmony patches connect the spawner ability to the unit editor and to blueprint saving and
 * loading. Three postfixes relabel spawner rows as "Spawner". Prefixes send rider-list selection
 * and the Back button to SpawnerAbilityEditor first, and cancel its session when the native rider
 * list opens or the editor changes page. The remaining patches keep spawner settings with a
 * blueprint: captured when it is built or serialized, added just before JsonUtility.ToJson,
 * restored after loading or deserializing, and copied by SetValues.
 */
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Show spawner abilities under their own label in every editor row that lists them.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitEditorAbilityCell), nameof(UnitEditorAbilityCell.Initialize))]
    internal static class SpawnerAbilityCellLabelPatch
    {
        /// <summary>
        /// Runs after the cell's own setup. Non-spawner items and cells without name text are left
        /// as they are; for spawners, localization is turned off and rich text turned on before
        /// "Spawner" is set.
        /// </summary>
        static void Postfix(UnitEditorAbilityCell __instance, Landfall.TABS.CharacterItem item)
        {
            if (!SpawnerAbilityRegistry.IsSpawner(item) || __instance?.nameText == null) return;
            __instance.nameText.Localized = false; if (__instance.nameText.Text != null) __instance.nameText.Text.richText = true;
            __instance.nameText.LocaleID = "Spawner";
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorEquipedAbilityCell), nameof(UnitEditorEquipedAbilityCell.Initialize))]
    internal static class SpawnerEquippedAbilityCellLabelPatch
    {
        static void Postfix(UnitEditorEquipedAbilityCell __instance,
            UnitEditorManager.EquipedSpecialAbility wrapper)
        {
            if (wrapper is null ||
                !SpawnerAbilityRegistry.IsSpawner(wrapper.prop) || __instance?.nameText == null) return;
            __instance.nameText.Localized = false; if (__instance.nameText.Text != null) __instance.nameText.Text.richText = true;
            __instance.nameText.LocaleID = "Spawner";
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorEquipedClothing), nameof(UnitEditorEquipedClothing.Setup))]
    internal static class SpawnerEquippedAbilityDetailsLabelPatch
    {
        /// <summary>
        /// Private field resolved once by reflection. If it is absent or not a LocalizeText, the
        /// postfix returns without changing anything.
        /// </summary>
        private static readonly FieldInfo ItemNameField =
            HarmonyLib.AccessTools.Field(typeof(UnitEditorEquipedClothing), "ItemName");

        static void Postfix(UnitEditorEquipedClothing __instance,
            UnitEditorManager.EquipedWrapper equiped)
        {
            UnitEditorManager.EquipedSpecialAbility ability = equiped as UnitEditorManager.EquipedSpecialAbility;
            if (ability is null || !SpawnerAbilityRegistry.IsSpawner(ability.prop)) return;
            LocalizeText item = ItemNameField?.GetValue(__instance) as LocalizeText; if (item == null) return;
            item.Localized = false; if (item.Text != null) item.Text.richText = true;
            item.LocaleID = "Spawner";
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorRiderSelectCell), nameof(UnitEditorRiderSelectCell.SelectUnit))]
    internal static class SpawnerRiderCellSelectionPatch
    {
        /// <summary>
        /// A false return makes Harmony skip the original SelectUnit, so a selection the spawner
        /// editor handles never reaches the native code.
        /// </summary>
        static bool Prefix(UnitEditorRiderSelectCell __instance)
            => !SpawnerAbilityEditor.TrySelect(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorListSelectScreen), nameof(UnitEditorListSelectScreen.Back))]
    internal static class SpawnerListBackPatch
    {
        /// <summary>
        /// The native Back runs only when no spawner session was cancelled.
        /// </summary>
        static bool Prefix() => !SpawnerAbilityEditor.CancelAndReturn();
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorUIManager), nameof(UnitEditorUIManager.ShowRiders))]
    internal static class SpawnerNativeRiderOpenPatch
    {
        /// <summary>
        /// Runs before the native rider list opens, so any open spawner session is cancelled first.
        /// </summary>
        static void Prefix() => SpawnerAbilityEditor.CancelIfOpen();
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorUIManager), nameof(UnitEditorUIManager.NavigateToPage))]
    internal static class SpawnerNavigateAwayPatch
    {
        static void Prefix(string pageName)
            => SpawnerAbilityEditor.CancelWhenNavigatingAway(pageName);
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.EquipNewAbility))]
    internal static class SpawnerEquipStatePatch
    {
        /// <summary>
        /// Only equipping a spawner item triggers the extra state setup.
        /// </summary>
        static void Postfix(UnitEditorManager __instance, Landfall.TABS.CharacterItem ability)
        {
            if (SpawnerAbilityRegistry.IsSpawner(ability))
                SpawnerAbilityData.EnsureEquippedState(__instance);
        }
    }

    /// <summary>Capture the exact spawner order for all normal blueprint readers.</summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
    internal static class SpawnerEditorBlueprintPatch
    {
        /// <summary>
        /// Runs on the finished blueprint, after GetBlueprint has built it.
        /// </summary>
        static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
            => SpawnerAbilityData.CaptureEditorBlueprint(__instance, __result);
    }

    /// <summary>Reapply the spawner settings when the editor loads a blueprint.</summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit), new[] { typeof(UnitBlueprint) })]
    internal static class SpawnerLoadEditorBlueprintPatch
    {
        static void Postfix(UnitEditorManager __instance, UnitBlueprint blueprint)
            => SpawnerAbilityData.RestoreEditorBlueprint(__instance, blueprint);
    }

    /// <summary>Vanilla unit JSON passes through this data method and its ToJson call.</summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit),
        new[] { typeof(DatabaseID) })]
    internal static class SpawnerSerializedUnitPatch
    {
        static void Postfix(UnitBlueprint __instance)
            => SpawnerAbilityData.CaptureForSerialization(__instance);
    }

    /// <summary>
    /// Patches the global ToJson(object, bool) overload. The prefix therefore sees every object
    /// serialized through it, not only unit data.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(UnityEngine.JsonUtility), nameof(UnityEngine.JsonUtility.ToJson),
        new[] { typeof(object), typeof(bool) })]
    internal static class SpawnerExtendedJsonPatch
    {
        static void Prefix(object obj) => SpawnerAbilityData.AddToExtendedSave(obj);
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit),
        new[] { typeof(SerializedUnitBlueprint), typeof(DM.AssetLoader), typeof(DM.LandfallContentDatabase) })]
    internal static class SpawnerDeserializedUnitPatch
    {
        // data is the serialized input and __result the blueprint built from it.
        static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
            => SpawnerAbilityData.RestoreFromExtendedSave(data, __result);
    }

    /// <summary>SetValues copies gameplay values without DeserializedUnit; copy the spawner settings too.</summary>
    [HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetValues),
        new[] { typeof(UnitBlueprint) })]
    internal static class SpawnerBlueprintCopyPatch
    {
        // The instance receiving values is the destination and the argument is the source,
        // matching Copy(destination, source) in SpawnerAbilityBehaviour.
        static void Postfix(UnitBlueprint __instance, UnitBlueprint blueprint)
            => SpawnerAbilityData.Copy(__instance, blueprint);
    }
}
