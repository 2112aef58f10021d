/*
 * Keeps team-independent base settings on unit blueprints, editor sessions and serialized
 * blueprints, and moves them between those stages. While editing, the settings are cloned into the
 * manager's entry, SaveEditor updates that entry, and EditorBlueprint validates it back onto a
 * blueprint. On save, CaptureSerialized pairs the settings with the serialized blueprint and
 * ExtendJson appends them under JsonKey. On load, ReadJson extracts them and RestoreSerialized or
 * RestoreFileJson puts them back on the blueprint.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

/// <summary>Team-independent base settings, stored separately and saved with a unit.</summary>
internal static class UnitBaseData
{
    /// <summary>
    /// Weak tables let an entry vanish with its key object, so nothing needs removing when
    /// blueprints, editors or serialized copies are discarded.
    /// </summary>
    static readonly ConditionalWeakTable<UnitBlueprint, UnitBaseSettings> Blueprints = new();
    static readonly ConditionalWeakTable<UnitEditorManager, UnitBaseSettings> Editors = new();
    static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitBaseSettings> Serialized = new();
    internal const string JsonKey = "betterTracingBase";
    /// <summary>
    /// Per-thread fallback from CaptureSerialized to ExtendJson, used when the object reaching
    /// ExtendJson is not the registered one but has the same id; ExtendJson clears it after one
    /// call.
    /// </summary>
    [ThreadStatic] static UnitBaseSettings s_snapshot;
    [ThreadStatic] static DatabaseID s_snapshotId;

    internal static UnitBaseSettings Get(UnitBlueprint unit) { return unit != null && Blueprints.TryGetValue(unit, out var data) ? data : null; }
    internal static UnitBaseSettings ForEditor(UnitEditorManager manager) { return Editors.GetValue(manager, _ => new()); }
    internal static void Set(UnitBlueprint unit, UnitBaseSettings data)
    {
        if (unit == null) return;
        // Removing first means null, non-version-1, empty or mismatched data clears the unit's
        // settings instead of keeping the old ones.
        Blueprints.Remove(unit);
        var clone = data is { version: 1 } ? data.Clone() : null;
        // Settings are stored only when they match the rider catalog id of the unit's base, so
        // settings made for a different base are dropped.
        if (clone?.HasValues == true && clone.Matches(UnitRiderCatalog.Id(unit.UnitBase))) Blueprints.Add(unit, clone);
    }
    internal static void Copy(UnitBlueprint unit, UnitBlueprint source) { Set(unit, Get(source)); }
    /// <summary>
    /// Clones so edits in the editor leave the blueprint's stored settings unchanged until
    /// EditorBlueprint runs.
    /// </summary>
    internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint unit) { Editors.Remove(manager); Editors.Add(manager, Get(unit)?.Clone() ?? new()); }
    internal static void ClearEditor(UnitEditorManager manager) { Editors.Remove(manager); }
    internal static void SaveEditor(UnitEditorManager manager, UnitBaseSettings data)
    {
        var editor = ForEditor(manager);
        var clone = data.Clone();
        // Fields are copied into the existing editor instance rather than replacing it, so holders
        // of ForEditor's object see the update.
        editor.baseMod = clone.baseMod;
        editor.baseId = clone.baseId;
        editor.values = clone.values;
        editor.colors = clone.colors;
    }
    internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint unit) { Set(unit, ForEditor(manager)); }

    internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
    {
        s_snapshot = null;
        if (serialized == null) return;
        Serialized.Remove(serialized);
        var clone = Get(unit)?.Clone();
        if (clone?.HasValues != true) return;
        Serialized.Add(serialized, clone);
        s_snapshot = clone;
        s_snapshotId = serialized.m_id;
    }
    internal static void ExtendJson(object value, ref string json)
    {
        if (value is not SerializedUnitBlueprint serialized || string.IsNullOrEmpty(json)) return;
        if (!Serialized.TryGetValue(serialized, out var data) && serialized.m_id == s_snapshotId) data = s_snapshot;
        s_snapshot = null;
        // The payload is spliced in before the last closing brace: {"a":1} becomes {"a":1, a
        // newline, "betterTracingBase":{...}, a newline and }.
        var end = json.LastIndexOf('}');
        if (data?.HasValues == true && end >= 0)
            json = json.Substring(0, end).TrimEnd() + $",\n\"{JsonKey}\":{JsonUtility.ToJson(SerializedUnitBaseSettings.From(data))}\n}}";
    }

    internal static void ReadJson(string json, object value)
    {
        if (value is not SerializedUnitBlueprint serialized) return;
        // Cleared before parsing so a missing or unreadable payload leaves no earlier entry
        // behind.
        Serialized.Remove(serialized);
        try
        {
            var payload = string.IsNullOrEmpty(json) ? null : UnitFormationData.ExtractPayload(json, JsonKey);
            var restored = payload == null ? null : JsonUtility.FromJson<SerializedUnitBaseSettings>(payload);
            var data = restored is { version: 1 } ? restored.Restore() : null;
            if (data?.HasValues == true) Serialized.Add(serialized, data);
        }
        catch (Exception exception) { BetterTracingPlugin.LogPluginWarning("Could not read base settings: " + exception.Message); }
    }

    internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit)
    { Set(unit, serialized != null && Serialized.TryGetValue(serialized, out var data) ? data : null); }

    internal static void RestoreFileJson(UnitBlueprint unit, string json)
    {
        // Only fills a unit that has no settings yet and whose JSON carries the payload; the GUID
        // check below also requires the file to belong to this unit.
        if (unit?.Entity == null || Get(unit) != null || string.IsNullOrEmpty(json) || UnitFormationData.ExtractPayload(json, JsonKey) == null) return;
        var serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
        if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
        ReadJson(json, serialized);
        RestoreSerialized(serialized, unit);
    }
}
