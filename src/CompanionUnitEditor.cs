using System;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    // Temporary descriptor for one stable added-unit row. Every formation
    // save revalidates this object against the current formation and row,
    // so another instance or an external refresh cannot redirect it.
    internal sealed class CompanionUnitSession
    {
        internal readonly FormationMember Member;
        internal readonly UnitBlueprint Source;
        private readonly UnitFormation _formation;
        private readonly DatabaseID _parent, _unit;
        private string _copy, _stats, _abilities, _equipment;
        /// <summary>
        /// Throws if the row index is out of range or the row is empty, or if the member cannot be
        /// resolved to a unit with an entity and base.
        /// </summary>
        internal CompanionUnitSession(UnitFormation formation, int index, DatabaseID parent)
        {
            if (formation?.units == null || index < 0 || index >= formation.units.Count || formation.units[index] == null)
                throw new ArgumentException("This added unit is no longer available.");
            _formation = formation;
            Member = formation.units[index];
            _parent = parent;
            _unit = Member.unit;
            Source = UnitFormationData.ResolveMember(Member);
            if (Source?.Entity == null || Source.UnitBase == null) throw new InvalidOperationException("This added unit is unavailable.");
            Remember();
        }
        /// <summary>
        /// Rejects units that would contain the parent formation unit, which would make it nest
        /// itself.
        /// </summary>
        internal bool Allows(UnitBlueprint unit) =>
            unit?.Entity != null && unit.UnitBase != null && !UnitFormationData.WouldCreateCycle(unit, _parent);
        internal bool Save(UnitFormation current, UnitBlueprint edited)
        {
            // Returns false if the formation was replaced, the row was removed, or any of its JSON
            // fields changed since they were last remembered.
            if (!ReferenceEquals(current, _formation) || current.units?.Contains(Member) != true ||
                Member.unit != _unit || Member.copyJson != _copy || Member.statsJson != _stats ||
                Member.abilitiesJson != _abilities || Member.equipmentJson != _equipment || !Allows(edited)) return false;
            // Store the edited unit as a full-unit override of this row.
            string json = JsonUtility.ToJson(new SerializedFormationEquipment { fullUnit = true, recipe = RiderRecipe.Capture(edited) });
            // Ability JSON is cleared and the stats reset because the full-unit recipe now carries
            // those settings. Remember then takes a new snapshot so the next save validates.
            Member.equipmentJson = json; Member.abilitiesJson = null; UnitFormationStats.Commit(Member, null);
            FormationEquipmentData.Invalidate(Member); Remember(); return true;
        }
        private void Remember() { _copy = Member.copyJson; _stats = Member.statsJson; _abilities = Member.abilitiesJson; _equipment = Member.equipmentJson; }
    }

    // Filters editor test start/stop transitions: a repeated event in the
    // same frame, or a start directly after a stop, is ignored.
    internal sealed class EditorTestCycle
    {
        /// <summary>
        /// Starting at -10 means the first events at frame 0 pass the checks: 0 &gt; -10 + 1.
        /// </summary>
        private int _start = -10, _stop = -10;
        internal bool Start(bool testing, int frame)
        {
            // A start is refused while already testing, twice in one frame, or in the frame right
            // after a stop. For example, stop at 50 blocks starts at 50 and 51.
            if (testing || frame == _start || frame <= _stop + 1) return false;
            _start = frame; return true;
        }
        internal bool Stop(bool testing, int frame)
        {
            if (!testing || frame == _stop) return false;
            _stop = frame; return true;
        }
    }
}
