/*
 * Builds the list of editable rows for a weapon and its projectile by matching components in their
 * hierarchies against a static table of member specs, then binding each match through reflection
 * to read and write delegates. Build is the entry point: it scans the weapon under the "w" prefix
 * and, for ranged weapons, the projectile under "p", then adds synthetic size, rotation, lifetime
 * and distance rows. It then drops duplicate keys, filters, relabels, and numbers labels that
 * still collide. Scan recurses into referenced assets, using each reference key as the nested
 * prefix, so every key encodes its path from the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// The static constructor fills the spec table once before any member runs; later calls only read
/// Fields and fill the SpecsByType cache.
/// </summary>
internal static class UnitWeaponCatalog
{
    /// <summary>
    /// One registered setting: the component type it applies to, the member path Bind resolves on
    /// that component, display text, category, and the range and step copied onto each bound row.
    /// </summary>
    private sealed class FieldSpec
    {
        internal Type Type = null!;
        /// <summary>
        /// May be a dotted path such as "selfImpulse.z"; Bind splits it on dots and walks one field
        /// or property per segment.
        /// </summary>
        internal string Member = "";
        internal string Label = "";
        internal string Hint = "";
        internal WeaponCategory Category;
        /// <summary>
        /// Add defaults to an unbounded range with a 0.1 step. Scan later forces integer rows to a
        /// step of at least 1 and narrows choice rows to their option indexes.
        /// </summary>
        internal float Min, Max, Step;
    }

    /// <summary>
    /// SpecsFor keeps registration order, so this order fixes the order in which one component's
    /// rows appear.
    /// </summary>
    private static readonly List<FieldSpec> Fields = new();
    /// <summary>
    /// Build compares this with the second part of a DatabaseID whose first part is -1; a match
    /// sends the rows through SmiteLabels.
    /// </summary>
    internal const int SmiteMissileId = 1435779324;
    /// <summary>
    /// Maps each concrete component type to its matching specs. SpecsFor fills it lazily and it is
    /// never cleared; access is guarded by a lock on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<Type, FieldSpec[]> SpecsByType = new();

    /// <summary>
    /// A spec registered against a base type such as Weapon also applies to every subclass, because
    /// SpecsFor matches with IsAssignableFrom. A member that a given component lacks is dropped
    /// later, when Bind returns null.
    /// </summary>
    static UnitWeaponCatalog()
    {
        // Passing only a minimum leaves the maximum at float.MaxValue. Passing neither, as for the
        // toggles and choices below, keeps the full float range until Scan narrows choice rows to
        // their option indexes.
        Add<Weapon>(WeaponCategory.Combat, nameof(Weapon.maxRange), "Attack distance", "Distance at which this weapon can begin attacking.", 0);
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.maxAngle), "Attack angle", "Allowed angle to the target before a swing starts, in degrees.", 0, 360);
        Add<Weapon>(WeaponCategory.Combat, nameof(Weapon.internalCooldown), "Attack cooldown", "Seconds between attacks before the unit's attack-speed multiplier.", 0);
        Add<Weapon>(WeaponCategory.Combat, nameof(Weapon.randomCooldown), "Random cooldown", "Vary attack timing instead of using a fixed interval.");
        Add<Weapon>(WeaponCategory.Combat, nameof(Weapon.startOnCooldown), "Start on cooldown", "Wait for the first cooldown before attacking.");
        Add<Weapon>(WeaponCategory.Combat, nameof(Weapon.m_weaponTargetType), "Valid targets", "Enemies only, or allies as well.");
        Add<Weapon>(WeaponCategory.Combat, nameof(Weapon.auto), "Automatic attack", "Use this weapon's native automatic attack behavior.");
        Add<RangeWeapon>(WeaponCategory.Combat, nameof(RangeWeapon.possessionAimingMode), "Possession aiming", "How this weapon aims while you possess its unit.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.spread), "Shot spread", "Lower values produce a tighter shot pattern.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.projectileSpeedSpread), "Speed variation", "Random variation in projectile launch speed.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.extraSpreadInMelee), "Close-range spread", "Additional inaccuracy when the target is within 5 metres.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.extraCDInMelee), "Close-range delay", "Extra cooldown after a close-range shot. Works only while Close-range spread is above zero.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.spawnDelay), "Wind-up time", "Delay between an attack and its first shot.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.useSpawnDelayForEveryShot), "Wind up every shot", "With a magazine above 1, wait the wind-up before every shot instead of only the first.");
        // Integer rows pass 1 as the step explicitly; Scan would raise any integer row's step to
        // at least 1 anyway.
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.numberOfObjects), "Projectiles per attack", "Number of projectiles in each attack. Several shots at once overlap unless Shot spread is above zero.", 1, 256, 1);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.delayPerSpawn), "Time between shots", "Seconds between the projectiles of one attack. Setting it makes an attack fire one shot at a time.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.magSize), "Magazine size", "Shots fired before reloading. On a weapon that fires one shot per cooldown, raising it fires the extra shots quickly and the old cooldown becomes the reload.", 1, 100_000, 1);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.reloadTime), "Reload time", "Seconds needed to reload after the last shot of a magazine. Only used when Magazine size is above 1.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.reTargetPerShot), "Retarget each shot", "Aim each projectile of an attack at the target's current position.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.useRandomDelay), "Random shot timing", "Vary the time between the projectiles of one attack.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.minRandom), "Minimum timing multiplier", "Lower bound of the random time multiplier between projectiles.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.maxRandom), "Maximum timing multiplier", "Upper bound of the random time multiplier between projectiles.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.maxProjectilesPerFrane), "Projectiles per frame", "Projectiles fired together before each pause. Zero fires them all at once, or one at a time if a timing row is set.", 0, 256, 1);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.force), "Launch force", "Extra velocity applied to physical projectiles.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.charge), "Shot power", "Scale launch speed and direct projectile hits. Spawned effects have separate damage controls. Zero keeps the native shot values.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.shootRecoil), "Weapon recoil", "Kick applied to the weapon when firing.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.torsoRecoil), "Body recoil", "Kick applied to the unit when firing.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.spawnPosition), "Shot origin", "Fire from the muzzle, target, ground, or own torso.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.spawnRotation), "Shot direction", "Direction used to spawn this weapon's projectiles.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.characterForwardOffset), "Forward firing offset", "Move the shot origin along the unit's facing direction.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.clampRange), "Maximum effect distance", "Maximum reach of this shot's target-based effect, such as a beam or lightning.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.fallTime), "Falling shot time", "Seconds a unit spawned by this weapon stays in its falling state.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.randomType), "Random offset distribution", "Surface or interior of a sphere for the random shot offset. Used only while Random shot offset is above zero.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.randomX), "Random offset X", "Horizontal weighting of the random shot offset. Used only while Random shot offset is above zero.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.randomY), "Random offset Y", "Vertical weighting of the random shot offset. Used only while Random shot offset is above zero.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.randomZ), "Random offset Z", "Depth weighting of the random shot offset. Used only while Random shot offset is above zero.", 0);
        // Vector registers "positionOffset.x", ".y" and ".z", labelled "Shot offset X", "Y" and
        // "Z"; SetPath writes each one back through the containing struct.
        Vector<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.positionOffset), "Shot offset", "Offset from the normal firing position.");
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.randomPosition), "Random shot offset", "Randomize the projectile's starting position.", 0);
        Add<RangeWeapon>(WeaponCategory.Firing, nameof(RangeWeapon.parentToMe), "Attach shots to weapon", "Keep the spawned effect attached to its weapon so it follows the weapon's movement. Offered only for shots that stay in place, such as beams.");
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.curveForce), "Swing force", "Strength applied during the swing.", 0);
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.yTargetOffset), "Aim height offset", "Aim above or below the target.");
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.requiredPowerToParry), "Parry threshold", "Power required to parry this weapon.", 0);
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.canDealDamageOutSideOfSwing), "Contact damage", "Allow damage even when this weapon is not swinging.");
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.setDirectionContinious), "Track target during swing", "Keep adjusting the swing direction.");
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.setDirectionContiniousDuringWindup), "Track during wind-up", "Adjust the swing direction before it starts.");
        Add<MeleeWeapon>(WeaponCategory.Combat, nameof(MeleeWeapon.directionContiniousLerp), "Swing tracking speed", "How quickly the swing follows target movement.", 0);
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.damage), "Hit damage", "Base collision damage before the unit's damage multiplier. Negative values heal the target.", -100_000);
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.staticDamageValue), "Fixed hit damage", "Use fixed damage instead of impact-dependent damage.");
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.impactMultiplier), "Impact multiplier", "Scale the force of a collision.", 0);
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.onImpactForce), "Extra knockback", "Additional force applied on impact.");
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.minVelocity), "Minimum hit speed", "Weapon speed required to deal collision damage.", 0);
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.cooldown), "Hit cooldown", "Minimum time between collision hits.", 0);
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.ignoreTeamMates), "Ignore allies", "Prevent direct hit and spawned blast damage to allies, including the wielder.");
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.teamDamage), "Friendly damage multiplier", "Scale direct hit and spawned blast damage to allies, including the wielder.", 0);
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.onlyOncePerData), "One hit per target", "Restrict repeated collision hits.");
        Add<CollisionWeapon>(WeaponCategory.Combat, nameof(CollisionWeapon.selfDamageMultiplier), "Self damage multiplier", "Scale damage dealt to the wielder.", 0);
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.damage), "Projectile damage", "Base damage before weapon and unit multipliers. Negative values heal the target.", -100_000);
        Add<ProjectileStickDamage>(WeaponCategory.Projectiles, nameof(ProjectileStickDamage.damage), "Stuck projectile damage", "Damage dealt to the unit a stuck projectile is lodged in when its delayed strike lands. Negative values heal.", -100_000);
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.force), "Projectile knockback", "Force delivered when the projectile hits.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.allowedHits), "Hits before stopping", "Number of collisions allowed for a projectile.", 1, 10_000, 1);
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.allowRepeat), "Repeated target hits", "Off limits each shot to one damaging hit per target, including its blast.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.destroyOnHit), "Destroy on hit", "Remove the projectile after a hit.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.stopOnMapHit), "Stop on terrain", "Stop when the projectile hits the map.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.stopAditionalHitsOnArmor), "Armor stops piercing", "Prevent further hits after striking armor.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.blockPoweredNeeded), "Power needed to block", "Block power required to stop this projectile.", 0);
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.ignoreTeamMates), "Ignore friendly targets", "Skip projectile collisions with allies.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.alwaysHitTeamMates), "Hit friendly targets", "Allow projectile damage to allies.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.canHitOrgUnit), "Can hit wielder", "Allow the projectile to hit its own unit.");
        Add<ProjectileHit>(WeaponCategory.Projectiles, nameof(ProjectileHit.destroyOnRefect), "Destroy on reflection", "Remove this projectile when it is reflected.");
        // Bind resolves selfImpulse, then its z component. SetPath writes the modified struct back
        // to selfImpulse, because changing z on the read copy alone would be lost.
        Add<MoveTransform>(WeaponCategory.Projectiles, "selfImpulse.z", "Projectile speed", "Forward launch speed.");
        Add<MoveTransform>(WeaponCategory.Projectiles, "worldImpulse.y", "Upward launch speed", "Additional vertical speed in world space.");
        Add<MoveTransform>(WeaponCategory.Projectiles, nameof(MoveTransform.gravity), "Projectile gravity", "Downward acceleration during flight.");
        Add<MoveTransform>(WeaponCategory.Projectiles, nameof(MoveTransform.drag), "Projectile drag", "How quickly the projectile loses velocity.", 0);
        Add<MoveTransform>(WeaponCategory.Projectiles, nameof(MoveTransform.randomVelocitySpread), "Velocity spread", "Random variation in launch speed.", 0);
        Add<MoveTransform>(WeaponCategory.Projectiles, nameof(MoveTransform.rotationFollowVelocity), "Face flight direction", "Rotate the projectile to follow its velocity.");
        Add<AddForce>(WeaponCategory.Projectiles, "force.z", "Physical projectile speed", "Forward launch impulse for physical projectiles.");
        Add<AddForce>(WeaponCategory.Projectiles, "worldForce.y", "Physical upward speed", "Additional world-space vertical launch impulse.");
        Add<ProjectileBounce>(WeaponCategory.Projectiles, nameof(ProjectileBounce.minBounce), "Minimum bounce retention", "Minimum fraction of speed and impact retained after a bounce.", 0);
        Add<ProjectileBounce>(WeaponCategory.Projectiles, nameof(ProjectileBounce.maxBounce), "Maximum bounce retention", "Maximum fraction retained after a bounce.", 0);
        Add<ProjectileBounce>(WeaponCategory.Projectiles, nameof(ProjectileBounce.minVel), "Minimum bounce speed", "Prevent a bounce from falling below this speed.", 0);
        Add<Compensation>(WeaponCategory.Projectiles, nameof(Compensation.forwardCompensation), "Distance speed assistance", "Extra launch speed added for distant targets.", 0);
        Add<Compensation>(WeaponCategory.Projectiles, nameof(Compensation.clampDistance), "Assistance distance", "Maximum distance used for launch-speed compensation.", 0);
        Add<Compensation>(WeaponCategory.Projectiles, nameof(Compensation.velocityPrediction), "Target velocity prediction", "Lead the shot using the target's velocity.", 0);
        Add<Compensation>(WeaponCategory.Projectiles, nameof(Compensation.positionPredictionAmount), "Aim prediction strength", "Strength of the existing target prediction.", 0);
        Add<Compensation>(WeaponCategory.Projectiles, nameof(Compensation.upwardsRangeCompensation), "Ballistic aim assistance", "Aim higher to compensate for distant targets.");
        // Given as string literals rather than nameof. Bind reaches non-public fields too, as long
        // as they carry SerializeField.
        Add<MoveTransformMissile>(WeaponCategory.Projectiles, "force", "Homing strength", "How hard the projectile steers toward its target.");
        Add<MoveTransformMissile>(WeaponCategory.Projectiles, "drag", "Homing drag", "Resistance while the projectile steers; higher values make tighter, slower turns.", 0);
        Add<MeleeWeaponStick>(WeaponCategory.Combat, nameof(MeleeWeaponStick.time), "Grab time", "Seconds this weapon holds on to a grabbed target.", 0);
        Add<MeleeWeaponStick>(WeaponCategory.Combat, nameof(MeleeWeaponStick.breakForce), "Grab break force", "Force needed to tear the target free from the grab.", 0);
        Add<RaycastTrail>(WeaponCategory.Projectiles, nameof(RaycastTrail.radius), "Projectile collision radius", "Radius used by the projectile's native hit detection.", 0);
        // Explosion rows sit under Effects. For two specific projectile ids, Build and SmiteLabels
        // relabel the same rows when they come from a spawned asset.
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.radius), "Explosion radius", "Radius of the blast area. Its effect graphics resize proportionally in either direction.", 0);
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.damage), "Explosion damage", "Base damage dealt inside the blast. Negative values heal affected targets.", -100_000);
        // Scan also records the owning Explosion as PercentageOwner on this row.
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.percentDamage), "Health-based blast damage", "Fraction of maximum health; 1 is 100%. Negative values heal that fraction instead.", -100_000);
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.force), "Explosion knockback", "Force applied by the blast.");
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.forceDirection), "Blast direction", "Push outward or along the explosion's forward direction.");
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.stopAttacksFor), "Blast interruption", "Seconds for which the blast interrupts attacks.", 0);
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.ignoreTeamMates), "Blast ignores allies", "Prevent the blast from affecting teammates.");
        Add<Explosion>(WeaponCategory.Effects, nameof(Explosion.onlyTeamMates), "Blast affects allies only", "Limit the explosion to friendly units.");
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.blockPower), "Blocking strength", "Power available to block incoming attacks.", 0);
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.blockAngle), "Blocking angle", "Angle covered by the block.", 0, 360);
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.projectilesPerBlock), "Projectiles per block", "Maximum projectiles handled by each block.", 1, 10_000, 1);
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.reflect), "Reflect projectiles", "Reflect blocked projectiles.");
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.destoryProjectile), "Destroy blocked projectiles", "Destroy projectiles instead of leaving them active.");
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.goodReflectChance), "Reflection chance", "Native chance of a successful reflection.", 0, 1);
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.timeBetweenMeleeBlocks), "Melee block cooldown", "Minimum interval between melee blocks.", 0);
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.blockFriendlyProjectiles), "Block friendly shots", "Allow this block to intercept allied projectiles.");
        Add<BlockMove>(WeaponCategory.Combat, nameof(BlockMove.switchTeam), "Convert reflected shots", "Change reflected projectiles to the blocking unit's team.");
        Add<Armor>(WeaponCategory.Combat, nameof(Armor.projectileHitForceMultiplier), "Shield impact multiplier", "Scale projectile knockback on this armored surface.", 0);
        Add<Holdable>(WeaponCategory.Handling, nameof(Holdable.ignoreDissarm), "Resist disarming", "Keep the weapon when disarm effects are applied.");
        // Walks into holdableData before reaching relativePosition; each axis becomes its own row.
        Vector<Holdable>(WeaponCategory.Handling, "holdableData.relativePosition", "Grip position", "Position of the weapon relative to its wielder.");
        Add<Holdable>(WeaponCategory.Handling, "holdableData.lookAtTargetWhenWithin", "Aim tracking distance", "Distance within which the held weapon tracks its target.", 0);
        Add<Holdable>(WeaponCategory.Handling, "holdableData.extraGrabDistance", "Extra grip distance", "Additional distance allowed when grabbing the weapon.");
        // The 0.01 minimum keeps mass above zero. On projectile hierarchies Scan renames these
        // three Rigidbody rows and moves them to Projectiles.
        Add<Rigidbody>(WeaponCategory.Handling, nameof(Rigidbody.mass), "Weapon mass", "Physical mass of this weapon body.", 0.01f);
        Add<Rigidbody>(WeaponCategory.Handling, nameof(Rigidbody.drag), "Body drag", "Resistance to linear movement.", 0);
        Add<Rigidbody>(WeaponCategory.Handling, nameof(Rigidbody.angularDrag), "Angular drag", "Resistance to rotation.", 0);
        // A string member, so Bind makes it a Text row. Scan replaces this hint on every text
        // sound row, and adds pitch and volume rows when the sound binding supports the owner.
        Add<MeleeWeapon>(WeaponCategory.Handling, nameof(MeleeWeapon.SoundRef), "Swing sound", "Sound name in Category/Effect format; empty disables it.");
        Add<MeleeWeapon>(WeaponCategory.Handling, nameof(MeleeWeapon.soundDelay), "Swing sound delay", "Delay before playing the swing sound.", 0);
        Add<RangeWeapon>(WeaponCategory.Handling, nameof(RangeWeapon.SoundRef), "Firing sound", "Choose a sound from the faction list. No sound disables it.");
        Add<RangeWeapon>(WeaponCategory.Handling, nameof(RangeWeapon.soundDelay), "Firing sound delay", "Delay before playing the firing sound.", 0);
        Add<RangeWeapon>(WeaponCategory.Handling, nameof(RangeWeapon.soundTiming), "Firing sound timing", "Play the sound on the attack call or the actual shot.");
        Add<ProjectileHit>(WeaponCategory.Effects, nameof(ProjectileHit.SoundRef), "Impact sound", "Sound name in Category/Effect format; empty disables it.");
        Add<DamageOverTimeEffect>(WeaponCategory.Effects, nameof(DamageOverTimeEffect.damagePerStack), "Effect damage per stack", "Damage applied by each stack of the existing effect. Negative values heal over time.", -100_000);
        // The 0.01 minimum keeps a cycle from having zero length. Writes to this row and to
        // effectDuration go through WeaponEffectTiming.Bind.
        Add<DamageOverTimeEffect>(WeaponCategory.Effects, nameof(DamageOverTimeEffect.effectTime), "Effect time", "Seconds per effect cycle. Higher values spread damage or healing out more slowly.", 0.01f);
        Add<DamageOverTimeEffect>(WeaponCategory.Effects, nameof(DamageOverTimeEffect.effectDuration), "Effect duration", "Number of effect cycles. Time × duration gives seconds. Increasing this can also increase total damage or healing.", 0);
        Add<DamageOverTimeEffect>(WeaponCategory.Effects, nameof(DamageOverTimeEffect.forcePerStack), "Effect force per stack", "Force applied by each effect stack.");
        Add<StunEffect>(WeaponCategory.Effects, nameof(StunEffect.stunTime), "Stun duration", "Length of the existing stun effect.", 0);
        Add<StunEffect>(WeaponCategory.Effects, nameof(StunEffect.stunDelay), "Stun delay", "Delay before the existing stun starts.", 0);
        Add<StunEffect>(WeaponCategory.Effects, nameof(StunEffect.damage), "Stun damage", "Damage associated with the existing stun effect. Negative values heal the target.", -100_000);
        Add<StunEffect>(WeaponCategory.Effects, nameof(StunEffect.force), "Stun knockback", "Knockback associated with the existing stun.");
        Add<Effect_IceArrow>(WeaponCategory.Effects, nameof(Effect_IceArrow.effectAmount), "Freeze strength", "Strength added by the existing ice effect.", 0);
        Add<Effect_IceArrow>(WeaponCategory.Effects, nameof(Effect_IceArrow.dragPerAmount), "Freeze drag", "Slowing force per unit of ice effect.", 0);
        Add<Effect_IceArrow>(WeaponCategory.Effects, nameof(Effect_IceArrow.removeDragSpeed), "Freeze recovery", "Speed at which freezing wears off.", 0);
        Add<Tesla_MaxTargets>(WeaponCategory.Effects, nameof(Tesla_MaxTargets.maxAllowedTargets), "Maximum zap targets", "Targets one zap can reach before it stops.", 1, 10_000, 1);
        Add<SpawnObject>(WeaponCategory.Effects, nameof(SpawnObject.numberToSpawn), "Chained effects", "Follow-up effects spawned each time.", 0, 256, 1);
        Add<SpawnObject>(WeaponCategory.Effects, nameof(SpawnObject.timeBetweenSpawns), "Chain delay", "Seconds between follow-up effects.", 0);
        Add<SpawnObject>(WeaponCategory.Effects, nameof(SpawnObject.maxRange), "Chain reach", "Distance a follow-up effect can reach a new target.", 0);
        Add<UnitDontWalkFor>(WeaponCategory.Effects, nameof(UnitDontWalkFor.time), "Freeze time", "Seconds this stage stops the target from walking.", 0);
        Add<FreezeBody>(WeaponCategory.Effects, nameof(FreezeBody.freezePosisiton), "Freeze in place", "Lock the target's body position while frozen.");
        Add<FreezeBody>(WeaponCategory.Effects, nameof(FreezeBody.freezeRotation), "Freeze rotation", "Lock the target's rotation instead; this replaces the position lock.");
        // Scan keeps this row only where the same GameObject also has a FreezeBody.
        Add<DelayEvent>(WeaponCategory.Effects, nameof(DelayEvent.delay), "Freeze stage timing", "Seconds before this freeze stage runs its event.", 0);
        Add<TrailRenderer>(WeaponCategory.Effects, nameof(TrailRenderer.time), "Trail lifetime", "Seconds for which the existing trail remains visible.", 0);
        Add<TrailRenderer>(WeaponCategory.Effects, nameof(TrailRenderer.widthMultiplier), "Trail width", "Width multiplier for the existing trail.", 0);
    }

    /// <summary>
    /// Appends one spec. The defaults give an unbounded range and a 0.1 step, so callers pass only
    /// the bounds that matter.
    /// </summary>
    private static void Add<T>(WeaponCategory category, string member, string label, string hint,
        float min = float.MinValue, float max = float.MaxValue, float step = 0.1f) =>
        Fields.Add(new FieldSpec
        {
            Type = typeof(T), Member = member, Category = category,
            Label = label, Hint = hint, Min = min, Max = max, Step = step
        });

    /// <summary>
    /// Expands a Vector3 member into three specs with axis-suffixed member paths and labels; all
    /// three share the hint and the default unbounded range.
    /// </summary>
    private static void Vector<T>(WeaponCategory category, string member, string label, string hint)
    {
        foreach (var axis in new[] { "x", "y", "z" })
            Add<T>(category, member + "." + axis,
                label + " " + axis.ToUpperInvariant(), hint);
    }

    /// <summary>
    /// Returns the specs whose registered type is the component's type or one of its bases, in
    /// registration order. The first lookup for a type filters Fields and caches the array; later
    /// lookups return that same array, so callers must not modify it.
    /// </summary>
    private static FieldSpec[] SpecsFor(Type type)
    {
        // The lock covers both the lookup and the insert, because a Dictionary cannot take a write
        // while other threads are reading it.
        lock (SpecsByType)
            return SpecsByType.TryGetValue(type, out var specs) ? specs :
                SpecsByType[type] = Fields.Where(spec => spec.Type.IsAssignableFrom(type)).ToArray();
    }

    /// <summary>
    /// Produces every row for one weapon and its projectile. With includeDefaultProjectile, the
    /// projectile is first resolved through WeaponShotAssets and the rows are filtered by
    /// WeaponApplicability; without it, rows are returned as scanned and relabelled. A null weapon
    /// yields no weapon rows and no projectile rows.
    /// </summary>
    internal static List<WeaponParameter> Build(GameObject? weapon,
        GameObject? projectile = null, bool includeDefaultProjectile = true)
    {
        if (includeDefaultProjectile)
            projectile = WeaponShotAssets.Resolve(weapon, projectile);
        // Weapon rows use the "w" prefix at depth 0 and include rows from assets the weapon
        // references, such as spawned effects.
        var result = Scan(weapon, "w", 0);
        // Projectile rows are added only when a RangeWeapon exists somewhere under the weapon,
        // inactive children included. A melee weapon passed with a projectile gets none.
        if (weapon?.GetComponentInChildren<RangeWeapon>(true) != null && projectile != null)
        {
            // The projectile is also scanned from depth 0, so its references get the same nesting
            // allowance as the weapon's.
            result.AddRange(Scan(projectile, "p", 0));
            Scale(result, projectile.transform, "p:scale",
                WeaponCategory.Projectiles, "Projectile size");
            // The lifetime and distance rows carry only a key and a range, and Read returns 0,
            // which matches their hints where zero keeps the native value.
            Custom(result, "p:lifetime", "Projectile lifetime",
                "Seconds before removal; zero keeps the native lifetime.", WeaponCategory.Projectiles);
            Custom(result, "p:distance", "Projectile travel distance",
                "Maximum travel distance; zero keeps the native behavior.", WeaponCategory.Projectiles);
        }
        if (weapon != null)
        {
            // Size and grip-rotation rows are added for any weapon, ranged or not. Rotation is
            // limited to -360 through 360 degrees per axis.
            Scale(result, weapon.transform, "w:scale",
                WeaponCategory.Handling, "Weapon size");
            foreach (var axis in new[] { "x", "y", "z" })
                Custom(result, "w:rotation." + axis,
                    "Grip rotation " + axis.ToUpperInvariant(),
                    "Additional grip rotation in degrees.", WeaponCategory.Handling, -360, 360);
        }
        // Keeps the first row for each key and drops later ones, preserving order.
        result = result.GroupBy(parameter => parameter.Key)
            .Select(group => group.First()).ToList();
        // Filtering runs after deduplication and before relabelling, so the relabels and numbering
        // below see only the surviving rows.
        if (includeDefaultProjectile)
            WeaponApplicability.Filter(result, projectile);
        // For one projectile id, relabels the damage row of the first component named Explosion on
        // its object, inside any asset reached through a SpawnObject. Such keys contain
        // "/objectToSpawn:" because References builds the nested prefix from the spawner's slot.
        if (UnitWeaponData.Id(projectile) == new DatabaseID(-1, 1309842173))
            foreach (var parameter in result.Where(parameter =>
                parameter.Key.StartsWith("p:", StringComparison.Ordinal) &&
                parameter.Key.Contains("/objectToSpawn:") &&
                parameter.Key.EndsWith("@Explosion#0/damage", StringComparison.Ordinal)))
            {
                parameter.Label = "Bullet rain damage";
                parameter.Hint = "Base damage of each bullet-rain strike. Negative values heal; " +
                    "zero keeps the rain and knockback without flat damage. Independent of shot count and shot power.";
            }
        // The smite relabels run on the already filtered list.
        if (UnitWeaponData.Id(projectile) == new DatabaseID(-1, SmiteMissileId))
            SmiteLabels(result);
        // Labels that still collide within one category get a running number in row order. For
        // example, MoveTransform's "Projectile drag" and a projectile Rigidbody renamed to
        // "Projectile drag" both sit in Projectiles, so they become "Projectile drag 1" and
        // "Projectile drag 2".
        foreach (var group in result.GroupBy(parameter => (parameter.Category, parameter.Label))
            .Where(group => group.Count() > 1))
        {
            // Numbering restarts at 1 for each colliding group; a unique label gets no suffix.
            var index = 0;
            foreach (var parameter in group)
                parameter.Label += " " + (++index);
        }
        return result;
    }

    /// <summary>
    /// Relabels only rows whose key starts with "p:". It renames any ProjectileStickDamage row,
    /// plus the damage and radius rows of an Explosion on a GameObject named "Expl" inside an asset
    /// reached through a SpawnObject. The radius row keeps its original hint, and other rows are
    /// left untouched.
    /// </summary>
    internal static void SmiteLabels(List<WeaponParameter> rows)
    {
        foreach (var row in rows.Where(row => row.Key.StartsWith("p:", StringComparison.Ordinal)))
        {
            // A row without an Owner, such as a synthetic scale row, gets an empty name and never
            // matches the blast cases.
            var name = row.Owner?.gameObject.name ?? "";
            var smiteBlast = row.Key.Contains("/objectToSpawn:") && row.Owner is Explosion &&
                name == "Expl";
            // Checked first, so a stuck-damage row is renamed wherever it sits in the projectile
            // tree.
            if (row.Owner is ProjectileStickDamage)
            {
                row.Label = "Smite target damage";
                row.Hint = "Damage the smite beam deals to the unit the missile is lodged in. Negative values heal.";
            }
            else if (smiteBlast && row.Member == nameof(Explosion.damage))
            {
                row.Label = "Smite blast damage";
                row.Hint = "Damage of the beam's blast around where it strikes. Negative values heal.";
            }
            else if (smiteBlast && row.Member == nameof(Explosion.radius))
                row.Label = "Smite blast radius";
        }
    }

    /// <summary>
    /// Builds rows for every component under root, inactive ones included. Each matched spec is
    /// bound through Bind and stamped with a key of the form prefix:path/member and its display
    /// data. Extra rows follow for sounds, other modules, swing duration, shot direction, aim
    /// assistance, volley size and lift. When references is true, it then recurses into referenced
    /// assets.
    /// </summary>
    internal static List<WeaponParameter> Scan(GameObject? root, string prefix, int depth = 0,
        bool references = true)
    {
        var result = new List<WeaponParameter>();
        // Returning empty past depth 3 means at most the root and three levels of references are
        // scanned, which also bounds the walk when assets refer to each other.
        if (root == null || depth > 3) return result;
        // Passing true includes the root's own components and those on inactive objects.
        foreach (var component in root.GetComponentsInChildren<Component>(true))
        {
            // Null entries are skipped before any member on them is touched.
            if (component == null) continue;
            // The path is relative to root, so keys repeat across scans of the same hierarchy as
            // long as sibling and component order stay the same.
            var path = ComponentPath(root.transform, component);
            foreach (var spec in SpecsFor(component.GetType()))
            {
                // A DelayEvent row is kept only when a FreezeBody sits on the same GameObject,
                // matching its "Freeze stage timing" label.
                if (spec.Type == typeof(DelayEvent) && component.GetComponent<FreezeBody>() == null)
                    continue;
                var parameter = Bind(component, spec.Member);
                // Bind returns null when this concrete type lacks the member, the member is a
                // non-public field without SerializeField, it ends on a read-only property, or its
                // type is unsupported. Such specs are skipped without error.
                if (parameter == null) continue;
                // For example, a RangeWeapon on the root's first child under prefix "w" gives
                // "w:0@", then the type's full name, then "#0/spread".
                parameter.Key = prefix + ":" + path + "/" + spec.Member;
                parameter.Owner = component;
                parameter.Member = spec.Member;
                parameter.Label = spec.Label;
                parameter.Hint = spec.Hint;
                parameter.Category = spec.Category;
                if (spec.Member == nameof(Explosion.percentDamage))
                    parameter.PercentageOwner = component as Explosion;
                // Only the prefix's first letter is tested, so nested reference prefixes that
                // begin with "p" count too. Through the two Replace calls, "Body drag" becomes
                // "Projectile drag", "Weapon mass" becomes "Projectile mass" and "Angular drag"
                // becomes "Projectile angular drag".
                if (prefix.StartsWith("p", StringComparison.Ordinal) && component is Rigidbody)
                {
                    parameter.Category = WeaponCategory.Projectiles;
                    parameter.Label = "Projectile " + spec.Label.ToLowerInvariant()
                        .Replace("weapon ", "").Replace("body ", "");
                }
                parameter.Min = spec.Min;
                parameter.Max = spec.Max;
                parameter.Step = spec.Step;
                // Choice rows store an option index, so the range becomes 0 through the last
                // index, overriding the spec's bounds.
                if (parameter.Kind == WeaponValueKind.Choice)
                {
                    parameter.Min = 0;
                    parameter.Max = parameter.Choices.Length - 1;
                }
                // Replaces the enum's member names with readable text for the two options.
                if (spec.Member == nameof(Weapon.m_weaponTargetType))
                    parameter.Choices = new[] { "Enemies only", "Enemies and allies" };
                // Integer and enum rows never step by less than 1; a spec left at the 0.1 default
                // is raised to 1.
                if (parameter.Integer) parameter.Step = Math.Max(1, parameter.Step);
                result.Add(parameter);
                // The main sound row is added first, so its pitch and volume rows follow it in the
                // list. Only string SoundRef members reach this block.
                if (spec.Member == nameof(RangeWeapon.SoundRef) &&
                    parameter.Kind == WeaponValueKind.Text)
                {
                    parameter.Sound = true;
                    parameter.Hint = "Choose a sound from the faction list. No sound disables it.";
                    // For a RangeWeapon, WeaponCastSound.Fallback may supply a PlaySoundEffect.
                    // When it does, reads, writes, pitch and volume all target that component
                    // instead of the weapon.
                    PlaySoundEffect? castSound = null;
                    Component soundOwner = component;
                    // Captures the plain text writer before WriteText is replaced below. The
                    // replacement calls this captured delegate; reading WriteText inside it
                    // instead would make it call itself.
                    Action<string> write = parameter.WriteText;
                    if (component is RangeWeapon rangeCast)
                    {
                        castSound = WeaponCastSound.Fallback(rangeCast);
                        if (castSound != null)
                        {
                            soundOwner = castSound;
                            parameter.ReadText = () => castSound!.SoundRef;
                            write = sound => castSound!.SoundRef = sound;
                        }
                    }
                    // Only a supported owner gets writes routed through SetSound and the pitch and
                    // volume rows; otherwise WriteText stays as Bind assigned it.
                    if (WeaponSoundBinding.Supported(soundOwner))
                    {
                        parameter.WriteText = sound =>
                            WeaponSoundBinding.SetSound(soundOwner, write, sound);
                        // The pitch and volume keys are stored on the sound row and reused as the
                        // keys of the two companion rows, using the fixed member names soundPitch
                        // and soundVolume.
                        parameter.SoundPitchKey = prefix + ":" + path + "/soundPitch";
                        parameter.SoundVolumeKey = prefix + ":" + path + "/soundVolume";
                        // Pitch runs from 0.1 to 3 and volume from 0 to 10. Both rows are marked
                        // InlineSoundControl and read and write through WeaponSoundBinding on the
                        // chosen owner.
                        result.Add(new WeaponParameter
                        {
                            Key = parameter.SoundPitchKey!,
                            Label = parameter.Label + " pitch",
                            Category = parameter.Category,
                            Hint = "Lower is deeper; higher is brighter and faster. One keeps the native pitch.",
                            Kind = WeaponValueKind.Number,
                            Min = 0.1f, Max = 3, Step = 0.1f,
                            InlineSoundControl = true,
                            Read = () => WeaponSoundBinding.Pitch(soundOwner),
                            Write = pitch => WeaponSoundBinding.SetPitch(soundOwner, pitch)
                        });
                        result.Add(new WeaponParameter
                        {
                            Key = parameter.SoundVolumeKey!,
                            Label = parameter.Label + " volume",
                            Category = parameter.Category,
                            Hint = "Volume multiplier. Zero mutes; one keeps the original level. Playback is capped at the game's maximum.",
                            Kind = WeaponValueKind.Number,
                            Min = 0, Max = 10, Step = 0.1f,
                            InlineSoundControl = true,
                            Read = () => WeaponSoundBinding.Volume(soundOwner),
                            Write = volume => WeaponSoundBinding.SetVolume(soundOwner, volume)
                        });
                    }
                }
            }
            // Rows from ModComponentSpecs are appended for every component, whether or not any
            // spec matched, using the same prefix:path base.
            result.AddRange(ModComponentSpecs.Collect(component, prefix + ":" + path));
            // Only a melee weapon whose forceCurve has at least one key gets this row. It reads
            // the last key's time as the duration. Writing scales all times by the new duration
            // over the current one, with the divisor kept at 0.001 or more, and leaves values
            // alone. Example: last key at 0.5 and a new duration of 1 give a factor of 2, so times
            // double and tangents halve.
            if (component is MeleeWeapon melee && melee.forceCurve?.length > 0)
                result.Add(new WeaponParameter {
                    Key = prefix + ":" + path + "/swingDuration", Label = "Swing duration",
                    Category = WeaponCategory.Combat,
                    Hint = "Seconds for the complete swing, preserving its original motion curve.",
                    Min = 0.01f, Kind = WeaponValueKind.Number,
                    Read = () => melee.forceCurve[melee.forceCurve.length - 1].time,
                    Write = duration => melee.forceCurve = RescaleCurve(melee.forceCurve, 
                        duration / Math.Max(0.001f, melee.forceCurve[melee.forceCurve.length - 1].time), 1) });
            // A synthetic choice row whose options come from WeaponShotDirectionRules and whose
            // current index comes from WeaponShotDirection; the chosen index is passed on as an
            // int.
            if (component is RangeWeapon steered)
                result.Add(new WeaponParameter {
                    Key = prefix + ":" + path + "/shotDirection",
                    Label = "Shot direction", Category = WeaponCategory.Firing,
                    Owner = steered, Member = "shotDirection",
                    Hint = "Fire straight up, level toward the target, or the way the unit faces instead of the weapon's own aim. Weapon default changes nothing.",
                    Kind = WeaponValueKind.Choice, Integer = true,
                    Choices = WeaponShotDirectionRules.Names,
                    Min = 0, Max = WeaponShotDirectionRules.Names.Length - 1,
                    Read = () => WeaponShotDirection.Mode(steered),
                    Write = mode => WeaponShotDirection.Set(steered, (int)mode) });
            // Read always reports 1, and each write multiplies the values of shootHelpAngleCurve
            // as it stands at that moment. Example: writing 2 and then 3 leaves values six times
            // their starting level, and writing 0 flattens them to zero. A null curve is replaced
            // by a constant zero curve.
            if (component is RangeWeapon ranged)
                result.Add(new WeaponParameter
                {
                    Key = prefix + ":" + path + "/aimAssistance",
                    Label = "Aim assistance", Category = WeaponCategory.Firing,
                    Hint = "Multiplier for the weapon's native aim assistance. Zero disables it; one keeps the original strength.",
                    Min = 0, Max = 100, Kind = WeaponValueKind.Number,
                    Read = () => 1, Write = multiplier =>
                        ranged.shootHelpAngleCurve = RescaleCurve(ranged.shootHelpAngleCurve, 1, multiplier)
                });
            // Read reports 1. A write passes the requested count and the current numberOfObjects
            // and maxProjectilesPerFrane to WeaponVolleyRules.Scale by reference, then stores
            // whatever values it leaves back on the weapon.
            if (component is RangeWeapon volley)
                result.Add(new WeaponParameter {
                    Key = prefix + ":" + path + "/projectilesPerShot",
                    Label = "Projectiles per shot", Category = WeaponCategory.Firing,
                    Hint = "Projectiles that leave together each time the weapon fires.",
                    Min = 1, Max = 256, Step = 1, Integer = true, Kind = WeaponValueKind.Number,
                    Read = () => 1, Write = count => { int cone = volley.numberOfObjects, batch = volley.maxProjectilesPerFrane; WeaponVolleyRules.Scale((int)count, ref cone, ref batch); volley.numberOfObjects = cone; volley.maxProjectilesPerFrane = batch; } });
            // Lift rows exist only for a DodgeMove with a moves list that shares its GameObject
            // with a DamageOverTimeEffect.
            if (component is DodgeMove dodge &&
                component.GetComponent<DamageOverTimeEffect>() != null && dodge.moves != null)
            {
                // Collects only upward moves with positive force, leaving out null entries and
                // other moves. If none are found, no row is added.
                var upward = dodge.moves.Where(move => move != null &&
                    move.forceDirection == CombatMoveDataInstance.ForceDirection.up &&
                    move.force > 0).ToArray();
                if (upward.Length > 0)
                {
                    // The original forces are copied at scan time, so each write scales these
                    // originals, not the current values. Example: originals 200 and 50 with
                    // strength 0.5 give 100 and 25; a later strength of 2 gives 400 and 100.
                    var forces = upward.Select(move => move.force).ToArray();
                    result.Add(new WeaponParameter {
                        Key = prefix + ":" + path + "/liftStrength",
                        Label = "Lift strength", Category = WeaponCategory.Effects,
                        Hint = "Multiplier for the effect's upward lift. Lower values lift the target less; zero disables lift. Damage and the finishing throw stay separate.",
                        Min = 0, Max = 100, Step = 0.1f, Kind = WeaponValueKind.Number,
                        Read = () => 1,
                        Write = strength =>
                        {
                            // The indexes line up because forces was built from upward in the same
                            // order.
                            for (var index = 0; index < upward.Length; index++)
                                upward[index].force = forces[index] * strength;
                        } });
                }
            }
        }
        // Nested rows come after all of root's own rows. Each reference is scanned with its key as
        // the prefix at one level deeper, and nested scans follow their own references as well.
        if (references)
            foreach (var reference in References(root, prefix))
                result.AddRange(Scan(reference.Asset, reference.Key, depth + 1));
        return result;
    }

    /// <summary>
    /// Returns a new curve with every key's time multiplied by time and its value by value.
    /// Tangents are slopes of value over time, so they scale by value divided by time, which keeps
    /// the shape. Example: time 2 and value 1 double every key time and halve every tangent. A null
    /// source gives a constant zero curve over 0 to 1.
    /// </summary>
    internal static AnimationCurve RescaleCurve(AnimationCurve source, float time, float value)
    {
        if (source == null) return AnimationCurve.Constant(0, 1, 0);
        // keys returns a copy of the key array, so editing it leaves source unchanged; only the
        // returned curve carries the new keys.
        var keys = source.keys;
        for (var index = 0; index < keys.Length; index++)
        {
            keys[index].time *= time;
            keys[index].value *= value;
            keys[index].inTangent *= value / time;
            keys[index].outTangent *= value / time;
        }
        // Wrap modes are carried over so the curve behaves the same outside its key range.
        return new AnimationCurve(keys) { preWrapMode = source.preWrapMode,
            postWrapMode = source.postWrapMode };
    }

    /// <summary>
    /// One asset reached from a component. Key becomes the prefix for rows scanned inside Asset,
    /// Owner is the component that holds the reference, and Replace stores a given GameObject back
    /// into that same slot.
    /// </summary>
    internal sealed class AssetReference
    {
        internal string Key = "";
        internal GameObject Asset = null!;
        internal Component? Owner;
        internal Action<GameObject>? Replace;
    }

    /// <summary>
    /// Lazily yields the assets referenced by components under root, inactive ones included,
    /// starting with those from CalbeTecReferences.Collect. Keys take the form prefix:path/slot, so
    /// scanning an asset with one as prefix gives nested keys such as
    /// prefix:path/objectToSpawn:childPath/member. A null root yields nothing.
    /// </summary>
    internal static IEnumerable<AssetReference> References(GameObject? root, string prefix)
    {
        if (root == null) yield break;
        foreach (var reference in CalbeTecReferences.Collect(root, prefix)) yield return reference;
        var components = root.GetComponentsInChildren<Component>(true);
        for (var index = 0; index < components.Length; index++)
        {
            var component = components[index];
            if (component == null) continue;
            var path = prefix + ":" + ComponentPath(root.transform, component);
            // SyncProjectileEffect components are skipped before any of the checks below.
            if (component is TFBGames.SyncProjectileEffect) continue;
            // Any component type with a public instance field named EffectPrefab is handled
            // through reflection. The reference is followed only when the field holds a Component,
            // and Replace assigns the clone's component of the same type back to that field.
            var effect = component.GetType().GetField("EffectPrefab",
                BindingFlags.Public | BindingFlags.Instance);
            if (effect?.GetValue(component) is Component effectPrefab)
                yield return new AssetReference { Key = path + "/EffectPrefab", Asset = effectPrefab.gameObject,
                    Owner = component, Replace = clone => effect!.SetValue(component,
                        clone.GetComponent(effectPrefab.GetType())) };
            // Each non-null entry of objectsToSpawn gets its own index in the key, as in spawn0
            // and spawn1. Skipped null entries do not shift the later indexes.
            if (component is ProjectileHit hit && hit.objectsToSpawn != null)
                for (var spawnIndex = 0; spawnIndex < hit.objectsToSpawn.Length; spawnIndex++)
                {
                    var spawn = hit.objectsToSpawn[spawnIndex];
                    if (spawn?.objectToSpawn != null)
                        yield return new AssetReference { Key = path + "/spawn" + spawnIndex,
                            Asset = spawn.objectToSpawn, Owner = component,
                            Replace = clone => spawn.objectToSpawn = clone };
                }
            // ProjectileHitSpawn and MeleeWeaponSpawn both use the slot name spawn; their keys
            // still differ because the component path comes before it.
            if (component is ProjectileHitSpawn hitSpawn && hitSpawn.objectToSpawn?.objectToSpawn != null)
                yield return new AssetReference { Key = path + "/spawn",
                    Asset = hitSpawn.objectToSpawn.objectToSpawn, Owner = component,
                    Replace = clone => hitSpawn.objectToSpawn.objectToSpawn = clone };
            // The target is skipped when it carries a Unit, and when it lies inside root's own
            // hierarchy, whose components the outer scan already covers.
            if (component is SpawnObject spawner && spawner.objectToSpawn != null &&
                spawner.objectToSpawn.GetComponent<Unit>() == null &&
                !spawner.objectToSpawn.transform.IsChildOf(root.transform))
                yield return new AssetReference { Key = path + "/objectToSpawn",
                    Asset = spawner.objectToSpawn, Owner = component,
                    Replace = clone => spawner.objectToSpawn = clone };
            if (component is TeslaCannon tesla && tesla.hitEffect != null)
                yield return new AssetReference { Key = path + "/hitEffect",
                    Asset = tesla.hitEffect, Owner = component,
                    Replace = clone => tesla.hitEffect = clone };
            if (component is MeleeWeaponSpawn meleeSpawn && meleeSpawn.objectToSpawn != null)
                yield return new AssetReference { Key = path + "/spawn",
                    Asset = meleeSpawn.objectToSpawn, Owner = component,
                    Replace = clone => meleeSpawn.objectToSpawn = clone };
        }
    }

    /// <summary>
    /// Builds the position part of a key: sibling indexes from root down to the component's object
    /// joined by dots, then "@", the type's full name, "#" and the component's index among
    /// same-type components on that object. A component on root itself has an empty index part.
    /// Example: the second such component on child 0 of root's child 1 gives "1.0@" plus the name
    /// and "#1".
    /// </summary>
    internal static string ComponentPath(Transform root, Component component)
    {
        var indexes = new List<int>();
        // Walks upward until it reaches root or the top of the hierarchy, so a component outside
        // root gets the indexes of all its ancestors.
        for (var transform = component.transform; transform != root && transform != null;
            transform = transform.parent)
            indexes.Add(transform.GetSiblingIndex());
        indexes.Reverse();
        // GetComponents with a type also returns derived types, so those count toward the index
        // too.
        var index = Array.IndexOf(component.gameObject.GetComponents(component.GetType()), component);
        return string.Join(".", indexes) + "@" + component.GetType().FullName + "#" + index;
    }

    /// <summary>
    /// Resolves a dotted member path on target and returns a row with read and write delegates, or
    /// null when the path cannot be bound. Strings become Text rows; bool, int, float and enum
    /// members become Toggle, Number or Choice rows read and written as float. Every read walks the
    /// path again, so a row follows the live object rather than a stored value.
    /// </summary>
    internal static WeaponParameter? Bind(object target, string member)
    {
        var members = member.Split('.');
        var path = new List<MemberInfo>();
        var type = target.GetType();
        foreach (var name in members)
        {
            // Fields are tried first, public or not, then public properties. Each segment's type
            // becomes the type searched for the next segment.
            MemberInfo? memberInfo =
                type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                (MemberInfo?)type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (memberInfo == null) return null;
            // A non-public field is accepted only when marked SerializeField.
            if (memberInfo is FieldInfo fieldInfo && !fieldInfo.IsPublic &&
                !fieldInfo.IsDefined(typeof(SerializeField), false)) return null;
            path.Add(memberInfo);
            type = memberInfo is FieldInfo field ? field.FieldType : ((PropertyInfo)memberInfo).PropertyType;
        }
        // Only a property on the final segment must be writable; earlier segments are read and
        // then written back by SetPath.
        if (path.Last() is PropertyInfo writableProperty && !writableProperty.CanWrite) return null;
        // Returns null as soon as any segment along the path yields null.
        object? Value()
        {
            object? current = target;
            foreach (var info in path)
            {
                if (current == null) return null;
                current = Get(info, current);
            }
            return current;
        }
        // A null or unreachable string reads as an empty string; writes pass the value straight to
        // SetPath.
        if (type == typeof(string))
        {
            string Text() => Value() as string ?? "";
            void Write(object value) => SetPath(target, path, 0, value);
            return new WeaponParameter { Kind = WeaponValueKind.Text, ReadText = Text, WriteText = Write };
        }
        // Other final types, such as Vector3 or object references, return null; vectors are
        // reached one axis at a time through dotted paths instead.
        if (type != typeof(float) && type != typeof(int) && type != typeof(bool) && !type.IsEnum) return null;
        // Booleans read as 1 or 0, enums as their underlying value, and a null anywhere on the
        // path reads as 0.
        float ReadNumber() => Convert.ToSingle(Value() ?? 0, System.Globalization.CultureInfo.InvariantCulture);
        void WriteNumber(float number)
        {
            // Converts the float back to the member's type. Any nonzero value becomes true, and
            // int and enum values use Math.Round's default round-half-to-even, so 2.5 becomes 2
            // and 3.5 becomes 4.
            var value = type == typeof(bool) ? number != 0 : type == typeof(int) ? (int)Math.Round(number)
                : type.IsEnum ? Enum.ToObject(type, (int)Math.Round(number)) : number;
            SetPath(target, path, 0, value);
        }
        // Enum rows list the enum's member names as choices; Scan then sets their Min and Max.
        var parameter = new WeaponParameter { Kind = type == typeof(bool) ? WeaponValueKind.Toggle :
            type.IsEnum ? WeaponValueKind.Choice : WeaponValueKind.Number,
            Integer = type == typeof(int) || type.IsEnum,
            Choices = type.IsEnum ? Enum.GetNames(type) : null, Read = ReadNumber, Write = WriteNumber };
        // Timing writes on a DamageOverTimeEffect are wrapped by WeaponEffectTiming.Bind, which
        // receives the effect and the plain writer.
        if (target is DamageOverTimeEffect effect && (member == nameof(DamageOverTimeEffect.effectTime)
            || member == nameof(DamageOverTimeEffect.effectDuration)))
            parameter.Write = WeaponEffectTiming.Bind(effect, parameter.Write);
        return parameter;
    }

    /// <summary>
    /// Reads one segment, whether it is a field or a property.
    /// </summary>
    private static object? Get(MemberInfo member, object target) => member is FieldInfo f
        ? f.GetValue(target) : ((PropertyInfo)member).GetValue(target, null);

    /// <summary>
    /// Writes value at the end of the member path, then writes every level back to its parent on
    /// the way out. This matters for structs: Get returns a boxed copy, the recursive call edits
    /// that box, and assigning it back is what makes the change stick. A null anywhere along the
    /// path ends the write without error.
    /// </summary>
    private static void SetPath(object? target, IList<MemberInfo> members, int index, object? value)
    {
        if (target == null) return;
        var member = members[index];
        // At the last segment the new value itself is assigned; at earlier ones the current child
        // is fetched so the recursion can change it.
        var childValue = index == members.Count - 1 ? value : Get(member, target);
        if (index < members.Count - 1) SetPath(childValue, members, index + 1, value);
        if (member is FieldInfo field) field.SetValue(target, childValue);
        else ((PropertyInfo)member).SetValue(target, childValue, null);
    }

    /// <summary>
    /// Adds X, Y and Z rows that each multiply one axis of the transform's current localScale,
    /// within 0.01 to 1000. Read reports 1, so every write is relative to the scale at that moment:
    /// a localScale.x of 0.5 written with 2 becomes 1.0. The hint depends on whether the prefix is
    /// "p:scale".
    /// </summary>
    private static void Scale(List<WeaponParameter> result, Transform transform,
        string prefix, WeaponCategory category, string label)
    {
        foreach (var axis in new[] { 0, 1, 2 })
        {
            result.Add(new WeaponParameter {
                Key = prefix + "." + "xyz"[axis], Label = label + " " + "XYZ"[axis],
                Category = category, Hint = prefix == "p:scale"
                    ? "Multiplier relative to the original projectile size, including its particles and held visual before firing."
                    : "Multiplier relative to the original weapon size, including its held visuals.",
                Kind = WeaponValueKind.Number, Min = 0.01f, Max = 1000, Step = 0.1f,
                Read = () => 1, Write = value =>
                {
                    // Vector3 is a struct, so the copy is edited and then assigned back to
                    // localScale.
                    var scale = transform.localScale;
                    scale[axis] *= value;
                    transform.localScale = scale;
                }
            });
        }
    }

    /// <summary>
    /// Adds a numeric row with only a key, display text, category and range. Read always returns 0
    /// and no Write is attached; Min defaults to 0 and Max to float.MaxValue.
    /// </summary>
    private static void Custom(List<WeaponParameter> result, string key, string label, string hint,
        WeaponCategory category, float min = 0, float max = float.MaxValue)
        => result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint, Category = category,
            Kind = WeaponValueKind.Number, Min = min, Max = max, Read = () => 0 });
}
