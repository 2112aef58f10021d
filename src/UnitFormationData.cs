using UnityEngine;
using Landfall.TABS;
using System.Collections.Generic;
using System.Linq;

namespace Tabs.PersistentHealth.Mod
{
    [System.Serializable]
    public sealed class FormationMember
    {
        public DatabaseID unit;
        public float right, forward, rotation;
        public string copyJson;
        public string statsJson;
        public string abilitiesJson;
        public string equipmentJson;
        [System.NonSerialized] internal UnitBlueprint CopyBlueprint;
        [System.NonSerialized] internal UnitBlueprint StatsBlueprint, StatsSource;
        [System.NonSerialized] internal string ResolvedStatsJson;
        [System.NonSerialized] internal UnitBlueprint AbilityBlueprint, AbilitySource;
        [System.NonSerialized] internal string ResolvedAbilitiesJson;
        [System.NonSerialized] internal int AbilityRevision;
        [System.NonSerialized] internal UnitBlueprint EquipmentBlueprint;
        [System.NonSerialized] internal string ResolvedEquipmentJson;
        [System.NonSerialized] internal int EquipmentRevision;
        [System.NonSerialized] internal bool EquipmentFullUnit;
        /// <summary>
        /// A copy member is one with non-empty copy JSON; an empty string counts as no copy.
        /// </summary>
        internal bool IsCopy { get { return !string.IsNullOrEmpty(copyJson); } }
        /// <summary>
        /// Runtime blueprints and resolved JSON are carried over as shared references; NaN or
        /// infinite offsets become 0 and rotation wraps into [0, 360), e.g. -90 becomes 270.
        /// </summary>
        internal FormationMember Clone()
        {
            return new FormationMember
            {
                unit = unit, copyJson = copyJson, statsJson = statsJson, abilitiesJson = abilitiesJson, equipmentJson = equipmentJson, EquipmentBlueprint = EquipmentBlueprint, ResolvedEquipmentJson = ResolvedEquipmentJson, EquipmentRevision = EquipmentRevision, EquipmentFullUnit = EquipmentFullUnit, CopyBlueprint = CopyBlueprint, StatsBlueprint = StatsBlueprint, StatsSource = StatsSource, ResolvedStatsJson = ResolvedStatsJson, AbilityBlueprint = AbilityBlueprint, AbilitySource = AbilitySource, ResolvedAbilitiesJson = ResolvedAbilitiesJson, AbilityRevision = AbilityRevision,
                right = Finite(right) ? right : 0f, forward = Finite(forward) ? forward : 0f,
                rotation = Finite(rotation) ? Mathf.Repeat(rotation, 360f) : 0f
            };
        }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal Vector3 LocalPosition { get { return new Vector3(right, 0f, forward); } }
    }

    [System.Serializable]
    public sealed class UnitFormation
    {
        public int version = 1;
        public List<FormationMember> units = new List<FormationMember>();
        public bool customPlacement;
        public float placementRight, placementForward;
        /// <summary>
        /// A formation with no members still counts as data when a custom placement is set.
        /// </summary>
        internal bool HasData { get { return (units?.Count ?? 0) > 0 || customPlacement; } }
        internal UnitFormation Clone()
        {
            return new UnitFormation
            {
                customPlacement = customPlacement,
                placementRight = FormationMember.Finite(placementRight) ? placementRight : 0f,
                placementForward = FormationMember.Finite(placementForward) ? placementForward : 0f,
                units = (units ?? new List<FormationMember>()).Where(member => member != null && member.unit != default(DatabaseID)).Select(member => member.Clone()).ToList()
            };
        }
        internal static Vector3 DefaultPosition(int index, float spacing)
        {
            // Spacing is at least 1.8; NaN or infinity falls back to 1.8.
            spacing = FormationMember.Finite(spacing) ? Mathf.Max(1.8f, spacing) : 1.8f;
            // Members alternate sides and step back every two: with spacing 2, indices 0..3 give x
            // 2, -2, 2, -2 and z 0, 0, -2, -2.
            return new Vector3((index % 2 == 0) ? spacing : -spacing, 0, -(index / 2) * spacing);
        }
    }

    [System.Serializable]
    public sealed class SerializedFormation
    {
        public int version = 1;
        public int[] modIds, unitIds;
        public float[] right, forward, facing;
        public string[] copies, stats, abilities, equipment;
        public bool customPlacement;
        public float placementRight, placementForward;
        internal static SerializedFormation From(UnitFormation formation)
        {
            // Works from a clone so the parallel arrays hold only valid members with finite
            // offsets.
            var cleaned = formation.Clone(); var units = cleaned.units;
            return new SerializedFormation
            {
                customPlacement = cleaned.customPlacement,
                placementRight = cleaned.placementRight,
                placementForward = cleaned.placementForward,
                modIds = units.Select(member => member.unit.m_modID).ToArray(),
                unitIds = units.Select(member => member.unit.m_ID).ToArray(),
                right = units.Select(member => member.right).ToArray(),
                forward = units.Select(member => member.forward).ToArray(),
                facing = units.Select(member => member.rotation).ToArray(),
                copies = units.Select(member => member.copyJson ?? "").ToArray(),
                stats = units.Select(member => member.statsJson ?? "").ToArray(),
                abilities = units.Select(member => member.abilitiesJson ?? "").ToArray(),
                equipment = units.Select(member => member.equipmentJson ?? "").ToArray()
            };
        }
        internal UnitFormation Restore()
        {
            var value = new UnitFormation
            {
                customPlacement = customPlacement,
                placementRight = placementRight,
                placementForward = placementForward
            };
            // Without all five core arrays no member can be rebuilt, so only placement is kept.
            if (modIds == null || unitIds == null || right == null || forward == null || facing == null) return value.Clone();
            // Arrays of unequal length are cut to the shortest, dropping unmatched trailing
            // entries.
            int count = new[] { modIds.Length, unitIds.Length, right.Length, forward.Length, facing.Length }.Min();
            for (int i = 0; i < count; i++)
            {
                // Optional JSON arrays may be missing or shorter; members past their end get null.
                value.units.Add(new FormationMember { unit = new DatabaseID(modIds[i], unitIds[i]), right = right[i], forward = forward[i], rotation = facing[i], copyJson = copies != null && i < copies.Length ? copies[i] : null, statsJson = stats != null && i < stats.Length ? stats[i] : null, abilitiesJson = abilities != null && i < abilities.Length ? abilities[i] : null, equipmentJson = equipment != null && i < equipment.Length ? equipment[i] : null });
            }
            // The clone applies the same cleanup as saving: invalid IDs dropped, non-finite
            // offsets zeroed, rotation wrapped.
            return value.Clone();
        }
    }

    [System.Serializable]
    public sealed class SerializedCopyStats
    {
        public string[] fields, values;
        internal static SerializedCopyStats Capture(UnitBlueprint blueprint)
        {
            return new SerializedCopyStats
            {
                fields = UnitFormationCatalog.ScalarFields.Select(field => field.Name).ToArray(),
                values = UnitFormationCatalog.ScalarFields.Select(field =>
                {
                    var value = field.GetValue(blueprint);
                    // Floats use round-trip format so the restored value is exactly equal; other
                    // values use invariant culture.
                    return value is float number ? number.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }).ToArray()
            };
        }
        internal void Restore(UnitBlueprint blueprint)
        {
            if (fields == null || values == null) return;
            for (int i = 0; i < System.Math.Min(fields.Length, values.Length); i++)
            {
                // Fields are matched by name, so stored names that are no longer scalar fields are
                // skipped.
                var field = UnitFormationCatalog.ScalarFields.FirstOrDefault(candidate => candidate.Name == fields[i]);
                if (field == null) continue;
                // A value that fails to parse is logged and skipped; the other fields are still
                // restored.
                try { field.SetValue(blueprint, field.FieldType.IsEnum ? System.Enum.Parse(field.FieldType, values[i]) : System.Convert.ChangeType(values[i], field.FieldType, System.Globalization.CultureInfo.InvariantCulture)); }
                catch (System.Exception exception) { BetterTracingPlugin.LogPluginWarning("Could not restore copy stat " + fields[i] + ": " + exception.Message); }
            }
        }
    }
}
