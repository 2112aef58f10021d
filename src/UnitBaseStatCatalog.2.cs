/*
 * Finds the tunable numeric and toggle fields on a unit base's built-in components and gives each
 * one a label, hint, group and edit range. A static table of specs, filled once, pairs component
 * types with member names. Scan walks a GameObject's components, keeps only those that belong to
 * that root rather than to a nested unit, item or ability, and binds each matching member through
 * UnitWeaponCatalog. Build scans the base itself, then follows referenced assets up to three
 * levels deep, prefixing keys and part labels so each parameter can be told apart, and drops later
 * duplicates by key.
 */
using Landfall.TABS;
using Landfall.TABS.AI.Components.Behaviours;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitBaseStatCatalog
    {
        /// <summary>
        /// Specs are tried in registration order, so one component can yield several parameters,
        /// one for each spec that matches it.
        /// </summary>
        private static readonly List<Spec> Specs = new List<Spec>();
        /// <summary>
        /// Min and Max are suggested edit ranges; large damage and force values get a step of 1 or
        /// 10 instead of the default 0.1.
        /// </summary>
        static UnitBaseStatCatalog()
        {
            Add<MovementHandler>("MOVEMENT", "multiplier", "Movement force", "Strength of the base's movement, before the unit's movement-speed multiplier.", 0f, 100f);
            Add<MovementHandler>("MOVEMENT", "lerpSpeed", "Movement response", "How quickly movement force follows a change of direction.", 0f, 100f);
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
            Optional("HiddenUnits.TriggerCollisionWeapon", "damage", "Contact damage", "Base damage dealt when this body part hits a unit.", 0f, 1000000f, 1f);
            Optional("HiddenUnits.TriggerCollisionWeapon", "knockback", "Contact knockback", "Force applied by this body part's contact attack.", 0f, 1000000f, 10f);
            Optional("HiddenUnits.TriggerCollisionWeapon", "cooldown", "Contact hit interval", "Minimum time between contact hits.", 0f, 1000f);
            Optional("HiddenUnits.TriggerCollisionWeapon", "canDealDamageToTeammates", "Contact affects allies", "Allow this built-in contact attack to damage teammates.", 0f, 1f);
            Add<Explosion>("EFFECTS", "damage", "Area damage", "Base damage of this built-in explosion or stomp.", 0f, 1000000f, 1f);
            Add<Explosion>("EFFECTS", "radius", "Area radius", "Radius of this built-in explosion or stomp, in metres.", 0.01f, 1000f);
            Add<Explosion>("EFFECTS", "force", "Area knockback", "Force applied by this explosion or stomp.", 0f, 1000000f, 10f);
            Add<Explosion>("EFFECTS", "percentDamage", "Health-based area damage", "The effect's native percentage-based damage value.", 0f, 100f);
            Add<Explosion>("EFFECTS", "ignoreTeamMates", "Area effect ignores allies", "Exclude teammates from this blast or stomp.", 0f, 1f);
            Add<Explosion>("EFFECTS", "stopAttacksFor", "Attack interruption", "Seconds for which the effect interrupts attacks.", 0f, 1000f);
            Add<DelayEvent>("EFFECTS", "delay", "Effect delay", "Delay before this built-in event runs, in seconds.", 0f, 1000f);
            Add<DelayEvent>("EFFECTS", "randomDelay", "Random effect delay", "Additional randomized delay for this built-in event.", 0f, 1000f);
        }
        private static void Add<T>(string group, string member, string label, string hint, float min, float max, float step = .1f)
        { Specs.Add(new Spec { Type = typeof(T), Group = group, Member = member, Label = label, Hint = hint, Min = min, Max = max, Step = step }); }
        /// <summary>
        /// String-named specs go into the ATTACKS group whatever component they name.
        /// </summary>
        private static void Optional(string type, string member, string label, string hint, float min, float max, float step = .1f)
        { Specs.Add(new Spec { TypeName = type, Group = "ATTACKS", Member = member, Label = label, Hint = hint, Min = min, Max = max, Step = step }); }
        /// <summary>
        /// Walks up from the component toward root. Reaching root first means the component belongs
        /// to it; meeting a Unit, CharacterItem or either template marker on the way means it
        /// belongs to a nested object. A null component, or one outside root's hierarchy, yields
        /// false. Root is compared before the marker checks, so a root that carries a Unit still
        /// owns its own components.
        /// </summary>
        internal static bool Owned(Transform root, Component component)
        {
            for (Transform walk = component != null ? component.transform : null; walk != null; walk = walk.parent)
            {
                if (walk == root) return true;
                if (walk.GetComponent<Unit>() != null || walk.GetComponent<CharacterItem>() != null || walk.GetComponent<AbilityTemplateMarker>() != null || walk.GetComponent<UnitBaseTemplateMarker>() != null) return false;
            }
            return false;
        }
        /// <summary>
        /// The root scan fills the list first, so when GroupBy sees the same Field.Key twice it
        /// keeps the base's own entry over one reached through a reference. The total is capped at
        /// 2048 parameters.
        /// </summary>
        internal static List<BaseParameter> Build(GameObject root)
        { var result = Scan(root, "b"); var visited = new HashSet<GameObject> { root }; AddReferences(root, "b", "", 0, visited, result); return result.GroupBy(p => p.Field.Key).Select(g => g.First()).Take(2048).ToList(); }
        /// <summary>
        /// visited holds only the current chain of assets. An asset already higher in the chain is
        /// skipped, which stops cycles, but it is removed after its subtree so that another branch
        /// can still reach it.
        /// </summary>
        private static void AddReferences(GameObject root, string prefix, string parent, int depth, HashSet<GameObject> visited, List<BaseParameter> result)
        {
            // Depths 0, 1 and 2 are expanded, so at most three levels of referenced assets are
            // scanned below the base.
            if (depth >= 3) return;
            foreach (var reference in References(root, prefix)) if (visited.Add(reference.Asset))
                {
                    // Example: with no parent label, an owner on Hand under Body of base Knight
                    // gives 'Knight / Body / Hand'. A parameter on the referenced asset's root
                    // 'Spear' then reads 'Knight / Body / Hand / Spear'.
                    string part = (string.IsNullOrEmpty(parent) ? "" : parent + " / ") + Part(reference.Owner.transform, root.transform);
                    // Parameters from the asset are keyed under the reference's Key instead of the
                    // caller's prefix.
                    foreach (var result_parameter in Scan(reference.Asset, reference.Key)) { result_parameter.Part = part + " / " + result_parameter.Part; result.Add(result_parameter); }
                    AddReferences(reference.Asset, reference.Key, part, depth + 1, visited, result);
                    visited.Remove(reference.Asset);
                }
        }

        internal static IEnumerable<UnitWeaponCatalog.AssetReference> References(GameObject root, string prefix)
        {
            // Only references held by components this root owns are followed. Any asset with a
            // Unit anywhere in its hierarchy, inactive children included, is left out, so other
            // units are not scanned as parts of this base.
            return UnitWeaponCatalog.References(root, prefix).Where(reference => Owned(root.transform, reference.Owner) && reference.Asset.GetComponentInChildren<Unit>(true) == null);
        }

        internal static List<BaseParameter> Scan(GameObject root, string prefix)
        {
            var result = new List<BaseParameter>();
            if (root == null) return result;
            // Inactive children are included, so disabled parts still expose their fields.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                // Null entries are skipped, along with components that belong to a nested unit,
                // item or ability.
                if (component == null || !Owned(root.transform, component)) continue;
                // Type specs also match subclasses through IsInstanceOfType, while name specs need
                // the exact full type name.
                foreach (var spec in Specs.Where(spec => spec.Type != null ? spec.Type.IsInstanceOfType(component) : component.GetType().FullName == spec.TypeName))
                {
                    var parameter = UnitWeaponCatalog.Bind(component, spec.Member);
                    // A spec whose member cannot be bound on this component is skipped without
                    // error.
                    if (parameter == null) continue;
                    // Example: prefix 'b', component path P and member 'damage' give the key
                    // 'b:P/damage'.
                    parameter.Key = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + spec.Member;
                    parameter.Label = spec.Label; parameter.Hint = spec.Hint; parameter.Min = spec.Min; parameter.Max = spec.Max; parameter.Step = spec.Step;
                    // Toggles replace the spec's range with an integer slider from 0 to 1 in steps
                    // of 1, whatever the spec declared.
                    if (parameter.Kind == WeaponValueKind.Toggle) { parameter.Min = 0; parameter.Max = 1; parameter.Integer = true; parameter.Step = 1; }
                    result.Add(new BaseParameter { Group = spec.Group, Part = Part(component.transform, root.transform), Field = parameter });
                }
            }
            return result;
        }
        /// <summary>
        /// Builds a short label from the part's own name, the name of root's direct child on the
        /// path, and root's name, skipping any levels in between.
        /// </summary>
        internal static string Part(Transform part, Transform root)
        {
            var labels = new List<string>();
            for (Transform walk = part; walk != null; walk = walk.parent)
            {
                // '(Clone)' is removed and underscores become spaces, so 'Arm_L(Clone)' reads 'Arm
                // L'.
                string label = walk.name.Replace("(Clone)", "").Replace("_", " ").Trim();
                if (walk == part || walk == root || walk.parent == root) labels.Add(label);
                if (walk == root) break;
            }
            // Example: root Knight, child Body, then Arm, then the part Hand collects Hand, Body
            // and Knight, which reverse to 'Knight / Body / Hand'. Distinct drops a repeated
            // label, so a part that is root's direct child yields just two names.
            labels.Reverse(); return string.Join(" / ", labels.Distinct());
        }
        /// <summary>
        /// Type is set for specs made by Add and TypeName for those made by Optional; Scan checks
        /// Type first.
        /// </summary>
        private sealed class Spec { internal System.Type Type; internal string TypeName, Member, Label, Hint, Group; internal float Min, Max, Step; }
    }
}
