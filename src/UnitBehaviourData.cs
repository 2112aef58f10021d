/*
 * Holds per-unit movement and targeting settings in weak tables keyed by unit blueprint, editor
 * manager and serialized blueprint, so entries live only as long as the object they belong to. Set
 * stores a copy for a blueprint and swaps its components for shallow clones carrying the profile
 * values. Saving needs CaptureSerialized before ExtendJson appends the data to the JSON. Loading
 * runs ReadJson and then RestoreSerialized, or uses RestoreFileJson for a raw file. The editor
 * works on its own cloned settings, and EditorBlueprint pushes them onto a blueprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The editor's working copy of settings. Saving a profile only changes this copy, not any
    /// blueprint.
    /// </summary>
    internal sealed class UnitBehaviourEditorData { internal UnitBehaviourSettings Settings = new UnitBehaviourSettings(); internal void Save(BehaviourProfile profile) => Settings.Put(profile); }

    /// <summary>Per-unit movement/targeting settings. Profiles are applied to clones of the native components and stored alongside the unit's JSON.</summary>
    internal static class UnitBehaviourData
    {
        /// <summary>
        /// Property name appended to the unit JSON and searched for when reading it back.
        /// </summary>
        internal const string JsonKey = "betterTracingBehaviourStats";
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitBehaviourSettings> Blueprints =
            new ConditionalWeakTable<UnitBlueprint, UnitBehaviourSettings>();
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitBehaviourEditorData> Editors =
            new ConditionalWeakTable<UnitEditorManager, UnitBehaviourEditorData>();
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitBehaviourSettings> Serialized =
            new ConditionalWeakTable<SerializedUnitBlueprint, UnitBehaviourSettings>();
        /// <summary>
        /// Fallback used by ExtendJson when it receives a serialized object other than the one
        /// captured but with the same id; it is cleared after one use.
        /// </summary>
        [ThreadStatic] private static UnitBehaviourSettings s_snapshot;
        [ThreadStatic] private static DatabaseID s_snapshotId;
        /// <summary>
        /// Private editor fields read by reflection. If one cannot be found, Prototype treats the
        /// index as -1 and returns null.
        /// </summary>
        private static readonly FieldInfo MovementIndex = AccessTools.Field(typeof(UnitEditorManager), "currentMovementType");
        private static readonly FieldInfo TargetingIndex = AccessTools.Field(typeof(UnitEditorManager), "currentTargetingType");
        private static readonly FieldInfo LoadedUnit = AccessTools.Field(typeof(UnitEditorManager), "loadedUnit");

        internal static UnitBehaviourSettings Get(UnitBlueprint unit) =>
            unit != null && Blueprints.TryGetValue(unit, out var settings) ? settings : null;

        internal static BehaviourProfile Profile(UnitBlueprint unit, string type, bool targeting) => Get(unit)?.Find(type, targeting);

        internal static UnitBehaviourEditorData ForEditor(UnitEditorManager manager) =>
            Editors.GetValue(manager, _ => new UnitBehaviourEditorData());

        /// <summary>
        /// Prefers the loaded blueprint's own component when its catalog key matches the selected
        /// type, so already configured values are shown. Otherwise it falls back to the editor's
        /// prototype.
        /// </summary>
        internal static object Component(UnitEditorManager manager, bool targeting)
        {
            var selected = Prototype(manager, targeting);
            var unit = manager == null ? null : LoadedUnit?.GetValue(manager) as UnitBlueprint;
            var current = targeting ? (object)unit?.TargetingComponent
                : unit?.MovementComponents?.FirstOrDefault(item => BehaviourCatalog.Key(item) == BehaviourCatalog.Key(selected));
            return current != null && BehaviourCatalog.Key(current) == BehaviourCatalog.Key(selected) ? current : selected;
        }

        internal static object Prototype(UnitEditorManager manager, bool targeting)
        {
            if (manager == null) return null;
            // A negative or out-of-range index, including a missing list, yields null instead of
            // throwing.
            var index = (int)((targeting ? TargetingIndex : MovementIndex)?.GetValue(manager) ?? -1);
            if (!targeting) return index >= 0 && index < (manager.MovementTypesComponents?.Count ?? 0)
                ? manager.MovementTypesComponents[index] : null;
            return index >= 0 && index < (manager.TargetingTypesComponents?.Count ?? 0)
                ? manager.TargetingTypesComponents[index] : null;
        }

        /// <summary>
        /// Any existing entry is removed first, so null, a version other than 1, or an empty
        /// profile list leave the unit with no settings and its components untouched.
        /// </summary>
        internal static void Set(UnitBlueprint unit, UnitBehaviourSettings settings)
        {
            if (unit == null) return;
            Blueprints.Remove(unit);
            if (settings?.version != 1) return;
            var copy = settings.Clone();
            if (copy.profiles.Length == 0) return;
            // Active keys come from the unit's current components rather than from the incoming
            // settings, and only the first movement component is recorded.
            copy.activeMovement = BehaviourCatalog.Key(unit.MovementComponents?.FirstOrDefault());
            copy.activeTargeting = BehaviourCatalog.Key(unit.TargetingComponent);
            Blueprints.Add(unit, copy);
            // Each component is replaced by Configure's result; components with no matching
            // profile keep the same instance.
            if (unit.MovementComponents != null)
                unit.MovementComponents = unit.MovementComponents.Select(component =>
                    (IMovementComponent)Configure(component, copy.Find(BehaviourCatalog.Key(component), false))).ToList();
            if (unit.TargetingComponent != null)
                unit.TargetingComponent = (ITargetingComponent)Configure(
                    unit.TargetingComponent, copy.Find(BehaviourCatalog.Key(unit.TargetingComponent), true));
        }

        internal static object Configure(object component, BehaviourProfile profile)
        {
            // Only parameters that name a native field and whose id appears in profile.fields are
            // applied; if none qualify, the original instance is returned.
            if (component == null || profile == null) return component;
            var parameters = BehaviourCatalog.Parameters(profile.type, profile.targeting, null)
                .Where(parameter => parameter.NativeField != null && Array.IndexOf(profile.fields ?? Array.Empty<int>(), parameter.Id) >= 0).ToArray();
            if (parameters.Length == 0) return component;

            // MemberwiseClone is protected, so it is invoked by reflection. Writing to the copy
            // leaves the original, possibly shared, component unchanged.
            var clone = AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(component, null);
            foreach (var parameter in parameters)
            {
                var field = component.GetType().GetField(parameter.NativeField);
                // Only public instance fields are found. Convert.ChangeType turns the stored value
                // into the field's type and throws if that conversion is impossible.
                if (field != null) field.SetValue(clone, Convert.ChangeType(profile.Read(parameter.Id, parameter.Default), field.FieldType));
            }
            return clone;
        }

        internal static void Copy(UnitBlueprint target, UnitBlueprint source) => Set(target, Get(source));
        /// <summary>
        /// The editor gets a clone, so edits reach the blueprint only through EditorBlueprint.
        /// </summary>
        internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint source)
        { Editors.Remove(manager); Editors.Add(manager, new UnitBehaviourEditorData { Settings = Get(source)?.Clone() ?? new UnitBehaviourSettings() }); }
        internal static void ClearEditor(UnitEditorManager manager) => Editors.Remove(manager);
        internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint blueprint) =>
            Set(blueprint, ForEditor(manager).Settings);

        /// <summary>
        /// The snapshot is reset before any early return, so a stale one from an earlier save is
        /// never used.
        /// </summary>
        internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
        {
            s_snapshot = null;
            if (serialized == null) return;
            Serialized.Remove(serialized);
            var settings = Get(unit);
            if (settings == null) return;
            Serialized.Add(serialized, settings.Clone());
            s_snapshot = settings.Clone();
            s_snapshotId = serialized.m_id;
        }

        internal static void ExtendJson(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json)) return;
            // Looks the object up first and uses the snapshot only when ids match. The snapshot is
            // consumed either way.
            if (!Serialized.TryGetValue(serialized, out var settings) && serialized.m_id == s_snapshotId) settings = s_snapshot;
            s_snapshot = null;
            // Inserts before the last closing brace, so {"a":1} becomes
            // {"a":1,\n"betterTracingBehaviourStats":{...}\n}.
            var end = json.LastIndexOf('}');
            if (settings != null && end >= 0)
                json = json.Substring(0, end).TrimEnd() + ",\n\"" + JsonKey + "\":"
                    + UnityEngine.JsonUtility.ToJson(SerializedUnitBehaviour.From(settings)) + "\n}";
        }

        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized)) return;
            // Any earlier entry is dropped first, so failed or absent data leaves no settings
            // behind.
            Serialized.Remove(serialized);
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                var payload = UnitFormationData.ExtractPayload(json, JsonKey);
                var state = string.IsNullOrEmpty(payload) ? null : UnityEngine.JsonUtility.FromJson<SerializedUnitBehaviour>(payload);
                // Only version 1 payloads are kept. Parse errors are logged as a warning and the
                // object is left without settings.
                if (state?.version == 1) Serialized.Add(serialized, state.Restore());
            }
            catch (Exception exception) { BetterTracingPlugin.LogPluginWarning("Could not read movement/targeting settings: " + exception.Message); }
        }

        /// <summary>
        /// A missing entry passes null to Set, which clears the unit's settings.
        /// </summary>
        internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit) =>
            Set(unit, serialized != null && Serialized.TryGetValue(serialized, out var settings) ? settings : null);
        /// <summary>
        /// Runs only for a unit with an entity and no settings yet, and only when the JSON contains
        /// the key. The JSON is parsed as a full serialized blueprint just to check that its id
        /// matches the unit's GUID.
        /// </summary>
        internal static void RestoreFileJson(UnitBlueprint unit, string json)
        {
            if (unit?.Entity == null || Get(unit) != null || string.IsNullOrEmpty(json)
                || UnitFormationData.ExtractPayload(json, JsonKey) == null) return;
            var serialized = UnityEngine.JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
            ReadJson(json, serialized);
            RestoreSerialized(serialized, unit);
        }
    }
}
