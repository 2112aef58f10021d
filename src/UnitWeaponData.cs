/*
 * Keeps weapon and projectile settings for each hand (keyed text and number values plus a custom
 * name) attached to unit blueprints, unit editor managers and serialized blueprints, and carries
 * them through blueprint JSON. On save, CaptureSerialized copies a blueprint's settings onto its
 * serialized form, and ExtendJson then appends them to the JSON as an extra member. On load,
 * ReadJson attaches them to the serialized blueprint, and RestoreSerialized moves them onto the
 * live blueprint. The editor edits its own copy, filled by LoadEditor and written back by
 * EditorBlueprint. Settings are stored and copied through Clone, and a slot is dropped when its
 * weapon no longer matches the unit's weapon in that hand.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [Serializable]
    public sealed class WeaponSettingValue
    {
        public string key; public string text; public float number;
        internal WeaponSettingValue Clone() => new WeaponSettingValue { key = key, text = text, number = number };
    }
    [Serializable]
    public sealed class WeaponSlotSettings
    {
        public int weaponMod; public int weaponId; public int projectileMod; public int projectileId;
        public string customName;
        public System.Collections.Generic.List<WeaponSettingValue> values = new System.Collections.Generic.List<WeaponSettingValue>();
        internal bool HasValues => values?.Count > 0;
        /// <summary>
        /// Cleans while copying: drops null entries, empty keys and numbers that
        /// FormationMember.Finite rejects, and keeps the last entry for a repeated key, so
        /// [speed=1, speed=2] becomes [speed=2]. A null list gives an empty one.
        /// </summary>
        internal WeaponSlotSettings Clone() => new WeaponSlotSettings { weaponMod = weaponMod, weaponId = weaponId, projectileMod = projectileMod, projectileId = projectileId, customName = customName, values = ((values ?? new System.Collections.Generic.List<WeaponSettingValue>()).Where(value => value != null && !string.IsNullOrEmpty(value.key) && FormationMember.Finite(value.number)).GroupBy(value => value.key).Select(group => group.Last().Clone())).ToList() };
        internal bool Matches(DatabaseID weapon) => weapon == new DatabaseID(weaponMod, weaponId);
        internal bool MatchesProjectile(DatabaseID projectile) => projectile == new DatabaseID(projectileMod, projectileId);
        internal bool SameValues(WeaponSlotSettings other)
        {
            // A null name and an empty name count as equal.
            if (other == null || weaponMod != other.weaponMod || weaponId != other.weaponId || projectileMod != other.projectileMod || projectileId != other.projectileId || (customName ?? "") != (other.customName ?? "")) return false;
            // Both lists are cleaned first, so duplicates and invalid entries do not affect the
            // result, and order is ignored: [a=1, b=2] equals [b=2, a=1].
            var a = Clone().values;
            var b = other.Clone().values;
            return a.Count == b.Count && a.All(value => b.Any(candidate => candidate.key == value.key && candidate.number == value.number && (candidate.text ?? "") == (value.text ?? "")));
        }
    }
    [Serializable]
    public sealed class UnitWeaponSettings
    {
        public int version = 1;
        public WeaponSlotSettings right;
        public WeaponSlotSettings left;
        /// <summary>
        /// A slot holding only a custom name counts, so the name is stored and saved.
        /// </summary>
        internal bool HasValues => (right?.HasValues ?? false) || (left?.HasValues ?? false) || !string.IsNullOrEmpty(right?.customName) || !string.IsNullOrEmpty(left?.customName);
        internal UnitWeaponSettings Clone() => new UnitWeaponSettings { right = right?.Clone(), left = left?.Clone() };
    }
    [Serializable]
    public sealed class SerializedUnitWeapons
    {
        public int version = 1;
        public int[] weaponMods;
        public int[] weaponIds;
        public int[] projectileMods;
        public int[] projectileIds;
        public int[] hands;
        public string[] keys;
        public string[] texts;
        public float[] numbers;
        public string[] names;
        /// <summary>
        /// Flattens into parallel arrays. Slot arrays always have two entries, index 0 for right
        /// and 1 for left, with zeros and "" for a missing slot. Value arrays hold one entry per
        /// value, with hands giving the slot: right {a, b} and left {c} give hands [0,0,1] and keys
        /// [a,b,c].
        /// </summary>
        internal static SerializedUnitWeapons From(UnitWeaponSettings data)
        {
            var slots = new[] { data.right?.Clone(), data.left?.Clone() };
            var values = slots.SelectMany((slot, hand) => (slot?.values ?? new System.Collections.Generic.List<WeaponSettingValue>()).Select(value => new { hand, value })).ToArray();
            return new SerializedUnitWeapons { weaponMods = slots.Select(slot => slot?.weaponMod ?? 0).ToArray(), weaponIds = slots.Select(slot => slot?.weaponId ?? 0).ToArray(), projectileMods = slots.Select(slot => slot?.projectileMod ?? 0).ToArray(), projectileIds = slots.Select(slot => slot?.projectileId ?? 0).ToArray(), names = slots.Select(slot => slot?.customName ?? "").ToArray(), hands = values.Select(entry => entry.hand).ToArray(), keys = values.Select(entry => entry.value.key).ToArray(), texts = values.Select(entry => entry.value.text ?? "").ToArray(), numbers = values.Select(entry => entry.value.number).ToArray() };
        }
        internal UnitWeaponSettings Restore()
        {
            var result = new UnitWeaponSettings();
            // A malformed payload yields empty settings rather than an exception. The texts and
            // names arrays are optional.
            if (weaponMods?.Length != 2 || weaponIds?.Length != 2 || projectileMods?.Length != 2 || projectileIds?.Length != 2 || hands == null || keys == null || numbers == null) return result;
            var slots = new WeaponSlotSettings[2];
            for (var i = 0; i < 2; i++) slots[i] = new WeaponSlotSettings { weaponMod = weaponMods[i], weaponId = weaponIds[i], projectileMod = projectileMods[i], projectileId = projectileIds[i], customName = names?.Length == 2 ? names[i] : null };
            // Value arrays of unequal length are cut to the shortest, and the extra entries are
            // ignored.
            var count = Math.Min(hands.Length, Math.Min(keys.Length, numbers.Length));
            // Entries whose hand is not 0 or 1 are skipped. A missing or short texts array leaves
            // text null.
            for (var i = 0; i < count; i++) if (hands[i] >= 0 && hands[i] < 2) slots[hands[i]].values.Add(new WeaponSettingValue { key = keys[i], number = numbers[i], text = texts != null && i < texts.Length ? texts[i] : null });
            // Cloning removes invalid and duplicate values. Both slots are always set here, even
            // when they hold no values.
            result.right = slots[0].Clone();
            result.left = slots[1].Clone();
            return result;
        }
    }
    internal static class UnitWeaponData
    {
        internal const string JsonKey = "betterTracingWeapons";
        /// <summary>
        /// Weak tables attach settings to objects without keeping those objects alive, and an entry
        /// goes away with its key.
        /// </summary>
        static readonly ConditionalWeakTable<UnitBlueprint, UnitWeaponSettings> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitWeaponSettings>();
        static readonly ConditionalWeakTable<UnitEditorManager, UnitWeaponSettings> Editors = new ConditionalWeakTable<UnitEditorManager, UnitWeaponSettings>();
        static readonly ConditionalWeakTable<SerializedUnitBlueprint, UnitWeaponSettings> Serialized = new ConditionalWeakTable<SerializedUnitBlueprint, UnitWeaponSettings>();
        /// <summary>
        /// A per-thread copy of the last captured settings and the id of their blueprint.
        /// ExtendJson uses it when the object it is given has no table entry but carries the same
        /// m_id, and clears it after a single use.
        /// </summary>
        [ThreadStatic] static UnitWeaponSettings s_snapshot;
        [ThreadStatic] static DatabaseID s_snapshotId;
        /// <summary>
        /// Returns the stored instance itself, not a copy.
        /// </summary>
        internal static UnitWeaponSettings Get(UnitBlueprint unit) => unit != null && Blueprints.TryGetValue(unit, out var data) ? data : null;
        internal static UnitWeaponSettings ForEditor(UnitEditorManager manager) => Editors.GetValue(manager, _ => new UnitWeaponSettings());
        /// <summary>
        /// Remove comes first because ConditionalWeakTable.Add throws for a key that is already
        /// present. Null data, or data without values, just clears the entry. A clone is stored, so
        /// the caller's later changes do not leak in.
        /// </summary>
        internal static void Set(UnitBlueprint unit, UnitWeaponSettings data) { if (unit == null) return; Blueprints.Remove(unit); if (data?.HasValues == true) Blueprints.Add(unit, data.Clone()); }
        internal static void Copy(UnitBlueprint unit, UnitBlueprint source) => Set(unit, Get(source));
        /// <summary>
        /// The editor gets a clone, so edits reach the blueprint only through EditorBlueprint.
        /// </summary>
        internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint unit) { Editors.Remove(manager); Editors.Add(manager, Get(unit)?.Clone() ?? new UnitWeaponSettings()); }
        internal static void ClearEditor(UnitEditorManager manager) => Editors.Remove(manager);
        internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint unit)
        {
            // A slot is dropped when the unit's weapon in that hand has changed, so its settings
            // do not carry over to a different weapon.
            var data = ForEditor(manager).Clone();
            if (data.right != null && !data.right.Matches(Id(unit.RightWeapon))) data.right = null;
            if (data.left != null && !data.left.Matches(Id(unit.LeftWeapon))) data.left = null;
            Set(unit, data);
        }
        /// <summary>
        /// Uses the weapon item's GUID, falls back to the projectile entity's GUID, and gives the
        /// default id when neither exists.
        /// </summary>
        internal static DatabaseID Id(GameObject asset) => asset?.GetComponent<WeaponItem>()?.Entity?.GUID ?? asset?.GetComponent<ProjectileEntity>()?.Entity?.GUID ?? default(DatabaseID);
        internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
        {
            // Clearing first keeps a stale snapshot from an earlier call from being written for
            // this blueprint.
            s_snapshot = null;
            if (serialized == null) return;
            Serialized.Remove(serialized);
            var data = Get(unit);
            if (data?.HasValues != true) return;
            data = data.Clone();
            Serialized.Add(serialized, data);
            s_snapshotId = serialized.m_id;
            s_snapshot = data;
        }
        internal static void ExtendJson(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json)) return;
            // The table entry wins, and the snapshot is used only when the ids match.
            if (!Serialized.TryGetValue(serialized, out var data) && serialized.m_id == s_snapshotId) data = s_snapshot;
            s_snapshot = null;
            if (data?.HasValues != true) return;
            var end = json.LastIndexOf('}');
            // Inserts the member before the last closing brace: {"a":1} becomes {"a":1, a new
            // line, "betterTracingWeapons":{...}, a new line and }. JSON without any '}' is left
            // unchanged.
            if (end >= 0) json = json.Substring(0, end).TrimEnd() + ",\n\"" + JsonKey + "\":" + JsonUtility.ToJson(SerializedUnitWeapons.From(data)) + "\n}";
        }
        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized)) return;
            // Removed first so that an earlier read's settings cannot survive a payload that is
            // missing or fails to parse.
            Serialized.Remove(serialized);
            try
            {
                var payload = string.IsNullOrEmpty(json) ? null : UnitFormationData.ExtractPayload(json, JsonKey);
                UnitWeaponSettings data = null;
                // Only version 1 payloads are restored. Any other version gives no settings.
                if (payload != null) { var model = JsonUtility.FromJson<SerializedUnitWeapons>(payload); data = model?.version == 1 ? model.Restore() : null; }
                if (data?.HasValues == true) Serialized.Add(serialized, data.Clone());
            }
            catch (Exception exception) { BetterTracingPlugin.LogPluginWarning("Could not read weapon settings: " + exception.Message); }
        }
        /// <summary>
        /// A serialized blueprint without settings clears the unit's entry through Set.
        /// </summary>
        internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit) => Set(unit, serialized != null && Serialized.TryGetValue(serialized, out var data) ? data : null);
        internal static void RestoreFileJson(UnitBlueprint unit, string json)
        {
            // Does nothing when the unit already has settings or the JSON lacks the weapons
            // member, so the whole JSON is parsed only when needed.
            if (unit?.Entity == null || Get(unit)?.HasValues == true || string.IsNullOrEmpty(json) || UnitFormationData.ExtractPayload(json, JsonKey) == null) return;
            var serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            // The file must describe this unit, so its settings do not attach to another
            // blueprint.
            if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
            ReadJson(json, serialized);
            if (!Serialized.TryGetValue(serialized, out var data)) return;
            data = data.Clone();
            // As in EditorBlueprint, slots whose weapon differs from the unit's current weapon are
            // discarded.
            if (data.right != null && !data.right.Matches(Id(unit.RightWeapon))) data.right = null;
            if (data.left != null && !data.left.Matches(Id(unit.LeftWeapon))) data.left = null;
            Set(unit, data);
        }
    }
}
