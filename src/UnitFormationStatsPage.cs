/*
 * Opens a modal stats editor that edits one set of stats and applies it to all added units of a
 * formation, drawn as an overlay on the unit editor's outermost canvas. Create records the
 * editor's focus and navigation state, builds the panel, fills it with the editor's own stat cells
 * for the session's stats, and takes input focus. Save first commits any field still being typed
 * in, then hands the stats to the session for the formation returned by the destination delegate.
 * Every exit path (Save, Back, Cancel, Escape, a failed Create, or destruction) goes through
 * Finish, which restores that state and reports the outcome once.
 */
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

// A native editor page that hands edited stats to the shared formation editor.
internal sealed class UnitFormationStatsPage : UnitEditorStatsPageUI
{
    private FormationStatSession _session;
    /// <summary>
    /// Evaluated only when Save is pressed, so the session is saved into whichever formation the
    /// delegate returns at that moment.
    /// </summary>
    private Func<UnitFormation> _destination;
    /// <summary>
    /// Receives true only after a successful save; it is cleared after its first call.
    /// </summary>
    private Action<bool> _finished;
    private UnitEditorUIManager _uiManager;
    private UnitEditorBasePageUI _basePage;
    /// <summary>
    /// The base page's focus state before opening, given back to it in Finish.
    /// </summary>
    private bool _oldFocus;
    /// <summary>
    /// Set on the first Finish call so later calls, including the one from OnDestroy, do nothing.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Navigation groups that were enabled before the overlay opened, re-enabled in Finish.
    /// </summary>
    private UINavigationGroup[] _previousGroups;
    private TMP_Text _note;
    private Button _backButton;
    private Button _saveButton;
    private Button _cancelButton;

    internal static UnitFormationStatsPage Create(UnitEditorUnitPage unitPage, UnitEditorBasePageUI basePage, UnitEditorUIManager manager,
        FormationUI ui, FormationStatSession session, Func<UnitFormation> destination, Action<bool> finished)
    {
        // Rejects a null session as well as one whose AllUnits is not true.
        if (session?.AllUnits != true) throw new ArgumentException("Use Edit Unit for an individual added unit.");
        // GetComponentsInParent lists the component's own object first and then its ancestors, so
        // Last() is the outermost canvas.
        var windowCanvas = unitPage.GetComponentsInParent<Canvas>(true).Last();
        // Built inactive so it stays hidden until all setup below has run.
        var overlay = ui.Panel("BetterTracingCompanionStats", windowCanvas.transform, new Color(0.015f, 0.015f, 0.035f, 0.9f), false);
        FormationUI.Stretch(overlay.rectTransform, Vector2.zero, Vector2.zero);
        overlay.gameObject.SetActive(false);
        // A nested canvas with overrideSorting and order 30000 draws above canvases with a lower
        // order, and it needs its own GraphicRaycaster to receive clicks.
        var overlayCanvas = overlay.gameObject.AddComponent<Canvas>();
        overlayCanvas.overrideSorting = true;
        overlayCanvas.sortingOrder = 30000;
        overlay.gameObject.AddComponent<GraphicRaycaster>();
        var page = overlay.gameObject.AddComponent<UnitFormationStatsPage>();
        page._session = session;
        page._destination = destination;
        page._finished = finished;
        page._uiManager = manager;
        page._basePage = basePage;
        page._oldFocus = basePage.HasFocus;
        // Reads the manager's private navigationGroups list by reflection. If the field is missing
        // or is not a list, the snapshot is empty and Finish re-enables nothing.
        page._previousGroups = AccessTools.Field(typeof(UINavigationGroupManager), "navigationGroups")?.GetValue(manager) is List<UINavigationGroup> groups
            ? groups.Where(group => group != null && group.NavigationEnabled).ToArray()
            : Array.Empty<UINavigationGroup>();
        // On any failure, Finish undoes whatever was already set up and destroys the overlay
        // before the exception is rethrown.
        try
        {
            page.Build(ui);
            page.Init(manager);
            page.SetUpdateGlyphs(false);
            page.PressedBackButton += _ => page.Back();
            // Reuses the cell prefab from the editor's stats page so SpawnStats creates the same
            // cells.
            page.statsCell = manager.StatsPage.statsCell;
            page.SpawnStats(session.Stats);
            var sample = page.statsCell.GetComponent<RectTransform>();
            // Falls back to 116 when the prefab has no RectTransform or has not been laid out yet,
            // which gives a height of 0.
            float height = sample != null && sample.rect.height > 0 ? sample.rect.height : 116f;
            foreach (var cell in page.contentParent.GetComponentsInChildren<UnitEditorStatCell>(true))
            {
                FormationUI.Height((RectTransform)cell.transform, height);
                // Commits a value as soon as its field loses edit focus.
                cell.m_InputField.onEndEdit.AddListener(_ => cell.UpdateValue(true));
            }
            page.LinkNavigation();
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)page.contentParent);
            // The base page loses focus before the overlay is shown, opened and given its
            // navigation group.
            basePage.SetFocus(false);
            overlay.gameObject.SetActive(true);
            page.Open();
            manager.EnableGroup(page.GetComponent<UINavigationGroup>(), true, true);
            // Clears the selection so no stat cell starts out selected.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            return page;
        }
        catch
        {
            page.Finish(false);
            throw;
        }
    }

    private void Build(FormationUI ui)
    {
        var panel = ui.Panel("StatsPanel", transform, new Color(0.115f, 0.115f, 0.165f), true);
        var panelRect = panel.rectTransform;
        // Leaves an 11% margin on the left and right and a 5.5% margin at the top and bottom of
        // the overlay.
        panelRect.anchorMin = new Vector2(0.11f, 0.055f);
        panelRect.anchorMax = new Vector2(0.89f, 0.945f);
        panelRect.offsetMin = panelRect.offsetMax = Vector2.zero;
        var shadow = panel.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.5f);
        shadow.effectDistance = new Vector2(0f, -7f);
        _backButton = ui.Button("Back", panelRect, "<  BACK", Back, null, 16f);
        FormationUI.Place((RectTransform)_backButton.transform, 28f, -28f, 122f, 44f);
        string displayName = UnitFormationEditor.UnitName(UnitFormationData.ResolveMember(_session.Member));
        var title = ui.Text("Title", panelRect, "ALL STATS", 28f, TextAlignmentOptions.Left);
        FormationUI.Place(title.rectTransform, 176f, -28f, 0f, 44f);
        title.rectTransform.anchorMax = new Vector2(1f, 1f);
        title.rectTransform.offsetMax = new Vector2(-28f, -28f);
        var subtitle = ui.Text("StatsHeading",
            panelRect, _session.TargetCount + " ADDED UNITS  ·  Starting values: " + displayName, 16f,
            TextAlignmentOptions.Left, FormationUI.Muted);
        subtitle.characterSpacing = 0f;
        FormationUI.Place(subtitle.rectTransform, 30f, -89f, 0f, 28f);
        subtitle.rectTransform.anchorMax = new Vector2(1f, 1f);
        subtitle.rectTransform.offsetMax = new Vector2(-30f, -89f);
        var scroll = ui.Scroll("NativeStatsViewport", panelRect, out var content);
        // These bottom and top insets (113 and 130) are the same ones the scrollbar uses below, so
        // the bar spans the same height as the viewport.
        FormationUI.Stretch((RectTransform)scroll.transform, new Vector2(28f, 113f), new Vector2(-40f, -130f));
        contentParent = content;
        var scrollbar = ui.Panel("StatsScrollbar", panelRect, new Color(1f, 1f, 1f, 0.06f), true);
        var barRect = scrollbar.rectTransform;
        barRect.anchorMin = new Vector2(1f, 0f);
        barRect.anchorMax = new Vector2(1f, 1f);
        // Anchored to the right edge; the offsets from -30 to -24 give a strip 6 units wide.
        barRect.offsetMin = new Vector2(-30f, 113f);
        barRect.offsetMax = new Vector2(-24f, -130f);
        var handle = ui.Panel("Thumb", scrollbar.transform, new Color(0.67f, 0.69f, 0.82f, 0.65f), true);
        FormationUI.Stretch(handle.rectTransform, Vector2.zero, Vector2.zero);
        var bar = scrollbar.gameObject.AddComponent<Scrollbar>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.handleRect = handle.rectTransform;
        bar.targetGraphic = handle;
        scroll.verticalScrollbar = bar;
        // The bar hides itself when the content fits without scrolling.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        _note = ui.Text("SaveNote", panelRect, "Save applies every displayed stat to all added units. Save the primary unit afterward to keep your changes.", 14f, TextAlignmentOptions.Left, FormationUI.Muted);
        _note.enableWordWrapping = true;
        FormationUI.Place(_note.rectTransform, 30f, 67f, 0f, 38f, Vector2.zero, Vector2.zero);
        _note.rectTransform.anchorMax = new Vector2(1f, 0f);
        _note.rectTransform.offsetMax = new Vector2(-30f, 105f);
        _cancelButton = ui.Button("Cancel", panelRect, "CANCEL", Back, null, 16f);
        FormationUI.Place((RectTransform)_cancelButton.transform, -214f, 22f, 130f, 44f, new Vector2(1f, 0f), new Vector2(1f, 0f));
        _saveButton = ui.Button("SaveStats", panelRect, "SAVE", Save, FormationUI.Accent, 16f);
        FormationUI.Place((RectTransform)_saveButton.transform, -28f, 22f, 174f, 44f, new Vector2(1f, 0f), new Vector2(1f, 0f));
    }

    /// <summary>
    /// Wires controller navigation in a loop: Back leads down to the first cell, the last cell
    /// leads down to Save and Cancel, and those lead down again to Back. Movement between cells
    /// keeps each cell's own settings.
    /// </summary>
    private void LinkNavigation()
    {
        var cells = contentParent.GetComponentsInChildren<UnitEditorStatCell>(true);
        if (cells.Length == 0) return;
        var first = cells[0]; var last = cells[cells.Length - 1];
        // Navigation is a struct, so it is copied, changed and assigned back; changing the copy
        // alone would have no effect.
        var top = first.navigation; top.selectOnUp = _backButton; first.navigation = top;
        var bottom = last.navigation; bottom.selectOnDown = _saveButton; last.navigation = bottom;
        _backButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnDown = first, selectOnUp = _saveButton };
        _saveButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = last, selectOnLeft = _cancelButton, selectOnDown = _backButton };
        _cancelButton.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = last, selectOnRight = _saveButton, selectOnDown = _backButton };
    }
    // Re-submit the focused field's current text before saving so its value is applied.
    private void CommitFocusedInput()
    {
        // Only active cells are searched, because only a visible field can hold focus.
        foreach (var cell in contentParent.GetComponentsInChildren<UnitEditorStatCell>())
            if (cell.m_InputField.isFocused)
            {
                // Pushes the text as an edit, ends editing, then commits, so a value still being
                // typed is applied before _session.Save runs.
                cell.OnEdit(cell.m_InputField.text);
                cell.m_InputField.DeactivateInputField(false);
                cell.UpdateValue(true);
            }
    }
    private void Save()
    {
        CommitFocusedInput();
        // A failed save leaves the page open with an explanatory note; nothing is reverted.
        if (!_session.Save(_destination())) { _note.text = "The added units changed. Go Back and open All stats again."; return; }
        Finish(true);
    }
    internal void Back() => Finish(false);
    /// <summary>
    /// Escape closes without saving. When the selection is outside every stat cell, SelectedItem is
    /// cleared so the base update does not keep acting on a stale cell.
    /// </summary>
    protected override void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) { Back(); return; }
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (selected == null || selected.GetComponentInParent<UnitEditorStatCell>() == null) SelectedItem = null;
        base.Update();
    }
    private void Finish(bool saved)
    {
        if (_closing) return; _closing = true;
        if (IsOpen) Close();
        if (_uiManager != null)
        {
            // Removes the overlay's own navigation group and re-enables the snapshot taken in
            // Create.
            _uiManager.RemoveGroup(GetComponent<UINavigationGroup>());
            foreach (var group in _previousGroups ?? Array.Empty<UINavigationGroup>())
                if (group != null) _uiManager.EnableGroup(group, false, false);
        }
        if (_basePage != null) _basePage.SetFocus(_oldFocus);
        // Hidden at once because Unity only destroys the object at the end of the frame.
        gameObject.SetActive(false);
        _finished?.Invoke(saved);
        // Cleared so the callback can fire only once.
        _finished = null;
        Destroy(gameObject);
    }
    /// <summary>
    /// When the object is destroyed by something other than Finish, cleanup still runs and the
    /// outcome is reported as unsaved.
    /// </summary>
    protected override void OnDestroy()
    {
        if (!_closing) Finish(false);
        base.OnDestroy();
    }
}
