/*
 * Gives units that fire ice arrows a no-damage mode that is stored in the blueprint's damage
 * multiplier. On load, on spawn and when the editor first switches a unit to ice arrows, a
 * multiplier of exactly 1 becomes NoDamage. When the editor saves a 1 chosen for an ice unit, it
 * is written as ChosenOne so that the next load leaves it alone. When a shot fires, Shoot sets
 * each ice-arrow hit's damage to 0 if the unit's multiplier is at or below NoDamage, keeping the
 * authored value on an IceArrowHeldDamage component so a later shot on the same object can restore
 * it. Ice-arrow shots authored with zero damage are raised to ArrowBase once each.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using DM;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    static class IceArrowDamage
    {
        /// <summary>
        /// Damage given to an ice-arrow hit whose authored damage is exactly 0.
        /// </summary>
        internal const float ArrowBase = 50f;
        /// <summary>
        /// NoDamage marks a unit whose ice arrows deal nothing; ChosenOne marks a 1 picked in the
        /// editor, which LoadedMultiplier passes through because it rewrites only an exact 1.
        /// </summary>
        internal const float NoDamage = 0.0001f;
        internal const float ChosenOne = 1.0001f;
        /// <summary>
        /// Instance ids of shot objects already passed through PrepareShot; the set is never
        /// cleared, so each object is raised at most once.
        /// </summary>
        static readonly HashSet<int> Prepared = new HashSet<int>();

        internal static bool IsIceArrow(ProjectileHit hit)
        { return hit != null && hit.GetComponents<ProjectileHitAddEffect>().Any(add => add.EffectPrefab is Effect_IceArrow); }

        internal static bool IsIceShot(GameObject shot)
        { return shot != null && shot.GetComponentsInChildren<ProjectileHit>(true).Any(IsIceArrow); }

        /// <summary>
        /// Example: an ice unit with stored 1 gives 0.0001, while stored 1.0001 or 0.5 stays as it
        /// is; a unit without ice keeps 1.
        /// </summary>
        internal static float LoadedMultiplier(float stored, bool usesIce)
        { return usesIce && stored == 1f ? NoDamage : stored; }

        /// <summary>
        /// Mirror of LoadedMultiplier: a 1 chosen for an ice unit is saved as 1.0001, which
        /// survives the next load unchanged.
        /// </summary>
        internal static float SavedMultiplier(float chosen, bool usesIce)
        { return usesIce && chosen == 1f ? ChosenOne : chosen; }

        /// <summary>
        /// Example: an ice arrow with unit multiplier 0.0001 gives 0; with 0.5 it gives the
        /// authored damage.
        /// </summary>
        internal static float ShotDamage(float authored, bool iceArrow, float unitMultiplier)
        { return iceArrow && unitMultiplier <= NoDamage ? 0f : authored; }

        internal static void PrepareShot(GameObject shot)
        {
            // HashSet.Add returns false for an id already seen, so repeat calls return here.
            if (shot == null || !Prepared.Add(shot.GetInstanceID())) return;
            foreach (ProjectileHit hit in shot.GetComponentsInChildren<ProjectileHit>(true))
                if (IsIceArrow(hit) && hit.damage == 0f) hit.damage = ArrowBase;
        }

        static bool UsesIce(GameObject weapon, GameObject projectile)
        {
            // Only a weapon with a RangeWeapon component can fire ice arrows; melee props and
            // empty hands give false.
            if (weapon == null || weapon.GetComponentInChildren<RangeWeapon>(true) == null) return false;
            GameObject shot = WeaponShotAssets.Resolve(weapon, projectile);
            if (!IsIceShot(shot)) return false;
            // Preparing here means the shot is already raised before any unit fires it.
            PrepareShot(shot);
            return true;
        }

        internal static bool UsesIce(UnitBlueprint blueprint)
        {
            if (blueprint == null) return false;
            // The non-short-circuit | evaluates both hands, so each hand's shot gets prepared even
            // when the right hand already uses ice.
            return UsesIce(blueprint.RightWeapon, blueprint.rightProjectile?.gameObject)
                | UsesIce(blueprint.LeftWeapon, blueprint.leftProjectile?.gameObject);
        }

        internal static bool UsesIce(UnitEditorManager manager)
        {
            bool ice = false;
            foreach (bool rightHand in new[] { true, false })
            {
                var wrapper = manager.GetEquipedWeapon(rightHand);
                if (wrapper?.prop != null) ice |= UsesIce(wrapper.prop.gameObject, manager.GetProjectile(wrapper)?.gameObject);
            }
            return ice;
        }

        internal static void Normalize(UnitBlueprint blueprint)
        {
            if (blueprint == null) return;
            bool iceArrow = UsesIce(blueprint);
            // Only an exact 1 on an ice unit is rewritten; the comparison skips the write when
            // nothing changed.
            float stable = LoadedMultiplier(blueprint.damageMultiplier, iceArrow);
            if (stable != blueprint.damageMultiplier) blueprint.damageMultiplier = stable;
        }

        /// <summary>
        /// Last known ice state for each editor manager; an entry goes away with its manager, and
        /// GetOrCreateValue starts it at false.
        /// </summary>
        static readonly ConditionalWeakTable<UnitEditorManager, StrongBox<bool>> EditorIce = new ConditionalWeakTable<UnitEditorManager, StrongBox<bool>>();

        internal static void EditorLoaded(UnitEditorManager manager)
        {
            if (manager != null) EditorIce.GetOrCreateValue(manager).Value = UsesIce(manager);
        }

        internal static void EditorEquipped(UnitEditorManager manager)
        {
            if (manager == null) return;
            var cached = EditorIce.GetOrCreateValue(manager);
            bool previous = cached.Value;
            bool current = UsesIce(manager);
            cached.Value = current;
            // The stat is rewritten only when the unit goes from no ice to ice; staying on ice or
            // leaving it keeps the user's value, so a 1 chosen while already on ice stays 1.
            if (previous || !current) return;

            float authored = manager.GetStatValue(UnitEditorManager.StatsWrapper.UnitStat.DamageMultiplier);
            float stable = LoadedMultiplier(authored, true);
            if (stable != authored) manager.SetStatValue(UnitEditorManager.StatsWrapper.UnitStat.DamageMultiplier, stable);
        }

        internal static void Shoot(RangeWeapon weapon, GameObject spawnedObject)
        {
            if (weapon == null || spawnedObject == null) return;
            // Also raises the weapon's source prefab, so later spawns from it start at ArrowBase.
            PrepareShot(weapon.ObjectToSpawn);
            var blueprint = weapon.connectedData?.unit?.unitBlueprint ?? weapon.GetComponentInParent<Unit>()?.unitBlueprint;
            // When no blueprint is found, the multiplier counts as 1 and ice arrows keep their
            // damage.
            float unitMultiplier = blueprint != null ? blueprint.damageMultiplier : 1f;

            foreach (ProjectileHit hit in spawnedObject.GetComponentsInChildren<ProjectileHit>(true))
            {
                // An object carrying WeaponProjectileState is a revisit, so restoring and raising
                // are skipped and only the zeroing step runs.
                bool projectileReVisit = spawnedObject.GetComponent<WeaponProjectileState>() != null;

                var preserved = hit.GetComponent<IceArrowHeldDamage>();
                // Brings back damage set aside by an earlier shot on this hit, so the authored
                // value is not lost when the hit is zeroed again.
                if (preserved != null && !projectileReVisit) hit.damage = preserved.Authored;

                if (!IsIceArrow(hit)) continue;
                if (!projectileReVisit && hit.damage == 0f) hit.damage = ArrowBase;
                // Example: with multiplier 0.0001 and damage 50, dealt is 0, 50 is kept in
                // Authored and damage becomes 0; with multiplier 1, dealt is 50 and nothing is
                // kept.
                float dealt = ShotDamage(hit.damage, true, unitMultiplier);
                if (dealt != hit.damage)
                {
                    if (preserved == null) preserved = hit.gameObject.AddComponent<IceArrowHeldDamage>();
                    preserved.Authored = hit.damage;
                    hit.damage = dealt;
                }
            }
        }
    }

    /// <summary>
    /// Holds the damage an ice-arrow hit had before Shoot set it to 0, so the next shot that is not
    /// a revisit can restore it.
    /// </summary>
    sealed class IceArrowHeldDamage : MonoBehaviour
    {
        internal float Authored;
    }

    [HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
    static class IceArrowShotPatch
    {
        /// <summary>
        /// Harmony priority 799 runs this prefix just after any prefix at Priority.First (800).
        /// </summary>
        [HarmonyPriority(799)]
        static void Prefix(RangeWeapon __instance, GameObject spawnedObject)
        { IceArrowDamage.Shoot(__instance, spawnedObject); }
    }

    [HarmonyPatch]
    static class IceArrowSpawnPatch
    {
        /// <summary>
        /// Chooses the Spawn overload that has a spawnRiders parameter; First throws if there is
        /// none.
        /// </summary>
        static MethodBase TargetMethod()
        { return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).First(method => method.Name == "Spawn" && method.GetParameters().Any(parameter => parameter.Name == "spawnRiders")); }

        /// <summary>
        /// Runs first so that other prefixes on Spawn already see the normalized multiplier.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(UnitBlueprint __instance)
        { IceArrowDamage.Normalize(__instance); }
    }

    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit),
        new Type[] { typeof(SerializedUnitBlueprint), typeof(AssetLoader), typeof(LandfallContentDatabase) })]
    static class IceArrowLoadPatch
    {
        static void Postfix(UnitBlueprint __result)
        { IceArrowDamage.Normalize(__result); }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit", new Type[] { typeof(UnitBlueprint) })]
    static class IceArrowEditorLoadPatch
    {
        // Normalizes before the editor reads the blueprint, and the postfix stores the loaded ice
        // state so the first equip compares against it.
        static void Prefix(UnitBlueprint blueprint)
        { IceArrowDamage.Normalize(blueprint); }

        static void Postfix(UnitEditorManager __instance)
        { IceArrowDamage.EditorLoaded(__instance); }
    }

    [HarmonyPatch]
    static class IceArrowEditorEquipPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Both equipping a prop and changing the projectile can switch a hand to ice arrows.
            yield return AccessTools.Method(typeof(UnitEditorManager), "EquipNewProp", new Type[] { typeof(CharacterItem) });
            yield return AccessTools.Method(typeof(UnitEditorManager), "EquipProjectile");
        }

        static void Postfix(UnitEditorManager __instance)
        { IceArrowDamage.EditorEquipped(__instance); }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "GetBlueprint")]
    static class IceArrowEditorSavePatch
    {
        static void Postfix(UnitEditorManager __instance, UnitBlueprint __result)
        {
            if (__result == null) return;
            // Stores an editor-chosen 1 as ChosenOne when the edited unit fires ice arrows.
            float normalized = IceArrowDamage.SavedMultiplier(__result.damageMultiplier,
                IceArrowDamage.UsesIce(__instance));
            if (normalized != __result.damageMultiplier) __result.damageMultiplier = normalized;
        }
    }
}
