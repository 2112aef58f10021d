/*
 * Holds one member of a saved formation: which unit it is, where it stands, and optional JSON for
 * a full copy, stats, abilities and equipment. The serializable fields are the persisted data. The
 * NonSerialized fields cache resolved blueprints, resolved JSON and revision counters. Clone
 * carries both kinds across and cleans up the placement values.
 */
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
        /// <summary>
        /// LocalPosition uses right as x and forward as z. Clone wraps rotation into 0 to 360.
        /// </summary>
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
        /// A member counts as a copy only when copyJson is neither null nor empty.
        /// </summary>
        internal bool IsCopy { get { return !string.IsNullOrEmpty(copyJson); } }
        /// <summary>
        /// Cached blueprints are copied by reference, so the clone shares those objects with this
        /// member. NaN or infinite offsets become 0. Rotation is wrapped, so -90 becomes 270 and
        /// 450 becomes 90.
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
        /// <summary>
        /// Y is always 0, so members are placed on a flat plane.
        /// </summary>
        internal Vector3 LocalPosition { get { return new Vector3(right, 0f, forward); } }
    }
}
