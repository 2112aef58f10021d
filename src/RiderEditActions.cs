/*
 * Adds Back and Save buttons to the unit editor page while a rider sub-unit is being edited,
 * cloned from the page's native back button. A Harmony postfix on the page's Setup attaches the
 * component and builds the toolbar. Each LateUpdate then hides or restores the native back button,
 * shows the toolbar only outside unit testing, places it beside the Stats viewport and wires
 * gamepad navigation. Both buttons first end any text input and then call RiderUnitEditor; Back
 * asks before leaving if there are unsaved changes. A prefix on DiscardUnit sends the native
 * discard through the same Back path.
 */
using System;
using System.Linq;
using System.Reflection;
using DM;
using GamepadUI.InputManager;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using InControl;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UIStateManager;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#nullable disable
namespace Tabs.PersistentHealth.Mod;

internal sealed class RiderEditActions : MonoBehaviour
{
    /// <summary>
    /// Reflected handle on TabbedUIComponent's TABS field, read in LinkNavigation to find the open
    /// tab.
    /// </summary>
    private static readonly FieldInfo Tabs = AccessTools.Field(typeof(TabbedUIComponent), "TABS");
    private UnitEditorUnitPage _page;
    private UnitEditorManager _manager;
    private UnitEditorStatsPageUI _stats;
    private RectTransform _toolbar;
    private RectTransform _content;
    private RectTransform _canvas;
    private ScrollRect _statsScroll;
    private Button _back;
    private Button _save;
    private LocalizeText _saveLabel;
    private bool _subUnit;
    /// <summary>
    /// While true, the native back button is hidden and _nativeBackActive holds the state it had
    /// before, so that state can be put back exactly.
    /// </summary>
    private bool _suppressed;
    private bool _nativeBackActive;
    private bool _promptOpen;
    /// <summary>
    /// Token of the rider session that was current when the prompt opened; prompt callbacks under a
    /// different token are ignored.
    /// </summary>
    private object _promptToken;
    /// <summary>
    /// Prior state of the popup's sub-text, put back by RestorePrompt after Back overrides it.
    /// </summary>
    private bool _promptLocalized;
    private string _promptLocale;
    private string[] _promptArgs;
    /// <summary>
    /// Frame in which Back last ran; blocks a second Back in that frame and lets TryBack report the
    /// frame as handled.
    /// </summary>
    private int _handledFrame = -1;
    /// <summary>
    /// Unscaled time at which the Save label reverts to "SAVE"; zero means no feedback is pending.
    /// </summary>
    private float _feedbackUntil;
    private Selectable _first;
    private Transform _linkedPage;
    /// <summary>
    /// Original navigation of _first, put back by RestoreNavigation.
    /// </summary>
    private Navigation _firstNavigation;

    internal static void Setup(UnitEditorUnitPage page, bool subUnit)
    {
        RiderEditActions actions = page.GetComponent<RiderEditActions>();
        // A page gets the component only when a rider sub-unit is being edited; once attached,
        // every later Setup refreshes it so visibility follows the new mode.
        if (actions == null && (!subUnit || !RiderUnitEditor.Active(page.manager))) return;
        try
        {
            if (actions == null)
            {
                actions = page.gameObject.AddComponent<RiderEditActions>();
                actions._page = page;
                actions._manager = page.manager;
            }
            // Release nulls _toolbar, so a failed or released build is retried on the next Setup.
            if (actions._toolbar == null) actions.Build();
            actions._subUnit = subUnit;
            actions._suppressed = false;
            actions.RefreshVisibility();
        }
        catch (Exception ex)
        {
            // Release undoes partial work, such as a hidden native button or a half-built toolbar.
            if (actions != null) actions.Release();
            BetterTracingPlugin.LogPluginWarning("Could not create the rider Back and Save controls: " + ex);
        }
    }

    private void Build()
    {
        if (_page.backButton == null) throw new InvalidOperationException("The native rider button is missing.");
        // The exact type match picks only the plain stats page and not a subclass of it.
        _stats = _page.GetComponentsInChildren<UnitEditorStatsPageUI>(true).FirstOrDefault(page => page.GetType() == typeof(UnitEditorStatsPageUI));
        _content = _stats?.contentParent?.parent as RectTransform;
        // Build throws instead of returning so that Setup's catch releases the partial toolbar and
        // logs the reason.
        if (_content == null) throw new InvalidOperationException("The native Stats heading is missing.");
        _canvas = _page.GetComponentInParent<Canvas>()?.rootCanvas.transform as RectTransform;
        _toolbar = FormationUI.Rect("BetterTracingRiderActions", _page.transform);
        _toolbar.gameObject.SetActive(false);
        _back = CloneButton("Back", "BACK", Back);
        _save = CloneButton("Save", "SAVE", Save);
        _saveLabel = _save.GetComponentInChildren<LocalizeText>(true);
        _toolbar.SetAsLastSibling();
        Layout();
    }

    private Button CloneButton(string name, string text, UnityEngine.Events.UnityAction action)
    {
        GameObject clone = Instantiate(_page.backButton, _toolbar, false);
        clone.name = name;
        Button button = clone.GetComponent<Button>();
        // A fresh event drops every listener copied from the native button, so a click runs only
        // the given action.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
        foreach (CodeAnimation animation in clone.GetComponentsInChildren<CodeAnimation>(true))
        {
            // Destroy takes effect at the end of the frame, so disabling first stops the animation
            // from acting on the clone in the meantime.
            animation.enabled = false;
            Destroy(animation);
        }
        Transform glyph = clone.transform.Find("ActionGlyph");
        if (glyph != null) glyph.gameObject.SetActive(false);
        LocalizeText label = clone.GetComponentInChildren<LocalizeText>(true);
        if (label == null) throw new InvalidOperationException("The native rider button label is missing.");
        // With Localized off, the LocaleID string itself serves as the caption.
        label.Localized = false;
        label.LocaleID = text;
        foreach (TMP_Text caption in clone.GetComponentsInChildren<TMP_Text>(true))
        {
            // Auto-sizing from 12 to 21 with no wrapping keeps the caption on one line, even in a
            // button only 72 units wide.
            caption.enableAutoSizing = true;
            caption.fontSizeMin = 12f;
            caption.fontSizeMax = 21f;
            caption.enableWordWrapping = false;
        }
        clone.transform.localScale = Vector3.one;
        clone.transform.localRotation = Quaternion.identity;
        button.interactable = true;
        clone.SetActive(true);
        return button;
    }

    private void Layout()
    {
        if (_content == null || _toolbar == null) return;
        if (_statsScroll == null) _statsScroll = _content.GetComponentsInParent<ScrollRect>(true).FirstOrDefault();
        RectTransform viewport = _statsScroll?.viewport ?? _content;
        RectTransform page = (RectTransform)_page.transform;
        // Top-left corner of the stats viewport, converted from viewport space into page-local
        // space.
        Vector3 local = page.InverseTransformPoint(viewport.TransformPoint(new Vector3(viewport.rect.xMin, viewport.rect.yMax, 0f)));
        if (viewport.name == "BetterTracingStatsViewport") local.x += 12f;
        RectOffset padding = _content.GetComponent<LayoutGroup>()?.padding;
        local.x += padding?.left ?? 0;
        local.y -= padding?.top ?? 0;
        // Left limit for the toolbar is the page's left edge, or the root canvas's left edge if
        // that lies further right, so the buttons stay on screen.
        float boundary = page.rect.xMin;
        if (_canvas != null) boundary = Mathf.Max(boundary, page.InverseTransformPoint(_canvas.TransformPoint(new Vector3(_canvas.rect.xMin, 0f, 0f))).x);
        // The width is the gap left of the content minus a 12-unit margin, clamped to 72–112; for
        // example, local.x 300 and boundary 100 give 188, which clamps to 112.
        float buttonWidth = Mathf.Clamp(local.x - boundary - 12f, 72f, 112f);
        _toolbar.anchorMax = _toolbar.anchorMin = _toolbar.pivot = new Vector2(0f, 1f);
        // Anchor and pivot sit at the top-left, so y counts down from the page top. The toolbar
        // sits 13 units above the content top, or 24 units down when Stats is hidden.
        float y = _stats.gameObject.activeInHierarchy ? local.y - page.rect.yMax + 13f : -24f;
        // The right edge sits 6 units left of the content, but the toolbar starts no closer than 6
        // units to the boundary. Continuing the example, max(106, 300−112−6=182) gives 182, which
        // is then offset by page.rect.xMin because the anchor is the left edge.
        _toolbar.anchoredPosition = new Vector2(Mathf.Max(boundary + 6f, local.x - buttonWidth - 6f) - page.rect.xMin, y);
        _toolbar.sizeDelta = new Vector2(buttonWidth, 100f);
        // Two 46-unit buttons with an 8-unit gap fill the 100-unit-tall toolbar.
        FormationUI.Place((RectTransform)_back.transform, 0f, 0f, buttonWidth, 46f);
        FormationUI.Place((RectTransform)_save.transform, 0f, -54f, buttonWidth, 46f);
    }

    private void LateUpdate()
    {
        // Runs every frame because rider mode and unit testing can change without a new Setup.
        RefreshVisibility();
        if (_toolbar == null || !_toolbar.gameObject.activeSelf) return;
        Layout();
        LinkNavigation();
        // Feedback lasts 2 seconds of unscaled time, so it still clears when the time scale is
        // changed.
        if (_feedbackUntil > 0f && Time.unscaledTime >= _feedbackUntil)
        {
            _feedbackUntil = 0f;
            _saveLabel.LocaleID = "SAVE";
        }
    }

    private void RefreshVisibility()
    {
        if (_toolbar == null) return;
        bool rider = _subUnit && RiderUnitEditor.Active(_manager);
        if (rider)
        {
            // Only the first suppression records the native state; later frames would otherwise
            // record the already hidden state.
            if (!_suppressed)
            {
                _nativeBackActive = _page.backButton.activeSelf;
                _suppressed = true;
            }
            _page.backButton.SetActive(false);
        }
        else if (_suppressed)
        {
            _page.backButton.SetActive(_nativeBackActive);
            _suppressed = false;
        }
        bool show = rider && !UnitEditorManager.isTestingUnit;
        _toolbar.gameObject.SetActive(show);
        // Hiding the toolbar also gives back the navigation it borrowed from the tab's first
        // control.
        if (!show) RestoreNavigation();
    }

    private void LinkNavigation()
    {
        // The open tab is the first page whose sub-menu is active in the hierarchy; target is null
        // when there is none.
        TabbedUIPage page = (Tabs.GetValue(_page) as TabbedUIPage[])?.FirstOrDefault(item => item.tabSubMenu != null && item.tabSubMenu.gameObject.activeInHierarchy);
        Transform target = page?.tabSubMenu?.transform;
        // Relinks only when the open tab changes; while no interactable control is found, it
        // retries every frame.
        if (target == _linkedPage && _first != null) return;
        RestoreNavigation();
        _linkedPage = target;
        _first = target?.GetComponentsInChildren<Selectable>().FirstOrDefault(item => item.interactable);
        // Together with the links below, this forms a column to the left of the tab content: Back
        // goes up to the tab toggle, and Save leads down or right into the content.
        _back.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = page?.toggleTab, selectOnDown = _save, selectOnRight = _first };
        _save.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = _back, selectOnDown = _first, selectOnRight = _first };
        if (_first != null)
        {
            _firstNavigation = _first.navigation;
            Navigation navigation = _firstNavigation;
            // Automatic neighbours are resolved now, because switching the mode to Explicit would
            // otherwise leave them empty.
            if (navigation.mode == Navigation.Mode.Automatic)
            {
                navigation.selectOnDown = _first.FindSelectableOnDown();
                navigation.selectOnLeft = _first.FindSelectableOnLeft();
                navigation.selectOnRight = _first.FindSelectableOnRight();
            }
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = _save;
            _first.navigation = navigation;
        }
    }

    private void RestoreNavigation()
    {
        // Restores only while selectOnUp still points at Save, so navigation set elsewhere after
        // linking is not overwritten.
        if (_first != null && _first.navigation.selectOnUp == _save) _first.navigation = _firstNavigation;
        _first = null;
        _linkedPage = null;
    }

    private void CommitInput()
    {
        // Ending editing on the focused field applies text that is still being typed before
        // changes are checked or saved.
        foreach (TMP_InputField field in _manager.UIManager.GetComponentsInChildren<TMP_InputField>(true))
            if (field.isFocused) field.DeactivateInputField();
    }

    private void Save()
    {
        if (!RiderUnitEditor.Active(_manager) || _promptOpen || UnitEditorManager.isTestingUnit) return;
        CommitInput();
        Feedback(RiderUnitEditor.Save(_manager));
    }

    private void Feedback(bool saved)
    {
        _saveLabel.LocaleID = saved ? "SAVED" : "FAILED";
        _feedbackUntil = Time.unscaledTime + 2f;
    }

    private void Back()
    {
        // The frame check stops a button click and the native discard from both running Back in
        // one frame.
        if (!RiderUnitEditor.Active(_manager) || _promptOpen || UnitEditorManager.isTestingUnit || _handledFrame == Time.frameCount) return;
        _handledFrame = Time.frameCount;
        CommitInput();
        // With nothing changed, leaves the rider editor at once, without a prompt.
        if (!RiderUnitEditor.HasChanges(_manager))
        {
            RiderUnitEditor.Return(_manager, false);
            return;
        }
        UnitEditorPopup popup = _manager.editorPopup;
        _promptOpen = true;
        _promptToken = RiderUnitEditor.Token(_manager);
        // The sub-text belongs to the shared editor popup, so its current state is saved here for
        // RestorePrompt.
        _promptLocalized = popup.saveSubText.Localized;
        _promptLocale = popup.saveSubText.LocaleID;
        _promptArgs = popup.saveSubText.Args;
        _manager.UIManager.OpenUIComponent(popup);
        // The first two callbacks finish without saving and with saving; the third cancels.
        popup.AskSaveSubunit(_manager.UIManager.GetUnitName(), () => FinishPrompt(false), () => FinishPrompt(true), CancelPrompt);
        // Set after AskSaveSubunit so that this text replaces whatever that call wrote.
        popup.saveSubText.Localized = false;
        popup.saveSubText.LocaleID = "Save and exit?";
    }

    private void FinishPrompt(bool save)
    {
        if (!CurrentPrompt()) return;
        RestorePrompt();
        // A failed save keeps the user in the editor: the page is reopened and Save shows "FAILED"
        // for 2 seconds.
        if (save && !RiderUnitEditor.Save(_manager))
        {
            _manager.UIManager.OpenUIComponent(_page);
            Feedback(false);
            return;
        }
        RiderUnitEditor.Return(_manager, false);
    }

    private void CancelPrompt()
    {
        if (!CurrentPrompt()) return;
        RestorePrompt();
        _manager.UIManager.OpenUIComponent(_page);
        // Gamepad focus returns to the Back button that opened the prompt.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_back.gameObject);
    }

    /// <summary>
    /// Compares tokens by reference, so a callback from a popup of an ended or restarted rider
    /// session returns false.
    /// </summary>
    private bool CurrentPrompt() { return _promptOpen && _promptToken == RiderUnitEditor.Token(_manager); }

    private void RestorePrompt()
    {
        if (!_promptOpen) return;
        LocalizeText text = _manager?.editorPopup?.saveSubText;
        if (text != null)
        {
            text.Localized = _promptLocalized;
            text.Args = _promptArgs;
            text.LocaleID = _promptLocale;
        }
        _promptOpen = false;
        _promptToken = null;
    }

    /// <summary>
    /// Returns true when the native discard must be skipped. Outside rider editing, it returns true
    /// only if Back already ran this frame, which covers a discard that arrives after Back has left
    /// rider editing in the same frame. With no built toolbar, the native discard runs as usual.
    /// </summary>
    internal static bool TryBack(UnitEditorManager manager)
    {
        RiderEditActions actions = manager.UIManager?.UnitPage?.GetComponent<RiderEditActions>();
        if (!RiderUnitEditor.Active(manager)) return actions != null && actions._handledFrame == Time.frameCount;
        if (actions == null || actions._toolbar == null) return false;
        actions.Back();
        return true;
    }

    /// <summary>
    /// Returns the component to its idle state: clears the prompt state, re-evaluates the native
    /// back button and toolbar, and drops pending Save feedback.
    /// </summary>
    internal static void End(UnitEditorManager manager)
    {
        RiderEditActions actions = manager.UIManager?.UnitPage?.GetComponent<RiderEditActions>();
        if (actions == null) return;
        actions.RestorePrompt();
        actions.RefreshVisibility();
        actions._feedbackUntil = 0;
        if (actions._saveLabel != null) actions._saveLabel.LocaleID = "SAVE";
    }

    /// <summary>
    /// Undoes what Setup and Build changed; it runs after a failed Setup and on destroy. _toolbar
    /// is nulled so that Build can run again.
    /// </summary>
    private void Release()
    {
        RestorePrompt();
        RestoreNavigation();
        if (_suppressed && _page != null && _page.backButton != null) _page.backButton.SetActive(_nativeBackActive);
        _suppressed = false;
        if (_toolbar != null)
        {
            _toolbar.gameObject.SetActive(false);
            Destroy(_toolbar.gameObject);
            _toolbar = null;
        }
    }

    private void OnDestroy() { Release(); }
}

[HarmonyPatch(typeof(UnitEditorUnitPage), nameof(UnitEditorUnitPage.Setup))]
internal static class RiderEditActionsSetupPatch
{
    private static void Postfix(UnitEditorUnitPage __instance, bool isSubUnit) { RiderEditActions.Setup(__instance, isSubUnit); }
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.DiscardUnit))]
internal static class RiderEditBackPatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips DiscardUnit, so a true result from TryBack
    /// replaces the native discard.
    /// </summary>
    private static bool Prefix(UnitEditorManager __instance) { return !RiderEditActions.TryBack(__instance); }
}
