/*
 * Uses Harmony to hook unit blueprint saving and loading, and hands each hook point to
 * UnitCreatorArmMovementStatSupport. On loading, the prefix sees the raw serialized data before
 * the game builds a blueprint from it. The postfix then sees both that data and the built
 * blueprint.
 */
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit), new[] { typeof(DatabaseID) })]
    internal static class UnitBlueprintBalanceSerializedUnitPatch
    {
        private static void Postfix(UnitBlueprint __instance)
        {
            UnitCreatorArmMovementStatSupport.CaptureSerializedBalance(__instance);
        }
    }

    /// <summary>
    /// This patches the general ToJson(object, bool) overload, so the prefix receives every object
    /// serialized through it, not only unit data. Nothing is filtered here.
    /// </summary>
    [HarmonyPatch(typeof(JsonUtility), nameof(JsonUtility.ToJson), new[] { typeof(object), typeof(bool) })]
    internal static class JsonUtilityBalanceToJsonPatch
    {
        private static void Prefix(object obj)
        {
            UnitCreatorArmMovementStatSupport.AddBalanceToExtendedSave(obj);
        }
    }

    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit), new[]
    {
        typeof(SerializedUnitBlueprint),
        typeof(AssetLoader),
        typeof(LandfallContentDatabase)
    })]
    internal static class UnitBlueprintBalanceDeserializedUnitPatch
    {
        // Priority.First runs this prefix ahead of other Harmony prefixes on DeserializedUnit.
        // Those prefixes and the original method therefore see the data after this call.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(SerializedUnitBlueprint data)
        {
            UnitCreatorArmMovementStatSupport.MigrateLegacyMovementTypeNames(data);
        }

        private static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
        {
            UnitCreatorArmMovementStatSupport.RestoreBalanceFromExtendedSave(data, __result);
        }
    }
}
