/*
 * Lets players rename equipped weapons and abilities in the unit editor, storing each name in the
 * unit's settings and drawing it wherever the item's label appears. Weapon names are kept per hand
 * and count only while the stored weapon id matches the prop in that hand. Ability names are keyed
 * by the ability's position in the equipped list plus its id. UnitItemNameEditor lays a clear
 * button over the clothing page's label that swaps in a text box. Harmony postfixes repaint labels
 * after the game redraws them. Prefixes pause editor input while typing and swap hand settings
 * before weapons are flipped.
 */
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DatabaseID = Landfall.TABS.DatabaseID;
using EquipedSpecialAbility = Landfall.TABS.UnitEditor.UnitEditorManager.EquipedSpecialAbility;
using EquipedSlotWrapper = Landfall.TABS.UnitEditor.UnitEditorManager.EquipedWeaponWrapper;
using EquipedWrapper = Landfall.TABS.UnitEditor.UnitEditorManager.EquipedWrapper;

namespace Tabs.PersistentHealth.Mod
{
    internal static class EquippedItemNames
    {
        /// <summary>
        /// Returns an empty string whenever no name applies, so callers fall back to the original
        /// display name. For a weapon, a name saved for a different weapon in that hand is ignored.
        /// For example, if the right hand was named and then re-equipped with another weapon,
        /// Matches fails and nothing is shown. For an ability, the lookup uses its index in the
        /// equipped list together with the prop's id.
        /// </summary>
        internal static string Name(UnitEditorManager manager, EquipedWrapper item)
        {
            if (manager == null || item?.prop == null) return "";
            if (item is EquipedSlotWrapper weapon)
            {
                UnitWeaponSettings settings = UnitWeaponData.ForEditor(manager);
                WeaponSlotSettings value = weapon.isRightHanded ? settings.right : settings.left;
                if (value?.Matches(UnitWeaponData.Id(item.prop.gameObject)) != true) return "";
                return EquipmentName.Clean(value.customName);
            }
            if (item is EquipedSpecialAbility ability)
            {
                int slot = UnitAbilityRuntime.Equipped(manager).IndexOf(ability);
                return EquipmentName.Clean(UnitAbilityData.ForEditor(manager).At(slot, UnitAbilityData.Id(item.prop.gameObject))?.customName);
            }
            return "";
        }

        /// <summary>
        /// Writes a cleaned name and returns true only when the item is still equipped and has a
        /// nonzero id. Slot settings are never edited in place: a clone or a fresh object replaces
        /// them. It ends with Refresh so every label shows the new name.
        /// </summary>
        internal static bool Set(UnitEditorManager manager, EquipedWrapper item, string name)
        {
            if (manager == null || item?.prop == null || UnitEditorManager.isTestingUnit) return false;
            name = EquipmentName.Clean(name);
            if (item is EquipedSlotWrapper weapon)
            {
                // Rejects a wrapper that is no longer the prop in its hand, so a stale wrapper
                // cannot write into the other hand's settings.
                if (manager.GetEquipedWeapon(weapon.isRightHanded)?.prop?.gameObject != item.prop.gameObject) return false;
                UnitWeaponSettings settings = UnitWeaponData.ForEditor(manager);
                WeaponSlotSettings existing = weapon.isRightHanded ? settings.right : settings.left;
                DatabaseID selected = UnitWeaponData.Id(item.prop.gameObject);
                if (selected.m_ID == 0) return false;
                // Other stored settings are kept only when they belong to this same weapon;
                // otherwise a new object holding just the mod and id starts from scratch.
                WeaponSlotSettings updated = existing?.Matches(selected) == true
                    ? existing.Clone()
                    : new WeaponSlotSettings { weaponMod = selected.m_modID, weaponId = selected.m_ID };
                updated.customName = name;
                if (weapon.isRightHanded) settings.right = updated;
                else settings.left = updated;
            }
            else if (item is EquipedSpecialAbility ability)
            {
                int slot = UnitAbilityRuntime.Equipped(manager).IndexOf(ability);
                if (slot < 0) return false;
                UnitAbilitySettings settings = UnitAbilityData.ForEditor(manager);
                DatabaseID selected = UnitAbilityData.Id(item.prop.gameObject);
                if (selected.m_ID == 0) return false;
                // Same rule for abilities: copy what the slot holds for this id, or start a new
                // entry with only the mod and id.
                WeaponSlotSettings updated = settings.At(slot, selected)?.Clone() ?? new WeaponSlotSettings { weaponMod = selected.m_modID, weaponId = selected.m_ID };
                updated.customName = name;
                settings.Put(slot, updated);
            }
            else return false;
            Refresh(manager);
            return true;
        }

        /// <summary>
        /// Attaches the EquipmentNameLabel helper to a label the first time and reuses it
        /// afterwards, so its captured rich-text flag survives repeated calls.
        /// </summary>
        internal static void Show(LocalizeText label, string name, string original)
        {
            if (label == null) return;
            EquipmentNameLabel display = label.GetComponent<EquipmentNameLabel>() ?? label.gameObject.AddComponent<EquipmentNameLabel>();
            display.Show(label, name, original);
        }

        /// <summary>
        /// Calling UpdateUI on both hands triggers EquippedWeaponNamePatch, which redraws the
        /// weapon names. Ability cells, including inactive ones, are walked directly, and each
        /// cell's private wrapper field is read by reflection.
        /// </summary>
        internal static void Refresh(UnitEditorManager manager)
        {
            UnitEditorUIManager ui = manager.UIManager;
            if (ui == null) return;
            ui.MainSlot?.UpdateUI(manager.GetEquipedWeapon(true));
            ui.OffhandSlot?.UpdateUI(manager.GetEquipedWeapon(false));
            foreach (UnitEditorEquipedAbilityCell cell in ui.EquipedAbilityGrid.GetComponentsInChildren<UnitEditorEquipedAbilityCell>(true))
            {
                EquipedSpecialAbility item = AccessTools.Field(typeof(UnitEditorEquipedAbilityCell), "wrapper")
                    .GetValue(cell) as EquipedSpecialAbility;
                if (item?.prop != null) Show(cell.nameText, Name(manager, item), item.prop.DisplayName);
            }
        }
    }

    /// <summary>
    /// Records the label's own richText setting once. Custom names are drawn as plain text, and
    /// that setting comes back when the name is cleared.
    /// </summary>
    internal sealed class EquipmentNameLabel : MonoBehaviour
    {
        private bool _ready;
        private bool _rich;

        internal void Show(LocalizeText label, string name, string original)
        {
            TMP_Text text = label.GetComponent<TMP_Text>();
            if (text == null) return;
            if (!_ready) { _rich = text.richText; _ready = true; }
            name = EquipmentName.Clean(name);
            text.richText = name.Length == 0 && _rich;
            // With no custom name, the label localizes the original key. Otherwise localization is
            // switched off and the name is shown exactly as typed.
            label.Localized = name.Length == 0;
            label.LocaleID = name.Length == 0 ? original : name;
        }
    }

    /// <summary>
    /// One instance per clothing page, rebound to whichever item is selected. Clicking the clear
    /// button runs Begin, which hides the label behind an input field. Ending the edit runs Finish,
    /// which saves or discards the text and restores the label.
    /// </summary>
    internal sealed class UnitItemNameEditor : MonoBehaviour
    {
        private UnitEditorEquipedClothing _page;
        private UnitEditorManager _manager;
        private EquipedWrapper _item;
        private LocalizeText _localized;
        private TMP_Text _label;
        private TMP_InputField _input;
        private Button _click;
        private EquipmentNamePencil _pencil;
        private bool _editing, _supported;
        private string _lastText;
        private Vector2 _lastSize;
        private Vector4 _margin;
        private bool _wrap;
        private TextOverflowModes _overflow;

        /// <summary>
        /// Stays true for the whole frame in which editing ended, so the key that closed the box is
        /// not also handled by the patched Update methods.
        /// </summary>
        internal bool BlocksInput => _editing || _finishedFrame == Time.frameCount;

        internal static void Setup(UnitEditorEquipedClothing page, EquipedWrapper item)
        {
            UnitItemNameEditor editor = page.GetComponent<UnitItemNameEditor>() ?? page.gameObject.AddComponent<UnitItemNameEditor>();
            editor.Bind(page, item);
        }

        /// <summary>
        /// Any open edit is dropped without saving first, so typed text can never be stored on the
        /// newly bound item. Only items with a nonzero database id can be renamed.
        /// </summary>
        private void Bind(UnitEditorEquipedClothing page, EquipedWrapper item)
        {
            Finish(false);
            _page = page;
            _manager = EditorManagerLookup.Find();
            _item = item;
            _supported = item?.prop != null && ((item is EquipedSlotWrapper && UnitWeaponData.Id(item.prop.gameObject).m_ID != 0) ||
                (item is EquipedSpecialAbility && UnitAbilityData.Id(item.prop.gameObject).m_ID != 0));
            _localized = AccessTools.Field(typeof(UnitEditorEquipedClothing), "ItemName").GetValue(page) as LocalizeText;
            _label = _localized?.GetComponent<TMP_Text>();
            if (_label == null) return;
            // Build runs once per component, which captures the label's untouched layout before
            // this class changes it.
            if (_click == null) Build();
            // Renamable items get 24 extra units of right margin for the pencil and a single
            // ellipsized line. Other items get the captured layout back.
            _label.margin = _supported ? new Vector4(_margin.x, _margin.y, _margin.z + 24f, _margin.w) : _margin;
            _label.enableWordWrapping = !_supported && _wrap;
            _label.overflowMode = _supported ? TextOverflowModes.Ellipsis : _overflow;
            _click.gameObject.SetActive(_supported);
            if (_supported) Refresh();
            else if (item?.prop != null) EquippedItemNames.Show(_localized, "", item.prop.DisplayName);
        }

        private void Build()
        {
            FormationUI ui = new FormationUI(_label);
            _margin = _label.margin;
            _wrap = _label.enableWordWrapping;
            _overflow = _label.overflowMode;
            _click = ui.Button("RenameEquippedItem", _label.transform, "", Begin, Color.clear);
            FormationUI.Stretch((RectTransform)_click.transform);
            _click.transition = Selectable.Transition.None;
            _click.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            RectTransform marker = FormationUI.Rect("EditName", _click.transform);
            marker.anchorMin = marker.anchorMax = marker.pivot = Vector2.one * 0.5f;
            marker.sizeDelta = Vector2.one * 14f;
            _pencil = marker.gameObject.AddComponent<EquipmentNamePencil>();
            _pencil.raycastTarget = false;
            // The end-edit callback saves unless the edit was cancelled. Finish clears _editing
            // before deactivating the field, so a callback arriving while not editing is ignored.
            _input = ui.Number("EquipmentNameInput", _label.transform, _ => { if (_editing) Finish(!_input.wasCanceled); });
            _input.GetComponent<Image>().color = Color.clear;
            FormationUI.Stretch((RectTransform)_input.transform);
            FormationUI.Stretch(_input.textViewport);
            _input.contentType = TMP_InputField.ContentType.Standard;
            _input.characterLimit = 80;
            _input.lineType = TMP_InputField.LineType.SingleLine;
            _input.textComponent.fontSize = _label.fontSize;
            _input.textComponent.font = _label.font;
            _input.textComponent.fontSharedMaterial = _label.fontSharedMaterial;
            _input.textComponent.alignment = _label.alignment;
            _input.textComponent.richText = false;
            _input.textComponent.enableWordWrapping = false;
            // Auto-sizing runs between the label's size and the smaller of 12 and that size, so
            // long names shrink instead of wrapping or overflowing.
            _input.textComponent.enableAutoSizing = true;
            _input.textComponent.fontSizeMax = _label.fontSize;
            _input.textComponent.fontSizeMin = Mathf.Min(12f, _label.fontSize);
            _input.gameObject.SetActive(false);
        }

        /// <summary>
        /// Checked again at Begin and before saving, because the equipment, the hand or test mode
        /// may have changed since Bind.
        /// </summary>
        private bool Valid() => _supported && _manager != null && _item?.prop != null && !UnitEditorManager.isTestingUnit &&
            (_item is EquipedSlotWrapper weapon ? _manager.GetEquipedWeapon(weapon.isRightHanded)?.prop?.gameObject == _item.prop.gameObject
            : _item is EquipedSpecialAbility ability && UnitAbilityRuntime.Equipped(_manager).Contains(ability));

        private void Refresh()
        {
            if (_label == null || _item?.prop == null) return;
            EquippedItemNames.Show(_localized, EquippedItemNames.Name(_manager, _item), _item.prop.DisplayName);
            // Clearing the cached text makes the next LateUpdate place the pencil again.
            _lastText = null;
        }

        internal void Begin()
        {
            if (_editing || !Valid()) return;
            _editing = true;
            // The box starts with whatever the label shows, custom or localized. All of it is
            // selected, so typing replaces it.
            _input.SetTextWithoutNotify(_label.text);
            _label.enabled = false;
            _click.gameObject.SetActive(false);
            _input.gameObject.SetActive(true);
            _input.Select();
            _input.ActivateInputField();
            _input.selectionAnchorPosition = 0;
            _input.selectionFocusPosition = _input.text.Length;
        }

        internal void Finish(bool save)
        {
            if (!_editing) return;
            _editing = false;
            // Stored for BlocksInput, which keeps input paused until the next frame.
            _finishedFrame = Time.frameCount;
            // The text is read before the field is deactivated.
            string value = _input.text;
            _input.DeactivateInputField();
            _input.gameObject.SetActive(false);
            if (_label != null) _label.enabled = true;
            // Set cleans the text itself. A name that cleans to empty makes Name return empty, so
            // the label reverts to the original.
            if (save && Valid() && EquippedItemNames.Set(_manager, _item, value))
            {
                _page.GetComponent<UnitWeaponEditor>()?.NameChanged(EquipmentName.Clean(value));
            }
            if (_click != null) _click.gameObject.SetActive(_supported);
            if (_supported) Refresh();
        }

        /// <summary>
        /// Called from the clothing page's Update prefix, because that Update is skipped while
        /// editing, and this keeps Escape or the back action working as cancel.
        /// </summary>
        internal void PollCancel()
        {
            if (_editing && (Input.GetKeyDown(KeyCode.Escape) || Landfall.TABS_Input.PlayerActions.Instance.m_back.WasPressed))
            {
                Finish(false);
            }
        }

        /// <summary>
        /// Starts at -1, which Time.frameCount never equals, so input is not blocked before the
        /// first edit.
        /// </summary>
        private int _finishedFrame = -1;

        private void LateUpdate()
        {
            if (!_supported || _editing || _pencil == null || _label == null) return;
            // The pencil is placed again only when the text, the rect size or the TMP properties
            // changed. ForceMeshUpdate makes textBounds match the current text.
            if (_lastText != _label.text || _lastSize != _label.rectTransform.rect.size || _label.havePropertiesChanged)
            {
                _lastText = _label.text;
                _lastSize = _label.rectTransform.rect.size;
                _label.ForceMeshUpdate();
                Bounds bounds = _label.textBounds;
                Rect rect = _label.rectTransform.rect;
                // The pencil sits 13 units past the end of the text, kept 8 units inside the rect.
                // With xMin -100 and xMax 100, text ending at 40 gives 53, and text ending at 95
                // gives 108, which is clamped to 92.
                float x = Mathf.Clamp(bounds.max.x + 13f, rect.xMin + 8f, rect.xMax - 8f);
                _pencil.rectTransform.position = _label.transform.TransformPoint(new Vector3(x, bounds.center.y, 0f));
            }
            Color color = FormationUI.Muted;
            // Alpha swings between 0.65 and 1 roughly every 1.57 seconds. It uses unscaled time,
            // so the pencil still pulses when the game is paused.
            color.a = .65f + .35f * (.5f + .5f * Mathf.Sin(Time.unscaledTime * 4f));
            _pencil.color = color;
        }

        /// <summary>
        /// Disabling the page abandons the edit without saving.
        /// </summary>
        private void OnDisable()
        {
            Finish(false);
        }
    }

    internal sealed class EquipmentNamePencil : MaskableGraphic
    {
        /// <summary>
        /// Builds the icon from seven fixed points in local units and five triangles, all tinted
        /// with Graphic.color. The pulsing color set in LateUpdate therefore re-tints the whole
        /// icon.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Color32 color = this.color;
            Vector2[] points = {
                new Vector2(-5f, -2f), new Vector2(2f, 5f), new Vector2(5f, 2f),
                new Vector2(-2f, -5f), new Vector2(-6f, -6f), new Vector2(3f, 6f), new Vector2(6f, 3f),
            };
            foreach (Vector2 point in points) vh.AddVert(new Vector3(point.x, point.y), color, Vector2.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(0, 2, 3);
            vh.AddTriangle(0, 3, 4);
            vh.AddTriangle(1, 5, 6);
            vh.AddTriangle(1, 6, 2);
        }
    }

    [HarmonyPatch(typeof(UnitEditorWeaponSlot), "UpdateUI")]
    internal static class EquippedWeaponNamePatch
    {
        /// <summary>
        /// UpdateUI receives no manager, so the manager is looked up before reading the name.
        /// </summary>
        private static void Postfix(UnitEditorWeaponSlot __instance, EquipedSlotWrapper item)
        {
            if (item?.prop != null)
            {
                EquippedItemNames.Show(__instance.nameText, EquippedItemNames.Name(EditorManagerLookup.Find(), item), item.prop.DisplayName);
            }
        }
    }

    [HarmonyPatch(typeof(UnitEditorEquipedAbilityCell), "Initialize")]
    internal static class EquippedAbilityNamePatch
    {
        private static void Postfix(UnitEditorEquipedAbilityCell __instance, EquipedSpecialAbility wrapper, UnitEditorManager manager)
        {
            if (wrapper?.prop != null)
            {
                EquippedItemNames.Show(__instance.nameText, EquippedItemNames.Name(manager, wrapper), wrapper.prop.DisplayName);
            }
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "EquipNewAbility")]
    internal static class EquippedAbilityNameReadyPatch
    {
        /// <summary>
        /// Ability names depend on position in the equipped list, so every label is redrawn after
        /// an ability is added.
        /// </summary>
        private static void Postfix(UnitEditorManager __instance) => EquippedItemNames.Refresh(__instance);
    }

    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit", typeof(Landfall.TABS.UnitBlueprint))]
    internal static class EquippedItemNamesLoadPatch
    {
        /// <summary>
        /// Runs after other LoadUnit postfixes, so the labels reflect whatever those have applied.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitEditorManager __instance)
        {
            EquippedItemNames.Refresh(__instance);
        }
    }

    [HarmonyPatch(typeof(UnitEditorEquipedClothing), "Update")]
    internal static class EquipmentNameInputPatch
    {
        /// <summary>
        /// Skips the page's own Update while editing and on the frame editing ends, but still polls
        /// for cancel.
        /// </summary>
        private static bool Prefix(UnitEditorEquipedClothing __instance)
        {
            UnitItemNameEditor editor = __instance.GetComponent<UnitItemNameEditor>();
            if (editor == null || !editor.BlocksInput) return true;
            editor.PollCancel();
            return false;
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "Update")]
    internal static class EquipmentNameCreatorInputPatch
    {
        /// <summary>
        /// Skips the manager's Update under the same condition, so keys meant for the text box are
        /// not also handled by the editor.
        /// </summary>
        private static bool Prefix(UnitEditorManager __instance)
        {
            UnitEditorUIManager ui = __instance.UIManager;
            return ui is null ||
                ui.EquipedClothing?.GetComponent<UnitItemNameEditor>()?.BlocksInput != true;
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "FlipWeapons")]
    internal static class EquipmentNameFlipPatch
    {
        /// <summary>
        /// Swaps the two hands' stored settings before the weapons move, so each name follows its
        /// weapon. Nothing is swapped when neither hand has a name.
        /// </summary>
        private static void Prefix(UnitEditorManager __instance)
        {
            UnitWeaponSettings settings = UnitWeaponData.ForEditor(__instance);
            if (string.IsNullOrEmpty(settings.right?.customName) && string.IsNullOrEmpty(settings.left?.customName)) return;
            // If either stored setting no longer matches the weapon in its hand, nothing is
            // swapped and the settings are left as they are.
            if (settings.right != null && !settings.right.Matches(UnitWeaponData.Id(__instance.GetEquipedWeapon(true)?.prop?.gameObject)) ||
                settings.left != null && !settings.left.Matches(UnitWeaponData.Id(__instance.GetEquipedWeapon(false)?.prop?.gameObject))) return;
            WeaponSlotSettings value = settings.right;
            settings.right = settings.left;
            settings.left = value;
        }
    }
}
