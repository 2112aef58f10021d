/*
 * Adds a MULTI RIDER button beside the unit editor's rider row and opens a full-screen overlay for
 * editing a draft of the unit's rider seats. Ensure attaches one editor per UnitEditorManager.
 * Open builds a RiderDraftSession from the current rider settings and the body's seat catalog.
 * Build creates one list row and one board pin per seat, and Refresh repaints them from the draft.
 * RiderSlotDrag and RiderSlotTarget components call the drag methods, which swap seats on release.
 * LateUpdate drives layout, pin placement, drag scrolling and animation each frame, and Save hands
 * the opening and draft settings to UnitRiderRuntime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Landfall.TABS_Input;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The MonoBehaviour sits on the unit page object. The overlay it builds is parented to the
    /// root canvas instead, so Close must destroy it explicitly.
    /// </summary>
    internal sealed class UnitRiderEditor : MonoBehaviour
    {
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so a registration does not keep a discarded
        /// manager alive. Ensure checks Find first, so each manager maps to at most one editor.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitRiderEditor>
            Editors = new ConditionalWeakTable<UnitEditorManager, UnitRiderEditor>();

        /// <summary>
        /// False while a rider is being edited, even though the session survives. This stops
        /// LateUpdate's overlay work and blocks new drags until ResumeEdit clears _editing.
        /// </summary>
        internal bool IsOpen => _session != null && !_editing;
        /// <summary>
        /// Also true during the frame in which Close ran. Callers can then treat the input that
        /// closed the overlay as still consumed for that frame.
        /// </summary>
        internal bool BlocksPage => IsOpen || _closedFrame == Time.frameCount;
        /// <summary>
        /// Returns null for a null manager or for a manager that has no registered editor.
        /// </summary>
        internal static UnitRiderEditor Find(UnitEditorManager manager)
        {
            return manager != null && Editors.TryGetValue(manager, out var editor) ? editor : null;
        }

        /// <summary>
        /// Does nothing unless the page has a native rider button and no editor exists yet for the
        /// manager. It finds the native row's ancestor directly under content, puts a horizontal
        /// group in its place, and seats the new button to the left of that row.
        /// </summary>
        internal static void Ensure(
            UnitEditorBasePageUI page,
            UnitEditorManager manager,
            RectTransform content,
            FormationUI ui)
        {
            var unitPage = page.GetComponentInParent<UnitEditorUnitPage>();
            var native = unitPage?.riderButton?.GetComponent<RectTransform>();
            if (native == null || Find(manager) != null) return;

            // Climbs from the rider button to the ancestor whose parent is content. The climb
            // stops early if a parent is not a RectTransform, and the check after the loop then
            // aborts.
            var row = native;
            while (row.parent != content && row.parent is RectTransform parent)
                row = parent;
            if (row.parent != content) return;

            var editor = page.gameObject.AddComponent<UnitRiderEditor>();
            editor._manager = manager;
            editor._page = unitPage;
            editor._ui = ui;
            Editors.Add(manager, editor);

            // The index is read before the group is created, so SetSiblingIndex puts the group
            // exactly where the row stood in content.
            var index = row.GetSiblingIndex();
            var group = FormationUI.Rect("MultiRiderAndRider", content);
            group.SetSiblingIndex(index);
            // Takes the largest of 140, the row's current height and its preferred height. For
            // example, a row 120 tall with preferred height 100 gives 140.
            FormationUI.Height(group, Mathf.Max(140f, Mathf.Max(row.rect.height,
                LayoutUtility.GetPreferredHeight(row))));
            // Sets the initial width only. RefreshButton re-matches it every frame while the two
            // widths differ by more than 0.5.
            group.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, content.rect.width);

            var groupLayout = group.gameObject.AddComponent<HorizontalLayoutGroup>();
            groupLayout.spacing = 14f;
            // Widths are driven by the LayoutElements below: the new button stays fixed at 116 and
            // the native row takes all remaining width.
            groupLayout.childControlHeight = groupLayout.childControlWidth = true;
            groupLayout.childForceExpandWidth = false;
            groupLayout.childForceExpandHeight = true;

            editor._button = ui.Button("MultiRider", group, "MULTI RIDER",
                editor.Open, FormationUI.Surface, 14f);
            var buttonLayout = editor._button.gameObject.AddComponent<LayoutElement>();
            buttonLayout.minWidth = buttonLayout.preferredWidth = 116f;
            buttonLayout.flexibleWidth = 0f;

            // Reparenting with worldPositionStays false lets the row adopt the group's layout
            // instead of keeping its old screen position.
            row.SetParent(group, false);
            // Reuses an existing LayoutElement rather than adding a second one to the row.
            var rowLayout = row.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>();
            rowLayout.minWidth = 0f;
            rowLayout.flexibleWidth = 1f;
            rowLayout.preferredWidth = 400f;
            editor._riderGroup = group;
            editor._nativeRow = native;
            editor._riderContent = content;
            // Must run after reparenting, because the row's children are re-laid out for its new,
            // narrower width.
            FitNativeRow(row);
            // May be null if the native row has no Edit button. CloneEditButton then throws during
            // Build, and Open's catch closes the overlay.
            editor._editTemplate = row.Find("ContentCheat/Edit")?.GetComponent<Button>();
            var nativeButton = native.GetComponent<Selectable>();
            if (nativeButton != null)
            {
                // Links gamepad navigation both ways: left from the native rider button reaches
                // the new button, and right from the new button returns. Up and down are copied so
                // vertical movement is unchanged.
                var left = nativeButton.navigation;
                left.selectOnLeft = editor._button;
                nativeButton.navigation = left;
                editor._button.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnRight = nativeButton,
                    selectOnUp = left.selectOnUp,
                    selectOnDown = left.selectOnDown
                };
            }
            // Sets the label and interactable state immediately, without waiting for the first
            // LateUpdate.
            editor.RefreshButton();
        }

        /// <summary>
        /// Positions the native rider row's children by hand. It returns without changes if any of
        /// the six expected children is missing, so a partial match never leaves the row
        /// half-arranged.
        /// </summary>
        private static void FitNativeRow(RectTransform row)
        {
            var rider = row.Find("ContentCheat") as RectTransform;
            if (rider == null) return;
            var bg = rider.Find("BG") as RectTransform;
            var title = rider.Find("Title") as RectTransform;
            var unit = rider.Find("UnitButton") as RectTransform;
            var name = rider.Find("Name") as RectTransform;
            var edit = rider.Find("Edit") as RectTransform;
            var remove = rider.Find("Remove") as RectTransform;
            if (bg == null || title == null || unit == null || name == null || edit == null || remove == null)
                return;
            // A grid layout would overwrite the manual positions below, so it is disabled.
            if (row.GetComponent<GridLayoutGroup>() is GridLayoutGroup grid) grid.enabled = false;
            FormationUI.Stretch(rider, Vector2.zero, Vector2.zero);
            FormationUI.Stretch(bg, new Vector2(-8f, 0f), new Vector2(8f, 0f));
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = Vector2.one;
            title.offsetMin = new Vector2(2f, -29f);
            title.offsetMax = new Vector2(-4f, -7f);
            FormationUI.Place(unit, 0f, 8f, 92f, 92f, Vector2.zero, Vector2.zero);
            // The name fills the space between the 92-wide portrait, with margin, and the Edit and
            // Remove buttons on the right.
            FormationUI.Stretch(name, new Vector2(108f, 8f), new Vector2(-206f, -40f));
            if (name.GetComponent<TMP_Text>() is TMP_Text nameText)
            {
                nameText.enableAutoSizing = true;
                // Auto-sizing may shrink the name down to 16 but never grows it past its original
                // font size.
                nameText.fontSizeMax = nameText.fontSize;
                nameText.fontSizeMin = 16f;
                nameText.enableWordWrapping = true;
            }
            // Both buttons are anchored to the bottom-right corner, with Edit placed to the left
            // of Remove.
            FormationUI.Place(edit, -72f, 8f, 132f, 52f, new Vector2(1f, 0f), new Vector2(1f, 0f));
            FormationUI.Place(remove, -4f, 8f, 60f, 52f, new Vector2(1f, 0f), new Vector2(1f, 0f));
        }

        /// <summary>
        /// Called every LateUpdate, so it also keeps the group's width and visibility in line with
        /// the native row. The button is disabled while the unit is being tested or when the body
        /// offers no seats.
        /// </summary>
        private void RefreshButton()
        {
            if (Mathf.Abs(_riderGroup.rect.width - _riderContent.rect.width) > 0.5f)
            {
                _riderGroup.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                    _riderContent.rect.width);
                LayoutRebuilder.MarkLayoutForRebuild(_riderGroup);
            }
            var nativeVisible = _nativeRow.gameObject.activeSelf;
            if (_riderGroup.gameObject.activeSelf != nativeVisible)
                _riderGroup.gameObject.SetActive(nativeVisible);
            var settings = UnitRiderRuntime.ForEditor(_manager);
            var total = settings?.slots.Length ?? 0;
            _button.interactable = total > 0 && !UnitEditorManager.isTestingUnit;
            // Counts only nonzero rider ids. For example, ids {5, 0, 7} give the label "MULTI
            // RIDER\n2 / 3".
            var riders = settings == null ? 0 : settings.riderIds.Count(id => id != 0);
            _button.GetComponentInChildren<TMP_Text>().text =
                "MULTI RIDER\n" + riders + " / " + total;
        }

        /// <summary>
        /// Requires current rider settings and a seat catalog with at least one slot; Refresh and
        /// PlacePins rely on that non-empty slot array. If Build or Refresh throws, Cancel removes
        /// the partly built overlay before the exception is rethrown.
        /// </summary>
        private void Open()
        {
            if (IsOpen || !_nativeRow.gameObject.activeSelf) return;
            var original = UnitRiderRuntime.ForEditor(_manager);
            var body = UnitRiderRuntime.Body(_manager)?.UnitBase;
            var ride = UnitRiderCatalog.For(body);
            if (original == null || ride == null || ride.Slots.Length == 0) return;
            _session = new RiderDraftSession(ride, original, _manager.GetCurrentID());
            _selected = 0;
            // Remembered so that Close can hand gamepad focus back to whatever was selected before
            // the overlay opened.
            _previousSelection = EventSystem.current?.currentSelectedGameObject;
            try { Build(); Refresh(); }
            catch { Cancel(); throw; }
        }

        /// <summary>
        /// Creates the whole overlay: a dimmed layer on the root canvas, a panel inset from its
        /// edges, a scrolling seat list on the left 30%, a top-down board on the right, and a
        /// footer of actions. Every control lives under _overlay, so destroying it removes them
        /// all.
        /// </summary>
        private void Build()
        {
            var root = _page.GetComponentInParent<Canvas>().rootCanvas;
            _overlay = _ui.Panel("MultiRiderOverlay", root.transform,
                new Color(0f, 0f, 0f, 0.68f), false).rectTransform;
            FormationUI.Stretch(_overlay, Vector2.zero, Vector2.zero);
            // Last sibling on the root canvas draws above the unit editor and receives clicks
            // before it.
            _overlay.SetAsLastSibling();
            _panel = (RectTransform)_ui.Panel("MultiRiderPanel", _overlay,
                new Color(0.115f, 0.115f, 0.16f)).transform;
            FormationUI.Stretch(_panel, new Vector2(55f, 50f), new Vector2(-55f, -50f));

            _title = _ui.Text("Title", _panel, "", 29f, TextAlignmentOptions.Left);
            FormationUI.Place(_title.rectTransform, 28f, -24f, 1000f, 42f);
            _help = _ui.Text("Help", _panel,
                "Drag a rider onto another slot in the list or on the right to swap them.",
                16f, TextAlignmentOptions.Left, FormationUI.Muted);
            FormationUI.Place(_help.rectTransform, 30f, -72f, 1100f, 36f);
            FormationUI.Place((RectTransform)_ui.Button("Close", _panel, "×", Cancel,
                FormationUI.Inset, 27f).transform, -28f, -28f, 46f, 46f, Vector2.one, Vector2.one);
            FormationUI.Place((RectTransform)_ui.Button("BaseGuide", _panel, "BASE GUIDE",
                ToggleGuide, FormationUI.Inset, 14f).transform, -88f, -32f, 148f, 38f,
                Vector2.one, Vector2.one);

            // The list uses a clamped vertical ScrollRect with a mask. The content is
            // top-anchored, and its ContentSizeFitter grows it to the rows' total height so
            // scrolling starts only once the rows overflow.
            var rail = _ui.Panel("Slots", _panel, FormationUI.Inset);
            _rail = rail.rectTransform;
            _rail.anchorMin = Vector2.zero;
            _rail.anchorMax = new Vector2(0.3f, 1f);
            _rail.offsetMin = new Vector2(28f, 174f);
            _rail.offsetMax = new Vector2(-12f, -116f);
            var scroll = rail.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 38f;
            _slotScroll = scroll;
            rail.gameObject.AddComponent<RectMask2D>();
            var listRect = FormationUI.Rect("SlotList", _rail);
            listRect.anchorMin = new Vector2(0f, 1f);
            listRect.anchorMax = Vector2.one;
            listRect.pivot = new Vector2(0.5f, 1f);
            listRect.offsetMin = new Vector2(10f, 0f);
            listRect.offsetMax = new Vector2(-10f, -10f);
            scroll.content = listRect;
            scroll.viewport = _rail;
            var layout = listRect.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 9f;
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            listRect.gameObject.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The board shows seats from above. PlacePins maps each seat's x and z to pixels, with
            // FRONT at the top and BACK at the bottom.
            var board = _ui.Panel("FixedAttachments", _panel, FormationUI.Inset);
            _board = board.rectTransform;
            _board.anchorMin = new Vector2(0.3f, 0f);
            _board.anchorMax = Vector2.one;
            _board.offsetMin = new Vector2(12f, 174f);
            _board.offsetMax = new Vector2(-28f, -116f);
            board.gameObject.AddComponent<RectMask2D>();
            var grid = FormationUI.Rect("AttachmentGrid", _board);
            FormationUI.Stretch(grid, Vector2.zero, Vector2.zero);
            grid.gameObject.AddComponent<FormationGrid>().raycastTarget = false;
            FormationUI.Place(_ui.Text("Front", _board, "FRONT", 13f,
                TextAlignmentOptions.Center, FormationUI.Muted).rectTransform,
                0f, -8f, 120f, 24f, new Vector2(.5f, 1f), new Vector2(.5f, 1f));
            FormationUI.Place(_ui.Text("Rear", _board, "BACK", 13f,
                TextAlignmentOptions.Center, FormationUI.Muted).rectTransform,
                0f, 8f, 120f, 24f, new Vector2(.5f, 0f), new Vector2(.5f, 0f));

            // Build runs on every Open, and all of these lists are indexed by slot number. They
            // are cleared together and filled once per slot below so they stay parallel.
            _rows.Clear(); _pins.Clear(); _pinRects.Clear(); _lines.Clear();
            _dots.Clear(); _names.Clear(); _editButtons.Clear();
            _rowPortraits.Clear(); _pinPortraits.Clear(); _shownRiders.Clear();
            _slotZones.Clear(); _rowGroups.Clear();
            for (var slotIndex = 0; slotIndex < _session.Body.Slots.Length; slotIndex++)
            {
                // A fresh copy per iteration is needed because a C# for-loop variable is shared by
                // all lambdas that capture it; without it, every row would select the last slot.
                var slot = slotIndex;
                var slotZone = _ui.Panel("SlotZone" + slotIndex, listRect, Color.clear).rectTransform;
                FormationUI.Height(slotZone, 82f);
                _slotZones.Add(slotZone);
                // The zone is the drop target and stays in the list. The button inside it is the
                // card that moves to the overlay during a drag.
                var target = slotZone.gameObject.AddComponent<RiderSlotTarget>();
                target.Editor = this;
                target.Slot = slot;
                var button = _ui.Button("Slot" + slotIndex, slotZone, "",
                    () => Select(slot), FormationUI.Surface, 16f);
                FormationUI.Stretch((RectTransform)button.transform, Vector2.zero, Vector2.zero);
                _rows.Add(button.GetComponent<Image>());
                // The CanvasGroup lets a drag turn off raycasts on every row, so hits fall through
                // to the zones and pins underneath.
                _rowGroups.Add(button.gameObject.AddComponent<CanvasGroup>());
                var drag = button.gameObject.AddComponent<RiderSlotDrag>();
                drag.Editor = this; drag.Slot = slot;
                var title = _ui.Text("SlotTitle", button.transform,
                    (slotIndex + 1) + "  " + _session.Body.Slots[slotIndex].Name, 16f,
                    TextAlignmentOptions.Left);
                FormationUI.Place(title.rectTransform, 72f, -8f, 380f, 27f);
                var detail = _ui.Text("RiderName", button.transform, "", 14f,
                    TextAlignmentOptions.Left, FormationUI.Muted);
                FormationUI.Place(detail.rectTransform, 72f, -38f, 380f, 34f);
                detail.enableWordWrapping = true;
                _names.Add(detail);

                // Stretches title and detail to the right edge. Refresh then pulls that edge in
                // when an Edit button is shown.
                title.rectTransform.anchorMax = new Vector2(1f, 1f);
                title.rectTransform.offsetMax = new Vector2(-10f, -8f);
                detail.rectTransform.anchorMax = new Vector2(1f, 1f);
                detail.rectTransform.offsetMax = new Vector2(-10f, -38f);
                // Throws if the native Edit template was not found, which aborts Build.
                _editButtons.Add(CloneEditButton(button.transform, slot));
                // Null placeholders make Refresh create both portraits on its first pass, because
                // it rebuilds whenever the row portrait is null.
                _rowPortraits.Add(null); _pinPortraits.Add(null);
                _shownRiders.Add(null);

                // The guide line and dot ignore raycasts, so a drop over them still reaches the
                // pin's RiderSlotTarget.
                var guide = _ui.Panel("AnchorLine" + slotIndex, _board, FormationUI.Muted, false).rectTransform;
                guide.GetComponent<Image>().raycastTarget = false;
                _lines.Add(guide);
                var dot = _ui.Panel("NativeAnchor" + slotIndex, _board, FormationUI.Placement, false).rectTransform;
                dot.GetComponent<Image>().raycastTarget = false;
                _dots.Add(dot);
                // Each pin is both draggable and a drop target, so seats can be swapped on the
                // board as well as in the list.
                var pin = _ui.Button("FixedSlot" + slotIndex, _board, (slotIndex + 1).ToString(),
                    () => Select(slot), FormationUI.Surface, 19f);
                _pins.Add(pin.GetComponent<Image>());
                _pinRects.Add((RectTransform)pin.transform);
                var pinDrag = pin.gameObject.AddComponent<RiderSlotDrag>();
                pinDrag.Editor = this; pinDrag.Slot = slot;
                var pinTarget = pin.gameObject.AddComponent<RiderSlotTarget>();
                pinTarget.Editor = this; pinTarget.Slot = slot;
            }

            _detail = _ui.Text("SelectedSlot", _panel, "", 18f, TextAlignmentOptions.Left);
            FormationUI.Place(_detail.rectTransform, 30f, 125f, 1300f, 35f, Vector2.zero, Vector2.zero);
            _status = _ui.Text("Status", _panel,
                "Positions and poses follow the base. Save riders, then save the unit.",
                14f, TextAlignmentOptions.Left, FormationUI.Muted);
            FormationUI.Place(_status.rectTransform, 30f, 83f, 1500f, 36f, Vector2.zero, Vector2.zero);
            _choose = _ui.Button("ChooseRider", _panel, "CHOOSE UNIT", Choose,
                FormationUI.Accent, 15f);
            FormationUI.Place((RectTransform)_choose.transform, 28f, 26f, 190f, 43f,
                Vector2.zero, Vector2.zero);
            // Clears the selected slot by assigning null. Any drag in progress is cancelled first
            // so its card returns to the list.
            _remove = _ui.Button("RemoveRider", _panel, "REMOVE", delegate
            {
                CancelSlotDrag();
                _session.Assign(_selected, null);
                Refresh();
            }, FormationUI.Danger, 15f);
            FormationUI.Place((RectTransform)_remove.transform, 230f, 26f, 132f, 43f,
                Vector2.zero, Vector2.zero);
            var reset = _ui.Button("ResetRiders", _panel, "RESTORE RIDERS", Reset,
                FormationUI.Inset, 14f);
            FormationUI.Place((RectTransform)reset.transform, 552f, 26f, 180f, 43f,
                Vector2.zero, Vector2.zero);
            var cancel = _ui.Button("Cancel", _panel, "CANCEL", Cancel, null, 15f);
            FormationUI.Place((RectTransform)cancel.transform, -270f, 26f, 132f, 43f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
            _save = _ui.Button("SaveRiders", _panel, "SAVE RIDERS", Save, FormationUI.Accent, 15f);
            FormationUI.Place((RectTransform)_save.transform, -28f, 26f, 230f, 43f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
            // The order is relied on by LayoutFooter: the first three controls sit on the left,
            // index 3 is CANCEL and index 4 is SAVE.
            _footer = new[] { _choose, _remove, reset, cancel, _save };
            // Forces the first LayoutFooter call to lay out, because no real panel width equals
            // -1.
            _footerWidth = -1f;
            LayoutFooter();
        }

        /// <summary>
        /// Copies the native Edit button into a hidden holder and rewires it to edit the given
        /// slot. It throws when there is no template.
        /// </summary>
        private Button CloneEditButton(Transform parent, int slot)
        {
            if (_editTemplate == null)
                throw new InvalidOperationException("The native rider Edit Unit button is unavailable.");
            var holder = FormationUI.Rect("RiderEdit" + slot, parent);
            holder.gameObject.SetActive(false);
            FormationUI.Place(holder, -10f, 0f, 132f, 52f,
                new Vector2(1f, .5f), new Vector2(1f, .5f));

            var instance = Instantiate(_editTemplate.gameObject, holder, false);
            instance.name = "EditUnit";
            var button = instance.GetComponent<Button>();
            // A new event drops whatever click listeners were copied with the template, leaving
            // only the slot edit.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Edit(slot));
            // The copied CodeAnimation components are disabled and then destroyed. Disabling first
            // stops them at once, since Destroy takes effect only at the end of the frame.
            foreach (var animation in instance.GetComponents<CodeAnimation>())
            {
                animation.enabled = false;
                Destroy(animation);
            }
            FormationUI.Stretch((RectTransform)instance.transform, Vector2.zero, Vector2.zero);
            instance.transform.localScale = Vector3.one;
            instance.transform.localRotation = Quaternion.identity;
            button.interactable = true;
            instance.SetActive(true);
            holder.gameObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// Rescales the footer only when the panel width changes by at least 0.5. With scale =
        /// clamp01((width - 96) / 900), a 771-wide panel gives 0.75: CHOOSE is 142.5 wide at x 28,
        /// REMOVE sits at 179.5 and RESTORE at 287.5. SAVE is 172.5 wide at -28 and CANCEL sits at
        /// -209.5.
        /// </summary>
        private void LayoutFooter()
        {
            var width = _panel.rect.width;
            if (Math.Abs(width - _footerWidth) < .5f) return;
            _footerWidth = width;
            var scale = Mathf.Clamp01((width - 96f) / 900f);
            const float gap = 28f;
            var widths = new[] { 190f, 132f, 180f };
            var x = gap;
            for (var i = 0; i < 3; i++)
            {
                FormationUI.Place((RectTransform)_footer[i].transform, x, 26f,
                    widths[i] * scale, 43f, Vector2.zero, Vector2.zero);
                // Advances by the scaled width plus a 12 gap, so the left buttons never overlap at
                // any scale.
                x += (widths[i] + 12f) * scale;
            }
            FormationUI.Place((RectTransform)_footer[4].transform, -gap, 26f, 230f * scale, 43f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
            FormationUI.Place((RectTransform)_footer[3].transform, -gap - 242f * scale, 26f,
                132f * scale, 43f, new Vector2(1f, 0f), new Vector2(1f, 0f));
            // Auto-sizing between 10 and 15 keeps labels inside buttons that the scale can shrink.
            foreach (var button in _footer)
            {
                var text = button.GetComponentInChildren<TMP_Text>();
                text.enableAutoSizing = true;
                text.fontSizeMin = 10f;
                text.fontSizeMax = 15f;
                text.enableWordWrapping = false;
            }
        }

        /// <summary>
        /// Repaints everything from the draft. Portraits are rebuilt only when a slot's resolved
        /// rider differs from the one last shown, so an unchanged slot keeps its images.
        /// </summary>
        private void Refresh()
        {
            if (_session == null) return;
            var slots = _session.Body.Slots;
            var selected = slots[_selected];
            _title.text = "MULTI RIDER  ·  " + _session.Body.Name.ToUpperInvariant()
                          + "  ·  " + _session.Draft.riderIds.Count(id => id != 0)
                          + " / " + slots.Length;

            for (var i = 0; i < slots.Length; i++)
            {
                var rider = _session.Draft.Resolve(i);
                if (rider != _shownRiders[i] || _rowPortraits[i] == null)
                {
                    // Old portraits are deactivated before Destroy because Destroy is deferred.
                    // Without that, the old and new images would both show for one frame.
                    if (_rowPortraits[i] != null)
                    {
                        _rowPortraits[i].SetActive(false);
                        Destroy(_rowPortraits[i]);
                    }
                    if (_pinPortraits[i] != null)
                    {
                        _pinPortraits[i].SetActive(false);
                        Destroy(_pinPortraits[i]);
                    }
                    _shownRiders[i] = rider;
                    var image = _ui.Portrait("RiderPortrait", _rows[i].transform, rider, 44f);
                    FormationUI.Place(image.rectTransform, 12f, -20f, 44f, 44f);
                    _rowPortraits[i] = image.gameObject;
                    var pin = _ui.Portrait("RiderPortrait", _pinRects[i], rider, 42f);
                    pin.raycastTarget = false;
                    FormationUI.Place(pin.rectTransform, 0f, 0f, 42f, 42f,
                        Vector2.one * .5f, Vector2.one * .5f);
                    _pinPortraits[i] = pin.gameObject;
                    // Each pin's own label is reused: an empty seat shows a large "+", while a
                    // filled seat shows its number small in a corner above the portrait.
                    var fallback = _pinRects[i].GetComponentInChildren<TMP_Text>();
                    fallback.text = rider == null ? "+" : (i + 1).ToString();
                    fallback.fontSize = rider == null ? 23 : 13;
                    if (rider != null)
                        FormationUI.Place(fallback.rectTransform, 16f, 16f, 22f, 22f,
                            Vector2.one * .5f, Vector2.one * .5f);
                    else FormationUI.Stretch(fallback.rectTransform, Vector2.zero, Vector2.zero);
                    // Moving the label last makes it draw over the portrait that was just added.
                    fallback.transform.SetAsLastSibling();
                }
                // There are three cases: a resolved rider shows its name, id 0 shows EMPTY, and a
                // nonzero id that Resolve cannot find shows MISSING UNIT.
                _names[i].text = (rider != null ? UnitFormationEditor.UnitName(rider)
                        : _session.Draft.At(i).m_ID == 0 ? "EMPTY" : "MISSING UNIT")
                    + "  ·  " + slots[i].Kind;
                _editButtons[i].gameObject.SetActive(rider != null);
                // A margin of 154 clears the 132-wide Edit button placed 10 from the right, plus
                // some space. With no rider, the text runs to 10 from the edge.
                var offset = rider != null ? 154 : 10;
                _names[i].rectTransform.offsetMax = new Vector2(-offset, -38f);
                var title = _rows[i].transform.Find("SlotTitle") as RectTransform;
                if (title != null) title.offsetMax = new Vector2(-offset, -8f);
                _rows[i].color = i == _selected ? FormationUI.Accent : FormationUI.Surface;
                _pins[i].color = i == _selected ? FormationUI.Accent : FormationUI.Surface;
            }
            // Rows chain up and down, and both ends lead to CHOOSE. Right goes to the Edit button
            // if it is active, otherwise to the slot's pin. This must follow the loop above, which
            // sets Edit visibility.
            for (var slotIndex = 0; slotIndex < slots.Length; slotIndex++)
            {
                var rowButton = _rows[slotIndex].GetComponent<Button>();
                var edit = _editButtons[slotIndex];
                var up = slotIndex > 0 ? _rows[slotIndex - 1].GetComponent<Button>() : _choose;
                var down = slotIndex + 1 < slots.Length
                    ? _rows[slotIndex + 1].GetComponent<Button>() : _choose;
                rowButton.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = up,
                    selectOnDown = down,
                    selectOnRight = edit.gameObject.activeSelf ? edit
                        : _pins[slotIndex].GetComponent<Button>()
                };
                edit.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnLeft = rowButton,
                    selectOnUp = up,
                    selectOnDown = down
                };
            }
            var p = selected.Position;
            _detail.text = "SLOT " + (_selected + 1) + "  ·  " + selected.Name + "  ·  "
                + selected.Kind
                + "  ·  Position: " + p.x.ToString("0.##") + ", "
                + p.y.ToString("0.##") + ", " + p.z.ToString("0.##") + " m";
            // REMOVE is enabled for any nonzero id, including a MISSING UNIT, so unresolvable
            // riders can still be cleared.
            _remove.interactable = _session.Draft.At(_selected).m_ID != 0;
            _choose.GetComponentInChildren<TMP_Text>().text =
                _session.Draft.At(_selected).m_ID == 0 ? "CHOOSE UNIT" : "REPLACE UNIT";
            _status.text = "Positions and poses follow the base. Save riders, then save the unit.";
            PlacePins();
        }

        /// <summary>
        /// The half-width shown is the largest |x| or |z| plus 0.8, and at least 1.5. For an
        /// 800x600 board with a largest coordinate of 2, extent is 2.8 and scale is min(690, 510) /
        /// 5.6, about 91.1, so a seat at x 1, z -2 sits at (91.1, -182.1).
        /// </summary>
        private void PlacePins()
        {
            if (_board == null || _session == null) return;
            // Stored so LateUpdate can re-place the pins when the board is resized.
            _boardSize = _board.rect.size;
            var slots = _session.Body.Slots;
            var extent = Mathf.Max(1.5f, slots.Max(slot =>
                Mathf.Max(Mathf.Abs(slot.Position.x), Mathf.Abs(slot.Position.z))) + .8f);
            var scale = Mathf.Max(1f, Mathf.Min(_boardSize.x - 110f, _boardSize.y - 90f)
                / (extent * 2f));
            var anchors = slots.Select(slot => new Vector2(slot.Position.x, slot.Position.z) * scale)
                .ToArray();
            var labels = anchors.ToArray();
            // Sixteen relaxation passes push overlapping pins apart until they are 65 px apart.
            // Each pass moves both pins of a pair by half the shortfall: two pins 20 apart each
            // shift 22.5 and end 65 apart. Pins on the same spot are split along x.
            for (var pass = 0; pass < 16; pass++)
                for (var a = 0; a < labels.Length; a++)
                    for (var b = a + 1; b < labels.Length; b++)
                    {
                        var delta = labels[b] - labels[a];
                        var distance = delta.magnitude;
                        const float spacing = 65f;
                        if (distance >= spacing) continue;
                        var direction = distance > .01f ? delta / distance : Vector2.right;
                        var shift = direction * (spacing - distance) * .5f;
                        labels[a] -= shift;
                        labels[b] += shift;
                    }
            for (var i = 0; i < slots.Length; i++)
            {
                FormationUI.Place(_pinRects[i], labels[i].x, labels[i].y, 54f, 54f,
                    Vector2.one * .5f, Vector2.one * .5f);
                FormationUI.Place(_dots[i], anchors[i].x, anchors[i].y, 6f, 6f,
                    Vector2.one * .5f, Vector2.one * .5f);
                // A leader line runs from each seat's true anchor dot to its displaced pin. It is
                // centred between them, stretched to their distance and rotated to their angle.
                var line = labels[i] - anchors[i];
                var middle = (labels[i] + anchors[i]) * .5f;
                FormationUI.Place(_lines[i], middle.x, middle.y, Mathf.Max(2f, line.magnitude), 2f,
                    Vector2.one * .5f, Vector2.one * .5f);
                _lines[i].localRotation = Quaternion.Euler(0f, 0f,
                    Mathf.Atan2(line.y, line.x) * Mathf.Rad2Deg);
            }
        }

        /// <summary>
        /// Ignored while dragging so the end of a drag cannot also select a slot through a click.
        /// </summary>
        private void Select(int slot)
        {
            if (_dragSource != null) return;
            _selected = slot;
            Refresh();
        }

        /// <summary>
        /// A drag starts only when the editor is open, no drag is running, the overlay is active,
        /// the slot is in range and the slot holds a resolved rider, so empty seats cannot be
        /// dragged. A press that began on a different button, such as the row's Edit button, is
        /// refused.
        /// </summary>
        internal void BeginSlotDrag(RiderSlotDrag source, PointerEventData data)
        {
            if (!IsOpen || _dragSource != null || _overlay == null
                || !_overlay.gameObject.activeInHierarchy || source.Editor != this
                || source.Slot < 0 || source.Slot >= _session.Body.Slots.Length
                || _session.Draft.Resolve(source.Slot) == null) return;
            var pressed = data.pointerPressRaycast.gameObject != null
                ? data.pointerPressRaycast.gameObject.GetComponentInParent<Button>() : null;
            if (pressed != null && pressed.gameObject != source.gameObject) return;
            // Marks the press as no longer a click, so releasing the pointer does not also run the
            // row's Select.
            data.eligibleForClick = false;
            _dragSource = source;
            _dragPointer = data.pointerId;
            _dragData = data;
            _dragTarget = -1;
            _selected = source.Slot;
            _slotScroll.StopMovement();
            Refresh();
            _dragCard = _rows[source.Slot].rectTransform;
            var size = _dragCard.rect.size;
            var world = _dragCard.position;
            // The card moves to the overlay, keeping its world position, so it can float over both
            // the list and the board. Changing anchors and pivot moves it, so its size and
            // position are restored afterwards.
            _dragCard.SetParent(_overlay, true);
            _dragCard.anchorMin = _dragCard.anchorMax = _dragCard.pivot = Vector2.one * .5f;
            _dragCard.sizeDelta = size;
            _dragCard.position = world;
            _dragCard.SetAsLastSibling();
            _dragVelocity = Vector2.zero;
            // With raycasts off on every row, hits under the pointer land on the zones and pins
            // beneath the card.
            foreach (var group in _rowGroups)
            {
                group.blocksRaycasts = false;
                group.interactable = false;
            }
            _rowGroups[source.Slot].alpha = .94f;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _overlay, data.position, data.pressEventCamera, out var pointer);
            // A grab offset is kept only when the row itself was pressed. A drag started from a
            // pin centres the card on the pointer.
            _dragGrab = source.transform == _dragCard
                ? _dragCard.anchoredPosition - pointer : Vector2.zero;
            DragSlot(source, data);
        }

        /// <summary>
        /// Raycasts at the pointer and takes the RiderSlotTarget of the topmost hit. The target is
        /// -1 when nothing is hit or the target belongs to another editor. The source is tinted
        /// Accent, and a target Placement or Danger depending on CanSwap.
        /// </summary>
        internal void DragSlot(RiderSlotDrag source, PointerEventData data)
        {
            if (source != _dragSource || data.pointerId != _dragPointer) return;
            _dragData = data;
            data.eligibleForClick = false;
            _dragHits.Clear();
            EventSystem.current?.RaycastAll(data, _dragHits);
            var slotTarget = _dragHits.Count > 0
                ? _dragHits[0].gameObject.GetComponentInParent<RiderSlotTarget>() : null;
            _dragTarget = slotTarget != null && slotTarget.Editor == this ? slotTarget.Slot : -1;
            var allowed = _session.CanSwap(source.Slot, _dragTarget);
            for (var i = 0; i < _rows.Count; i++)
            {
                var color = i == source.Slot ? FormationUI.Accent
                    : i == _dragTarget ? (allowed ? FormationUI.Placement : FormationUI.Danger)
                    : FormationUI.Surface;
                _rows[i].color = _pins[i].color = color;
                // Only a target other than the source gets a zone tint, at 24% alpha of its
                // colour.
                _slotZones[i].GetComponent<Image>().color = i == _dragTarget && i != source.Slot
                    ? new Color(color.r, color.g, color.b, .24f) : Color.clear;
            }
            _status.text = _dragTarget < 0 || _dragTarget == source.Slot
                ? "Drop onto another slot in the list or on the right. Release elsewhere to cancel."
                : allowed
                    ? "Release to swap with " + _session.Body.Slots[_dragTarget].Name + "."
                    : "These riders cannot use each other's slots.";
        }

        /// <summary>
        /// Runs one last DragSlot to fix the target, then records the card's and the target row's
        /// world positions before CancelSlotDrag reparents the card. The swap is attempted only
        /// while the editor is still open.
        /// </summary>
        internal void EndSlotDrag(RiderSlotDrag source, PointerEventData data)
        {
            if (source != _dragSource || data.pointerId != _dragPointer) return;
            DragSlot(source, data);
            var slot = source.Slot;
            var target = _dragTarget;
            var dragged = _dragCard.position;
            var occupied = target >= 0 ? _rows[target].transform.position : Vector3.zero;
            var swapped = IsOpen && _session.Swap(slot, target);
            CancelSlotDrag();
            if (!IsOpen) return;
            // The selection follows the rider to its new slot.
            if (swapped) _selected = target;
            Refresh();
            if (swapped)
            {
                // Refresh leaves both rows at their resting spots. Placing the dragged row where
                // the target was, and the target where the card was dropped, lets AnimateSlotRows
                // glide both into place.
                _rows[slot].transform.position = occupied;
                _rows[target].transform.position = dragged;
            }
            // Refresh has just reset the status text, so the refusal message is set afterwards.
            if (target >= 0 && slot != target && !swapped)
                _status.text = "These riders cannot use each other's slots. Choose compatible units.";
        }

        /// <summary>
        /// When a source is given, only that source's drag is cancelled. With no drag running, it
        /// just restores row groups and clears zone tints. The card returns to its zone at its
        /// current world position, so AnimateSlotRows slides it home.
        /// </summary>
        internal void CancelSlotDrag(RiderSlotDrag source = null)
        {
            if (source != null && source != _dragSource) return;
            var slot = _dragSource != null ? _dragSource.Slot : -1;
            _dragSource = null;
            _dragData = null;
            _dragTarget = -1;
            _dragHits.Clear();
            if (_dragCard != null && slot >= 0 && slot < _slotZones.Count && _slotZones[slot] != null)
            {
                var world = _dragCard.position;
                _dragCard.SetParent(_slotZones[slot], false);
                _dragCard.localScale = Vector3.one;
                FormationUI.Stretch(_dragCard, Vector2.zero, Vector2.zero);
                _dragCard.position = world;
            }
            _dragCard = null;
            foreach (var group in _rowGroups)
                if (group != null)
                {
                    group.alpha = 1f;
                    group.blocksRaycasts = true;
                    group.interactable = true;
                }
            foreach (var zone in _slotZones)
                if (zone != null) zone.GetComponent<Image>().color = Color.clear;
        }

        /// <summary>
        /// Blends frame-rate independently: 1 - exp(-18 dt) is about 0.26 at 60 fps. A row within
        /// 0.2 of its target snaps, because 0.2 squared is 0.04. Unscaled time keeps the animation
        /// moving when the game's time scale is zero.
        /// </summary>
        private void AnimateSlotRows()
        {
            var blend = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i].rectTransform;
                if (row == _dragCard) continue;
                var target = Vector2.zero;
                // A compatible target row slides toward the source zone's position, previewing the
                // swap. All other rows ease back to their own zone.
                if (_dragSource != null && i == _dragTarget
                    && _session.CanSwap(_dragSource.Slot, i))
                {
                    var center = _slotZones[_dragSource.Slot].rect.center;
                    target = (Vector2)_slotZones[i].InverseTransformPoint(_slotZones[_dragSource.Slot]
                        .TransformPoint(center)) - _slotZones[i].rect.center;
                }
                row.anchoredPosition = (row.anchoredPosition - target).sqrMagnitude < .04f
                    ? target : Vector2.Lerp(row.anchoredPosition, target, blend);
            }
            // The card follows the pointer plus the grab offset with a 0.045 s smoothing time.
            if (_dragCard != null && _dragData != null
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _overlay, _dragData.position, _dragData.pressEventCamera, out var pointer))
                _dragCard.anchoredPosition = Vector2.SmoothDamp(
                    _dragCard.anchoredPosition, pointer + _dragGrab, ref _dragVelocity,
                    .045f, Mathf.Infinity, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Scrolls the list while the pointer is inside the rail within 40 px of its top or bottom,
        /// and only when the content is taller than the rail. For content 900 and rail 500, the
        /// range is 400 and 400 px per second covers the whole list in one second.
        /// </summary>
        private void ScrollSlotsWhileDragging()
        {
            if (_dragSource == null || _dragData == null) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _rail, _dragData.position, _dragData.pressEventCamera, out var pointer)
                && _slotScroll.content.rect.height > _rail.rect.height && _rail.rect.Contains(pointer))
            {
                var direction = pointer.y > _rail.rect.yMax - 40f ? 1
                    : pointer.y < _rail.rect.yMin + 40f ? -1 : 0;
                var range = _slotScroll.content.rect.height - _rail.rect.height;
                _slotScroll.verticalNormalizedPosition = Mathf.Clamp01(
                    _slotScroll.verticalNormalizedPosition
                    + direction * 400f * Time.unscaledDeltaTime / range);
            }
            // Re-targets even when the pointer is still, because the list may have scrolled under
            // it.
            DragSlot(_dragSource, _dragData);
        }

        /// <summary>
        /// Hides the overlay and opens the rider picker for the selected slot. The session and slot
        /// are captured, and assignment succeeds only while that same session is open. The picker
        /// offers units that can ride this slot and that would not form a cycle with the unit being
        /// edited.
        /// </summary>
        private void Choose()
        {
            CancelSlotDrag();
            var editing = _selected;
            var session = _session;
            _overlay.gameObject.SetActive(false);
            UnitFormationEditor.Find(_manager)?.OpenRiderPicker(
                unit => session == _session && session.Assign(editing, unit),
                unit => UnitRiderCatalog.CanRide(unit, session.Body.Slots[editing])
                    && !UnitFormationData.WouldCreateCycle(unit, _manager.GetCurrentID()),
                navigate =>
                {
                    if (_session == null) return;
                    if (navigate) { _overlay.gameObject.SetActive(true); Refresh(); }
                    else Cancel();
                },
                "SELECT RIDER  ·  " + session.Body.Slots[editing].Name.ToUpperInvariant());
        }

        /// <summary>
        /// -1 means the pointer is over no valid slot.
        /// </summary>
        private int _dragTarget = -1;
        private readonly List<RectTransform> _slotZones = new List<RectTransform>();
        private readonly List<CanvasGroup> _rowGroups = new List<CanvasGroup>();
        /// <summary>
        /// Reused on every DragSlot raycast instead of allocating a new list each frame.
        /// </summary>
        private readonly List<RaycastResult> _dragHits = new List<RaycastResult>();

        /// <summary>
        /// Works only on a filled, in-range slot and not while another edit runs. It records the
        /// page's current tab through reflection so ResumeEdit can return to it. Setting _editing
        /// makes IsOpen false, and Cancel then defers while the rider editor owns the draft.
        /// </summary>
        private void Edit(int slot)
        {
            var session = _session;
            if (session == null || _editing || slot < 0
                || slot >= session.Body.Slots.Length || session.Draft.Resolve(slot) == null) return;
            CancelSlotDrag();
            _selected = slot;
            _editTab = (int)AccessTools.Field(typeof(TabbedUIComponent), "currentPage").GetValue(_page);
            _editing = true;
            _overlay.gameObject.SetActive(false);
            // If the rider editor cannot open, the overlay is restored at once and an error shown
            // in place of waiting for a callback.
            if (!RiderUnitEditor.OpenSlot(_manager, session, slot,
                    saved => ResumeEdit(session, slot, saved)))
            {
                ResumeEdit(session, slot, false);
                if (_status != null)
                    _status.text = "Could not open this rider. Close Multi Rider and reopen it.";
            }
        }

        /// <summary>
        /// The this == null test uses Unity's overloaded equality, which is true once the component
        /// is destroyed. Callbacks for a replaced session, or arriving after editing ended, are
        /// ignored.
        /// </summary>
        private void ResumeEdit(RiderDraftSession session, int slot, bool saved)
        {
            if (this == null || _session != session || !_editing) return;
            _editing = false;
            _page.SwitchTab(_editTab, true, true);
            // If the overlay was destroyed meanwhile, Cancel now closes everything, because
            // _editing is already false.
            if (_overlay == null) { Cancel(); return; }
            _overlay.SetAsLastSibling();
            _overlay.gameObject.SetActive(true);
            Refresh();
            _status.text = saved
                ? "Rider updated for this unit. Save riders, then save the unit."
                : "Rider edits discarded. Save riders, then save the unit.";
            // Returns gamepad focus to the Edit button of the slot that was edited.
            EventSystem.current?.SetSelectedGameObject(_editButtons[slot].gameObject);
        }

        /// <summary>
        /// Copies each slot from the baseline settings at the same index into the draft. The change
        /// stays only in the draft until Save.
        /// </summary>
        private void Reset()
        {
            CancelSlotDrag();
            var original = UnitRiderRuntime.Baseline(_manager);
            for (var i = 0; i < _session.Draft.slots.Length; i++)
                _session.Draft.Restore(i, original, i);
            Refresh();
        }

        /// <summary>
        /// A rejected save keeps the overlay open with an error. A successful one closes it,
        /// updates the button's count and requests a preview refresh.
        /// </summary>
        private void Save()
        {
            CancelSlotDrag();
            if (!UnitRiderRuntime.Save(_manager, _session.Opening, _session.Draft))
            {
                _status.text = "The unit changed or a rider is incompatible. Reopen Multi Rider and choose valid units.";
                return;
            }
            Cancel();
            RefreshButton();
            UnitFormationPreview.RequestRefresh(_manager);
        }

        /// <summary>
        /// Builds the guide the first time it is shown, covering the board's area, and afterwards
        /// only shows or hides it. Because the guide lives under the overlay, Close destroys it and
        /// clears _guideOpen.
        /// </summary>
        private void ToggleGuide()
        {
            CancelSlotDrag();
            Refresh();
            _guideOpen = !_guideOpen;
            if (!_guideOpen)
            {
                if (_guide != null) _guide.gameObject.SetActive(false);
                return;
            }
            if (_guide != null)
            {
                _guide.gameObject.SetActive(true);
                return;
            }
            var guide = _ui.Panel("BaseGuide", _panel, FormationUI.Inset);
            _guide = (RectTransform)guide.transform;
            _guide.anchorMin = new Vector2(0.3f, 0f);
            _guide.anchorMax = Vector2.one;
            _guide.offsetMin = new Vector2(12f, 174f);
            _guide.offsetMax = new Vector2(-28f, -116f);
            var scroll = guide.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.scrollSensitivity = 40f;
            guide.gameObject.AddComponent<RectMask2D>();
            var content = FormationUI.Rect("GuideRows", _guide);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5f, 1f);
            content.offsetMin = new Vector2(16f, 0f);
            content.offsetMax = new Vector2(-16f, -12f);
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 7f;
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = _guide;
            scroll.content = content;
            var database = ContentDatabase.Instance();
            // Bases come from all unit bases plus the bases of all blueprints, filtered by
            // UnitBaseCatalog.Offered. They are reduced to one entry per Id, keeping the first,
            // and sorted by name.
            foreach (var body in UnitBaseCatalog.Offered(database.GetAllUnitBases()
                    .Concat(database.GetAllUnitBlueprints()
                        .Where(unit => unit?.UnitBase != null).Select(unit => unit.UnitBase)))
                .Where(asset => asset != null)
                .Select(asset => UnitRiderCatalog.For(asset))
                .GroupBy(body => body.Id).Select(group => group.First())
                .OrderBy(body => body.Name))
            {
                // Each line shows the base's slot count and its distinct slot kinds. Bases without
                // slots are greyed and read "No attachments".
                FormationUI.Height(_ui.Text("Base", content,
                    body.Name + "  ·  " + body.Slots.Length + " native slots"
                    + (body.Slots.Length == 0 ? "  ·  No attachments"
                        : "  ·  " + string.Join(", ",
                            body.Slots.Select(slot => slot.Kind).Distinct())),
                    16f, TextAlignmentOptions.Left,
                    body.Slots.Length > 0 ? Color.white : FormationUI.Muted).rectTransform, 42f);
            }
        }

        /// <summary>
        /// While a rider edit holds this session's draft, cancelling is ignored so the draft
        /// survives until ResumeEdit.
        /// </summary>
        internal void Cancel()
        {
            if (_editing && RiderUnitEditor.OwnsDraft(_manager, _session)) return;
            Close();
        }

        /// <summary>
        /// Destroys the overlay and everything built under it, ends the session and records the
        /// closing frame for BlocksPage. The per-slot lists keep stale entries until the next Build
        /// clears them.
        /// </summary>
        private void Close()
        {
            CancelSlotDrag();
            _session = null;
            _guideOpen = false;
            _editing = false;
            _closedFrame = Time.frameCount;
            if (_overlay != null) Destroy(_overlay.gameObject);
            _overlay = _panel = _guide = null;
            EventSystem.current?.SetSelectedGameObject(_previousSelection);
            _previousSelection = null;
        }

        /// <summary>
        /// Each frame updates the button. While the overlay is shown, it lays out the footer,
        /// re-places pins when the board size changes by more than 1 in squared length, scrolls and
        /// animates drags, and handles back.
        /// </summary>
        private void LateUpdate()
        {
            if (_manager == null) return;
            RefreshButton();
            if (IsOpen && _overlay != null && _overlay.gameObject.activeSelf)
            {
                LayoutFooter();
                if ((_board.rect.size - _boardSize).sqrMagnitude > 1f) PlacePins();
                ScrollSlotsWhileDragging();
                AnimateSlotRows();
                // Back first abandons a drag in progress. A second press closes the editor.
                if (PlayerActions.Instance.m_back.WasPressed)
                {
                    if (_dragSource != null)
                    {
                        CancelSlotDrag();
                        Refresh();
                    }
                    else Cancel();
                }
            }
        }

        /// <summary>
        /// A disabled component receives no pointer events, so any drag in progress is dropped.
        /// </summary>
        private void OnDisable() { CancelSlotDrag(); }
        /// <summary>
        /// Closes the overlay, which lives outside this object, and unregisters so Find stops
        /// returning a destroyed editor.
        /// </summary>
        private void OnDestroy()
        {
            Close();
            if (_manager != null) Editors.Remove(_manager);
        }

        private UnitEditorManager _manager;
        private UnitEditorUnitPage _page;
        private FormationUI _ui;
        private Button _button, _choose, _remove, _save, _editTemplate;
        private RectTransform _overlay, _panel, _rail, _board, _guide, _riderGroup,
            _nativeRow, _riderContent;
        private TMP_Text _title, _help, _detail, _status;
        /// <summary>
        /// Null when closed. While _editing is set, it stays alive during a rider edit even though
        /// IsOpen is false.
        /// </summary>
        private RiderDraftSession _session;
        /// <summary>
        /// An index into the session's slots. Open resets it to 0 and drags move it to the source
        /// or the swap target.
        /// </summary>
        private int _selected;
        private RiderSlotDrag _dragSource;
        private PointerEventData _dragData;
        /// <summary>
        /// Only events from this pointer id update or end the drag, so a second pointer cannot
        /// disturb it.
        /// </summary>
        private int _dragPointer;
        /// <summary>
        /// The row Image's rect that has been moved onto the overlay, or null when no drag is
        /// running.
        /// </summary>
        private RectTransform _dragCard;
        /// <summary>
        /// The pointer-to-card offset kept for the whole drag, and the SmoothDamp velocity state.
        /// </summary>
        private Vector2 _dragGrab, _dragVelocity;
        private ScrollRect _slotScroll;
        private bool _guideOpen, _editing;
        /// <summary>
        /// The page tab to return to after a rider edit.
        /// </summary>
        private int _editTab;
        private Button[] _footer;
        private Vector2 _boardSize;
        private float _footerWidth = -1f;
        private GameObject _previousSelection;
        /// <summary>
        /// The frame in which Close last ran, or -1 if it never has.
        /// </summary>
        private int _closedFrame = -1;
        private readonly List<Button> _editButtons = new List<Button>();
        private readonly List<Image> _rows = new List<Image>();
        private readonly List<Image> _pins = new List<Image>();
        private readonly List<RectTransform> _pinRects = new List<RectTransform>();
        private readonly List<RectTransform> _lines = new List<RectTransform>(), _dots = new List<RectTransform>();
        private readonly List<TMP_Text> _names = new List<TMP_Text>();
        /// <summary>
        /// Per-slot portrait objects, parallel to _rows and _pins, and null until Refresh creates
        /// them.
        /// </summary>
        private readonly List<GameObject> _rowPortraits = new List<GameObject>();
        private readonly List<GameObject> _pinPortraits = new List<GameObject>();
        /// <summary>
        /// The blueprint each slot's portraits currently show. It is compared with the resolved
        /// rider to decide whether to rebuild them.
        /// </summary>
        private readonly List<UnitBlueprint> _shownRiders = new List<UnitBlueprint>();
    }
}
