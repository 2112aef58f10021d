/*
 * Attaches ability settings to unit blueprints, editor sessions and serialized blueprints through
 * ConditionalWeakTables, so the data lives only as long as those objects, and carries it through
 * save and load. On save, CaptureSerialized tags the serialized blueprint and ExtendJson appends
 * the data as an extra JSON property. On load, ReadJson or RestoreFileJson parse it back, and
 * RestoreSerialized or Set attach it to the blueprint. LoadEditor clones data into an editor
 * session, and EditorBlueprint writes it back after dropping slots that no longer match the unit's
 * spawned children.
 */
using System;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitAbilityData
    {
        internal const string JsonKey = "betterTracingAbilities";
        static readonly ConditionalWeakTable<UnitBlueprint, UnitAbilitySettings> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitAbilitySettings>();
        static readonly ConditionalWeakTable<UnitEditorManager, UnitAbilitySettings> Editors = new ConditionalWeakTable<UnitEditorManager, UnitAbilitySettings>();
        static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitAbilitySettings> Serialized = new ConditionalWeakTable<SerializedUnitBlueprint, UnitAbilitySettings>();
        /// <summary>
        /// Thread-static fallback for ExtendJson when it gets a serialized blueprint that is not in
        /// Serialized but has the same id as the last capture.
        /// </summary>
        [ThreadStatic] static UnitAbilitySettings s_snapshot;
        [ThreadStatic] static DatabaseID s_snapshotId;

        internal static UnitAbilitySettings Get(UnitBlueprint unit) => unit != null && Blueprints.TryGetValue(unit, out var data) ? data : null;
        /// <summary>
        /// Creates and keeps an empty settings object the first time a manager is asked for.
        /// </summary>
        internal static UnitAbilitySettings ForEditor(UnitEditorManager manager) => Editors.GetValue(manager, _ => new UnitAbilitySettings());

        internal static void Set(UnitBlueprint unit, UnitAbilitySettings data)
        {
            if (unit == null) return;
            // Any old entry is removed first, so null or empty data clears the unit. Stored data
            // is a clone.
            Blueprints.Remove(unit);
            if (data?.HasValues == true) Blueprints.Add(unit, data.Clone());
        }

        internal static void Copy(UnitBlueprint unit, UnitBlueprint source) => Set(unit, Get(source));

        internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint unit)
        {
            Editors.Remove(manager);
            Editors.Add(manager, Get(unit)?.Clone() ?? new UnitAbilitySettings());
        }

        internal static void ClearEditor(UnitEditorManager manager) => Editors.Remove(manager);

        /// <summary>
        /// Gives the default DatabaseID when the object, its SpecialAbility or its Entity is
        /// missing.
        /// </summary>
        internal static DatabaseID Id(GameObject asset) => asset?.GetComponent<SpecialAbility>()?.Entity?.GUID ?? default(DatabaseID);

        internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint unit)
        {
            var data = ForEditor(manager).Clone();
            var childCount = unit.objectsToSpawnAsChildren?.Length ?? 0;
            // Slot i is kept only while child i exists and holds the same ability, so moved or
            // removed abilities lose their values.
            for (var i = 0; i < data.slots.Count; i++)
                if (i >= childCount || data.slots[i]?.Matches(Id(unit.objectsToSpawnAsChildren[i])) != true)
                    data.slots[i] = null;
            Set(unit, data);
        }

        internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
        {
            // Cleared up front so that a snapshot from an earlier capture is not used when this
            // one has no data.
            s_snapshot = null;
            if (serialized == null) return;
            Serialized.Remove(serialized);
            var data = Get(unit)?.Clone();
            if (data?.HasValues != true) return;
            Serialized.Add(serialized, data);
            s_snapshotId = serialized.m_id;
            s_snapshot = data;
        }

        internal static void ExtendJson(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json)) return;
            // The snapshot is consumed here whether or not it was used.
            if (!Serialized.TryGetValue(serialized, out var data) && serialized.m_id == s_snapshotId) data = s_snapshot;
            s_snapshot = null;
            if (data?.HasValues != true) return;
            // Splices the property in before the last closing brace: {"a":1} becomes
            // {"a":1,\n"betterTracingAbilities":{...}\n}.
            var index = json.LastIndexOf('}');
            if (index >= 0) json = json.Substring(0, index).TrimEnd() + ",\n" +
                $"\"{JsonKey}\":{JsonUtility.ToJson(SerializedUnitAbilities.From(data))}\n}}";
        }

        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized)) return;
            // Old data is dropped before parsing, so a payload that is missing, has another
            // version or fails to parse leaves the blueprint with none. Exceptions are logged as a
            // warning.
            Serialized.Remove(serialized);
            try
            {
                var payload = string.IsNullOrEmpty(json) ? null : UnitFormationData.ExtractPayload(json, JsonKey);
                var data = payload == null ? null : JsonUtility.FromJson<SerializedUnitAbilities>(payload);
                var settings = data?.version == 1 ? data.Restore() : null;
                if (settings?.HasValues == true) Serialized.Add(serialized, settings);
            }
            catch (Exception exception) { BetterTracingPlugin.LogPluginWarning("Could not read ability settings: " + exception.Message); }
        }

        internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit) =>
            Set(unit, serialized != null && Serialized.TryGetValue(serialized, out var data) ? data : null);

        internal static void RestoreFileJson(UnitBlueprint unit, string json)
        {
            // Runs only for a unit with an Entity, no settings yet and a payload in the text. The
            // parsed blueprint's id must then equal the unit's GUID.
            if (unit?.Entity == null || Get(unit)?.HasValues == true || string.IsNullOrEmpty(json) ||
                UnitFormationData.ExtractPayload(json, JsonKey) == null) return;
            var serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
            ReadJson(json, serialized);
            if (!Serialized.TryGetValue(serialized, out var data)) return;
            var settings = data.Clone();
            var children = unit.objectsToSpawnAsChildren ?? new GameObject[0];
            // Trims slots against the unit's children the same way EditorBlueprint does.
            for (var i = 0; i < settings.slots.Count; i++)
                if (i >= children.Length || settings.slots[i]?.Matches(Id(children[i])) != true) settings.slots[i] = null;
            Set(unit, settings);
        }
    }
}
