/*
 * Adds "Movement stats" and "Targeting stats" buttons beside the movement and targeting rows of
 * the unit editor, and each one opens a stats page for the unit's matching behaviour component.
 * One UnitBehaviourEditor sits on the UnitEditorManager's object. Ensure builds its buttons for
 * the current unit page, and every frame before canvases render it has each button re-place, fade
 * and show or hide itself to match its row. UnitBehaviourLease releases a unit's snapshot when the
 * unit is disabled or destroyed, and binds it again when the unit is re-enabled.
 */
using System;
using System.Linq;
using GamepadUI;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
internal sealed class UnitBehaviourEditor : MonoBehaviour
{
	internal UnitEditorManager Manager;
	internal UnitBehaviourStatsPage Page;
	private UnitEditorUnitPage _owner;
	private BehaviourStatsButton _movement;
	private BehaviourStatsButton _targeting;
	private FormationUI _ui;

	/// <summary>
	/// Returns null for a null manager instead of throwing, and otherwise returns the component
	/// already on the manager, if there is one.
	/// </summary>
	internal static UnitBehaviourEditor Of(UnitEditorManager manager) => manager is null ? null : manager.GetComponent<UnitBehaviourEditor>();
	/// <summary>
	/// Called with a page of the editor. It adds the component at most once per manager, and only
	/// rebuilds the buttons when the owning unit page changes or a button is missing.
	/// </summary>
	internal static void Ensure(UnitEditorBasePageUI page)
	{
		var owner = page.GetComponentInParent<UnitEditorUnitPage>();
		var manager = owner?.manager ?? FindObjectOfType<UnitEditorManager>();
		if (owner == null || manager == null) return;

		var editor = Of(manager) ?? manager.gameObject.AddComponent<UnitBehaviourEditor>();
		editor.Manager = manager;
		if (editor._owner == owner && editor._movement != null && editor._targeting != null) return;

		// TABS is not public, so it is read by reflection. The icon of the stats tab is reused on
		// both buttons. With no icon the method returns before disposing anything, so any old
		// buttons stay.
		var tabs = AccessTools.Field(typeof(TabbedUIComponent), "TABS")?.GetValue(owner) as TabbedUIPage[];
		var icon = tabs?.FirstOrDefault(tab => tab.tabSubMenu is UnitEditorStatsPageUI)?.toggleTab
			?.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image.name == "Icon" && image.sprite != null);
		if (icon == null) return;
		// The old buttons live under the root canvas, so they must be destroyed by hand before the
		// replacements are made.
		editor._movement?.Dispose();
		editor._targeting?.Dispose();
		editor._owner = owner;
		var movement = AccessTools.Field(typeof(UnitEditorBasePageUI), "movementType").GetValue(page) as UnitEditorSelectableItem;
		var movementRow = movement == null ? null : AccessTools.Field(typeof(UnitEditorSelectableItem), "correspondingButton").GetValue(movement) as Button;
		editor._ui = new FormationUI(owner.GetComponentInChildren<TMPro.TMP_Text>(true),
			(movementRow?.targetGraphic as Image)?.sprite,
			movementRow?.GetComponent<UISounds>());

		// Create returns null when a row or its canvas is missing. The check above then fails on
		// the next call, and Ensure tries again.
		editor._movement = BehaviourStatsButton.Create(editor, page, "movementType", icon, false);
		editor._targeting = BehaviourStatsButton.Create(editor, page, "targettingType", icon, true);
	}

	internal void Show(bool targeting)
	{
		// Only one stats page can be open at a time, and none while a unit is being tested. The
		// movement page is refused when the catalog already has movement stats for the component,
		// the same rule Sync uses to hide that button.
		if (Page != null || UnitEditorManager.isTestingUnit) return;
		var component = UnitBehaviourData.Component(Manager, targeting);
		if (component == null || (!targeting && BehaviourCatalog.HasExistingMovementStats(BehaviourCatalog.Key(component)))) return;

		Page = UnitBehaviourStatsPage.Create(this, _owner, _ui, targeting, component);
	}

	internal void Cancel() => Page?.Back();

	private void Sync()
	{
		_movement?.Sync(_owner, Page);
		_targeting?.Sync(_owner, Page);
	}

	/// <summary>
	/// willRenderCanvases fires after layout, so Sync reads the row's final position for the frame.
	/// It is a static event, which is why OnDisable must unsubscribe.
	/// </summary>
	private void OnEnable() => Canvas.willRenderCanvases += Sync;

	private void OnDisable()
	{
		Canvas.willRenderCanvases -= Sync;
		_movement?.Hide();
		_targeting?.Hide();
	}

	/// <summary>
	/// The buttons are not children of this object, so they would outlive it unless they are
	/// destroyed here.
	/// </summary>
	private void OnDestroy()
	{
		Cancel();
		_movement?.Dispose();
		_targeting?.Dispose();
	}

}

internal sealed class BehaviourStatsButton
{
	private UnitBehaviourEditor _editor;
	private bool _targeting;
	/// <summary>
	/// Reused by Bounds so that positioning each frame does not allocate a new array.
	/// </summary>
	private readonly Vector3[] _corners = new Vector3[4];
	private Button _row, _button;
	private Canvas _canvas;
	private CanvasGroup _group;
	private CanvasGroup[] _parents;
	private Mask[] _masks;
	private RectMask2D[] _rectMasks;

	/// <summary>
	/// Reads the selectable stored in the private page field named by field. The new button copies
	/// that row's sprite, colours, transition and sounds.
	/// </summary>
	internal static BehaviourStatsButton Create(UnitBehaviourEditor editor, UnitEditorBasePageUI page, string field, Image icon, bool targeting)
	{
		var selectable = AccessTools.Field(typeof(UnitEditorBasePageUI), field).GetValue(page) as UnitEditorSelectableItem;
		var row = selectable == null ? null : AccessTools.Field(typeof(UnitEditorSelectableItem), "correspondingButton").GetValue(selectable) as Button;
		var canvas = row?.GetComponentInParent<Canvas>();
		if (row == null || canvas == null) return null;
		var background = row.targetGraphic as Image;
		var ui = new FormationUI(page.GetComponentInChildren<TMPro.TMP_Text>(true), background?.sprite, row.GetComponent<UISounds>());
		// The parent groups and masks are collected once here, so later changes to the hierarchy
		// are not seen.
		var widget = new BehaviourStatsButton { _editor = editor, _targeting = targeting, _row = row, _canvas = canvas, _parents = row.GetComponentsInParent<CanvasGroup>(true), _masks = row.GetComponentsInParent<Mask>(true), _rectMasks = row.GetComponentsInParent<RectMask2D>(true) };
		// The button is parented to the root canvas so the row's layout and masks do not move or
		// clip it. Sync redoes that work by hand.
		widget._button = ui.Button(targeting ? "Targeting stats" : "Movement stats", canvas.rootCanvas.transform, "", () => editor.Show(targeting));
		var graphic = widget._button.GetComponent<Image>();
		if (background != null) {
			graphic.sprite = background.sprite; graphic.type = background.type; graphic.color = background.color;
			graphic.material = background.material; graphic.pixelsPerUnitMultiplier = background.pixelsPerUnitMultiplier;
		}
		widget._button.colors = row.colors; widget._button.transition = row.transition; widget._button.spriteState = row.spriteState;
		var childIcon = ui.Panel("Stats icon", widget._button.transform, Color.white, false);
		childIcon.sprite = icon.sprite; childIcon.type = icon.type; childIcon.material = icon.material;
		childIcon.preserveAspect = true; childIcon.raycastTarget = false;
		FormationUI.Stretch(childIcon.rectTransform, new Vector2(16, 16), new Vector2(-16, -16));
		((RectTransform)widget._button.transform).pivot = new Vector2(1, 0.5f);
		widget._group = widget._button.gameObject.AddComponent<CanvasGroup>();
		widget._button.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
		widget.Hide();
		return widget;
	}

	/// <summary>
	/// Gives the axis-aligned box of the target's four world corners in the parent's local space,
	/// so rotation and scale are included. For example, corners mapping to x 100..300 and y -20..20
	/// give Rect(100, -20, 200, 40).
	/// </summary>
	private Rect Bounds(RectTransform target, Transform parent)
	{
		target.GetWorldCorners(_corners);
		var min = parent.InverseTransformPoint(_corners[0]);
		var max = min;
		for (var index = 1; index < 4; index++)
		{
			var point = parent.InverseTransformPoint(_corners[index]);
			min = Vector3.Min(min, point);
			max = Vector3.Max(max, point);
		}
		return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
	}

	internal void Sync(UnitEditorUnitPage owner, UnitBehaviourStatsPage page)
	{
		if (_button == null) return;
		var visible = owner != null && owner.IsActive && _row != null && _row.gameObject.activeInHierarchy && _canvas != null && _canvas.enabled && !UnitEditorManager.isTestingUnit;
		if (!visible) { Hide(); return; }
		var key = BehaviourCatalog.Key(UnitBehaviourData.Component(_editor.Manager, _targeting));
		// A null key means no component, so there is nothing to open.
		if (key == null || (!_targeting && BehaviourCatalog.HasExistingMovementStats(key))) { Hide(); return; }

		var rect = (RectTransform)_button.transform;
		var bounds = Bounds((RectTransform)_row.transform, rect.parent);
		rect.sizeDelta = bounds.size;
		// The button is the row's size and sits with its right edge 18 units left of the row. For
		// a row with xMin 100 and centre y 0, that edge is at x 82.
		rect.localPosition = new Vector3(bounds.xMin - 18f, bounds.center.y, _row.transform.localPosition.z);
		var alpha = 1f;
		// The row's alpha is multiplied up through its active canvas groups, stopping at one that
		// ignores its parents. For example, 0.5 × 0.4 gives 0.2.
		foreach (var group in _parents)
		{
			if (group == null || !group.isActiveAndEnabled) continue;
			alpha *= group.alpha;
			if (group.ignoreParentGroups) break;
		}
		_group.alpha = alpha;
		// Clicks are blocked while the row is not interactable or a stats page is open.
		_group.interactable = _group.blocksRaycasts = _row.IsInteractable() && page == null;
		// Only vertical containment is checked, with 0.5 units of slack. A row that is partly
		// scrolled out of a mask hides the button fully rather than clipping it.
		foreach (var mask in _masks)
		{
			if (mask == null || !mask.isActiveAndEnabled) continue;
			var maskBounds = Bounds(mask.rectTransform, rect.parent);
			visible &= bounds.yMin >= maskBounds.yMin - 0.5f && bounds.yMax <= maskBounds.yMax + 0.5f;
		}
		foreach (var mask in _rectMasks)
		{
			if (mask == null || !mask.isActiveAndEnabled) continue;
			var maskBounds = Bounds(mask.rectTransform, rect.parent);
			visible &= bounds.yMin >= maskBounds.yMin - 0.5f && bounds.yMax <= maskBounds.yMax + 0.5f;
		}
		_button.gameObject.SetActive(visible && alpha > 0.001f);
	}

	internal void Hide() { if (_button != null) _button.gameObject.SetActive(false); }
	internal void Dispose() { if (_button != null) UnityEngine.Object.Destroy(_button.gameObject); }

}

/// <summary>
/// Disable and destroy can both run, so Release may be called twice for one lease. Binding again
/// happens only once a snapshot has been set.
/// </summary>
internal sealed class UnitBehaviourLease : MonoBehaviour
{
	internal Unity.Entities.Entity Entity;
	internal BehaviourTargetSnapshot Snapshot;
	internal BehaviourProfile Source;
	private void OnDisable() => UnitBehaviourRuntime.Release(Entity, Snapshot);
	private void OnEnable() { if (Snapshot != null) UnitBehaviourRuntime.Bind(GetComponent<Unit>()); }
	private void OnDestroy() => UnitBehaviourRuntime.Release(Entity, Snapshot);
}

internal sealed class BehaviourTargetSnapshot
{
	internal readonly BehaviourProfile Profile;
	/// <summary>
	/// Keeps the result of profile.Clone() rather than the profile passed in. A null profile throws
	/// here.
	/// </summary>
	internal BehaviourTargetSnapshot(BehaviourProfile profile) => Profile = profile.Clone();
}
}
