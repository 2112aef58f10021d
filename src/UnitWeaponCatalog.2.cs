/*
 * Builds the list of editable weapon settings for a unit. A static table pairs component types
 * with member paths, labels, hints, categories and ranges. Build scans the weapon and, for ranged
 * weapons, the projectile. Scan matches every component under each root against the table and
 * binds each member path through Bind into reflective read and write delegates. References finds
 * prefabs those components spawn or hold, and Scan recurses into them with the reference key as
 * the new prefix, up to two levels down. Keys combine a prefix, a ComponentPath and the member
 * path, so they depend only on the prefab's structure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    // ─────────────────────────────────────────────────────────────────────────
    //  Curated, reflectively-bound catalog of a unit's weapon stats.
    //  The weapon and projectile are serialised prefabs, so every parameter is
    //  addressed by a stable structural path rather than a scene reference.
    // ─────────────────────────────────────────────────────────────────────────
    internal static class UnitWeaponCatalog
    {
        /// <summary>
        /// One row of the editable-member table. Type is matched with IsInstanceOfType, so a row
        /// also matches types derived from it. Label, Hint and Category are copied onto the
        /// resulting parameter, and Min, Max and Step become its range unless Scan overrides them.
        /// </summary>
        private sealed class FieldSpec
        {
            internal Type Type;
            /// <summary>
            /// A dot-separated path such as "selfImpulse.z". Bind resolves each segment in turn,
            /// and Scan appends the whole string to the parameter key.
            /// </summary>
            internal string Member;
            internal string Label;
            internal string Hint;
            internal WeaponCategory Category;
            internal float Min;
            internal float Max;
            internal float Step;
        }

        /// <summary>
        /// A prefab that a scanned component points to, as yielded by References. Key is the full
        /// key prefix of the slot holding it, and Scan uses it as the prefix when it descends into
        /// Asset, so nested keys chain through every reference on the way.
        /// </summary>
        internal sealed class AssetReference
        {
            internal string Key;
            internal GameObject Asset;
            internal Component Owner;
            /// <summary>
            /// Writes a given GameObject back into the slot Asset was read from. Where the slot
            /// holds a component, the matching component of the clone is stored instead.
            /// </summary>
            internal Action<GameObject> Replace;
        }

        /// <summary>
        /// Filled by the static constructor and read by Scan. Scan checks each component against
        /// the rows in this order, and that order decides which entry Build keeps when two share a
        /// key.
        /// </summary>
        private static readonly List<FieldSpec> Fields = new List<FieldSpec>();

        /// <summary>
        /// Registers every editable member. Rows whose range runs from Min to Max are unbounded
        /// here. Bind decides from the member's real type whether a row becomes a number, toggle,
        /// choice or text entry, and Scan resets the range of choice rows.
        /// </summary>
        static UnitWeaponCatalog()
        {
            const float Min = float.MinValue;
            const float Max = float.MaxValue;

            // The key ends with its own type (...@Namespace.Type#n) so a reordered
            // hierarchy simply stops matching instead of silently editing another
            // component.
            Add<Weapon>(WeaponCategory.Combat, "maxRange", "Attack distance", "Distance at which this weapon can begin attacking.", 0f, Max, .1f);
            Add<Weapon>(WeaponCategory.Combat, "maxAngle", "Attack angle", "Allowed angle to the target, in degrees.", 0f, 360f, .1f);
            Add<Weapon>(WeaponCategory.Combat, "internalCooldown", "Attack cooldown", "Seconds between attacks before the unit's attack-speed multiplier.", 0f, Max, .1f);
            Add<Weapon>(WeaponCategory.Combat, "randomCooldown", "Random cooldown", "Vary attack timing instead of using a fixed interval.", Min, Max, .1f);
            Add<Weapon>(WeaponCategory.Combat, "startOnCooldown", "Start on cooldown", "Wait for the first cooldown before attacking.", Min, Max, .1f);
            Add<Weapon>(WeaponCategory.Combat, "m_weaponTargetType", "Valid targets", "Enemies only, or allies as well.", Min, Max, .1f);
            Add<Weapon>(WeaponCategory.Combat, "possessionAimingMode", "Possession aiming", "How this weapon aims while you possess its unit.", Min, Max, .1f);
            Add<Weapon>(WeaponCategory.Combat, "auto", "Automatic attack", "Use this weapon's native automatic attack behavior.", Min, Max, .1f);

            Add<RangeWeapon>(WeaponCategory.Firing, "spread", "Shot spread", "Lower values produce a tighter shot pattern.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "projectileSpeedSpread", "Speed variation", "Random variation in projectile launch speed.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "extraSpreadInMelee", "Close-range spread", "Additional inaccuracy near the target.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "extraCDInMelee", "Close-range delay", "Extra cooldown when shooting at close range.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "spawnDelay", "Wind-up time", "Delay between an attack and its first shot.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "useSpawnDelayForEveryShot", "Wind up every shot", "Apply wind-up separately to each magazine shot.", Min, Max, .1f);
            // Count-like rows use a step of 1 and a finite upper bound. Scan also forces a step of
            // at least 1 on any member that Bind reports as an integer.
            Add<RangeWeapon>(WeaponCategory.Firing, "numberOfObjects", "Projectiles per attack", "Number of projectiles in each attack.", 1f, 256, 1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "delayPerSpawn", "Time between shots", "Delay between projectiles in the same attack.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "magSize", "Magazine size", "Shots before reloading.", 1f, 100000, 1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "reloadTime", "Reload time", "Seconds needed to reload the magazine.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "reTargetPerShot", "Retarget each shot", "Refresh the target during a burst.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "useRandomDelay", "Random shot timing", "Vary the delay between burst shots.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "minRandom", "Minimum timing multiplier", "Lower bound of the random delay multiplier.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "maxRandom", "Maximum timing multiplier", "Upper bound of the random delay multiplier.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "maxProjectilesPerFrane", "Projectiles per frame", "Spread large bursts across frames; zero uses the weapon default.", 0f, 256, 1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "force", "Launch force", "Extra velocity applied to physical projectiles.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "charge", "Shot power", "Scale launch speed and direct projectile hits. Spawned effects have separate damage controls. Zero keeps the native shot values.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "shootRecoil", "Weapon recoil", "Kick applied to the weapon when firing.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "torsoRecoil", "Body recoil", "Kick applied to the unit when firing.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "spawnPosition", "Shot origin", "Fire from the muzzle, target, ground, or own torso.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "spawnRotation", "Shot direction", "Direction used to spawn this weapon's projectiles.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "characterForwardOffset", "Forward firing offset", "Move the shot origin along the unit's facing direction.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "clampRange", "Maximum effect distance", "Maximum distance for target-based weapon effects.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "fallTime", "Falling shot time", "Delay used by the native target-ground firing mode.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "randomType", "Random offset distribution", "Choose whether random shot origins use the surface or interior of a sphere.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "randomX", "Random offset X", "Horizontal weighting of randomized shot origins.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "randomY", "Random offset Y", "Vertical weighting of randomized shot origins.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "randomZ", "Random offset Z", "Depth weighting of randomized shot origins.", 0f, Max, .1f);
            // Expands to three rows, "positionOffset.x", ".y" and ".z", each bound to one
            // component of the vector through Bind's dotted path.
            Vector<RangeWeapon>(WeaponCategory.Firing, "positionOffset", "Shot offset", "Offset from the normal firing position.");
            Add<RangeWeapon>(WeaponCategory.Firing, "randomPosition", "Random shot offset", "Randomize the projectile's starting position.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Firing, "parentToMe", "Attach shots to weapon", "Keep spawned objects attached to their firing weapon.", Min, Max, .1f);

            Add<MeleeWeapon>(WeaponCategory.Combat, "curveForce", "Swing force", "Strength applied during the swing.", 0f, Max, .1f);
            Add<MeleeWeapon>(WeaponCategory.Combat, "yTargetOffset", "Aim height offset", "Aim above or below the target.", Min, Max, .1f);
            Add<MeleeWeapon>(WeaponCategory.Combat, "requiredPowerToParry", "Parry threshold", "Power required to parry this weapon.", 0f, Max, .1f);
            Add<MeleeWeapon>(WeaponCategory.Combat, "canDealDamageOutSideOfSwing", "Contact damage", "Allow damage even when this weapon is not swinging.", Min, Max, .1f);
            Add<MeleeWeapon>(WeaponCategory.Combat, "setDirectionContinious", "Track target during swing", "Keep adjusting the swing direction.", Min, Max, .1f);
            Add<MeleeWeapon>(WeaponCategory.Combat, "setDirectionContiniousDuringWindup", "Track during wind-up", "Adjust the swing direction before it starts.", Min, Max, .1f);
            Add<MeleeWeapon>(WeaponCategory.Combat, "directionContiniousLerp", "Swing tracking speed", "How quickly the swing follows target movement.", 0f, Max, .1f);

            Add<CollisionWeapon>(WeaponCategory.Combat, "damage", "Hit damage", "Base collision damage before the unit's damage multiplier.", 0f, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "staticDamageValue", "Fixed hit damage", "Use fixed damage instead of impact-dependent damage.", Min, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "impactMultiplier", "Impact multiplier", "Scale the force of a collision.", 0f, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "onImpactForce", "Extra knockback", "Additional force applied on impact.", Min, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "minVelocity", "Minimum hit speed", "Weapon speed required to deal collision damage.", 0f, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "cooldown", "Hit cooldown", "Minimum time between collision hits.", 0f, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "ignoreTeamMates", "Ignore allies", "Prevent direct hit and spawned blast damage to allies, including the wielder.", Min, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "teamDamage", "Friendly damage multiplier", "Scale direct hit and spawned blast damage to allies, including the wielder.", 0f, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "onlyOncePerData", "One hit per target", "Restrict repeated collision hits.", Min, Max, .1f);
            Add<CollisionWeapon>(WeaponCategory.Combat, "selfDamageMultiplier", "Self damage multiplier", "Scale damage dealt to the wielder.", 0f, Max, .1f);

            Add<ProjectileHit>(WeaponCategory.Projectiles, "damage", "Projectile damage", "Base damage before weapon and unit multipliers.", 0f, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "force", "Projectile knockback", "Force delivered when the projectile hits.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "allowedHits", "Hits before stopping", "Number of collisions allowed for a projectile.", 1f, 10000, 1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "allowRepeat", "Repeated target hits", "Off limits each shot to one damaging hit per target, including its blast.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "destroyOnHit", "Destroy on hit", "Remove the projectile after a hit.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "stopOnMapHit", "Stop on terrain", "Stop when the projectile hits the map.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "stopAditionalHitsOnArmor", "Armor stops piercing", "Prevent further hits after striking armor.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "blockPoweredNeeded", "Power needed to block", "Block power required to stop this projectile.", 0f, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "ignoreTeamMates", "Ignore friendly targets", "Skip projectile collisions with allies.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "alwaysHitTeamMates", "Hit friendly targets", "Allow projectile damage to allies.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "canHitOrgUnit", "Can hit wielder", "Allow the projectile to hit its own unit.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Projectiles, "destroyOnRefect", "Destroy on reflection", "Remove this projectile when it is reflected.", Min, Max, .1f);

            // Only the forward (z) component of selfImpulse is exposed. SetPath stores the changed
            // vector back into the field so the edit takes effect.
            Add<MoveTransform>(WeaponCategory.Projectiles, "selfImpulse.z", "Projectile speed", "Forward launch speed.", Min, Max, .1f);
            Add<MoveTransform>(WeaponCategory.Projectiles, "worldImpulse.y", "Upward launch speed", "Additional vertical speed in world space.", Min, Max, .1f);
            Add<MoveTransform>(WeaponCategory.Projectiles, "gravity", "Projectile gravity", "Downward acceleration during flight.", Min, Max, .1f);
            Add<MoveTransform>(WeaponCategory.Projectiles, "drag", "Projectile drag", "How quickly the projectile loses velocity.", 0f, Max, .1f);
            Add<MoveTransform>(WeaponCategory.Projectiles, "randomVelocitySpread", "Velocity spread", "Random variation in launch speed.", 0f, Max, .1f);
            Add<MoveTransform>(WeaponCategory.Projectiles, "rotationFollowVelocity", "Face flight direction", "Rotate the projectile to follow its velocity.", Min, Max, .1f);
            Add<AddForce>(WeaponCategory.Projectiles, "force.z", "Physical projectile speed", "Forward launch impulse for physical projectiles.", Min, Max, .1f);
            Add<AddForce>(WeaponCategory.Projectiles, "worldForce.y", "Physical upward speed", "Additional world-space vertical launch impulse.", Min, Max, .1f);
            Add<ProjectileBounce>(WeaponCategory.Projectiles, "minBounce", "Minimum bounce retention", "Minimum fraction of speed and impact retained after a bounce.", 0f, Max, .1f);
            Add<ProjectileBounce>(WeaponCategory.Projectiles, "maxBounce", "Maximum bounce retention", "Maximum fraction retained after a bounce.", 0f, Max, .1f);
            Add<ProjectileBounce>(WeaponCategory.Projectiles, "minVel", "Minimum bounce speed", "Prevent a bounce from falling below this speed.", 0f, Max, .1f);

            Add<Compensation>(WeaponCategory.Projectiles, "forwardCompensation", "Distance speed assistance", "Extra launch speed added for distant targets.", 0f, Max, .1f);
            Add<Compensation>(WeaponCategory.Projectiles, "clampDistance", "Assistance distance", "Maximum distance used for launch-speed compensation.", 0f, Max, .1f);
            Add<Compensation>(WeaponCategory.Projectiles, "velocityPrediction", "Target velocity prediction", "Lead the shot using the target's velocity.", 0f, Max, .1f);
            Add<Compensation>(WeaponCategory.Projectiles, "positionPredictionAmount", "Aim prediction strength", "Strength of the existing target prediction.", 0f, Max, .1f);
            Add<Compensation>(WeaponCategory.Projectiles, "upwardsRangeCompensation", "Ballistic aim assistance", "Aim higher to compensate for distant targets.", Min, Max, .1f);
            Add<RaycastTrail>(WeaponCategory.Projectiles, "radius", "Projectile collision radius", "Radius used by the projectile's native hit detection.", 0f, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "radius", "Explosion radius", "Radius of the blast area.", 0f, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "damage", "Explosion damage", "Base damage dealt inside the blast.", 0f, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "percentDamage", "Health-based blast damage", "Native percentage-based explosion damage.", 0f, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "force", "Explosion knockback", "Force applied by the blast.", Min, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "forceDirection", "Blast direction", "Push outward or along the explosion's forward direction.", Min, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "stopAttacksFor", "Blast interruption", "Seconds for which the blast interrupts attacks.", 0f, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "ignoreTeamMates", "Blast ignores allies", "Prevent the blast from affecting teammates.", Min, Max, .1f);
            Add<Explosion>(WeaponCategory.Effects, "onlyTeamMates", "Blast affects allies only", "Limit the explosion to friendly units.", Min, Max, .1f);

            Add<BlockMove>(WeaponCategory.Combat, "blockPower", "Blocking strength", "Power available to block incoming attacks.", 0f, Max, .1f);
            Add<BlockMove>(WeaponCategory.Combat, "blockAngle", "Blocking angle", "Angle covered by the block.", 0f, 360f, .1f);
            Add<BlockMove>(WeaponCategory.Combat, "projectilesPerBlock", "Projectiles per block", "Maximum projectiles handled by each block.", 1f, 10000, 1f);
            Add<BlockMove>(WeaponCategory.Combat, "reflect", "Reflect projectiles", "Reflect blocked projectiles.", Min, Max, .1f);
            Add<BlockMove>(WeaponCategory.Combat, "destoryProjectile", "Destroy blocked projectiles", "Destroy projectiles instead of leaving them active.", Min, Max, .1f);
            Add<BlockMove>(WeaponCategory.Combat, "goodReflectChance", "Reflection chance", "Native chance of a successful reflection.", 0f, 1f, .1f);
            Add<BlockMove>(WeaponCategory.Combat, "timeBetweenMeleeBlocks", "Melee block cooldown", "Minimum interval between melee blocks.", 0f, Max, .1f);
            Add<BlockMove>(WeaponCategory.Combat, "blockFriendlyProjectiles", "Block friendly shots", "Allow this block to intercept allied projectiles.", Min, Max, .1f);
            Add<BlockMove>(WeaponCategory.Combat, "switchTeam", "Convert reflected shots", "Change reflected projectiles to the blocking unit's team.", Min, Max, .1f);

            Add<Armor>(WeaponCategory.Combat, "projectileHitForceMultiplier", "Shield impact multiplier", "Scale projectile knockback on this armored surface.", 0f, Max, .1f);
            Add<Holdable>(WeaponCategory.Handling, "ignoreDissarm", "Resist disarming", "Keep the weapon when disarm effects are applied.", Min, Max, .1f);
            // These paths resolve through the holdableData member first, then into its own
            // members.
            Vector<Holdable>(WeaponCategory.Handling, "holdableData.relativePosition", "Grip position", "Position of the weapon relative to its wielder.");
            Add<Holdable>(WeaponCategory.Handling, "holdableData.lookAtTargetWhenWithin", "Aim tracking distance", "Distance within which the held weapon tracks its target.", 0f, Max, .1f);
            Add<Holdable>(WeaponCategory.Handling, "holdableData.extraGrabDistance", "Extra grip distance", "Additional distance allowed when grabbing the weapon.", Min, Max, .1f);
            // Mass starts at 0.01 rather than zero. When the Rigidbody sits under a projectile
            // prefix, Scan relabels these three rows and moves them to the projectile category.
            Add<Rigidbody>(WeaponCategory.Handling, "mass", "Weapon mass", "Physical mass of this weapon body.", 0.01f, Max, .1f);
            Add<Rigidbody>(WeaponCategory.Handling, "drag", "Body drag", "Resistance to linear movement.", 0f, Max, .1f);
            Add<Rigidbody>(WeaponCategory.Handling, "angularDrag", "Angular drag", "Resistance to rotation.", 0f, Max, .1f);
            // Scan turns these SoundRef rows into sound pickers only when Bind finds a string
            // member, and then overwrites the hint written here.
            Add<MeleeWeapon>(WeaponCategory.Handling, "SoundRef", "Swing sound", "Sound name in Category/Effect format; empty disables it.", Min, Max, .1f);
            Add<MeleeWeapon>(WeaponCategory.Handling, "soundDelay", "Swing sound delay", "Delay before playing the swing sound.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Handling, "SoundRef", "Firing sound", "Choose a sound from the faction list. No sound disables it.", Min, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Handling, "soundDelay", "Firing sound delay", "Delay before playing the firing sound.", 0f, Max, .1f);
            Add<RangeWeapon>(WeaponCategory.Handling, "soundTiming", "Firing sound timing", "Play the sound on the attack call or the actual shot.", Min, Max, .1f);
            Add<ProjectileHit>(WeaponCategory.Effects, "SoundRef", "Impact sound", "Sound name in Category/Effect format; empty disables it.", Min, Max, .1f);
            // Effect rows only produce parameters where such a component exists under the weapon,
            // the projectile or a prefab reached through References.
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "damagePerStack", "Effect damage per stack", "Damage applied by each stack of the existing effect.", 0f, Max, .1f);
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "effectTime", "Effect time", "Native timing of the damage effect.", 0f, Max, .1f);
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "effectDuration", "Effect duration", "Duration of the existing damage effect.", 0f, Max, .1f);
            Add<DamageOverTimeEffect>(WeaponCategory.Effects, "forcePerStack", "Effect force per stack", "Force applied by each effect stack.", Min, Max, .1f);
            Add<StunEffect>(WeaponCategory.Effects, "stunTime", "Stun duration", "Length of the existing stun effect.", 0f, Max, .1f);
            Add<StunEffect>(WeaponCategory.Effects, "stunDelay", "Stun delay", "Delay before the existing stun starts.", 0f, Max, .1f);
            Add<StunEffect>(WeaponCategory.Effects, "damage", "Stun damage", "Damage associated with the existing stun effect.", 0f, Max, .1f);
            Add<StunEffect>(WeaponCategory.Effects, "force", "Stun knockback", "Knockback associated with the existing stun.", Min, Max, .1f);
            Add<Effect_IceArrow>(WeaponCategory.Effects, "effectAmount", "Freeze strength", "Strength added by the existing ice effect.", 0f, Max, .1f);
            Add<Effect_IceArrow>(WeaponCategory.Effects, "dragPerAmount", "Freeze drag", "Slowing force per unit of ice effect.", 0f, Max, .1f);
            Add<Effect_IceArrow>(WeaponCategory.Effects, "removeDragSpeed", "Freeze recovery", "Speed at which freezing wears off.", 0f, Max, .1f);
            Add<TrailRenderer>(WeaponCategory.Effects, "time", "Trail lifetime", "Seconds for which the existing trail remains visible.", 0f, Max, .1f);
            Add<TrailRenderer>(WeaponCategory.Effects, "widthMultiplier", "Trail width", "Width multiplier for the existing trail.", 0f, Max, .1f);
        }

        /// <summary>
        /// Appends one row. The defaults give an unbounded range with step 0.1, which Vector relies
        /// on.
        /// </summary>
        private static void Add<T>(WeaponCategory category, string member, string label, string hint,
            float min = float.MinValue, float max = float.MaxValue, float step = 0.1f)
        {
            Fields.Add(new FieldSpec { Type = typeof(T), Member = member, Category = category,
                Label = label, Hint = hint, Min = min, Max = max, Step = step });
        }

        /// <summary>
        /// Adds one row per axis, appending ".x", ".y" or ".z" to the member and " X", " Y" or " Z"
        /// to the label. For example, "Grip position" becomes "Grip position X", bound to
        /// "holdableData.relativePosition.x".
        /// </summary>
        private static void Vector<T>(WeaponCategory category, string member, string label, string hint)
        {
            foreach (var axis in new[] { "x", "y", "z" })
                Add<T>(category, member + "." + axis, label + " " + axis.ToUpperInvariant(), hint);
        }

        /// <summary>
        /// Returns the complete, de-duplicated parameter list for a weapon prefab and its
        /// projectile. A null weapon gives no weapon or projectile entries. A null projectile only
        /// skips the projectile block.
        /// </summary>
        internal static List<WeaponParameter> Build(GameObject weapon, GameObject projectile)
        {
            // Weapon keys start with "w:" and projectile keys with "p:", so the same component
            // path on both prefabs still gives distinct keys.
            var result = Scan(weapon, "w", 0);
            // The projectile is scanned only when the weapon has a RangeWeapon anywhere under it,
            // inactive children included. Without one, the projectile argument is ignored here.
            if (weapon?.GetComponentInChildren<RangeWeapon>(true) != null && projectile != null)
            {
                result.AddRange(Scan(projectile, "p", 0));
                // Scale, lifetime and distance entries use fixed keys outside the component-path
                // scheme, because they target a root transform rather than a component member.
                Scale(result, projectile.transform, "p:scale", WeaponCategory.Projectiles,
                    "Projectile size");
                // Lifetime and distance are added as bare numeric entries that read as zero, which
                // matches the meaning of zero given in their hints.
                Custom(result, "p:lifetime", "Projectile lifetime", "Seconds before removal; zero keeps the native lifetime.",
                    WeaponCategory.Projectiles, 0f, float.MaxValue);
                Custom(result, "p:distance", "Projectile travel distance",
                    "Maximum travel distance; zero keeps the native behavior.", WeaponCategory.Projectiles, 0f, float.MaxValue);
            }
            if (weapon != null)
            {
                Scale(result, weapon.transform, "w:scale", WeaponCategory.Handling, "Weapon size");
                // Adds three grip rotation entries, keyed w:rotation.x, .y and .z and limited to
                // -360..360 degrees.
                foreach (var axis in new[] { "x", "y", "z" })
                    Custom(result, "w:rotation." + axis, "Grip rotation " + axis.ToUpperInvariant(),
                        "Additional grip rotation in degrees.", WeaponCategory.Handling, -360f, 360f);
            }
            // Keeps the first parameter for each key and discards later ones, preserving scan
            // order.
            result = result.GroupBy(parameter => parameter.Key).Select(group => group.First()).ToList();
            // For one particular projectile DatabaseID, the damage of an Explosion reached from
            // the projectile gets its own label and hint. The key must start with "p:", pass
            // through an "/objectToSpawn:" reference, and end with the first Explosion on its
            // GameObject and its damage member.
            if (UnitWeaponData.Id(projectile) == new DatabaseID(-1, 1309842173))
                foreach (var parameter in result.Where(parameter => parameter.Key.StartsWith("p:", StringComparison.Ordinal) && parameter.Key.Contains("/objectToSpawn:") && parameter.Key.EndsWith("@Explosion#0/damage", StringComparison.Ordinal)))
                {
                    parameter.Label = "Bullet rain damage";
                    parameter.Hint = "Base damage of each bullet-rain strike. Lower this independently of shot count and shot power. Zero keeps the rain and its knockback without flat damage.";
                }
            // Generic fallback: if two parameters still share category+label (eg. identical
            // sibling fields), number them "<label> 1", "<label> 2", ...
            foreach (var group in result
                .GroupBy(parameter => new { parameter.Category, parameter.Label })
                .Where(group => group.Count() > 1))
            {
                // Numbering follows list order. For example, a MoveTransform drag and a projectile
                // Rigidbody's relabelled drag both read "Projectile drag" in the Projectiles
                // category, so they become "Projectile drag 1" and "Projectile drag 2".
                var index = 0;
                foreach (var parameter in group) parameter.Label = parameter.Label + " " + (++index);
            }
            return result;
        }

        /// <summary>
        /// Binds every table row that matches a component under root, inactive children included,
        /// and adds the swing-duration and aim-assistance entries. When references is true, it then
        /// recurses into each referenced prefab with that reference's key as the new prefix. depth
        /// counts reference hops from the first call, and any call past two hops returns an empty
        /// list, which bounds prefabs that refer back to each other.
        /// </summary>
        internal static List<WeaponParameter> Scan(GameObject root, string prefix, int depth, bool references = true)
        {
            var result = new List<WeaponParameter>();
            if (root == null || depth > 2) return result;
            // The result includes root's own components, which get an empty index part in their
            // path.
            Component[] components = root.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                // Null component entries are skipped before ComponentPath dereferences them.
                if (component == null) continue;
                string path = ComponentPath(root.transform, component);
                // A component can match several rows, including rows registered for its base
                // types.
                foreach (FieldSpec spec in Fields.Where(spec => spec.Type.IsInstanceOfType(component)))
                {
                    // Null means the member path does not resolve, ends in a read-only property,
                    // or has a type Bind does not handle. That row is then skipped for this
                    // component.
                    WeaponParameter parameter = Bind(component, spec.Member);
                    if (parameter == null) continue;
                    // Example: with prefix "w", a component on the second child of root's first
                    // child, the first of its type there, gets the key "w:0.1@<full type
                    // name>#0/maxRange".
                    parameter.Key = prefix + ":" + path + "/" + spec.Member;
                    parameter.Label = spec.Label;
                    parameter.Hint = spec.Hint;
                    parameter.Category = spec.Category;
                    // Any prefix starting with "p" (the projectile and every prefab reached from
                    // it) moves Rigidbody rows to the projectile category. The label drops "weapon
                    // " and "body ", so "Weapon mass" becomes "Projectile mass" and "Body drag"
                    // becomes "Projectile drag".
                    if (prefix.StartsWith("p", StringComparison.Ordinal) && component is Rigidbody)
                    {
                        parameter.Category = WeaponCategory.Projectiles;
                        parameter.Label = "Projectile " + spec.Label.ToLowerInvariant().Replace("weapon ", "").Replace("body ", "");
                    }
                    parameter.Min = spec.Min;
                    parameter.Max = spec.Max;
                    parameter.Step = spec.Step;
                    // Choice ranges come from the enum rather than the row. An enum with three
                    // names gets Min 0 and Max 2.
                    if (parameter.Kind == WeaponValueKind.Choice)
                    {
                        parameter.Min = 0;
                        parameter.Max = parameter.Choices.Length - 1;
                    }
                    // Only the displayed names are replaced here. Min and Max keep the values just
                    // derived from the enum's own names.
                    if (spec.Member == "m_weaponTargetType")
                        parameter.Choices = new[] { "Enemies only", "Enemies and allies" };
                    // Integer and enum values step by at least 1, even when the row passes 0.1.
                    if (parameter.Integer) parameter.Step = Math.Max(1, parameter.Step);
                    // The parameter is added to the list before the sound handling below, which
                    // keeps changing the same object.
                    result.Add(parameter);

                    // String SoundRef members become sound pickers. The hint is replaced for every
                    // such member, whichever component it came from.
                    if (spec.Member == "SoundRef" && parameter.Kind == WeaponValueKind.Text)
                    {
                        parameter.Sound = true;
                        parameter.Hint = "Choose a sound from the faction list. No sound disables it.";
                        if (WeaponSoundBinding.Supported(component))
                        {
                            // Keeps Bind's original writer in a local so SetSound receives the
                            // plain reflective write. A lambda that read parameter.WriteText
                            // instead would find the wrapper itself when called.
                            Action<string> write = parameter.WriteText;
                            parameter.WriteText = sound => WeaponSoundBinding.SetSound(component, write, sound);
                            // The pitch entry's key is the SoundRef component path with a
                            // "/soundPitch" suffix, and that key is also recorded on the sound
                            // entry.
                            parameter.SoundPitchKey = prefix + ":" + path + "/soundPitch";
                            result.Add(new WeaponParameter
                            {
                                Key = parameter.SoundPitchKey,
                                Label = parameter.Label + " pitch",
                                Category = parameter.Category,
                                Hint = "Lower is deeper; higher is brighter and faster. One keeps the native pitch.",
                                Kind = WeaponValueKind.Number,
                                Min = 0.1f,
                                Max = 3f,
                                Step = 0.1f,
                                InlineSoundPitch = true,
                                Read = () => WeaponSoundBinding.Pitch(component),
                                Write = pitch => WeaponSoundBinding.SetPitch(component, pitch)
                            });
                        }
                    }
                }

                // For a melee weapon with a non-empty force curve, adds a swing-duration entry
                // that reads the time of the last key. A write stretches the curve in time only,
                // by the requested duration over the current last-key time, with that divisor held
                // at 0.001 or more. For example, a last key at 0.8 s and a request of 0.4 s gives
                // a factor of 0.5, so every key time halves and every tangent doubles.
                if (component is MeleeWeapon melee && melee.forceCurve?.length > 0)
                    result.Add(new WeaponParameter
                    {
                        Key = prefix + ":" + path + "/swingDuration",
                        Label = "Swing duration",
                        Category = WeaponCategory.Combat,
                        Hint = "Seconds for the complete swing, preserving its original motion curve.",
                        Min = 0.01f,
                        Kind = WeaponValueKind.Number,
                        Read = () => melee.forceCurve[melee.forceCurve.length - 1].time,
                        Write = duration =>
                            melee.forceCurve = RescaleCurve(melee.forceCurve,
                                duration / Math.Max(.001f, melee.forceCurve[melee.forceCurve.length - 1].time), 1f)
                    });

                // Every RangeWeapon gets an aim-assistance multiplier that always reads back as 1.
                // A write scales the values of shootHelpAngleCurve, not its times, and each write
                // multiplies the curve as it currently stands, so writing 2 twice leaves values
                // four times the original.
                if (component is RangeWeapon ranged)
                    result.Add(new WeaponParameter
                    {
                        Key = prefix + ":" + path + "/aimAssistance",
                        Label = "Aim assistance",
                        Category = WeaponCategory.Firing,
                        Hint = "Multiplier for the weapon's native aim assistance. Zero disables it; one keeps the original strength.",
                        Min = 0,
                        Max = 100,
                        Kind = WeaponValueKind.Number,
                        Read = () => 1f,
                        Write = multiplier => ranged.shootHelpAngleCurve =
                            RescaleCurve(ranged.shootHelpAngleCurve, 1f, multiplier)
                    });
            }
            // Nested scans keep references set to true, so each referenced prefab's own references
            // are followed until the depth limit.
            if (references)
                foreach (AssetReference asset in References(root, prefix))
                    result.AddRange(Scan(asset.Asset, asset.Key, depth + 1));
            return result;
        }

        /// <summary>
        /// Returns a new curve with every key time multiplied by time and every value by value.
        /// Tangents are slopes, value per unit of time, so they scale by value divided by time. A
        /// null source yields a flat curve of 0 over 0..1.
        /// </summary>
        internal static AnimationCurve RescaleCurve(AnimationCurve source, float time, float value)
        {
            if (source == null) return AnimationCurve.Constant(0, 1, 0);
            Keyframe[] keys = source.keys;
            for (int index = 0; index < keys.Length; index++)
            {
                keys[index].time *= time;
                keys[index].value *= value;
                keys[index].inTangent *= value / time;
                keys[index].outTangent *= value / time;
            }
            // The wrap modes are copied so the curve behaves as the source did beyond its first
            // and last keys.
            return new AnimationCurve(keys) { preWrapMode = source.preWrapMode, postWrapMode = source.postWrapMode };
        }

        /// <summary>
        /// Lazily yields each prefab that a component under root refers to, with the referring
        /// slot's key and a way to write a replacement into it. Five kinds of slot are recognised:
        /// a public EffectPrefab field holding a component, each ProjectileHit.objectsToSpawn
        /// entry, ProjectileHitSpawn and MeleeWeaponSpawn targets, and SpawnObject targets that are
        /// neither units nor inside root.
        /// </summary>
        internal static IEnumerable<AssetReference> References(GameObject root, string prefix)
        {
            if (root == null) yield break;
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                // The incoming prefix is kept, so keys grow with each hop. For example,
                // "p:@<type>#0/spawn0" becomes the prefix, and a nested Scan then produces keys
                // such as "p:@<type>#0/spawn0:0@<type>#0/damage".
                string path = prefix + ":" + ComponentPath(root.transform, component);
                // SyncProjectileEffect components are skipped before any of their slots are
                // inspected.
                if (component is SyncProjectileEffect) continue;
                // EffectPrefab is looked up by name on the runtime type, so any component class
                // with a public instance field of that name takes part. Values that are not
                // components are ignored.
                FieldInfo effect = component.GetType().GetField("EffectPrefab", BindingFlags.Public | BindingFlags.Instance);
                object value = effect?.GetValue(component);
                // Replace stores the clone's component of the same type as the original, not the
                // GameObject itself.
                if (value is Component effectPrefab)
                    yield return new AssetReference { Key = path + "/EffectPrefab", Asset = effectPrefab.gameObject, Owner = component,
                        Replace = clone => effect.SetValue(component, clone.GetComponent(effectPrefab.GetType())) };
                // Each array index gets its own key suffix, "/spawn0", "/spawn1" and so on. Null
                // entries are skipped but keep their place in the numbering.
                if (component is ProjectileHit hit && hit.objectsToSpawn != null)
                    for (int index = 0; index < hit.objectsToSpawn.Length; index++)
                    {
                        // spawn is declared inside the loop, so each Replace closure captures its
                        // own array entry.
                        ObjectToSpawn spawn = hit.objectsToSpawn[index];
                        if (spawn?.objectToSpawn != null)
                            yield return new AssetReference { Key = path + "/spawn" + index, Asset = spawn.objectToSpawn, Owner = component,
                                Replace = clone => spawn.objectToSpawn = clone };
                    }
                // ProjectileHitSpawn and MeleeWeaponSpawn both use "/spawn", which stays distinct
                // because the type name in the component path differs.
                if (component is ProjectileHitSpawn hitSpawn && hitSpawn.objectToSpawn?.objectToSpawn != null)
                    yield return new AssetReference { Key = path + "/spawn", Asset = hitSpawn.objectToSpawn.objectToSpawn, Owner = component,
                        Replace = clone => hitSpawn.objectToSpawn.objectToSpawn = clone };
                // SpawnObject targets that carry a Unit component are not followed. Nor are
                // targets inside root's own hierarchy, whose components the current scan already
                // covers.
                if (component is SpawnObject spawner && spawner.objectToSpawn != null && spawner.objectToSpawn.GetComponent<Unit>() == null && !spawner.objectToSpawn.transform.IsChildOf(root.transform))
                    yield return new AssetReference { Key = path + "/objectToSpawn", Asset = spawner.objectToSpawn, Owner = component,
                        Replace = clone => spawner.objectToSpawn = clone };
                if (component is MeleeWeaponSpawn meleeSpawn && meleeSpawn.objectToSpawn != null)
                    yield return new AssetReference { Key = path + "/spawn", Asset = meleeSpawn.objectToSpawn, Owner = component,
                        Replace = clone => meleeSpawn.objectToSpawn = clone };
            }
        }

        /// <summary>
        /// Builds a structural address for component relative to root. It lists sibling indexes
        /// from root down to the component's GameObject, then "@", the full type name, "#" and the
        /// component's position among components of that type on the same GameObject.
        /// </summary>
        internal static string ComponentPath(Transform root, Component component)
        {
            var indexes = new List<int>();
            // Stops at root or, for a component outside root, at the top of the hierarchy.
            for (Transform transform = component.transform; transform != root && transform != null;
                transform = transform.parent) indexes.Add(transform.GetSiblingIndex());
            // Indexes were collected from the component upward; reversing puts them in root-first
            // order.
            indexes.Reverse();
            // GetComponents by type also returns components of derived types, so the ordinal
            // counts those too. The second matching component gets "#1".
            int identity = Array.IndexOf(component.gameObject.GetComponents(component.GetType()), component);
            return string.Join(".", indexes.Select(index => index.ToString())) + "@" + component.GetType().FullName + "#" + identity;
        }

        /// <summary>
        /// Resolves a dot-separated member path on target into a parameter with reflective read and
        /// write delegates, or returns null when the path cannot be bound. Strings become text
        /// entries. Float and int become numbers, bool becomes a toggle, enums become choices, and
        /// any other final type yields null.
        /// </summary>
        internal static WeaponParameter Bind(object target, string member)
        {
            var members = new List<MemberInfo>();
            Type type = target.GetType();
            // Each segment is looked up on the type produced by the previous one. For
            // "selfImpulse.z" it finds selfImpulse, then z on that member's type. A public
            // instance field wins over a property of the same name.
            foreach (string name in member.Split('.'))
            {
                MemberInfo info = (MemberInfo)type.GetField(name, BindingFlags.Public | BindingFlags.Instance)
                    ?? type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (info == null) return null;
                members.Add(info);
                type = info is FieldInfo field ? field.FieldType : ((PropertyInfo)info).PropertyType;
            }
            // A path ending in a property without a setter cannot be written, so it is rejected.
            if (members.Last() is PropertyInfo property && !property.CanWrite) return null;

            // Walks the path again on every call, so it reflects the objects' current state. It
            // returns null as soon as a link in the chain is null.
            Func<object> read = () =>
            {
                object current = target;
                foreach (MemberInfo step in members)
                {
                    if (current == null) return null;
                    current = Get(step, current);
                }
                return current;
            };

            // Text reads return an empty string when the member, or any link before it, is null.
            if (type == typeof(string))
                return new WeaponParameter
                {
                    Kind = WeaponValueKind.Text,
                    ReadText = () => read() as string ?? "",
                    WriteText = value => SetPath(target, members, 0, value)
                };
            if (type != typeof(float) && type != typeof(int) && type != typeof(bool) && !type.IsEnum) return null;
            // Reads convert to float with the invariant culture; null reads as 0 and true as 1.
            // Writes convert back: any non-zero value is true, and int and enum use Math.Round,
            // which rounds halves to even, so 2.5 writes 2 and 3.5 writes 4.
            return new WeaponParameter
            {
                Kind = type == typeof(bool) ? WeaponValueKind.Toggle : type.IsEnum ? WeaponValueKind.Choice : WeaponValueKind.Number,
                Integer = type == typeof(int) || type.IsEnum,
                Choices = type.IsEnum ? Enum.GetNames(type) : null,
                Read = () => Convert.ToSingle(read() ?? 0, System.Globalization.CultureInfo.InvariantCulture),
                Write = number => SetPath(target, members, 0, type == typeof(bool) ? number != 0 :
                    type == typeof(int) ? (object)(int)Math.Round(number) :
                    type.IsEnum ? Enum.ToObject(type, (int)Math.Round(number)) : number)
            };
        }

        /// <summary>
        /// Reads one member. A member holding a struct returns it as a boxed copy.
        /// </summary>
        private static object Get(MemberInfo member, object target) => member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target, null);

        /// <summary>
        /// Writes value at the end of the member chain, starting from target. It first descends to
        /// the deepest member, then on the way back assigns each intermediate object into its
        /// parent. That write-back stores a changed struct copy, such as a Vector3, in the field
        /// that held it; without it, editing "selfImpulse.z" would change only the copy. A null
        /// link ends the write with no effect.
        /// </summary>
        private static void SetPath(object target, IList<MemberInfo> members, int index, object value)
        {
            if (target == null) return;
            MemberInfo member = members[index];
            // At the last member, next is the new value; at any earlier member it is the current
            // intermediate object.
            object next = index == members.Count - 1 ? value : Get(member, target);
            if (index < members.Count - 1) SetPath(next, members, index + 1, value);
            if (member is FieldInfo field) field.SetValue(target, next);
            else ((PropertyInfo)member).SetValue(target, next, null);
        }

        /// <summary>
        /// Adds three multiplier entries, one per axis, keyed prefix.x, .y and .z and labelled with
        /// the axis letter. Each reads as 1, and each write multiplies the transform's current
        /// local scale on that axis, so a scale of (2, 2, 2) written with 1.5 on X becomes (3, 2,
        /// 2).
        /// </summary>
        private static void Scale(List<WeaponParameter> result, Transform transform, string prefix, WeaponCategory category, string label)
        {
            foreach (int axis in new[] { 0, 1, 2 })
                result.Add(new WeaponParameter
                {
                    Key = prefix + "." + "xyz"[axis],
                    Label = label + " " + "XYZ"[axis],
                    Category = category,
                    Hint = prefix == "p:scale"
                        ? "Multiplier relative to the original projectile size, including its held visual before firing."
                        : "Multiplier relative to the original weapon size, including its held visuals.",
                    Kind = WeaponValueKind.Number,
                    Min = 0.01f,
                    Max = 1000f,
                    Step = 0.1f,
                    Read = () => 1f,
                    Write = value =>
                    {
                        // Vector3 is a struct, so the scale is copied, changed on one axis and
                        // assigned back as a whole.
                        Vector3 scale = transform.localScale;
                        scale[axis] *= value;
                        transform.localScale = scale;
                    }
                });
        }

        /// <summary>
        /// Adds a numeric entry with only key, label, hint, category and range set. It reads 0, and
        /// this method gives it no write delegate.
        /// </summary>
        private static void Custom(List<WeaponParameter> result, string key, string label, string hint, WeaponCategory category, float min = 0f, float max = float.MaxValue) =>
            result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint, Category = category, Kind = WeaponValueKind.Number, Min = min, Max = max, Read = () => 0f });
    }
}
