/*
 * Keeps a per-unit flee distance that replaces the value of every FleeDistance movement component,
 * and carries it through the unit editor and unit JSON. Settings live in weak-keyed tables for
 * blueprints, editor managers and serialized blueprints, so an entry goes away with its key.
 * Saving needs CaptureSerialized before ExtendJson, which appends the settings under JsonKey.
 * Loading runs ReadJson then RestoreSerialized, or RestoreFileJson from raw file text. Settings
 * are cloned whenever they move into a table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Custom unit data.
/// Serialization data.
/// If it is present, it replaces FleeDistance at runtime.
/// </summary>
internal static class FleeDistanceData
{
    internal const string JsonKey = "betterTracingFleeDistance";
    private static readonly ConditionalWeakTable<UnitBlueprint, FleeDistanceSettings> Blueprints = new();
    private static readonly ConditionalWeakTable<UnitEditorManager, FleeDistanceEditorData> Editors = new();
    private static readonly ConditionalWeakTable<SerializedUnitBlueprint, FleeDistanceSettings> Serialized = new();
    /// <summary>
    /// Thread-local fallback for ExtendJson. It holds a clone of the last captured settings and the
    /// id of their blueprint, used when the serialized instance reaching ExtendJson is not the one
    /// that was captured.
    /// </summary>
    [ThreadStatic] private static FleeDistanceSettings s_snapshot;
    [ThreadStatic] private static DatabaseID s_snapshotId;

    internal static bool HasFlee(UnitBlueprint unit) => unit?.MovementComponents?.Any(component => component is FleeDistance) == true;
    /// <summary>
    /// Value of the first FleeDistance component; 0 when the list is null or holds none.
    /// </summary>
    internal static float NativeDistance(IEnumerable<IMovementComponent> components) => components?.OfType<FleeDistance>().Select(component => component.Value).FirstOrDefault() ?? 0f;

    internal static bool Selected(UnitEditorManager manager)
    {
        if (manager == null) return false;
        // Reads the editor's private movement index by reflection. If the field is absent, -1
        // makes the range check below fail instead of throwing.
        int movementIndex = (int)(AccessTools.Field(typeof(UnitEditorManager), "currentMovementType")?.GetValue(manager) ?? -1);
        return manager.MovementTypesComponents != null && movementIndex >= 0 && movementIndex < manager.MovementTypesComponents.Count && manager.MovementTypesComponents[movementIndex] is FleeDistance;
    }

    /// <summary>
    /// Creates the entry lazily, seeding DefaultDistance from the editor's movement choices.
    /// </summary>
    internal static FleeDistanceEditorData ForEditor(UnitEditorManager manager) => Editors.GetValue(manager, owner => new FleeDistanceEditorData { DefaultDistance = NativeDistance(owner.MovementTypesComponents) });
    internal static FleeDistanceSettings Get(UnitBlueprint unit) => unit != null && Blueprints.TryGetValue(unit, out var data) ? data : null;

    internal static void Set(UnitBlueprint unit, FleeDistanceSettings data)
    {
        if (unit == null) return;
        // Any earlier entry is dropped first, so null data or a unit without flee movement leaves
        // no settings behind. The components are not reverted in that case.
        Blueprints.Remove(unit);
        if (data == null || !HasFlee(unit)) return;
        data = data.Clone();
        Blueprints.Add(unit, data);
        // Rebuilds the list, swapping every FleeDistance for a fresh one carrying the stored
        // distance. With a distance of 12, a FleeDistance of 5 becomes 12 and other components
        // stay as they are.
        unit.MovementComponents = unit.MovementComponents.Select(component => component is FleeDistance
            ? new FleeDistance { Value = data.distance } : component).ToList();
    }

    internal static void Copy(UnitBlueprint unit, UnitBlueprint source) => Set(unit, Get(source));

    internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint unit)
    {
        // Replaces any state left from a previously loaded unit.
        Editors.Remove(manager);
        Editors.Add(manager, new FleeDistanceEditorData { Settings = Get(unit)?.Clone(), DefaultDistance = NativeDistance(manager.MovementTypesComponents) });
        // A flee unit without stored settings gets them seeded from its own native distance, so
        // the editor has a value to show and edit.
        if (Get(unit) == null && HasFlee(unit)) ForEditor(manager).Settings = new FleeDistanceSettings { distance = NativeDistance(unit.MovementComponents) };
    }

    internal static void ClearEditor(UnitEditorManager manager) => Editors.Remove(manager);
    /// <summary>
    /// Stored settings are applied only while flee movement is selected; any other movement clears
    /// them.
    /// </summary>
    internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint unit) => Set(unit, Selected(manager) ? ForEditor(manager).Settings : null);

    internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
    {
        // Reset up front so a snapshot from an earlier save can't attach to this blueprint.
        s_snapshot = null;
        if (serialized == null) return;
        Serialized.Remove(serialized);
        var data = Get(unit);
        if (data == null) return;
        Serialized.Add(serialized, data.Clone());
        s_snapshot = data.Clone();
        s_snapshotId = serialized.m_id;
    }

    internal static void ExtendJson(object value, ref string json)
    {
        if (value is not SerializedUnitBlueprint serialized || string.IsNullOrEmpty(json)) return;
        // Falls back to the snapshot only when the ids match; the snapshot is consumed either way.
        if (!Serialized.TryGetValue(serialized, out var data) && serialized.m_id == s_snapshotId) data = s_snapshot;
        s_snapshot = null;
        int index = json.LastIndexOf('}');
        // Splices the entry in before the last closing brace, so {"a":1} becomes {"a":1, then a
        // newline, "betterTracingFleeDistance":{...}, a newline and }. Any text after that brace
        // is dropped.
        if (data != null && index >= 0) json = json.Substring(0, index).TrimEnd() + ",\n\"" + JsonKey + "\":" + JsonUtility.ToJson(data) + "\n}";
    }

    internal static void ReadJson(string json, object value)
    {
        if (value is not SerializedUnitBlueprint serialized) return;
        // Cleared first, so JSON without the key, with another version, or that fails to parse
        // leaves no stale settings.
        Serialized.Remove(serialized);
        try
        {
            string payload = UnitFormationData.ExtractPayload(json, JsonKey);
            var data = string.IsNullOrEmpty(payload) ? null : JsonUtility.FromJson<FleeDistanceSettings>(payload);
            // Only version 1 payloads are accepted.
            if (data != null && data.version == 1) Serialized.Add(serialized, data.Clone());
        }
        catch (Exception e) { BetterTracingPlugin.LogPluginWarning("Could not read Flee Distance settings: " + e.Message); }
    }

    internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit) =>
        Set(unit, serialized != null && Serialized.TryGetValue(serialized, out var data) ? data : null);

    internal static void RestoreFileJson(UnitBlueprint unit, string json)
    {
        // Runs only for a flee unit that has an entity, has no settings yet, and whose JSON
        // contains the key.
        if (unit?.Entity == null || Get(unit) != null || !HasFlee(unit) || string.IsNullOrEmpty(json) || UnitFormationData.ExtractPayload(json, JsonKey) == null) return;
        var serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
        // The file must describe this very unit, matched by its GUID.
        if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
        ReadJson(json, serialized);
        RestoreSerialized(serialized, unit);
    }
}
