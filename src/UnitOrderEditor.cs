/*
 * Lets a player reorder a faction's units, either by picking a sort from a small popup menu or by
 * dragging a unit button to a new cell in the grid. Subclasses supply the grid, its buttons, the
 * current unit list and how an order is stored through Commit. This base builds the Sort button
 * and menu, gets sorted orders from FactionUnitOrder and moves buttons with Arrange. A drag lifts
 * the button onto DragLayer and leaves a placeholder gap in the grid that follows the pointer;
 * Drop puts the button where the gap is and commits the grid's new order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Tabs.PersistentHealth.Mod
{
    // A faction's unit grid, with a Sort menu and drag-to-reorder. Each viewer supplies
    // its grid, buttons, and how a custom order is stored.
    internal abstract class UnitOrderEditor : MonoBehaviour
    {
        /// <summary>
        /// Gates opening the menu, choosing a sort and starting a drag.
        /// </summary>
        protected abstract bool Editing { get; }
        protected abstract Transform Grid { get; }
        protected abstract Transform DragLayer { get; }
        /// <summary>
        /// Compared with each candidate order, so a sort or drop that changes nothing never reaches
        /// Commit.
        /// </summary>
        protected abstract UnitBlueprint[] Units { get; }
        protected abstract IEnumerable<UnitButtonBase> Buttons { get; }

        protected abstract DatabaseID[] Added();
        protected abstract void Commit(UnitBlueprint[] order);

        protected static DatabaseID Id(UnitBlueprint unit) => unit.Entity.GUID;
        private static uint Gold(UnitBlueprint unit) => unit.GetUnitCost(true);
        private static string Name(UnitBlueprint unit) => unit.Name;

        // The added order sits under the faction's Workshop folder, in a file whose name ends
        // .BetterTracingOrder.json.
        private const string OrderFileEnding = ".BetterTracingOrder.json";
        /// <summary>
        /// The faction ID's string form names both the folder and the file's prefix.
        /// </summary>
        protected static string OrderPath(DatabaseID faction) => System.IO.Path.Combine(
                CustomContentFilePaths.FilePathFaction, faction.ToString(), faction + OrderFileEnding);

        /// <summary>
        /// Returns null when the file is absent, when the parsed result is null, or when reading or
        /// parsing throws; a failure is logged as a warning, not rethrown.
        /// </summary>
        protected static DatabaseID[] ReadAdded(DatabaseID faction)
        {
            try
            {
                var path = OrderPath(faction);
                return System.IO.File.Exists(path)
                    ? JsonUtility.FromJson<FactionAddedOrder>(System.IO.File.ReadAllText(path))?.added
                    : null;
            }
            catch (Exception e) { BetterTracingPlugin.LogPluginWarning("Could not read the faction's added order: " + e.Message); return null; }
        }

        /// <summary>
        /// The folder is created first because File.WriteAllText does not create missing
        /// directories. The JSON is pretty-printed, and a failure is only logged, so callers cannot
        /// tell whether the write succeeded.
        /// </summary>
        protected static void WriteAdded(DatabaseID faction, DatabaseID[] added)
        {
            try
            {
                var path = OrderPath(faction);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, JsonUtility.ToJson(new FactionAddedOrder { added = added }, true));
            }
            catch (Exception e) { BetterTracingPlugin.LogPluginWarning("Could not remember the faction's added order: " + e.Message); }
        }

        /// <summary>
        /// Adds the drag forwarder at most once per button; its Owner link routes that button's
        /// drag events to this editor.
        /// </summary>
        protected void Attach(GameObject button)
        {
            if (button != null && button.GetComponent<FactionUnitDrag>() == null)
            {
                button.AddComponent<FactionUnitDrag>().Owner = this;
            }
        }

        /// <summary>
        /// Row i of the menu and _rows[i] both follow this array's order.
        /// </summary>
        private static readonly (FactionUnitOrder.Sort, string)[] Options =
        {
            (FactionUnitOrder.Sort.Gold, "Gold value"),
            (FactionUnitOrder.Sort.Alphabetical, "Alphabetical"),
            (FactionUnitOrder.Sort.Added, "Order added"),
        };

        /// <summary>
        /// Width of each menu row; the menu is 12 wider, leaving 6 on each side of the rows.
        /// </summary>
        private const float SortWidth = 158f;
        /// <summary>
        /// EdgeBand is the distance from the viewport edge, in viewport local units, where drag
        /// scrolling starts; ScrollSpeed is in those units per second.
        /// </summary>
        private const float EdgeBand = 48f;
        private const float ScrollSpeed = 400f;

        private Button _sort;
        private ScrollRect _scroll;
        private RectTransform _menu;
        private readonly Image[] _rows = new Image[Options.Length];

        /// <summary>
        /// Runs once, since a built Sort button returns early. With three options the menu is 3 *
        /// 36 + 10 = 118 tall, and rows sit at y -6, -42 and -78, each 34 tall.
        /// </summary>
        protected void BuildSort(TMP_Text font, Sprite rounded, UISounds sounds, Transform fallback)
        {
            if (_sort != null) { return; }
            _scroll = Grid.GetComponentInParent<ScrollRect>();
            var page = _scroll != null ? _scroll.transform : fallback;
            var ui = new FormationUI(font, rounded, sounds);

            _sort = ui.Button("BetterTracingFactionSort", page, "Sort", ToggleMenu);
            // Anchored top-right by Place, this puts the button's top-right corner 42 units above
            // the page's top-right corner.
            Place((RectTransform)_sort.transform, new Vector2(0, 42), new Vector2(96, 34));

            _menu = ui.Panel("BetterTracingFactionSortMenu", page, FormationUI.Surface, false).rectTransform;
            Place(_menu, Vector2.zero, new Vector2(SortWidth + 12, Options.Length * 36 + 10));
            for (var i = 0; i < Options.Length; i++)
            {
                var option = Options[i].Item1;
                var row = ui.Button(Options[i].Item2, _menu, Options[i].Item2, () => Choose(option));
                Place((RectTransform)row.transform, new Vector2(-6, -6 - i * 36), new Vector2(SortWidth, 34));
                // With navigation off, keyboard or gamepad navigation never moves between these
                // rows.
                row.navigation = new Navigation { mode = Navigation.Mode.None };
                _rows[i] = row.GetComponent<Image>();
            }
            _sort.navigation = new Navigation { mode = Navigation.Mode.None };
            _menu.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hiding also cancels any drag and closes the menu, so no floating button or open menu
        /// outlives the Sort button.
        /// </summary>
        protected void ShowSort(bool visible)
        {
            if (!visible) { CancelDrag(); CloseMenu(); }
            if (_sort != null) { _sort.gameObject.SetActive(visible); }
        }

        /// <summary>
        /// ignoreLayout keeps a parent layout group from moving the rect; with anchors and pivot at
        /// the top-right, offset measures from the parent's top-right corner to the rect's own.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 offset, Vector2 size)
        {
            rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.anchoredPosition = offset;
            rect.sizeDelta = size;
        }

        private void ToggleMenu()
        {
            // A second press closes an open menu; when not editing it never opens.
            if (_menu.gameObject.activeSelf || !Editing) { CloseMenu(); return; }

            var added = Added();
            var units = Units;
            for (var i = 0; i < Options.Length; i++)
            {
                // Marks the current sort.
                _rows[i].color = units.SequenceEqual(Sorted(units, added, Options[i].Item1))
                    ? FormationUI.Accent : FormationUI.Inset;
            }
            // Moving last among its siblings draws the menu above the grid.
            _menu.SetAsLastSibling();
            _menu.gameObject.SetActive(true);
        }

        protected void CloseMenu()
        {
            if (_menu != null) { _menu.gameObject.SetActive(false); }
        }

        private static UnitBlueprint[] Sorted(UnitBlueprint[] units, DatabaseID[] added, FactionUnitOrder.Sort sort)
            => FactionUnitOrder.Sorted(units, added, Id, Gold, Name, sort);

        /// <summary>
        /// The menu closes even when nothing else happens; an order equal to the current one is
        /// neither committed nor rearranged.
        /// </summary>
        private void Choose(FactionUnitOrder.Sort sort)
        {
            CloseMenu();
            if (!Editing) { return; }
            var sorted = Sorted(Units, Added(), sort);
            if (sorted.SequenceEqual(Units)) { return; }

            Commit(sorted);
            Arrange(sorted);
        }

        // Repositions the visible buttons to the order - the shared step after any reorder.
        protected void Arrange(UnitBlueprint[] order)
        {
            // Null buttons are dropped before pairing buttons with the order by their unit; each
            // result's sibling index is then set to its position in that list.
            var shown = FactionUnitOrder.Follow(Buttons.Where(button => button != null),
                order, button => button.GetUnit());
            for (var i = 0; i < shown.Count; i++)
            {
                shown[i].transform.SetSiblingIndex(i);
            }
        }

        // Drag-to-reorder: the grabbed unit floats over the grid, a gap takes its place
        // and follows the pointer, and the finished drop is one reorder through Commit.

        private RectTransform _dragged, _gap;
        /// <summary>
        /// Offset from the pointer to the item at grab time, so the item keeps its place under the
        /// pointer instead of jumping to it.
        /// </summary>
        private Vector3 _grabOffset;
        private Vector3 _draggedScale;
        /// <summary>
        /// Sibling index the item had, restored by CancelDrag.
        /// </summary>
        private int _dragStart;
        /// <summary>
        /// Last world point of the pointer, shared by Track and ScrollWhileDragging.
        /// </summary>
        private Vector3 _pointer;

        internal void BeginDrag(RectTransform item, PointerEventData data)
        {
            var grid = Grid;
            // Ignored when not editing, while another drag runs, or when the item is not a direct
            // child of the grid.
            if (!Editing || _dragged != null || item.parent != grid) { return; }

            CloseMenu();
            // A drag is not a click on the unit.
            data.eligibleForClick = false;

            _dragged = item;
            _draggedScale = item.localScale;
            _dragStart = item.GetSiblingIndex();
            // The gap takes the item's old index, so the other cells stay put until the pointer
            // moves.
            _gap = FormationUI.Rect("BetterTracingFactionUnitGap", grid);
            _gap.SetSiblingIndex(_dragStart);

            // Detached, a grid layout would resize and reflow the dragged unit.
            var at = item.position;
            var size = item.rect.size;
            // Reparenting keeps the world position, but changing anchors moves the item, so its
            // size and position are set again afterwards.
            item.SetParent(DragLayer, true);
            item.SetAsLastSibling();
            item.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            item.anchorMin = item.anchorMax = new Vector2(0.5f, 0.5f);
            item.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            item.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            item.position = at;

            // Without raycast blocking, pointer hits pass through the floating item to what lies
            // beneath it.
            var overlay = item.gameObject.AddComponent<CanvasGroup>();
            overlay.blocksRaycasts = false;
            overlay.alpha = 0.85f;

            // If the pointer cannot be mapped onto the grid's plane, the offset is zero.
            _grabOffset = PointerOf(data, out _pointer) ? at - _pointer : Vector3.zero;
        }

        internal void Drag(RectTransform item, PointerEventData data)
        {
            if (item != _dragged || !PointerOf(data, out _pointer)) { return; }

            item.position = _pointer + _grabOffset;
            Track();
        }

        // The gap settles at the cell nearest the pointer.
        private void Track()
        {
            // Measures from the pointer to each grid child's centre, the gap included; the dragged
            // item is on DragLayer, so it is not counted. If child 3 is nearest, the gap becomes
            // sibling 3 and the cells after it shift by one.
            var grid = Grid;
            var squaredDistances = new float[grid.childCount];
            for (var i = 0; i < squaredDistances.Length; i++)
            {
                var cell = (RectTransform)grid.GetChild(i);
                squaredDistances[i] = ((Vector2)cell.TransformPoint(cell.rect.center) - (Vector2)_pointer).sqrMagnitude;
            }
            var nearest = FactionUnitOrder.Nearest(squaredDistances);
            if (nearest >= 0) { _gap.SetSiblingIndex(nearest); }
        }

        internal void EndDrag(RectTransform item)
        {
            if (item == _dragged) { Drop(true); }
        }

        /// <summary>
        /// Projects the screen point onto the grid's plane using the camera of the press.
        /// </summary>
        private bool PointerOf(PointerEventData data, out Vector3 point)
            => RectTransformUtility.ScreenPointToWorldPointInRectangle(
                (RectTransform)Grid, data.position, data.pressEventCamera, out point);

        // A unit destroyed mid-drag takes its gap with it.
        internal void DragDestroyed(RectTransform item)
        {
            // Clearing both fields means a later CancelDrag or Drop sees no drag in progress.
            if (item != _dragged) { return; }
            Destroy(_gap.gameObject);
            _dragged = _gap = null;
        }

        // Dragging near the viewport's edge scrolls the available axis.
        private void ScrollWhileDragging()
        {
            // Only a scroll rect that is horizontal and not vertical scrolls sideways; otherwise
            // the vertical axis is used. Example: content 1000 tall in a 600 viewport gives
            // overflow 400, so each second moves the normalised position by 400 / 400 = 1, the
            // whole range.
            if (_scroll == null || _scroll.viewport == null || _scroll.content == null) { return; }
            var rect = _scroll.viewport.rect;
            var local = _scroll.viewport.InverseTransformPoint(_pointer);
            var horizontal = _scroll.horizontal && !_scroll.vertical;
            var along = horizontal ? local.x : local.y;
            var min = horizontal ? rect.xMin : rect.yMin;
            var max = horizontal ? rect.xMax : rect.yMax;
            var edge = along > max - EdgeBand ? 1f : along < min + EdgeBand ? -1f : 0f;

            var overflow = horizontal
                ? _scroll.content.rect.width - rect.width
                : _scroll.content.rect.height - rect.height;
            // Content that fits inside the viewport never scrolls.
            if (edge == 0 || overflow <= 0) { return; }

            // Scroll rect's normalised position spans a unit over the overflow.
            var scroll = edge * ScrollSpeed * Time.unscaledDeltaTime / overflow;
            if (horizontal) { _scroll.horizontalNormalizedPosition = Mathf.Clamp01(_scroll.horizontalNormalizedPosition + scroll); }
            else { _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition + scroll); }
            // Scrolling moves the cells under a still pointer, so the gap is placed again.
            Track();
        }

        protected void CancelDrag()
        {
            // With no drag in progress there is nothing to cancel; otherwise the gap returns to
            // the start index so the item drops back where it was.
            if (_gap == null) { return; }
            _gap.SetSiblingIndex(_dragStart);
            Drop(false);
        }

        private void Drop(bool commit)
        {
            var dragged = _dragged;
            var gap = _gap;
            _dragged = _gap = null;

            // Local values are kept on reparenting, and the scale saved at grab is restored.
            dragged.SetParent(gap.parent, false);
            dragged.localScale = _draggedScale;
            dragged.SetSiblingIndex(gap.GetSiblingIndex());
            Destroy(dragged.GetComponent<LayoutElement>());
            Destroy(dragged.GetComponent<CanvasGroup>());
            // Destroy takes effect later, so the gap is deactivated to leave the layout at once,
            // and it is skipped explicitly below while still a child.
            gap.gameObject.SetActive(false);
            Destroy(gap.gameObject);

            if (!commit) { return; }

            // Children without a unit button or unit are skipped; the order is committed only when
            // it holds every unit and differs from the current one.
            var order = Grid.Cast<Transform>()
                .Where(child => child != gap)
                .Select(child => child.GetComponent<UnitButtonBase>()?.GetUnit())
                .Where(unit => unit != null)
                .ToArray();
            if (order.Length == Units.Length && !order.SequenceEqual(Units)) { Commit(order); }
        }

        /// <summary>
        /// Runs every frame so holding the pointer still near an edge keeps scrolling.
        /// </summary>
        private void Update()
        {
            if (_dragged != null) { ScrollWhileDragging(); }
            if (_menu == null || !_menu.gameObject.activeSelf) { return; }
            var input = EventSystem.current?.currentInputModule?.input;
            if (input == null || !input.GetMouseButtonDown(0)) { return; }

            // Clicks outside the menu and the button opening it close the menu.
            var canvas = _menu.GetComponentInParent<Canvas>().rootCanvas;
            // Screen-space overlay canvases take a null camera for screen-point tests.
            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_menu, input.mousePosition, camera)
                && !RectTransformUtility.RectangleContainsScreenPoint(_sort.transform as RectTransform, input.mousePosition, camera))
            {
                CloseMenu();
            }
        }

        /// <summary>
        /// A disabled editor leaves no floating item or open menu behind.
        /// </summary>
        protected virtual void OnDisable() { CancelDrag(); CloseMenu(); }
    } // class UnitOrderEditor

    // Forwards left-button drags on a unit button to its editor.
    internal sealed class FactionUnitDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Set by Attach.
        /// </summary>
        internal UnitOrderEditor Owner;
        private static bool Left(PointerEventData data) => data.button == PointerEventData.InputButton.Left;

        /// <summary>
        /// Only the left button starts, moves or ends a drag; other buttons are ignored.
        /// </summary>
        public void OnBeginDrag(PointerEventData data) { if (Left(data)) { Owner.BeginDrag((RectTransform)transform, data); } }
        public void OnDrag(PointerEventData data) { if (Left(data)) { Owner.Drag((RectTransform)transform, data); } }
        public void OnEndDrag(PointerEventData data) { if (Left(data)) { Owner.EndDrag((RectTransform)transform); } }
        /// <summary>
        /// Tells the editor when a dragged button is destroyed, so its gap is removed too.
        /// </summary>
        private void OnDestroy() { if (Owner != null) { Owner.DragDestroyed((RectTransform)transform); } }
    } // class FactionUnitDrag
} // namespace Tabs.PersistentHealth.Mod
