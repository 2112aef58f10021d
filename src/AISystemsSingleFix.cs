/*
 * Memoizes the Unit Creator's automatic cost for each editor manager. A Harmony prefix on
 * GetAutoCost looks up the manager's cached entry. If that entry's snapshot of the editor inputs
 * still matches, the prefix returns the stored cost and skips the original; otherwise it takes a
 * fresh snapshot and lets the original run. The postfix runs after the other postfixes and stores
 * the final result, but only if the inputs still equal the snapshot. A ClearUnit prefix drops the
 * manager's entry, and private editor fields are read through reflection.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitEditorManager), "GetAutoCost")]
    static class CreatorAutomaticCostPatch
    {
        /// <summary>
        /// Returning false skips the original GetAutoCost and leaves the cached cost in __result;
        /// __state is null on a hit or when a reflected field is missing, and the postfix then
        /// stores nothing.
        /// </summary>
        static bool Prefix(UnitEditorManager __instance, ref uint __result,
            out UnitCreatorCostCache.Snapshot __state)
        {
            return UnitCreatorCostCache.Begin(__instance, ref __result, out __state);
        }

        /// <summary>
        /// Priority.Last orders this postfix after the other postfixes, so the cost it caches
        /// already includes their changes to __result.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(UnitEditorManager __instance, uint __result,
            UnitCreatorCostCache.Snapshot __state)
        {
            UnitCreatorCostCache.Complete(__instance, __state, __result);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "ClearUnit")]
    static class CreatorClearCostPatch
    {
        /// <summary>
        /// Removing the entry here means the next GetAutoCost call after a clear always recomputes.
        /// </summary>
        static void Prefix(UnitEditorManager __instance)
        {
            UnitCreatorCostCache.Clear(__instance);
        }
    }

    /// <summary>
    /// Caches the automatic cost result. The snapshot comparison covers the
    /// editor inputs that feed the cost.
    /// </summary>
    internal static class UnitCreatorCostCache
    {
        /// <summary>
        /// The weak table holds one entry per manager and does not keep a destroyed manager alive.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitEditorManager, Entry> Entries =
            new ConditionalWeakTable<UnitEditorManager, Entry>();
        /// <summary>
        /// If any of these four lookups fails and returns null, Begin bypasses the cache entirely.
        /// </summary>
        private static readonly FieldInfo BaseIndex =
            AccessTools.Field(typeof(UnitEditorManager), "currentUnitBase");
        private static readonly FieldInfo HasRider =
            AccessTools.Field(typeof(UnitEditorManager), "m_hasRider");
        private static readonly FieldInfo Rider =
            AccessTools.Field(typeof(UnitEditorManager), "m_currentRider");
        private static readonly FieldInfo Abilities =
            AccessTools.Field(typeof(UnitEditorManager), "equipedAbilities");

        private sealed class Entry
        {
            internal Snapshot Inputs;
            internal uint Cost;
        }

        /// <summary>
        /// Captures every input the cache depends on. Matches compares blueprints, GameObjects, the
        /// rider ID and the formation by equality or reference, and compares stats by exact float
        /// value.
        /// </summary>
        internal sealed class Snapshot
        {
            private readonly UnitBlueprint _body;
            private readonly GameObject _right;
            private readonly GameObject _left;
            private readonly UnitEditorManager.WeaponMode _grip;
            private readonly UnitFormation _formation;
            private readonly FormationPreviewSnapshot _members;
            private readonly float[] _stats;
            /// <summary>
            /// Holds the prop GameObject of each equipped ability in list order, with null where an
            /// ability has no prop.
            /// </summary>
            private readonly GameObject[] _abilities;
            private readonly bool _hasRider;
            private readonly DatabaseID _rider;
            private readonly int _riderSlots;

            internal Snapshot(UnitEditorManager manager)
            {
                _body = Body(manager);
                _right = manager.RightHandedWeapon?.prop?.gameObject;
                _left = manager.LeftHandedWeapon?.prop?.gameObject;
                _grip = manager.WeaponHandMode;
                _formation = UnitFormationData.ForEditor(manager);
                _members = new FormationPreviewSnapshot(
                    _formation, FormationPreviewRecipes.LibraryRevision);
                // A null Stats array is stored as an empty array, so it later compares equal to
                // another null Stats.
                _stats = (manager.Stats ?? Array.Empty<
                    UnitEditorManager.StatsWrapper>()).Select(stat =>
                        stat.CurrentValue).ToArray();
                _abilities = Equipped(manager).Select(ability =>
                    ability.prop?.gameObject).ToArray();
                _hasRider = (bool)HasRider.GetValue(manager);
                _rider = (DatabaseID)Rider.GetValue(manager);
                _riderSlots = UnitRiderRuntime.RevisionHash(manager);
            }

            internal bool Matches(UnitEditorManager manager)
            {
                // The cheap scalar and reference checks run first, and the array comparisons below
                // run only when all of them pass.
                if (_body != Body(manager) ||
                    _right != manager.RightHandedWeapon?.prop?.gameObject ||
                    _left != manager.LeftHandedWeapon?.prop?.gameObject ||
                    _grip != manager.WeaponHandMode ||
                    _hasRider != (bool)HasRider.GetValue(manager) ||
                    _rider != (DatabaseID)Rider.GetValue(manager) ||
                    _riderSlots != UnitRiderRuntime.RevisionHash(manager) ||
                    !ReferenceEquals(_formation, UnitFormationData.ForEditor(manager)) ||
                    !_members.Matches(_formation, FormationPreviewRecipes.LibraryRevision))
                    return false;

                UnitEditorManager.StatsWrapper[] stats = manager.Stats;
                // When Stats is null, both lengths are 0, the loop never runs, and stats[i] is
                // never dereferenced.
                if (_stats.Length != (stats?.Length ?? 0)) return false;
                for (int i = 0; i < _stats.Length; i++)
                    if (_stats[i] != stats[i].CurrentValue) return false;

                List<UnitEditorManager.EquipedSpecialAbility> equipped =
                    Equipped(manager);
                // Abilities are compared by position, so equipping the same abilities in a
                // different order counts as a change.
                if (_abilities.Length != equipped.Count) return false;
                for (int i = 0; i < _abilities.Length; i++)
                    if (_abilities[i] !=
                        equipped[i].prop?.gameObject) return false;
                return true;
            }
        }

        internal static bool Begin(UnitEditorManager manager, ref uint cost,
            out Snapshot pending)
        {
            pending = null;
            // Without the reflected fields no snapshot can be built, so the original runs uncached
            // and pending stays null.
            if (manager == null || BaseIndex == null || HasRider == null ||
                Rider == null || Abilities == null) return true;
            if (Entries.TryGetValue(manager, out Entry entry) &&
                entry.Inputs.Matches(manager))
            {
                cost = entry.Cost;
                return false;
            }

            // The snapshot is taken before the original runs, so Complete can detect inputs that
            // change during the computation.
            pending = new Snapshot(manager);
            return true;
        }

        internal static void Complete(UnitEditorManager manager,
            Snapshot pending, uint cost)
        {
            // The snapshot is checked again so that a cost computed while the inputs were changing
            // is never stored.
            if (pending == null || !pending.Matches(manager)) return;
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            Entries.Remove(manager);
            Entries.Add(manager, new Entry { Inputs = pending, Cost = cost });
        }

        internal static void Clear(UnitEditorManager manager)
        {
            if (manager != null) Entries.Remove(manager);
        }

        private static UnitBlueprint Body(UnitEditorManager manager)
        {
            // An index outside UnitBases, such as -1 or 5 with three bases, yields a null body and
            // does not throw.
            int index = (int)BaseIndex.GetValue(manager);
            return index >= 0 && index < (manager.UnitBases?.Length ?? 0)
                ? manager.UnitBases[index].UnitBaseBlueprint : null;
        }

        private static List<UnitEditorManager.EquipedSpecialAbility> Equipped(
            UnitEditorManager manager)
        {
            // A missing or non-list field value becomes an empty list, which the snapshot treats
            // as zero abilities.
            return Abilities.GetValue(manager) as
                List<UnitEditorManager.EquipedSpecialAbility> ??
                new List<UnitEditorManager.EquipedSpecialAbility>();
        }
    }
}
