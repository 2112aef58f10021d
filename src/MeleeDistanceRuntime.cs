/*
 * Helpers that detect units whose blueprint carries the melee-distance marker. They force those
 * units' Unit fields to the fixed preferred distance and the combined weapon range, and push
 * UnitAPI's ranges into the entity's ECS Range component. The Harmony hooks call Preferred and
 * BeforeEcsUpdate, and the enforcer calls Force and SyncRange. SyncRange reads the preferred range
 * back through GetPrefferedRange, which the postfix overrides for marker units.
 */
using System;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class MeleeDistanceRuntime
    {
        internal static bool Uses(UnitBlueprint blueprint)
        {
            // A null blueprint or a null movement list yields false.
            return blueprint?.MovementComponents?.Any(MeleeDistanceRules.IsMarker) == true;
        }

        internal static float CombinedAttackRange(Unit unit, WeaponHandler handler)
        {
            // Takes the largest of the unit's own attack distance and both weapons' max ranges. A
            // missing handler or weapon is skipped, and a null unit gives 0.1.
            return unit == null ? .1f : MeleeDistanceRules.AttackRange(unit.m_AttackDistance,
                handler?.rightWeapon?.maxRange, handler?.leftWeapon?.maxRange);
        }

        private static bool SameRange(float first, float second)
        {
            // The exact check comes first because Mathf.Approximately treats equal infinities as
            // different, since their difference is NaN.
            return first == second || Mathf.Approximately(first, second);
        }

        internal static bool Force(Unit unit, float attackRange)
        {
            if (unit == null)
                return false;
            // Re-clamping turns a negative or NaN range into 0.1 before it is written.
            attackRange = MeleeDistanceRules.AttackRange(attackRange, null, null);
            // Changed is computed before writing, so the return value reports whether either field
            // differed beforehand.
            bool changed = !SameRange(unit.m_AttackDistance, attackRange) ||
                !Mathf.Approximately(unit.m_PreferedDistance, MeleeDistanceRules.PreferredDistance);
            unit.m_AttackDistance = attackRange;
            unit.m_PreferedDistance = MeleeDistanceRules.PreferredDistance;
            return changed;
        }

        internal static bool Force(Unit unit)
        {
            // Looks up the weapon handler, including inactive children, on each call instead of
            // caching it like the enforcer.
            return unit != null && Force(unit, CombinedAttackRange(unit,
                unit.GetComponentInChildren<WeaponHandler>(true)));
        }

        internal static void Preferred(UnitAPI api, ref float range)
        {
            if (Uses(api?.GetComponent<Unit>()?.unitBlueprint))
                range = MeleeDistanceRules.PreferredDistance;
        }

        internal static void BeforeEcsUpdate(UnitAPI api)
        {
            Unit unit = api?.GetComponent<Unit>();
            if (Uses(unit?.unitBlueprint))
                Force(unit);
        }

        internal static bool SyncRange(Unit unit)
        {
            if (unit?.api == null || !Uses(unit.unitBlueprint))
                return false;
            GameObjectEntity entity = unit.GetComponent<GameObjectEntity>();
            EntityManager manager = entity?.EntityManager;
            // Nothing is written unless the manager exists, still holds this entity and the entity
            // has a Range component.
            if (manager == null || !manager.IsCreated || !manager.Exists(entity.Entity) ||
                !manager.HasComponent<Landfall.TABS.AI.Components.Range>(entity.Entity))
                return false;
            var current = manager.GetComponentData<Landfall.TABS.AI.Components.Range>(entity.Entity);
            var expected = new Landfall.TABS.AI.Components.Range {
                AttackRange = unit.api.GetAttackRange(),
                PreferredRange = unit.api.GetPrefferedRange(),
            };
            // An infinite attack range is accepted. A negative or NaN attack range, or a
            // non-finite preferred range, is rejected without writing.
            if (float.IsNaN(expected.AttackRange) || expected.AttackRange < 0 ||
                !MeleeDistanceRules.Finite(expected.PreferredRange))
                return false;
            // The component is written only when a value differs. True is returned whenever the
            // values are valid, whether or not a write happened.
            if (!SameRange(current.AttackRange, expected.AttackRange) ||
                !Mathf.Approximately(current.PreferredRange, expected.PreferredRange))
                manager.SetComponentData(entity.Entity, expected);
            return true;
        }

        internal static bool CanStopForAttack(Unit unit)
        {
            // Units without the marker may stop whenever they are in range and can see the target.
            // Marker units must also have the target distance plus the 0.3 allowance within the
            // preferred range, which falls back to 1.2 when there is no API.
            if (unit?.data == null || !unit.data.inRange || !unit.data.CanSeeTarget)
                return false;
            if (!Uses(unit.unitBlueprint))
                return true;
            return MeleeDistanceRules.CanHold(true, true, true, unit.data.distanceToTarget,
                unit.api != null ? unit.api.GetPrefferedRange() : MeleeDistanceRules.PreferredDistance);
        }
    }
}
