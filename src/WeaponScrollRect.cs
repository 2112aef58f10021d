/*
 * Splits pointer input in the weapon stats UI between an outer WeaponPageScroll and its inner
 * WeaponHorizontalScroll. The same file holds three Harmony patches to the unit editor: one hooks
 * clothing-row Setup into UnitWeaponEditor, one brackets RespawnUnit with PreviewBinding calls,
 * and one moves the equipped projectile's row to the top of the projectile list.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Hands horizontal drags and unshifted wheel input to Horizontal and keeps other drags for
    /// itself.
    /// </summary>
    internal sealed class WeaponPageScroll : ScrollRect
    {
        internal WeaponHorizontalScroll Horizontal;
        bool _horizontalDrag;

        public override void OnInitializePotentialDrag(PointerEventData e)
        {
            base.OnInitializePotentialDrag(e);
            // Both rects get the press, so whichever one takes the drag starts from a fresh drag
            // state.
            Horizontal?.OnInitializePotentialDrag(e);
        }

        public override void OnBeginDrag(PointerEventData e)
        {
            Vector2 drag = e.position - e.pressPosition;
            // The direction is chosen once per drag from the total movement since the press, and
            // ties go horizontal; for example, (30, -10) is horizontal.
            _horizontalDrag = Mathf.Abs(drag.x) >= Mathf.Abs(drag.y);
            if (_horizontalDrag) Horizontal?.OnBeginDrag(e);
            else base.OnBeginDrag(e);
        }

        public override void OnDrag(PointerEventData e)
        {
            if (_horizontalDrag) Horizontal?.OnDrag(e);
            else base.OnDrag(e);
        }

        public override void OnEndDrag(PointerEventData e)
        {
            if (_horizontalDrag) Horizontal?.OnEndDrag(e);
            else base.OnEndDrag(e);
        }

        public override void OnScroll(PointerEventData e)
        {
            // Shift plus wheel scrolls this rect itself, and a plain wheel pages Horizontal.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                base.OnScroll(e);
                return;
            }
            Horizontal?.OnScroll(e);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorEquipedClothing), "Setup")]
    static class WeaponStatsSetupPatch
    {
        /// <summary>
        /// Runs after the game's Setup for an equipped item row, so the weapon editor works on the
        /// finished row.
        /// </summary>
        static void Postfix(Landfall.TABS.UnitEditor.UnitEditorEquipedClothing __instance, Landfall.TABS.UnitEditor.UnitEditorManager.EquipedWrapper equiped)
        {
            UnitWeaponEditor.Setup(__instance, equiped);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), nameof(Landfall.TABS.UnitEditor.UnitEditorManager.RespawnUnit))]
    static class WeaponPreviewBindingPatch
    {
        /// <summary>
        /// The First-priority prefix and Last-priority postfix place PreviewBinding(true) and
        /// PreviewBinding(false) around other patches on RespawnUnit.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        static void Prefix(Landfall.TABS.UnitEditor.UnitEditorManager __instance) => UnitWeaponEditor.PreviewBinding(__instance, true);
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        static void Postfix(Landfall.TABS.UnitEditor.UnitEditorManager __instance) => UnitWeaponEditor.PreviewBinding(__instance, false);
    }

    /// <summary>
    /// Puts the equipped projectile at the top of the projectile list with a marker. Without an equipped
    /// projectile the marked row stands for the weapon's built-in shot.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorListSelectScreen), nameof(Landfall.TABS.UnitEditor.UnitEditorListSelectScreen.Setup), typeof(Landfall.TABS.ProjectileEntity[]))]
    static class WeaponEquippedProjectilePatch
    {
        const string Mark = "<color=#FFD76A>EQUIPPED</color>   ";
        /// <summary>
        /// Accessors to the list screen's private spawnedItems list and weaponToGiveProjectile
        /// field.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<Landfall.TABS.UnitEditor.UnitEditorListSelectScreen, System.Collections.Generic.List<Landfall.TABS.UnitEditor.UnitEditorSelectableListItem>> Items
            = HarmonyLib.AccessTools.FieldRefAccess<Landfall.TABS.UnitEditor.UnitEditorListSelectScreen, System.Collections.Generic.List<Landfall.TABS.UnitEditor.UnitEditorSelectableListItem>>("spawnedItems");
        static readonly HarmonyLib.AccessTools.FieldRef<Landfall.TABS.UnitEditor.UnitEditorListSelectScreen, Landfall.TABS.UnitEditor.UnitEditorManager.EquipedWeaponWrapper> Weapon
            = HarmonyLib.AccessTools.FieldRefAccess<Landfall.TABS.UnitEditor.UnitEditorListSelectScreen, Landfall.TABS.UnitEditor.UnitEditorManager.EquipedWeaponWrapper>("weaponToGiveProjectile");

        static void Postfix(Landfall.TABS.UnitEditor.UnitEditorListSelectScreen __instance)
        {
            var weapon = Weapon(__instance);
            if (weapon == null) return;
            var manager = UnityEngine.Object.FindObjectOfType<Landfall.TABS.UnitEditor.UnitEditorManager>();
            if (manager == null) return;
            var equipped = manager.GetProjectile(weapon);
            var items = Items(__instance);

            // Rows are matched by entity GUID, and two missing GUIDs also count as a match. With
            // no equipped projectile, no row is searched and a new one is made.
            Landfall.TABS.UnitEditor.UnitEditorProjectileSelectCell row = equipped == null
                ? null : items.OfType<Landfall.TABS.UnitEditor.UnitEditorProjectileSelectCell>().FirstOrDefault(item =>
                {
                    var projectile = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.UnitEditor.UnitEditorProjectileSelectCell), "projectileEntity").GetValue(item) as Landfall.TABS.ProjectileEntity;
                    var theirs = projectile?.Entity?.GUID;
                    var ours = equipped.Entity?.GUID;
                    return theirs.HasValue == ours.HasValue && (!theirs.HasValue || theirs.Value == ours.Value);
                });

            string name = equipped == null ? "Weapon's built-in shot" : Localizer.GetSinglePhrase(equipped.DisplayName);
            // When localization returns a blank name, the raw DisplayName is used.
            if (string.IsNullOrWhiteSpace(name)) name = equipped?.DisplayName;
            if (row == null)
            {
                // No matching row gets a new non-interactable row. Its icon loads asynchronously,
                // and the callback checks the captured row because it may be destroyed before the
                // icon arrives.
                row = UnityEngine.Object.Instantiate(__instance.projectilePrefab, __instance.contentParent).GetComponent<Landfall.TABS.UnitEditor.UnitEditorProjectileSelectCell>();
                if (row == null) return;
                row.gameObject.SetActive(true);
                row.interactable = false;
                var badge = row;
                weapon.prop.Entity?.GetSpriteIconAsync(icon => { if (badge != null) badge.m_image.sprite = icon; });
            }
            else items.Remove(row);
            // The row moves to the front of both the item list and the sibling order, so layout
            // and navigation agree.
            items.Insert(0, row);
            row.transform.SetAsFirstSibling();
            row.m_text.Localized = false;
            // richText is enabled so the color tag in Mark renders in the label.
            if (row.m_text.Text != null) row.m_text.Text.richText = true;
            row.m_text.LocaleID = Mark + name;

            // Navigation is rebuilt through the private SetupNavigation because the item order
            // changed after the game built it.
            HarmonyLib.AccessTools.Method(typeof(Landfall.TABS.UnitEditor.UnitEditorListSelectScreen), "SetupNavigation").Invoke(__instance, null);
        }
    }
}
