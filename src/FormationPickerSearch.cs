/*
 * Replaces the unit picker's full list with a pool of reused row cells, plus a search that filters
 * by unit name. Setup takes over the picker's spawnedItems list, disables its layout group and
 * size fitter, and then sizes the content itself from one measured row. Each LateUpdate, Refresh
 * places and rebinds only the rows near the viewport. _filtered holds indexes into _units, and row
 * Index values are positions in _filtered. Harmony prefixes send Search, ClearList, first-item
 * focus and Up/Down moves to the active pool, and leave the native code in charge when no pool is
 * active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.ModernUI;
using Landfall.TABS.UnitEditor;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>Search and lazy rows for TABS' own unit picker.</summary>
    internal sealed class CreatorUnitPicker : MonoBehaviour
    {
        private static readonly System.Reflection.FieldInfo Items = AccessTools.Field(
            typeof(UnitEditorListSelectScreen), "spawnedItems");
        private static readonly System.Reflection.MethodInfo SetUI = AccessTools.Method(
            typeof(UnitEditorListSelectScreen), "SetUI");
        private static readonly System.Reflection.MethodInfo Clear = AccessTools.Method(
            typeof(UnitEditorListSelectScreen), "ClearList");
        /// <summary>
        /// The enum value is found by name on the type of SetUI's first parameter.
        /// </summary>
        private static readonly object Units = Enum.Parse(SetUI.GetParameters()[0].ParameterType, "Units");
        private UnitEditorListSelectScreen _picker;
        private ScrollRect _scroll;
        private RectTransform _content, _viewport;
        private VerticalLayoutGroup _layout;
        private ContentSizeFitter _fitter;
        /// <summary>
        /// _owns means the pool is installed, _open means it is shown and refreshing, and _managed
        /// means the layout and fitter were disabled and must be restored.
        /// </summary>
        private bool _layoutEnabled, _fitterEnabled, _owns, _open, _managed;
        private UnitBlueprint[] _units;
        private readonly List<int> _filtered = new List<int>();
        private readonly List<CreatorPickerRow> _rows = new List<CreatorPickerRow>();
        private List<UnitEditorSelectableListItem> _items;
        private float _height, _spacing, _top, _bottom, _left, _right;
        private Vector2 _rowMin, _rowMax, _rowPivot;
        private float _rowX, _rowWidth;
        /// <summary>
        /// -1 forces the next Refresh to rebind every row.
        /// </summary>
        private int _first = -1;
        private Vector2 _lastPosition, _lastSize;

        internal int Count => _filtered.Count;
        internal static CreatorUnitPicker Active(UnitEditorListSelectScreen picker) =>
            picker != null && picker.GetComponent<CreatorUnitPicker>() is CreatorUnitPicker owned && owned._owns ? owned : null;

        /// <summary>
        /// A coroutine that reuses an existing component. Without a RectTransform content, a
        /// viewport or a layout group, it releases the pool and forwards the picker's native Setup.
        /// </summary>
        internal static IEnumerator Setup(UnitEditorListSelectScreen picker, UnitBlueprint[] units)
        {
            var owner = picker.GetComponent<CreatorUnitPicker>() ?? picker.gameObject.AddComponent<CreatorUnitPicker>();
            owner._picker = picker;
            owner._scroll = picker.contentParent.GetComponentInParent<ScrollRect>();
            owner._content = picker.contentParent as RectTransform;
            owner._viewport = owner._scroll?.viewport;
            owner._layout = picker.contentParent.GetComponent<VerticalLayoutGroup>();
            if (owner._content == null || owner._viewport == null || owner._layout == null)
            {
                owner.Release();
                var native = picker.Setup(units);
                while (native.MoveNext()) yield return native.Current;
                yield break;
            }

            // The pool is reused only while still owned, while the picker's spawnedItems is still
            // this list, and while no row object has been destroyed.
            bool ready = owner._owns && ReferenceEquals(owner._items, Items.GetValue(picker)) &&
                !owner._rows.Exists(row => row == null);
            if (!ready)
            {
                // Through CreatorPickerClearPatch, this also releases a still-owned pool, so the
                // layout and fitter are restored before their enabled states are recorded again.
                Clear.Invoke(picker, null);
                owner._rows.Clear();
                owner._items = new List<UnitEditorSelectableListItem>();
                Items.SetValue(picker, owner._items);
                owner._layoutEnabled = owner._layout.enabled;
                owner._fitter = picker.contentParent.GetComponent<ContentSizeFitter>();
                owner._fitterEnabled = owner._fitter != null && owner._fitter.enabled;
                owner._spacing = owner._layout.spacing;
                owner._top = owner._layout.padding.top;
                owner._bottom = owner._layout.padding.bottom;
                owner._left = owner._layout.padding.left;
                owner._right = owner._layout.padding.right;
                // One row is measured while the layout is still enabled, and its height, anchors,
                // pivot, x and width become the template for every placed row. Mathf.Max keeps the
                // height at least 1.
                owner.AddRow();
                var reference = owner._rows[0];
                reference.gameObject.SetActive(true);
                LayoutRebuilder.ForceRebuildLayoutImmediate(owner._content);
                var rt = (RectTransform)reference.transform;
                owner._height = Mathf.Max(1, rt.rect.height);
                owner._rowMin = rt.anchorMin;
                owner._rowMax = rt.anchorMax;
                owner._rowPivot = rt.pivot;
                owner._rowX = rt.anchoredPosition.x;
                owner._rowWidth = rt.sizeDelta.x;
                reference.gameObject.SetActive(false);
                // From here on, rows are positioned by hand. The mask added below clips rows
                // outside the viewport.
                owner._layout.enabled = false;
                if (owner._fitter != null) owner._fitter.enabled = false;
                owner._managed = true;
                if (owner._viewport.GetComponent<RectMask2D>() == null) owner._viewport.gameObject.AddComponent<RectMask2D>();
            }

            owner._units = units;
            owner._owns = owner._open = true;
            // Clearing indexes makes the forced Refresh in Filter rebind every row.
            foreach (var row in owner._rows) row.Index = -1;
            picker.searchField?.SetTextNoNotify("");
            SetUI.Invoke(picker, new object[] { Units });
            owner.Filter("");
            int needed = owner.Needed();
            while (owner._rows.Count < needed) { owner.AddRow(); yield return null; }
            owner.Refresh(force: true);
            owner.Select(0);
        }

        /// <summary>
        /// The viewport height converted into content units, so scaling between the two does not
        /// skew row counts.
        /// </summary>
        private float ViewHeight => Mathf.Abs(_content.InverseTransformVector(_viewport.TransformVector(Vector3.up * _viewport.rect.height)).y);
        /// <summary>
        /// Visible rows plus four spare, capped at the match count. With a view of 500, height 90
        /// and spacing 10: ceil(5) + 4 = 9 rows, but only 3 if there are 3 matches.
        /// </summary>
        private int Needed() => Mathf.Min(_filtered.Count, Mathf.CeilToInt(ViewHeight / (_height + _spacing)) + 4);

        private void AddRow()
        {
            // Cells are added to _items as well, so the picker's spawnedItems lists them, and each
            // starts inactive.
            var cell = Instantiate(_picker.unitPrefab, _content).GetComponent<UnitEditorRiderSelectCell>();
            var row = cell.gameObject.AddComponent<CreatorPickerRow>();
            row.Owner = this;
            row.Cell = cell;
            row.Index = -1;
            _rows.Add(row);
            _items.Add(cell);
            cell.gameObject.SetActive(false);
        }

        /// <summary>
        /// Case-insensitive substring match on UnitName, with a null name treated as empty. An
        /// empty search matches every unit.
        /// </summary>
        internal void Filter(string search)
        {
            _filtered.Clear();
            search = search ?? "";
            for (int i = 0; i < _units.Length; i++)
                if ((UnitFormationEditor.UnitName(_units[i]) ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) _filtered.Add(i);
            // Padding plus rows plus gaps: top 5, bottom 5 and 3 rows of 90 with spacing 10 give
            // 10 + 270 + 20 = 300.
            _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(0, _top + _bottom + _filtered.Count * _height + Mathf.Max(0, _filtered.Count - 1) * _spacing));
            _scroll.StopMovement();
            _scroll.verticalNormalizedPosition = 1;
            _first = -1;
            Refresh(force: true);
            DeferredUnitIcons.RefreshVisibility();
        }

        /// <summary>
        /// Unless forced, this returns early when the scroll position and viewport size are
        /// unchanged, and again when the first visible item is unchanged.
        /// </summary>
        private void Refresh(bool force = false)
        {
            if (!_open || !_owns) return;
            var position = _content.anchoredPosition;
            var size = _viewport.rect.size;
            if (!force && position == _lastPosition && size == _lastSize) return;
            _lastPosition = position;
            _lastSize = size;
            int needed = Needed();
            while (_rows.Count < needed) AddRow();
            var viewTopY = _content.InverseTransformPoint(_viewport.TransformPoint(new Vector3(0, _viewport.rect.yMax, 0))).y;
            // Distance from the content top to the viewport top, minus padding, divided by the row
            // pitch, keeping one spare row above. At 250 below, with top 5 and pitch 100,
            // floor(2.45) - 1 = 1, then clamped so the pool never runs past the last match.
            int first = Mathf.Clamp(Mathf.FloorToInt((_content.rect.yMax - viewTopY - _top) / (_height + _spacing)) - 1, 0, Mathf.Max(0, _filtered.Count - needed));
            if (!force && first == _first) return;
            _first = first;
            var selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            for (int r = 0; r < _rows.Count; r++)
            {
                var row = _rows[r];
                int item = first + r;
                // Rows past the needed count or the last match are hidden and unbound.
                if (r >= needed || item >= _filtered.Count) { row.Index = -1; row.gameObject.SetActive(false); continue; }
                var unit = _units[_filtered[item]];
                // A row is also rebound when its index is unchanged but a new filter put a
                // different unit there.
                bool changed = row.Index != item || row.Cell.m_UnitButton.GetUnit() != unit;
                // Focus is dropped from a row about to show a different unit.
                if (changed && selected != null && selected.transform.IsChildOf(row.transform)) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                row.Index = item;
                if (changed)
                {
                    row.Cell.m_UnitButton.IconImage.sprite = null;
                    DeferredUnitIcons.Begin();
                    // The finally keeps DeferredUnitIcons' Begin and End paired even if Setup
                    // throws.
                    try { row.Cell.Setup(unit); } finally { DeferredUnitIcons.End(); }
                }
                else row.gameObject.SetActive(true);
                var rt = (RectTransform)row.transform;
                rt.anchorMin = _rowMin;
                rt.anchorMax = _rowMax;
                rt.pivot = _rowPivot;
                rt.sizeDelta = new Vector2(_rowWidth, _height);
                // Item 3 with top 5 and pitch 100 sits at y = -305.
                rt.anchoredPosition = new Vector2(_rowX, -_top - item * (_height + _spacing));
                var navigation = row.Cell.navigation;
                // Built-in navigation is off on every cell. Up and Down reach Move through
                // CreatorPickerMovePatch instead.
                navigation.mode = Navigation.Mode.None;
                row.Cell.navigation = navigation;
            }
            DeferredUnitIcons.RefreshVisibility();
        }

        internal void Select(int index)
        {
            if (_filtered.Count == 0) return;
            // Wraps in both directions: with 5 matches, -1 becomes 4 and 5 becomes 0.
            index = ((index % _filtered.Count) + _filtered.Count) % _filtered.Count;
            float top = _top + index * (_height + _spacing), bottom = top + _height;
            var position = _content.InverseTransformPoint(_viewport.TransformPoint(new Vector3(0, _viewport.rect.yMax, 0)));
            float viewTop = _content.rect.yMax - position.y, visible = ViewHeight;
            // Scrolls as little as possible. A row above the view is aligned to the top, a row
            // below is aligned to the bottom, and otherwise the view stays put.
            float target = top < viewTop ? top : bottom > viewTop + visible ? bottom - visible : viewTop;
            float range = Mathf.Max(0, _content.rect.height - visible);
            _scroll.StopMovement();
            // A normalized value of 1 is the top, so the offset is inverted. If the content fits
            // the view, it stays at the top.
            _scroll.verticalNormalizedPosition = range > 0 ? 1 - Mathf.Clamp01(target / range) : 1;
            Refresh(force: true);
            // Only a row that Refresh has just bound to the wrapped index can take focus.
            foreach (var row in _rows) if (row.Index == index) { ((Selectable)row.Cell).Select(); return; }
        }

        /// <summary>
        /// Handles only Up and Down on a bound row and consumes the event. A false return lets the
        /// original OnMove run.
        /// </summary>
        internal bool Move(CreatorPickerRow row, AxisEventData data)
        {
            if (!_open || !_owns || row.Index < 0) return false;
            if (data.moveDir != MoveDirection.Down && data.moveDir != MoveDirection.Up) return false;
            Select(row.Index + (data.moveDir == MoveDirection.Down ? 1 : -1));
            data.Use();
            return true;
        }

        /// <summary>
        /// Hides the rows and stops refreshing, but keeps the pool owned so the next Setup can
        /// reuse it.
        /// </summary>
        internal static void Suspend(UnitEditorListSelectScreen picker)
        {
            var owner = Active(picker);
            if (owner == null) return;
            owner._open = false;
            foreach (var row in owner._rows) if (row != null) row.gameObject.SetActive(false);
        }

        /// <summary>
        /// Restores the layout and fitter only if Setup disabled them, and drops the pool
        /// references so Active returns null.
        /// </summary>
        internal void Release()
        {
            _owns = _open = false;
            _first = -1;
            if (_managed && _layout != null) _layout.enabled = _layoutEnabled;
            if (_managed && _fitter != null) _fitter.enabled = _fitterEnabled;
            _managed = false;
            _rows.Clear();
            _items = null;
        }
        private void LateUpdate() => Refresh();
    }

    /// <summary>
    /// Index is the position in the owner's filtered list, or -1 while unbound.
    /// </summary>
    internal sealed class CreatorPickerRow : MonoBehaviour
    {
        internal CreatorUnitPicker Owner;
        internal UnitEditorRiderSelectCell Cell;
        internal int Index;
    }

    [HarmonyPatch(typeof(UnitEditorListSelectScreen), "Search")]
    internal static class CreatorPickerSearchPatch
    {
        private static bool Prefix(UnitEditorListSelectScreen __instance, string filter)
        {
            var owner = CreatorUnitPicker.Active(__instance);
            // Skips the native search only while a pool is active.
            if (owner == null) return true;
            owner.Filter(filter);
            return false;
        }
    }

    [HarmonyPatch(typeof(UnitEditorListSelectScreen), "ClearList")]
    internal static class CreatorPickerClearPatch
    {
        /// <summary>
        /// Runs before the native clear, so the layout and fitter are restored first.
        /// </summary>
        private static void Prefix(UnitEditorListSelectScreen __instance) => CreatorUnitPicker.Active(__instance)?.Release();
    }

    [HarmonyPatch(typeof(UnitEditorListSelectScreen), "SelectFirstEnabledFilteredItem")]
    internal static class CreatorPickerFocusPatch
    {
        private static bool Prefix(UnitEditorListSelectScreen __instance)
        {
            var owner = CreatorUnitPicker.Active(__instance);
            if (owner == null) return true;
            owner.Select(0);
            return false;
        }
    }

    [HarmonyPatch(typeof(Selectable), "OnMove")]
    internal static class CreatorPickerMovePatch
    {
        private static bool Prefix(Selectable __instance, AxisEventData eventData)
        {
            var row = __instance.GetComponentInParent<CreatorPickerRow>();
            // Skips the original OnMove only when Move handled the event.
            return row == null || row.Owner == null || !row.Owner.Move(row, eventData);
        }
    }
}
