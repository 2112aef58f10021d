/*
 * Builds, once, a list of records that each tie an assembly name, a type name and a member name to
 * a menu label, hint, category and numeric range. The static constructor fills that list in two
 * ways: AddSpec calls give every value explicitly, while AddFields works the range and hint out
 * from keywords in the label. Collect hands a component's runtime type to SpecsFor, which walks
 * the class chain, picks every record whose assembly and type name match, and caches the result
 * per concrete type. Collect then binds each matched member through UnitWeaponCatalog.Bind and
 * copies in the record's text. It adjusts the bounds to the value's kind and its current value,
 * and returns the parameters in record order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Records are only appended to Specs, and all of them are added before any lookup can run. The
    /// only lookup path is Collect, which goes through SpecsFor.
    /// </summary>
    internal static class ModComponentSpecs
    {
        /// <summary>
        /// One record per assembly, type and member. Min, Max and Step are starting values that
        /// Collect may replace or widen for the bound parameter.
        /// </summary>
        private sealed class Spec
        {
            /// <summary>
            /// Compared, ordinal and case-sensitive, with the simple name from
            /// Assembly.GetName().Name of the type level being checked.
            /// </summary>
            internal string Assembly;
            /// <summary>
            /// Holds either a short Type.Name or a namespace-qualified Type.FullName, in which
            /// nested types use '+'. SpecsFor tries both forms at every class level.
            /// </summary>
            internal string Type;
            /// <summary>
            /// Passed unchanged to UnitWeaponCatalog.Bind, and also used as the last segment of the
            /// parameter Key.
            /// </summary>
            internal string Member;
            internal string Label;
            /// <summary>
            /// Becomes WeaponParameter.Hint. AddSpec takes it word for word, while AddFields builds
            /// it from the label.
            /// </summary>
            internal string Hint;
            internal WeaponCategory Category;
            /// <summary>
            /// Lower bound in the menu. For numbers, Collect lowers it further when the current
            /// value sits below it.
            /// </summary>
            internal float Min;
            /// <summary>
            /// Upper bound in the menu. Collect replaces it for toggles and choices, and raises it
            /// for numbers whose current value is larger.
            /// </summary>
            internal float Max;
            /// <summary>
            /// Increment in the menu. Collect raises it to at least 1 for integer members.
            /// </summary>
            internal float Step;
        }

        /// <summary>
        /// Assembly simple name used by every AddDarkFields record.
        /// </summary>
        private const string DarkAssembly = "DARK";
        /// <summary>
        /// Assembly simple name used by every record from AddCalbeTecFields.
        /// </summary>
        private const string CalbeTecAssembly = "CalbeTec的兵种";
        /// <summary>
        /// Assembly simple name used by every AddPart3Fields record.
        /// </summary>
        private const string Part3Assembly = "CalbeTec's Units-part3";
        /// <summary>
        /// Prefixed, trailing dot included, to every AddPart3Fields type name. Those records can
        /// therefore only match a namespace-qualified FullName, never a short Name.
        /// </summary>
        private const string Part3Namespace = "rwdseerfd.";

        /// <summary>
        /// Holds every record in registration order. That order decides the order of the parameters
        /// Collect returns for each class level, so moving an AddSpec line moves its entry in the
        /// menu.
        /// </summary>
        private static readonly List<Spec> Specs = new List<Spec>();
        /// <summary>
        /// Maps each concrete component type to the records SpecsFor found for it, including empty
        /// arrays for types with no match. It is read and written only inside SpecsFor's lock.
        /// </summary>
        private static readonly Dictionary<Type, Spec[]> ByType = new Dictionary<Type, Spec[]>();

        /// <summary>
        /// Both names must match exactly, with ordinal comparison, so an assembly or type name that
        /// differs only in letter case finds no record.
        /// </summary>
        internal static bool Matches(string assembly, string typeName, string specAssembly, string specType)
            => string.Equals(assembly, specAssembly, StringComparison.Ordinal)
                && string.Equals(typeName, specType, StringComparison.Ordinal);
        /// <summary>
        /// Counts records, not distinct types or loaded components. A type listed in a loop, or
        /// registered by two calls, adds one record per call.
        /// </summary>
        internal static int Count => Specs.Count;

        /// <summary>
        /// The runtime runs this once, before the first access to any member of the class, so Specs
        /// is complete before SpecsFor can scan it. The second batch added by AddCalbeTec comes
        /// last, so its records sort after all AddSpec records.
        /// </summary>
        static ModComponentSpecs()
        {
            // Local aliases only shorten the calls below. They hold the same enum values as
            // WeaponCategory.
            var combat = WeaponCategory.Combat;
            var firing = WeaponCategory.Firing;
            var projectiles = WeaponCategory.Projectiles;
            var effects = WeaponCategory.Effects;
            var handling = WeaponCategory.Handling;

            // Explicit records. Members such as canDealDamageToTeammates are given a 0 to 100000
            // range here, but if Bind reports a Toggle, Collect replaces the maximum with 1, so
            // the range written here only matters for numbers.
            AddSpec("HiddenUnits", "TriggerCollisionWeapon", "damage", "Trigger damage", "Damage dealt by this weapon's contact attack. Negative values heal.", combat, -100000f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "TriggerCollisionWeapon", "knockback", "Trigger knockback", "Force applied to units hit by this weapon.", combat, -100000f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "TriggerCollisionWeapon", "cooldown", "Trigger hit interval", "Seconds between hits.", firing, 0.005f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "TriggerCollisionWeapon", "canDealDamageToTeammates", "Damage allies", "Let this weapon also hurt teammates.", effects, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "DrillStick", "breakForce", "Stick breaking force", "Force needed to tear the weapon free from a target.", effects, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "DrillStick", "time", "Stick duration", "Seconds the weapon stays stuck in a target.", effects, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "MeleeWeaponDisarm", "minimumHealthToDisarm", "Disarm health limit", "Only disarm targets whose health is at or below this value.", effects, 0f, 100000f, 0.1f);
            // A 0 to 1 range with step 0.05 gives 21 menu positions: 0, 0.05, up to 1.
            AddSpec("HiddenUnits", "AddStealToWeapons", "chance", "Steal chance", "Chance from 0 to 1 that a hit steals the target's weapon.", effects, 0f, 1f, 0.05f);
            AddSpec("HiddenUnits", "AddStealToWeapons", "minimumHealthToSteal", "Steal health limit", "Only steal from targets whose health is at or below this value.", effects, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "OdinShield", "rechargeTime", "Shield recharge", "Seconds needed to restore the shield.", firing, 0.01f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "OdinShield", "maxHealth", "Shield durability", "Damage the shield absorbs before it breaks.", combat, 1f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "ChickenSticks", "targetingRadius", "Roaming target range", "Distance within which the sticks pick a target.", combat, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "ChickenSticks", "roamingForce", "Roaming force", "Force that drives the sticks toward their target.", handling, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "ChickenSticks", "returnDelay", "Return delay", "Seconds before the sticks come back to the unit.", firing, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "ChickenSticks", "roamingTimer", "Roaming time", "Seconds the sticks roam before returning.", firing, 0f, 100000f, 0.1f);
            // Step 1 keeps the count whole here. Collect would also raise the step to 1 if Bind
            // marks the member as Integer.
            AddSpec("HiddenUnits", "ShurikenRing", "shurikensPerAttack", "Shurikens per attack", "Number of shurikens thrown in one attack.", projectiles, 1f, 100f, 1f);
            AddSpec("HiddenUnits", "ShurikenRing", "attackRate", "Attack interval", "Seconds between attacks.", firing, 0.01f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "ShurikenRing", "attackRatePerShuriken", "Time between shurikens", "Seconds between shurikens in one attack.", firing, 0.005f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "ShurikenRing", "attackDistance", "Attack range", "Distance at which the ring starts attacking.", combat, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "ShurikenRing", "spread", "Shuriken spread", "Spread of the shuriken volley in degrees.", projectiles, 0f, 360f, 1f);
            AddSpec("HiddenUnits", "ShurikenRing", "followSpeed", "Ring follow speed", "How quickly the shurikens follow the unit.", handling, 0f, 100000f, 0.1f);
            // The range is capped at 1 because the hint describes a fraction. If the component
            // already holds a larger value, Collect widens Max to it.
            AddSpec("HiddenUnits", "DamageResistance", "resistPercentage", "Damage resistance", "Fraction of damage blocked while the armour holds, from 0 to 1.", combat, 0f, 1f, 0.05f);
            AddSpec("HiddenUnits", "DamageResistPart", "health", "Armour part health", "Damage this armour part absorbs before it breaks off.", combat, 1f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "DamageResistPart", "thresholdToDamage", "Armour damage threshold", "Fraction of damage that must get through before the part takes damage.", combat, 0f, 1f, 0.05f);
            AddSpec("HiddenUnits", "HadesEgg", "requiredHealth", "Egg hatch health", "Health the egg must absorb before it hatches.", combat, 0f, 100000f, 0.1f);
            AddSpec("HiddenUnits", "EmperorPoofEffect", "moveDelay", "Poof delay", "Seconds between the poof and the teleport.", firing, 0f, 60f, 0.01f);
            AddSpec("HiddenUnits", "EmperorPoofEffect", "distanceFromUnit", "Landing distance", "Distance from the chosen target.", handling, 0f, 100f, 0.1f);
            AddSpec("HiddenUnits", "EmperorPoofEffect", "distanceAboveGround", "Landing height", "Height above the ground after teleporting.", handling, 0f, 100f, 0.1f);
            AddSpec("HiddenUnits", "SpawnWall", "percentage", "Spawn chance", "Chance from 0 to 1 of spawning when triggered.", projectiles, 0f, 1f, 0.05f);
            AddSpec("HiddenUnits", "SpawnWall", "numberToSpawn", "Objects per activation", "Number of objects created each time.", projectiles, 1f, 100f, 1f);
            AddSpec("HiddenUnits", "AddEffectIfTargetingSelf", "checkRadius", "Check radius", "Distance used to look for targets.", combat, 0f, 100000f, 0.1f);
            // A type name that exists in two assemblies is kept apart by the assembly argument,
            // because Matches needs both names to be equal.
            AddSpec("TGCore", "CollisionWeaponToggleable", "damage", "Toggled impact damage", "Damage dealt by this weapon on impact. Negative values heal.", combat, -100000f, 100000f, 0.1f);
            AddSpec("TGCore", "CollisionWeaponToggleable", "onImpactForce", "Toggled impact knockback", "Extra force applied on impact.", combat, -100000f, 100000f, 0.1f);
            AddSpec("TGCore", "CollisionWeaponToggleable", "impactMultiplier", "Toggled impact strength", "Multiplier for the impact's knockback.", combat, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "AchillesArmor", "armorHealth", "Armour durability", "Damage the armour absorbs before it breaks.", combat, 1f, 100000f, 0.1f);
            AddSpec("TGCore", "AchillesArmor", "armorDisabledTime", "Armour break time", "Seconds the armour stays broken.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "AchillesArmor", "healthRegenerationRate", "Armour regeneration", "Durability restored per second.", combat, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "AchillesArmor", "blockPower", "Armour block power", "Strength used to block incoming attacks.", combat, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "BoostAbilitySpeed", "multiplier", "Ability speed boost", "How strongly this ability speeds up the unit's other abilities.", firing, 0f, 100f, 0.005f);
            AddSpec("TGCore", "BoostAbilitySpeed", "minimumCooldown", "Minimum cooldown", "Cooldown the boost can never go below, in seconds.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "ChangeRotationForce", "rotationForce", "Turning force", "Turning strength applied while this ability runs.", handling, 0f, 100000f, 0.1f);
            // One of the few explicit ranges below zero. A negative multiplier here is allowed by
            // the record.
            AddSpec("TGCore", "DodgeMoveModified", "forceMultiplier", "Movement strength", "Scale the force of this dodge, jump or charge.", handling, -1000f, 1000f, 0.1f);
            AddSpec("TGCore", "DodgeMoveModified", "animationSpeed", "Movement speed", "Playback speed of the movement; higher values finish sooner.", handling, 0.01f, 100f, 0.1f);
            AddSpec("TGCore", "DodgeMoveModified", "animationSpeedWhenPositiveCurve", "Forward movement speed", "Playback speed during the positive part of the movement.", handling, 0.01f, 100f, 0.1f);
            AddSpec("TGCore", "DodgeMoveModified", "divideForceByMass", "Weight affects movement", "Use the mass adjustment for the movement force.", handling, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "EventOnProjectileHit", "cooldown", "Hit reaction cooldown", "Seconds between reactions to incoming projectiles.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "FloatingProjectiles", "throwRange", "Throw range", "Distance at which the floating projectiles are thrown.", combat, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "FloatingProjectiles", "throwSpeed", "Throw speed", "Launch speed of the floating projectiles.", projectiles, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "FloatingProjectiles", "timeBetweenShots", "Time between shots", "Seconds between thrown projectiles.", firing, 0.005f, 100000f, 0.1f);
            AddSpec("TGCore", "FloatyPhysics", "flightForce", "Flight lift", "Upward force used to stay airborne.", handling, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "FloatyPhysics", "distanceMultiplier", "Flight height", "Multiplier for the height the unit floats at.", handling, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "FollowTransformWithDrag", "positionSpeed", "Follow speed", "How quickly this object follows its target.", handling, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "FollowTransformWithDrag", "rotationSpeed", "Follow turning speed", "How quickly this object turns to match its target.", handling, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "GiveBuffsToAllies", "buffTime", "Buff duration", "Seconds each buff lasts.", effects, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "GiveBuffsToAllies", "delayPerBuff", "Delay per buff", "Seconds between buffs given to allies.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "LaunchableWeapon", "delay", "Launch delay", "Seconds before the weapon is launched.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "LaunchableWeapon", "reelDelay", "Reel delay", "Seconds before the weapon starts reeling back.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "LaunchableWeapon", "reelTime", "Reel time", "Seconds the weapon takes to return.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "LaunchableWeapon", "mass", "Launched weapon mass", "Mass of the launched weapon.", combat, 0.01f, 100000f, 0.1f);
            AddSpec("TGCore", "Laser", "maxDistance", "Laser range", "Longest distance the laser reaches.", combat, 0.1f, 100000f, 0.1f);
            AddSpec("TGCore", "MeleeWeaponFreeze", "freezeAmount", "Freeze strength", "Freezing added by each hit.", effects, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "MeleeWeaponGrab", "breakForce", "Grab breaking force", "Force needed to tear free from the grab.", effects, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "MeleeWeaponGrab", "time", "Grab duration", "Seconds the grab lasts.", effects, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "MeleeWeaponGrab", "hitLimit", "Grab count", "Number of targets the weapon can hold.", effects, 1f, 100f, 1f);
            AddSpec("TGCore", "MeleeWeaponSpawnParented", "cooldown", "Spawn cooldown", "Seconds between objects spawned by this weapon's hits.", firing, 0.005f, 100000f, 0.1f);
            AddSpec("TGCore", "MeleeWeaponSpawnToggleable", "cooldown", "Spawn cooldown", "Seconds between objects spawned by this weapon's hits.", firing, 0.005f, 100000f, 0.1f);
            AddSpec("TGCore", "MeleeWeaponSpawnToggleable", "impactMultiplier", "Spawn impact strength", "Impact strength needed before an object spawns.", combat, 0f, 100000f, 0.1f);
            // The upper limit of 1000 applies only to the menu range; the current value can still
            // widen it in Collect.
            AddSpec("TGCore", "ProjectileLauncher", "projectilesToSpawn", "Projectiles per activation", "Number of projectiles created each time.", projectiles, 1f, 1000f, 1f);
            AddSpec("TGCore", "ProjectileLauncher", "spawnDelay", "Spawn delay", "Seconds before the projectiles appear.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "ProjectileLauncher", "spread", "Projectile spread", "Spread of the projectiles in degrees.", projectiles, 0f, 360f, 1f);
            AddSpec("TGCore", "Revive", "reviveDelay", "Revive delay", "Seconds after death before the unit gets back up.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "Revive", "reviveHealthMultiplier", "Revive health", "Fraction of maximum health restored on revive.", effects, 0f, 100f, 0.05f);
            AddSpec("TGCore", "SpawnObjectWithLimit", "limit", "Spawn limit", "Most objects that can exist from this ability at once.", projectiles, 1f, 1000f, 1f);
            AddSpec("TGCore", "TeleportNearby", "distanceToRandomlyTeleport", "Teleport distance", "Distance of the random teleport.", handling, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "TeleportNearby", "moveDelay", "Teleport delay", "Seconds between the poof and the teleport.", firing, 0f, 60f, 0.01f);
            AddSpec("TGCore", "WeaponForceAnimationToggleable", "upwardsModifier", "Upward force", "Extra upward force added to the swing.", handling, -100000f, 100000f, 0.1f);
            AddSpec("TGCore", "WeaponForceAnimationToggleable", "chance", "Trigger chance", "Chance from 0 to 1 that the effect triggers.", effects, 0f, 1f, 0.05f);
            AddSpec("TGCore", "WeaponSwap", "swapDelay", "Swap delay", "Seconds before the weapons swap.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "Afterimage", "fadeTime", "Afterimage lifetime", "Seconds an afterimage lasts.", effects, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "Afterimage", "destroyDelay", "Afterimage removal delay", "Seconds before the afterimage is removed.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "HoldableAnimation", "startDelay", "Animation start delay", "Seconds before the animation starts.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "HoldableAnimation", "endDelay", "Animation end delay", "Seconds before the animation ends.", firing, 0f, 100000f, 0.1f);
            AddSpec("TGCore", "HoldableAnimation", "forceMultiplier", "Animation force", "Strength of the force during the animation.", handling, -100000f, 100000f, 0.1f);
            AddSpec("AnimalKingdom", "NuckSpear", "spawnDelay", "Spawn delay", "Seconds before the spawned effect appears.", firing, 0f, 100000f, 0.1f);
            // Effect_Plague is also registered under DarkAssembly in AddCalbeTec. Each record
            // matches only a class from its own assembly, so a given component receives one set or
            // the other.
            AddSpec("AnimalKingdom", "Effect_Plague", "reviveDelay", "Plague revive delay", "Seconds after death before a plagued unit gets back up.", firing, 0f, 100000f, 0.1f);
            AddSpec("AnimalKingdom", "Effect_Plague", "reviveHealthMultiplier", "Plague revive health", "Fraction of maximum health a plagued unit has after reviving.", effects, 0f, 100f, 0.05f);
            AddSpec("RunicSpells", "DamageTriggerZoneBehaviour", "damage", "Zone damage", "Damage dealt to each unit inside this zone.", combat, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "DamageTriggerZoneBehaviour", "timer", "Zone hit interval", "Seconds before the same unit can be hit by this zone again.", firing, 0.01f, 100000f, 0.1f);
            AddSpec("RunicSpells", "DamageTriggerZoneBehaviour", "destroyOnHit", "Zone ends on hit", "Remove the zone after its first hit.", effects, 0f, 100000f, 0.1f);
            AddSpec("RunicSpells", "TargetedBeamMultiCurveBehaviour", "damageAmount", "Beam damage per tick", "Damage dealt at every beam tick. Negative values heal.", combat, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "TargetedBeamMultiCurveBehaviour", "damageTimer", "Beam tick interval", "Seconds between beam damage ticks.", firing, 0.005f, 100000f, 0.1f);
            AddSpec("RunicSpells", "TargetedBeamMultiCurveBehaviour", "pushForce", "Beam push force", "Force that pushes units away from the beam.", combat, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "TargetedBeamMultiCurveBehaviour", "peakDuration", "Beam damage window", "Seconds the beam stays damaging once it reaches its peak.", firing, 0f, 100000f, 0.1f);
            AddSpec("RunicSpells", "TargetedBeamMultiCurveBehaviour", "widthMultiplier", "Beam width", "Visual thickness of the beam.", effects, 0f, 1000f, 0.1f);
            AddSpec("RunicSpells", "TargetedBeamMultiCurveBehaviour", "lerpAmount", "Beam length", "How far the beam reaches toward and past its target; 1 ends at the target.", projectiles, 0f, 100000f, 0.1f);
            // Both beam type names receive the same four records. This loop is equivalent to
            // writing the four AddSpec calls twice.
            foreach (var beamType in new[] { "InstaBeamBehaviour", "InstaBeamMultiCurveBehaviour" })
            {
                AddSpec("RunicSpells", beamType, "duration", "Beam duration", "Seconds the beam lasts.", firing, 0.01f, 100000f, 0.1f);
                AddSpec("RunicSpells", beamType, "peakDuration", "Beam damage window", "Seconds the beam stays damaging once it reaches its peak.", firing, 0f, 100000f, 0.1f);
                AddSpec("RunicSpells", beamType, "widthMultiplier", "Beam width", "Visual thickness of the beam.", effects, 0f, 1000f, 0.1f);
                AddSpec("RunicSpells", beamType, "lerpAmount", "Beam length", "How far the beam reaches toward and past its target; 1 ends at the target.", projectiles, 0f, 100000f, 0.1f);
            }
            // The first two records of this type allow negative values. The damage hint states
            // that negative values heal.
            AddSpec("RunicSpells", "DelayEventDamageAndKnockBehaviour", "damage", "Impact damage", "Damage dealt to the target when the strike lands. Negative values heal.", combat, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "DelayEventDamageAndKnockBehaviour", "force", "Impact knockback", "Force that pushes the target away from the caster.", combat, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SummonWithYOffsetBehaviour", "timer", "Summon interval", "Seconds between each burst of summoned objects.", firing, 0.01f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SummonWithYOffsetBehaviour", "spawnAmount", "Summons per burst", "Number of objects created in each burst.", projectiles, 1f, 1000f, 1f);
            AddSpec("RunicSpells", "SummonWithYOffsetBehaviour", "radiusRange", "Summon radius", "How far from the centre the summoned objects can appear.", projectiles, 0f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SummonWithYOffsetBehaviour", "yOffset", "Summon height", "Height above the centre where the objects appear.", projectiles, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SummonWithYOffsetBehaviour", "tiltAmount", "Summon tilt", "How far each summoned object can lean, in degrees.", projectiles, 0f, 180f, 1f);
            AddSpec("RunicSpells", "SummonWithYOffsetBehaviour", "minScale", "Smallest summon size", "Scale of the smallest summoned object.", effects, 0.01f, 100f, 0.1f);
            AddSpec("RunicSpells", "SummonWithYOffsetBehaviour", "maxScale", "Largest summon size", "Scale of the largest summoned object.", effects, 0.01f, 100f, 0.1f);
            // Both heal types share these two records. healPercentage accepts up to 100 even
            // though the hint speaks of fractions such as 0.4.
            foreach (var healType in new[] { "ConditionalEventHealBehaviour", "DelayEventHealBehaviour" })
            {
                AddSpec("RunicSpells", healType, "healPercentage", "Heal share", "Fraction of the unit's maximum health restored, 0.4 is 40%.", effects, 0f, 100f, 0.05f);
                AddSpec("RunicSpells", healType, "healAmount", "Heal amount", "Flat health restored.", effects, 0f, 100000f, 0.1f);
            }
            // The range here is capped at 1000 rather than 100000.
            AddSpec("RunicSpells", "LightTeleportBehaviour", "teleportRange", "Teleport range", "Farthest distance the unit can blink away when the dodge triggers.", handling, 0f, 1000f, 0.1f);
            AddSpec("RunicSpells", "SpawnObjectOnHead", "yOffset", "Drop height", "Height above the target where the falling attack appears.", projectiles, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "spawnAmount", "Barrage size", "Projectiles gathered above the unit for one barrage.", projectiles, 1f, 1000f, 1f);
            AddSpec("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "spawnRadius", "Barrage spread", "How far from the unit the gathered projectiles appear.", projectiles, 0f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "spawnHeightOffset", "Barrage height", "Height above the unit where the projectiles gather.", projectiles, -100000f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "launchDelay", "Barrage launch delay", "Seconds the gathered projectiles wait before they launch.", firing, 0f, 100000f, 0.1f);
            AddSpec("RunicSpells", "SynchronizedProjectileBarrageBehaviour", "delayPerLaunch", "Time between launches", "Seconds between each projectile of the barrage.", firing, 0f, 100000f, 0.1f);
            // Must stay inside the static constructor. Records added after SpecsFor has cached a
            // type would never reach that type, because the cached array is returned as it is.
            AddCalbeTec();
        }

        /// <summary>
        /// Registers the remaining records through the AddFields helpers. Their ranges and hints
        /// come from keywords in each English label, not from explicit arguments, so changing a
        /// label's wording can change its range.
        /// </summary>
        private static void AddCalbeTec()
        {
            var combat = WeaponCategory.Combat;
            var firing = WeaponCategory.Firing;
            var projectiles = WeaponCategory.Projectiles;
            var effects = WeaponCategory.Effects;
            var handling = WeaponCategory.Handling;

            // The label contains "chance", so AddFields gives member poss a 0 to 100 range and the
            // percent hint. The second label has no keyword, so it gets 0 to 1000000000, or a
            // maximum of 1 if Bind reports a toggle.
            AddCalbeTecFields("WeaponAddEffectPoss", effects, ("poss", "Hit effect chance (%)"), ("ignoreTeamMates", "Hit effect ignores allies"));
            AddCalbeTecFields("HealBlood", handling, ("movementSpeed", "Blood return speed"), ("triggerDistance", "Blood collection distance"));
            AddCalbeTecFields("BiggerBlood", handling, ("movementSpeed", "Blood travel speed"), ("triggerDistance", "Blood arrival distance"));
            // "Projectile collision radius" matches no range keyword, so it stays at 0 to
            // 1000000000. It picks up the distance hint because it contains "radius".
            AddCalbeTecFields("RaycastTrailSp", combat, ("useSphereCastOnUnits", "Wide projectile collision"), ("radius", "Projectile collision radius"));
            AddCalbeTecFields("BatWing", handling, ("speed", "Wing speed"));
            AddCalbeTecFields("Shrinkw", effects, ("shrinkSpeed", "Shrink speed"));
            // "Plague revive delay" contains "delay", so its range is 0 to 3600 with the time
            // hint. "Revived target priority" matches no keyword and gets the generic hint.
            AddDarkFields("Effect_Plague", effects, ("progressToAdd", "Plague strength"), ("reviveDelay", "Plague revive delay"), ("reviveHealthMultiplier", "Plague revive health"), ("reviveTargetingPriority", "Revived target priority"));
            AddDarkFields("PlaguePhases", firing, ("sickenTime", "Plague transition time"));
            // Type names are used exactly as written. Matches is case-sensitive, so the lower-case
            // name must equal the class's Name or FullName.
            AddDarkFields("newice", effects, ("effectAmount", "Freeze strength"), ("dragPerAmount", "Freeze slowing"), ("removeDragSpeed", "Freeze recovery"));
            AddDarkFields("RiseOnSpawn", handling, ("startDelay", "Rise delay"), ("time", "Rise duration"), ("moveMultiplier", "Rise movement strength"));
            // Each spawner type name receives the same five records, followed by one
            // lifetime-limit record chosen per type.
            foreach (var spawnerType in new[] { "deadSpawner", "deadSpawner__0", "SelfBlueprintSpawner", "SelfCopyUnitSpawner", "UnitSpawner223" })
            {
                // "Units per activation" equals one of the exact labels that AddFields limits to 0
                // to 1000. "Summon delay" and "Summon lifetime" get 0 to 3600 with the time hint.
                AddDarkFields(spawnerType, projectiles, ("amountToSpawn", "Units per activation"), ("spawnDelay", "Summon delay"),
                    ("unitInvincibleFor", "Summon protection time"), ("transferHp", "Transfer summoner health"), ("time", "Summon lifetime"));
                // SelfBlueprintSpawner's record names addRemoveAfterSeconds and the other four
                // name addRemoveAfterSecons. The string reaches Bind unchanged, so only a member
                // with exactly that name can be bound.
                var limit = spawnerType == "SelfBlueprintSpawner" ? "addRemoveAfterSeconds" : "addRemoveAfterSecons";
                AddDarkFields(spawnerType, projectiles, (limit, "Limit summon lifetime"));
            }
            // "Attack cooldown multiplier" gets the multiplier hint. "Hit slowing" matches no
            // keyword and gets the generic hint built from its label.
            AddDarkFields("AttackSpeedOverTimeEffect2", effects, ("cooldownMultiplier", "Attack cooldown multiplier"),
                ("attackSpeedToAdd", "Attack speed per stack"), ("decaySpeed", "Attack boost decay"),
                ("scalingDecaySpeed", "Stack-scaled decay"), ("dragWhenAdd", "Hit slowing"));
            AddDarkFields("ChangeTargetingType2", effects, ("stopAttacks", "Interrupt attacks"),
                ("stopAttacksFor", "Attack interruption duration"), ("setStopToEffectTime", "Match interruption to effect"),
                ("teamDamage", "Damage to allies"));
            // "Grab break force" contains "force", so its minimum is -1000000. "Grab duration" is
            // limited to 0 to 3600.
            AddDarkFields("MeleeWeaponStick2", effects, ("hardStick", "Rigid grab"), ("fixPositionAmount", "Grab position strength"),
                ("breakForce", "Grab break force"), ("onlyOtherTeam", "Grab enemies only"),
                ("walkBackwardsWhenStuck", "Pull backward while grabbing"), ("downwardsForceOnStuckRig", "Grab downward force"),
                ("time", "Grab duration"));
            AddDarkFields("BalloonBackPack2", handling, ("delayTime", "Balloon activation delay"), ("willFlyFor", "Flight duration"),
                ("force", "Balloon lift"), ("meteorChance", "Meteor dive chance"));
            AddDarkFields("StickyCollisionEffect", effects, ("stickyDuration", "Sticky effect duration"), ("stickyRadius", "Sticky collision radius"));
            AddDarkFields("EvilWingControl", firing, ("offDelay", "Wing closing delay"));
            // The member names are passed as they stand. "Homing force" and "Homing lift" get a
            // -1000000 minimum because they contain "force" and "lift".
            AddDarkFields("ZZFireBall", projectiles, ("minRot", "Minimum homing turn speed"), ("maxRot", "Maximum homing turn speed"),
                ("drag", "Homing resistance"), ("force", "Homing force"), ("upForce", "Homing lift"), ("preditction", "Target prediction"));
            // Member percent has its own hint override in AddFields, set after the keyword chain.
            AddDarkFields("TakeDamagePercent", combat, ("percent", "Health-based hit damage"));
            AddDarkFields("EffectCleanerShield", effects, ("shieldDuration", "Cleansing shield duration"), ("cleanFrequency", "Cleansing frequency"));
            // These member names are matched verbatim, and the class is matched by its short name
            // or full name.
            AddDarkFields("DVDSVDB", handling, ("AAOMKS", "Step multiplier"), ("MLSAD", "Turning speed"), ("XZCA", "Animation speed"),
                ("XZMOLA", "Balance multiplier"), ("MMLAS", "Balance force multiplier"));
            // A string with a '+' can only equal a FullName. Here it matches a nested type
            // SpawnSmallF inside Devils in namespace DARK, as Type.FullName writes nested types.
            AddDarkFields("DARK.Devils+SpawnSmallF", projectiles, ("speed", "Spawned object speed"));
            // After the namespace prefix this becomes a full name. "Black hole pull force" gets a
            // -1000000 minimum, and "Black hole range" gets the distance hint.
            AddPart3Fields("SimpleBlackHole", effects, ("attractionForce", "Black hole pull force"), ("attractionRange", "Black hole range"));
            AddPart3Fields("龙卷风效果1322", handling, ("pullForce", "Tornado pull force"), ("upwardForce", "Tornado lift"),
                ("rotationForce", "Tornado spin force"), ("扰动力倍数", "Tornado turbulence"), ("maxRadius", "Tornado radius"), ("checkInterval", "Tornado target interval"));
            // "Event delay" and "Event repeat interval" are time fields limited to 3600, and the
            // interval one has a minimum of 0.005. "Event repeat count" is caught by the count
            // rule and limited to 0 to 1000.
            AddPart3Fields("aaaa事件管理器", firing, ("延迟时间", "Event delay"), ("间隔时间", "Event repeat interval"), ("执行次数", "Event repeat count"));
            // Both remover type names get one identical lifetime record, limited to 0 to 3600.
            foreach (var removerType in new[] { "n秒后移除物体", "n秒后移除物体并生成爆炸" })
            {
                AddPart3Fields(removerType, firing, ("cd", "Effect lifetime"));
            }
            AddPart3Fields("位置召唤游戏物体324", firing, ("cd", "Summon delay"));
            AddPart3Fields("火焰柱召唤23", firing, ("cd", "Fire pillar interval"));
            // "Ice walls per activation" is not one of the exact labels in the count rule, so its
            // range stays 0 to 1000000000. It still gets the count hint, because the hint check
            // uses Contains("per activation").
            AddPart3Fields("冰墙召唤13222", projectiles, ("初始密度间隔", "Initial wall spacing"), ("密度间隔", "Wall spacing"),
                ("召唤时间间隔", "Wall summon interval"), ("数量", "Ice walls per activation"));
            AddPart3Fields("雷电传播", combat, ("传播速度", "Lightning chain interval"), ("传播范围", "Lightning chain range"), ("最大攻击数量", "Lightning chain count"));
            AddPart3Fields("可视化护盾条", combat, ("最大护盾值", "Shield durability"));
            AddPart3Fields("伤害免疫组件_最小化", combat, ("减伤比例", "Damage resistance"));
            AddPart3Fields("伤害补丁获取值", combat, ("是否反弹", "Reflect incoming damage"), ("伤害补丁乘数", "Reflected damage multiplier"));
            AddPart3Fields("不死图腾效果123", effects, ("执行次数", "Totem revives"), ("是否启用", "Totem enabled"), ("无限执行", "Unlimited totem revives"));
            // AddFields resets the minimum to 0 for every field of this type, so "Execution
            // damage" and the other damage labels cannot go below 0, even though "damage" would
            // otherwise allow -1000000.
            AddPart3Fields("伤害计算事件", combat, ("目标将要受到的伤害", "Execution damage"), ("最小血量临界值", "Lower target health threshold"),
                ("开启叠伤", "Damage grows after executions"), ("伤害叠加模式", "Execution growth mode"), ("每次处决叠加伤害", "Damage added per execution"),
                ("每次处决乘数叠加", "Execution damage multiplier"), ("每次处决幂函数叠加值", "Execution damage exponent"), ("开启斩杀线", "Enable execution threshold"),
                ("斩杀线", "Execution health fraction"), ("平缓值", "Execution growth amount"), ("指数值", "Execution growth exponent"),
                ("爆炸型值", "Execution growth acceleration"), ("最大伤害", "Execution damage limit"));
            AddPart3Fields("随机事件触发器", effects, ("触发概率", "Trigger chance"), ("启用冷却", "Use trigger cooldown"), ("冷却时间", "Trigger interval"));
            AddPart3Fields("单位受伤事件", firing, ("启用冷却", "Use damage-reaction cooldown"), ("冷却时间", "Damage reaction interval"));
            AddPart3Fields("设置攻击对象www", effects, ("tauntDuration", "Taunt duration"));
            AddPart3Fields("抛物线运动", handling, ("跳跃时间", "Jump duration"), ("坠落时间", "Fall duration"), ("水平力强度", "Jump forward force"),
                ("起飞强度", "Jump upward force"), ("坠落强度", "Fall force"));
            AddPart3Fields("泰山压顶控制器", handling, ("力乘数", "Slam force multiplier"), ("跳跃时间", "Slam jump duration"), ("坠落", "Slam fall strength"));
            // Ten records for this type, followed by one more in the next call. Because Specs only
            // grows, splitting a type's fields across two calls gives the same result as one call.
            AddPart3Fields("角色类.机械霸王龙.生成对象", projectiles, ("生成数量", "Objects per activation"), ("散布", "Shot spread"),
                ("生成间隔", "Time between shots"), ("首次生成前等待", "Delay first shot"), ("使用随机间隔", "Randomize shot timing"),
                ("最小随机倍率", "Minimum timing multiplier"), ("最大随机倍率", "Maximum timing multiplier"), ("最大射程", "Emitter range"),
                ("额外射程", "Additional emitter range"), ("单位死亡后仍生成", "Continue after death"));
            AddPart3Fields("角色类.机械霸王龙.生成对象", projectiles, ("继承最大射程", "Inherit weapon range"));
            // "Laser penetration count" falls under the count rule (0 to 1000). "Laser impact
            // interval" gets a minimum of 0.005 and a maximum of 3600.
            AddPart3Fields("角色类.机械霸王龙.激光攻击脚本", combat, ("最大延伸距离", "Laser range"), ("最大穿透个数", "Laser penetration count"),
                ("实例化爆炸特效间隔", "Laser impact interval"), ("无友伤", "Laser ignores allies"));
            // The listed member names are passed as they stand. The range rules come only from the
            // English labels, plus the member-name checks on the lines that refer to them.
            AddPart3Fields("角色类.机械霸王龙.机械霸王龙吸引吞噬", handling, ("吸引力度", "Devour pull force"), ("质量越大吸引力影响越小", "Weight resists devour pull"),
                ("最大影响质量", "Maximum affected mass"), ("最小影响质量", "Minimum affected mass"), ("最大吸引速度", "Maximum pull speed"),
                ("减速距离", "Pull slowing distance"), ("到达停止距离", "Pull stopping distance"), ("侧向速度保留", "Sideways velocity retention"),
                ("脱离吸引距离", "Pull release distance"), ("脱离吸引角度", "Pull release angle"), ("检测间隔", "Devour target interval"));
            AddPart3Fields("角色类.机械霸王龙.扭矩平衡器", handling, ("扭矩强度", "Body balance torque"), ("阻尼系数", "Body balance damping"), ("最大扭矩", "Maximum balance torque"));
            AddPart3Fields("角色类.机械霸王龙.迈步夹角检测", handling, ("迈出阈值", "Step forward angle"), ("收回阈值", "Step return angle"),
                ("最小间隔", "Minimum step interval"), ("仅向前迈出", "Step forward only"));
            AddPart3Fields("角色类.机械霸王龙.霸王龙咬人脚本", combat, ("咬住持续时间", "Bite hold duration"));
            AddPart3Fields("角色类.机械霸王龙.霸王龙撕咬伤害脚本", combat, ("撕咬伤害", "Bite damage"), ("伤害间隔", "Bite damage interval"));
            AddPart3Fields("角色类.机械霸王龙.碰撞伤害脚本23", combat, ("碰撞检测间隔", "Contact damage interval"), ("伤害", "Contact damage"), ("友伤开关", "Contact affects allies"));
            AddPart3Fields("角色类.机械霸王龙.碰撞事件中文版", combat, ("力度倍率", "Contact force multiplier"), ("最小碰撞力度", "Contact force threshold"),
                ("冷却时间", "Contact event interval"), ("接受的目标类型", "Contact target type"));
            AddPart3Fields("角色类.机械霸王龙.球体碰撞检测", combat, ("基础半径", "Contact detection radius"), ("受缩放影响", "Scale contact detection"));
            AddPart3Fields("角色类.机械霸王龙.胶囊体碰撞检测", combat, ("基础半径", "Contact detection radius"), ("基础高度", "Contact detection height"));
            AddPart3Fields("角色类.机械霸王龙.血量降低事件", combat, ("阈值", "Health reaction threshold"));
            AddPart3Fields("角色类.机械霸王龙.持续旋转", handling, ("加速乘数", "Spin acceleration"), ("减速乘数", "Spin deceleration"));
            AddPart3Fields("角色类.机械霸王龙.物体面向目标2", handling, ("旋转速度", "Aim turning speed"), ("使用平滑旋转", "Smooth aiming"), ("最大角度", "Maximum aiming angle"));
            AddPart3Fields("角色类.恶魔巫师.单位停止攻击行为", effects, ("time", "Attack interruption duration"));
            AddPart3Fields("角色类.恶魔巫师.碰撞检测并实例化物体", combat, ("检测半径", "Contact effect radius"), ("效果施加对应", "Contact effect targets"));
            AddPart3Fields("角色类.恶魔巫师.碰撞检测实例化效果父类", combat, ("检测半径", "Contact effect radius"));
            AddPart3Fields("角色类.恶魔巫师.剑气类方向移动碰撞检测", projectiles, ("移动速度", "Blade wave speed"));
            AddPart3Fields("角色类.恶魔巫师.剑气速度曲线", projectiles, ("目标速度", "Blade wave final speed"), ("减速总时间", "Blade wave slowing duration"));
            AddPart3Fields("角色类.恶魔巫师.触发器碰撞伤害", combat, ("碰撞伤害", "Trigger damage"));
            AddPart3Fields("角色类.恶魔巫师.简易格挡添加器", combat, ("格挡启用", "Projectile block enabled"), ("特效大小", "Block effect size"));
            AddPart3Fields("角色类.恶魔巫师.恶魔远程格挡添加器", combat, ("每个刚体单独触发事件", "Block per body part"), ("只添加到特定层级的刚体", "Filter blocking body parts"));
            AddPart3Fields("角色类.恶魔巫师.恶魔巫师抛射物反弹", combat, ("完全格挡", "Block all projectile damage"), ("设置减免伤害百分比", "Projectile damage resistance"));
            AddPart3Fields("角色类.恶魔巫师.灵魂移动到物体", handling, ("speed", "Soul travel speed"));
            AddPart3Fields("角色类.恶魔巫师.武器飞到手中", handling, ("移动时间", "Weapon return duration"), ("旋转速度", "Returning weapon spin speed"));
            AddPart3Fields("角色类.恶魔巫师.移动变换导弹", projectiles, ("追踪力度", "Homing force"), ("转换速度", "Homing turning speed"), ("增量速度", "Homing acceleration"));
            AddPart3Fields("角色类.恶魔巫师.胸口雷电光线实例化", combat, ("击中伤害", "Lightning beam damage"), ("闪电持续时间", "Lightning beam duration"));
            AddPart3Fields("角色类.恶魔巫师.随机召唤陨石类", projectiles, ("高度", "Meteor height"), ("地面范围", "Meteor impact spread"), ("天空范围", "Meteor launch spread"));
            AddPart3Fields("角色类.恶魔巫师.积分事件", effects, ("临界值", "Trigger score threshold"), ("初始积分", "Initial trigger score"), ("自动加分", "Score per activation"), ("自动重置", "Reset trigger score"));
            // For this type, member 伤害乘数 has its minimum reset to 0 by AddFields, even though its
            // label contains "damage".
            AddPart3Fields("角色类.小兵类.毒液佣兵.毒药叠加层数", effects, ("最大层数", "Maximum poison stacks"), ("最小层数", "Minimum poison stacks"), ("叠加值", "Poison stacks per hit"),
                ("下降速度", "Poison recovery rate"), ("伤害乘数", "Poison damage multiplier"), ("受伤间隔时间", "Poison damage interval"), ("临界值", "Poison detonation threshold"));
            AddPart3Fields("角色类.小兵类.毒液佣兵.MeleeWeaponAddEffect加强版", effects, ("ignoreTeamMates", "Poison ignores allies"));
            // "Projectile chain count" falls under the count rule (0 to 1000). "Homing projectile
            // damage" may go down to -1000000 and gets the damage hint.
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.追踪抛射物简易", projectiles, ("速度", "Homing projectile speed"), ("连锁数量", "Projectile chain count"),
                ("触发伤害距离", "Projectile hit distance"), ("伤害", "Homing projectile damage"), ("检测范围", "Projectile target range"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.圆形实例化物体", projectiles, ("最小半径", "Minimum summon radius"), ("最大半径", "Maximum summon radius"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.圆形实例化物体使用工具", projectiles, ("实例化数量", "Objects per activation"), ("实例化间隔", "Summon interval"), ("随机选择物体", "Randomize summoned objects"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.抛物线子弹", projectiles, ("飞行时间", "Projectile flight duration"), ("抛物线高度", "Projectile arc height"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.抛射物开局快速后减速", projectiles, ("速度倍率", "Initial projectile speed multiplier"), ("减速总时间", "Projectile slowing duration"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.方向移动碰撞检测", projectiles, ("移动速度", "Projectile speed"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.碰撞检测吸引目标", effects, ("检测半径", "Pull detection radius"), ("每次吸引时间", "Pull duration"),
                ("力度乘数", "Pull force multiplier"), ("效果施加对应", "Pull targets"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.目标单位距离事件", combat, ("距离临界值", "Target distance threshold"));
            // The short member names here are also matched verbatim. "Maximum turn angle" and the
            // other labels without a keyword get the generic hint and 0 to 1000000000.
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.旋转管理器增强版", handling, ("rotationForce", "Turning force"), ("rotationMultiplier", "Turning multiplier"),
                ("maxAngle", "Maximum turn angle"), ("enableUpAxisCorrection", "Correct upright angle"), ("upCorrectionForce", "Upright correction force"),
                ("maxUpAngle", "Maximum upright angle"), ("upAngleThreshold", "Upright correction threshold"), ("enableUpDamping", "Damp upright correction"),
                ("upDampingCoefficient", "Upright damping"));
            // The hint for 最大距离 is replaced for this type by the arm-reach text, because of the
            // EndsWith check in AddFields.
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.躯干力度.手臂爬行添加向外力", handling, ("最大力度", "Crawling arm force"), ("最小距离", "Minimum arm reach"),
                ("最大距离", "Maximum arm reach"), ("自动距离", "Automatic arm reach"), ("自动距离补偿", "Arm reach compensation"));
            AddPart3Fields("unity脚本存储文件夹.雷电龙类.躯干力度.添加躯干力", handling, ("力度乘数", "Torso movement force"), ("最大生效距离", "Torso force range"),
                ("缩放补偿", "Body scale compensation"), ("自动位置", "Automatic torso support distance"), ("自动距离补偿", "Torso support distance compensation"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.旋风斩.联动图腾释放组件", firing, ("等待时间", "Totem activation delay"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.旋风斩.穆萨罗旋风斩移动冲刺", handling, ("冲刺力度", "Whirlwind charge force"), ("旋转速度", "Whirlwind turning speed"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.旋风斩.龙卷风吸引", handling, ("吸引强度", "Whirlwind pull force"), ("切线强度", "Whirlwind spin force"),
                ("最大距离", "Whirlwind range"), ("使用距离衰减", "Pull falls with distance"));
            // Labels containing "radius" get the distance hint. "Projectile burst interval" gets a
            // minimum of 0.005 and a maximum of 3600.
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.旋风斩.远程格挡强化", combat, ("圆形反弹半径", "Projectile deflection radius"), ("逃逸半径", "Projectile release radius"),
                ("旋转速率", "Deflected projectile spin"), ("最大影响速度", "Maximum affected projectile speed"), ("过滤友方", "Deflection ignores allied shots"),
                ("离心力强度", "Projectile outward force"), ("爆发半径", "Projectile burst radius"), ("爆发强度", "Projectile burst force"),
                ("爆发冷却时间", "Projectile burst interval"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.旋风斩.弹反实体弹药", combat, ("离心力强度", "Deflection outward force"), ("切线力强度", "Deflection spin force"), ("最大距离", "Deflection range"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.旋风斩.碰撞检测并添加效果", effects, ("检测半径", "Whirlwind effect radius"), ("效果施加对应", "Whirlwind effect targets"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.旋风斩.指定时间加攻速效果", effects, ("attackSpeedBonus", "Attack speed bonus"), ("duration", "Attack boost duration"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.圆形着火.分身向目标移动", handling, ("移动速度", "Copy movement speed"), ("停止距离", "Copy stopping distance"));
            AddPart3Fields("unity脚本存储文件夹.穆萨罗.圆形着火.物体穆萨罗圆形召唤", projectiles, ("最小半径", "Copy ring inner radius"), ("最大半径", "Copy ring outer radius"), ("间隔时间", "Copy summon interval"));
            AddPart3Fields("unity脚本存储文件夹.脚本1.效果添加器121", effects, ("检测半径", "Effect application radius"));
            AddPart3Fields("unity脚本存储文件夹.脚本1.添加向心力", handling, ("力度大小", "Orbit pull force"), ("半径", "Orbit radius"),
                ("最大速度", "Maximum orbit speed"), ("离心力系数", "Outward force multiplier"));
            AddPart3Fields("unity脚本存储文件夹.旧脚本.单位减速效果", effects, ("移动倍率", "Slowing movement multiplier"));
            AddPart3Fields("unity脚本存储文件夹.补丁脚本.易伤效果脚本", combat, ("易伤倍率", "Damage vulnerability multiplier"));
            // "Black hole shrink duration" is limited to 3600. "Black hole kill distance" and
            // "Black hole pull range" get the distance hint with a 0 to 1000000000 range.
            AddPart3Fields("unity脚本存储文件夹.黑洞吸引.黑洞吸引类", effects, ("杀死单位距离", "Black hole kill distance"), ("最大影响距离", "Black hole pull range"),
                ("吸引移动速度", "Black hole pull speed"), ("旋转速度", "Black hole spin speed"), ("缩放最大影响距离", "Black hole shrink range"),
                ("启用缩放效果", "Shrink captured units"), ("缩放平滑时间", "Black hole shrink duration"));
            AddPart3Fields("unity脚本存储文件夹.黑洞吸引.音乐替换播放器", effects, ("启用战斗音乐替换", "Replace battle music"), ("启用部署音乐替换", "Replace placement music"));
        }

        /// <summary>
        /// Resolve the component's type and its bases, so subclasses
        /// still receive the right records. The cache is keyed by exact type.
        /// </summary>
        private static Spec[] SpecsFor(Type componentType)
        {
            // Every read and write of ByType happens under this lock. Two threads resolving the
            // same new type therefore never write to the dictionary at the same time, and the
            // second one reads the array the first stored.
            lock (ByType)
            {
                // The cached array is shared by every component of this exact type. Callers only
                // iterate it, so editing its elements would change later lookups too.
                if (ByType.TryGetValue(componentType, out var cached)) return cached;
                var list = new List<Spec>();
                // Starts at the runtime class and climbs through BaseType. It stops before
                // MonoBehaviour or object, or when BaseType returns null, so nothing from
                // MonoBehaviour or its own bases is ever examined.
                for (Type t = componentType; t != null && t != typeof(MonoBehaviour) && t != typeof(object);
                    t = t.BaseType)
                {
                    // Each level uses its own assembly's simple name. A derived class in one
                    // assembly still picks up the records of a registered base class from another
                    // assembly.
                    var assembly = t.Assembly.GetName().Name;
                    // One scan of Specs per class level, so the cost is depth times Specs.Count,
                    // paid once per concrete type. A record whose type string equals both Name and
                    // FullName is added only once, because || stops after the first match.
                    foreach (var s in Specs)
                        if (Matches(assembly, t.Name, s.Assembly, s.Type)
                            || Matches(assembly, t.FullName, s.Assembly, s.Type))
                            list.Add(s);
                }
                // Records of the most derived type come first, then those of each base in turn.
                // Within one level they keep their Specs order.
                return ByType[componentType] = list.ToArray();
            }
        }

        /// <summary>Build the record's getter and setter against this component and wire it in.</summary>
        internal static List<WeaponParameter> Collect(Component component, string baseKey)
        {
            // The caller always gets a new list, empty when nothing matches. Callers can modify it
            // without touching the cache.
            var result = new List<WeaponParameter>();
            // Unity's overloaded == also reports destroyed components as null, so those return the
            // empty list as well.
            if (component == null) return result;
            // GetType gives the runtime class, so a subclass still finds its base class's records
            // through SpecsFor.
            foreach (var spec in SpecsFor(component.GetType()))
            {
                WeaponParameter p;
                // Any exception from binding drops only this record, and the remaining records are
                // still processed.
                try { p = UnitWeaponCatalog.Bind(component, spec.Member); }
                catch (Exception) { continue; }
                // Text values are never offered, and a null result means the member could not be
                // bound.
                if (p == null || p.Kind == WeaponValueKind.Text) continue;
                // Every field below is overwritten on the object Bind returned, so the record's
                // values replace whatever Bind put there.
                p.Owner = component;
                p.Member = spec.Member;
                // With baseKey "unit/sword" and member damage, the key becomes
                // "unit/sword/damage". The same member matched through two class levels gives the
                // same key twice.
                p.Key = baseKey + "/" + spec.Member;
                p.Label = spec.Label;
                p.Hint = spec.Hint;
                p.Category = spec.Category;
                // For toggles and choices, Min keeps the record's minimum. For numbers it may
                // still be lowered below.
                p.Min = spec.Min;
                // A toggle's maximum is its true value; choices end at the last index.
                p.Max = p.Kind == WeaponValueKind.Toggle ? 1f
                    : p.Kind == WeaponValueKind.Choice ? p.Choices.Length - 1 : spec.Max;
                // Integer members get a step of at least 1. AddFields always records 0.1, so an
                // integer count ends up stepping by 1, while a record with step 2 keeps 2.
                p.Step = p.Integer ? Math.Max(1f, spec.Step) : spec.Step;
                // Only numbers are widened. Toggles keep 0 to 1, and choices keep 0 to
                // Choices.Length - 1, for example 0 to 2 for three choices.
                if (p.Kind == WeaponValueKind.Number)
                {
                    // Widen the range to include the current value, so opening the menu
                    // cannot silently change a unit's behaviour.
                    float current = p.Read();
                    // The range is widened only when FormationMember.Finite accepts the value
                    // read. For example, a shield recharge record of 0.01 to 100000 with a current
                    // value of 250000 opens with Max 250000, and a current value of 0.001 lowers
                    // Min to 0.001.
                    if (FormationMember.Finite(current))
                    {
                        p.Min = Math.Min(p.Min, current);
                        p.Max = Math.Max(p.Max, current);
                    }
                }
                // Called after the key, label and final bounds are set, so Wrap sees the finished
                // parameter together with its component and member name.
                CalbeTecScaling.Wrap(component, spec.Member, p);
                // Parameters are added in the order SpecsFor returned the records, which is the
                // order the menu receives them.
                result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Makes one record per (member, label) pair, with step 0.1. The range starts from label
        /// keywords, and later checks override it in order, so the last check that applies wins.
        /// For example, "Contact damage interval" first gets -1000000 from "damage", then a maximum
        /// of 3600 and a minimum of 0.005 from "interval".
        /// </summary>
        internal static void AddFields(string assembly, string type, WeaponCategory category,
            params (string Member, string Label)[] fields)
        {
            foreach (var field in fields)
            {
                // All keyword tests below run on the lower-cased label. "Hit effect chance (%)"
                // becomes "hit effect chance (%)" and contains "chance".
                string lowerLabel = field.Label.ToLowerInvariant();
                // Only labels naming damage, force, knockback or lift may go negative. Every other
                // label starts at 0.
                float min = lowerLabel.Contains("damage") || lowerLabel.Contains("force") || lowerLabel.Contains("knockback")
                    || lowerLabel.Contains("lift") ? -1_000_000f : 0f;
                // Time-like labels are capped at 3600 seconds, and everything else at 1000000000.
                float max = lowerLabel.Contains("interval") || lowerLabel.Contains("duration") || lowerLabel.Contains("delay")
                    || lowerLabel.Contains("lifetime") ? 3600f : 1_000_000_000f;
                // Overrides a negative minimum from the previous step, so no interval can reach 0
                // or go below it.
                if (lowerLabel.Contains("interval")) min = 0.005f;
                // Applies to this member in any type. Its labels contain "duration", so the result
                // is 0.005 to 3600.
                if (field.Member == "减速总时间") min = 0.005f;
                // The type string compared here already carries the namespace prefix, because
                // AddPart3Fields prefixes it before calling. Every field of that type gets minimum
                // 0.
                if (type == Part3Namespace + "伤害计算事件") min = 0f;
                // Only this one member of this type has its minimum reset. The other damage-type
                // fields of the type keep their keyword minimum.
                if (type == Part3Namespace + "角色类.小兵类.毒液佣兵.毒药叠加层数" && field.Member == "伤害乘数") min = 0f;
                // Chance labels and the listed member names become fractions from 0 to 1. Because
                // this comes after the interval rule, a label with both words would end up with 0
                // to 1.
                if (lowerLabel.Contains("chance") || field.Member == "减伤比例"
                    || field.Member == "设置减免伤害百分比" || field.Member == "斩杀线" || field.Member == "侧向速度保留")
                {
                    min = 0f;
                    // Member poss is the only one here read on a 0 to 100 scale, which matches its
                    // percent hint.
                    max = field.Member == "poss" ? 100f : 1f;
                }
                // Only labels containing "count" or equal to one of these three exact labels are
                // limited to 0 to 1000. Labels that only contain "per activation" keep their
                // earlier range.
                if (lowerLabel.Contains("count") || lowerLabel == "objects per activation"
                    || lowerLabel == "units per activation" || lowerLabel == "totem revives")
                {
                    min = 0f;
                    max = 1000f;
                }
                // Checked top to bottom, and the first keyword found picks the hint. "Contact
                // damage interval" therefore gets the time hint, not the damage hint. "Attack
                // cooldown multiplier" has neither damage nor time words and gets the multiplier
                // hint. A label with no keyword gets its own label followed by " used by the
                // native effect.".
                string hint = lowerLabel.Contains("chance") ? field.Member == "poss"
                    ? "Chance from 0 to 100 percent that a hit applies its effect."
                    : "Chance from 0 to 1 that the effect triggers."
                    : lowerLabel.Contains("interval") || lowerLabel.Contains("duration") || lowerLabel.Contains("delay")
                    || lowerLabel.Contains("lifetime") ? "Time in seconds used by this part of the effect."
                    : lowerLabel.Contains("damage") && !lowerLabel.Contains("multiplier") && !lowerLabel.Contains("resistance")
                    ? "Damage dealt by this part of the attack. Negative values heal where the native effect supports healing."
                    : lowerLabel.Contains("multiplier") ? "Multiplier for this part of the effect; 1 keeps its normal strength."
                    : lowerLabel.Contains("range") || lowerLabel.Contains("radius") || lowerLabel.Contains("distance")
                    ? "Distance in metres used by this part of the effect."
                    : lowerLabel.Contains("force") || lowerLabel.Contains("knockback") || lowerLabel.Contains("lift")
                    ? "Strength of the force used by this part of the effect."
                    : lowerLabel.Contains("count") || lowerLabel.Contains("per activation")
                    ? "Number of targets or objects used in one activation."
                    : field.Label + " used by the native effect.";
                // Overrides the keyword hint for member percent in any type, whatever its label.
                if (field.Member == "percent")
                    hint = "Fraction of the target's health dealt by a hit; 0.1 means 10%.";
                // Matches "Damage resistance" by exact label, or the listed member by name.
                // "Projectile damage resistance" is covered by the member check.
                if (lowerLabel == "damage resistance" || field.Member == "设置减免伤害百分比")
                    hint = "Fraction of incoming damage blocked; 0.8 blocks 80%.";
                // EndsWith ignores the namespace prefix, so the check only depends on the last
                // part of the type name. The hint then applies to this member in every type ending
                // that way.
                if (type.EndsWith("手臂爬行添加向外力", StringComparison.Ordinal) && field.Member == "最大距离")
                    hint = "Maximum arm reach in metres when Automatic arm reach is off.";
                // Only the 最大射程 record of this type is affected. The separately registered 继承最大射程
                // record keeps its keyword hint.
                if (type.EndsWith("机械霸王龙.生成对象", StringComparison.Ordinal) && field.Member == "最大射程")
                    hint = "Emitter range in metres when Inherit weapon range is off. Zero removes the emitter's range check.";
                // Every generated record uses step 0.1. Whole-number members rely on Collect
                // raising the step to 1 when Bind marks them Integer.
                Specs.Add(new Spec
                {
                    Assembly = assembly, Type = type, Member = field.Member, Label = field.Label,
                    Category = category, Hint = hint, Min = min, Max = max, Step = 0.1f
                });
            }
        }
        /// <summary>
        /// The type name is passed as written, so it can match either a short Name or a FullName of
        /// a class in DarkAssembly.
        /// </summary>
        internal static void AddDarkFields(string type, WeaponCategory category,
            params (string Member, string Label)[] fields) => AddFields(DarkAssembly, type, category, fields);
        /// <summary>
        /// Same as AddDarkFields, but the records belong to the second assembly constant.
        /// </summary>
        internal static void AddCalbeTecFields(string type, WeaponCategory category,
            params (string Member, string Label)[] fields) => AddFields(CalbeTecAssembly, type, category, fields);
        /// <summary>
        /// Adds the namespace prefix before AddFields sees the type. That is why the type checks in
        /// AddFields compare against Part3Namespace plus a name, or use EndsWith.
        /// </summary>
        internal static void AddPart3Fields(string type, WeaponCategory category,
            params (string Member, string Label)[] fields) => AddFields(Part3Assembly, Part3Namespace + type, category, fields);
        /// <summary>
        /// The explicit form. Min, Max and Step are stored exactly as given, with defaults of 0,
        /// 100000 and 0.1, and the hint text is used word for word.
        /// </summary>
        internal static void AddSpec(string assembly, string type, string member, string label, string hint, WeaponCategory category, float min = 0f, float max = 100000f, float step = 0.1f)
            => Specs.Add(new Spec
            {
                Assembly = assembly, Type = type, Member = member, Label = label,
                Hint = hint, Category = category, Min = min, Max = max, Step = step
            });
    }
}
