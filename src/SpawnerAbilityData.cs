/*
 * Attaches spawner-ability settings (unit to spawn, interval, spawn level) to editor ability
 * wrappers and to unit blueprints, and moves them between the editor, blueprints and saved data.
 * In the editor each equipped spawner wrapper owns its settings. CaptureEditorBlueprint copies
 * those settings onto the blueprint in equipped order, and RestoreEditorBlueprint copies them back
 * by position. For saving, CaptureForSerialization buffers clones per thread, and
 * AddToExtendedSave writes them as prefixed name/value pairs into one external serialized-unit
 * type, then clears the buffer. Loading runs back through RestoreFromExtendedSave or ImportLegacy,
 * which parse the same four-field pipe-separated text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal static class SpawnerAbilityData
{
    /// <summary>
    /// A null wrapper gets a fresh settings object that nothing keeps. Otherwise the table creates
    /// one on first access and returns that same instance on every later call.
    /// </summary>
    internal static SpawnerAbilitySettings GetOrCreate(UnitEditorManager.EquipedSpecialAbility wrapper)
    {
        return wrapper == null ? new SpawnerAbilitySettings() : EquippedSettings.GetValue(wrapper, _ => new SpawnerAbilitySettings());
    }

    internal static IReadOnlyList<UnitEditorManager.EquipedSpecialAbility> GetEquippedAbilities(UnitEditorManager manager)
    {
        // Reads the manager's private list by reflection and returns the live list, not a copy. If
        // the field is missing or holds another type, an empty array comes back, so callers can
        // iterate without null checks.
        return EquippedAbilitiesField?.GetValue(manager) is List<UnitEditorManager.EquipedSpecialAbility> list ? list : Array.Empty<UnitEditorManager.EquipedSpecialAbility>();
    }

    internal static UnitEditorManager.EquipedSpecialAbility GetLastSpawner(UnitEditorManager manager)
    {
        // Scans from the end so the most recently equipped spawner is returned. Returns null when
        // no spawner is equipped.
        var equipped = GetEquippedAbilities(manager);
        for (var i = equipped.Count - 1; i >= 0; --i)
            if (SpawnerAbilityRegistry.IsSpawner(equipped[i]?.prop))
                return equipped[i];
        return null;
    }

    internal static void EnsureEquippedState(UnitEditorManager manager)
    {
        // Makes sure every equipped spawner has a settings entry before anything reads it.
        foreach (var wrapper in GetEquippedAbilities(manager))
            if (SpawnerAbilityRegistry.IsSpawner(wrapper?.prop))
                GetOrCreate(wrapper);
    }

    internal static void CaptureEditorBlueprint(UnitEditorManager manager, UnitBlueprint blueprint)
    {
        if (manager == null || blueprint == null) return;
        var data = UnitAbilityData.ForEditor(manager);
        // The index is paired before filtering, so it stays the position in the full equipped list
        // that editor slot data uses. For example, spawners at equipped positions 1 and 3 read
        // slots 1 and 3 but become blueprint entries 0 and 1.
        var entries = GetEquippedAbilities(manager).Select((wrapper, index) => (wrapper, index))
            .Where(entry => SpawnerAbilityRegistry.IsSpawner(entry.wrapper?.prop))
            .Select(entry => SpawnerAbilitySettings.FromSlot(data.At(entry.index, SpawnerAbilityRegistry.AbilityId), GetOrCreate(entry.wrapper))).ToList();
        SetBlueprintSettings(blueprint, entries);
    }

    internal static void RestoreEditorBlueprint(UnitEditorManager manager, UnitBlueprint blueprint)
    {
        if (manager == null || blueprint == null) return;
        var entries = GetBlueprintSettings(blueprint);
        // The cursor counts spawners only, pairing the nth equipped spawner with the nth stored
        // entry. Spawners beyond the stored entries keep their current settings.
        var cursor = 0;
        foreach (var wrapper in GetEquippedAbilities(manager))
        {
            if (!SpawnerAbilityRegistry.IsSpawner(wrapper?.prop)) continue;
            var settings = GetOrCreate(wrapper);
            if (cursor < entries.Count)
                settings.CopyFrom(entries[cursor]);
            ++cursor;
        }
    }

    internal static void CaptureForSerialization(UnitBlueprint blueprint)
    {
        // Clones the entries so edits made after capture do not change what gets written. A null
        // blueprint clears any pending capture.
        s_pendingSerializedSettings = blueprint == null ? null : GetBlueprintSettings(blueprint).Select(settings => settings.Clone()).ToList();
    }

    /// <summary>
    /// Each entry becomes "modID|ID|interval|level". The "R" format lets the float parse back to
    /// the same value, and the interval is written as stored, without normalizing.
    /// </summary>
    internal static string[] ExportLegacy(UnitBlueprint blueprint) =>
        GetBlueprintSettings(blueprint).Select(settings => string.Join("|", settings.UnitId.m_modID.ToString(CultureInfo.InvariantCulture), settings.UnitId.m_ID.ToString(CultureInfo.InvariantCulture),
            settings.Interval.ToString("R", CultureInfo.InvariantCulture), ((int)settings.SpawnLevel).ToString(CultureInfo.InvariantCulture))).ToArray();

    internal static void ImportLegacy(UnitBlueprint blueprint, string[] values)
    {
        // Only the first MaxSpawners strings are read, and unparseable ones are dropped, so later
        // entries shift down. If nothing parses, the blueprint keeps its existing settings.
        if (values == null || values.Length == 0) return;
        var settings = new List<SpawnerAbilitySettings>();
        foreach (var serialized in values.Take(MaxSpawners))
            if (TryParseSettings(serialized, out var parsed))
                settings.Add(parsed);
        if (settings.Count > 0)
            SetBlueprintSettings(blueprint, settings);
    }

    internal static void AddToExtendedSave(object serializedUnit)
    {
        // Runs only when a capture is pending and the object is the expected type. The type is
        // matched by full name, so no compile-time reference to it is needed.
        if (s_pendingSerializedSettings == null || serializedUnit == null || serializedUnit.GetType().FullName != ExtendedSaveTypeName) return;
        try
        {
            var addData = AccessTools.Method(serializedUnit.GetType(), "AddData", new[] { typeof(string), typeof(string) });
            if (addData == null) return;

            var namesField = AccessTools.Field(serializedUnit.GetType(), "extraFieldNames");
            var valuesField = AccessTools.Field(serializedUnit.GetType(), "extraFieldValues");
            // Removes earlier prefixed pairs before adding new ones, so entries from a previous
            // save do not outlive a removed spawner. The loop walks backwards so each RemoveAt
            // leaves the unvisited indices unshifted.
            if (namesField?.GetValue(serializedUnit) is IList<string> names && valuesField?.GetValue(serializedUnit) is IList<string> values)
                for (var i = Math.Min(names.Count, values.Count) - 1; i >= 0; --i)
                    if (!string.IsNullOrEmpty(names[i]) && names[i].StartsWith(SavePrefix, StringComparison.Ordinal))
                    {
                        names.RemoveAt(i);
                        values.RemoveAt(i);
                    }

            // Names are SavePrefix plus the position, e.g. "MoreStats.Spawner.0" and
            // "MoreStats.Spawner.1" for two spawners.
            for (var i = 0; i < s_pendingSerializedSettings.Count; ++i)
            {
                var settings = s_pendingSerializedSettings[i];
                var serialized = string.Join("|", settings.UnitId.m_modID.ToString(CultureInfo.InvariantCulture), settings.UnitId.m_ID.ToString(CultureInfo.InvariantCulture),
                    SpawnerAbilitySettings.NormalizeInterval(settings.Interval).ToString("R", CultureInfo.InvariantCulture),
                    ((int)settings.SpawnLevel).ToString(CultureInfo.InvariantCulture));
                addData.Invoke(serializedUnit, new object[] { SavePrefix + i.ToString(CultureInfo.InvariantCulture), serialized });
            }
        }
        finally
        {
            // Runs on every exit, including the early return and reflection exceptions. As a
            // result, a capture applies to at most the next save call on this thread.
            s_pendingSerializedSettings = null;
        }
    }

    internal static void RestoreFromExtendedSave(SerializedUnitBlueprint serializedUnit, UnitBlueprint blueprint)
    {
        // Returns early when StandaloneUnitData reports modern data for this unit. In that case
        // these extra fields are not read.
        if (serializedUnit == null || blueprint == null || StandaloneUnitData.HasModern(serializedUnit) || serializedUnit.GetType().FullName != ExtendedSaveTypeName) return;
        var namesField = AccessTools.Field(serializedUnit.GetType(), "extraFieldNames");
        var valuesField = AccessTools.Field(serializedUnit.GetType(), "extraFieldValues");
        if (namesField?.GetValue(serializedUnit) is not IList<string> names || valuesField?.GetValue(serializedUnit) is not IList<string> values) return;

        // Keys are the numeric suffixes, limited to 0 through 4. On a duplicate key the later
        // value wins. Gaps collapse, so keys 0 and 2 become list positions 0 and 1.
        var ordered = new SortedDictionary<int, SpawnerAbilitySettings>();
        for (int i = 0, count = Math.Min(names.Count, values.Count); i < count; ++i)
        {
            var name = names[i];
            if (string.IsNullOrEmpty(name) || !name.StartsWith(SavePrefix, StringComparison.Ordinal) ||
                !int.TryParse(name.Substring(SavePrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
                index < 0 || index >= MaxSpawners || !TryParseSettings(values[i], out var settings)) continue;
            ordered[index] = settings;
        }
        // The blueprint's settings are replaced even when no pair matched, leaving it with an
        // empty list.
        SetBlueprintSettings(blueprint, ordered.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToList());
    }

    internal static bool TryGetRuntimeSettings(UnitBlueprint blueprint, int spawnerIndex, out SpawnerAbilitySettings settings)
    {
        settings = null;
        if (blueprint == null || spawnerIndex < 0) return false;
        // spawnerIndex counts only spawner children, so it is mapped to child positions. For
        // example, with children [A, spawner, B, spawner], spawnerIndex 1 maps to child slot 3.
        var spawnerSlots = (blueprint.objectsToSpawnAsChildren ?? Array.Empty<GameObject>())
            .Select((asset, index) => (asset, index))
            .Where(entry => UnitAbilityData.Id(entry.asset) == SpawnerAbilityRegistry.AbilityId)
            .Select(entry => entry.index).ToArray();
        var slot = spawnerIndex < spawnerSlots.Length ? UnitAbilityData.Get(blueprint)?.At(spawnerSlots[spawnerIndex], SpawnerAbilityRegistry.AbilityId) : null;
        var persistent = GetBlueprintSettings(blueprint);
        // Merges the slot data with the stored entry at the same spawner position; either may be
        // null when out of range. The method returns true only when the result has a selected
        // unit.
        settings = SpawnerAbilitySettings.FromSlot(slot, spawnerIndex < persistent.Count ? persistent[spawnerIndex] : null);
        return settings.HasSelectedUnit;
    }

    internal static WeaponSlotSettings EditorSlot(UnitEditorManager manager, UnitEditorManager.EquipedSpecialAbility wrapper)
    {
        var index = UnitAbilityRuntime.Equipped(manager).IndexOf(wrapper);
        var slot = UnitAbilityData.ForEditor(manager).At(index, SpawnerAbilityRegistry.AbilityId);
        // Returns a clone of the editor slot when it holds a recipe, so later edits do not touch
        // the stored slot. Otherwise it builds a slot from the wrapper's own settings.
        return SpawnerAbilitySettings.HasRecipe(slot) ? slot.Clone() : GetOrCreate(wrapper).ToSlot(SpawnerAbilityRegistry.AbilityId);
    }

    internal static WeaponSlotSettings SaveEditor(UnitEditorManager.EquipedSpecialAbility wrapper, WeaponSlotSettings draft)
    {
        // Works on a clone so the caller's draft stays unchanged. An empty spawner-unit value is
        // added when the draft has no recipe. The parsed result is then stored on the wrapper and
        // returned as a fresh slot.
        var clone = draft.Clone();
        if (!SpawnerAbilitySettings.HasRecipe(clone))
            clone.values.Add(new WeaponSettingValue { key = "a:spawner/unit", text = "" });
        var settings = SpawnerAbilitySettings.FromSlot(clone, null);
        GetOrCreate(wrapper).CopyFrom(settings);
        return settings.ToSlot(SpawnerAbilityRegistry.AbilityId);
    }

    private static bool TryParseSettings(string serialized, out SpawnerAbilitySettings settings)
    {
        settings = null;
        var parts = serialized?.Split('|');
        // Requires exactly four fields that all parse with invariant culture. Any failure returns
        // false and leaves settings null.
        if (parts == null || parts.Length != 4 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var modId) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var interval) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var spawnLevel)) return false;
        // The first spawn delay takes the same normalized interval. Any level other than the
        // Sandbox value becomes Campaign.
        settings = new SpawnerAbilitySettings
        {
            UnitId = new DatabaseID(modId, id), Interval = SpawnerAbilitySettings.NormalizeInterval(interval),
            FirstSpawnDelay = SpawnerAbilitySettings.NormalizeInterval(interval), SpawnLevel = spawnLevel == (int)SpawnerSpawnLevel.Sandbox ? SpawnerSpawnLevel.Sandbox : SpawnerSpawnLevel.Campaign
        };
        return true;
    }

    internal static void Copy(UnitBlueprint blueprint, UnitBlueprint source)
    {
        // Copying onto itself does nothing. A null source yields an empty list and clears the
        // target's settings.
        if (blueprint == null || ReferenceEquals(blueprint, source)) return;
        SetBlueprintSettings(blueprint, GetBlueprintSettings(source).Select(settings => settings.Clone()).ToList());
    }

    private static void SetBlueprintSettings(UnitBlueprint blueprint, List<SpawnerAbilitySettings> settings)
    {
        // Removes the old entry first, because ConditionalWeakTable.Add throws when the key
        // already exists.
        BlueprintSettings.Remove(blueprint);
        BlueprintSettings.Add(blueprint, new SpawnerBlueprintSettings { Entries = settings ?? new List<SpawnerAbilitySettings>() });
    }

    private static List<SpawnerAbilitySettings> GetBlueprintSettings(UnitBlueprint blueprint)
    {
        // When present, the stored list itself is returned, so callers that modify it change the
        // blueprint's state. Otherwise a new empty list is returned.
        return blueprint != null && BlueprintSettings.TryGetValue(blueprint, out var settings) ? settings.Entries ?? new List<SpawnerAbilitySettings>() : new List<SpawnerAbilitySettings>();
    }

    private const string SavePrefix = "MoreStats.Spawner.";
    private const string ExtendedSaveTypeName = "StayCombatFix.UnitMarker.ExtraSerializedUnit";
    private const int MaxSpawners = 5;

    /// <summary>
    /// ThreadStatic keeps a capture made on one thread from being written by a save running on
    /// another.
    /// </summary>
    [ThreadStatic] private static List<SpawnerAbilitySettings> s_pendingSerializedSettings;
    private static readonly FieldInfo EquippedAbilitiesField = AccessTools.Field(typeof(UnitEditorManager), "equipedAbilities");
    /// <summary>
    /// Weak tables keep each settings entry only as long as its wrapper or blueprint object is
    /// alive, without holding those objects alive themselves.
    /// </summary>
    private static readonly ConditionalWeakTable<UnitEditorManager.EquipedSpecialAbility, SpawnerAbilitySettings> EquippedSettings = new();
    private static readonly ConditionalWeakTable<UnitBlueprint, SpawnerBlueprintSettings> BlueprintSettings = new();

    private sealed class SpawnerBlueprintSettings
    {
        internal List<SpawnerAbilitySettings> Entries = new();
    }
}
