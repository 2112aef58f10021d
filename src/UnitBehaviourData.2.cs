/*
 * Keeps per-unit movement and targeting settings beside game objects and applies them by swapping
 * behaviour components for edited copies. Weak tables attach settings to blueprints, editor
 * managers and serialized blueprints without keeping those objects alive. In the editor, a
 * blueprint's settings are cloned into editor data, changed there and written back through Set.
 * When saving, CaptureSerialized stores a copy for the serialized blueprint, and ExtendJson
 * appends that copy to its JSON. On load, ReadJson and then RestoreSerialized reverse the path.
 */
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using HarmonyLib;
namespace Tabs.PersistentHealth.Mod
{
/// <summary>
/// Holds one editor manager's working settings. Save stores a profile into them, and nothing
/// reaches a blueprint until EditorBlueprint applies them.
/// </summary>
internal sealed class UnitBehaviourEditorData
{
    internal UnitBehaviourSettings Settings = new UnitBehaviourSettings();
    internal void Save(BehaviourProfile profile) { Settings.Put(profile); }
}
internal static class UnitBehaviourData
{
    internal const string JsonKey = "betterTracingBehaviourStats";
    private static readonly ConditionalWeakTable<UnitBlueprint, UnitBehaviourSettings> Blueprints = new();
    private static readonly ConditionalWeakTable<UnitEditorManager, UnitBehaviourEditorData> Editors = new();
    private static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitBehaviourSettings> Serialized = new();
    /// <summary>
    /// Fallback for ExtendJson when the object it receives is not the captured instance. It is
    /// matched by m_id, used once and then cleared.
    /// </summary>
    [ThreadStatic] private static UnitBehaviourSettings s_snapshot;
    [ThreadStatic] private static DatabaseID s_snapshotId;
    /// <summary>
    /// Private editor fields read through reflection. If a field is missing, the index reads as -1,
    /// which Prototype treats as no selection.
    /// </summary>
    private static readonly FieldInfo MovementIndex = AccessTools.Field(typeof(UnitEditorManager), "currentMovementType");
    private static readonly FieldInfo TargetingIndex = AccessTools.Field(typeof(UnitEditorManager), "currentTargetingType");
    private static readonly FieldInfo LoadedUnit = AccessTools.Field(typeof(UnitEditorManager), "loadedUnit");
    internal static UnitBehaviourSettings Get(UnitBlueprint unit)
    { return unit != null && Blueprints.TryGetValue(unit, out var value) ? value : null; }
    internal static BehaviourProfile Profile(UnitBlueprint unit, string type, bool targeting) { return Get(unit)?.Find(type, targeting); }
    internal static UnitBehaviourEditorData ForEditor(UnitEditorManager manager) { return Editors.GetValue(manager, _ => new UnitBehaviourEditorData()); }
    /// <summary>
    /// Prefers the loaded blueprint's own component when its key matches the editor's selected
    /// prototype, so values already applied to the unit are shown. Otherwise it returns the
    /// prototype from the editor list.
    /// </summary>
    internal static object Component(UnitEditorManager manager, bool targeting)
    {
        object selected = Prototype(manager, targeting);
        var loaded = manager == null ? null : LoadedUnit?.GetValue(manager) as UnitBlueprint;
        object current = targeting ? (object)loaded?.TargetingComponent : loaded?.MovementComponents?.FirstOrDefault(item => BehaviourCatalog.Key(item) == BehaviourCatalog.Key(selected));
        return current != null && BehaviourCatalog.Key(current) == BehaviourCatalog.Key(selected) ? current : selected;
    }
    internal static object Prototype(UnitEditorManager manager, bool targeting)
    {
        if (manager == null) return null;
        FieldInfo field = targeting ? TargetingIndex : MovementIndex;
        int index = (int)(field?.GetValue(manager) ?? -1);
        if (!targeting)
        {
            if (index < 0 || index >= (manager.MovementTypesComponents?.Count ?? 0)) return null;
            return manager.MovementTypesComponents[index];
        }
        if (index < 0 || index >= (manager.TargetingTypesComponents?.Count ?? 0)) return null;
        return manager.TargetingTypesComponents[index];
    }
    /// <summary>
    /// Earlier settings are dropped first, so null, a version other than 1, or an empty profile
    /// list leaves the unit with none. In those cases, components that were already replaced are
    /// not restored.
    /// </summary>
    internal static void Set(UnitBlueprint unit, UnitBehaviourSettings settings)
    {
        if (unit == null) return;
        Blueprints.Remove(unit);
        if (settings?.version != 1) return;
        var copy = settings.Clone(); if (copy.profiles.Length == 0) return;
        // Records the keys the blueprint currently uses; only the first movement component counts.
        copy.activeMovement = BehaviourCatalog.Key(unit.MovementComponents?.FirstOrDefault());
        copy.activeTargeting = BehaviourCatalog.Key(unit.TargetingComponent);
        Blueprints.Add(unit, copy);
        // Each component is replaced by Configure's result, which is the original object when no
        // profile applies.
        if (unit.MovementComponents != null)
            unit.MovementComponents = unit.MovementComponents.Select(component => (IMovementComponent)Configure(component, copy.Find(BehaviourCatalog.Key(component), false))).ToList();
        if (unit.TargetingComponent != null)
            unit.TargetingComponent = (ITargetingComponent)Configure(unit.TargetingComponent, copy.Find(BehaviourCatalog.Key(unit.TargetingComponent), true));
    }
    /// <summary>
    /// Returns a shallow copy with the profile's chosen native fields written, leaving the shared
    /// original untouched. With no component, no profile or no selected fields, it returns the
    /// original.
    /// </summary>
    internal static object Configure(object component, BehaviourProfile profile)
    {
        if (component == null || profile == null) return component;
        var parameters = BehaviourCatalog.Parameters(profile.type, profile.targeting).Where(parameter => parameter.NativeField != null && Array.IndexOf(profile.fields ?? Array.Empty<int>(), parameter.Id) >= 0).ToArray();
        if (parameters.Length == 0) return component;
        // MemberwiseClone is protected, so it is invoked through reflection.
        var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(component, null);
        foreach (var parameter in parameters)
        { var field = component.GetType().GetField(parameter.NativeField); if (field != null) field.SetValue(clone, Convert.ChangeType(profile.Read(parameter.Id, parameter.Default), field.FieldType)); }
        return clone;
    }
    internal static void Copy(UnitBlueprint target, UnitBlueprint source) { Set(target, Get(source)); }
    internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint source)
    {
        // The editor works on a clone, so changes stay out of the source blueprint until they are
        // written back.
        Editors.Remove(manager); Editors.Add(manager, new UnitBehaviourEditorData { Settings = Get(source)?.Clone() ?? new UnitBehaviourSettings() });
    }
    internal static void ClearEditor(UnitEditorManager manager) { Editors.Remove(manager); }
    internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint blueprint) { Set(blueprint, ForEditor(manager).Settings); }
    internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
    {
        // The snapshot is reset on every call, so one left from an earlier save cannot attach to a
        // later unit.
        s_snapshot = null; if (serialized == null) return;
        Serialized.Remove(serialized);
        var settings = Get(unit); if (settings == null) return;
        Serialized.Add(serialized, settings.Clone()); s_snapshot = settings.Clone(); s_snapshotId = serialized.m_id;
    }
    internal static void ExtendJson(object value, ref string json)
    {
        if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json)) return;
        // If the object given to the writer is a different instance from the one captured, the
        // snapshot is used when its id matches. Either way the snapshot is cleared here.
        if (!Serialized.TryGetValue(serialized, out var settings) && serialized.m_id == s_snapshotId) settings = s_snapshot;
        s_snapshot = null;
        int end = json.LastIndexOf('}');
        // Inserts before the last closing brace: '{"a":1}' becomes '{"a":1,', then the new key and
        // its JSON, then '}'.
        if (settings != null && end >= 0) json = json.Substring(0, end).TrimEnd() + ",\n\"betterTracingBehaviourStats\":" + JsonUtility.ToJson(SerializedUnitBehaviour.From(settings)) + "\n}";
    }
    internal static void ReadJson(string json, object value)
    {
        // The earlier entry is removed first, so a missing, unreadable or wrong-version payload
        // leaves this object without settings.
        if (!(value is SerializedUnitBlueprint serialized)) return; Serialized.Remove(serialized);
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            string payload = UnitFormationData.ExtractPayload(json, JsonKey);
            var serializedSettings = string.IsNullOrEmpty(payload) ? null : JsonUtility.FromJson<SerializedUnitBehaviour>(payload);
            if (serializedSettings?.version == 1) Serialized.Add(serialized, serializedSettings.Restore());
        }
        catch (Exception e) { BetterTracingPlugin.LogPluginWarning("Could not read movement/targeting settings: " + e.Message); }
    }
    internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit) { Set(unit, serialized != null && Serialized.TryGetValue(serialized, out var settings) ? settings : null); }
    internal static void RestoreFileJson(UnitBlueprint unit, string json)
    {
        // Runs only for a unit that has an entity and no settings yet, and only when the file
        // carries the payload key. The file's id must also match the unit's GUID before anything
        // is restored.
        if (unit?.Entity == null || Get(unit) != null || string.IsNullOrEmpty(json) || UnitFormationData.ExtractPayload(json, JsonKey) == null) return;
        var serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(json); if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
        ReadJson(json, serialized); RestoreSerialized(serialized, unit);
    }
}
}
