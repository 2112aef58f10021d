/*
 * Adds a multi-rider editor to the unit editor page and keeps it in step with the unit being
 * edited. Ensure installs a "MULTI RIDER" button beside the native rider row and registers the
 * component per manager so Find can locate it. Open builds a RiderDraftSession from the runtime
 * settings and the catalog body. Build then creates a full-screen overlay, and Refresh repopulates
 * it from the session's draft. Slot actions (assign, swap, restore) change only the draft until
 * Save commits it through UnitRiderRuntime and closes. Choose and Edit hide the overlay and hand
 * control to a picker or rider editor, whose callbacks re-check the session before resuming, while
 * LateUpdate syncs the button and layout every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using InControl;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class UnitRiderEditor : MonoBehaviour
    {
        /// <summary>
        /// False during a per-slot rider edit even though a session exists, because the overlay is
        /// hidden and the page belongs to the rider editor then.
        /// </summary>
        internal bool IsOpen => _session != null && !_editing;
        /// <summary>
        /// Also true for the rest of the frame in which Close ran, so page-level input checked
        /// later in that same frame still treats the overlay as present.
        /// </summary>
        internal bool BlocksPage => IsOpen || _closedFrame == Time.frameCount;
        /// <summary>
        /// Keyed weakly by manager, so an entry does not keep a manager alive; Ensure checks Find
        /// first, which keeps it to one editor per manager.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitRiderEditor> Editors = new ConditionalWeakTable<UnitEditorManager, UnitRiderEditor>();
        private UnitEditorManager _manager;
        private UnitEditorUnitPage _page;
        private FormationUI _ui;
        private Button _button, _choose, _remove, _swap, _save, _editTemplate;
        private readonly List<Button> _editButtons = new List<Button>();
        private RectTransform _overlay, _panel, _rail, _board, _guide, _riderGroup, _nativeRow, _riderContent;
        private readonly List<Image> _rows = new List<Image>(), _pins = new List<Image>();
        private readonly List<RectTransform> _pinRects = new List<RectTransform>(), _lines = new List<RectTransform>(), _dots = new List<RectTransform>();
        private readonly List<TMP_Text> _names = new List<TMP_Text>();
        private readonly List<GameObject> _rowPortraits = new List<GameObject>(), _pinPortraits = new List<GameObject>();
        private readonly List<UnitBlueprint> _shownRiders = new List<UnitBlueprint>();
        private TMP_Text _title, _help, _detail, _status;
        private RiderDraftSession _session;
        /// <summary>
        /// _swapFrom is -1 when no swap is pending, otherwise the slot chosen as the swap source;
        /// _closedFrame feeds BlocksPage.
        /// </summary>
        private int _selected = 0, _swapFrom = -1, _closedFrame = -1;
        private bool _guideOpen, _editing;
        /// <summary>
        /// Page tab index captured in Edit and restored by ResumeEdit.
        /// </summary>
        private int _editTab;
        private Button[] _footer;
        /// <summary>
        /// Starts at -1 so the first LayoutFooter call never matches a real width and always lays
        /// out.
        /// </summary>
        private float _footerWidth = -1;
        /// <summary>
        /// Board size at the last PlacePins; LateUpdate compares against it to detect resizes.
        /// </summary>
        private Vector2 _boardSize;
        /// <summary>
        /// Focus saved on Open and restored on Close so controller selection returns to where it
        /// was.
        /// </summary>
        private GameObject _previousSelection;

        internal static UnitRiderEditor Find(UnitEditorManager manager) => manager != null && Editors.TryGetValue(manager, out UnitRiderEditor editor) ? editor : null;

        /// <summary>
        /// Walks up from the native rider button to the ancestor that is a direct child of content.
        /// It puts a horizontal group at that ancestor's position, then moves the ancestor into the
        /// group beside the new button.
        /// </summary>
        internal static void Ensure(UnitEditorBasePageUI page, UnitEditorManager manager, RectTransform content, FormationUI ui)
        {
            var unitPage = page.GetComponentInParent<UnitEditorUnitPage>();
            RectTransform native = unitPage?.riderButton?.GetComponent<RectTransform>();
            // Repeated calls do nothing once an editor exists for this manager, and nothing is
            // installed without a native rider button.
            if (native == null || Find(manager) != null) return;
            RectTransform row = native;
            // If content is not an ancestor, the walk reaches a parent that is not a RectTransform
            // (or null at the root) and returns without changes.
            while (row.parent != content)
                if (row.parent is RectTransform parent) row = parent;
                else return;
            if (row.parent != content) return;
            UnitRiderEditor component = page.gameObject.AddComponent<UnitRiderEditor>();
            // The sibling index is read before the row is reparented, so the group takes exactly
            // the row's old place in content.
            component._manager = manager; component._page = unitPage; component._ui = ui; Editors.Add(manager, component); int index = row.GetSiblingIndex();
            RectTransform group = FormationUI.Rect("MultiRiderAndRider", content);
            group.SetSiblingIndex(index);
            // Height is the largest of 140, the row's current height and its preferred height;
            // e.g. a 120-high row preferring 130 gives 140.
            FormationUI.Height(group, Mathf.Max(140, Mathf.Max(row.rect.height, LayoutUtility.GetPreferredHeight(row))));
            // Width is matched to content here; RefreshButton keeps re-syncing it when content
            // changes width.
            group.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, content.rect.width);
            var layout = group.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 14; layout.childControlHeight = layout.childControlWidth = true; layout.childForceExpandWidth = false; layout.childForceExpandHeight = true;
            // The button gets a fixed 116 width with no flex, while the native row gets
            // flexibleWidth 1, so the row absorbs all remaining width.
            component._button = ui.Button("MultiRider", group, "MULTI RIDER", component.Open, FormationUI.Surface, 14);
            var buttonLayout = component._button.gameObject.AddComponent<LayoutElement>();
            buttonLayout.minWidth = buttonLayout.preferredWidth = 116; buttonLayout.flexibleWidth = 0;
            // worldPositionStays is false so the row takes its place from the group's layout
            // instead of keeping its old world offset.
            row.SetParent(group, false);
            var rowLayout = row.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>();
            rowLayout.minWidth = 0; rowLayout.flexibleWidth = 1; rowLayout.preferredWidth = 400;
            component._riderGroup = group; component._nativeRow = native; component._riderContent = content;
            // The row is now narrower than before, so its children are re-placed to fit.
            FitNativeRow(row);
            // Template for the per-slot edit buttons; if it is missing, CloneEditButton throws
            // during Build and Open cancels.
            component._editTemplate = row.Find("ContentCheat/Edit")?.GetComponent<Button>();
            // Controller navigation is linked both ways: left from the native row reaches the new
            // button and right returns, with up/down copied from the native row.
            if (native.GetComponent<Selectable>() is { } selectable)
            {
                var navigation = selectable.navigation; navigation.selectOnLeft = component._button; selectable.navigation = navigation;
                component._button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = selectable, selectOnUp = navigation.selectOnUp, selectOnDown = navigation.selectOnDown };
            }
            component.RefreshButton();
        }

        /// <summary>
        /// Moves the native row's children to fixed offsets for the narrower width; if ContentCheat
        /// or any of its six expected children is missing, the row is left untouched.
        /// </summary>
        private static void FitNativeRow(RectTransform row)
        {
            if (!(row.Find("ContentCheat") is RectTransform content)) return;
            var bg = content.Find("BG") as RectTransform;
            var title = content.Find("Title") as RectTransform;
            var unitButton = content.Find("UnitButton") as RectTransform;
            var name = content.Find("Name") as RectTransform;
            var edit = content.Find("Edit") as RectTransform;
            var remove = content.Find("Remove") as RectTransform;
            if (bg == null || title == null || unitButton == null || name == null || edit == null || remove == null) return;
            // The native GridLayoutGroup would otherwise reposition these children.
            if (row.GetComponent<GridLayoutGroup>() is { } grid) grid.enabled = false;
            FormationUI.Stretch(content, Vector2.zero, Vector2.zero);
            FormationUI.Stretch(bg, new Vector2(-8, 0), new Vector2(8, 0));
            title.anchorMin = new Vector2(0, 1); title.anchorMax = Vector2.one; title.offsetMin = new Vector2(2, -29); title.offsetMax = new Vector2(-4, -7);
            FormationUI.Place(unitButton, 0, 8, 92, 92, Vector2.zero, Vector2.zero);
            // The name is inset so it clears the 92-wide portrait on the left and the Edit and
            // Remove buttons anchored at the bottom-right.
            FormationUI.Stretch(name, new Vector2(108, 8), new Vector2(-206, -40));
            // Text may shrink from its current size down to 16 and wrap, since the name area is
            // now narrower.
            if (name.GetComponent<TMP_Text>() is { } text) { text.enableAutoSizing = true; text.fontSizeMax = text.fontSize; text.fontSizeMin = 16; text.enableWordWrapping = true; }
            FormationUI.Place(edit, -72, 8, 132, 52, new Vector2(1,0), new Vector2(1,0));
            FormationUI.Place(remove, -4, 8, 60, 52, new Vector2(1,0), new Vector2(1,0));
        }

        /// <summary>
        /// Runs every LateUpdate. It re-syncs the group width with content and mirrors the native
        /// row's visibility onto the group. It also refreshes the button's label and whether it can
        /// be pressed.
        /// </summary>
        private void RefreshButton()
        {
            // A 0.5 tolerance avoids marking the layout dirty each frame over tiny float
            // differences.
            if (Mathf.Abs(_riderGroup.rect.width - _riderContent.rect.width) > 0.5f)
            {
                _riderGroup.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _riderContent.rect.width);
                LayoutRebuilder.MarkLayoutForRebuild(_riderGroup);
            }
            bool nativeVisible = _nativeRow.gameObject.activeSelf;
            // The group, including the multi-rider button, is hidden and shown together with the
            // native rider row.
            if (_riderGroup.gameObject.activeSelf != nativeVisible) _riderGroup.gameObject.SetActive(nativeVisible);
            var settings = UnitRiderRuntime.ForEditor(_manager);
            int slots = settings?.slots.Length ?? 0;
            // Disabled when the body has no slots or while the unit is being tested.
            _button.interactable = slots > 0 && !UnitEditorManager.isTestingUnit;
            // Counts non-zero rider ids; e.g. ids [5, 0, 7] on a three-slot body show "2 / 3".
            int filled = settings == null ? 0 : settings.riderIds.Count(id => id != 0);
            _button.GetComponentInChildren<TMP_Text>().text = "MULTI RIDER\n" + filled + " / " + slots;
        }

        private void Open()
        {
            // Open does nothing while already open or while the native rider row is hidden.
            if (IsOpen || !_nativeRow.gameObject.activeSelf) return;
            var settings = UnitRiderRuntime.ForEditor(_manager); var body = UnitRiderCatalog.For(UnitRiderRuntime.Body(_manager)?.UnitBase);
            // A session needs runtime settings and a catalog body with at least one slot;
            // PlacePins relies on that slot count.
            if (settings == null || body == null || body.Slots.Length == 0) return;
            // Each opening starts at slot 0 with no pending swap.
            _session = new RiderDraftSession(body, settings, _manager.GetCurrentID()); _selected = 0; _swapFrom = -1;
            _previousSelection = EventSystem.current?.currentSelectedGameObject;
            // If building fails, Cancel clears the session and destroys any partial overlay before
            // rethrowing, so IsOpen does not stay true over a broken UI.
            try { Build(); Refresh(); }
            catch { Cancel(); throw; }
        }

        /// <summary>
        /// Builds the overlay on the root canvas: a scrolling slot list on the left, a board of
        /// slot pins on the right, and detail, status and footer rows below. Each slot appends one
        /// entry to every per-slot list, so all lists share slot indexes, which Refresh, PlacePins
        /// and Edit depend on.
        /// </summary>
        private void Build()
        {
            var root = _page.GetComponentInParent<Canvas>().rootCanvas;
            _overlay = _ui.Panel("MultiRiderOverlay", root.transform, new Color(0, 0, 0, 0.68f), false).rectTransform;
            // Last sibling, so the overlay draws above the rest of the root canvas.
            FormationUI.Stretch(_overlay, Vector2.zero, Vector2.zero); _overlay.SetAsLastSibling();
            _panel = _ui.Panel("MultiRiderPanel", _overlay, new Color(.115f, .115f, .16f)).rectTransform; FormationUI.Stretch(_panel, new Vector2(55, 50), new Vector2(-55, -50));
            _title = _ui.Text("Title", _panel, "", 29, TextAlignmentOptions.Left); FormationUI.Place(_title.rectTransform, 28, -24, 1000, 42);
            _help = _ui.Text("Help", _panel, "Choose a slot. Select a unit, or swap riders between compatible slots.", 16, TextAlignmentOptions.Left, FormationUI.Muted); FormationUI.Place(_help.rectTransform, 30, -72, 1100, 36);
            FormationUI.Place((_ui.Button("Close", _panel, "×", Cancel, FormationUI.Inset, 27).transform as RectTransform), -28, -28, 46, 46, Vector2.one, Vector2.one);
            FormationUI.Place((_ui.Button("BaseGuide", _panel, "BASE GUIDE", ToggleGuide, FormationUI.Inset, 14).transform as RectTransform), -88, -32, 148, 38, Vector2.one, Vector2.one);

            _rail = _ui.Panel("Slots", _panel, FormationUI.Inset).rectTransform;
            // The rail takes the left 30% of the panel and the board the rest; both leave 174 at
            // the bottom for detail, status and footer, and 116 at the top for title and help.
            _rail.anchorMin = Vector2.zero; _rail.anchorMax = new Vector2(.3f, 1); _rail.offsetMin = new Vector2(28, 174); _rail.offsetMax = new Vector2(-12, -116);
            var railScroll = _rail.gameObject.AddComponent<ScrollRect>(); railScroll.horizontal = false; railScroll.movementType = ScrollRect.MovementType.Clamped; railScroll.scrollSensitivity = 38; _rail.gameObject.AddComponent<RectMask2D>();
            var list = FormationUI.Rect("SlotList", _rail); list.anchorMin = new Vector2(0, 1); list.anchorMax = Vector2.one; list.pivot = new Vector2(.5f, 1); list.offsetMin = new Vector2(10, 0); list.offsetMax = new Vector2(-10, -10); railScroll.content = list; railScroll.viewport = _rail;
            var railLayout = list.gameObject.AddComponent<VerticalLayoutGroup>(); railLayout.spacing = 9; railLayout.childControlHeight = railLayout.childControlWidth = true; railLayout.childForceExpandHeight = false;
            // The list grows to its rows' preferred height, which gives the ScrollRect something
            // to scroll.
            list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _board = _ui.Panel("FixedAttachments", _panel, FormationUI.Inset).rectTransform;
            _board.anchorMin = new Vector2(.3f, 0); _board.anchorMax = Vector2.one; _board.offsetMin = new Vector2(12, 174); _board.offsetMax = new Vector2(-28, -116); _board.gameObject.AddComponent<RectMask2D>();
            var grid = FormationUI.Rect("AttachmentGrid", _board); FormationUI.Stretch(grid, Vector2.zero, Vector2.zero); grid.gameObject.AddComponent<FormationGrid>().raycastTarget = false;
            FormationUI.Place(_ui.Text("Front", _board, "FRONT", 13, TextAlignmentOptions.Center, FormationUI.Muted).rectTransform, 0, -8, 120, 24, new Vector2(.5f, 1), new Vector2(.5f, 1));
            FormationUI.Place(_ui.Text("Rear", _board, "BACK", 13, TextAlignmentOptions.Center, FormationUI.Muted).rectTransform, 0, 8, 120, 24, new Vector2(.5f, 0), new Vector2(.5f, 0));
            // Cleared so a reopened overlay starts fresh; the old widgets were destroyed with the
            // previous overlay.
            _rows.Clear(); _pins.Clear(); _pinRects.Clear(); _lines.Clear(); _dots.Clear(); _names.Clear(); _editButtons.Clear(); _rowPortraits.Clear(); _pinPortraits.Clear(); _shownRiders.Clear();
            for (int index = 0; index < _session.Body.Slots.Length; index++)
            {
                // A per-iteration copy, because the lambdas would otherwise all capture the shared
                // loop variable and see its final value.
                int slot = index;
                var row = _ui.Button("Slot" + index, list, "", () => Select(slot), FormationUI.Surface, 16);
                FormationUI.Height(row.transform as RectTransform, 82);
                _rows.Add(row.GetComponent<Image>());
                var title = _ui.Text("SlotTitle", row.transform, (index + 1) + "  " + _session.Body.Slots[index].Name, 16); FormationUI.Place(title.rectTransform, 72, -8, 380, 27);
                var name = _ui.Text("RiderName", row.transform, "", 14, color: FormationUI.Muted); FormationUI.Place(name.rectTransform, 72, -38, 380, 34); name.enableWordWrapping = true; _names.Add(name);
                // Stretch slot text to the right edge of the row.
                title.rectTransform.anchorMax = new Vector2(1, 1); title.rectTransform.offsetMax = new Vector2(-10, -8);
                name.rectTransform.anchorMax = new Vector2(1, 1); name.rectTransform.offsetMax = new Vector2(-10, -38);
                _editButtons.Add(CloneEditButton(row.transform, slot));
                // Null placeholders make Refresh create each portrait on its first pass.
                _rowPortraits.Add(null);
                _pinPortraits.Add(null);
                _shownRiders.Add(null);
                var line = _ui.Panel("AnchorLine" + index, _board, FormationUI.Muted, false); line.raycastTarget = false;
                _lines.Add(line.rectTransform);
                var dot = _ui.Panel("NativeAnchor" + index, _board, FormationUI.Placement, false); dot.raycastTarget = false;
                _dots.Add(dot.rectTransform);
                var selection = _ui.Button("FixedSlot" + index, _board, (index + 1).ToString(), () => Select(slot), FormationUI.Surface, 19);
                _pins.Add(selection.GetComponent<Image>()); _pinRects.Add(selection.transform as RectTransform);
            }
            _detail = _ui.Text("SelectedSlot", _panel, "", 18, TextAlignmentOptions.Left); FormationUI.Place(_detail.rectTransform, 30, 125, 1300, 35, Vector2.zero, Vector2.zero);
            _status = _ui.Text("Status", _panel, "Positions and poses follow the base. Save riders, then save the unit.", 14, TextAlignmentOptions.Left, FormationUI.Muted); FormationUI.Place(_status.rectTransform, 30, 83, 1500, 36, Vector2.zero, Vector2.zero);

            _choose = _ui.Button("ChooseRider", _panel, "CHOOSE UNIT", Choose, FormationUI.Accent, 15); FormationUI.Place(_choose.transform as RectTransform, 28, 26, 190, 43, Vector2.zero, Vector2.zero);
            // The first press stores the selected slot as swap source and a second press cancels;
            // the swap itself happens in Select.
            _swap = _ui.Button("SwapSlots", _panel, "SWAP SLOTS", () => { _swapFrom = _swapFrom < 0 ? _selected : -1; Refresh(); }, null, 15);
            FormationUI.Place(_swap.transform as RectTransform, 230, 26, 166, 43, Vector2.zero, Vector2.zero);
            // Clears only the draft slot; nothing is committed until Save.
            _remove = _ui.Button("RemoveRider", _panel, "REMOVE", () => { _session.Assign(_selected, null); Refresh(); }, FormationUI.Danger, 15);
            FormationUI.Place(_remove.transform as RectTransform, 408, 26, 132, 43, Vector2.zero, Vector2.zero);
            var reset = _ui.Button("ResetRiders", _panel, "RESTORE RIDERS", Reset, FormationUI.Inset, 14);
            FormationUI.Place(reset.transform as RectTransform, 552, 26, 180, 43, Vector2.zero, Vector2.zero);
            var cancel = _ui.Button("Cancel", _panel, "CANCEL", Cancel, null, 15);
            FormationUI.Place(cancel.transform as RectTransform, -270, 26, 132, 43, new Vector2(1, 0), new Vector2(1, 0));
            _save = _ui.Button("SaveRiders", _panel, "SAVE RIDERS", Save, FormationUI.Accent, 15);
            FormationUI.Place(_save.transform as RectTransform, -28, 26, 230, 43, new Vector2(1, 0), new Vector2(1, 0));
            // Order matters: LayoutFooter treats entries 0–3 as the left group, 4 as Cancel and 5
            // as Save.
            _footer = new[] { _choose, _swap, _remove, reset, cancel, _save };
            _footerWidth = -1f;
            LayoutFooter();
        }

        /// <summary>
        /// Copies the native Edit button into a cell at the right of a slot row. The copy gets a
        /// fresh onClick, so the native listeners do not run and clicks go only to Edit(slot).
        /// </summary>
        private Button CloneEditButton(Transform parent, int slot)
        {
            if (_editTemplate == null) throw new InvalidOperationException("The native rider Edit Unit button is unavailable.");
            RectTransform cell = FormationUI.Rect("RiderEdit" + slot, parent);
            // Instantiating under an inactive cell keeps the copy's components inactive until its
            // animations are removed and its transform is reset.
            cell.gameObject.SetActive(false);
            FormationUI.Place(cell, -10f, 0f, 132f, 52f, new Vector2(1f, .5f), new Vector2(1f, .5f));
            GameObject copy = Instantiate(_editTemplate.gameObject, cell, false);
            copy.name = "EditUnit";
            Button button = copy.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Edit(slot));
            // Remove the native animations from the copy.
            foreach (CodeAnimation animation in copy.GetComponents<CodeAnimation>())
            {
                animation.enabled = false;
                // Disabled first because Destroy only takes effect at the end of the frame.
                Destroy(animation);
            }
            FormationUI.Stretch((RectTransform)copy.transform, Vector2.zero, Vector2.zero);
            copy.transform.localScale = Vector3.one; copy.transform.localRotation = Quaternion.identity;
            button.interactable = true; copy.SetActive(true);
            cell.gameObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// Scales the footer buttons to the panel width, and skips the work when the width changed
        /// by less than 0.5.
        /// </summary>
        private void LayoutFooter()
        {
            float width = _panel.rect.width;
            if (Math.Abs(width - _footerWidth) < .5f) return;
            _footerWidth = width;
            // Scale is (width − 96) / 1078 clamped to 0..1; e.g. width 1174 gives 1 (full sizes)
            // and width 635 gives 0.5.
            float scale = Mathf.Clamp01((width - 96f) / 1078f);
            float x = 28f;
            float[] widths = { 190, 166, 132, 180 };
            for (int i = 0; i < 4; i++)
            {
                FormationUI.Place(_footer[i].transform as RectTransform, x, 26, widths[i] * scale, 43, Vector2.zero, Vector2.zero);
                // Each step adds the scaled width plus a scaled 12 gap; at scale 1 the buttons
                // start at 28, 230, 408 and 552, matching Build.
                x += (widths[i] + 12) * scale;
            }
            FormationUI.Place(_footer[5].transform as RectTransform, -28, 26, 230 * scale, 43, new Vector2(1, 0), new Vector2(1, 0));
            // Cancel sits 242·scale left of Save's offset, which is Save's 230 width plus a 12
            // gap.
            FormationUI.Place(_footer[4].transform as RectTransform, -28 - 242 * scale, 26, 132 * scale, 43, new Vector2(1, 0), new Vector2(1, 0));
            foreach (Button button in _footer)
            {
                // Long labels shrink rather than spilling over neighbouring buttons.
                TMP_Text label = button.GetComponentInChildren<TMP_Text>();
                label.enableAutoSizing = true;
                label.fontSizeMin = 10;
                label.fontSizeMax = 15;
                label.enableWordWrapping = false;
            }
        }

        /// <summary>
        /// Rebuilds every visible value from the draft: title count, slot rows and pins,
        /// navigation, detail, footer states, and finally pin positions. Does nothing once the
        /// session is gone.
        /// </summary>
        private void Refresh()
        {
            if (_session is null) return;
            var slots = _session.Body.Slots;
            var slot = slots[_selected];
            _title.text = "MULTI RIDER  ·  " + _session.Body.Name.ToUpperInvariant() + "  ·  " + _session.Draft.riderIds.Count(id => id != 0) + " / " + slots.Length;
            for (int index = 0; index < slots.Length; index++)
            {
                var unit = _session.Draft.Resolve(index);
                // Portraits are replaced only when the resolved rider changed or none exists yet,
                // so an unchanged slot keeps its images.
                if (unit != _shownRiders[index] || _rowPortraits[index] == null)
                {
                    if (_rowPortraits[index] != null) Destroy(_rowPortraits[index]);
                    if (_pinPortraits[index] != null) Destroy(_pinPortraits[index]);
                    _shownRiders[index] = unit;
                    // Unit portrait in the slot row.
                    Image image = _ui.Portrait("RiderPortrait", _rows[index].transform, unit, 44);
                    FormationUI.Place(image.rectTransform, 12, -20, 44, 44);
                    _rowPortraits[index] = image.gameObject;
                    Image marker = _ui.Portrait("RiderPortrait", _pinRects[index], unit, 42);
                    marker.raycastTarget = false;
                    FormationUI.Place(marker.rectTransform, 0, 0, 42, 42, Vector2.one * .5f, Vector2.one * .5f);
                    _pinPortraits[index] = marker.gameObject;
                    var number = _pinRects[index].GetComponentInChildren<TMP_Text>();
                    // An empty slot's pin shows a large "+" filling it; a filled slot shows a
                    // small number badge, moved last so it draws over the new portrait.
                    number.text = unit == null ? "+" : (index + 1).ToString();
                    number.fontSize = unit == null ? 23 : 13;
                    if (unit != null) FormationUI.Place(number.rectTransform, 16, 16, 22, 22, Vector2.one * .5f, Vector2.one * .5f);
                    else FormationUI.Stretch(number.rectTransform, Vector2.zero, Vector2.zero);
                    number.transform.SetAsLastSibling();
                }
                // "MISSING UNIT" means the slot holds a non-zero id that no longer resolves, as
                // opposed to an empty id of 0.
                _names[index].text = (unit == null ? (_session.Draft.At(index).m_ID == 0 ? "EMPTY" : "MISSING UNIT") : UnitFormationEditor.UnitName(unit)) + "  ·  " + slots[index].Kind;
                _editButtons[index].gameObject.SetActive(unit != null);
                // With an edit button shown, text stops 154 from the right to clear the 132-wide
                // edit cell placed 10 in; otherwise 10.
                float nameRight = unit != null ? 154 : 10;
                _names[index].rectTransform.offsetMax = new Vector2(-nameRight, -38);
                if (_rows[index].transform.Find("SlotTitle") is RectTransform title) title.offsetMax = new Vector2(-nameRight, -8);
                _rows[index].color = index == _selected ? FormationUI.Accent : FormationUI.Surface;
                _pins[index].color = index == _selected ? FormationUI.Accent : FormationUI.Surface;
            }
            for (int index = 0; index < slots.Length; index++)
            {
                var selectButton = _rows[index].GetComponent<Button>(); var editButton = _editButtons[index];
                // Both ends of the list wrap to the Choose button, so the controller can always
                // reach the footer.
                var up = index > 0 ? _rows[index - 1].GetComponent<Button>() : _choose;
                var down = index + 1 < slots.Length ? _rows[index + 1].GetComponent<Button>() : _choose;
                // Right leads to the row's edit button when it is shown, otherwise to the slot's
                // pin on the board.
                selectButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down, selectOnRight = editButton.gameObject.activeSelf ? editButton : _pins[index].GetComponent<Button>() };
                editButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = selectButton, selectOnUp = up, selectOnDown = down };
            }
            var offset = slot.Position;
            _detail.text = "SLOT " + (_selected + 1) + "  ·  " + slot.Name + "  ·  " + slot.Kind + "  ·  Position: " + offset.x.ToString("0.##") + ", " + offset.y.ToString("0.##") + ", " + offset.z.ToString("0.##") + " m";
            // Enabled whenever the slot holds an id, including a missing unit, so broken entries
            // can be cleared.
            _remove.interactable = _session.Draft.At(_selected).m_ID != 0;
            _swap.interactable = slots.Length > 1;
            _swap.GetComponentInChildren<TMP_Text>().text = _swapFrom >= 0 ? "CANCEL SWAP" : "SWAP SLOTS";
            _choose.GetComponentInChildren<TMP_Text>().text = _session.Draft.At(_selected).m_ID == 0 ? "CHOOSE UNIT" : "REPLACE UNIT";
            // Any status set before this line is overwritten, so messages that must survive are
            // written after Refresh.
            _status.text = _swapFrom >= 0 ? "Choose another slot to swap units. Only compatible attachments accept the swap." : "Positions and poses follow the base. Save riders, then save the unit.";
            PlacePins();
        }

        private void PlacePins()
        {
            if (_board == null || _session == null) return;
            _boardSize = _board.rect.size;
            var slots = _session.Body.Slots;
            // Radius is the largest |x| or |z| over all slots plus 0.8, at least 1.5. Slots are
            // drawn top-down on x/z, and Max needs at least one slot, which Open ensures.
            float radius = Mathf.Max(1.5f, slots.Max(slot => Mathf.Max(Mathf.Abs(slot.Position.x), Mathf.Abs(slot.Position.z))) + .8f);
            // Pixels per metre fit 2·radius into the board minus margins, at least 1; e.g. radius
            // 2 on a 610×490 board gives min(500, 400) / 4 = 100.
            float scale = Mathf.Max(1, Mathf.Min(_boardSize.x - 110, _boardSize.y - 90) / (radius * 2));
            var anchors = slots.Select(slot => new Vector2(slot.Position.x, slot.Position.z) * scale).ToArray();
            // Labels start as a copy of the anchors; only labels move, so dots stay at the true
            // positions.
            var labels = anchors.ToArray();
            // Push overlapping labels apart so each slot stays readable.
            for (int pass = 0; pass < 16; pass++)
                for (int a = 0; a < labels.Length; a++)
                    for (int b = a + 1; b < labels.Length; b++)
                    {
                        Vector2 delta = labels[b] - labels[a];
                        float distance = delta.magnitude;
                        if (distance >= 65) continue;
                        Vector2 push = (distance > .01f ? delta / distance : Vector2.right) * (65 - distance) * .5f;
                        labels[a] -= push; labels[b] += push;
                    }
            for (int index = 0; index < slots.Length; index++)
            {
                FormationUI.Place(_pinRects[index], labels[index].x, labels[index].y, 54, 54, Vector2.one * .5f, Vector2.one * .5f);
                FormationUI.Place(_dots[index], anchors[index].x, anchors[index].y, 6, 6, Vector2.one * .5f, Vector2.one * .5f);
                // The connector is centred between pin and dot, as long as their distance (at
                // least 2) and rotated to their angle.
                Vector2 delta = labels[index] - anchors[index], midpoint = (labels[index] + anchors[index]) * .5f;
                FormationUI.Place(_lines[index], midpoint.x, midpoint.y, Mathf.Max(2, delta.magnitude), 2, Vector2.one * .5f, Vector2.one * .5f);
                _lines[index].localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            }
        }

        private void Select(int slot)
        {
            // With a swap pending, this click completes it and selects the target. The rejection
            // message is written after Refresh, which would otherwise replace it.
            if (_swapFrom >= 0) { bool swapped = _session.Swap(_swapFrom, slot); _swapFrom = -1; _selected = slot; Refresh(); if (!swapped) _status.text = "These rider units cannot use each other's attachment. Choose compatible units."; }
            else { _selected = slot; Refresh(); }
        }

        private void Choose()
        {
            // The slot and session are captured so picker callbacks act on the session that opened
            // them; assignment fails if the overlay was closed or reopened meanwhile.
            int slot = _selected; var session = _session;
            _overlay.gameObject.SetActive(false);
            UnitFormationEditor.Find(_manager)?.OpenRiderPicker(
                unit => ReferenceEquals(session, _session) && session.Assign(slot, unit),
                unit => UnitRiderCatalog.CanRide(unit, session.Body.Slots[slot]) && !UnitFormationData.WouldCreateCycle(unit, _manager.GetCurrentID()),
                navigate => { if (_session == null) return; if (navigate) { _overlay.gameObject.SetActive(true); Refresh(); } else Cancel(); },
                "SELECT RIDER  ·  " + session.Body.Slots[slot].Name.ToUpperInvariant());
        }

        /// <summary>
        /// Opens the rider editor for one slot; ignored without a session, during another edit, for
        /// an out-of-range slot, or when the slot has no resolved rider.
        /// </summary>
        private void Edit(int slot)
        {
            var session = _session;
            if (session == null || _editing || slot < 0 || slot >= session.Body.Slots.Length || session.Draft.Resolve(slot) == null) return;
            _selected = slot; _swapFrom = -1;
            // Reads the page's private currentPage field by reflection, so ResumeEdit can switch
            // the page back afterwards.
            _editTab = (int)AccessTools.Field(typeof(TabbedUIComponent), "currentPage").GetValue(_page);
            _editing = true; _overlay.gameObject.SetActive(false);
            // If the rider editor cannot open, the overlay is resumed at once and the status then
            // explains why.
            if (!RiderUnitEditor.OpenSlot(_manager, session, slot, saved => ResumeEdit(session, slot, saved)))
            {
                ResumeEdit(session, slot, false);
                if (_status != null) _status.text = "Could not open this rider. Close Multi Rider and reopen it.";
            }
        }

        private void ResumeEdit(RiderDraftSession session, int slot, bool saved)
        {
            // Return the page to the tab it showed before editing.
            if (this == null || !ReferenceEquals(_session, session) || !_editing) return;
            _editing = false; _page.SwitchTab(_editTab, true, true);
            // If the overlay vanished during the edit, the remaining state is closed out instead
            // of refreshed.
            if (_overlay == null) { Cancel(); return; }
            // Moved last again, because the rider editor may have added canvas content above it.
            _overlay.SetAsLastSibling();
            _overlay.gameObject.SetActive(true); Refresh();
            _status.text = saved ? "Rider updated for this unit. Save riders, then save the unit." : "Rider edits discarded. Save riders, then save the unit.";
            EventSystem.current?.SetSelectedGameObject(_editButtons[slot].gameObject);
        }

        /// <summary>
        /// Copies the baseline rider for each index back into the same draft index, discarding
        /// draft changes, and cancels any pending swap.
        /// </summary>
        private void Reset()
        {
            var baseline = UnitRiderRuntime.Baseline(_manager);
            for (int index = 0; index < _session.Draft.slots.Length; index++) _session.Draft.Restore(index, baseline, index);
            _swapFrom = -1; Refresh();
        }

        /// <summary>
        /// Passes both the opening snapshot and the draft to UnitRiderRuntime.Save. On success the
        /// overlay closes and the button and preview refresh; on failure it stays open with a
        /// message.
        /// </summary>
        private void Save()
        {
            if (UnitRiderRuntime.Save(_manager, _session.Opening, _session.Draft)) { Cancel(); RefreshButton(); UnitFormationPreview.RequestRefresh(_manager); }
            else _status.text = "The unit changed or a rider is incompatible. Reopen Multi Rider and choose valid units.";
        }

        /// <summary>
        /// The guide panel is built on first open over the board area, then only shown or hidden.
        /// </summary>
        private void ToggleGuide()
        {
            _guideOpen = !_guideOpen;
            if (!_guideOpen) { if (_guide != null) _guide.gameObject.SetActive(false); return; }
            if (_guide != null) { _guide.gameObject.SetActive(true); return; }
            _guide = _ui.Panel("BaseGuide", _panel, FormationUI.Inset).rectTransform;
            _guide.anchorMin = new Vector2(.3f, 0); _guide.anchorMax = Vector2.one; _guide.offsetMin = new Vector2(12, 174); _guide.offsetMax = new Vector2(-28, -116);
            var scroll = _guide.gameObject.AddComponent<ScrollRect>(); scroll.horizontal = false; scroll.scrollSensitivity = 40; _guide.gameObject.AddComponent<RectMask2D>();
            var content = FormationUI.Rect("GuideRows", _guide); content.anchorMin = new Vector2(0, 1); content.anchorMax = Vector2.one; content.pivot = new Vector2(.5f, 1); content.offsetMin = new Vector2(16, 0); content.offsetMax = new Vector2(-16, -12);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>(); layout.spacing = 7; layout.childControlHeight = layout.childControlWidth = true; layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = _guide; scroll.content = content;
            var database = ContentDatabase.Instance();
            // Gathers bodies from all unit bases plus the bases of all blueprints, keeps the first
            // body per Id, and sorts them by name.
            var bases = database.GetAllUnitBases().Concat(database.GetAllUnitBlueprints().Where(unit => unit?.UnitBase != null).Select(unit => unit.UnitBase)).Where(asset => asset != null).Select(UnitRiderCatalog.For).GroupBy(body => body.Id).Select(group => group.First()).OrderBy(body => body.Name);
            foreach (var body in bases)
                FormationUI.Height(_ui.Text("Base", content, body.Name + "  ·  " + body.Slots.Length + " native slots" + (body.Slots.Length == 0 ? "  ·  No attachments" : "  ·  " + string.Join(", ", body.Slots.Select(slot => slot.Kind).Distinct())), 16, TextAlignmentOptions.Left, body.Slots.Length == 0 ? FormationUI.Muted : Color.white).rectTransform, 42);
        }

        /// <summary>
        /// While a rider edit owns this session, cancel is ignored so the edit's callback can still
        /// resume the overlay.
        /// </summary>
        internal void Cancel() { if (_editing && RiderUnitEditor.OwnsDraft(_manager, _session)) return; Close(); }
        /// <summary>
        /// Clears all session state, records the closing frame for BlocksPage, destroys the overlay
        /// (panel and guide with it) and restores the earlier focus. Also runs from OnDestroy when
        /// nothing is open.
        /// </summary>
        private void Close()
        {
            _session = null; _swapFrom = -1; _guideOpen = false; _editing = false; _closedFrame = Time.frameCount;
            if (_overlay != null) Destroy(_overlay.gameObject);
            _overlay = _panel = _guide = null;
            EventSystem.current?.SetSelectedGameObject(_previousSelection);
            _previousSelection = null;
        }
        private void LateUpdate()
        {
            if (_manager == null) return;
            RefreshButton();
            // The panel can be resized while open; lay out again when it is.
            if (IsOpen && _overlay != null && _overlay.gameObject.activeSelf)
            {
                // Pins are re-placed only when the board size moves by more than 1 (squared
                // length), not every frame.
                LayoutFooter(); if ((_board.rect.size - _boardSize).sqrMagnitude > 1) PlacePins();
                // The back action cancels the overlay; BlocksPage keeps that same press from also
                // reaching the page this frame.
                if (Landfall.TABS_Input.PlayerActions.Instance.m_back.WasPressed) Cancel();
            }
        }
        /// <summary>
        /// Closes any open overlay and removes the weak-table entry, so Find returns null for this
        /// manager afterwards.
        /// </summary>
        private void OnDestroy() { Close(); if (_manager != null) Editors.Remove(_manager); }
    }
}
