/*
 * Makes units whose blueprint carries a melee-distance marker movement component hold a preferred
 * distance of 1.2 and attack from a range combined from the unit's own attack distance and its
 * weapons' maximum ranges. The table also describes extra tunable members of other mods'
 * components. MeleeDistanceRuntime holds the checks and writes. Two Harmony patches call it when
 * UnitAPI reports its preferred range and before it updates its ECS values, and
 * MeleeDistanceRangeEnforcer reapplies it every 0.1 s of unscaled time, copying the result into
 * the unit's ECS Range once the entity exists. ModComponentSpecs is a table built once of
 * assembly, type and member names with labels, hints, categories and bounds; Collect matches it
 * against a component's class hierarchy to build WeaponParameter entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Stateless helpers shared by the patches and the enforcer. Every entry point accepts a null
    /// unit or API and then does nothing, returning false, or the 0.1 fallback in
    /// CombinedAttackRange.
    /// </summary>
    internal static class MeleeDistanceRuntime
    {
        /// <summary>
        /// Scans the blueprint's movement components in order and stops at the first marker. A null
        /// blueprint or a null component list counts as unmarked, so Preferred, BeforeEcsUpdate,
        /// SyncRange and the enforcer leave ordinary units untouched.
        /// </summary>
        internal static bool Uses(UnitBlueprint blueprint)
        {
            List<IMovementComponent> components = blueprint != null ? blueprint.MovementComponents : null;
            if (components == null)
            {
                return false;
            }

            for (int i = 0; i < components.Count; i++)
            {
                if (MeleeDistanceRules.IsMarker(components[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Combines the unit's current attack distance with the right and left weapons' maximum
        /// ranges. A null unit yields 0.1, the same value the enforcer starts from before its first
        /// weapon refresh.
        /// </summary>
        internal static float CombinedAttackRange(Unit unit, WeaponHandler handler)
        {
            if (unit == null)
            {
                return 0.1f;
            }

            // A missing handler or an empty hand passes null for that weapon, so the rule only
            // receives ranges that exist. Because m_AttackDistance is read here, a value already
            // written by Force becomes an input to the next combination.
            return MeleeDistanceRules.AttackRange(unit.m_AttackDistance, handler?.rightWeapon?.maxRange, handler?.leftWeapon?.maxRange);
        }

        /// <summary>
        /// Exact equality is tested first because Mathf.Approximately cannot match two equal
        /// infinities: their difference is NaN, and NaN fails every comparison. A NaN range never
        /// matches either test, so it always counts as changed.
        /// </summary>
        private static bool SameRange(float first, float second)
        {
            return first == second || Mathf.Approximately(first, second);
        }

        /// <summary>
        /// Writes the attack range and pins the preferred distance to 1.2. The fields are written
        /// even when unchanged, and the method returns true only when either of them differed
        /// beforehand.
        /// </summary>
        internal static bool Force(Unit unit, float attackRange)
        {
            if (unit == null)
            {
                return false;
            }

            // Passing the caller's value through the same rule, with no weapon ranges, means a
            // stored or cached value obeys the same limits as a freshly combined one.
            attackRange = MeleeDistanceRules.AttackRange(attackRange, null, null);
            // The comparison has to happen before the two writes below; afterwards both fields
            // always equal the new values and changed would be false.
            bool changed = !SameRange(unit.m_AttackDistance, attackRange)
                || !Mathf.Approximately(unit.m_PreferedDistance, 1.2f);
            unit.m_AttackDistance = attackRange;
            // This 1.2 matches the value Preferred reports and the fallback in CanStopForAttack.
            // Changing only one of them makes the unit's field and the API's reported preferred
            // range disagree.
            unit.m_PreferedDistance = 1.2f;
            return changed;
        }

        /// <summary>
        /// Looks up the weapon handler below the unit, including inactive objects, on every call.
        /// The ECS prefix uses this overload each time UpdateECSValues runs for a marked unit,
        /// while the enforcer caches its handler instead.
        /// </summary>
        internal static bool Force(Unit unit)
        {
            return unit != null && Force(unit, CombinedAttackRange(unit, unit.GetComponentInChildren<WeaponHandler>(true)));
        }

        /// <summary>
        /// Postfix body for GetPrefferedRange. It replaces the computed result with 1.2 only for
        /// marked units. Since the postfix is registered with first priority, postfixes from other
        /// patches run later and can still see or change the 1.2.
        /// </summary>
        internal static void Preferred(UnitAPI api, ref float range)
        {
            // The unit is fetched from the API's GameObject. A null API gives a null unit, which
            // Uses treats as unmarked, and the marker scan repeats on every call.
            Unit unit = api?.GetComponent<Unit>();
            if (Uses(unit?.unitBlueprint))
            {
                range = 1.2f;
            }
        }

        /// <summary>
        /// Prefix body for UpdateECSValues. It forces the ranges on a marked unit, so the unit's
        /// fields already hold the forced values when that method runs.
        /// </summary>
        internal static void BeforeEcsUpdate(UnitAPI api)
        {
            Unit unit = api?.GetComponent<Unit>();
            if (Uses(unit?.unitBlueprint))
            {
                Force(unit);
            }
        }

        // Rewrites the entity's Range from the widened attack and preferred ranges once
        // the entity exists.
        internal static bool SyncRange(Unit unit)
        {
            // The API is required because the desired values are read through GetAttackRange and
            // GetPrefferedRange below.
            if (unit?.api == null || !Uses(unit.unitBlueprint))
            {
                return false;
            }

            // The entity can be unavailable in several ways: no GameObjectEntity, no manager, a
            // manager that is no longer created, a destroyed entity, or no Range component. The
            // checks short-circuit in that order, so Exists runs before HasComponent, and each of
            // these cases returns false without writing.
            var conversion = unit.GetComponent<Unity.Entities.GameObjectEntity>();
            Unity.Entities.EntityManager entityManager = conversion?.EntityManager;
            if (entityManager == null || !entityManager.IsCreated || !entityManager.Exists(conversion.Entity)
                || !entityManager.HasComponent<Range>(conversion.Entity))
            {
                return false;
            }

            // The current component is read only to decide whether a write is needed.
            Range current = entityManager.GetComponentData<Range>(conversion.Entity);
            // GetPrefferedRange passes through the postfix above, so for a marked unit the
            // preferred range comes out as 1.2 unless a later postfix changes it.
            var desired = new Range
            {
                AttackRange = unit.api.GetAttackRange(),
                PreferredRange = unit.api.GetPrefferedRange()
            };

            // A NaN or negative attack range and a non-finite preferred range are rejected. A
            // positive infinite attack range passes this check, which is one reason SameRange
            // compares exactly before it compares approximately.
            if (float.IsNaN(desired.AttackRange) || desired.AttackRange < 0f || !MeleeDistanceRules.Finite(desired.PreferredRange))
            {
                return false;
            }

            // The component is written only when a value moved. True is still returned when
            // nothing needed writing, because true means the entity was valid and the values were
            // acceptable.
            bool changed = !SameRange(current.AttackRange, desired.AttackRange)
                || !Mathf.Approximately(current.PreferredRange, desired.PreferredRange);
            if (changed)
            {
                entityManager.SetComponentData(conversion.Entity, desired);
            }

            return true;
        }

        /// <summary>
        /// A unit never stops for an attack unless it is in range and can see its target. An
        /// ordinary unit may then always stop. A marked unit stops only when CanHold accepts the
        /// current target distance against the preferred range, which falls back to 1.2 when the
        /// unit has no API.
        /// </summary>
        internal static bool CanStopForAttack(Unit unit)
        {
            if (unit?.data == null || !unit.data.inRange || !unit.data.CanSeeTarget)
            {
                return false;
            }

            return !Uses(unit.unitBlueprint)
                || MeleeDistanceRules.CanHold(true, true, true, unit.data.distanceToTarget,
                    unit.api != null ? unit.api.GetPrefferedRange() : 1.2f);
        }
    }

    /// <summary>
    /// A per-unit component that keeps a marked unit's ranges forced after spawn. Initialize forces
    /// the ranges once, and Start waits a frame before enabling the ECS sync. LateUpdate reapplies
    /// at most every 0.1 s, and weapon ranges are re-read at most once a second. The component
    /// destroys itself as soon as its unit is gone or no longer marked.
    /// </summary>
    internal sealed class MeleeDistanceRangeEnforcer : MonoBehaviour
    {
        private Unit _unit;
        private WeaponHandler _weaponHandler;
        /// <summary>
        /// Combined range used by each Apply between weapon refreshes. It starts at 0.1, matching
        /// CombinedAttackRange's null fallback.
        /// </summary>
        private float _combinedAttackDistance = 0.1f;
        /// <summary>
        /// Unscaled time at which the cached combined range is next recomputed.
        /// </summary>
        private float _nextWeaponRangeRefreshAt;
        /// <summary>
        /// Zero lets the first LateUpdate apply at once.
        /// </summary>
        private float _nextApplyAt;
        /// <summary>
        /// False until Start's frame wait is over. Until then, Apply only writes the unit's own
        /// fields.
        /// </summary>
        private bool _ecsReady;

        /// <summary>
        /// Has to run before the first LateUpdate: Apply with a null _unit destroys the component.
        /// It resets the throttle and forces the range immediately instead of waiting a frame.
        /// </summary>
        internal void Initialize(Unit unit)
        {
            _unit = unit;
            _nextApplyAt = 0f;
            RefreshWeaponRange();
            MeleeDistanceRuntime.Force(_unit, _combinedAttackDistance);
        }

        private IEnumerator Start()
        {
            // Wait one frame so the unit's entity exists for SyncRange.
            yield return null;
            // The weapon range is re-read right before the first synced Apply, which also restarts
            // the one-second refresh timer.
            _ecsReady = true;
            RefreshWeaponRange();
            Apply();
        }

        /// <summary>
        /// Example: an apply at unscaled time 5.00 sets the next at 5.10, so frames at 5.03 and
        /// 5.07 return early. Unscaled time keeps this running while the game's time scale is 0.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.unscaledTime < _nextApplyAt)
            {
                return;
            }

            _nextApplyAt = Time.unscaledTime + 0.1f;
            Apply();
        }

        /// <summary>
        /// Order: an existence and marker check, then a weapon refresh when one is due, then
        /// forcing the unit's fields, and finally the ECS sync once ready. Start calls this
        /// directly, outside the LateUpdate throttle.
        /// </summary>
        internal void Apply()
        {
            if (_unit == null || !MeleeDistanceRuntime.Uses(_unit.unitBlueprint))
            {
                // Destroy only takes effect at the end of the frame, so the return is needed to
                // stop this call from using a missing unit.
                Destroy(this);
                return;
            }

            if (Time.unscaledTime >= _nextWeaponRangeRefreshAt)
            {
                RefreshWeaponRange();
            }

            // The unit's fields are forced on every Apply, even before the entity is ready.
            MeleeDistanceRuntime.Force(_unit, _combinedAttackDistance);
            if (!_ecsReady)
            {
                return;
            }

            try
            {
                // The result is ignored; a false result is simply retried by the next Apply about
                // 0.1 s later.
                MeleeDistanceRuntime.SyncRange(_unit);
            }
            catch (Exception)
            {
                // The striking distance set above still applies when the entity sync fails.
            }
        }

        /// <summary>
        /// The timer is set before the null check, so a missing unit does not cause a refresh on
        /// every Apply. Example: a refresh at t = 10 makes the next one due at t = 11, and Applies
        /// in between reuse the cached range.
        /// </summary>
        private void RefreshWeaponRange()
        {
            _nextWeaponRangeRefreshAt = Time.unscaledTime + 1f;
            if (_unit == null)
            {
                return;
            }

            // The handler is searched only while none is cached. Unity's null comparison also
            // treats a destroyed handler as null, which triggers a new search.
            if (_weaponHandler == null)
            {
                _weaponHandler = _unit.GetComponentInChildren<WeaponHandler>(true);
            }

            // The combined value includes the unit's current attack distance, which earlier Force
            // calls have already written.
            _combinedAttackDistance = MeleeDistanceRuntime.CombinedAttackRange(_unit, _weaponHandler);
        }
    }

    /// <summary>
    /// A Harmony postfix on UnitAPI.GetPrefferedRange that delegates to
    /// MeleeDistanceRuntime.Preferred.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.GetPrefferedRange))]
    internal static class MeleeDistancePreferredRangePatch
    {
        /// <summary>
        /// First priority places this postfix ahead of other postfixes on the same method.
        /// </summary>
        [HarmonyPriority(HarmonyLib.Priority.First)]
        private static void Postfix(UnitAPI __instance, ref float __result)
        {
            MeleeDistanceRuntime.Preferred(__instance, ref __result);
        }
    }

    /// <summary>
    /// Targets UpdateECSValues by its string name. A prefix that returns void never skips the
    /// original method.
    /// </summary>
    [HarmonyPatch(typeof(UnitAPI), "UpdateECSValues")]
    internal static class MeleeDistanceEcsRangePatch
    {
        private static void Prefix(UnitAPI __instance)
        {
            MeleeDistanceRuntime.BeforeEcsUpdate(__instance);
        }
    }

    /// <summary>
    /// A registry of tunable members on other mods' components, filled once by the static
    /// constructor and read by Collect.
    /// </summary>
    internal static class ModComponentSpecs
    {
        /// <summary>
        /// One table row. Assembly is the simple assembly name, Type is the class name without
        /// namespace, and Member is the name handed to UnitWeaponCatalog.Bind. Min, Max and Step
        /// are the slider bounds before Collect adjusts them.
        /// </summary>
        private sealed class Spec
        {
            internal string Assembly;
            internal string Type;
            internal string Member;
            internal string Label;
            internal string Hint;
            internal WeaponCategory Category;
            internal float Min;
            internal float Max;
            internal float Step;
        }

        /// <summary>
        /// Rows are kept in registration order, which is the order Collect emits them for each
        /// class level. Nothing removes duplicates, so two rows with the same assembly, type and
        /// member would yield two parameters with the same key.
        /// </summary>
        private static readonly List<Spec> Specs = new List<Spec>();

        /// <summary>
        /// An ordinal, case-sensitive comparison of both names. For example, "tgcore" does not
        /// match "TGCore".
        /// </summary>
        internal static bool Matches(string assembly, string typeName, string specAssembly, string specType)
        {
            return string.Equals(assembly, specAssembly, StringComparison.Ordinal)
                && string.Equals(typeName, specType, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reading Count triggers the static constructor, so it reflects the whole table.
        /// </summary>
        internal static int Count { get { return Specs.Count; } }

        /// <summary>
        /// Runs once before the first use of the class. The local aliases map the table's wording
        /// onto WeaponCategory values: Damage to Combat, Timing to Firing, Projectile to
        /// Projectiles, Special to Effects and Movement to Handling.
        /// </summary>
        static ModComponentSpecs()
        {
            // ---------------- HiddenUnits ----------------
            WeaponCategory Damage = WeaponCategory.Combat;
            WeaponCategory Timing = WeaponCategory.Firing;
            WeaponCategory Projectile = WeaponCategory.Projectiles;
            WeaponCategory Special = WeaponCategory.Effects;
            WeaponCategory Movement = WeaponCategory.Handling;

            // Contact attack
            px("HiddenUnits", "TriggerCollisionWeapon", "damage", "Trigger damage",
                "Damage dealt by this weapon's contact attack. Negative values heal.", Damage, -100000, 100000);
            px("HiddenUnits", "TriggerCollisionWeapon", "knockback", "Trigger knockback",
                "Force applied to units hit by this weapon.", Damage, -100000, 100000);
            px("HiddenUnits", "TriggerCollisionWeapon", "cooldown", "Trigger hit interval",
                "Seconds between hits.", Timing, 0.005f, 100000, 0.1f);
            // If this member binds as a toggle, Collect replaces the 100000 maximum with 1.
            px("HiddenUnits", "TriggerCollisionWeapon", "canDealDamageToTeammates", "Damage allies",
                "Let this weapon also hurt teammates.", Special, 0, 100000, 0.1f);

            // Stick effects
            px("HiddenUnits", "DrillStick", "breakForce", "Stick breaking force",
                "Force needed to tear the weapon free from a target.", Special, 0, 100000);
            px("HiddenUnits", "DrillStick", "time", "Stick duration",
                "Seconds the weapon stays stuck in a target.", Special, 0, 100000);
            px("HiddenUnits", "MeleeWeaponDisarm", "minimumHealthToDisarm", "Disarm health limit",
                "Only disarm targets whose health is at or below this value.", Special, 0, 100000);
            // A 0 to 1 range with 0.05 steps gives 21 positions.
            px("HiddenUnits", "AddStealToWeapons", "chance", "Steal chance",
                "Chance from 0 to 1 that a hit steals the target's weapon.", Special, 0, 1, 0.05f);
            px("HiddenUnits", "AddStealToWeapons", "minimumHealthToSteal", "Steal health limit",
                "Only steal from targets whose health is at or below this value.", Special, 0, 100000);

            // Shields and sticks
            px("HiddenUnits", "OdinShield", "rechargeTime", "Shield recharge",
                "Seconds needed to restore the shield.", Timing, 0.01f, 100000);
            px("HiddenUnits", "OdinShield", "maxHealth", "Shield durability",
                "Damage the shield absorbs before it breaks.", Damage, 1, 100000);
            // No bounds are given, so px's defaults of 0 to 100000 with 0.1 steps apply.
            px("HiddenUnits", "ChickenSticks", "targetingRadius", "Roaming target range",
                "Distance within which the sticks pick a target.", Damage);
            px("HiddenUnits", "ChickenSticks", "roamingForce", "Roaming force",
                "Force that drives the sticks toward their target.", Movement);
            px("HiddenUnits", "ChickenSticks", "returnDelay", "Return delay",
                "Seconds before the sticks come back to the unit.", Timing);
            px("HiddenUnits", "ChickenSticks", "roamingTimer", "Roaming time",
                "Seconds the sticks roam before returning.", Timing);

            // Ring
            px("HiddenUnits", "ShurikenRing", "shurikensPerAttack", "Shurikens per attack",
                "Number of shurikens thrown in one attack.", Projectile, 1, 100, 1);
            px("HiddenUnits", "ShurikenRing", "attackRate", "Attack interval",
                "Seconds between attacks.", Timing, 0.01f, 100000);
            px("HiddenUnits", "ShurikenRing", "attackRatePerShuriken", "Time between shurikens",
                "Seconds between shurikens in one attack.", Timing, 0.005f, 100000);
            px("HiddenUnits", "ShurikenRing", "attackDistance", "Attack range",
                "Distance at which the ring starts attacking.", Damage);
            px("HiddenUnits", "ShurikenRing", "spread", "Shuriken spread",
                "Spread of the shuriken volley in degrees.", Projectile, 0, 360, 1);
            px("HiddenUnits", "ShurikenRing", "followSpeed", "Ring follow speed",
                "How quickly the shurikens follow the unit.", Movement);

            // Armour
            px("HiddenUnits", "DamageResistance", "resistPercentage", "Damage resistance",
                "Fraction of damage blocked while the armour holds, from 0 to 1.", Damage, 0, 1, 0.05f);
            px("HiddenUnits", "DamageResistPart", "health", "Armour part health",
                "Damage this armour part absorbs before it breaks off.", Damage, 1);
            px("HiddenUnits", "DamageResistPart", "thresholdToDamage", "Armour damage threshold",
                "Fraction of damage that must get through before the part takes damage.", Damage, 0, 1, 0.05f);

            // Egg
            px("HiddenUnits", "HadesEgg", "requiredHealth", "Egg hatch health",
                "Health the egg must absorb before it hatches.", Damage);

            // Teleport
            px("HiddenUnits", "EmperorPoofEffect", "moveDelay", "Poof delay",
                "Seconds between the poof and the teleport.", Timing, 0, 60, 0.01f);
            px("HiddenUnits", "EmperorPoofEffect", "distanceFromUnit", "Landing distance",
                "Distance from the chosen target.", Movement, 0, 100, 0.1f);
            px("HiddenUnits", "EmperorPoofEffect", "distanceAboveGround", "Landing height",
                "Height above the ground after teleporting.", Movement, 0, 100, 0.1f);

            // Spawning walls and effects
            px("HiddenUnits", "SpawnWall", "percentage", "Spawn chance",
                "Chance from 0 to 1 of spawning when triggered.", Projectile, 0, 1, 0.05f);
            px("HiddenUnits", "SpawnWall", "numberToSpawn", "Objects per activation",
                "Number of objects created each time.", Projectile, 1, 100, 1);
            px("HiddenUnits", "AddEffectIfTargetingSelf", "checkRadius", "Check radius",
                "Distance used to look for targets.", Damage);

            // ---------------- TGCore ----------------

            // Impact weapon
            px("TGCore", "CollisionWeaponToggleable", "damage", "Toggled impact damage",
                "Damage dealt by this weapon on impact. Negative values heal.", Damage, -100000, 100000);
            px("TGCore", "CollisionWeaponToggleable", "onImpactForce", "Toggled impact knockback",
                "Extra force applied on impact.", Damage, -100000, 100000);
            px("TGCore", "CollisionWeaponToggleable", "impactMultiplier", "Toggled impact strength",
                "Multiplier for the impact's knockback.", Damage);

            // Achilles armour
            px("TGCore", "AchillesArmor", "armorHealth", "Armour durability",
                "Damage the armour absorbs before it breaks.", Damage, 1, 100000);
            px("TGCore", "AchillesArmor", "armorDisabledTime", "Armour break time",
                "Seconds the armour stays broken.", Timing);
            px("TGCore", "AchillesArmor", "healthRegenerationRate", "Armour regeneration",
                "Durability restored per second.", Damage);
            px("TGCore", "AchillesArmor", "blockPower", "Armour block power",
                "Strength used to block incoming attacks.", Damage);

            // Support effects
            px("TGCore", "BoostAbilitySpeed", "multiplier", "Ability speed boost",
                "How strongly this ability speeds up the unit's other abilities.", Timing, 0, 100, 0.005f);
            px("TGCore", "BoostAbilitySpeed", "minimumCooldown", "Minimum cooldown",
                "Cooldown the boost can never go below, in seconds.", Timing);
            px("TGCore", "ChangeRotationForce", "rotationForce", "Turning force",
                "Turning strength applied while this ability runs.", Movement);
            px("TGCore", "DodgeMoveModified", "forceMultiplier", "Movement strength",
                "Scale the force of this dodge, jump or charge.", Movement, -1000, 1000);
            px("TGCore", "DodgeMoveModified", "animationSpeed", "Movement speed",
                "Playback speed of the movement; higher values finish sooner.", Movement, 0.01f, 100);
            px("TGCore", "DodgeMoveModified", "animationSpeedWhenPositiveCurve", "Forward movement speed",
                "Playback speed during the positive part of the movement.", Movement, 0.01f, 100);
            px("TGCore", "DodgeMoveModified", "divideForceByMass", "Weight affects movement",
                "Use the mass adjustment for the movement force.", Movement);
            px("TGCore", "EventOnProjectileHit", "cooldown", "Hit reaction cooldown",
                "Seconds between reactions to incoming projectiles.", Timing);
            px("TGCore", "FloatingProjectiles", "throwRange", "Throw range",
                "Distance at which the floating projectiles are thrown.", Damage);
            px("TGCore", "FloatingProjectiles", "throwSpeed", "Throw speed",
                "Launch speed of the floating projectiles.", Projectile);
            px("TGCore", "FloatingProjectiles", "timeBetweenShots", "Time between shots",
                "Seconds between thrown projectiles.", Timing, 0.005f, 100000);
            px("TGCore", "FloatyPhysics", "flightForce", "Flight lift",
                "Upward force used to stay airborne.", Movement);
            px("TGCore", "FloatyPhysics", "distanceMultiplier", "Flight height",
                "Multiplier for the height the unit floats at.", Movement);
            px("TGCore", "FollowTransformWithDrag", "positionSpeed", "Follow speed",
                "How quickly this object follows its target.", Movement);
            px("TGCore", "FollowTransformWithDrag", "rotationSpeed", "Follow turning speed",
                "How quickly this object turns to match its target.", Movement);
            px("TGCore", "GiveBuffsToAllies", "buffTime", "Buff duration",
                "Seconds each buff lasts.", Special);
            px("TGCore", "GiveBuffsToAllies", "delayPerBuff", "Delay per buff",
                "Seconds between buffs given to allies.", Timing);

            // Launcher
            px("TGCore", "LaunchableWeapon", "delay", "Launch delay",
                "Seconds before the weapon is launched.", Timing);
            px("TGCore", "LaunchableWeapon", "reelDelay", "Reel delay",
                "Seconds before the weapon starts reeling back.", Timing);
            px("TGCore", "LaunchableWeapon", "reelTime", "Reel time",
                "Seconds the weapon takes to return.", Timing);
            px("TGCore", "LaunchableWeapon", "mass", "Launched weapon mass",
                "Mass of the launched weapon.", Damage, 0.01f);

            // Laser
            px("TGCore", "Laser", "maxDistance", "Laser range",
                "Longest distance the laser reaches.", Damage, 0.1f, 100000, 0.1f);

            // Melee status effects
            px("TGCore", "MeleeWeaponFreeze", "freezeAmount", "Freeze strength",
                "Freezing added by each hit.", Special);
            px("TGCore", "MeleeWeaponGrab", "breakForce", "Grab breaking force",
                "Force needed to tear free from the grab.", Special);
            px("TGCore", "MeleeWeaponGrab", "time", "Grab duration",
                "Seconds the grab lasts.", Special);
            px("TGCore", "MeleeWeaponGrab", "hitLimit", "Grab count",
                "Number of targets the weapon can hold.", Special, 1, 100, 1);

            // Spawning weapons
            px("TGCore", "MeleeWeaponSpawnParented", "cooldown", "Spawn cooldown",
                "Seconds between objects spawned by this weapon's hits.", Timing, 0.005f, 100000, 0.1f);
            px("TGCore", "MeleeWeaponSpawnToggleable", "cooldown", "Spawn cooldown",
                "Seconds between objects spawned by this weapon's hits.", Timing, 0.005f, 100000, 0.1f);
            px("TGCore", "MeleeWeaponSpawnToggleable", "impactMultiplier", "Spawn impact strength",
                "Impact strength needed before an object spawns.", Damage);
            px("TGCore", "ProjectileLauncher", "projectilesToSpawn", "Projectiles per activation",
                "Number of projectiles created each time.", Projectile, 1, 1000, 1);
            px("TGCore", "ProjectileLauncher", "spawnDelay", "Spawn delay",
                "Seconds before the projectiles appear.", Timing, 0, 100000, 0.1f);
            px("TGCore", "ProjectileLauncher", "spread", "Projectile spread",
                "Spread of the projectiles in degrees.", Projectile, 0, 360, 1);

            // Revive and summons
            px("TGCore", "Revive", "reviveDelay", "Revive delay",
                "Seconds after death before the unit gets back up.", Timing, 0, 100000, 0.1f);
            px("TGCore", "Revive", "reviveHealthMultiplier", "Revive health",
                "Fraction of maximum health restored on revive.", Special, 0, 100, 0.05f);
            px("TGCore", "SpawnObjectWithLimit", "limit", "Spawn limit",
                "Most objects that can exist from this ability at once.", Projectile, 1, 1000, 1);

            // Teleport dodge and anchor weapons
            px("TGCore", "TeleportNearby", "distanceToRandomlyTeleport", "Teleport distance",
                "Distance of the random teleport.", Movement);
            px("TGCore", "TeleportNearby", "moveDelay", "Teleport delay",
                "Seconds between the poof and the teleport.", Timing, 0, 60, 0.01f);
            px("TGCore", "WeaponForceAnimationToggleable", "upwardsModifier", "Upward force",
                "Extra upward force added to the swing.", Movement, -100000, 100000);
            px("TGCore", "WeaponForceAnimationToggleable", "chance", "Trigger chance",
                "Chance from 0 to 1 that the effect triggers.", Special, 0, 1, 0.05f);
            px("TGCore", "WeaponSwap", "swapDelay", "Swap delay",
                "Seconds before the weapons swap.", Timing);
            px("TGCore", "Afterimage", "fadeTime", "Afterimage lifetime",
                "Seconds an afterimage lasts.", Special);
            px("TGCore", "Afterimage", "destroyDelay", "Afterimage removal delay",
                "Seconds before the afterimage is removed.", Timing);
            px("TGCore", "HoldableAnimation", "startDelay", "Animation start delay",
                "Seconds before the animation starts.", Timing);
            px("TGCore", "HoldableAnimation", "endDelay", "Animation end delay",
                "Seconds before the animation ends.", Timing);
            px("TGCore", "HoldableAnimation", "forceMultiplier", "Animation force",
                "Strength of the force during the animation.", Movement, -100000, 100000);

            // ---------------- AnimalKingdom ----------------
            px("AnimalKingdom", "NuckSpear", "spawnDelay", "Spawn delay",
                "Seconds before the spawned effect appears.", Timing);
            px("AnimalKingdom", "Effect_Plague", "reviveDelay", "Plague revive delay",
                "Seconds after death before a plagued unit gets back up.", Timing, 0, 100000, 0.1f);
            px("AnimalKingdom", "Effect_Plague", "reviveHealthMultiplier", "Plague revive health",
                "Fraction of maximum health a plagued unit has after reviving.", Special, 0, 100, 0.05f);

            // ---------------- RunicSpells behaviours ----------------
            px("RunicSpells", "DamageTriggerZoneBehaviour", "damage", "Zone damage",
                "Damage dealt to each unit inside this zone.", Damage, -100000, 100000);
            px("RunicSpells", "DamageTriggerZoneBehaviour", "timer", "Zone hit interval",
                "Seconds before the same unit can be hit by this zone again.", Timing, 0.01f, 100000);
            px("RunicSpells", "DamageTriggerZoneBehaviour", "destroyOnHit", "Zone ends on hit",
                "Remove the zone after its first hit.", Special);
            px("RunicSpells", "TargetedBeamMultiCurveBehaviour", "damageAmount", "Beam damage per tick",
                "Damage dealt at every beam tick. Negative values heal.", Damage, -100000, 100000);
            px("RunicSpells", "TargetedBeamMultiCurveBehaviour", "damageTimer", "Beam tick interval",
                "Seconds between beam damage ticks.", Timing, 0.005f, 100000);
            px("RunicSpells", "TargetedBeamMultiCurveBehaviour", "pushForce", "Beam push force",
                "Force that pushes units away from the beam.", Damage, -100000, 100000);
            px("RunicSpells", "TargetedBeamMultiCurveBehaviour", "peakDuration", "Beam damage window",
                "Seconds the beam stays damaging once it reaches its peak.", Timing);
            px("RunicSpells", "TargetedBeamMultiCurveBehaviour", "widthMultiplier", "Beam width",
                "Visual thickness of the beam.", Special, 0, 1000, 0.1f);
            px("RunicSpells", "TargetedBeamMultiCurveBehaviour", "lerpAmount", "Beam length",
                "How far the beam reaches toward and past its target; 1 ends at the target.", Projectile);

            // Registers the same four members, with identical labels, for each of the two beam
            // types: eight rows in all.
            foreach (string beam in new[] { "InstaBeamBehaviour", "InstaBeamMultiCurveBehaviour" })
            {
                px("RunicSpells", beam, "duration", "Beam duration",
                    "Seconds the beam lasts.", Timing, 0.01f, 100000);
                px("RunicSpells", beam, "peakDuration", "Beam damage window",
                    "Seconds the beam stays damaging once it reaches its peak.", Timing);
                px("RunicSpells", beam, "widthMultiplier", "Beam width",
                    "Visual thickness of the beam.", Special, 0, 1000, 0.1f);
                px("RunicSpells", beam, "lerpAmount", "Beam length",
                    "How far the beam reaches toward and past its target; 1 ends at the target.", Projectile);
            }

            px("RunicSpells", "DelayEventDamageAndKnockBehaviour", "damage", "Impact damage",
                "Damage dealt to the target when the strike lands. Negative values heal.", Damage, -100000, 100000);
            px("RunicSpells", "DelayEventDamageAndKnockBehaviour", "force", "Impact knockback",
                "Force that pushes the target away from the caster.", Damage, -100000, 100000);

            px("RunicSpells", "SummonWithYOffsetBehaviour", "timer", "Summon interval",
                "Seconds between each burst of summoned objects.", Timing, 0.01f, 100000);
            px("RunicSpells", "SummonWithYOffsetBehaviour", "spawnAmount", "Summons per burst",
                "Number of objects created in each burst.", Projectile, 1, 1000, 1);
            px("RunicSpells", "SummonWithYOffsetBehaviour", "radiusRange", "Summon radius",
                "How far from the centre the summoned objects can appear.", Projectile);
            px("RunicSpells", "SummonWithYOffsetBehaviour", "yOffset", "Summon height",
                "Height above the centre where the objects appear.", Projectile, -100000, 100000);
            px("RunicSpells", "SummonWithYOffsetBehaviour", "tiltAmount", "Summon tilt",
                "How far each summoned object can lean, in degrees.", Projectile, 0, 180, 1);
            px("RunicSpells", "SummonWithYOffsetBehaviour", "minScale", "Smallest summon size",
                "Scale of the smallest summoned object.", Special, 0.01f, 100, 0.1f);
            px("RunicSpells", "SummonWithYOffsetBehaviour", "maxScale", "Largest summon size",
                "Scale of the largest summoned object.", Special, 0.01f, 100, 0.1f);

            // Each of the two heal types gets both a share-based and a flat heal row. The share's
            // maximum of 100 allows values well past 1.
            foreach (string heal in new[] { "ConditionalEventHealBehaviour", "DelayEventHealBehaviour" })
            {
                px("RunicSpells", heal, "healPercentage", "Heal share",
                    "Fraction of the unit's maximum health restored, 0.4 is 40%.", Special, 0, 100, 0.05f);
                px("RunicSpells", heal, "healAmount", "Heal amount",
                    "Flat health restored.", Special);
            }

            px("RunicSpells", "LightTeleportBehaviour", "teleportRange", "Teleport range",
                "Farthest distance the unit can blink away when the dodge triggers.", Movement, 0, 1000, 0.1f);
            px("RunicSpells", "SpawnObjectOnHead", "yOffset", "Drop height",
                "Height above the target where the falling attack appears.", Projectile, -100000, 100000);

            px("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "spawnAmount", "Barrage size",
                "Projectiles gathered above the unit for one barrage.", Projectile, 1, 1000, 1);
            px("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "spawnRadius", "Barrage spread",
                "How far from the unit the gathered projectiles appear.", Projectile);
            px("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "spawnHeightOffset", "Barrage height",
                "Height above the unit where the projectiles gather.", Projectile, -100000, 100000);
            px("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "launchDelay", "Barrage launch delay",
                "Seconds the gathered projectiles wait before they launch.", Timing);
            px("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "delayPerLaunch", "Time between launches",
                "Seconds between each projectile of the barrage.", Timing);
        }

        // Reads every declared parameter of a component into key-named WeaponParameter
        // descriptions with label, hint and category; number bounds are widened so they
        // always include the member's current value.
        internal static List<WeaponParameter> Collect(Component component, string baseKey)
        {
            // A null component yields an empty list rather than null.
            var collected = new List<WeaponParameter>();
            if (component == null)
            {
                return collected;
            }

            // Walks from the concrete class up through its bases, stopping before MonoBehaviour or
            // object. This way a row naming a base class also matches components derived from it,
            // even when they live in another assembly.
            for (Type type = component.GetType();
                 type != null && type != typeof(MonoBehaviour) && type != typeof(object);
                 type = type.BaseType)
            {
                // Each class level is matched using its own declaring assembly's simple name.
                string assembly = type.Assembly.GetName().Name;
                // The whole table is scanned at every class level, so the work grows with the
                // hierarchy depth times the number of rows.
                foreach (Spec spec in Specs)
                {
                    if (!Matches(assembly, type.Name, spec.Assembly, spec.Type))
                    {
                        continue;
                    }

                    WeaponParameter parameter;
                    try
                    {
                        // A member that cannot be bound only skips this row; the other rows are
                        // still collected.
                        parameter = UnitWeaponCatalog.Bind(component, spec.Member);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // Unbound members and text values are left out; only numbers, toggles and
                    // choices are offered.
                    if (parameter == null || parameter.Kind == WeaponValueKind.Text)
                    {
                        continue;
                    }

                    // The key is the caller's base key, a slash and the member name, so the same
                    // member on two different components stays distinct as long as their base keys
                    // differ.
                    parameter.Key = baseKey + "/" + spec.Member;
                    parameter.Label = spec.Label;
                    parameter.Hint = spec.Hint;
                    parameter.Category = spec.Category;
                    parameter.Min = spec.Min;
                    // A toggle always gets a maximum of 1. A choice gets its last index, for
                    // example 2 for three choices. Only numbers keep the row's maximum, and Min
                    // always comes from the row.
                    parameter.Max = parameter.Kind == WeaponValueKind.Toggle ? 1f
                        : parameter.Kind == WeaponValueKind.Choice ? parameter.Choices.Length - 1
                        : spec.Max;
                    // Integer values step by at least 1: a row step of 0.1 becomes 1, while a step
                    // of 5 stays 5.
                    parameter.Step = parameter.Integer ? Math.Max(1f, spec.Step) : spec.Step;
                    // Example: with bounds 0 to 1, a current value of 1.5 raises Max to 1.5, and a
                    // value of -3 lowers Min to -3. Non-finite reads leave the bounds as they are.
                    if (parameter.Kind == WeaponValueKind.Number)
                    {
                        float current = parameter.Read();
                        if (FormationMember.Finite(current))
                        {
                            parameter.Min = Math.Min(parameter.Min, current);
                            parameter.Max = Math.Max(parameter.Max, current);
                        }
                    }

                    collected.Add(parameter);
                }
            }

            return collected;
        }

        /// <summary>
        /// Appends a row in call order. When a row gives no bounds, the defaults are a range of 0
        /// to 100000 in steps of 0.1.
        /// </summary>
        internal static void px(string assembly, string type, string member, string label, string hint,
            WeaponCategory category, float min = 0, float max = 100000, float step = 0.1f)
        {
            Specs.Add(new Spec { Assembly = assembly, Type = type, Member = member, Label = label, Hint = hint,
                Category = category, Min = min, Max = max, Step = step });
        }
    }

    /// <summary>
    /// The hard dependency tells BepInEx to load this plugin only when the named plugin is present.
    /// </summary>
    [BepInPlugin("ixmeren.tabs.more_stats", "Better Tracing legacy support", "1.4.0")]
    [BepInDependency("ixmeren.tabs.better_tracing", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class MoreStatsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Repeats the id given in the BepInPlugin attribute, so the two must change together.
        /// </summary>
        public const string PluginGuid = "ixmeren.tabs.more_stats";

        /// <summary>
        /// Awake only writes one log line and patches nothing.
        /// </summary>
        private void Awake()
        {
            // Keeps builds that still depend on this id loadable.
            Logger.LogInfo("Better Tracing legacy dependency support loaded.");
        }
    }
}
