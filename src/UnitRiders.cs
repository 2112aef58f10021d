/*
 * Keeps each unit's rider slot choices beside the game's blueprints and carries them through
 * saving and loading. Per-unit settings (a base identity, slot keys, a rider database ID per slot
 * and an optional captured JSON copy of an edited rider) live in weak tables keyed by
 * UnitBlueprint and SerializedUnitBlueprint. Set and Apply check the settings against the catalog
 * entry for the unit's base, then write the resolved riders into the blueprint's private fields by
 * reflection. When saving, Capture copies a unit's settings onto its record and Extend appends
 * them to the record's JSON under JsonKey. When loading, Read parses them back onto the record and
 * Restore pushes them onto a unit.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMap;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Public fields are what JsonUtility writes; the recipe cache is marked NonSerialized so it
    /// stays out of the saved JSON.
    /// </summary>
    [Serializable]
    public sealed class UnitRiderSettings
    {
        /// <summary>
        /// Matches and Read accept only version 1, so settings with any other value are ignored.
        /// </summary>
        public int version = 1;
        public int baseMod, baseId;
        public string[] slots = Array.Empty<string>();
        /// <summary>
        /// riderMods, riderIds and copies are parallel per-slot arrays: slot i holds the rider
        /// (riderMods[i], riderIds[i]) and copies[i] holds its captured edit, or an empty string.
        /// </summary>
        public int[] riderMods = Array.Empty<int>();
        public int[] riderIds = Array.Empty<int>();
        public string[] copies = Array.Empty<string>();
        /// <summary>
        /// Parsed recipe per slot, built lazily by Recipe and dropped whenever that slot's copy
        /// changes.
        /// </summary>
        [NonSerialized] private RiderRecipe[] _recipes;

        /// <summary>
        /// The arrays are copied so the clone can be edited independently, and null arrays become
        /// empty. The recipe array is copied too, but the recipe objects in it are shared.
        /// </summary>
        internal UnitRiderSettings Clone() => new()
        {
            version = version,
            baseMod = baseMod,
            baseId = baseId,
            slots = (slots?.ToArray()) ?? Array.Empty<string>(),
            riderMods = (riderMods?.ToArray()) ?? Array.Empty<int>(),
            riderIds = (riderIds?.ToArray()) ?? Array.Empty<int>(),
            copies = (copies?.ToArray()) ?? Array.Empty<string>(),
            _recipes = _recipes?.ToArray()
        };
        /// <summary>
        /// An out-of-range index, or arrays of unequal length, yields default, which Resolve treats
        /// as an empty slot.
        /// </summary>
        internal DatabaseID At(int index) =>
            index >= 0 && index < riderIds.Length && index < riderMods.Length
                ? new DatabaseID(riderMods[index], riderIds[index]) : default;
        internal string CopyAt(int index) => index >= 0 && index < (copies?.Length ?? 0) ? copies[index] ?? "" : "";
        private void PrepareCopies()
        {
            // Array.Resize on a null array creates a new one, and otherwise pads or truncates.
            // This keeps copies and the cache aligned with riderIds.
            if (copies == null || copies.Length != riderIds.Length) Array.Resize(ref copies, riderIds.Length);
            if (_recipes == null || _recipes.Length != riderIds.Length) Array.Resize(ref _recipes, riderIds.Length);
        }
        internal UnitBlueprint Resolve(int index)
        {
            // An empty slot resolves to null, and that null is kept in the Riders array that Apply
            // builds.
            if (At(index) == default)
                return null;
            string json = CopyAt(index);
            // A slot with a captured copy resolves through its recipe. A slot without one resolves
            // from the database ID alone.
            return json.Length != 0 ? Recipe(index, json).Resolve() : UnitFormationData.Resolve(At(index));
        }
        private RiderRecipe Recipe(int index, string json)
        {
            PrepareCopies();
            var recipe = _recipes[index];
            // The cache is checked against the JSON text, so a different copy string builds a new
            // recipe.
            if (recipe == null || recipe.Json != json) _recipes[index] = recipe = new RiderRecipe(json);
            return recipe;
        }
        internal int CopyHash(int index)
        {
            string json = CopyAt(index);
            return json.Length != 0 ? Recipe(index, json).Hash : 0;
        }
        /// <summary>
        /// Choosing a plain database rider discards any edited copy of that slot. The index must
        /// lie within riderMods and riderIds.
        /// </summary>
        internal void Put(int index, DatabaseID id)
        {
            PrepareCopies();
            riderMods[index] = id.m_modID;
            riderIds[index] = id.m_ID;
            copies[index] = "";
            _recipes[index] = null;
        }
        internal void PutCopy(int index, UnitBlueprint edited)
        {
            // The edit is captured before the arrays are prepared. Clearing the cached recipe
            // makes the next Resolve parse the new copy.
            string copy = RiderRecipe.Capture(edited);
            PrepareCopies();
            copies[index] = copy;
            _recipes[index] = null;
        }
        internal void Restore(int index, UnitRiderSettings source, int sourceIndex)
        {
            // Put clears the copy, and the next line puts back the source's copy. The recipe is
            // rebuilt lazily.
            Put(index, source.At(sourceIndex));
            copies[index] = source.CopyAt(sourceIndex);
        }
        internal void Swap(int first, int second)
        {
            // The snapshot is needed because the first Restore overwrites slot first before slot
            // second reads it. Without it, swapping riders A and B would give B, B.
            var snapshot = Clone();
            Restore(first, snapshot, second);
            Restore(second, snapshot, first);
        }
        internal bool Same(UnitRiderSettings other)
        {
            if (other == null || baseMod != other.baseMod || baseId != other.baseId || !slots.SequenceEqual(other.slots)
                || !riderMods.SequenceEqual(other.riderMods) || !riderIds.SequenceEqual(other.riderIds)) return false;
            // CopyAt turns null copies into empty strings, so a null copy and an empty copy
            // compare equal.
            return Enumerable.Range(0, riderIds.Length).All(index => CopyAt(index) == other.CopyAt(index));
        }
    }

    internal static class UnitRiderData
    {
        internal const string JsonKey = "betterTracingRiders";
        /// <summary>
        /// Weak tables add settings without keeping blueprints or records alive. An entry
        /// disappears when its key is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitRiderSettings> Units = new();
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitRiderSettings> Records = new();
        /// <summary>
        /// A per-thread bridge from Capture to Extend. It is used only when the record has no table
        /// entry and its m_id matches, and it is cleared after one use.
        /// </summary>
        [ThreadStatic] private static UnitRiderSettings _snapshot;
        [ThreadStatic] private static DatabaseID _snapshotId;
        private static readonly System.Reflection.FieldInfo Riders = AccessTools.Field(typeof(UnitBlueprint), "Riders");
        private static readonly System.Reflection.FieldInfo Custom = AccessTools.Field(typeof(UnitBlueprint), "m_hasCustomRider");
        private static readonly System.Reflection.FieldInfo CustomId = AccessTools.Field(typeof(UnitBlueprint), "m_customRider");
        private static readonly System.Reflection.FieldInfo CalculatedCost = AccessTools.Field(typeof(UnitBlueprint), "calculatedCost");

        internal static UnitRiderSettings Get(UnitBlueprint unit) =>
            unit != null && Units.TryGetValue(unit, out UnitRiderSettings data) ? data : null;
        /// <summary>
        /// Stored settings are reused when they still match the catalog base. Otherwise they are
        /// rebuilt from the blueprint's current riders, and a slot index beyond the riders array,
        /// or a missing rider, becomes ID 0/0, an empty slot.
        /// </summary>
        internal static UnitRiderSettings From(UnitBlueprint unit)
        {
            RiderBase body = UnitRiderCatalog.For(unit?.UnitBase);
            if (body == null)
                return null;
            UnitRiderSettings existing = Get(unit);
            if (Matches(existing, body))
                return existing.Clone();
            UnitBlueprint[] riders = unit.UnitRiders ?? Array.Empty<UnitBlueprint>();
            return new UnitRiderSettings
            {
                baseMod = body.Id.m_modID,
                baseId = body.Id.m_ID,
                slots = body.Slots.Select(slot => slot.Key).ToArray(),
                riderMods = body.Slots.Select(slot => slot.Index < riders.Length ? riders[slot.Index]?.Entity?.GUID.m_modID ?? 0 : 0).ToArray(),
                riderIds = body.Slots.Select(slot => slot.Index < riders.Length ? riders[slot.Index]?.Entity?.GUID.m_ID ?? 0 : 0).ToArray()
            };
        }
        /// <summary>
        /// Valid settings have version 1, the same base ID, and slot keys equal to the catalog's in
        /// the same order, with every per-slot array of that same length.
        /// </summary>
        internal static bool Matches(UnitRiderSettings data, RiderBase body) =>
            data != null && data.version == 1 && body != null && data.baseMod == body.Id.m_modID && data.baseId == body.Id.m_ID
            && data.slots != null && data.riderIds != null && data.riderMods != null && data.slots.Length == body.Slots.Length
            && data.riderIds.Length == body.Slots.Length && data.riderMods.Length == body.Slots.Length
            && data.slots.SequenceEqual(body.Slots.Select(slot => slot.Key));
        internal static void Set(UnitBlueprint unit, UnitRiderSettings data)
        {
            if (unit == null)
                return;
            // Removing first means that settings which fail to match still clear what the unit had
            // stored before.
            Units.Remove(unit);
            if (!Matches(data, UnitRiderCatalog.For(unit.UnitBase)))
                return;
            // Storing a clone keeps later changes to the caller's object out of the unit's
            // settings.
            UnitRiderSettings copy = data.Clone();
            Units.Add(unit, copy);
            Apply(unit, copy);
        }
        internal static void Apply(UnitBlueprint unit, UnitRiderSettings data)
        {
            if (!Matches(data, UnitRiderCatalog.For(unit?.UnitBase)))
                return;
            // The custom rider flag and its ID are cleared before Riders is replaced with one
            // resolved entry per slot, in slot order. The calculated-cost flag is then reset when
            // that field exists.
            Custom.SetValue(unit, false);
            CustomId.SetValue(unit, default(DatabaseID));
            Riders.SetValue(unit, Enumerable.Range(0, data.slots.Length).Select(data.Resolve).ToArray());
            CalculatedCost?.SetValue(unit, false);
        }
        internal static void Copy(UnitBlueprint target, UnitBlueprint source) => Set(target, Get(source));
        internal static void Capture(UnitBlueprint unit, SerializedUnitBlueprint record)
        {
            // Cleared up front so a snapshot from an earlier record cannot reach this record's
            // Extend.
            _snapshot = null;
            if (record == null)
                return;
            Records.Remove(record);
            UnitRiderSettings data = Get(unit);
            if (data == null)
                return;
            data = data.Clone();
            Records.Add(record, data);
            _snapshotId = record.m_id;
            _snapshot = data;
        }
        /// <summary>
        /// Leaves the record with no settings and no snapshot, so Extend adds nothing for it.
        /// </summary>
        internal static void OmitCatalog(SerializedUnitBlueprint record)
        {
            if (record != null)
                Records.Remove(record);
            _snapshot = null;
        }
        internal static void Extend(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint record) || string.IsNullOrEmpty(json))
                return;
            // The snapshot is used only when the table has no entry for this record and the
            // record's m_id matches the captured one.
            if (!Records.TryGetValue(record, out UnitRiderSettings data) && record.m_id == _snapshotId)
                data = _snapshot;
            _snapshot = null;
            if (data == null)
                return;
            // The settings are spliced in before the last closing brace, so {"a":1} becomes
            // {"a":1, then a new line with the key and the settings object, then }. JSON without a
            // closing brace is left unchanged.
            int end = json.LastIndexOf('}');
            if (end >= 0)
                json = json.Substring(0, end).TrimEnd() + ",\n\"" + JsonKey + "\":" + JsonUtility.ToJson(data) + "\n}";
        }
        internal static void Read(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint record))
                return;
            Records.Remove(record);
            try
            {
                string payload = string.IsNullOrEmpty(json) ? null : UnitFormationData.ExtractPayload(json, JsonKey);
                var data = payload != null ? JsonUtility.FromJson<UnitRiderSettings>(payload) : null;
                // Only version 1 payloads are kept. A parse failure is logged, and the record is
                // left with no entry because it was removed beforehand.
                if (data?.version == 1)
                    Records.Add(record, data.Clone());
            }
            catch (Exception exception)
            {
                BetterTracingPlugin.LogPluginWarning("Could not read rider slots: " + exception.Message);
            }
        }
        internal static void Restore(SerializedUnitBlueprint record, UnitBlueprint unit)
        {
            // A null record or a record without an entry passes null, and Set then clears the
            // unit's stored settings.
            Set(unit, record != null && Records.TryGetValue(record, out UnitRiderSettings data) ? data : null);
        }
    }
}
