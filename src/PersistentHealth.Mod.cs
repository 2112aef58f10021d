/*
 * Harmony postfixes on blueprint serialization and on JsonUtility's ToJson, FromJson and
 * FromJsonOverwrite hand each call to nine per-setting data classes, always in the same order. On
 * the way out, values are captured from the live blueprint or appended to the generated JSON text.
 * On the way in, they are read back from the JSON text or from the binary record. JsonHookTracking
 * shares two weak tables across these hooks. A record parsed through the JSON hooks is marked, and
 * DeserializedUnit later passes that mark on to the unit built from it, so a record must be parsed
 * before it is deserialized for the mark to carry over.
 */
using System;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using BepInEx;
using DM;
using Tabs.PersistentHealth.Mod;

namespace Tabs.PersistentHealth.Mod
{
    // =====================================================================
    //  Custom unit serialization hooks.
    //
    //  Extends the serialized blueprint formats with the mod's per-unit
    //  fields:
    //
    //    - Binary: values are captured when a UnitBlueprint is serialized
    //      and restored when it is deserialized.
    //    - JSON: the mod's fields are appended to the text written by
    //      JsonUtility.ToJson and read back after FromJson /
    //      FromJsonOverwrite.
    // =====================================================================

    // ----- Binary: capture on SerializedUnit() -----

    [HarmonyPatch(typeof(UnitBlueprint), "SerializedUnit", new Type[] { typeof(DatabaseID) })]
    internal static class FormationSerializePatch
    {
        // Runs after the original SerializedUnit has built __result, so each data class can copy
        // its values from the live blueprint onto the finished record.
        static void Postfix(UnitBlueprint __instance, SerializedUnitBlueprint __result)
        {
            UnitFormationData.CaptureSerialized(__instance, __result);
            UnitDefaultsData.CaptureSerialized(__instance, __result);
            UnitWeaponData.CaptureSerialized(__instance, __result);
            UnitAbilityData.CaptureSerialized(__instance, __result);
            FleeDistanceData.CaptureSerialized(__instance, __result);
            UnitBehaviourData.CaptureSerialized(__instance, __result);
            UnitBaseData.CaptureSerialized(__instance, __result);
            UnitRiderData.Capture(__instance, __result);
            StandaloneUnitData.Capture(__instance, __result);
        }
    }

    // ----- JSON save: append our fields to the generated JSON text -----

    [HarmonyPatch(typeof(JsonUtility), "ToJson", new Type[] { typeof(object), typeof(bool) })]
    internal static class FormationJsonSavePatch
    {
        // This fires for every object passed to JsonUtility.ToJson, not only blueprints. Each
        // ExtendJson or Extend call rewrites __result by ref, so each one receives the text
        // produced by the call before it.
        static void Postfix(object obj, ref string __result)
        {
            UnitFormationData.ExtendJson(obj, ref __result);
            UnitDefaultsData.ExtendJson(obj, ref __result);
            UnitWeaponData.ExtendJson(obj, ref __result);
            UnitAbilityData.ExtendJson(obj, ref __result);
            FleeDistanceData.ExtendJson(obj, ref __result);
            UnitBehaviourData.ExtendJson(obj, ref __result);
            UnitBaseData.ExtendJson(obj, ref __result);
            UnitRiderData.Extend(obj, ref __result);
            StandaloneUnitData.Extend(obj, ref __result);
        }
    }

    // ----- JSON load: read our fields back and mark the parsed record -----

    [HarmonyPatch(typeof(JsonUtility), "FromJson", new Type[] { typeof(string), typeof(Type) })]
    internal static class FormationJsonLoadPatch
    {
        // __result can be any type. Every reader runs before the record is marked, and Parsed
        // ignores anything that is not a SerializedUnitBlueprint.
        static void Postfix(string json, object __result)
        {
            UnitFormationData.ReadJson(json, __result);
            UnitDefaultsData.ReadJson(json, __result);
            UnitWeaponData.ReadJson(json, __result);
            UnitAbilityData.ReadJson(json, __result);
            FleeDistanceData.ReadJson(json, __result);
            UnitBehaviourData.ReadJson(json, __result);
            UnitBaseData.ReadJson(json, __result);
            UnitRiderData.Read(json, __result);
            StandaloneUnitData.Read(json, __result);
            JsonHookTracking.Parsed(__result);
        }
    }

    [HarmonyPatch(typeof(JsonUtility), "FromJsonOverwrite", new Type[] { typeof(string), typeof(object) })]
    internal static class FormationJsonOverwritePatch
    {
        // FromJsonOverwrite returns nothing, so the fields are read into objectToOverwrite, the
        // instance the caller supplied.
        static void Postfix(string json, object objectToOverwrite)
        {
            UnitFormationData.ReadJson(json, objectToOverwrite);
            UnitDefaultsData.ReadJson(json, objectToOverwrite);
            UnitWeaponData.ReadJson(json, objectToOverwrite);
            UnitAbilityData.ReadJson(json, objectToOverwrite);
            FleeDistanceData.ReadJson(json, objectToOverwrite);
            UnitBehaviourData.ReadJson(json, objectToOverwrite);
            UnitBaseData.ReadJson(json, objectToOverwrite);
            UnitRiderData.Read(json, objectToOverwrite);
            StandaloneUnitData.Read(json, objectToOverwrite);
            JsonHookTracking.Parsed(objectToOverwrite);
        }
    }

    // ----- Binary: re-apply captured values inside DeserializedUnit -----

    [HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit",
        new Type[] { typeof(SerializedUnitBlueprint), typeof(AssetLoader), typeof(LandfallContentDatabase) })]
    internal static class FormationDeserializePatch
    {
        // data is the record being loaded and __result is the newly built unit, so captured values
        // flow from the record onto the unit.
        static void Postfix(SerializedUnitBlueprint data, UnitBlueprint __result)
        {
            UnitFormationData.RestoreSerialized(data, __result);
            UnitDefaultsData.RestoreSerialized(data, __result);
            UnitWeaponData.RestoreSerialized(data, __result);
            UnitAbilityData.RestoreSerialized(data, __result);
            FleeDistanceData.RestoreSerialized(data, __result);
            UnitBehaviourData.RestoreSerialized(data, __result);
            UnitBaseData.RestoreSerialized(data, __result);
            UnitRiderData.Restore(data, __result);
            StandaloneUnitData.Restore(data, __result);
            // Remember whether this unit was built from a record that came
            // through the JSON hooks.
            JsonHookTracking.Deserialized(data, __result);
        }
    }

    /// <summary>
    /// ConditionalWeakTable keys do not keep records or units alive, and an entry disappears once
    /// its key is collected.
    /// </summary>
    internal static class JsonHookTracking
    {
        /// <summary>
        /// One shared placeholder value, because only whether a key is present is ever checked.
        /// </summary>
        private static readonly object Mark = new object();

        // Records parsed through the JSON hooks.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            SerializedUnitBlueprint, object> ParsedRecords =
            new System.Runtime.CompilerServices.ConditionalWeakTable<SerializedUnitBlueprint, object>();

        // Units deserialized from such records.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            UnitBlueprint, object> Loaded =
            new System.Runtime.CompilerServices.ConditionalWeakTable<UnitBlueprint, object>();

        internal static void Parsed(object value)
        {
            SerializedUnitBlueprint inst = value as SerializedUnitBlueprint;
            if (inst == null) return;
            // ConditionalWeakTable.Add throws if the key already exists. Removing first lets the
            // same record be parsed twice, for example through FromJsonOverwrite onto an instance
            // that was already marked.
            ParsedRecords.Remove(inst);
            ParsedRecords.Add(inst, Mark);
        }

        internal static void Deserialized(SerializedUnitBlueprint record, UnitBlueprint unit)
        {
            if (unit == null) return;
            // Clearing first stops a reused unit keeping a mark from an earlier load. For example,
            // FromJson marks record R, then DeserializedUnit(R) marks unit U and ReadByHooks(U)
            // returns true. If R was built without FromJson, U stays unmarked and the result is
            // false.
            Loaded.Remove(unit);
            if (record != null && ParsedRecords.TryGetValue(record, out object _))
                Loaded.Add(unit, Mark);
        }

        internal static bool ReadByHooks(UnitBlueprint unit)
        {
            // A null unit returns false here instead of reaching TryGetValue, which throws on a
            // null key.
            return unit != null && Loaded.TryGetValue(unit, out object _);
        }
    }
}
