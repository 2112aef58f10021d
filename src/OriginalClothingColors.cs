/*
 * Unit editor hooks give each equipped prop and weapon its own copy of its item data. Prefixes
 * replace the incoming data with a copy from ClonePropData before equipping. Postfixes then find
 * the editor record holding that same copy and complete its colours from the spawned prop's
 * default materials. When a blueprint is read back from the editor, its weapon and prop data are
 * replaced with further copies.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class OriginalClothingColorData
    {
        internal static PropItemData PrivateCopy(PropItemData data)
        {
            return UnitDefaultsData.ClonePropData(data);
        }

        internal static void Complete(PropItemData data, CharacterItem.RendererMaterialWrapper[] defaults)
        {
            if (data == null || defaults == null)
                return;

            // Rebuilds both arrays to exactly one entry per default material. Existing colours are
            // kept, extras are dropped, and missing slots take the material's palette index.
            // Example: colours [5] with no flags, and defaults with palette 2 (team) and 7 (team),
            // gives colours [5, 7] and flags [false, true]. A slot with no flag gets its default
            // team colour only when its colour equals the palette index.
            int[] colors = data.m_colors ?? Array.Empty<int>();
            bool[] teamColors = data.m_isTeamColor ?? Array.Empty<bool>();
            int[] nextColors = new int[defaults.Length];
            bool[] nextTeamColors = new bool[defaults.Length];

            for (int index = 0; index < defaults.Length; index++)
            {
                // A null default entry gives palette index -1 and no team colour.
                int paletteIndex = defaults[index]?.m_paletteIndex ?? -1;
                bool defaultTeamColor = defaults[index]?.m_hasTeamColor ?? false;
                bool present = index < colors.Length;
                nextColors[index] = present ? colors[index] : paletteIndex;
                nextTeamColors[index] = present && index < teamColors.Length
                    ? teamColors[index]
                    : defaultTeamColor && nextColors[index] == paletteIndex;
            }

            data.m_colors = nextColors;
            data.m_isTeamColor = nextTeamColors;
        }

        internal static void DetachSnapshot(UnitBlueprint blueprint)
        {
            if (blueprint == null)
                return;
            // Weapon data and each prop entry are replaced by what ClonePropData returns, so the
            // returned blueprint holds different objects from the ones the editor passed in.
            blueprint.RightWeaponData = PrivateCopy(blueprint.RightWeaponData);
            blueprint.LeftWeaponData = PrivateCopy(blueprint.LeftWeaponData);
            // Note that the props array itself is also rebuilt, not just its entries.
            if (blueprint?.m_propData != null)
                blueprint.m_propData = blueprint.m_propData.Select(PrivateCopy).ToArray();
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.EquipNewProp),
        typeof(CharacterItem), typeof(PropItemData))]
    internal static class OriginalClothingEquipPatch
    {
        /// <summary>
        /// Reflected private list of equipped clothing wrappers, read in the postfix.
        /// </summary>
        private static readonly FieldInfo Clothes = AccessTools.Field(typeof(UnitEditorManager), "equipedClothes");

        private static void Prefix(ref PropItemData propData)
        {
            // Replacing the ref argument makes the editor receive this copy instead of the
            // caller's object.
            propData = OriginalClothingColorData.PrivateCopy(propData);
        }

        private static void Postfix(UnitEditorManager __instance, PropItemData propData)
        {
            // Matches by reference against the copy made in the prefix and takes the last match.
            // If the list or the wrapper is missing, Complete receives null defaults and returns
            // without changes.
            var wrapper = (Clothes.GetValue(__instance) as System.Collections.Generic.List<
                UnitEditorManager.EquipedClothingWrapper>)?.LastOrDefault(item => item.propData == propData);
            OriginalClothingColorData.Complete(propData, wrapper?.spawnedProp?.DefaultColors);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
    internal static class OriginalClothingSnapshotPatch
    {
        private static void Postfix(UnitBlueprint __result)
        {
            OriginalClothingColorData.DetachSnapshot(__result);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SpawnWeapon),
        typeof(CharacterItem), typeof(bool), typeof(PropItemData))]
    internal static class OriginalWeaponEquipPatch
    {
        private static void Prefix(ref PropItemData propData)
        {
            propData = OriginalClothingColorData.PrivateCopy(propData);
        }

        private static void Postfix(UnitEditorManager __instance, bool isRightHand, PropItemData propData)
        {
            var wrapper = __instance.GetEquipedWeapon(isRightHand);
            // The reference check skips completion when the weapon now in that hand does not hold
            // this call's copy.
            if (wrapper == null || wrapper.propData != propData)
                return;
            WeaponModelColors.CompleteRecord(wrapper.spawnedProp, propData);
        }
    }
}
