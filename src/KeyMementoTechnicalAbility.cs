/*
 * Harmony hooks into an already loaded TechnicalItems assembly let per-member values change thrown
 * melee copies, homing projectiles, weapon-swap thresholds, fused rider health, melee stick
 * settings, delay events and blink or disarm trigger chances. The values come from the nearest
 * AbilityValueSource above the component. A member counts as set only when that source's keys hold
 * the component path plus "/" plus the member name, which is the key TechnicalAbilityStats gives
 * each editor row. TechnicalHomingProfile carries homing values from the copying behaviour onto
 * the copied projectile and applies them on Start and on every enable. Separate patches skip null
 * weapons in SetWeapon and scale each newly assigned hand weapon once by the blueprint
 * multipliers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Technical Items ability and equipment behavior.
    /// </summary>
    internal static class TechnicalAbilityRuntime
    {
        /// <summary>
        /// Holds one trigger chance; it is a class because ConditionalWeakTable needs
        /// reference-type values.
        /// </summary>
        private sealed class Chance { internal float Value; }

        /// <summary>
        /// Weakly keyed by BlinkDagger or MeleeWeaponDissarm components, so entries go away with
        /// the component; a component with no entry keeps its native behavior in ChancePrefix.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, Chance> Chances = new();
        /// <summary>
        /// Caches reflection lookups by concrete type and field name, including null results, so a
        /// missing field is searched for only once per type.
        /// </summary>
        private static readonly Dictionary<(Type Type, string Name), FieldInfo?> Fields = new();
        /// <summary>
        /// Set only after the TechnicalItems assembly is found, so a call made before it loads
        /// returns early and a later call can still install.
        /// </summary>
        private static bool _installed;

        private static FieldInfo? Field(Component component, string name)
        {
            (Type, string) key = (component.GetType(), name);
            if (!Fields.TryGetValue(key, out FieldInfo? field))
            {
                Fields.Add(key, field = AccessTools.Field(key.Item1, name));
            }
            return field;
        }

        /// <summary>
        /// Patches TechnicalItems types by name through the local helper, where a missing method
        /// only logs a warning. The BlinkDagger and MeleeWeaponDissarm prefixes are patched on the
        /// game types themselves.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (_installed)
            {
                return;
            }
            // Only assemblies already loaded are checked, and the simple name must match exactly.
            Assembly? assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "TechnicalItems");
            if (assembly is null)
            {
                return;
            }
            _installed = true;
            int count = 0;
            // Resolves "TIComponents." + type and patches it with this class's methods named by
            // prefix or postfix; count tallies successful hooks for the final log line.
            void Install(string type, string method, string? prefix = null, string? postfix = null)
            {
                // DeclaredMethod only finds a method declared on that exact type, not one
                // inherited from a base class.
                MethodInfo? original = AccessTools.DeclaredMethod(assembly.GetType("TIComponents." + type), method);
                if (original is null)
                {
                    BetterTracingPlugin.LogPluginWarning($"TI settings: optional hook unavailable: {type}.{method}");
                    return;
                }
                harmony.Patch(original,
                    prefix is null ? null : new HarmonyMethod(typeof(TechnicalAbilityRuntime), prefix),
                    postfix is null ? null : new HarmonyMethod(typeof(TechnicalAbilityRuntime), postfix));
                ++count;
            }
            // A postfix on Start, so profile values overwrite whatever the homing behaviour's own
            // Start set.
            Install("HomingProjCustomizedBehaviour", "Start", postfix: nameof(HomingStarted));
            foreach (string type in new[] { "ChangeWeaponProjectileHomingBehaviour", "ChangeAbilityProjectileHomingBehaviour", "ThrowMeleeWeaponBehaviour" })
            {
                // The GameObject returned by MakeTempCopy reaches ProjectileCopied as __result.
                Install(type, "MakeTempCopy", postfix: nameof(ProjectileCopied));
            }
            foreach (string type in new[] { "SwapDistanceBaseBehaviour", "SwapDistanceHalfBehaviour" })
            {
                // A prefix, so SwapUpdate can stand in for the native Update entirely.
                Install(type, "Update", prefix: nameof(SwapUpdate));
            }
            Install("FusionMechanicBehaviour", "Spawn", postfix: nameof(FusionSpawned));
            foreach (string type in new[] { "MeleeAddStickBehaviour", "AddMeleeBlinkBehaviour", "AddMeleeDissarmBehaviour", "NullifyAllDelayBehaviour" })
            {
                Install(type, "Start", postfix: nameof(Started));
            }
            // ChancePrefix returning false skips DoEffect, so the blink or disarm effect does not
            // happen on that call.
            harmony.Patch(AccessTools.Method(typeof(BlinkDagger), nameof(BlinkDagger.DoEffect)), prefix: new HarmonyMethod(typeof(TechnicalAbilityRuntime), nameof(ChancePrefix)));
            harmony.Patch(AccessTools.Method(typeof(MeleeWeaponDissarm), nameof(MeleeWeaponDissarm.DoEffect)), prefix: new HarmonyMethod(typeof(TechnicalAbilityRuntime), nameof(ChancePrefix)));
            BetterTracingPlugin.LogPluginInfo($"Optional Technical Items ability settings enabled ({count} TI hooks).");
        }

        /// <summary>
        /// Walks from the component's own transform up through its parents and returns the first
        /// AbilityValueSource found, so the nearest source wins; a null component or no source
        /// gives null.
        /// </summary>
        private static AbilityValueSource? Source(Component component)
        {
            for (Transform? transform = component?.transform; transform != null; transform = transform.parent)
            {
                if (transform.GetComponent<AbilityValueSource>() is AbilityValueSource source)
                {
                    return source;
                }
            }
            return null;
        }

        internal static bool Has(Component component, string member)
        {
            AbilityValueSource? source = Source(component);
            // True only when the keys array holds the exact string built from ComponentPath, "/"
            // and the member; a source without keys gives false.
            return source?.keys is not null && Array.IndexOf(source.keys, UnitWeaponCatalog.ComponentPath(source.transform, component) + "/" + member) >= 0;
        }
        /// <summary>
        /// Callers pass either the field's current value or a neutral default, such as 1 for
        /// multipliers, as original.
        /// </summary>
        internal static float Number(Component component, string member, float original) => UnitAbilityRuntime.Number(component, member, original);

        /// <summary>
        /// Does nothing unless a copy was made and a keyed ability source sits above the behaviour.
        /// </summary>
        private static void ProjectileCopied(Component __instance, GameObject __result)
        {
            if (__result == null || Source(__instance)?.keys is null)
            {
                return;
            }
            // Thrown melee copies are scaled by multipliers with a neutral default of 1. If
            // throwDamage yields 2, a hit with damage 30 becomes 60.
            if (__instance.GetType().Name == "ThrowMeleeWeaponBehaviour")
            {
                // Passing true includes inactive children, so disabled parts of the copy are
                // scaled too.
                foreach (ProjectileHit projectile in __result.GetComponentsInChildren<ProjectileHit>(true))
                {
                    projectile.damage *= Number(__instance, "throwDamage", 1f);
                    projectile.force *= Number(__instance, "throwKnockback", 1f);
                }
                foreach (MoveTransform move in __result.GetComponentsInChildren<MoveTransform>(true))
                {
                    move.selfImpulse *= Number(__instance, "throwSpeed", 1f);
                }
                // The same size factor scales the root's local scale and every RaycastTrail
                // radius. A size of 0.5 halves a 0.2 radius to 0.1.
                float size = Number(__instance, "throwSize", 1f);
                __result.transform.localScale *= size;
                foreach (RaycastTrail trail in __result.GetComponentsInChildren<RaycastTrail>(true))
                {
                    trail.radius *= size;
                }
                return;
            }
            // For the two homing-changer types, only components on the copy's root GameObject are
            // searched, not its children.
            Component? homing = __result.GetComponents<Component>().FirstOrDefault(c => TechnicalAbilityStats.IsTechnical(c) && c.GetType().Name == "HomingProjCustomizedBehaviour");
            if (homing != null)
            {
                // The profile reads this behaviour's keys now and is applied later, when the
                // copy's homing component starts or is enabled.
                homing.gameObject.AddComponent<TechnicalHomingProfile>().Configure(__instance);
            }
        }

        private static void HomingStarted(Component __instance)
        {
            __instance.GetComponent<TechnicalHomingProfile>()?.Apply(__instance);
        }

        /// <summary>
        /// Returns true, letting the native Update run, only when the threshold member has no key.
        /// Otherwise native Update is skipped, even when the unit, either rig is missing or the
        /// unit is dead.
        /// </summary>
        private static bool SwapUpdate(Component __instance)
        {
            bool half = __instance.GetType().Name == "SwapDistanceHalfBehaviour";
            string member = half ? "swapHealthPercent" : "swapDistance";
            if (!Has(__instance, member))
            {
                return true;
            }

            Landfall.TABS.Unit? unit = Field(__instance, "unit")?.GetValue(__instance) as Landfall.TABS.Unit;
            if (unit?.data?.targetData?.mainRig == null || unit.data.mainRig == null || unit.data.Dead)
            {
                return false;
            }
            // Half type: primary when health ≤ maxHealth × percent / 100; health 40, maxHealth 200
            // and percent 25 give 40 ≤ 50, so true. Base type: primary when the distance between
            // the two main rigs is at most the swap distance. The defaults, 50 and 5, match the
            // editor rows' initial values.
            bool primary = half ? unit.data.health <= unit.data.maxHealth * Number(__instance, member, 50f) / 100f : Vector3.Distance(unit.data.mainRig.position, unit.data.targetData.mainRig.position) <= Number(__instance, member, 5f);
            FieldInfo? swapped = Field(__instance, "swapped");
            // WeaponSwap is called and swapped updated only when the state flips, so the swap is
            // not repeated each frame; with no swapped field, no swap happens.
            if (swapped is not null && primary != (bool)swapped.GetValue(__instance))
            {
                AccessTools.Method(__instance.GetType(), "WeaponSwap").Invoke(__instance, new object[] { primary });
                swapped.SetValue(__instance, primary);
            }
            return false;
        }

        /// <summary>
        /// Scales both health and maxHealth of the spawned unit so their ratio holds; a factor of
        /// 1.5 turns 400/400 into 600/600.
        /// </summary>
        private static void FusionSpawned(Component __instance, Landfall.TABS.Unit __result)
        {
            if (__result?.data == null || !Has(__instance, "fusionHealth"))
            {
                return;
            }
            float health = Number(__instance, "fusionHealth", 1f);
            __result.data.health *= health;
            __result.data.maxHealth *= health;
        }

        /// <summary>
        /// With no entry, or a chance of 1 or more, the effect runs. At 0 or below it never runs.
        /// In between it runs when Random.value falls below the chance, so 0.25 passes about a
        /// quarter of the time.
        /// </summary>
        private static bool ChancePrefix(Component __instance)
        {
            return !Chances.TryGetValue(__instance, out Chance? chance) || chance.Value >= 1f || chance.Value > 0f && UnityEngine.Random.value < chance.Value;
        }

        /// <summary>
        /// A postfix on Start of four TI types; it needs both a keyed ability source and a Unit on
        /// this object or a parent.
        /// </summary>
        private static void Started(Component __instance)
        {
            if (Source(__instance)?.keys is null) return;
            Landfall.TABS.Unit? unit = __instance.GetComponentInParent<Landfall.TABS.Unit>();
            if (unit == null) return;
            string type = __instance.GetType().Name;
            if (type == "NullifyAllDelayBehaviour")
            {
                // Every DelayEvent under the unit, inactive ones included, gets the replacement
                // values, with its current values as fallbacks.
                foreach (DelayEvent delay in unit.GetComponentsInChildren<DelayEvent>(true))
                {
                    delay.delay = Number(__instance, "eventDelay", delay.delay);
                    delay.randomDelay = Number(__instance, "eventRandomDelay", delay.randomDelay);
                    // Sets originalDelay, when that field exists, to the new delay, so the stored
                    // original matches the replacement.
                    AccessTools.Field(typeof(DelayEvent), "originalDelay")?.SetValue(delay, delay.delay);
                }
                return;
            }
            // Each melee weapon of the unit is visited; the stick branch only edits a
            // MeleeWeaponStick already on the weapon.
            foreach (MeleeWeapon weapon in unit.GetComponentsInChildren<MeleeWeapon>(true))
            {
                if (type == "MeleeAddStickBehaviour")
                {
                    if (weapon.GetComponent<MeleeWeaponStick>() is MeleeWeaponStick stick)
                    {
                        stick.time = Number(__instance, "stickDuration", stick.time);
                        stick.breakForce = Number(__instance, "stickBreakForce", stick.breakForce);
                        stick.downwardsForceOnStuckRig = Number(__instance, "stickPull", stick.downwardsForceOnStuckRig);
                        // The toggle travels as a number, with the current flag passed as 1 or 0;
                        // any nonzero result means walking backward.
                        stick.walkBackwardsWhenStuck = Number(__instance, "stickWalkBack", stick.walkBackwardsWhenStuck ? 1f : 0f) != 0f;
                    }
                }
                else if (Has(__instance, "triggerChance"))
                {
                    // Only the last BlinkDagger or MeleeWeaponDissarm on the weapon gets the
                    // chance; any earlier ones keep native behavior.
                    Component? ownComponent = type == "AddMeleeBlinkBehaviour" ? weapon.GetComponents<BlinkDagger>().LastOrDefault() : weapon.GetComponents<MeleeWeaponDissarm>().LastOrDefault();
                    if (ownComponent != null)
                    {
                        // ConditionalWeakTable.Add throws on an existing key, so the old entry is
                        // removed first; a repeated Start then replaces the chance.
                        Chances.Remove(ownComponent);
                        Chances.Add(ownComponent, new Chance { Value = Number(__instance, "triggerChance", 1f) });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps parallel arrays of TI homing field names and the values to write into them.
    /// </summary>
    internal sealed class TechnicalHomingProfile : MonoBehaviour
    {
        public string[]? members;
        public float[]? values;

        /// <summary>
        /// Reapplies the values to the first TI homing component on this object and resets its
        /// counter field to zero.
        /// </summary>
        private void OnEnable()
        {
            Component? target = GetComponents<Component>().FirstOrDefault(c => TechnicalAbilityStats.IsTechnical(c) && c.GetType().Name == "HomingProjCustomizedBehaviour");
            if (target != null)
            {
                Apply(target);
                AccessTools.Field(target.GetType(), "counter")?.SetValue(target, 0f);
            }
        }

        internal void Configure(Component source)
        {
            // Maps editor member names to TI field names and keeps only pairs with keys. If only
            // homingDrag and homingLifetime are keyed, members becomes ["drag", "expiration"].
            var pairs = new[]
            {
                ("homingForce", "force"), ("homingDrag", "drag"), ("homingMinTurn", "minRot"), ("homingMaxTurn", "maxRot"),
                ("homingLift", "upForce"), ("homingPrediction", "prediction"), ("homingLifetime", "expiration")
            }.Where(p => TechnicalAbilityRuntime.Has(source, p.Item1)).ToArray();
            members = pairs.Select(p => p.Item2).ToArray();
            // Reads each value with 0 as the original.
            values = pairs.Select(p => TechnicalAbilityRuntime.Number(source, p.Item1, 0f)).ToArray();
        }

        internal void Apply(Component target)
        {
            if (members is null || values is null) return;
            // The loop is bounded by the shorter array; each field is written only if it exists on
            // the target type.
            for (int i = 0; i < Math.Min(members.Length, values.Length); ++i)
            {
                // A lifetime of zero or below becomes positive infinity, matching the editor hint
                // that zero is unlimited; 12 stays 12.
                float value = members[i] == "expiration" && values[i] <= 0f ? float.PositiveInfinity : values[i];
                AccessTools.Field(target.GetType(), members[i])?.SetValue(target, value);
            }
            // When either turn bound is set, max is raised to at least min and rot is drawn
            // between them. Min 500 and max 300 give max 500 and rot 500.
            if (members.Contains("minRot") || members.Contains("maxRot"))
            {
                FieldInfo minimum = AccessTools.Field(target.GetType(), "minRot")!;
                FieldInfo maximum = AccessTools.Field(target.GetType(), "maxRot")!;
                float min = (float)minimum.GetValue(target);
                float max = Math.Max(min, (float)maximum.GetValue(target));
                maximum.SetValue(target, max);
                AccessTools.Field(target.GetType(), "rot")?.SetValue(target, UnityEngine.Random.Range(min, max));
            }
        }
    }

    /// <summary>Add Technical Items ability and equipment controls.</summary>
    internal static class TechnicalAbilityStats
    {
        /// <summary>
        /// These match the keys Root builds when its prefix is "a".
        /// </summary>
        internal const string EnabledKey = "a:ti/enabled";
        internal const string DelayKey = "a:ti/activationDelay";
        /// <summary>
        /// Requires both the TIComponents namespace and the TechnicalItems assembly.
        /// </summary>
        internal static bool IsTechnical(Component? component) => component != null && component.GetType().Namespace == "TIComponents" && component.GetType().Assembly.GetName().Name == "TechnicalItems";
        /// <summary>
        /// The root must carry a SpecialAbility and contain a TI component on itself or any child,
        /// inactive ones included.
        /// </summary>
        internal static bool IsAbility(GameObject? root) => root != null && root.GetComponent<SpecialAbility>() != null && root.GetComponentsInChildren<Component>(true).Any(IsTechnical);

        /// <summary>
        /// Adds an enable toggle (initial 1, range 0 to 1, step 1). An activation delay of 0 to
        /// 3600 seconds in steps of 0.1 is added too, unless the ability contains
        /// DestroyAbilitiesModelBehaviour or DestroyAbilitiesParticlesBehaviour.
        /// </summary>
        internal static void Root(List<WeaponParameter> result, GameObject? root, string prefix)
        {
            if (!IsAbility(root)) return;
            Virtual(result, prefix + ":ti/enabled", "Ability enabled", "Keep this Technical Items ability equipped while turning its behavior on or off.", WeaponCategory.Combat, 1f, 0f, 1f, 1f, toggle: true);
            bool hide = root?.GetComponentsInChildren<Component>(true).Any(c => IsTechnical(c) && (c.GetType().Name == "DestroyAbilitiesModelBehaviour" || c.GetType().Name == "DestroyAbilitiesParticlesBehaviour")) ?? false;
            if (!hide) Virtual(result, prefix + ":ti/activationDelay", "First activation delay", "Seconds after battle starts before this ability becomes active. Zero keeps its normal timing.", WeaponCategory.Firing, 0f, 0f, 3600f, .1f);
        }

        /// <summary>
        /// Adds rows by TI type name; unknown types add none. Virtual rows report fixed initial
        /// values. Bound rows come from UnitWeaponCatalog.Bind with their key, text and range
        /// replaced, and are dropped when Bind yields null.
        /// </summary>
        internal static void Component(List<WeaponParameter> result, Component? component, string path)
        {
            if (!IsTechnical(component)) return;
            void AddVirtual(string member, string label, string hint, WeaponCategory category, float initial, float min, float max, float step = .1f, bool toggle = false)
            {
                Virtual(result, path + "/" + member, label, hint, category, initial, min, max, step, toggle);
            }
            void AddBound(string member, string label, string hint, WeaponCategory category, float min, float max, float step = .1f)
            {
                WeaponParameter? row = UnitWeaponCatalog.Bind(component, member);
                if (row is null) return;
                row.Key = path + "/" + member;
                row.Label = label;
                row.Hint = hint;
                row.Category = category;
                row.Min = min;
                row.Max = max;
                row.Step = step;
                result.Add(row);
            }
            switch (component.GetType().Name)
            {
                case "ChangeWeaponProjectileHomingBehaviour":
                case "ChangeAbilityProjectileHomingBehaviour":
                    AddVirtual("homingForce", "Homing strength", "Steering force applied to the homing projectile.", WeaponCategory.Handling, 50f, 0f, 10000f);
                    AddVirtual("homingDrag", "Homing resistance", "Resistance used by the homing movement.", WeaponCategory.Handling, 15f, 0f, 1000f);
                    AddVirtual("homingMinTurn", "Minimum turn speed", "Slowest randomized homing turn speed, in degrees per second.", WeaponCategory.Handling, 300f, 0f, 10000f, 25f);
                    AddVirtual("homingMaxTurn", "Maximum turn speed", "Fastest randomized homing turn speed; never lower than the minimum.", WeaponCategory.Handling, 700f, 0f, 10000f, 25f);
                    AddVirtual("homingLift", "Homing lift", "Upward steering force during the homing arc.", WeaponCategory.Handling, 200f, -10000f, 10000f);
                    AddVirtual("homingPrediction", "Target prediction", "How far the projectile leads the target's movement.", WeaponCategory.Projectiles, 0f, 0f, 100f);
                    AddVirtual("homingLifetime", "Homing lifetime", "Seconds of homing before TI expires the shot. Zero is unlimited.", WeaponCategory.Firing, 0f, 0f, 3600f);
                    break;
                case "ThrowMeleeWeaponBehaviour":
                    // Four multipliers, each starting at 1 and capped at 100; throwSize bottoms
                    // out at 0.01, the others at 0.
                    foreach ((string member, string label, WeaponCategory category) in new[] { ("throwDamage", "Thrown damage", WeaponCategory.Combat), ("throwKnockback", "Thrown knockback", WeaponCategory.Combat), ("throwSpeed", "Throw speed", WeaponCategory.Projectiles), ("throwSize", "Thrown weapon size", WeaponCategory.Projectiles) })
                    {
                        AddVirtual(member, label, "Multiplier relative to the melee weapon's normal thrown projectile.", category, 1f, member == "throwSize" ? .01f : 0f, 100f);
                    }
                    break;
                case "SwapDistanceBaseBehaviour": AddVirtual("swapDistance", "Weapon swap distance", "Use the secondary weapon inside this target distance, in metres.", WeaponCategory.Combat, 5f, .1f, 1000f); break;
                case "SwapDistanceHalfBehaviour": AddVirtual("swapHealthPercent", "Weapon swap health", "Use the secondary weapon below this percentage of maximum health.", WeaponCategory.Combat, 50f, 0f, 100f, 5f); break;
                case "FusionMechanicBehaviour": AddVirtual("fusionHealth", "Fused rider health", "Multiplier for the spawned rider's health. The original unit recipe stays unchanged.", WeaponCategory.Combat, 1f, .01f, 100f); break;
                case "AdaptiveCastBehaviour":
                    AddBound("attackRate", "Casting interval", "Seconds between casts before TI's native attack-speed adjustment.", WeaponCategory.Firing, .01f, 3600f);
                    AddBound("followSpeed", "Projectile follow speed", "How quickly hovering projectiles return to their positions.", WeaponCategory.Handling, 0f, 1000f);
                    AddBound("throwSpeed", "Casting launch speed", "Speed of projectiles launched by the casting ability.", WeaponCategory.Projectiles, 0f, 10000f);
                    break;
                case "BindSiegeHealthBehaviour":
                    // A step of 1 over 0 to 3 makes this a choice among four whole values.
                    AddBound("HealthBindType", "Rider health link", "Choose whether rider or vehicle death also kills the other unit.", WeaponCategory.Combat, 0f, 3f, 1f);
                    break;
                case "MeleeAddStickBehaviour":
                    AddVirtual("stickDuration", "Stick duration", "Seconds the melee weapon remains attached to its target.", WeaponCategory.Firing, 5f, .05f, 3600f);
                    AddVirtual("stickBreakForce", "Stick strength", "Joint force needed to break the weapon free.", WeaponCategory.Combat, 50000f, 0f, 1000000f, 100f);
                    AddVirtual("stickPull", "Stuck target lift", "Vertical force on the attached target. Negative values pull upward in the native behavior.", WeaponCategory.Handling, -50f, -100000f, 100000f);
                    AddVirtual("stickWalkBack", "Pull backward", "Walk backward while the weapon is attached.", WeaponCategory.Handling, 0f, 0f, 1f, 1f, true);
                    break;
                case "AddMeleeDissarmBehaviour":
                case "AddMeleeBlinkBehaviour":
                    AddVirtual("triggerChance", "Trigger chance", "Chance from 0 to 1 that this added melee effect activates on an eligible attack.", WeaponCategory.Combat, 1f, 0f, 1f, .05f);
                    break;
                case "NullifyAllDelayBehaviour":
                    AddVirtual("eventDelay", "Replacement event delay", "Seconds applied to the unit's delay events instead of removing their delays entirely.", WeaponCategory.Firing, 0f, 0f, 3600f);
                    AddVirtual("eventRandomDelay", "Replacement delay variation", "Additional randomized delay applied to those events.", WeaponCategory.Firing, 0f, 0f, 3600f);
                    break;
            }
        }

        /// <summary>
        /// Read returns the captured initial constant, so a virtual row always reports its default;
        /// toggle switches the value kind.
        /// </summary>
        private static void Virtual(List<WeaponParameter> result, string key, string label, string hint, WeaponCategory category, float initial, float min, float max, float step, bool toggle = false)
        {
            result.Add(new WeaponParameter { Key = key, Label = label, Hint = hint, Category = category, Kind = toggle ? WeaponValueKind.Toggle : WeaponValueKind.Number, Min = min, Max = max, Step = step, Read = () => initial });
        }
    }

    /// <summary>Skip assigning a missing weapon.</summary>
    [HarmonyPatch(typeof(MultipleWeaponHandler), "SetWeapon")]
    internal static class UnarmedMultipleWeaponsPatch
    {
        /// <summary>
        /// Returning false skips SetWeapon when no weapon GameObject is given.
        /// </summary>
        private static bool Prefix(GameObject weapon) => weapon != null;
    }

    /// <summary>Apply the blueprint's range, attack speed and damage multipliers once to each newly assigned hand weapon.</summary>
    internal static class UnarmedUnitStats
    {
        private sealed class Applied { }
        /// <summary>
        /// Marks weapons already scaled; weak keys let a destroyed weapon drop out.
        /// </summary>
        private static readonly ConditionalWeakTable<Weapon, Applied> Hands = new();

        /// <summary>
        /// Skips a null weapon, one that is the same reference as before UseHands, a missing
        /// blueprint or an already marked weapon. A range multiplier of 2 turns maxRange 3 into 6.
        /// An attack speed multiplier of 2 halves an internalCooldown of 1 to 0.5.
        /// </summary>
        internal static bool Apply(Weapon? weapon, Weapon? previous, UnitBlueprint? blueprint)
        {
            if (weapon == null || ReferenceEquals(weapon, previous) || blueprint == null || Hands.TryGetValue(weapon, out _))
            {
                return false;
            }
            Hands.Add(weapon, new Applied());
            weapon.maxRange *= blueprint.rangeMultiplier;
            weapon.internalCooldown /= blueprint.attackSpeedMultiplier;
            weapon.levelMultiplier *= blueprint.damageMultiplier;
            // The damage multiplier is applied both to the weapon and to its Level component,
            // which is added if missing.
            Level level = weapon.GetComponent<Level>() ?? weapon.gameObject.AddComponent<Level>();
            level.levelMultiplier *= blueprint.damageMultiplier;
            return true;
        }
    }

    [HarmonyPatch(typeof(WeaponHandler), nameof(WeaponHandler.UseHands))]
    internal static class UnarmedUnitStatsPatch
    {
        internal struct PreviousHands { internal Weapon? Right, Left; }

        /// <summary>
        /// Records both hands before UseHands so the postfix can tell which weapons are new.
        /// </summary>
        private static void Prefix(WeaponHandler __instance, out PreviousHands __state)
        {
            __state = new PreviousHands { Right = __instance.rightWeapon, Left = __instance.leftWeapon };
        }

        private static void Postfix(WeaponHandler __instance, Unit ___unit, UnitAPI ___m_unitAPI, PreviousHands __state)
        {
            var blueprint = ___unit?.unitBlueprint;
            bool changed = UnarmedUnitStats.Apply(__instance.rightWeapon, __state.Right, blueprint);
            // |= evaluates both calls, so the left hand is processed even when the right one
            // changed.
            changed |= UnarmedUnitStats.Apply(__instance.leftWeapon, __state.Left, blueprint);
            if (!changed)
            {
                return;
            }
            // Attack distance becomes the larger hand range and preferred distance 0.3 less;
            // ranges 6 and 2 give 6 and 5.7.
            ___unit.m_AttackDistance = Math.Max(__instance.rightWeapon?.maxRange ?? 0f, __instance.leftWeapon?.maxRange ?? 0f);
            ___unit.m_PreferedDistance = ___unit.m_AttackDistance - .3f;
            ___m_unitAPI?.UpdateECSValues();
        }
    }
}
