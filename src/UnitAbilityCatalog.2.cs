/*
 * Builds the list of editable ability parameters for a unit's ability object. A static table of
 * per-class field specs drives Scan, which walks every component under a root. Scan binds matching
 * public fields through UnitWeaponCatalog.Bind in Add, adds ConditionalEvent timing and condition
 * values, and adds fixed-default custom entries for some ability types. It then follows external
 * asset references found by References, recursing with keys prefixed per reference. Build runs
 * Scan from the root with prefix "a", drops duplicate keys, merges parameters that look identical,
 * and numbers labels that still repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.Modding;
using InControl;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.AI.Movement;
using TMPro;
using TFBGames;
using Landfall.Haptics;

namespace Tabs.PersistentHealth.Mod {
    // The native ability behaviours keep their configuration in public MonoBehaviour fields.
    // A small per-class field list avoids treating random runtime references as editable data.
    internal static class UnitAbilityCatalog {
        /// <summary>
        /// Describes one editable member. Type is matched against the simple class name of a
        /// component or one of its base classes, Member is passed to UnitWeaponCatalog.Bind, and
        /// Min, Max and Step give the slider range before Add adjusts it.
        /// </summary>
        private sealed class Spec { internal string Type; internal string Member, Label, Hint; internal WeaponCategory Category; internal float Min, Max, Step; }
        /// <summary>
        /// Filled by the static constructor and by any later Define call. Scan checks it for every
        /// component, so each spec applies to every instance of its class under the root.
        /// </summary>
        private static readonly List<Spec> Fields = new List<Spec>();
        /// <summary>
        /// The static constructor runs before the class is first used, so Fields is complete before
        /// any Scan or Build call reads it.
        /// </summary>
        static UnitAbilityCatalog() {
            // Aliases for the categories used below. CategoryName displays Firing, Projectiles and
            // Handling as TIMING, SPAWNING and MOVEMENT, which matches how these entries are
            // grouped.
            var combat = WeaponCategory.Combat; var firing = WeaponCategory.Firing; var projectile = WeaponCategory.Projectiles; var effects = WeaponCategory.Effects; var movement = WeaponCategory.Handling;
            // Where a member binds as a toggle or choice, Add replaces the Max given here with 1
            // or the last choice index. The 100000 bound on such entries is therefore not what the
            // editor shows.
            Define("ConditionalEvent", "controllableByPlayer", "Use while possessing", "Allow the ability's normal possession input.", firing, 0f, 100000f, 0.1f);
            Define("ConditionalEvent", "isStunnable", "Interruptible", "Allow other ability events to temporarily interrupt this ability.", firing, 0f, 100000f, 0.1f);
            Define("DodgeMove", "forceMultiplier", "Movement strength", "Scale the force of this dodge, jump or charge.", movement, -1000f, 1000f, 0.1f);
            Define("DodgeMove", "animationSpeed", "Movement speed", "Playback speed of the movement; higher values finish sooner.", movement, 0.01f, 100f, 0.1f);
            Define("DodgeMove", "animationSpeedWhenPositiveCurve", "Forward movement speed", "Playback speed during the positive part of the movement.", movement, 0.01f, 100f, 0.1f);
            Define("DodgeMove", "divideForceByMass", "Weight affects movement", "Use the native mass adjustment for the movement force.", movement, 0f, 100000f, 0.1f);
            // Count entries use a step of 1. If the member binds as an integer, Add also raises
            // any smaller step to 1.
            Define("BlockMove", "projectilesPerBlock", "Projectiles per block", "Maximum projectiles deflected in one block.", combat, 1f, 1000f, 1f);
            Define("BlockMove", "blockPower", "Block power", "Power available to stop or deflect incoming projectiles.", combat, 0f, 100000f, 0.1f);
            Define("BlockMove", "blockAngle", "Block angle", "Allowed incoming angle, in degrees.", combat, 0f, 360f, 5f);
            Define("BlockMove", "blockMoveImpulse", "Block movement force", "Impulse applied to the blocking body part.", movement, 0f, 100000f, 0.1f);
            Define("BlockMove", "reflect", "Reflect projectiles", "Redirect projectiles instead of only stopping them.", combat, 0f, 100000f, 0.1f);
            Define("BlockMove", "destoryProjectile", "Destroy blocked projectiles", "Remove projectiles that this block catches.", combat, 0f, 100000f, 0.1f);
            // Probabilities use the 0 to 1 range with step 0.05, which gives 21 slider positions.
            Define("BlockMove", "goodReflectChance", "Accurate reflection chance", "Chance from 0 to 1 of reflecting toward the attacker.", combat, 0f, 1f, 0.05f);
            Define("BlockMoveHealth", "maxHealth", "Block durability", "Damage the block can absorb before it needs to recharge.", combat, 1f, 100000f, 0.1f);
            Define("BlockMoveHealth", "rechargeTime", "Block recharge", "Seconds needed to restore the block.", firing, 0.01f, 100000f, 0.1f);
            Define("Parry", "parryPower", "Parry power", "Strength used to overpower the incoming melee attack.", combat, 0f, 100000f, 0.1f);
            Define("Parry", "force", "Parry force", "Force applied to the attacking weapon.", combat, 0f, 100000f, 0.1f);
            Define("Riposte", "secondsTilAttack", "Counterattack delay", "Seconds before the riposte attack.", firing, 0f, 100000f, 0.1f);
            Define("SpinToWinBehaviour", "spinForce", "Spin strength", "Turning force while the spin ability is active.", movement, 0f, 100000f, 0.1f);
            Define("SpinToWinBehaviour", "timeToReachFullSpin", "Spin acceleration time", "Seconds to reach full spin strength.", firing, 0.01f, 100000f, 0.1f);
            Define("Wings", "flightForce", "Flight lift", "Upward force used to maintain flight.", movement, 0f, 100000f, 0.1f);
            Define("Wings", "heightVariance", "Height variation", "Variation in flying height between units.", movement, 0f, 100000f, 0.1f);
            Define("Wings", "variationSpeed", "Flight variation speed", "How quickly the flying height varies.", movement, 0f, 100000f, 0.1f);
            Define("Wings", "rotationTorque", "Flight turning strength", "Turning force applied during flight.", movement, 0f, 100000f, 0.1f);
            Define("BalloonBackPack", "willFlyFor", "Flight duration", "Seconds the backpack remains airborne.", firing, 0.05f, 100000f, 0.1f);
            Define("BalloonBackPack", "force", "Balloon lift", "Upward force from the backpack.", movement, 0f, 100000f, 0.1f);
            Define("BalloonBackPack", "meteorChance", "Meteor dive chance", "Chance from 0 to 1 of the native meteor dive.", movement, 0f, 1f, 0.05f);
            Define("SpawnObject", "numberToSpawn", "Objects per activation", "Number of shots or objects created by this emitter.", projectile, 1f, 1000f, 1f);
            Define("SpawnObject", "spread", "Shot spread", "Lower values make the ability's shots more accurate.", projectile, 0f, 100000f, 0.1f);
            // Interval entries start slightly above zero so they cannot be set to 0. Add still
            // lowers Min when the inspected native value is already smaller.
            Define("SpawnObject", "timeBetweenSpawns", "Time between shots", "Seconds between objects in one activation.", firing, 0.005f, 100000f, 0.1f);
            Define("SpawnObject", "waitBeforeFirstSpawn", "Delay first shot", "Wait one shot interval before the first object spawns.", firing, 0f, 100000f, 0.1f);
            Define("SpawnObject", "spawnIfUnitDead", "Continue after death", "Let an already started activation finish after its unit dies.", projectile, 0f, 100000f, 0.1f);
            Define("UnitSpawner", "amountToSpawn", "Units per activation", "Number of units created by this summoning ability.", projectile, 1f, 100f, 1f);
            Define("UnitSpawner", "spawnDelay", "Summon delay", "Seconds before the summoned unit appears.", firing, 0f, 100000f, 0.1f);
            Define("UnitSpawner", "unitInvincibleFor", "Summon protection time", "Seconds of protection after the summoned unit appears.", effects, 0f, 100000f, 0.1f);
            Define("UnitSpawner", "addRemoveAfterSecons", "Limit summon lifetime", "Remove summoned units after their configured lifetime.", projectile, 0f, 100000f, 0.1f);
            // Pairs with addRemoveAfterSecons above; the hint ties this lifetime to that setting
            // being enabled.
            Define("UnitSpawner", "time", "Summon lifetime", "Seconds before removing a summon when its lifetime limit is enabled.", projectile, 0.05f, 100000f, 0.1f);
            Define("DelayEvent", "delay", "Activation delay", "Seconds before this ability event runs.", firing, 0f, 100000f, 0.1f);
            Define("DelayEvent", "randomDelay", "Delay variation", "Additional random delay for the event.", firing, 0f, 100000f, 0.1f);
            // Scan shows only one mode per CountEvent: seconds when useRandom is false, and
            // randomMin plus randomMax when it is true.
            Define("CountEvent", "seconds", "Repeat interval", "Seconds between repeated events.", firing, 0.005f, 100000f, 0.1f);
            Define("CountEvent", "randomMin", "Minimum repeat interval", "Shortest randomized interval between events.", firing, 0.005f, 100000f, 0.1f);
            Define("CountEvent", "randomMax", "Maximum repeat interval", "Longest randomized interval between events.", firing, 0.005f, 100000f, 0.1f);
            Define("CountEvent", "failChance", "Skip chance", "Chance from 0 to 1 of skipping a repeated event.", firing, 0f, 1f, 0.05f);
            Define("Counter", "cooldown", "Event cooldown", "Seconds between activations of this counter.", firing, 0.005f, 100000f, 0.1f);
            Define("Counter", "extraRandomCooldown", "Cooldown variation", "Additional randomized seconds between activations.", firing, 0f, 100000f, 0.1f);
            // A negative damage value is turned by Add into a positive "Healing amount" entry, so
            // the damage labels here apply only to non-negative values.
            Define("Explosion", "damage", "Area damage", "Base damage dealt by this area effect.", combat, 0f, 100000f, 0.1f);
            Define("Explosion", "percentDamage", "Health-based damage", "Native damage fraction based on the target's health.", combat, 0f, 100f, 0.1f);
            Define("Explosion", "radius", "Effect radius", "Radius of the area effect in metres.", combat, 0.01f, 1000f, 0.1f);
            Define("Explosion", "force", "Area knockback", "Force applied by the area effect.", combat, -100000f, 100000f, 0.1f);
            Define("Explosion", "stopAttacksFor", "Attack interruption", "Seconds the area effect prevents the target from attacking.", effects, 0f, 100000f, 0.1f);
            Define("Explosion", "ignoreTeamMates", "Protect allies", "Exclude teammates from this area effect.", effects, 0f, 100000f, 0.1f);
            Define("VapireBite", "damage", "Bite damage", "Damage dealt by each bite.", combat, 0f, 100000f, 0.1f);
            Define("VapireBite", "bites", "Bites per attack", "Number of bites in one activation.", combat, 1f, 1000f, 1f);
            Define("VapireBite", "rate", "Time between bites", "Seconds between bites.", firing, 0.01f, 100000f, 0.1f);
            Define("VapireBite", "dist", "Bite reach", "Maximum distance from the vampire's head to its target.", combat, 0.01f, 100f, 0.1f);
            Define("FearEffect", "multiplier", "Fear strength", "Strength of the frightened unit's retreat response.", effects, 0f, 100000f, 0.1f);
            Define("FearEffect", "force", "Fear movement force", "Force used to move the frightened unit away.", effects, 0f, 100000f, 0.1f);
            Define("SetAttackSpeed", "attackSpeedMultiplier", "Attack speed bonus", "Added to the unit's attack-speed multiplier while this buff is active.", effects, -1000f, 1000f, 0.1f);
            Define("AddMeleeCopy", "triggerChance", "Copy chance", "Chance from 0 to 1 of creating a copy on attack.", projectile, 0f, 1f, 0.05f);
            Define("DarkPHand", "throwDmg", "Throw damage", "Damage dealt by the dark hand's throw.", combat, 0f, 100000f, 0.1f);
            Define("DarkPHand", "throwForce", "Throw force", "Force used to throw a grabbed target.", movement, 0f, 100000f, 0.1f);
            Define("DarkPHand", "throwForceBluntProj", "Projectile throw force", "Force used to throw back a caught blunt projectile.", movement, 0f, 100000f, 0.1f);
            Define("DarkPHand", "upForce", "Grab lift", "Upward force while lifting a grabbed target.", movement, 0f, 100000f, 0.1f);
            Define("DarkPHand", "exploDelay", "Grab explosion delay", "Delay before the dark hand's explosion.", firing, 0f, 100000f, 0.1f);
            Define("SpookySwords", "followSpeed", "Sword follow speed", "How quickly hovering swords return to their positions.", movement, 0f, 100000f, 0.1f);
            Define("SpookySwords", "throwSpeed", "Sword launch speed", "Speed of the launched swords.", movement, 0f, 100000f, 0.1f);
            Define("SpookySwords", "attackRate", "Sword attack interval", "Seconds between sword attacks before attack-speed scaling.", firing, 0.01f, 100000f, 0.1f);
            Define("GravityField", "drag", "Pull resistance", "Drag applied to caught units.", effects, 0f, 100000f, 0.1f);
            Define("GravityField", "force", "Pull strength", "Force drawing units toward the gravity field.", effects, -100000f, 100000f, 0.1f);
            Define("GravityField", "upMulti", "Upward pull multiplier", "Vertical weighting of the gravity pull.", effects, -1000f, 1000f, 0.1f);
            Define("ProjectileGravityField", "dragToAdd", "Projectile slowing", "Extra drag applied to affected projectiles.", effects, 0f, 100000f, 0.1f);
            Define("ProjectileGravityField", "rotAmount", "Projectile deflection", "How strongly the field redirects projectiles.", effects, 0f, 100000f, 0.1f);
            Define("StormCloud", "radius", "Lightning hit radius", "Radius used to find lightning targets.", combat, 0.01f, 1000f, 0.1f);
            Define("StormCloud", "interval", "Lightning interval", "Seconds between lightning strikes.", firing, 0.01f, 100000f, 0.1f);
            Define("StormCloud", "cloudRadius", "Storm coverage", "Radius covered by the cloud's random strikes.", combat, 0.01f, 1000f, 0.1f);
            Define("StormCloud", "stormHeight", "Storm height", "Height of the cloud above the strike position.", movement, 0f, 100000f, 0.1f);
            Define("ProjectileHit", "damage", "Projectile damage", "Damage dealt by an ability projectile.", combat, 0f, 100000f, 0.1f);
            Define("ProjectileHit", "force", "Projectile knockback", "Force delivered by an ability projectile.", combat, -100000f, 100000f, 0.1f);
            Define("ProjectileHit", "allowedHits", "Projectile hit count", "Hits allowed before the projectile expires.", projectile, 1f, 1000f, 1f);
            // These member strings carry a dot and a vector component name. Add passes them
            // unchanged to UnitWeaponCatalog.Bind.
            Define("MoveTransform", "selfImpulse.z", "Projectile speed", "Forward launch speed of this ability's projectile.", projectile, -100000f, 100000f, 0.1f);
            Define("MoveTransform", "worldImpulse.y", "Upward launch speed", "Additional launch speed in world space.", projectile, -100000f, 100000f, 0.1f);
            Define("MoveTransform", "gravity", "Projectile gravity", "Gravity applied to the ability's projectile.", projectile, -10000f, 10000f, 0.1f);
            Define("MoveTransform", "drag", "Projectile drag", "Resistance applied while the projectile travels.", projectile, 0f, 100000f, 0.1f);
            Define("CollisionWeapon", "damage", "Contact damage", "Damage caused by an ability's collision attack.", combat, 0f, 100000f, 0.1f);
            Define("CollisionWeapon", "cooldown", "Contact hit interval", "Seconds between collision hits.", firing, 0.005f, 100000f, 0.1f);
            Define("CollisionWeapon", "onImpactForce", "Contact knockback", "Additional force applied on collision.", combat, -100000f, 100000f, 0.1f);
            Define("DamageOverTimeEffect", "damagePerStack", "Damage per stack", "Damage added by each application of this effect.", effects, 0f, 100000f, 0.1f);
            Define("DamageOverTimeEffect", "effectDuration", "Damage effect duration", "Seconds over which each damage stack acts.", effects, 0.01f, 100000f, 0.1f);
            Define("DamageOverTimeEffect", "forcePerStack", "Knockback per stack", "Force added by each damage-effect stack.", effects, -100000f, 100000f, 0.1f);
            Define("StunEffect", "damage", "Stun damage", "Damage dealt by the stun effect.", effects, 0f, 100000f, 0.1f);
            Define("StunEffect", "stunTime", "Stun duration", "Seconds the target remains stunned.", effects, 0f, 100000f, 0.1f);
            Define("StunEffect", "stunDelay", "Stun delay", "Seconds before the stun takes effect.", firing, 0f, 100000f, 0.1f);
            Define("StunEffect", "force", "Stun knockback", "Force delivered with the stun.", effects, -100000f, 100000f, 0.1f);
            Define("StunEffect", "forceUp", "Stun upward force", "Additional vertical knockback.", effects, -100000f, 100000f, 0.1f);
            Define("Effect_IceArrow", "effectAmount", "Freeze strength", "Freezing added by each application.", effects, 0f, 100000f, 0.1f);
            Define("Effect_IceArrow", "dragPerAmount", "Freeze slowing", "Drag added per unit of freezing.", effects, 0f, 100000f, 0.1f);
            Define("Effect_IceArrow", "removeDragSpeed", "Freeze recovery", "How quickly the target recovers from freezing.", effects, 0.01f, 100000f, 0.1f);
            // MeleeWeaponCopySelf gets these as bound fields. AddMeleeCopy components get
            // same-labelled fixed-default entries from Scan instead.
            Define("MeleeWeaponCopySelf", "copyDuration", "Copy lifetime", "Seconds each copy remains alive.", projectile, 0.05f, 100000f, 0.1f);
            Define("MeleeWeaponCopySelf", "copyTriggerChance", "Copy's copy chance", "Chance from 0 to 1 that a summoned copy makes another copy.", projectile, 0f, 1f, 0.05f);
        }
        /// <summary>
        /// Appends without checking for duplicates. A second spec with the same Type and Member
        /// produces a second parameter with the same key, and Build's first grouping keeps only the
        /// earlier one.
        /// </summary>
        internal static void Define(string type, string member, string label, string hint, WeaponCategory category, float min = 0, float max = 100000, float step = 0.1f) {
            Fields.Add(new Spec { Type = type, Member = member, Label = label, Hint = hint, Category = category, Min = min, Max = max, Step = step });
        }
        /// <summary>
        /// Only three categories are renamed. Any other shows as its upper-cased enum name, so
        /// Combat becomes COMBAT.
        /// </summary>
        internal static string CategoryName(WeaponCategory category) { return category == WeaponCategory.Firing ? "TIMING" : category == WeaponCategory.Projectiles ? "SPAWNING" : category == WeaponCategory.Handling ? "MOVEMENT" : category.ToString().ToUpperInvariant(); }
        /// <summary>
        /// Returns a new list on each call. A root carrying SpawnerAbilityBehaviour skips scanning
        /// entirely and gets SpawnerAbilityCatalog's list instead.
        /// </summary>
        internal static List<WeaponParameter> Build(GameObject root) {
            if (root != null && root.GetComponent<SpawnerAbilityBehaviour>() != null) return SpawnerAbilityCatalog.Build();
            // The first grouping keeps one parameter per key, the earliest added. The second
            // merges parameters that would look identical in the editor, including their current
            // value; a parameter without Read is grouped under value 0.
            var values = Scan(root, "a", true).GroupBy(parameter => parameter.Key)
                .Select(group => group.First())
                .GroupBy(parameter => new { parameter.Label, parameter.Category, parameter.Kind, Value = parameter.Read?.Invoke() ?? 0f, parameter.Min, parameter.Max })
                .Select(group => { var first = group.First(); var siblings = group.ToArray();
                    // Every survivor gets LinkedKeys, which holds a single key when nothing
                    // merged. For example, two SpawnObject parts both at numberToSpawn 3 with the
                    // same range become one parameter listing both keys, with the hint suffix
                    // "Shared by 2 matching parts."
                    first.LinkedKeys = siblings.Select(part => part.Key).ToArray();
                    if (siblings.Length > 1) first.Hint += " Shared by " + siblings.Length + " matching parts.";
                    return first; }).ToList();
            // Number repeated labels when the same native ability type appears under several bones.
            foreach (var repeated in values.GroupBy(parameter => parameter.Label).Where(group => group.Count() > 1))
                foreach (var (parameter, index) in repeated.Select((parameter, index) => (parameter, index + 1))) parameter.Label += " (" + index + ")";
            // Labels that still repeat get suffixes in list order. For example, two SpawnObject
            // parts set to 3 and 5 objects become "Objects per activation (1)" and "Objects per
            // activation (2)".
            return values;
        }
        /// <summary>
        /// prefix starts every key made here, and references turns on following external assets.
        /// depth and ancestors limit recursion: Build starts at depth 0, so assets up to three
        /// reference hops away are scanned and a fourth hop returns an empty list.
        /// </summary>
        internal static List<WeaponParameter> Scan(GameObject root, string prefix, bool references = false, int depth = 0, HashSet<int> ancestors = null) {
            var result = new List<WeaponParameter>();
            if (root == null || depth > 3) return result;
            // Root-level technical stats are added before the cycle check below.
            TechnicalAbilityStats.Root(result, root, prefix);
            // The set is copied on each call, so it records only the chain leading to this root.
            // The same asset reached through two separate branches is scanned in both, while an
            // asset that refers back to one of its own ancestors stops here.
            ancestors = ancestors == null ? new HashSet<int>() : new HashSet<int>(ancestors);
            if (!ancestors.Add(root.GetInstanceID())) return result;
            var poof = root.GetComponent<AssassinPoofEffect>();
            // When the personal override is on and the root's poof is the native one, the root's
            // ConditionalEvent and DelayEvent components give no entries. The AssassinPoofEffect
            // branch below then offers fixed-default entries instead of bound fields.
            bool assassinMechanics = AssassinPoofCompatibility.PersonalOverrideEnabled && AssassinPoofCompatibility.IsNativeAssassinPoof(poof);
            // The true argument includes inactive children and the root's own components.
            // Components inside template subtrees are skipped here; when references is set,
            // References can hand such templates to their own Scan.
            foreach (var component in root.GetComponentsInChildren<Component>(true)) {
                if (component == null || component is SyncProjectileEffect || InsideTemplate(root.transform, component.transform)) continue;
                if (assassinMechanics && (component is ConditionalEvent || component is DelayEvent)) continue;
                string path = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component);
                TechnicalAbilityStats.Component(result, component, path);
                // Walks from the concrete type up through its bases and stops before
                // MonoBehaviour, so a subclass also gets the specs of any listed base class.
                // Matching uses the simple type name, without namespace.
                for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var spec in Fields.Where(spec => spec.Type == type.Name)) {
                        var counter = component as CountEvent;
                        // For a CountEvent only the active timing mode is offered: seconds when
                        // useRandom is false, and randomMin and randomMax when it is true.
                        if (counter != null && ((spec.Member == "seconds" && counter.useRandom) || ((spec.Member == "randomMin" || spec.Member == "randomMax") && !counter.useRandom))) continue;
                        Add(result, component, spec.Member, path + "/" + spec.Member, spec.Label, spec.Hint, spec.Category, spec.Min, spec.Max, spec.Step);
                    }
                if (component is ConditionalEvent conditional) Conditions(result, conditional, path);
                // Only DodgeMoves accepted by HeadbuttMotionState.Supports get the accuracy entry.
                // It defaults to 100 on a 0 to 100 scale in steps of 5, and like every Custom
                // entry it only reads back that default.
                if (component is DodgeMove headbuttMove && HeadbuttMotionState.Supports(headbuttMove))
                    Custom(result, path + "/headbuttAccuracy", "Headbutt accuracy", "Aim assistance from 0 to 100: track and lead the target during the strike. Physical contact is still required.", WeaponCategory.Handling, 100f, 0f, 100f, 5f);
                // The check is false for a null curve or one with no keys, so such Wings get no
                // height entry.
                if (component is Wings wings && wings.flightCurve?.length > 0) CurveMultiplier(result, wings, "flightCurve", path + "/flightHeight", "Flight height", "Multiplier relative to the ability's normal flying height.", WeaponCategory.Handling);
                // These reuse the MeleeWeaponCopySelf labels but hold fixed defaults. Copy
                // lifetime is 3 seconds within 0.05 to 3600, and copy chance is 0 within 0 to 1 in
                // steps of 0.05.
                if (component is AddMeleeCopy) { Custom(result, path + "/copyDuration", "Copy lifetime", "Seconds each copy remains alive.", WeaponCategory.Projectiles, 3, .05f, 3600); Custom(result, path + "/copyTriggerChance", "Copy's copy chance", "Chance from 0 to 1 that a copy makes another copy.", WeaponCategory.Projectiles, 0, 0, 1, 0.05f); }
                // Defaults are reach 5, health limit 250, grab damage 1000 and arm recharge 10
                // seconds. None of these binds to a field of the component.
                if (component is ReaperWings) { Custom(result, path + "/grabRange", "Grab reach", "Maximum distance at which an arm can grab its target.", WeaponCategory.Combat, 5, .1f, 100, .1f); Custom(result, path + "/targetHealthLimit", "Maximum target health", "Only grab targets whose maximum health is at or below this limit.", WeaponCategory.Combat, 250, 1, 100000, 25); Custom(result, path + "/grabDamage", "Grab damage", "Damage applied on each physics tick while the arm holds a living target.", WeaponCategory.Combat, 1000, 0, 100000, 25); Custom(result, path + "/armCooldown", "Arm recharge", "Seconds before the same arm can grab again.", WeaponCategory.Firing, 10, .05f, 3600, .25f); }
                if (component is FearEffect) { Custom(result, path + "/fearDuration", "Fear duration", "Seconds of the native retreat effect.", WeaponCategory.Effects, 3.5f, .05f, 3600, .25f); }
                if (component is AssassinPoofEffect assassin) {
                    // Applies the same override test as above, but to this component instead of
                    // the root's poof. It chooses fixed-default entries or bound native fields,
                    // and sets the activation delay default to 0.28 seconds instead of 1.
                    bool compatibility = AssassinPoofCompatibility.PersonalOverrideEnabled && AssassinPoofCompatibility.IsNativeAssassinPoof(assassin);
                    Custom(result, path + "/activationDelay", "Teleport activation delay", "Seconds before the automatic teleport; the ability remains a single use.", WeaponCategory.Firing, compatibility ? .28f : 1, 0, 3600, .05f);
                    if (compatibility) { Custom(result, path + "/moveDelay", "Poof delay", "Seconds between the visual poof and the teleport.", WeaponCategory.Firing, .015f, 0, 60, .005f); Custom(result, path + "/distanceFromUnit", "Landing distance", "Preferred minimum distance from the target; body clearance still applies.", WeaponCategory.Handling, 2f, 0, 100, .25f); Custom(result, path + "/searchWidth", "Landing spread", "Width of the normal search around the target. A wider fallback checks cramped areas.", WeaponCategory.Handling, 3.5f, 0, 100, .25f); Custom(result, path + "/backlinePercent", "Backline target pool", "Prefer a random target from this percentage of the furthest enemies.", WeaponCategory.Combat, 40, 1, 100, 5); }
                    else { Add(result, assassin, "moveDelay", path + "/moveDelay", "Poof delay", "Seconds between the poof and the teleport.", WeaponCategory.Firing, 0, 60, .01f); Add(result, assassin, "distanceFromUnit", path + "/distanceFromUnit", "Landing distance", "Distance past the chosen target.", WeaponCategory.Handling, 0, 100, .1f); Add(result, assassin, "distanceAboveUnit", path + "/distanceAboveUnit", "Landing height", "Vertical offset above the target.", WeaponCategory.Handling, 0, 100, .1f); Add(result, assassin, "unitTarget", path + "/unitTarget", "Teleport target", "Choose the closest or furthest enemy.", WeaponCategory.Combat, 0, 100000, .1f); Add(result, assassin, "useRandom", path + "/useRandom", "Randomize target", "Allow the native teleport to vary its target.", WeaponCategory.Combat, 0, 100000, .1f); }
                }
            }
            // Each reference is scanned with its own key as prefix, depth + 1, and this call's
            // ancestor set, which now contains root. Results follow this root's own entries, so
            // Build's key grouping prefers the root's parameters.
            if (references) foreach (var reference in References(root, prefix)) result.AddRange(Scan(reference.Asset, reference.Key, true, depth + 1, ancestors));
            return result;
        }
        /// <summary>
        /// Adds two timing entries per ConditionalEventInstance and one value entry per supported
        /// EventCondition, plus two more for cooldown conditions. Indexes are taken before nulls
        /// are skipped, so keys such as event2/condition1 still match array positions when earlier
        /// slots are null.
        /// </summary>
        private static void Conditions(List<WeaponParameter> result, ConditionalEvent owner, string path) {
            foreach (var (instance, index) in (owner.events ?? Array.Empty<ConditionalEventInstance>()).Select((value, index) => (value, index))) {
                if (instance == null) continue;
                string eventPath = path + "/event" + index;
                Add(result, instance, "delay", eventPath + "/delay", "Event wind-up", "Seconds between meeting the trigger and activating this event.", WeaponCategory.Firing, 0, 3600, .1f);
                Add(result, instance, "stopWeaponAttacksFor", eventPath + "/stopWeaponAttacksFor", "Weapon pause", "Seconds this event prevents normal weapon attacks.", WeaponCategory.Firing, 0, 3600, .1f);
                foreach (var (condition, conditionIndex) in (instance.conditions ?? Array.Empty<EventCondition>()).Select((value, index) => (value, index))) {
                    if (condition == null) continue;
                    string conditionPath = eventPath + "/condition" + conditionIndex;
                    // Both single-attack chance types share "Activation chance". Every other
                    // condition type maps to null and gets no entry.
                    string label = condition.conditionType == EventCondition.ConditionType.Cooldown ? "Ability cooldown" : condition.conditionType == EventCondition.ConditionType.Proximity ? "Trigger distance" : condition.conditionType == EventCondition.ConditionType.TriggerAngle ? "Trigger angle" : condition.conditionType == EventCondition.ConditionType.TargetHealthThreshold ? "Target health threshold" : condition.conditionType == EventCondition.ConditionType.HealthThreshold ? "Own health threshold" : condition.conditionType == EventCondition.ConditionType.DamageDealtThreshold ? "Damage dealt threshold" : condition.conditionType == EventCondition.ConditionType.SingleAttackChance || condition.conditionType == EventCondition.ConditionType.SingleAttackChanceAccumulateWhileOnCooldown ? "Activation chance" : null;
                    if (label == null) continue;
                    // Max is 1 for the plain chance and own-health fraction, 100 for the
                    // accumulating per-second chance, and 100000 otherwise. A max of 1 also
                    // selects step 0.05 below.
                    float max = (condition.conditionType == EventCondition.ConditionType.SingleAttackChance || condition.conditionType == EventCondition.ConditionType.HealthThreshold) ? 1 : condition.conditionType == EventCondition.ConditionType.SingleAttackChanceAccumulateWhileOnCooldown ? 100 : 100000;
                    // Thresholds without a specific hint describe themselves through valueType. A
                    // Proximity condition using the weapon range type notes that the value is
                    // added to that range.
                    string hint = condition.conditionType == EventCondition.ConditionType.Cooldown ? "Seconds between activations." : condition.conditionType == EventCondition.ConditionType.SingleAttackChance ? "Activation probability from 0 to 1." : condition.conditionType == EventCondition.ConditionType.SingleAttackChanceAccumulateWhileOnCooldown ? "Activation probability per second; values above 1 can trigger more often." : condition.conditionType == EventCondition.ConditionType.HealthThreshold ? "Activate at or below this fraction of the unit's remaining health, from 0 to 1." : "Native " + condition.valueType.ToString().ToLowerInvariant() + " threshold" + (condition.conditionType == EventCondition.ConditionType.Proximity && condition.rangeType == EventCondition.RangeType.Weapon ? "; added to the unit's weapon range." : ".");
                    Add(result, condition, "value", conditionPath + "/value", label, hint, condition.conditionType == EventCondition.ConditionType.Cooldown ? WeaponCategory.Firing : WeaponCategory.Combat, 0, max, max == 1 ? .05f : .1f);
                    if (condition.conditionType == EventCondition.ConditionType.Cooldown) {
                        Add(result, condition, "extraRandomCooldown", conditionPath + "/extraRandomCooldown", "Cooldown variation", "Additional random seconds added to each cooldown.", WeaponCategory.Firing, 0, 3600, .1f);
                        Add(result, condition, "startOnCD", conditionPath + "/startOnCD", "Start on cooldown", "Wait for the initial cooldown before the first activation.", WeaponCategory.Firing, 0, 100000, .1f);
                    }
                }
            }
        }
        /// <summary>
        /// Binds a member on any object, not only components, which is how event instances and
        /// conditions get entries. A null binding or a text kind produces nothing.
        /// </summary>
        private static void Add(List<WeaponParameter> result, object target, string member, string key, string label, string hint, WeaponCategory category, float min = 0, float max = 100000, float step = .1f) {
            var parameter = UnitWeaponCatalog.Bind(target, member); if (parameter == null || parameter.Kind == WeaponValueKind.Text) return;
            parameter.Key = key; parameter.Label = label; parameter.Hint = hint; parameter.Category = category; parameter.Min = min;
            // The caller's max only applies to plain numbers. Toggles get 1 and choices get their
            // last index, so three choices give a max of 2.
            parameter.Max = parameter.Kind == WeaponValueKind.Toggle ? 1 : parameter.Kind == WeaponValueKind.Choice ? parameter.Choices.Length - 1 : max;
            // Integer members never step by less than 1; a requested 0.1 becomes 1.
            parameter.Step = parameter.Integer ? Math.Max(1, step) : step;
            // Negative damage is shown as healing: Read negates the stored value and Write negates
            // the input. For example, a stored -40 shows as 40, and entering 60 stores -60. The
            // sign is checked only once, at scan time.
            if (member == "damage" && parameter.Read() < 0f) {
                var read = parameter.Read; var write = parameter.Write;
                parameter.Read = () => -read(); parameter.Write = value => write(-value);
                parameter.Label = "Healing amount"; parameter.Hint = "Health restored by this ability effect.";
            }
            // Preserve the inspected value if a larger TABS value lies outside the stable range.
            float native = parameter.Read();
            // This runs after any negation, so the range is widened around the displayed value. A
            // radius of 1500 against max 1000 raises Max to 1500, and a stored -5 against min 0
            // lowers Min to -5. Non-finite values leave the range unchanged.
            if (FormationMember.Finite(native)) { parameter.Min = Math.Min(parameter.Min, native); parameter.Max = Math.Max(parameter.Max, native); }
            result.Add(parameter);
        }
        /// <summary>
        /// Creates an entry not bound to any field. Read always returns original and no Write is
        /// set, so the value exists only under its key.
        /// </summary>
        private static void Custom(List<WeaponParameter> result, string key, string label, string hint, WeaponCategory category, float original, float min, float max, float step = .1f) {
            result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint, Category = category, Min = min, Max = max, Step = step, Read = () => original });
        }
        private static void CurveMultiplier(List<WeaponParameter> result, Component component, string member, string key, string label, string hint, WeaponCategory category) {
            // Reads the public instance field by reflection and captures the curve as it is at
            // scan time. Read always reports 1, and each Write rescales that captured curve from 1
            // to the new value instead of rescaling the field's current curve.
            var field = component.GetType().GetField(member); var original = (AnimationCurve)field.GetValue(component);
            result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint, Category = category, Min = .01f, Max = 100, Step = .1f,
                Read = () => 1f, Write = value => field.SetValue(component, UnitWeaponCatalog.RescaleCurve(original, 1f, value)) });
        }
        /// <summary>
        /// Lazy iterator over asset references to scan, taken from two sources. The first is
        /// UnitWeaponCatalog's references, kept when their owner lies outside templates and the
        /// asset is external. The second is the objectToSpawn field of SpawnObject or sourceSword
        /// of SpookySwords, read by reflection. A null root yields nothing.
        /// </summary>
        internal static IEnumerable<UnitWeaponCatalog.AssetReference> References(GameObject root, string prefix) {
            if (root == null) yield break;
            foreach (var reference in UnitWeaponCatalog.References(root, prefix))
                if (reference.Owner != null && !InsideTemplate(root.transform, reference.Owner.transform) && IsExternalReference(root, reference.Asset)) yield return reference;
            foreach (var component in root.GetComponentsInChildren<Component>(true)) {
                if (component == null || InsideTemplate(root.transform, component.transform)) continue;
                string memberName = component is SpawnObject ? "objectToSpawn" : component is SpookySwords ? "sourceSword" : null;
                if (memberName == null) continue;
                var field = component.GetType().GetField(memberName);
                // The field must hold a GameObject that IsExternalReference accepts. A null value,
                // another type or a unit object is skipped.
                if (!(field?.GetValue(component) is GameObject asset) || !IsExternalReference(root, asset)) continue;
                // SpawnObject assets must also lie under root. Together with the external test,
                // this leaves only objects inside a template under root. SpookySwords assets may
                // also lie outside root.
                if (component is SpawnObject && !asset.transform.IsChildOf(root.transform)) continue;
                // Replace stores a caller-supplied object into the same field on this component.
                yield return new UnitWeaponCatalog.AssetReference { Key = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + memberName, Asset = asset, Owner = component, Replace = clone => field.SetValue(component, clone) };
            }
        }
        /// <summary>
        /// An asset counts as external when it carries no Unit component and lies either outside
        /// root's hierarchy or under a template marker inside it.
        /// </summary>
        private static bool IsExternalReference(GameObject root, GameObject asset) { return asset != null && asset.GetComponent<Unit>() == null && (!asset.transform.IsChildOf(root.transform) || InsideTemplate(root.transform, asset.transform)); }
        private static bool InsideTemplate(Transform root, Transform node) {
            // Checks node and each parent up to, but not including, root, so a marker on root
            // itself does not count. A node outside root's hierarchy is checked up to its topmost
            // ancestor.
            for (; node != null && node != root; node = node.parent) if (node.GetComponent<AbilityTemplateMarker>() != null) return true;
            return false;
        }
    }
}
