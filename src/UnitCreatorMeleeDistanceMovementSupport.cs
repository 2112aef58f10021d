/*
 * Registers a "Melee distance" movement type in the Unit Creator and swaps it out while a unit is
 * prepared for the ECS. Injection appends a MeleeDistanceMovement marker and a matching display
 * wrapper, or resets an existing marker and its name. PrepareUnitForEcs forces melee distance on
 * the unit, attaches a range enforcer, and replaces each marker in the blueprint's movement list
 * with KeepPreferredDistance. It records what it replaced in a swap state, which
 * RestoreMovementMarkers needs afterwards to put the markers back. The other methods forward to
 * MeleeDistanceRuntime.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class MeleeDistanceEcsSwapState
    {
        /// <summary>
        /// Components is the blueprint's own list, not a copy, and Indices[i] pairs with
        /// OriginalComponents[i].
        /// </summary>
        internal List<IMovementComponent> Components;
        internal readonly List<int> Indices = new List<int>();
        internal readonly List<IMovementComponent> OriginalComponents =
            new List<IMovementComponent>();
    }

    /// <summary>
    /// Adds a Melee distance movement type to the Creator and temporarily
    /// swaps its marker for a stock movement component while a unit is
    /// prepared for the ECS.
    /// </summary>
    internal static class UnitCreatorMeleeDistanceMovementSupport
    {
        private static readonly FieldInfo SelectedMovementTypeNameField =
            AccessTools.Field(typeof(UnitEditorUnitPage),
                "selectedMovementTypeName");

        internal const string DisplayName = "Melee distance";

        internal static void EnsureMovementTypeInjected(
            UnitEditorManager manager)
        {
            if (manager?.MovementTypesComponents == null ||
                manager.MovementTypes == null) return;

            // The component list and the wrapper array are read as parallel by index; the list is
            // changed in place and the array is replaced.
            List<IMovementComponent> components =
                manager.MovementTypesComponents;
            List<UnitEditorManager.MovementTypeWrapper> wrappers =
                manager.MovementTypes.ToList();
            int index = components.FindIndex(MeleeDistanceRules.IsMarker);
            if (index < 0)
            {
                // With no marker present, both collections gain one entry at the end, so a marker
                // and its wrapper share an index when the two started the same length.
                components.Add(default(MeleeDistanceMovement));
                wrappers.Add(new UnitEditorManager.MovementTypeWrapper
                {
                    DisplayName = DisplayName
                });
                manager.MovementTypes = wrappers.ToArray();
                return;
            }

            // A marker found at an index that has no wrapper is left unchanged.
            if (index < wrappers.Count)
            {
                components[index] = default(MeleeDistanceMovement);
                // The wrapper is copied out, renamed and stored back, and the array is replaced
                // only when the name actually differs.
                UnitEditorManager.MovementTypeWrapper wrapper = wrappers[index];
                if (wrapper.DisplayName != DisplayName)
                {
                    wrapper.DisplayName = DisplayName;
                    wrappers[index] = wrapper;
                    manager.MovementTypes = wrappers.ToArray();
                }
            }
        }

        internal static void EnsureMovementTypeInjectedFromUi()
        {
            UnitEditorManager manager =
                UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            if (manager != null) EnsureMovementTypeInjected(manager);
        }

        internal static void ConfigureMovementTypeLabel(
            UnitEditorUnitPage page,
            UnitEditorManager.MovementTypeWrapper movementType)
        {
            if (page == null) return;

            LocalizeText label =
                SelectedMovementTypeNameField?.GetValue(page) as LocalizeText;
            if (label == null) return;

            // The custom names are shown as literal text with localization off; every other name
            // is used as a locale key.
            bool isCustomType = movementType.DisplayName == DisplayName ||
                movementType.DisplayName == "Flee Distance";
            if (label.Text != null)
                label.Text.richText = true;
            label.Localized = !isCustomType;
            label.LocaleID = movementType.DisplayName;
        }

        internal static bool UsesMeleeDistance(UnitBlueprint blueprint)
        {
            return MeleeDistanceRuntime.Uses(blueprint);
        }

        /// <summary>
        /// Replaces every marker in the blueprint's movement components with a
        /// stock component; RestoreMovementMarkers puts the markers back.
        /// </summary>
        internal static MeleeDistanceEcsSwapState PrepareUnitForEcs(
            UnitAPI api)
        {
            // Returns null when the API, unit or blueprint is missing or melee distance is not in
            // use; RestoreMovementMarkers ignores a null state.
            Unit unit = api == null ? null : api.GetComponent<Unit>();
            UnitBlueprint blueprint = unit?.unitBlueprint;
            if (!UsesMeleeDistance(blueprint)) return null;

            // An existing enforcer is reused rather than duplicated, and it is initialized again
            // on every call.
            ForceMeleeDistance(unit);
            (unit.GetComponent<MeleeDistanceRangeEnforcer>() ??
                unit.gameObject.AddComponent<MeleeDistanceRangeEnforcer>())
                .Initialize(unit);
            // Because Components references the blueprint's list, the swap changes the blueprint
            // itself until the markers are restored.
            MeleeDistanceEcsSwapState state = new MeleeDistanceEcsSwapState
            {
                Components = blueprint.MovementComponents
            };
            // For example, [A, marker, B, marker] becomes [A, KeepPreferredDistance, B,
            // KeepPreferredDistance], with Indices [1, 3].
            for (int index = 0; index < state.Components.Count; index++)
            {
                IMovementComponent component = state.Components[index];
                if (!MeleeDistanceRules.IsMarker(component)) continue;
                state.Indices.Add(index);
                state.OriginalComponents.Add(component);
                state.Components[index] = default(KeepPreferredDistance);
            }
            return state;
        }

        internal static void RestoreMovementMarkers(
            MeleeDistanceEcsSwapState state)
        {
            if (state?.Components == null) return;
            // Restore covers only recorded pairs and skips any index that no longer fits the list,
            // for example after it has shrunk.
            int count = Math.Min(state.Indices.Count,
                state.OriginalComponents.Count);
            for (int index = 0; index < count; index++)
            {
                int componentIndex = state.Indices[index];
                if (componentIndex >= 0 &&
                    componentIndex < state.Components.Count)
                    state.Components[componentIndex] =
                        state.OriginalComponents[index];
            }
        }

        internal static bool ForceMeleeDistance(Unit unit)
        {
            // The one-argument overload lets MeleeDistanceRuntime choose the attack distance,
            // while the second overload passes one in explicitly.
            return MeleeDistanceRuntime.Force(unit);
        }

        internal static bool ForceMeleeDistance(Unit unit,
            float attackDistance)
        {
            return MeleeDistanceRuntime.Force(unit, attackDistance);
        }

        internal static float GetCombinedWeaponAttackDistance(Unit unit,
            WeaponHandler handler)
        {
            return MeleeDistanceRuntime.CombinedAttackRange(unit, handler);
        }
    }
}
