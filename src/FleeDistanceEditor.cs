/*
 * Adds a stats button beside the unit editor's movement-type button that opens a flee distance
 * page while flee movement is selected. Ensure finds the editor, the movement button and the
 * stats-tab icon through reflection, and builds the button once per unit page on the root canvas.
 * The button sits outside the movement button's hierarchy, so Sync runs before each canvas render
 * to copy its position, size, inherited alpha and interactivity. Sync also hides the button where
 * masks would clip the movement button. Show opens at most one page at a time; Cancel and
 * OnDestroy close it.
 */
using System.Linq;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

internal sealed class FleeDistanceEditor : MonoBehaviour
{
    internal UnitEditorManager Manager;
    internal FleeDistanceStatsPage Page;
    /// <summary>
    /// Unit page the button was built for; a different owner makes Ensure rebuild it.
    /// </summary>
    private UnitEditorUnitPage _owner;
    private Button _movement, _button;
    private Canvas _canvas;
    private CanvasGroup _group;
    /// <summary>
    /// Ancestor canvas groups, masks and rect masks of the movement button, cached by Ensure and
    /// replayed by Sync.
    /// </summary>
    private CanvasGroup[] _parents;
    private Mask[] _masks;
    private RectMask2D[] _rectMasks;
    private FormationUI _ui;
    /// <summary>
    /// Scratch buffer for GetWorldCorners, reused to avoid allocating each frame.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];

    internal static FleeDistanceEditor Of(UnitEditorManager manager) => manager != null ? manager.GetComponent<FleeDistanceEditor>() : null;

    internal static void Ensure(UnitEditorBasePageUI page)
    {
        var owner = page.GetComponentInParent<UnitEditorUnitPage>();
        // Only the manager may come from a scene search; without an owning unit page nothing is
        // built.
        var manager = owner?.manager ?? FindObjectOfType<UnitEditorManager>();
        if (manager == null || owner == null) return;
        var editor = Of(manager) ?? manager.gameObject.AddComponent<FleeDistanceEditor>();
        editor.Manager = manager;
        // Already built for this page, so only the manager reference is refreshed.
        if (editor._button != null && editor._owner == owner) return;

        var movementType = AccessTools.Field(typeof(UnitEditorBasePageUI), "movementType")?.GetValue(page) as UnitEditorSelectableItem;
        var movement = movementType == null ? null : AccessTools.Field(typeof(UnitEditorSelectableItem), "correspondingButton")?.GetValue(movementType) as Button;
        // Private tab list of the unit page, read by reflection to borrow the stats tab's icon
        // sprite.
        var tabs = AccessTools.Field(typeof(TabbedUIComponent), "TABS")?.GetValue(owner) as TabbedUIPage[];
        var source = tabs?.FirstOrDefault(tab => tab.tabSubMenu is UnitEditorStatsPageUI)?.toggleTab
            ?.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image.name == "Icon" && image.sprite != null);
        if (movement == null || source == null) return;
        // An older button from another page is discarded before rebuilding.
        if (editor._button != null) Destroy(editor._button.gameObject);

        editor._owner = owner;
        editor._movement = movement;
        editor._canvas = movement.GetComponentInParent<Canvas>();
        if (editor._canvas == null) return;
        editor._parents = movement.GetComponentsInParent<CanvasGroup>(true);
        editor._masks = movement.GetComponentsInParent<Mask>(true);
        editor._rectMasks = movement.GetComponentsInParent<RectMask2D>(true);
        var image = movement.targetGraphic as Image;
        editor._ui = new FormationUI(owner.GetComponentInChildren<TMPro.TMP_Text>(true), image?.sprite, movement.GetComponent<UISounds>());
        // Parented to the root canvas so the movement button's layout and masks don't affect it;
        // Sync positions it instead.
        editor._button = editor._ui.Button("Flee Distance stats", editor._canvas.rootCanvas.transform, "", editor.Show, null, 16f);
        var background = editor._button.GetComponent<Image>();
        if (image != null)
        {
            background.sprite = image.sprite;
            background.type = image.type;
            background.color = image.color;
            background.material = image.material;
            background.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier;
        }
        editor._button.colors = movement.colors;
        editor._button.transition = movement.transition;
        editor._button.spriteState = movement.spriteState;
        var icon = editor._ui.Panel("Stats icon", editor._button.transform, Color.white, false);
        icon.sprite = source.sprite;
        icon.type = source.type;
        icon.material = source.material;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        // Insets the icon 16 units from each edge of the button.
        FormationUI.Stretch(icon.rectTransform, new Vector2(16f, 16f), new Vector2(-16f, -16f));
        ((RectTransform)editor._button.transform).pivot = new Vector2(1f, .5f);
        editor._group = editor._button.gameObject.AddComponent<CanvasGroup>();
        // Ignored by any layout group on the root canvas, and hidden until Sync shows it.
        editor._button.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        editor._button.gameObject.SetActive(false);
    }

    /// <summary>
    /// Axis-aligned box around the target's four world corners, expressed in the parent's local
    /// space. Rotation or scale between the two still yields an enclosing rectangle.
    /// </summary>
    private Rect Bounds(RectTransform target, Transform parent)
    {
        target.GetWorldCorners(_corners);
        var min = parent.InverseTransformPoint(_corners[0]);
        var max = min;
        for (int i = 1; i < 4; i++)
        {
            var point = parent.InverseTransformPoint(_corners[i]);
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// willRenderCanvases fires each frame just before canvases render, after layout has settled,
    /// so Sync sees final positions.
    /// </summary>
    private void OnEnable() => Canvas.willRenderCanvases += Sync;
    private void OnDisable()
    {
        Canvas.willRenderCanvases -= Sync;
        if (_button != null) _button.gameObject.SetActive(false);
    }

    private void Sync()
    {
        if (_button == null) return;
        // Shown only while the unit page is active, the movement button and canvas are live, flee
        // movement is selected and no unit test is running.
        bool visible = _owner != null && _owner.IsActive && _movement != null && _movement.gameObject.activeInHierarchy
            && _canvas != null && _canvas.enabled && FleeDistanceData.Selected(Manager) && !UnitEditorManager.isTestingUnit;
        if (!visible) { _button.gameObject.SetActive(false); return; }

        var rect = (RectTransform)_button.transform;
        var bounds = Bounds((RectTransform)_movement.transform, rect.parent);
        rect.sizeDelta = bounds.size;
        // With the right-edge pivot, the button ends 18 units left of the movement button and is
        // centred on it vertically. A movement button with xMin 100 puts this button's right edge
        // at 82.
        rect.localPosition = new Vector3(bounds.xMin - 18f, bounds.center.y, _movement.transform.localPosition.z);
        float alpha = 1f;
        // Multiplies ancestor alphas as Unity does, stopping after a group that ignores its
        // parents.
        foreach (var group in _parents)
            if (group != null && group.isActiveAndEnabled) { alpha *= group.alpha; if (group.ignoreParentGroups) break; }
        _group.alpha = alpha;
        // Input is blocked while a page is open or the movement button is not interactable.
        _group.interactable = _group.blocksRaycasts = _movement.IsInteractable() && Page == null;

        // Masks can't clip a button outside their hierarchy. So it is hidden unless it lies
        // vertically within every active mask, with half a unit of tolerance: a button spanning y
        // 10 to 40 stays visible inside a mask spanning 10.3 to 40.
        foreach (var mask in _masks)
            if (mask != null && mask.isActiveAndEnabled)
            {
                var maskBounds = Bounds(mask.rectTransform, rect.parent);
                visible &= bounds.yMin >= maskBounds.yMin - .5f && bounds.yMax <= maskBounds.yMax + .5f;
            }
        foreach (var mask in _rectMasks)
            if (mask != null && mask.isActiveAndEnabled)
            {
                var maskBounds = Bounds(mask.rectTransform, rect.parent);
                visible &= bounds.yMin >= maskBounds.yMin - .5f && bounds.yMax <= maskBounds.yMax + .5f;
            }
        // Near-zero alpha also deactivates the button, so an invisible button takes no clicks.
        _button.gameObject.SetActive(visible && alpha > .001f);
    }

    private void Show()
    {
        // One page at a time, and only for flee movement outside unit testing.
        if (Page != null || !FleeDistanceData.Selected(Manager) || UnitEditorManager.isTestingUnit) return;
        Page = FleeDistanceStatsPage.Create(this, _owner, _ui);
    }
    internal void Cancel() => Page?.Back();
    /// <summary>
    /// The button lives under the root canvas, not under this object, so it must be destroyed
    /// explicitly.
    /// </summary>
    private void OnDestroy() { Cancel(); if (_button != null) Destroy(_button.gameObject); }
}
