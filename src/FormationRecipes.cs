/*
 * Lets one formation member be edited and saved back, and lets converted spawns keep the root
 * unit's weapons. CompanionUnitSession snapshots the member's JSON fields when built and after
 * each save, and Save writes only while that snapshot still matches. The Harmony patch on
 * UnitSpawner.Spawn swaps in duplicated blueprints that carry the root unit's weapon loadout.
 * Those duplicates are owned by a hidden ConversionWeaponRecipes object, and a finalizer restores
 * the spawner's original blueprints.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Stitcher;
using Tabs.PersistentHealth.Mod;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>One edited unit and its durable formation slot.</summary>
    internal sealed class CompanionUnitSession
    {
        /// <summary>
        /// The formation entry that Save writes into.
        /// </summary>
        internal readonly FormationMember Member;
        internal readonly UnitBlueprint Source;
        private readonly UnitFormation _formation;
        private readonly DatabaseID _parent;
        private readonly DatabaseID _unit;
        /// <summary>
        /// Snapshot taken by Remember; Save compares each field against it to detect any outside
        /// change since the last read or write.
        /// </summary>
        private string _copy, _stats, _abilities, _equipment;

        /// <summary>
        /// Throws ArgumentException for a null formation or unit list, an out-of-range index or an
        /// empty slot, and InvalidOperationException when the resolved blueprint lacks Entity or
        /// UnitBase.
        /// </summary>
        internal CompanionUnitSession(UnitFormation formation, int index, DatabaseID parent)
        {
            if (formation?.units == null || index < 0 || index >= formation.units.Count || formation.units[index] == null)
                throw new ArgumentException("This added unit is no longer available.");

            _formation = formation;
            Member = formation.units[index];
            _parent = parent;
            _unit = Member.unit;
            Source = UnitFormationData.ResolveMember(Member);
            if (Source?.Entity == null || Source.UnitBase == null)
                throw new InvalidOperationException("This added unit is unavailable.");
            Remember();
        }

        /// <summary>
        /// Rejects blueprints without Entity or UnitBase, and any that
        /// UnitFormationData.WouldCreateCycle reports for _parent.
        /// </summary>
        internal bool Allows(UnitBlueprint unit) =>
            unit?.Entity != null && unit.UnitBase != null && !UnitFormationData.WouldCreateCycle(unit, _parent);

        /// <summary>
        /// Returns false without writing if the formation instance was swapped, the member was
        /// removed, its unit or any snapshotted JSON differs, or the edited blueprint fails Allows.
        /// </summary>
        internal bool Save(UnitFormation current, UnitBlueprint edited)
        {
            if (!ReferenceEquals(current, _formation) || current.units?.Contains(Member) != true ||
                Member.unit != _unit || Member.copyJson != _copy || Member.statsJson != _stats ||
                Member.abilitiesJson != _abilities || Member.equipmentJson != _equipment || !Allows(edited))
                return false;

            // The whole edited unit is stored as a full-unit recipe in equipmentJson, and
            // abilitiesJson is cleared.
            var payload = new SerializedFormationEquipment { fullUnit = true, recipe = RiderRecipe.Capture(edited) };
            Member.equipmentJson = JsonUtility.ToJson(payload);
            Member.abilitiesJson = null;
            UnitFormationStats.Commit(Member, null);
            FormationEquipmentData.Invalidate(Member);
            // Re-snapshots after writing. Without this, a second Save would see its own write as
            // an outside change and refuse.
            Remember();
            return true;
        }

        private void Remember()
        {
            _copy = Member.copyJson;
            _stats = Member.statsJson;
            _abilities = Member.abilitiesJson;
            _equipment = Member.equipmentJson;
        }
    }

    /// <summary>Copies the source unit's weapons and weapon settings onto a target blueprint.</summary>
    internal static class ConversionWeaponLoadout
    {
        /// <summary>
        /// Weapons are replaced first, then the scalar weapon settings, then UnitWeaponData's extra
        /// weapon data.
        /// </summary>
        internal static void Copy(UnitBlueprint target, UnitBlueprint source)
        {
            UnitDefaultsData.ReplaceWeapons(target, source);
            target.holdinigWithTwoHands = source.holdinigWithTwoHands;
            target.attackSpeedMultiplier = source.attackSpeedMultiplier;
            target.damageMultiplier = source.damageMultiplier;
            target.rangeMultiplier = source.rangeMultiplier;
            target.scaleWeapons = source.scaleWeapons;
            target.weaponSeparation = source.weaponSeparation;
            target.removeCloseRangeMiss = source.removeCloseRangeMiss;
            UnitWeaponData.Copy(target, source);
        }
    }

    /// <summary>Holds the duplicated blueprints of one spawn and destroys them together with itself.</summary>
    internal sealed class ConversionWeaponRecipes : MonoBehaviour
    {
        /// <summary>
        /// Ranged may be the same instance as Normal.
        /// </summary>
        internal UnitBlueprint Normal, Ranged;
        internal void Release()
        {
            // A shared instance is destroyed only once, through Normal.
            if (Ranged != null && Ranged != Normal) Destroy(Ranged);
            if (Normal != null) Destroy(Normal);
            Normal = Ranged = null;
        }
        /// <summary>
        /// When the garbage collector destroys the root object, both duplicates go with it.
        /// </summary>
        private void OnDestroy() => Release();
    }

    [HarmonyPatch(typeof(UnitSpawner), "Spawn")]
    internal static class ConversionWeaponSpawn
    {
        /// <summary>
        /// Carries the spawner's original blueprints from Prefix to Finalizer; null means nothing
        /// was swapped.
        /// </summary>
        internal sealed class State
        {
            internal UnitBlueprint Original, Ranged;
        }

        private static void Prefix(UnitSpawner __instance, Unit ___rootUnit, bool ___isHumanoid, out State __state)
        {
            // Stays null on every early return or failure, so the finalizer leaves the spawner
            // untouched.
            __state = null;
            // Applies only to humanoid spawns that use both the root weapon and the root scale and
            // mass, with a root blueprint present.
            if (!__instance.useRootWeapon || !__instance.spawnWithRootScaleAndMass || !___isHumanoid ||
                ___rootUnit == null || ___rootUnit.unitBlueprint == null) return;

            var original = new State
            {
                Original = __instance.unitBlueprint,
                Ranged = __instance.rangedUnitBlueprint
            };
            GameObject root = null;
            ConversionWeaponRecipes recipes = null;
            try
            {
                root = new GameObject("Converted weapon recipes") { hideFlags = HideFlags.HideAndDontSave };
                recipes = root.AddComponent<ConversionWeaponRecipes>();
                recipes.Normal = Duplicate(original.Original, ___rootUnit.unitBlueprint);
                // When switchIfRanged is off, the ranged blueprint is not duplicated and Ranged
                // stays null.
                if (__instance.switchIfRanged)
                    recipes.Ranged = original.Ranged == original.Original ? recipes.Normal :
                        Duplicate(original.Ranged, ___rootUnit.unitBlueprint);
                ServiceLocator.GetService<Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector>().AddGameObject(root);
                // Assigned only after both duplicates exist and the root is registered, so a
                // partial failure never triggers a restore.
                __state = original;
                __instance.unitBlueprint = recipes.Normal;
                if (__instance.switchIfRanged) __instance.rangedUnitBlueprint = recipes.Ranged;
            }
            catch (Exception e)
            {
                // The spawn then runs with the original blueprints.
                recipes?.Release();
                if (root != null) UnityEngine.Object.Destroy(root);
                BetterTracingPlugin.LogPluginWarning("Could not preserve converted weapon settings: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null for a null template. If copying the loadout throws, the fresh copy is
        /// destroyed and the exception is rethrown.
        /// </summary>
        private static UnitBlueprint Duplicate(UnitBlueprint template, UnitBlueprint source)
        {
            if (template == null) return null;
            var copy = UnityEngine.Object.Instantiate(template);
            try { copy.hideFlags = HideFlags.HideAndDontSave; ConversionWeaponLoadout.Copy(copy, source); return copy; }
            catch { UnityEngine.Object.Destroy(copy); throw; }
        }

        /// <summary>
        /// Runs even when Spawn throws. Returning __exception unchanged lets any error keep
        /// propagating after the originals are restored.
        /// </summary>
        private static Exception Finalizer(UnitSpawner __instance, State __state, Exception __exception)
        {
            if (__state != null)
            {
                __instance.unitBlueprint = __state.Original;
                __instance.rangedUnitBlueprint = __state.Ranged;
            }
            return __exception;
        }
    }
}
