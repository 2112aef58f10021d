/*
 * Builds a full-screen modal page inside the unit editor for editing flee-distance parameters,
 * reusing the game's stats-page cells for the rows. Create builds the UI, SetDraft turns a
 * FleeDistanceSettings into one StatsWrapper per parameter, and ShowCategory shows the wrappers of
 * one tab at a time. Wrappers are tagged in Fields so the Harmony patches at the end send cell
 * Init, UpdateValue and OnEdit through FormatCell and Edit only for this page's rows. Save writes
 * a checked draft to _data.Settings, while CaptureForTest, ApplyTest and Resume hide the page
 * during a unit test and bring it back. Back tears the page down, and two prefixes block the
 * primary page's Update and turn DiscardUnit into Back while the page is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class FleeDistanceStatsPage : UnitEditorStatsPageUI
    {
        /// <summary>
        /// Maps each wrapper made by SetDraft to its parameter index without keeping the wrapper
        /// alive; a wrapper with no entry is an ordinary game stat and is left to the original cell
        /// code.
        /// </summary>
        private readonly static ConditionalWeakTable<UnitEditorManager.StatsWrapper, Field> Fields = new ConditionalWeakTable<UnitEditorManager.StatsWrapper, Field>();
        private sealed class Field { internal int Index; }

        private FleeDistanceEditor _owner;
        private UnitEditorUIManager _manager;
        private UnitEditorBasePageUI _base;
        private FleeDistanceEditorData _data;
        private FleeDistanceSettings _opening;
        private UnitEditorManager.StatsWrapper[] _stats;
        private UINavigationGroup[] _groups;
        private Button[] _categories;
        private ScrollRect _scroll;
        private TMP_Text _note;
        private Button _back;
        private Button _save;
        private bool _focus, _closing, _testing;
        private int _category;
        /// <summary>
        /// Holds -1 until Resume stores the frame; Update ignores an Escape key-down on that same
        /// frame so it cannot close the page just reopened.
        /// </summary>
        private int _resumedFrame = -1;

        internal static bool IsField(UnitEditorManager.StatsWrapper stat)
        {
            Field field;
            return stat != null && Fields.TryGetValue(stat, out field);
        }

        /// <summary>
        /// Reads a non-public field by name through Harmony reflection; the result is null when the
        /// stored value is not a T.
        /// </summary>
        internal static T FieldValue<T>(Type type, string name, object instance) where T : class
        {
            return AccessTools.Field(type, name).GetValue(instance) as T;
        }

        internal static FleeDistanceStatsPage Create(FleeDistanceEditor owner, UnitEditorUnitPage page, FormationUI ui)
        {
            // GetComponentsInParent lists from this object upward, so Last is the outermost
            // canvas; the backdrop is parented there.
            Canvas active = page.GetComponentsInParent<Canvas>(true).Last();
            Image backdrop = ui.Panel("BetterTracingFleeStats", active.transform,
                new Color(0.015f, 0.015f, 0.035f, 0.90f), false);
            FormationUI.Stretch(backdrop.rectTransform, Vector2.zero, Vector2.zero);
            // Kept inactive while being set up, so Unity does not run Awake or OnEnable on the
            // page component until every field below is assigned.
            backdrop.gameObject.SetActive(false);
            // A nested canvas with overrideSorting and order 30000 draws above canvases with a
            // lower order; the GraphicRaycaster lets its buttons take pointer input.
            Canvas canvas = backdrop.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 30000;
            backdrop.gameObject.AddComponent<GraphicRaycaster>();

            FleeDistanceStatsPage result = backdrop.gameObject.AddComponent<FleeDistanceStatsPage>();
            result._owner = owner;
            result._manager = owner.Manager.UIManager;
            result._base = page.GetComponentInChildren<UnitEditorBasePageUI>(true);
            // Saved so Suspend can give the base page back the focus it had.
            result._focus = result._base.HasFocus;
            // Snapshot of the navigation groups enabled right now, read from a private list; an
            // empty array when the list is null.
            result._groups = FieldValue<List<UINavigationGroup>>(typeof(UINavigationGroupManager), "navigationGroups", result._manager)?
                .Where(group => group != null && group.NavigationEnabled).ToArray() ?? Array.Empty<UINavigationGroup>();
            result._data = FleeDistanceData.ForEditor(owner.Manager);
            // This snapshot is what Revert restores and what Save replaces.
            result._opening = result._data.Effective;

            // Order matters: Build sets contentParent, statsCell must be set before cells spawn,
            // and SetDraft must run before ShowCategory, which does nothing while _stats is null.
            try
            {
                result.Build(ui);
                result.Init(result._manager);
                result.SetUpdateGlyphs(false);
                result.PressedBackButton += stats => result.Back();
                result.statsCell = result._manager.StatsPage.statsCell;
                result.SetDraft(result._opening);
                result.ShowCategory(0);
                result._base.SetFocus(false);
                backdrop.gameObject.SetActive(true);
                result.Open();
                result._manager.EnableGroup(result.GetComponent<UINavigationGroup>(), true, true);
                EventSystem.current?.SetSelectedGameObject(result._back.gameObject);
                return result;
            }
            catch
            {
                // Tears down the half-built page and destroys its object before the exception is
                // rethrown.
                result.Back();
                throw;
            }
        }

        private void Build(FormationUI ui)
        {
            RectTransform panel = ui.Panel("FleeStatsPanel", transform, new Color(0.115f, 0.115f, 0.165f, 1f), true).rectTransform;
            panel.anchorMin = new Vector2(0.11f, 0.055f);
            panel.anchorMax = new Vector2(0.89f, 0.945f);
            panel.offsetMin = panel.offsetMax = Vector2.zero;

            _back = ui.Button("Back", panel, "<  BACK", Back, fontSize: 16f);
            FormationUI.Place((RectTransform)_back.transform, 28f, -28f, 122f, 44f);
            TMP_Text title = ui.Text("Title", panel, "FLEE DISTANCE SETTINGS", 28f, TextAlignmentOptions.Left);
            title.rectTransform.anchorMin = new Vector2(0f, 1f); title.rectTransform.anchorMax = Vector2.one;
            title.rectTransform.offsetMin = new Vector2(176f, -72f); title.rectTransform.offsetMax = new Vector2(-28f, -28f);

            _categories = new Button[FleeDistanceParameters.Groups.Length];
            RectTransform categoryParent = FormationUI.Rect("Categories", panel);
            categoryParent.anchorMin = new Vector2(0f, 1f); categoryParent.anchorMax = Vector2.one;
            categoryParent.offsetMin = new Vector2(28f, -128f); categoryParent.offsetMax = new Vector2(-28f, -88f);
            for (int index = 0; index < _categories.Length; index++)
            {
                // Copies the loop variable so each tab's lambda captures its own value instead of
                // the final index.
                int group = index;
                Button tab = ui.Button(FleeDistanceParameters.Groups[index], categoryParent, FleeDistanceParameters.Groups[index],
                    () => ShowCategory(group), fontSize: 16f);
                RectTransform at = (RectTransform)tab.transform;
                // Each tab takes a third of the row: index 0 spans 0 to 1/3 and index 2 spans 2/3
                // to 1; a fourth group would lie past the right edge.
                at.anchorMin = new Vector2(index / 3f, 0f);
                at.anchorMax = new Vector2((index + 1) / 3f, 1f);
                at.offsetMin = new Vector2(3f, 0f); at.offsetMax = new Vector2(-3f, 0f);
                _categories[index] = tab;
            }

            RectTransform content;
            _scroll = ui.Scroll("NativeFleeStatsViewport", panel, out content);
            FormationUI.Stretch((RectTransform)_scroll.transform, new Vector2(28f, 117f), new Vector2(-28f, -145f));
            // The inherited contentParent is the scroll content; CommitInputs treats it being null
            // as the page not yet built.
            contentParent = content;

            // Reset and Revert first commit any focused input, then swap in defaults or the
            // opening snapshot as a fresh draft and redraw the current tab.
            FormationUI.Place((RectTransform)ui.Button("Reset", panel, "RESET", () => { CommitInputs(); SetDraft(_data.Defaults); ShowCategory(_category); }, fontSize: 16f).transform,
                28f, 22f, 122f, 44f, Vector2.zero, Vector2.zero);
            FormationUI.Place((RectTransform)ui.Button("Revert", panel, "REVERT", () => { CommitInputs(); SetDraft(_opening); ShowCategory(_category); }, fontSize: 16f).transform,
                162f, 22f, 122f, 44f, Vector2.zero, Vector2.zero);
            _save = ui.Button("SaveMovement", panel, "SAVE MOVEMENT", Save, FormationUI.Accent, 16f);
            FormationUI.Place((RectTransform)_save.transform, -28f, 22f, 212f, 44f, new Vector2(1f, 0f), new Vector2(1f, 0f));
            _note = ui.Text("SaveNote", panel, "Save movement, then save the primary unit to keep these settings.", 14f, TextAlignmentOptions.Left, FormationUI.Muted);
            _note.enableWordWrapping = true;
            _note.rectTransform.anchorMin = Vector2.zero; _note.rectTransform.anchorMax = new Vector2(1f, 0f);
            _note.rectTransform.offsetMin = new Vector2(30f, 72f); _note.rectTransform.offsetMax = new Vector2(-30f, 108f);
        }

        private void SetDraft(FleeDistanceSettings settings)
        {
            // Makes fresh wrappers in FleeDistanceParameters.All order, so a wrapper's array index
            // is its parameter index for Read, Write, Fields and the tab filter; wrappers from an
            // earlier call are not reused.
            _stats = FleeDistanceParameters.All.Select((parameter, index) =>
            {
                UnitEditorManager.StatsWrapper stat = UnitFormationStats.CreateDraft(new UnitEditorManager.StatsWrapper
                {
                    name = parameter.Name, description = parameter.Hint, minValue = parameter.Min, maxValue = parameter.Max,
                    unitStat = UnitEditorManager.StatsWrapper.UnitStat.Health, statsMode = UnitEditorManager.StatMode.Base
                }, settings.Read(index));
                Fields.Add(stat, new Field { Index = index });
                return stat;
            }).ToArray();
        }

        private void ShowCategory(int category)
        {
            if (_stats == null) return;
            // Commits before swapping cells so text typed in a focused field reaches its wrapper
            // first.
            CommitInputs();
            _category = category;
            SelectedItem = null;
            // Base UnitEditorStatsPageUI pools cells privately; hide the whole pool first.
            foreach (var oldCell in Cells) if (oldCell != null) oldCell.gameObject.SetActive(false);
            // Snapshot the current draft value as the default so cell colouring reflects the draft.
            foreach (UnitEditorManager.StatsWrapper stat in _stats) stat.defaultValue = stat.CurrentValue;
            // Filters by index, which works only because _stats keeps the order of
            // FleeDistanceParameters.All.
            SpawnStats(_stats.Where((stat, index) => FleeDistanceParameters.All[index].Group == category).ToArray());
            // Uses the template cell's height, or 116 when its rect reports zero height.
            float rowHeight = ((RectTransform)statsCell.transform).rect.height;
            foreach (UnitEditorStatCell cell in Cells)
            {
                FormationUI.Height((RectTransform)cell.transform, rowHeight > 0f ? rowHeight : 116f);
                // Ending an edit runs UpdateValue(true), whose patched postfix rewrites the text
                // in this page's number format.
                cell.m_InputField.onEndEdit.AddListener(_ => cell.UpdateValue(true));
            }
            for (int index = 0; index < _categories.Length; index++)
                _categories[index].GetComponent<Image>().color = index == category ? FormationUI.Accent : FormationUI.Inset;

            // Wires explicit navigation for the visible rows: up from the first cell goes to the
            // active tab, down from the last goes to Save, and Save leads back up to the last cell
            // or left to Back; with no cells the old links stay.
            if (Cells.Count > 0)
            {
                Navigation first = Cells[0].navigation;
                first.selectOnUp = _categories[category];
                Cells[0].navigation = first;
                Navigation last = Cells[Cells.Count - 1].navigation;
                last.selectOnDown = _save;
                Cells[Cells.Count - 1].navigation = last;
                _save.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = Cells[Cells.Count - 1], selectOnLeft = _back };
                _categories[category].navigation = new Navigation { mode = Navigation.Mode.Automatic, selectOnDown = Cells[0] };
            }
            // Rebuilds layout immediately so the scroll reset to the top (1 is the top) applies to
            // the new rows.
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentParent);
            _scroll.StopMovement();
            _scroll.verticalNormalizedPosition = 1f;
        }

        private void CommitInputs()
        {
            if (contentParent == null) return;
            foreach (UnitEditorStatCell cell in Cells)
                if (cell.m_InputField.isFocused)
                {
                    // Sends the focused field's text through OnEdit, which the patch routes to
                    // Edit, then drops focus so the text is not applied twice.
                    cell.OnEdit(cell.m_InputField.text);
                    cell.m_InputField.DeactivateInputField();
                }
        }

        /// <summary>
        /// Reads the base class's private cell list by reflection on every access.
        /// </summary>
        private List<UnitEditorStatCell> Cells { get { return FieldValue<List<UnitEditorStatCell>>(typeof(UnitEditorStatsPageUI), "cells", this); } }
        /// <summary>
        /// Builds new settings from the wrappers' current values, in the same index order as
        /// SetDraft.
        /// </summary>
        private FleeDistanceSettings Draft()
        {
            FleeDistanceSettings settings = new FleeDistanceSettings();
            for (int index = 0; index < _stats.Length; index++) settings.Write(index, _stats[index].CurrentValue);
            return settings;
        }

        private bool Valid
        {
            // True only while the owner and manager exist, the manager still maps to the same data
            // object captured at creation, and Selected reports true for it; Update closes the
            // page once this turns false.
            get { return _owner != null && _owner.Manager != null && _data == FleeDistanceData.ForEditor(_owner.Manager) && FleeDistanceData.Selected(_owner.Manager); }
        }

        private void Save()
        {
            CommitInputs();
            if (!Valid)
            {
                _note.text = "The unit or movement type changed. Go Back and open these settings again.";
                return;
            }
            // Two separate Clone calls, so _data.Settings and _opening are not the same instance
            // as each other or as the draft.
            FleeDistanceSettings draft = Draft();
            if (!draft.ValidPaths)
            {
                _note.text = "Maximum path length must be at least the minimum.";
                return;
            }
            _data.Settings = draft.Clone();
            _opening = draft.Clone();
            _note.text = "Movement settings saved. Save the primary unit when finished.";
        }

        internal TestBookmark CaptureForTest()
        {
            // Returns null and leaves the page open when it is hidden, no longer valid, or the
            // path limits fail the check.
            if (!gameObject.activeInHierarchy || !Valid) return null;
            TestBookmark bookmark = new TestBookmark { Scroll = _scroll.verticalNormalizedPosition };
            foreach (UnitEditorStatCell cell in Cells)
            {
                // Records the focused cell's parameter index and text selection; the field stays
                // -1 when no cell is focused or its wrapper is untagged.
                if (!cell.m_InputField.isFocused) continue;
                UnitEditorManager.StatsWrapper stat = FieldValue<UnitEditorManager.StatsWrapper>(typeof(UnitEditorStatCell), "stat", cell);
                bookmark.Field = Fields.TryGetValue(stat, out Field field) ? field.Index : -1;
                bookmark.Anchor = cell.m_InputField.selectionStringAnchorPosition;
                bookmark.Focus = cell.m_InputField.selectionStringFocusPosition;
            }
            CommitInputs();
            if (!Draft().ValidPaths)
            {
                _note.text = "Maximum path length must be at least the minimum before testing.";
                return null;
            }
            bookmark.Draft = Draft().Clone();
            // Marks the test as running so ApplyTest accepts the bookmark, then hides the page
            // without destroying it.
            _testing = true;
            Suspend();
            return bookmark;
        }

        internal bool ApplyTest(TestBookmark bookmark, UnitBlueprint blueprint)
        {
            // Applies only between CaptureForTest and Resume, while the page is still valid.
            if (bookmark == null || !_testing || !Valid) return false;
            FleeDistanceData.Set(blueprint, bookmark.Draft);
            return true;
        }

        internal bool Resume(TestBookmark bookmark)
        {
            // A missing bookmark or a stale page closes the page for good.
            if (bookmark == null || !Valid) { Back(); return false; }
            _testing = false;
            _resumedFrame = Time.frameCount;
            _base.SetFocus(false);
            gameObject.SetActive(true);
            Open();
            _manager.EnableGroup(GetComponent<UINavigationGroup>(), true, true);
            // Forces a canvas update so the content size is current before the saved scroll
            // position is restored.
            Canvas.ForceUpdateCanvases();
            _scroll.StopMovement();
            _scroll.verticalNormalizedPosition = bookmark.Scroll;
            return true;
        }

        internal TMP_InputField ResumeInput(TestBookmark bookmark)
        {
            // Returns the input of the cell whose wrapper has the bookmarked parameter index, or
            // null when none matches, as when no field was focused.
            return Cells.FirstOrDefault(cell =>
            {
                UnitEditorManager.StatsWrapper stat = FieldValue<UnitEditorManager.StatsWrapper>(typeof(UnitEditorStatCell), "stat", cell);
                return stat != null && Fields.TryGetValue(stat, out Field field) && field.Index == bookmark.Field;
            })?.m_InputField;
        }

        private void Suspend()
        {
            // Closes the page, drops its navigation group, calls EnableGroup(group, false, false)
            // on each group snapshotted at creation, restores the base page's focus and hides the
            // object.
            if (IsOpen) Close();
            _manager.RemoveGroup(GetComponent<UINavigationGroup>());
            foreach (UINavigationGroup group in _groups) if (group != null) _manager.EnableGroup(group, false, false);
            _base.SetFocus(_focus);
            gameObject.SetActive(false);
        }

        internal void Back()
        {
            // Guards against running twice: Back destroys the object, and OnDestroy calls Back
            // only when this flag is still false.
            if (_closing) return;
            _closing = true;
            if (_manager != null && _base != null) Suspend();
            // Clears the owner's link only when it still points at this page.
            if (_owner != null && _owner.Page == this) _owner.Page = null;
            Destroy(gameObject);
        }

        protected override void Update()
        {
            // Checks run in order: a stale page closes; Escape closes, except on the frame Resume
            // ran; Tab commits input and starts a unit test only when the path limits pass.
            if (!Valid) { Back(); return; }
            if (_resumedFrame != Time.frameCount && Input.GetKeyDown(KeyCode.Escape)) { Back(); return; }
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                CommitInputs();
                if (Draft().ValidPaths) _owner.Manager.TestUnit();
                else _note.text = "Maximum path length must be at least the minimum before testing.";
                return;
            }
            GameObject current = EventSystem.current?.currentSelectedGameObject;
            // Clears the selected row whenever selection is outside a stat cell before the base
            // update runs.
            if (current == null || current.GetComponentInParent<UnitEditorStatCell>() == null) SelectedItem = null;
            base.Update();
        }

        protected override void OnDestroy()
        {
            // Covers destruction from outside Back so teardown still runs.
            if (!_closing) Back();
            base.OnDestroy();
        }

        internal static void FormatCell(UnitEditorStatCell cell, UnitEditorManager.StatsWrapper stat)
        {
            Field field;
            // Only this page's wrappers are reformatted; other stats keep the game's own cell
            // text.
            if (stat == null || !Fields.TryGetValue(stat, out field)) return;
            // Turns localization off so the parameter name and hint show as given.
            cell.m_NameText.Localized = false;
            cell.m_DescriptionText.Localized = false;
            cell.m_NameText.LocaleID = stat.name;
            cell.m_DescriptionText.LocaleID = stat.description;
            // Writes the value invariantly with up to three decimals without raising change
            // events, e.g. 1.23456 shows as 1.235 and 2.5 as 2.5.
            cell.m_InputField.SetTextWithoutNotify(stat.CurrentValue.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Serves as the OnEdit prefix result: true lets the original run for untagged cells, and
        /// false skips it for this page's rows.
        /// </summary>
        internal static bool Edit(UnitEditorStatCell cell, string text)
        {
            UnitEditorManager.StatsWrapper stat = FieldValue<UnitEditorManager.StatsWrapper>(typeof(UnitEditorStatCell), "stat", cell);
            if (!IsField(stat)) return true;
            float value;
            // Parses invariant text first, then the current culture, and rejects values
            // FormationMember.Finite does not accept.
            if ((float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.TryParse(text, out value))
                && FormationMember.Finite(value))
            {
                // Clamps to the wrapper's range, e.g. 75 with min 0 and max 50 becomes 50, then
                // stores it in the cell's private value field.
                value = Mathf.Clamp(value, stat.minValue, stat.maxValue);
                AccessTools.Field(typeof(UnitEditorStatCell), "value").SetValue(cell, value);
                cell.UpdateValue(false);
            }
            else FormatCell(cell, stat);
            return false;
        }

        internal sealed class TestBookmark
        {
            /// <summary>
            /// Field is a parameter index, -1 when none was focused; Anchor and Focus are the saved
            /// text selection positions.
            /// </summary>
            internal int Field = -1, Anchor, Focus;
            internal float Scroll;
            internal FleeDistanceSettings Draft;
        }
    }

    [HarmonyPatch(typeof(UnitEditorBasePageUI), "Start")]
    internal static class FleeStatsStartPatch
    {
        /// <summary>
        /// Gives the base page its flee-distance editor once Start has run.
        /// </summary>
        private static void Postfix(UnitEditorBasePageUI __instance) { FleeDistanceEditor.Ensure(__instance); }
    }

    [HarmonyPatch(typeof(UnitEditorBasePageUI), "Open")]
    internal static class FleeStatsOpenPatch
    {
        /// <summary>
        /// Calls the same Ensure again each time the base page opens.
        /// </summary>
        private static void Postfix(UnitEditorBasePageUI __instance) { FleeDistanceEditor.Ensure(__instance); }
    }

    [HarmonyPatch(typeof(UnitEditorUnitPage), "Update")]
    internal static class FleeStatsPrimaryPagePatch
    {
        // Block primary unit page updates while the local settings page is active.
        private static bool Prefix(UnitEditorUnitPage __instance)
        {
            FleeDistanceEditor editor = FleeDistanceEditor.Of(__instance.manager);
            // Returning false skips the primary page's Update while this editor's page is active.
            return editor == null || editor.Page == null || !editor.Page.gameObject.activeInHierarchy;
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "DiscardUnit")]
    internal static class FleeStatsBackPatch
    {
        // While the nested page is open, discarding closes the page instead of the primary draft.
        private static bool Prefix(UnitEditorManager __instance)
        {
            FleeDistanceStatsPage page = FleeDistanceEditor.Of(__instance)?.Page;
            // While the page is active, DiscardUnit only closes it and the original discard is
            // skipped.
            if (page != null && page.gameObject.activeInHierarchy) { page.Back(); return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), "Init")]
    internal static class FleeStatsCellPatch
    {
        /// <summary>
        /// Reformats each cell after Init when its wrapper belongs to this page.
        /// </summary>
        private static void Postfix(UnitEditorStatCell __instance, UnitEditorManager.StatsWrapper stat)
        { FleeDistanceStatsPage.FormatCell(__instance, stat); }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), "UpdateValue")]
    internal static class FleeStatsValuePatch
    {
        private static void Postfix(UnitEditorStatCell __instance)
        {
            // Reads the cell's wrapper so FormatCell can redo its text after each value update.
            var stat = FleeDistanceStatsPage.FieldValue<UnitEditorManager.StatsWrapper>(typeof(UnitEditorStatCell), "stat", __instance);
            FleeDistanceStatsPage.FormatCell(__instance, stat);
        }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), "OnEdit")]
    internal static class FleeStatsEditPatch
    {
        /// <summary>
        /// Hands edits to FleeDistanceStatsPage.Edit, whose result decides whether the original
        /// OnEdit runs.
        /// </summary>
        private static bool Prefix(UnitEditorStatCell __instance, string newValue)
        {
            return FleeDistanceStatsPage.Edit(__instance, newValue);
        }
    }
}
