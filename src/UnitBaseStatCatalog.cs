/*
 * Builds the list of editable numbers for a unit's body, from a fixed table of tuning members
 * keyed by component type, plus whatever ModComponentSpecs reports for each component. Scan walks
 * the components under a root but stops at nested units, character items and ability or base
 * template markers, and binds each matching member through UnitWeaponCatalog.Bind under a key made
 * from a prefix and the component path. Build scans the body itself first, then the assets its
 * components reference, up to three links deep. It drops later duplicates of a key and caps the
 * total. The type-to-spec cache is filled on demand and shared by all callers under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>Catalogues tuning fields of the native components that make up a unit's body.</summary>
    internal static class UnitBaseStatCatalog
    {
        /// <summary>
        /// One tunable member. Exactly one of Type (matched with inheritance) or TypeName (matched
        /// by exact full name) is set.
        /// </summary>
        private sealed class Spec
        {
            internal Type Type;
            internal string TypeName;
            internal string Member;
            internal string Label;
            internal string Hint;
            internal string Group;
            internal float Min;
            internal float Max;
            internal float Step;
        }

        /// <summary>
        /// Every key Build produces starts with this, e.g. "b:&lt;component path&gt;/multiplier";
        /// referenced assets use their reference key as prefix instead.
        /// </summary>
        private const string kPrefix = "b";
        /// <summary>
        /// Upper bound on the list Build returns, applied after duplicate keys are removed.
        /// </summary>
        private const int kMaximumParameters = 2048;

        private static readonly List<Spec> Specs;
        /// <summary>
        /// Filled lazily by SpecsFor, one entry per concrete component type seen, including types
        /// that match no spec (empty array).
        /// </summary>
        private static readonly Dictionary<Type, Spec[]> SpecsByType;

        static UnitBaseStatCatalog()
        {
            Specs = new List<Spec>();
            SpecsByType = new Dictionary<Type, Spec[]>();
            Add<MovementHandler>("MOVEMENT", "multiplier", "Movement force", "Strength of the base's movement, before the unit's movement-speed multiplier.", 0f, 100f);
            Add<MovementHandler>("MOVEMENT", "lerpSpeed", "Movement response", "How quickly movement force follows a change of direction.", 0f, 100f);
            // True/false members are listed with a 0 to 1 range; Scan also forces that range and
            // integer steps whenever the bound value is a toggle.
            Add<MovementHandler>("MOVEMENT", "stopForTurns", "Slow down for turns", "Use the base's native slowdown while turning.", 0f, 1f);
            Add<MovementHandler>("MOVEMENT", "removeUpwardsHelp", "Limit upward movement help", "Use the base's native limit on upward movement assistance.", 0f, 1f);
            Add<RotationHandler>("MOVEMENT", "rotationForce", "Turning force", "Strength used to turn this body.", 0f, 10000f);
            Add<RotationHandler>("MOVEMENT", "rotationMultiplier", "Turning multiplier", "Multiplier for this base's native turning.", 0f, 100f);
            Add<WheelMovementHandler>("MOVEMENT", "force", "Wheel drive force", "Force applied by the base's wheel drive.", 0f, 100000f);
            Add<WheelMovementHandler>("MOVEMENT", "torque", "Wheel torque", "Torque used by the wheel drive.", 0f, 100000f);
            Add<WheelMovementHandler>("MOVEMENT", "multiplier", "Wheel drive multiplier", "Multiplier for this wheel-driven body.", 0f, 100f);
            Add<Balance>("BALANCE", "forceMultiplier", "Balance force", "Strength of the body's native balance support, before unit stat multipliers.", 0f, 100f);
            Add<Balance>("BALANCE", "allowedLegAngle", "Allowed leg angle", "Leg angle allowed by the native balance check, in degrees.", 0f, 360f, 1f);
            Add<Balance>("BALANCE", "allowedTorsoAngle", "Allowed body angle", "Body angle allowed by the native balance check, in degrees.", 0f, 360f, 1f);
            Add<Balance>("BALANCE", "allowedFootDistance", "Allowed foot distance", "Foot separation allowed by the native balance check.", 0f, 100f);

            Add<Weapon>("ATTACKS", "maxRange", "Attack distance", "Distance at which this built-in attack may start.", 0f, 1000f);
            Add<Weapon>("ATTACKS", "internalCooldown", "Attack cooldown", "Seconds between built-in attacks, before attack-speed multipliers.", 0f, 1000f);
            Add<MeleeWeapon>("ATTACKS", "curveForce", "Swing force", "Strength of this body's built-in melee swing.", 0f, 1000000f, 10f);
            Add<CollisionWeapon>("ATTACKS", "damage", "Contact damage", "Base damage of this body part's collision attack.", 0f, 1000000f, 1f);
            Add<CollisionWeapon>("ATTACKS", "onImpactForce", "Contact knockback", "Additional force applied by this body's collision hit.", 0f, 1000000f, 10f);
            Add<CollisionWeapon>("ATTACKS", "impactMultiplier", "Impact multiplier", "Scale the collision's impact strength.", 0f, 1000f);
            Add<CollisionWeapon>("ATTACKS", "cooldown", "Contact hit interval", "Minimum time between collision hits.", 0f, 1000f);
            Add<CollisionWeapon>("ATTACKS", "ignoreTeamMates", "Contact ignores allies", "Exclude teammates from this body part's collision damage.", 0f, 1f);
            // These entries match only a component whose full type name is exactly this string,
            // with no inheritance, and their group is always ATTACKS.
            Optional("HiddenUnits.TriggerCollisionWeapon", "damage", "Contact damage", "Base damage dealt when this body part hits a unit.", 0f, 1000000f, 1f);
            Optional("HiddenUnits.TriggerCollisionWeapon", "knockback", "Contact knockback", "Force applied by this body part's contact attack.", 0f, 1000000f, 10f);
            Optional("HiddenUnits.TriggerCollisionWeapon", "cooldown", "Contact hit interval", "Minimum time between contact hits.", 0f, 1000f);
            Optional("HiddenUnits.TriggerCollisionWeapon", "canDealDamageToTeammates", "Contact affects allies", "Allow this built-in contact attack to damage teammates.", 0f, 1f);
            Add<Explosion>("EFFECTS", "damage", "Area damage", "Base damage of this built-in explosion or stomp.", 0f, 1000000f, 1f);
            Add<Explosion>("EFFECTS", "radius", "Area radius", "Radius of this built-in explosion or stomp, in metres. Spawned effect graphics resize with the radius.", 0.01f, 1000f);
            Add<Explosion>("EFFECTS", "force", "Area knockback", "Force applied by this explosion or stomp.", 0f, 1000000f, 10f);
            Add<Explosion>("EFFECTS", "percentDamage", "Health-based area damage", "The effect's native percentage-based damage value.", 0f, 100f);
            Add<Explosion>("EFFECTS", "ignoreTeamMates", "Area effect ignores allies", "Exclude teammates from this blast or stomp.", 0f, 1f);
            Add<Explosion>("EFFECTS", "stopAttacksFor", "Attack interruption", "Seconds for which the effect interrupts attacks.", 0f, 1000f);
            Add<DelayEvent>("EFFECTS", "delay", "Effect delay", "Delay before this built-in event runs, in seconds.", 0f, 1000f);
            Add<DelayEvent>("EFFECTS", "randomDelay", "Random effect delay", "Additional randomized delay for this built-in event.", 0f, 1000f);
        }

        /// <summary>
        /// Step defaults to 0.1 when a spec does not pass one.
        /// </summary>
        private static void Add<T>(string group, string member, string label, string hint, float min, float max, float step = .1f)
        {
            Specs.Add(new Spec {
                Type = typeof(T), Group = group, Member = member, Label = label, Hint = hint,
                Min = min, Max = max, Step = step
            });
        }

        private static void Optional(string type, string member, string label, string hint, float min, float max, float step = .1f)
        {
            Specs.Add(new Spec {
                TypeName = type, Group = "ATTACKS", Member = member, Label = label, Hint = hint,
                Min = min, Max = max, Step = step
            });
        }

        /// <summary>
        /// Walks up from the component's own node. It returns true when it reaches root before any
        /// node carrying a Unit, CharacterItem or template marker, and false for a null component
        /// or one outside root's hierarchy.
        /// </summary>
        internal static bool Owned(Transform root, Component component)
        {
            for (Transform node = component != null ? component.transform : null; node != null; node = node.parent)
            {
                if (node == root) return true;
                if (node.GetComponent<Unit>() || node.GetComponent<CharacterItem>() ||
                    node.GetComponent<AbilityTemplateMarker>() || node.GetComponent<UnitBaseTemplateMarker>())
                    return false;
            }
            return false;
        }

        /// <summary>
        /// The root goes into visited first so a reference chain that leads back to the body is
        /// never rescanned. GroupBy keeps the first parameter per key, so the body's own entries
        /// win over those from referenced assets.
        /// </summary>
        internal static List<BaseParameter> Build(GameObject root)
        {
            var result = Scan(root, kPrefix);
            var visited = new HashSet<GameObject> { root };
            AddReferences(root, kPrefix, "", 0, visited, result);
            return result.GroupBy(parameter => parameter.Field.Key).Select(group => group.First()).Take(kMaximumParameters).ToList();
        }

        /// <summary>
        /// Depths 0, 1 and 2 are expanded, so assets at most three references away from the body
        /// are scanned.
        /// </summary>
        private static void AddReferences(GameObject root, string prefix, string parent, int depth, HashSet<GameObject> visited, List<BaseParameter> result)
        {
            if (depth >= 3) return;
            foreach (var reference in References(root, prefix))
            {
                // visited holds only the current chain, because the asset is removed again after
                // recursing. Cycles are cut, but an asset reached through two different owners is
                // scanned once per owner under different key prefixes.
                if (!visited.Add(reference.Asset)) continue;
                // Builds a breadcrumb such as "Arm" at the first level and "Arm / Projectile Part"
                // one level deeper, so the editor can show where a referenced value lives.
                var path = (string.IsNullOrEmpty(parent) ? "" : parent + " / ") + Part(reference.Owner.transform, root.transform);
                foreach (var parameter in Scan(reference.Asset, reference.Key))
                {
                    parameter.Part = path + " / " + parameter.Part;
                    result.Add(parameter);
                }
                AddReferences(reference.Asset, reference.Key, path, depth + 1, visited, result);
                visited.Remove(reference.Asset);
            }
        }

        /// <summary>
        /// Keeps only references whose owner belongs to this root and whose asset holds no Unit
        /// anywhere, counting inactive children, so separate units are not catalogued as part of
        /// this body.
        /// </summary>
        internal static IEnumerable<UnitWeaponCatalog.AssetReference> References(GameObject root, string prefix)
        {
            return UnitWeaponCatalog.References(root, prefix)
                .Where(reference => Owned(root.transform, reference.Owner) && reference.Asset.GetComponentInChildren<Unit>(true) == null);
        }

        private static Spec[] SpecsFor(Type type)
        {
            // The cache is static and may be read from several callers, so lookup and insert
            // happen under one lock. IsAssignableFrom lets a derived component also pick up its
            // base class's specs.
            lock (SpecsByType) {
                if (!SpecsByType.TryGetValue(type, out var specs))
                    SpecsByType[type] = specs = Specs.Where(spec => spec.Type != null
                        ? spec.Type.IsAssignableFrom(type) : type.FullName == spec.TypeName).ToArray();
                return specs;
            }
        }

        internal static List<BaseParameter> Scan(GameObject root, string prefix)
        {
            var result = new List<BaseParameter>();
            if (root == null) return result;
            var owned = new Dictionary<Transform, bool>();
            // Same ownership rule as Owned, memoised per node for this scan. The root itself
            // always counts as owned even if it carries a Unit.
            bool IsOwned(Transform node)
            {
                if (node == null) return false;
                if (node == root.transform) return true;
                bool known;
                if (owned.TryGetValue(node, out known)) return known;
                bool owns = node.GetComponent<Unit>() == null && node.GetComponent<CharacterItem>() == null
                    && node.GetComponent<AbilityTemplateMarker>() == null
                    && node.GetComponent<UnitBaseTemplateMarker>() == null && IsOwned(node.parent);
                owned[node] = owns;
                return owns;
            }
            // Passing true includes inactive children, so disabled parts are listed too.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null || !IsOwned(component.transform)) continue;
                foreach (var spec in ModComponentSpecs.Collect(
                             component, prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component)))
                {
                    // Category mapping: Handling goes to MOVEMENT, Effects goes to EFFECTS, and
                    // anything else goes to ATTACKS.
                    var group = spec.Category == WeaponCategory.Handling ? "MOVEMENT"
                        : spec.Category == WeaponCategory.Effects ? "EFFECTS" : "ATTACKS";
                    result.Add(new BaseParameter { Group = group, Part = Part(component.transform, root.transform), Field = spec });
                }
                foreach (var spec in SpecsFor(component.GetType()))
                {
                    var field = UnitWeaponCatalog.Bind(component, spec.Member);
                    // Members that Bind cannot resolve on this component are skipped rather than
                    // listed.
                    if (field == null) continue;
                    // The key is rebuilt here because it is what deduplication and saved values
                    // rely on, e.g. "b:Body/Arm/MeleeWeapon/curveForce".
                    field.Key = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + spec.Member;
                    field.Label = spec.Label; field.Hint = spec.Hint;
                    field.Min = spec.Min; field.Max = spec.Max; field.Step = spec.Step;
                    // Toggles ignore the table's range and step and always edit as whole numbers 0
                    // or 1.
                    if (field.Kind == WeaponValueKind.Toggle) { field.Min = 0; field.Max = 1; field.Integer = true; field.Step = 1; }
                    result.Add(new BaseParameter { Group = spec.Group, Part = Part(component.transform, root.transform), Field = field });
                }
            }
            return result;
        }

        /// <summary>
        /// Shortens a path to the part itself, the root, and the root's direct child. For root Base
        /// and part Base/Body/Arm/Hand(Clone), it walks up to collect Hand, Body and Base, then
        /// reverses them to give "Base / Body / Hand".
        /// </summary>
        internal static string Part(Transform part, Transform root)
        {
            var names = new List<string>();
            for (var node = part; node != null; node = node.parent)
            {
                // Removes the "(Clone)" suffix and turns underscores into spaces before names are
                // compared or shown.
                var name = node.name.Replace("(Clone)", "").Replace("_", " ").Trim();
                if (node == part || node == root || node.parent == root) names.Add(name);
                if (node == root) break;
            }
            names.Reverse();
            // Distinct drops repeats when the part is the root or its direct child, e.g. "Base /
            // Body" instead of "Base / Body / Body".
            return string.Join(" / ", names.Distinct());
        }
    }
}
