/*
 * Stores per-slot ability settings for a unit and flattens them into parallel arrays for JSON.
 * UnitAbilitySettings keeps one optional WeaponSlotSettings per slot, and Clone and Put cap this
 * at 256 slots. SerializedUnitAbilities.From writes slot data and value data into separate arrays
 * linked by slot index, and Restore rebuilds the slots from those arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    [Serializable]
    public sealed class UnitAbilitySettings
    {
        public int version = 1;
        public List<WeaponSlotSettings> slots = new List<WeaponSlotSettings>();

        /// <summary>
        /// A slot holding only a custom name counts, so the name is stored and saved.
        /// </summary>
        internal bool HasValues => slots?.Any(slot => slot?.HasValues == true || !string.IsNullOrEmpty(slot?.customName)) == true;

        /// <summary>
        /// Copies at most the first 256 slots; null slots stay null.
        /// </summary>
        internal UnitAbilitySettings Clone() => new UnitAbilitySettings
        {
            slots = (slots ?? new List<WeaponSlotSettings>()).Take(256).Select(slot => slot?.Clone()).ToList()
        };

        /// <summary>
        /// Returns the slot only if the index is in range and the slot Matches the given id, else
        /// null.
        /// </summary>
        internal WeaponSlotSettings At(int index, DatabaseID id) => index >= 0 &&
            index < (slots?.Count ?? 0) && slots[index]?.Matches(id) == true ? slots[index] : null;

        internal void Put(int index, WeaponSlotSettings value)
        {
            // Indices outside 0..255 are ignored. The list is padded with null slots up to the
            // index, and a null value clears the slot.
            if (index < 0 || index >= 256) return;
            if (slots == null) slots = new List<WeaponSlotSettings>();
            while (slots.Count <= index) slots.Add(null);
            slots[index] = value?.Clone();
        }
    }

    [Serializable]
    public sealed class SerializedUnitAbilities
    {
        public int version = 1;
        /// <summary>
        /// The per-slot arrays abilityMods, abilityIds and names share one length. The per-value
        /// arrays indices, keys, numbers and texts share another, with indices giving each value's
        /// slot.
        /// </summary>
        public int[] abilityMods, abilityIds, indices;
        public string[] keys, texts, names;
        public float[] numbers;

        internal static SerializedUnitAbilities From(UnitAbilitySettings data)
        {
            var slots = data.Clone().slots;
            // Example: slots [A with two values, null, B with one value] give indices [0, 0, 2].
            // The null slot is written with mod 0, id 0 and name "".
            var values = slots.SelectMany((slot, index) => (slot?.values ?? new List<WeaponSettingValue>())
                .Select(value => new { index, value })).ToArray();
            return new SerializedUnitAbilities
            {
                abilityMods = slots.Select(slot => slot?.weaponMod ?? 0).ToArray(),
                abilityIds = slots.Select(slot => slot?.weaponId ?? 0).ToArray(),
                names = slots.Select(slot => slot?.customName ?? "").ToArray(),
                indices = values.Select(entry => entry.index).ToArray(),
                keys = values.Select(entry => entry.value.key).ToArray(),
                numbers = values.Select(entry => entry.value.number).ToArray(),
                texts = values.Select(entry => entry.value.text ?? "").ToArray()
            };
        }

        internal UnitAbilitySettings Restore()
        {
            var result = new UnitAbilitySettings();
            // Mismatched or oversized slot arrays, or missing value arrays, give an empty result
            // instead of partial data.
            if (abilityMods == null || abilityIds == null || abilityMods.Length != abilityIds.Length ||
                abilityMods.Length > 256 || indices == null ||
                keys == null || numbers == null) return result;
            for (var i = 0; i < abilityIds.Length; i++)
                result.slots.Add(new WeaponSlotSettings { weaponMod = abilityMods[i], weaponId = abilityIds[i], customName = names != null && i < names.Length ? names[i] : null });
            // Uses the length of the shortest value array, and drops values whose index points
            // outside the slot list. Text comes back as stored, so an empty string stays empty.
            var valueCount = Math.Min(indices.Length, Math.Min(keys.Length, numbers.Length));
            for (var i = 0; i < valueCount; i++)
                if (indices[i] >= 0 && indices[i] < result.slots.Count)
                    result.slots[indices[i]].values.Add(new WeaponSettingValue
                    {
                        key = keys[i], number = numbers[i], text = texts != null && i < texts.Length ? texts[i] : null
                    });
            return result.Clone();
        }
    }
}
