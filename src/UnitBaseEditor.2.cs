/*
 * Adds a row with BASE STATS and BASE COLORS buttons beneath the unit base selector on the unit
 * editor page, and opens the base settings dialog from them. One component lives on each
 * UnitEditorManager, and Ensure builds or rebuilds its row when the page changes, reading private
 * page and manager fields by reflection. The dialog calls back through Closed, Team and Preview.
 * LateUpdate keeps the row's width and button state in step with the page.
 */
using System;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

/// <summary>Adds Base settings and Base colors to the unit page's second control row.</summary>
internal sealed class UnitBaseEditor : MonoBehaviour
{
    internal UnitEditorManager Manager;
    internal UnitEditorBasePageUI Page;
    internal UnitEditorUnitPage Owner;
    internal UnitBaseSettingsPage Dialog;
    RectTransform _row, _content;
    Button _stats, _colors;
    FormationUI _ui;
    int _closedFrame = -1;
    /// <summary>
    /// Also true during the frame in which the dialog closed, so input handled in that same frame
    /// still counts as blocked for the page.
    /// </summary>
    internal bool BlocksPage => Dialog != null && !Dialog.Suspended || _closedFrame == Time.frameCount;

    internal static UnitBaseEditor Of(UnitEditorManager manager)
    { return manager != null ? manager.GetComponent<UnitBaseEditor>() : null; }

    internal static void Ensure(UnitEditorBasePageUI page)
    {
        var owner = page.GetComponentInParent<UnitEditorUnitPage>();
        var manager = owner?.manager;
        // Private fields are read by reflection; without a manager or content parent nothing is
        // added.
        var content = AccessTools.Field(typeof(UnitEditorBasePageUI), "contentParent").GetValue(page) as RectTransform;
        if (manager == null || content == null) return;
        var editor = Of(manager) ?? manager.gameObject.AddComponent<UnitBaseEditor>();
        // A repeated call for the same page does nothing; a different page closes any open dialog
        // and discards the old row before rebuilding.
        if (editor._row != null && editor.Page == page) return;
        editor.Cancel();
        if (editor._row != null) Destroy(editor._row.gameObject);
        editor.Manager = manager; editor.Page = page; editor.Owner = owner; editor._content = content;
        var unitBase = AccessTools.Field(typeof(UnitEditorBasePageUI), "unitBase").GetValue(page) as UnitEditorSelectableItem;
        var unitBaseButton = unitBase == null ? null : AccessTools.Field(typeof(UnitEditorSelectableItem), "correspondingButton").GetValue(unitBase) as Button;
        editor._ui = new(page.GetComponentInChildren<TMP_Text>(true), (unitBaseButton?.targetGraphic as Image)?.sprite, unitBaseButton?.GetComponent<UISounds>());
        var row = FormationUI.Rect("BetterTracingBaseControls", content);
        editor._row = row;
        var layoutStart = unitBase != null ? unitBase.transform : null;
        while (layoutStart != null && layoutStart.parent != content) layoutStart = layoutStart.parent;
        if (layoutStart != null) row.SetSiblingIndex(layoutStart.GetSiblingIndex() + 1);
        FormationUI.Height(row, 46);
        // The row takes the content's current width, and LateUpdate follows later width changes.
        row.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, content.rect.width);
        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 12;
        layout.childControlWidth = layout.childControlHeight = layout.childForceExpandWidth = layout.childForceExpandHeight = true;
        editor._stats = editor._ui.Button("BaseStats", row, "BASE STATS", () => editor.Show(false));
        editor._colors = editor._ui.Button("BaseColors", row, "BASE COLORS", () => editor.Show(true));
        foreach (var button in new[] { editor._stats, editor._colors })
        { var element = button.gameObject.AddComponent<LayoutElement>(); element.minWidth = 0; element.flexibleWidth = 1; }
        var voice = AccessTools.Field(typeof(UnitEditorBasePageUI), "voiceSelect").GetValue(page) as UnitEditorSelectableItem;
        var voiceButton = voice == null ? null : AccessTools.Field(typeof(UnitEditorSelectableItem), "correspondingButton").GetValue(voice) as Button;
        // Explicit navigation fits the new row between the unit base button and the voice button for
        // controller and keyboard input, and the lines below point those neighbours back to it.
        editor._stats.navigation = new() { mode = Navigation.Mode.Explicit, selectOnUp = unitBaseButton, selectOnDown = voiceButton, selectOnRight = editor._colors };
        editor._colors.navigation = new() { mode = Navigation.Mode.Explicit, selectOnUp = unitBaseButton, selectOnDown = voiceButton, selectOnLeft = editor._stats };
        if (unitBaseButton != null) { var nav = unitBaseButton.navigation; nav.selectOnDown = editor._stats; unitBaseButton.navigation = nav; }
        if (voiceButton != null) { var nav = voiceButton.navigation; nav.selectOnUp = editor._colors; voiceButton.navigation = nav; }
        LayoutRebuilder.MarkLayoutForRebuild(content);
    }

    void Show(bool colors)
    {
        // An open dialog, test mode, or a rider editor that blocks the page each prevent opening
        // another dialog.
        if (Dialog != null || UnitEditorManager.isTestingUnit || UnitRiderEditor.Find(Manager)?.BlocksPage == true) return;
        var unitBase = UnitRiderRuntime.Body(Manager)?.UnitBase; if (unitBase == null) return;
        try { Dialog = UnitBaseSettingsPage.Create(this, _ui, unitBase, colors); }
        catch (Exception exception) { BetterTracingPlugin.LogPluginWarning("Could not open base settings: " + exception); }
    }
    internal void Closed() { Dialog = null; _closedFrame = Time.frameCount; }
    internal void Cancel() { if (Dialog != null) Dialog.Close(); }
    /// <summary>
    /// Falls back to Team.Red when the manager's current team field holds null.
    /// </summary>
    internal Team Team => (Team)(AccessTools.Field(typeof(UnitEditorManager), "currentTeam").GetValue(Manager) ?? Team.Red);
    internal GameObject[] PreviewObjects
    { get { return Manager == null ? null : AccessTools.Field(typeof(UnitEditorManager), "spawnedBase").GetValue(Manager) as GameObject[]; } }
    internal GameObject PreviewRoot
    { get { return PreviewObjects?.FirstOrDefault(root => root != null); } }

    internal void Preview(UnitBaseSettings data, Team? team = null)
    {
        var unitRoot = PreviewRoot;
        var unitBase = UnitRiderRuntime.Body(Manager)?.UnitBase;
        if (unitRoot != null && unitBase != null)
            (unitRoot.GetComponent<UnitBaseColors>() ?? unitRoot.AddComponent<UnitBaseColors>()).Apply(unitBase, data, team ?? Team);
    }

    void LateUpdate()
    {
        if (_row == null || Manager == null) return;
        // The half-unit tolerance avoids resizing on tiny rounding differences.
        if (Mathf.Abs(_row.rect.width - _content.rect.width) > .5f)
            _row.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _content.rect.width);
        var active = !UnitEditorManager.isTestingUnit && Dialog == null;
        // Buttons are disabled while a unit is being tested or a dialog is open.
        _stats.interactable = _colors.interactable = active;
    }

    /// <summary>
    /// Closes any open dialog so it does not outlive its editor.
    /// </summary>
    void OnDestroy() { Cancel(); }
}
