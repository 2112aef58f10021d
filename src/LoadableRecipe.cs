/*
 * Trims a unit blueprint to what its body can hold. A missing movement list is filled with a clone
 * of the creator's first behavior, props without a CharacterItem are dropped along with their
 * loadout entries, and each weapon is cleared when the body has no rig or weapon handler or the
 * weapon is not equippable.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    static class LoadableRecipe
    {
        /// <summary>
        /// Keeps props and their slot-aligned data together, and returns the same array when
        /// nothing is dropped so callers can detect a change by reference. Example: props [A, null,
        /// B] with data [a, b, c] give [A, B] and [a, c]; when data is shorter than props, kept
        /// slots past its end get no entry.
        /// </summary>
        internal static GameObject[] Props(GameObject[] props, PropItemData[] data, Func<GameObject, bool> equippable, out PropItemData[] keptData)
        {
            keptData = data;
            if (props == null || props.Length == 0) return props;

            var kept = new List<GameObject>();
            var keptLoadout = new List<PropItemData>();
            for (int slot = 0; slot < props.Length; slot++)
                if (equippable(props[slot]))
                {
                    kept.Add(props[slot]);
                    if (data != null && slot < data.Length) keptLoadout.Add(data[slot]);
                }

            if (kept.Count == props.Length) return props;

            keptData = data == null ? null : keptLoadout.ToArray();
            return kept.ToArray();
        }

        internal static bool Equippable(GameObject asset)
        { return asset != null && asset.GetComponent<CharacterItem>() != null; }

        internal static void Prepare(UnitBlueprint recipe, IList<IMovementComponent> creatorMovement)
        {
            if (recipe == null) return;

            // Only an empty or missing movement list is filled, and only from the first of the
            // creator's behaviors.
            if ((recipe.MovementComponents == null || recipe.MovementComponents.Count == 0)
                && creatorMovement != null && creatorMovement.Count > 0)
                recipe.MovementComponents = new List<IMovementComponent>
                {
                    UnitDefaultsData.CloneBehavior(creatorMovement[0]),
                };

            GameObject body = recipe.UnitBase;
            // A null UnitBase counts as both a character and armed, so nothing is stripped because
            // of it.
            bool characterBody = body == null || body.GetComponent<UnitRig>() != null;
            bool armedBody = body == null || body.GetComponentInChildren<WeaponHandler>(true) != null;
            PropItemData[] keptLoadout = Array.Empty<PropItemData>();
            // A body without a UnitRig loses all of its props and loadout data.
            GameObject[] keptProps = characterBody ? Props(recipe.m_props, recipe.m_propData, Equippable, out keptLoadout) : Array.Empty<GameObject>();
            if (keptProps != recipe.m_props)
            {
                recipe.m_props = keptProps;
                recipe.m_propData = keptLoadout;
            }

            // Each hand is cleared separately, whether the body cannot hold weapons or the asset
            // lacks a CharacterItem.
            if (recipe.RightWeapon != null && (!characterBody || !armedBody || !Equippable(recipe.RightWeapon)))
                UnitDefaultsData.ClearWeapon(recipe, right: true);
            if (recipe.LeftWeapon != null && (!characterBody || !armedBody || !Equippable(recipe.LeftWeapon)))
                UnitDefaultsData.ClearWeapon(recipe, right: false);
        }
    }
}
