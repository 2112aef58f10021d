/*
 * Adapts the unit editor's item grid for picking weapon sounds. Cells holding a WeaponSoundChoice
 * are shown without localization, and clicking one hands it to its owner instead of running
 * SetWeapon. Its search name combines name, path and category. Category headers are relabeled
 * while the picker is showing, and closing the grid notifies the picker. Before each Initialize, a
 * reused cell or header gets back the Localized flag it had before it was first changed.
 */
using HarmonyLib;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponSoundCategoryAppearance : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// _captured makes sure only the first, original value is stored; later Prepare calls would
        /// otherwise record the false this class sets.
        /// </summary>
        private bool _localized;
        private bool _captured;

        /// <summary>
        /// Does nothing until Prepare has recorded a value.
        /// </summary>
        internal void Restore(ContentCatagoryUI category)
        {
            if (_captured)
                category.text.Localized = _localized;
        }

        internal void Show(ContentCatagoryUI category, string label)
        {
            Prepare(category);
            category.text.LocaleID = label;
        }

        internal void Prepare(ContentCatagoryUI category)
        {
            if (!_captured)
            {
                _captured = true;
                _localized = category.text.Localized;
            }
            category.text.Localized = false;
        }
    }

    [HarmonyPatch(typeof(UnitEditorWeaponCell), "SetWeapon")]
    internal static class WeaponSoundSelectPatch
    {
        /// <summary>
        /// Returning false skips the game's SetWeapon for sound items only; every other item runs
        /// it normally.
        /// </summary>
        private static bool Prefix(UnitEditorWeaponCell __instance)
        {
            if (!(__instance.Item is WeaponSoundChoice item))
                return true;
            item.Owner?.Select(item);
            return false;
        }
    }

    [HarmonyPatch(typeof(UnitEditorWeaponCell), "Initialize")]
    internal static class WeaponSoundCellPatch
    {
        private static void Prefix(
            UnitEditorWeaponCell __instance,
            Landfall.TABS.CharacterItem item)
        {
            // Restoring first means a reused cell that last showed a sound gets its original
            // localization back before the game fills it with another item.
            __instance.GetComponent<WeaponSoundCellAppearance>()?.Restore(__instance);
            if (item is WeaponSoundChoice)
                (__instance.GetComponent<WeaponSoundCellAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCellAppearance>()).Prepare(__instance);
        }

        private static void Postfix(
            UnitEditorWeaponCell __instance,
            Landfall.TABS.CharacterItem item)
        {
            // Runs after the game's Initialize, so the sound's presentation is applied over
            // whatever the game set.
            if (item is WeaponSoundChoice sound)
                (__instance.GetComponent<WeaponSoundCellAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCellAppearance>()).Show(__instance, sound);
        }
    }

    [HarmonyPatch(typeof(UnitEditorItemCell), "get_FilteringName")]
    internal static class WeaponSoundSearchPatch
    {
        private static void Postfix(UnitEditorItemCell __instance, ref string __result)
        {
            // Lowercased with the invariant culture so searches match any part of the name, path
            // or category.
            if (__instance.Item is WeaponSoundChoice sound)
                __result = (sound.DisplayName + " " + sound.Path + " " + sound.Category).ToLowerInvariant();
        }
    }

    [HarmonyPatch(typeof(ContentCatagoryUI), "Initialize")]
    internal static class WeaponSoundCategoryPatch
    {
        private static void Prefix(ContentCatagoryUI __instance, string categoryName)
        {
            __instance.GetComponent<WeaponSoundCategoryAppearance>()?.Restore(__instance);
            // Header returns null for categories that have no sound label, and those keep the
            // game's normal localization.
            if (UnitWeaponSoundPicker.Showing && WeaponSoundNames.Header(categoryName) != null)
                (__instance.GetComponent<WeaponSoundCategoryAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCategoryAppearance>()).Prepare(__instance);
        }

        private static void Postfix(ContentCatagoryUI __instance, string categoryName)
        {
            // Showing and Header are checked again because the postfix runs separately from the
            // prefix.
            if (UnitWeaponSoundPicker.Showing)
            {
                string label = WeaponSoundNames.Header(categoryName);
                if (label != null)
                    (__instance.GetComponent<WeaponSoundCategoryAppearance>() ?? __instance.gameObject.AddComponent<WeaponSoundCategoryAppearance>()).Show(__instance, label);
            }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorContentGrid), "OnClose")]
    internal static class WeaponSoundClosePatch
    {
        private static void Postfix(Landfall.TABS.UnitEditor.UnitEditorContentGrid __instance)
        {
            // Called after every grid close, whatever the grid was showing.
            UnitWeaponSoundPicker.Closed(__instance);
        }
    }
}
