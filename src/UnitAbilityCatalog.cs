/*
 * Builds the list of editable ability settings for a unit's ability object; the editor then reads
 * and writes each entry through its Read and Write delegates. A static table of specs is filled
 * once by the static constructor through Define, and it maps component type names to a member, label,
 * hint, category and range. Scan walks every component under a root and matches specs against each
 * type in the component's inheritance chain. It also adds hand-built entries for particular
 * components and event conditions, then follows linked assets recursively. Build runs Scan, drops
 * repeated keys, merges identical-looking entries into one that remembers all their keys, and
 * numbers labels that still repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod {
  /// <summary>
  /// Static, so the spec table and its lookup cache are shared by every scan for as long as the
  /// class is loaded.
  /// </summary>
  internal static class UnitAbilityCatalog {
    /// <summary>
    /// One table row: the simple type name it applies to, the member name handed to
    /// UnitWeaponCatalog.Bind, the editor label and hint, the category, and the default minimum,
    /// maximum and step.
    /// </summary>
    private sealed class Spec { internal string Type, Member, Label, Hint; internal WeaponCategory Category; internal float Min, Max, Step; }
    /// <summary>
    /// Filled only through Define, in call order. Scan emits a component's table entries in this same
    /// order, because SpecsNamed keeps it.
    /// </summary>
    private static readonly List<Spec> Fields = new List<Spec>();
    /// <summary>
    /// Caches per-name lookups. Ordinal keys match type names exactly, including case.
    /// </summary>
    private static readonly Dictionary<string, Spec[]> SpecsByName = new Dictionary<string, Spec[]>(StringComparer.Ordinal);
    /// <summary>
    /// Returns the specs whose Type equals name, building the array on the first request and
    /// reusing it afterwards. The lock lets concurrent scans share the cache. A name with no specs
    /// caches an empty array, so later lookups of unmatched base types cost only a dictionary read.
    /// Rows added through Define after a name was first looked up never appear in that name's cached
    /// array.
    /// </summary>
    private static Spec[] SpecsNamed(string name) {
      lock (SpecsByName) {
        if (!SpecsByName.TryGetValue(name, out Spec[] specs)) SpecsByName[name] = specs = Fields.Where(spec => spec.Type == name).ToArray();
        return specs;
      }
    }
    /// <summary>
    /// Full type name that DropsOnHead compares against. The type is matched by its name string,
    /// not by a type reference.
    /// </summary>
    internal const string RunicHeadDrop = "RunicSpellsScripts.SpawnObjectOnHead";

    /// <summary>
    /// Registers every table row once, before any member of the class is used. Each call passes a
    /// type name, member, label, hint and category, and optionally a min, max and step, which
    /// default to 0, 100000 and 0.1. Several types share a member name such as force or damage.
    /// Their entries stay apart because keys also carry the component path.
    /// </summary>
    static UnitAbilityCatalog() {
      // Single-letter aliases for the five categories, used only to keep the rows below short.
      const WeaponCategory c = WeaponCategory.Combat, f = WeaponCategory.Firing, p = WeaponCategory.Projectiles, e = WeaponCategory.Effects, h = WeaponCategory.Handling;
      Define("ConditionalEvent", "controllableByPlayer", "Use while possessing", "Allow the ability's normal possession input.", f);
      Define("ConditionalEvent", "isStunnable", "Interruptible", "Allow other ability events to temporarily interrupt this ability.", f);
      // A minimum of -1000 lets the editor enter negative multipliers for this movement force.
      Define("DodgeMove", "forceMultiplier", "Movement strength", "Scale the force of this dodge, jump or charge.", h, -1000, 1000);
      // Speed rows start at 0.01, so the editor cannot set zero or negative playback speeds.
      Define("DodgeMove", "animationSpeed", "Movement speed", "Playback speed of the movement; higher values finish sooner.", h, 0.01f, 100);
      Define("DodgeMove", "animationSpeedWhenPositiveCurve", "Forward movement speed", "Playback speed during the positive part of the movement.", h, 0.01f, 100);
      Define("DodgeMove", "divideForceByMass", "Weight affects movement", "Use the native mass adjustment for the movement force.", h);
      Define("BlockMove", "projectilesPerBlock", "Projectiles per block", "Maximum projectiles deflected in one block.", c, 1, 1000, 1);
      Define("BlockMove", "blockPower", "Block power", "Power available to stop or deflect incoming projectiles.", c);
      Define("BlockMove", "blockAngle", "Block angle", "Allowed incoming angle, in degrees.", c, 0, 360, 5);
      Define("BlockMove", "blockMoveImpulse", "Block movement force", "Impulse applied to the blocking body part.", h);
      Define("BlockMove", "reflect", "Reflect projectiles", "Redirect projectiles instead of only stopping them.", c);
      Define("BlockMove", "destoryProjectile", "Destroy blocked projectiles", "Remove projectiles that this block catches.", c);
      Define("BlockMove", "goodReflectChance", "Accurate reflection chance", "Chance from 0 to 1 of reflecting toward the attacker.", c, 0, 1, 0.05f);
      Define("BlockMoveHealth", "maxHealth", "Block durability", "Damage the block can absorb before it needs to recharge.", c, 1, 100000);
      Define("BlockMoveHealth", "rechargeTime", "Block recharge", "Seconds needed to restore the block.", f, 0.01f, 100000);
      Define("Parry", "parryPower", "Parry power", "Strength used to overpower the incoming melee attack.", c);
      Define("Parry", "force", "Parry force", "Force applied to the attacking weapon.", c);
      Define("Riposte", "secondsTilAttack", "Counterattack delay", "Seconds before the riposte attack.", f);
      Define("SpinToWinBehaviour", "spinForce", "Spin strength", "Turning force while the spin ability is active.", h);
      Define("SpinToWinBehaviour", "timeToReachFullSpin", "Spin acceleration time", "Seconds to reach full spin strength.", f, 0.01f, 100000);
      Define("Wings", "flightForce", "Flight lift", "Upward force used to maintain flight.", h);
      Define("Wings", "heightVariance", "Height variation", "Variation in flying height between units.", h);
      Define("Wings", "variationSpeed", "Flight variation speed", "How quickly the flying height varies.", h);
      Define("Wings", "rotationTorque", "Flight turning strength", "Turning force applied during flight.", h);
      Define("BalloonBackPack", "willFlyFor", "Flight duration", "Seconds the backpack remains airborne.", f, 0.05f, 100000);
      Define("BalloonBackPack", "force", "Balloon lift", "Upward force from the backpack.", h);
      Define("BalloonBackPack", "meteorChance", "Meteor dive chance", "Chance from 0 to 1 of the native meteor dive.", h, 0, 1, 0.05f);

      // Count rows use a minimum of 1 and a step of 1, so the editor offers whole numbers from one
      // upwards. Add also forces a step of at least 1 for integer members.
      Define("SpawnObject", "numberToSpawn", "Objects per activation", "Number of shots or objects created by this emitter.", p, 1, 1000, 1);
      Define("SpawnObject", "spread", "Shot spread", "Lower values make the ability's shots more accurate.", p);
      Define("SpawnObject", "timeBetweenSpawns", "Time between shots", "Seconds between objects in one activation.", f, 0.005f, 100000);
      Define("SpawnObject", "waitBeforeFirstSpawn", "Delay first shot", "Wait one shot interval before the first object spawns.", f);
      Define("SpawnObject", "spawnIfUnitDead", "Continue after death", "Let an already started activation finish after its unit dies.", p);
      Define("UnitSpawner", "amountToSpawn", "Units per activation", "Number of units created by this summoning ability.", p, 1, 100, 1);
      Define("UnitSpawner", "spawnDelay", "Summon delay", "Seconds before the summoned unit appears.", f);
      Define("UnitSpawner", "unitInvincibleFor", "Summon protection time", "Seconds of protection after the summoned unit appears.", e);
      Define("UnitSpawner", "addRemoveAfterSecons", "Limit summon lifetime", "Remove summoned units after their configured lifetime.", p);
      Define("UnitSpawner", "time", "Summon lifetime", "Seconds before removing a summon when its lifetime limit is enabled.", p, 0.05f, 100000);
      Define("UnitDontWalkFor", "time", "Stop walking time", "Seconds this ability stops units from walking.", e);
      Define("UnitDontFallForSeconds", "seconds", "Fall protection time", "Seconds the unit stays upright instead of falling over.", f);
      Define("FreezeBody", "freezePosisiton", "Freeze in place", "Lock the body position while frozen.", e);
      Define("FreezeBody", "freezeRotation", "Freeze rotation", "Lock rotation instead; this replaces the position lock.", e);

      Define("DelayEvent", "delay", "Activation delay", "Seconds before this ability event runs.", f);
      Define("DelayEvent", "randomDelay", "Delay variation", "Additional random delay for the event.", f);
      // Scan filters these three CountEvent rows by useRandom, so a given component shows either
      // the fixed seconds row or the random pair, never both.
      Define("CountEvent", "seconds", "Repeat interval", "Seconds between repeated events.", f, 0.005f, 100000);
      Define("CountEvent", "randomMin", "Minimum repeat interval", "Shortest randomized interval between events.", f, 0.005f, 100000);
      Define("CountEvent", "randomMax", "Maximum repeat interval", "Longest randomized interval between events.", f, 0.005f, 100000);
      Define("CountEvent", "failChance", "Skip chance", "Chance from 0 to 1 of skipping a repeated event.", f, 0, 1, 0.05f);
      Define("Counter", "cooldown", "Event cooldown", "Seconds between activations of this counter.", f, 0.005f, 100000);
      Define("Counter", "extraRandomCooldown", "Cooldown variation", "Additional randomized seconds between activations.", f);
      // Damage rows allow negative values. When a member named damage currently reads below zero,
      // Add presents it as a positive healing amount.
      Define("Explosion", "damage", "Area damage", "Base damage dealt by this area effect. Negative values heal.", c, -100000, 100000);
      Define("Explosion", "percentDamage", "Health-based damage", "Native damage fraction based on the target's health.", c, 0, 100);
      Define("Explosion", "radius", "Effect radius", "Radius in metres. The effect's graphics and radius growth scale down or up with this value. Shared graphics follow the first edited area radius.", c, 0.01f, 1000);
      Define("Explosion", "force", "Area knockback", "Force applied by the area effect.", c, -100000, 100000);
      Define("Explosion", "stopAttacksFor", "Attack interruption", "Seconds the area effect prevents the target from attacking.", e);
      Define("Explosion", "ignoreTeamMates", "Protect allies", "Exclude teammates from this area effect.", e);
      Define("VapireBite", "damage", "Bite damage", "Damage dealt by each bite. Negative values reverse the damage.", c, -100000, 100000);
      Define("VapireBite", "bites", "Bites per attack", "Number of bites in one activation.", c, 1, 1000, 1);
      Define("VapireBite", "rate", "Time between bites", "Seconds between bites.", f, 0.01f, 100000);
      Define("VapireBite", "dist", "Bite reach", "Maximum distance from the vampire's head to its target.", c, 0.01f, 100);
      Define("FearEffect", "multiplier", "Fear strength", "Strength of the frightened unit's retreat response.", e);
      Define("FearEffect", "force", "Fear movement force", "Force used to move the frightened unit away.", e);
      Define("SetAttackSpeed", "attackSpeedMultiplier", "Attack speed bonus", "Added to the unit's attack-speed multiplier while this buff is active.", e, -1000, 1000);
      Define("AddMeleeCopy", "triggerChance", "Copy chance", "Chance from 0 to 1 of creating a copy on attack.", p, 0, 1, 0.05f);
      Define("DarkPHand", "throwDmg", "Throw damage", "Damage dealt by the dark hand's throw. Negative values heal.", c, -100000, 100000);
      Define("DarkPHand", "throwForce", "Throw force", "Force used to throw a grabbed target.", h);
      Define("DarkPHand", "throwForceBluntProj", "Projectile throw force", "Force used to throw back a caught blunt projectile.", h);
      Define("DarkPHand", "upForce", "Grab lift", "Upward force while lifting a grabbed target.", h);
      Define("DarkPHand", "exploDelay", "Grab explosion delay", "Delay before the dark hand's explosion.", f);
      Define("SpookySwords", "followSpeed", "Sword follow speed", "How quickly hovering swords return to their positions.", h);
      Define("SpookySwords", "throwSpeed", "Sword launch speed", "Speed of the launched swords.", h);
      Define("SpookySwords", "attackRate", "Sword attack interval", "Seconds between sword attacks before attack-speed scaling.", f, 0.01f, 100000);
      Define("GravityField", "drag", "Pull resistance", "Drag applied to caught units.", e);
      Define("GravityField", "force", "Pull strength", "Force drawing units toward the gravity field.", e, -100000, 100000);
      Define("GravityField", "upMulti", "Upward pull multiplier", "Vertical weighting of the gravity pull.", e, -1000, 1000);
      Define("ProjectileGravityField", "dragToAdd", "Projectile slowing", "Extra drag applied to affected projectiles.", e);
      Define("ProjectileGravityField", "rotAmount", "Projectile deflection", "How strongly the field redirects projectiles.", e);
      Define("StormCloud", "radius", "Lightning hit radius", "Radius used to find lightning targets.", c, 0.01f, 1000);
      Define("StormCloud", "interval", "Lightning interval", "Seconds between lightning strikes.", f, 0.01f, 100000);
      Define("StormCloud", "cloudRadius", "Storm coverage", "Radius covered by the cloud's random strikes. Cloud graphics resize with the coverage.", c, 0.01f, 1000);
      Define("StormCloud", "stormHeight", "Storm height", "Height of the cloud above the strike position.", h);
      Define("ProjectileHit", "damage", "Projectile damage", "Damage dealt by an ability projectile. Negative values heal.", c, -100000, 100000);
      Define("ProjectileHit", "force", "Projectile knockback", "Force delivered by an ability projectile.", c, -100000, 100000);
      Define("ProjectileHit", "allowedHits", "Projectile hit count", "Hits allowed before the projectile expires.", p, 1, 1000, 1);
      // Dotted members such as selfImpulse.z are passed unchanged to UnitWeaponCatalog.Bind. If
      // Bind returns null for a row, that row is skipped.
      Define("MoveTransform", "selfImpulse.z", "Projectile speed", "Forward launch speed of this ability's projectile.", p, -100000, 100000);
      Define("MoveTransform", "worldImpulse.y", "Upward launch speed", "Additional launch speed in world space.", p, -100000, 100000);
      Define("MoveTransform", "gravity", "Projectile gravity", "Gravity applied to the ability's projectile.", p, -10000, 10000);
      Define("MoveTransform", "drag", "Projectile drag", "Resistance applied while the projectile travels.", p);
      Define("CollisionWeapon", "damage", "Contact damage", "Damage caused by an ability's collision attack. Negative values heal.", c, -100000, 100000);
      Define("CollisionWeapon", "cooldown", "Contact hit interval", "Seconds between collision hits.", f, 0.005f, 100000);
      Define("CollisionWeapon", "onImpactForce", "Contact knockback", "Additional force applied on collision.", c, -100000, 100000);
      Define("DamageOverTimeEffect", "damagePerStack", "Damage per stack", "Damage added by each application of this effect. Negative values heal over time.", e, -100000, 100000);
      Define("DamageOverTimeEffect", "effectDuration", "Damage effect duration", "Number of native effect cycles. Increasing this extends the effect and can increase total damage or healing.", e, 0.01f, 100000);
      Define("DamageOverTimeEffect", "forcePerStack", "Knockback per stack", "Force added by each damage-effect stack.", e, -100000, 100000);
      Define("RemoveAfterSeconds", "seconds", "Effect lifetime", "Seconds before this effect, area or summoned object disappears. Domains and zones end sooner or last longer.", f, 0.01f, 3600);

      Define("MeleeWeaponStick", "time", "Grab time", "Seconds a grabbing attack holds on to its target.", e, 0, 3600);
      Define("MeleeWeaponStick", "breakForce", "Grab break force", "Force needed to tear the target free from the grab.", e);
      Define("AddCollisionEventToUnit", "cd", "Body hit interval", "Seconds between hits from the unit's own body while this ability is active.", f, 0, 3600);
      Define("AddCollisionEventToUnit", "impactMultiplier", "Body hit strength", "Multiplier for the impact of those body hits.", c, 0, 1000);
      Define("MoveTransformMissile", "force", "Homing strength", "How hard the projectile steers toward its target.", p, -100000, 100000);
      Define("MoveTransformMissile", "drag", "Homing drag", "Resistance while the projectile steers; higher values make tighter, slower turns.", p);
      Define("AimForRandomTarget", "radius", "Target search radius", "Distance within which the projectile picks a random target.", p, 0, 1000);
      // PullStick force has a much wider range and a step of 1000, unlike the other force rows.
      Define("PullStick", "force", "Pull strength", "Force that drags a caught unit toward the caster.", e, -1e9f, 1e9f, 1000);
      Define("DealDamageToParentUnit", "dmg", "Direct damage", "Damage dealt straight to the affected unit. Negative values heal.", e, -100000, 100000);
      Define("StunEffect", "damage", "Stun damage", "Damage dealt by the stun effect. Negative values heal.", e, -100000, 100000);
      Define("StunEffect", "stunTime", "Stun duration", "Seconds the target remains stunned.", e);
      Define("StunEffect", "stunDelay", "Stun delay", "Seconds before the stun takes effect.", f);
      Define("StunEffect", "force", "Stun knockback", "Force delivered with the stun.", e, -100000, 100000);
      Define("StunEffect", "forceUp", "Stun upward force", "Additional vertical knockback.", e, -100000, 100000);
      Define("Effect_IceArrow", "effectAmount", "Freeze strength", "Freezing added by each application.", e);
      Define("Effect_IceArrow", "dragPerAmount", "Freeze slowing", "Drag added per unit of freezing.", e);
      Define("Effect_IceArrow", "removeDragSpeed", "Freeze recovery", "How quickly the target recovers from freezing.", e, 0.01f, 100000);
      // These rows reuse the copyDuration and copyTriggerChance member names that Scan also
      // attaches to AddMeleeCopy as hand-built entries.
      Define("MeleeWeaponCopySelf", "copyDuration", "Copy lifetime", "Seconds each copy remains alive.", p, 0.05f, 100000);
      Define("MeleeWeaponCopySelf", "copyTriggerChance", "Copy's copy chance", "Chance from 0 to 1 that a summoned copy makes another copy.", p, 0, 1, 0.05f);
    }

    /// <summary>
    /// Maps categories to editor headings: Firing becomes TIMING, Projectiles becomes SPAWNING and
    /// Handling becomes MOVEMENT. Any other category uses its upper-cased enum name, for example
    /// Combat becomes COMBAT.
    /// </summary>
    internal static string CategoryName(WeaponCategory category) => category switch {
      WeaponCategory.Firing => "TIMING", WeaponCategory.Projectiles => "SPAWNING",
      WeaponCategory.Handling => "MOVEMENT", _ => category.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// Produces the final editor list for one ability root. Entries are merged and relabelled, but
    /// their Read and Write delegates are kept from Scan.
    /// </summary>
    internal static List<WeaponParameter> Build(UnityEngine.GameObject root) {
      // A root carrying SpawnerAbilityBehaviour is listed by SpawnerAbilityCatalog instead, and
      // none of the grouping below runs for it.
      if (root != null && root.GetComponent<SpawnerAbilityBehaviour>() != null) return SpawnerAbilityCatalog.Build();
      // Scans with prefix a, following references from depth 0. The first grouping keeps only the
      // first entry for each key. The remaining entries are then grouped by label, category, kind,
      // current value, minimum and maximum, with a missing Read counting as 0. Values are read
      // once here, so two entries merge only if they are equal at build time.
      List<WeaponParameter> result = Scan(root, "a", true, 0)
        .GroupBy(parameter => parameter.Key).Select(group => group.First())
        .GroupBy(parameter => (parameter.Label, parameter.Category, parameter.Kind,
          parameter.Read?.Invoke() ?? 0f, parameter.Min, parameter.Max))
        .Select(group => {
          // The group's first entry stands for the whole group, and LinkedKeys lists every key in
          // it, its own included. For example, three emitters with numberToSpawn 3 and the same
          // range become one entry with three linked keys, whose hint ends with Shared by 3
          // matching parts. A group of one gets only its own key and no extra hint.
          WeaponParameter first = group.First(); WeaponParameter[] parts = group.ToArray();
          first.LinkedKeys = parts.Select(part => part.Key).ToArray();
          if (parts.Length > 1) first.Hint += " Shared by " + parts.Length + " matching parts.";
          return first;
        }).ToList();
      // Labels that still repeat after merging are numbered in list order. Two Area damage entries
      // with different values become Area damage (1) and Area damage (2). This has to run after
      // merging, because labels numbered earlier would differ and identical entries could no
      // longer merge.
      foreach (IGrouping<string, WeaponParameter> duplicates in result
        .GroupBy(parameter => parameter.Label).Where(group => group.Count() > 1)) {
        int index = 0;
        foreach (WeaponParameter parameter in duplicates) parameter.Label += " (" + (++index) + ")";
      }
      return result;
    }

    /// <summary>
    /// Collects entries for root's components, and for linked assets when references is true. Each
    /// key starts with prefix, a colon and the component path. depth counts reference hops, and
    /// ancestors holds the instance IDs of objects on the current chain.
    /// </summary>
    internal static List<WeaponParameter> Scan(UnityEngine.GameObject root, string prefix,
        bool references = false, int depth = 0, HashSet<int> ancestors = null) {
      List<WeaponParameter> result = new List<WeaponParameter>();
      // Beyond depth 3 nothing is collected, which allows four levels counting the root.
      // Root-level stats are added before the ancestor check below.
      if (root == null || depth > 3) return result; TechnicalAbilityStats.Root(result, root, prefix);
      // The ancestor set is copied rather than shared, so sibling branches do not see each other's
      // visits. An asset linked from two places is therefore scanned under each key. An asset that
      // links back to one of its own ancestors stops at the next check.
      ancestors = ancestors == null ? new HashSet<int>() : new HashSet<int>(ancestors);
      if (!ancestors.Add(root.GetInstanceID())) return result;
      var poof = root.GetComponent<AssassinPoofEffect>();
      // When the personal teleport override applies to this root's poof component, the loop below
      // skips its ConditionalEvent and DelayEvent components. The poof's hand-built entries then
      // describe its timing.
      bool personalPoof = AssassinPoofCompatibility.PersonalOverrideEnabled && AssassinPoofCompatibility.IsNativeAssassinPoof(poof);
      // Includes inactive children. Null components and SyncProjectileEffect components are
      // skipped. Anything inside a template marker under root is also skipped here; such subtrees
      // are only reached as references.
      foreach (Component component in root.GetComponentsInChildren<Component>(true)) {
        if (component == null || component is TFBGames.SyncProjectileEffect) continue;
        if (InsideTemplate(root.transform, component.transform)) continue;
        if (personalPoof && (component is ConditionalEvent || component is DelayEvent)) continue;
        // The path makes each component's keys distinct within a scan, so identical members on
        // different parts stay separate until Build merges them.
        string path = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component);
        TechnicalAbilityStats.Component(result, component, path);
        // Walks from the runtime type up through its base types, stopping before MonoBehaviour. A
        // subclass therefore also receives the rows registered under its base class names.
        for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
          foreach (Spec spec in SpecsNamed(type.Name)) {
            // With useRandom on, the fixed seconds row is skipped. With it off, randomMin and
            // randomMax are skipped instead.
            if (component is CountEvent count && ((spec.Member == "seconds" && count.useRandom)
              || ((spec.Member == "randomMin" || spec.Member == "randomMax") && !count.useRandom))) continue;
            Add(result, component, spec.Member, path + "/" + spec.Member,
              spec.Label, spec.Hint, spec.Category, spec.Min, spec.Max, spec.Step);
          }
        // Rows supplied by ModComponentSpecs for this component follow the table rows.
        result.AddRange(ModComponentSpecs.Collect(component, path));
        if (component is ConditionalEvent owner) Conditions(result, owner, path);
        // Shown only for DodgeMove components that HeadbuttMotionState supports. Its fixed
        // starting value is 100, the top of its 0 to 100 range.
        if (component is DodgeMove headbuttMove && HeadbuttMotionState.Supports(headbuttMove))
          Custom(result, path + "/headbuttAccuracy", "Headbutt accuracy",
            "Aim assistance from 0 to 100: track and lead the target during the strike. Physical contact is still required.",
            WeaponCategory.Handling, 100f, 0f, 100f, 5f);
        // Offered only when flightCurve has at least one key. A null curve makes the test false,
        // so nothing is added.
        if (component is Wings wings && wings.flightCurve?.length > 0)
          CurveMultiplier(result, wings, "flightCurve", path + "/flightHeight", "Flight height",
            "Multiplier relative to the ability's normal flying height.", WeaponCategory.Handling);
        // These hand-built entries report fixed starting values of 3 seconds and 0 chance, rather
        // than values read from the component.
        if (component is AddMeleeCopy) {
          Custom(result, path + "/copyDuration", "Copy lifetime", "Seconds each copy remains alive.", WeaponCategory.Projectiles, 3f, 0.05f, 3600f, 0.1f);
          Custom(result, path + "/copyTriggerChance", "Copy's copy chance", "Chance from 0 to 1 that a copy makes another copy.", WeaponCategory.Projectiles, 0f, 0f, 1f, 0.05f);
        }
        // The component gets four hand-built entries with fixed starting values: 5 reach, a 250
        // health limit, 1000 damage and a 10 second recharge.
        if (component is ReaperWings) {
          Custom(result, path + "/grabRange", "Grab reach", "Maximum distance at which an arm can grab its target.", WeaponCategory.Combat, 5f, 0.1f, 100f, 0.1f);
          Custom(result, path + "/targetHealthLimit", "Maximum target health", "Only grab targets whose maximum health is at or below this limit.", WeaponCategory.Combat, 250f, 1f, 100000f, 25f);
          Custom(result, path + "/grabDamage", "Grab damage", "Damage applied on each physics tick while the arm holds a living target. Negative values heal.", WeaponCategory.Combat, 1000f, -100000f, 100000f, 25f);
          Custom(result, path + "/armCooldown", "Arm recharge", "Seconds before the same arm can grab again.", WeaponCategory.Firing, 10f, 0.05f, 3600f, 0.25f);
        }
        if (component is UnitDontTakeDamageForSeconds protection)
          Protection(result, protection, path);
        if (component is FearEffect)
          Custom(result, path + "/fearDuration", "Fear duration", "Seconds of the native retreat effect.", WeaponCategory.Effects, 3.5f, 0.05f, 3600f, 0.25f);
        // Under the personal override, five hand-built entries with fixed defaults describe the
        // teleport. Otherwise the component's native members are bound directly. The activation
        // delay starts at 0.28 seconds in the personal case and at 1 second otherwise.
        if (component is AssassinPoofEffect poofBehaviour) {
          bool personal = AssassinPoofCompatibility.PersonalOverrideEnabled && AssassinPoofCompatibility.IsNativeAssassinPoof(poofBehaviour);
          Custom(result, path + "/activationDelay", "Teleport activation delay", "Seconds before the automatic teleport; the ability remains a single use.", WeaponCategory.Firing, personal ? 0.28f : 1f, 0f, 3600f, 0.05f);
          if (personal) {
            Custom(result, path + "/moveDelay", "Poof delay", "Seconds between the visual poof and the teleport.", WeaponCategory.Firing, 0.015f, 0f, 60f, 0.005f);
            Custom(result, path + "/distanceFromUnit", "Landing distance", "Preferred minimum distance from the target; body clearance still applies.", WeaponCategory.Handling, 2f, 0f, 100f, 0.25f);
            Custom(result, path + "/searchWidth", "Landing spread", "Width of the normal search around the target. A wider fallback checks cramped areas.", WeaponCategory.Handling, 3.5f, 0f, 100f, 0.25f);
            Custom(result, path + "/backlinePercent", "Backline target pool", "Prefer a random target from this percentage of the furthest enemies.", WeaponCategory.Combat, 40f, 1f, 100f, 5f);
          } else {
            // The unitTarget and useRandom calls pass no range. Add sets their maximum from the
            // choice count, or to 1 for a toggle.
            Add(result, poofBehaviour, "moveDelay", path + "/moveDelay", "Poof delay", "Seconds between the poof and the teleport.", WeaponCategory.Firing, 0f, 60f, 0.01f);
            Add(result, poofBehaviour, "distanceFromUnit", path + "/distanceFromUnit", "Landing distance", "Distance past the chosen target.", WeaponCategory.Handling, 0f, 100f, 0.1f);
            Add(result, poofBehaviour, "distanceAboveUnit", path + "/distanceAboveUnit", "Landing height", "Vertical offset above the target.", WeaponCategory.Handling, 0f, 100f, 0.1f);
            Add(result, poofBehaviour, "unitTarget", path + "/unitTarget", "Teleport target", "Choose the closest or furthest enemy.", WeaponCategory.Combat);
            Add(result, poofBehaviour, "useRandom", path + "/useRandom", "Randomize target", "Allow the native teleport to vary its target.", WeaponCategory.Combat);
          }
        }
      }
      // Linked assets are scanned after the root's own components, one level deeper and with the
      // reference key as their prefix, so their entries follow the root's in the list.
      if (references)
        foreach (UnitWeaponCatalog.AssetReference reference in References(root, prefix))
          result.AddRange(Scan(reference.Asset, reference.Key, true, depth + 1, ancestors));
      return result;
    }

    /// <summary>
    /// Exposes protection.seconds as two entries: its sign holds the on or off state and its
    /// magnitude holds the duration. With seconds 2, the toggle reads 1 and the time reads 2.
    /// Switching off writes -2, which reads as toggle 0 and time 2, and switching back on writes 2
    /// again. A zero magnitude is raised to 0.001 when toggling, so seconds 0 switched off becomes
    /// -0.001 and stays negative.
    /// </summary>
    private static void Protection(List<WeaponParameter> result, UnitDontTakeDamageForSeconds protection, string path) {
      result.Add(new WeaponParameter { Key = path + "/invincible", Label = "Invincibility", Kind = WeaponValueKind.Toggle, Category = WeaponCategory.Firing, Hint = "Block incoming damage when this ability triggers. Healing still works.", Min = 0f, Max = 1f, Step = 1f,
        Read = () => protection.seconds < 0f ? 0f : 1f,
        Write = value => protection.seconds = (value >= 0.5f ? 1f : -1f) * Math.Max(Math.Abs(protection.seconds), 0.001f) });
      // Writing a time keeps the current sign. While off, writing 5 stores -5 and writing 0 stores
      // -0.001, so the off state survives. While on, the value is stored as given.
      result.Add(new WeaponParameter { Key = path + "/seconds", Label = "Invincibility time", Category = WeaponCategory.Firing, Hint = "Seconds of damage immunity each time this ability triggers.", Min = 0f, Max = 3600f, Step = 0.1f,
        Read = () => Math.Abs(protection.seconds), Write = value => protection.seconds = protection.seconds < 0f ? -Math.Max(value, 0.001f) : value });
      Add(result, protection, "playOnStart", path + "/playOnStart", "Invincible at spawn", "Also trigger the immunity when the unit appears.", WeaponCategory.Firing);
    }

    /// <summary>
    /// Adds entries for each event of a ConditionalEvent and for each of that event's conditions.
    /// Keys use event0, event1 and condition0, condition1 taken from array positions. A null array
    /// counts as empty, and a null item is skipped, leaving its index unused.
    /// </summary>
    private static void Conditions(List<WeaponParameter> result, ConditionalEvent owner, string path) {
      foreach (var item in (owner.events ?? Array.Empty<ConditionalEventInstance>()).Select((value, index) => new { value, index })) {
        if (item.value == null) continue;
        string eventPath = path + "/event" + item.index;
        Add(result, item.value, "delay", eventPath + "/delay", "Event wind-up", "Seconds between meeting the trigger and activating this event.", WeaponCategory.Firing, 0f, 3600f, 0.1f);
        Add(result, item.value, "stopWeaponAttacksFor", eventPath + "/stopWeaponAttacksFor", "Weapon pause", "Seconds this event prevents normal weapon attacks.", WeaponCategory.Firing, 0f, 3600f, 0.1f);
        foreach (var condition in (item.value.conditions ?? Array.Empty<EventCondition>()).Select((value, index) => new { value, index })) {
          EventCondition value = condition.value; if (value == null) continue;
          // Only the listed condition types get an entry; any other type maps to null and is
          // skipped. Chance and ChancePerSecond share the same label.
          string conditionPath = eventPath + "/condition" + condition.index, label = value.conditionType switch {
            EventCondition.ConditionType.AbilityCooldown => "Ability cooldown",
            EventCondition.ConditionType.DistanceToTarget => "Trigger distance",
            EventCondition.ConditionType.AngleToTarget => "Trigger angle",
            EventCondition.ConditionType.TargetHealthAmountBelow => "Target health threshold",
            EventCondition.ConditionType.HealthOfAbilityUnitBelow => "Own health threshold",
            EventCondition.ConditionType.AmountOfDamageDealthBelow => "Damage dealt threshold",
            EventCondition.ConditionType.Chance or EventCondition.ConditionType.ChancePerSecond => "Activation chance",
            _ => null
          }; if (label == null) continue;
          // Chance and own-health thresholds are fractions capped at 1, per-second chance is
          // capped at 100, and every other type at 100000. The step becomes 0.05 when the cap is
          // 1. Add still widens the range if the current value lies outside it.
          float max = value.conditionType == EventCondition.ConditionType.Chance
            || value.conditionType == EventCondition.ConditionType.HealthOfAbilityUnitBelow ? 1
            : value.conditionType == EventCondition.ConditionType.ChancePerSecond ? 100 : 100000;
          // Other thresholds name the native value type in lower case. A distance using
          // AddWeaponRange additionally notes that the weapon range is added to it.
          string conditionHint = value.conditionType == EventCondition.ConditionType.AbilityCooldown
            ? "Seconds between activations."
            : value.conditionType == EventCondition.ConditionType.Chance
            ? "Activation probability from 0 to 1."
            : value.conditionType == EventCondition.ConditionType.ChancePerSecond
            ? "Activation probability per second; values above 1 can trigger more often."
            : value.conditionType == EventCondition.ConditionType.HealthOfAbilityUnitBelow
            ? "Activate at or below this fraction of the unit's remaining health, from 0 to 1."
            : "Native " + value.valueType.ToString().ToLowerInvariant() + " threshold" +
              (value.conditionType == EventCondition.ConditionType.DistanceToTarget &&
               value.rangeType == EventCondition.RangeType.AddWeaponRange ? "; added to the unit's weapon range." : ".");
          Add(result, value, "value", conditionPath + "/value", label,
            conditionHint,
            value.conditionType == EventCondition.ConditionType.AbilityCooldown ? WeaponCategory.Firing : WeaponCategory.Combat,
            0f, max, max == 1 ? 0.05f : 0.1f);
          // Only cooldown conditions get the extra variation and start-on-cooldown entries, both
          // under the same condition key.
          if (value.conditionType == EventCondition.ConditionType.AbilityCooldown) {
            Add(result, value, "extraRandomCooldown", conditionPath + "/extraRandomCooldown", "Cooldown variation", "Additional random seconds added to each cooldown.", WeaponCategory.Firing, 0f, 3600f, 0.1f);
            Add(result, value, "startOnCD", conditionPath + "/startOnCD", "Start on cooldown", "Wait for the initial cooldown before the first activation.", WeaponCategory.Firing);
          }
        }
      }
    }

    /// <summary>
    /// Binds member on target through UnitWeaponCatalog.Bind, then fills in the key, texts and
    /// range. A null binding or a text value adds nothing. Toggles get a maximum of 1, and choices
    /// get one less than their choice count, for example 2 for three choices; max is ignored for
    /// both. Integer values get a step of at least 1.
    /// </summary>
    private static void Add(List<WeaponParameter> result, object target, string member, string key,
        string label, string hint, WeaponCategory category, float min = 0f, float max = 100000f, float step = 0.1f) {
      WeaponParameter parameter = UnitWeaponCatalog.Bind(target, member);
      if (parameter == null || parameter.Kind == WeaponValueKind.Text) return;
      parameter.Key = key; parameter.Label = label; parameter.Hint = hint; parameter.Category = category;
      parameter.Min = min;
      parameter.Max = parameter.Kind == WeaponValueKind.Toggle ? 1 : parameter.Kind == WeaponValueKind.Choice ? parameter.Choices.Length - 1 : max;
      parameter.Step = parameter.Integer ? Math.Max(1f, step) : step;
      // A member named exactly damage that reads below zero is shown as healing. With damage -50,
      // Read returns 50, and writing 30 stores -30. The test uses the value at scan time, so a
      // later sign change does not relabel the entry. Members named dmg or throwDmg are never
      // flipped.
      if (member == "damage" && parameter.Read() < 0f) {
        Func<float> read = parameter.Read; Action<float> write = parameter.Write;
        parameter.Read = () => -read(); parameter.Write = value => write(-value);
        parameter.Label = "Healing amount";
        parameter.Hint = "Health restored by this ability effect. Negative values deal damage instead.";
      }
      // Widens the range to hold the current value when it lies outside. For example, max 100000
      // becomes 150000 for a value of 150000. A value that FormationMember.Finite rejects leaves
      // the range as set.
      float value = parameter.Read();
      if (FormationMember.Finite(value)) { parameter.Min = Math.Min(parameter.Min, value); parameter.Max = Math.Max(parameter.Max, value); }
      result.Add(parameter);
    }

    /// <summary>
    /// Builds an entry not bound to any member. Read always returns original, the value given when
    /// the entry was created.
    /// </summary>
    private static void Custom(List<WeaponParameter> result, string key, string label,
        string hint, WeaponCategory category, float original, float min, float max, float step = 0.1f) {
      result.Add(new WeaponParameter {
        Key = key, Label = label, Hint = hint, Category = category, Min = min, Max = max, Step = step,
        Read = () => original
      });
    }

    /// <summary>
    /// Shows an AnimationCurve field as a multiplier. The curve is captured at scan time, and every
    /// write rescales that captured curve from 1 to the new value, so writes do not compound:
    /// writing 2 and then 3 leaves a curve three times the captured one, not six times. Read always
    /// returns 1. GetField is called with the name alone, so only public instance fields are found.
    /// </summary>
    private static void CurveMultiplier(List<WeaponParameter> result, Component component,
        string member, string key, string label, string hint, WeaponCategory category) {
      FieldInfo field = component.GetType().GetField(member);
      AnimationCurve original = (AnimationCurve)field.GetValue(component);
      result.Add(new WeaponParameter {
        Key = key, Label = label, Hint = hint, Category = category, Min = 0.01f, Max = 100f, Step = 0.1f,
        Read = () => 1f, Write = value => field.SetValue(component,
          UnitWeaponCatalog.RescaleCurve(original, 1f, value))
      });
    }

    /// <summary>
    /// Yields the linked assets that Scan follows, and yields nothing for a null root. It first
    /// passes on references from UnitWeaponCatalog.References whose owner lies outside any
    /// template. It then reads objectToSpawn on SpawnObject and on the head-drop component, and
    /// sourceSword on SpookySwords. Every asset must pass IsExternalReference.
    /// </summary>
    internal static IEnumerable<UnitWeaponCatalog.AssetReference> References(
        UnityEngine.GameObject root, string prefix) {
      if (root == null) yield break;
      foreach (UnitWeaponCatalog.AssetReference reference in UnitWeaponCatalog.References(root, prefix)) {
        if (reference.Owner != null && !InsideTemplate(root.transform, reference.Owner.transform)
          && IsExternalReference(root, reference.Asset)) yield return reference;
      }
      foreach (Component component in root.GetComponentsInChildren<Component>(true)) {
        if (component == null || InsideTemplate(root.transform, component.transform)) continue;
        // Components of any other type have no member to read and are skipped.
        string member = component is SpawnObject ? "objectToSpawn"
          : component is SpookySwords ? "sourceSword" : DropsOnHead(component) ? "objectToSpawn" : null;
        if (member == null) continue;
        FieldInfo field = component.GetType().GetField(member);
        GameObject asset = field?.GetValue(component) as GameObject;
        if (asset == null || !IsExternalReference(root, asset)) continue;
        // A SpawnObject asset must also lie under root. Together with IsExternalReference, this
        // means it is followed only when it sits inside a template under root. Assets held by the
        // other members may lie anywhere outside root.
        if (component is SpawnObject && !asset.transform.IsChildOf(root.transform)) continue;
        // The key joins the prefix, component path and member name. Replace writes a clone back
        // into the same field of the same component.
        yield return new UnitWeaponCatalog.AssetReference {
          Key = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + member,
          Asset = asset, Owner = component, Replace = clone => field.SetValue(component, clone)
        };
      }
    }

    /// <summary>
    /// Requires both the full type name and the assembly's simple name to match, so a same-named
    /// type from another assembly does not count.
    /// </summary>
    internal static bool DropsOnHead(Component component) {
      Type type = component.GetType();
      return type.FullName == RunicHeadDrop && type.Assembly.GetName().Name == "RunicSpells";
    }

    /// <summary>
    /// An asset is followed only when it has no Unit component and lies either outside root or
    /// inside a template under root. A null asset is never followed.
    /// </summary>
    private static bool IsExternalReference(UnityEngine.GameObject root, UnityEngine.GameObject asset) {
      return asset != null && asset.GetComponent<Landfall.TABS.Unit>() == null &&
        (!asset.transform.IsChildOf(root.transform) || InsideTemplate(root.transform, asset.transform));
    }

    /// <summary>
    /// Walks up from node through its parents until it reaches root, and reports whether any node
    /// on the way has an AbilityTemplateMarker; node itself is checked, root is not. If node is not
    /// under root, the walk continues to the top of its hierarchy.
    /// </summary>
    private static bool InsideTemplate(UnityEngine.Transform root, UnityEngine.Transform node) {
      for (; node != null && node != root; node = node.parent)
        if (node.GetComponent<AbilityTemplateMarker>() != null) return true;
      return false;
    }

    /// <summary>
    /// Appends one row with the same defaults as Add: min 0, max 100000 and step 0.1. Because it is
    /// internal, rows can also be added from outside the class.
    /// </summary>
    internal static void Define(string type, string member, string label, string hint, WeaponCategory category,
      float min = 0, float max = 100000, float step = 0.1f) => Fields.Add(new Spec {
        Type = type, Member = member, Label = label, Hint = hint, Category = category, Min = min, Max = max, Step = step
      });
  }
}
