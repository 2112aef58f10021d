/*
 * Shows a full-screen overlay that edits the movement or targeting behaviour parameters of the
 * unit open in the unit editor, reusing the editor's native stats page and cell prefab. Create
 * builds the UI, fills a draft of stat wrappers from the saved profile or from defaults, and moves
 * navigation onto the page. Save writes the draft to per-editor data. Wrappers made here are
 * tagged in a weak table so that the static hooks FormatCell and Edit can tell them apart from the
 * editor's own stats. CaptureForTest, ApplyTest and Resume hide the page around a test run and
 * then restore it, and Back tears it down. The Harmony patches attach the editor, pause the
 * primary page, and turn discard into Back while the page is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using GamepadUI;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

sealed class UnitBehaviourStatsPage : UnitEditorStatsPageUI
{
	/// <summary>
	/// Index is the wrapper's position in _parameters and _stats; Id is that parameter's catalog
	/// id.
	/// </summary>
	private sealed class Field { internal int Index, Id; }
	/// <summary>
	/// Keyed weakly by wrapper, so wrappers dropped when SetDraft replaces _stats need no removal.
	/// </summary>
	private static readonly ConditionalWeakTable<UnitEditorManager.StatsWrapper, Field> Fields = new();
	internal static bool IsField(UnitEditorManager.StatsWrapper stat) => stat != null && Fields.TryGetValue(stat, out _);
	private UnitBehaviourEditor _owner;
	private UnitEditorUIManager _manager;
	private UnitEditorBasePageUI _base;
	private UnitBehaviourEditorData _data;
	private BehaviourProfile _opening, _defaults;
	private BehaviourParameter[] _parameters;
	private string[] _categoryNames;
	private string _type;
	private bool _targeting;
	private UnitEditorManager.StatsWrapper[] _stats;
	private UINavigationGroup[] _groups;
	private Button[] _categories;
	private ScrollRect _scroll;
	private TMP_Text _note;
	private Button _back, _save;
	/// <summary>
	/// _focus holds the base page's focus at creation so Suspend can restore it; _closing makes
	/// Back run once; _testing is set only between CaptureForTest and Resume.
	/// </summary>
	private bool _focus, _closing, _testing;
	private int _category;
	/// <summary>
	/// The frame in which Resume ran, so an Escape press from that same frame does not close the
	/// page straight away.
	/// </summary>
	private int _resumedFrame = -1;

	internal static UnitBehaviourStatsPage Create(
		UnitBehaviourEditor owner, UnitEditorUnitPage page, FormationUI ui, bool targeting, object component)
	{
		var area = page.GetComponentsInParent<Canvas>(true).Last();
		var root = ui.Panel("BetterTracingBehaviourStats", area.transform,
			new Color(0.015f, 0.015f, 0.035f, 0.9f), false);
		FormationUI.Stretch(root.rectTransform, Vector2.zero, Vector2.zero);
		root.gameObject.SetActive(false);
		// A separate sorting canvas with a high order draws the overlay above the editor, and the
		// raycaster lets its buttons take clicks.
		var canvas = root.gameObject.AddComponent<Canvas>();
		canvas.overrideSorting = true;
		canvas.sortingOrder = 30000;
		root.gameObject.AddComponent<GraphicRaycaster>();
		var statsPage = root.gameObject.AddComponent<UnitBehaviourStatsPage>();
		statsPage._owner = owner;
		statsPage._manager = owner.Manager.UIManager;
		statsPage._base = page.GetComponentInChildren<UnitEditorBasePageUI>(true);
		statsPage._focus = statsPage._base.HasFocus;
		// Reads the manager's private group list by reflection and keeps the groups enabled right
		// now, so Suspend can hand them back; a null list gives an empty array.
		statsPage._groups = (AccessTools.Field(typeof(UINavigationGroupManager), "navigationGroups")
				.GetValue(statsPage._manager) as List<UINavigationGroup>)?
			.Where(group => group != null && group.NavigationEnabled).ToArray() ?? Array.Empty<UINavigationGroup>();
		statsPage._data = UnitBehaviourData.ForEditor(owner.Manager);
		statsPage._type = BehaviourCatalog.Key(component);
		statsPage._targeting = targeting;
		// Parameters are read from a prototype component and then filtered to the ids the real
		// component lists, so only fields it authors appear.
		var authored = BehaviourCatalog.Parameters(statsPage._type, targeting, component);
		statsPage._parameters = BehaviourCatalog.Parameters(
			statsPage._type, targeting, UnitBehaviourData.Prototype(owner.Manager, targeting))
			.Where(parameter => authored.Any(original => original.Id == parameter.Id)).ToArray();
		// Keeps only as many tab names as the highest Group plus one; if every parameter is in
		// group 0, only the first tab is built.
		statsPage._categoryNames = ((targeting
				? new[] { "SELECTION", "PRIORITIES" }
				: new[] { "MOVEMENT", "DISTANCE" })
			.Take(statsPage._parameters.Max(parameter => parameter.Group) + 1)).ToArray();
		statsPage._defaults = new BehaviourProfile
		{
			type = statsPage._type, targeting = targeting,
			fields = statsPage._parameters.Select(parameter => parameter.Id).ToArray(),
			values = statsPage._parameters.Select(parameter => parameter.Default).ToArray()
		};
		var saved = statsPage._data.Settings.Find(statsPage._type, targeting)?.Clone();
		// Without a saved profile, the opening values are the component's authored defaults, which
		// may differ from the prototype defaults used for Reset.
		statsPage._opening = saved ?? new BehaviourProfile
		{
			type = statsPage._type, targeting = targeting,
			fields = authored.Select(parameter => parameter.Id).ToArray(),
			values = authored.Select(parameter => parameter.Default).ToArray()
		};
		// If any setup step throws, Back undoes the suspension and destroys the half-built page
		// before the exception is rethrown.
		try
		{
			statsPage.Build(ui);
			statsPage.Init(statsPage._manager);
			statsPage.SetUpdateGlyphs(false);
			statsPage.PressedBackButton += _ => statsPage.Back();
			// Borrows the cell prefab from the native stats page.
			statsPage.statsCell = statsPage._manager.StatsPage.statsCell;
			// SetDraft must run before ShowCategory, which does nothing while _stats is null.
			statsPage.SetDraft(statsPage._opening);
			statsPage.ShowCategory(0);
			// Unfocuses the base page so its input stops while the overlay is open.
			statsPage._base.SetFocus(false);
			root.gameObject.SetActive(true);
			statsPage.Open();
			statsPage._manager.EnableGroup(statsPage.GetComponent<UINavigationGroup>(), true, true);
			EventSystem.current?.SetSelectedGameObject(statsPage._back.gameObject);
			return statsPage;
		}
		catch
		{
			statsPage.Back();
			throw;
		}
	}

	private void Build(FormationUI ui)
	{
		var panel = ui.Panel("BehaviourStatsPanel", transform,
			new Color(0.115f, 0.115f, 0.165f), true).rectTransform;
		panel.anchorMin = new Vector2(0.11f, 0.055f);
		panel.anchorMax = new Vector2(0.89f, 0.945f);
		panel.offsetMin = panel.offsetMax = Vector2.zero;
		_back = ui.Button("Back", panel, "<  BACK", Back, null, 16);
		FormationUI.Place(_back.transform, 28, -28, 122, 44);
		var title = ui.Text("Title", panel, BehaviourCatalog.Name(_type) + " SETTINGS",
			28, TextAlignmentOptions.Left);
		title.enableAutoSizing = true;
		title.fontSizeMin = 17;
		title.fontSizeMax = 28;
		title.enableWordWrapping = false;
		title.rectTransform.anchorMin = new Vector2(0, 1);
		title.rectTransform.anchorMax = Vector2.one;
		title.rectTransform.offsetMin = new Vector2(176, -72);
		title.rectTransform.offsetMax = new Vector2(-28, -28);
		_categories = new Button[_categoryNames.Length];
		var categories = FormationUI.Rect("Categories", panel);
		categories.anchorMin = new Vector2(0, 1);
		categories.anchorMax = Vector2.one;
		categories.offsetMin = new Vector2(28, -128);
		categories.offsetMax = new Vector2(-28, -88);
		for (int i = 0; i < _categories.Length; i++)
		{
			int group = i;
			var button = ui.Button(_categoryNames[i], categories, _categoryNames[i],
				() => ShowCategory(group), null, 16);
			var buttonRect = (RectTransform)button.transform;
			// Splits the row evenly; with two tabs, button 0 spans 0 to 0.5 and button 1 spans 0.5
			// to 1.
			buttonRect.anchorMin = new Vector2((float)i / _categories.Length, 0);
			buttonRect.anchorMax = new Vector2((float)(i + 1) / _categories.Length, 1);
			buttonRect.offsetMin = new Vector2(3, 0);
			buttonRect.offsetMax = new Vector2(-3, 0);
			_categories[i] = button;
		}
		_scroll = ui.Scroll("NativeBehaviourStatsViewport", panel,
			out var content, null);
		FormationUI.Stretch((RectTransform)_scroll.transform,
			new Vector2(28, 117), new Vector2(-28, -145));
		// Inherited field that CommitInputs checks and ShowCategory rebuilds.
		contentParent = content;
		var reset = ui.Button("Reset", panel, "RESET", () =>
		{
			// Commits any focused field first, so typed text is applied before the draft is
			// replaced.
			CommitInputs();
			SetDraft(_defaults);
			ShowCategory(_category);
		}, null, 16);
		FormationUI.Place(reset.transform, 28, 22, 122, 44,
			Vector2.zero, Vector2.zero);
		var revert = ui.Button("Revert", panel, "REVERT", () =>
		{
			CommitInputs();
			// Save replaces _opening, so Revert returns to the last save rather than to the state
			// at open.
			SetDraft(_opening);
			ShowCategory(_category);
		}, null, 16);
		FormationUI.Place(revert.transform, 162, 22, 122, 44,
			Vector2.zero, Vector2.zero);
		_save = ui.Button("SaveMovement", panel,
			_targeting ? "SAVE TARGETING" : "SAVE MOVEMENT",
			Save, FormationUI.Accent, 16);
		FormationUI.Place(_save.transform, -28, 22, 212, 44,
			new Vector2(1, 0), new Vector2(1, 0));
		_note = ui.Text("SaveNote", panel,
			"Save these settings, then save the primary unit to keep them.",
			14, TextAlignmentOptions.Left, FormationUI.Muted);
		_note.enableWordWrapping = true;
		_note.rectTransform.anchorMin = Vector2.zero;
		_note.rectTransform.anchorMax = new Vector2(1, 0);
		_note.rectTransform.offsetMin = new Vector2(30, 72);
		_note.rectTransform.offsetMax = new Vector2(-30, 108);
	}

	private void SetDraft(BehaviourProfile settings)
	{
		// Builds one wrapper per parameter in order, so _stats[i] always matches _parameters[i];
		// each value is read by Id and falls back to the parameter default.
		_stats = _parameters.Select((parameter, index) =>
		{
			var stat = UnitFormationStats.CreateDraft(new UnitEditorManager.StatsWrapper
			{
				name = parameter.Name, description = parameter.Hint,
				minValue = parameter.Min, maxValue = parameter.Max,
				unitStat = default,
				statsMode = default
			}, settings.Read(parameter.Id, parameter.Default));
			Fields.Add(stat, new Field { Index = index, Id = parameter.Id });
			return stat;
		}).ToArray();
	}

	private void ShowCategory(int category)
	{
		if (_stats == null) return;
		// Commits typed text before the cells are hidden and respawned.
		CommitInputs();
		_category = category;
		SelectedItem = null;
		foreach (var cell in Cells)
			if (cell != null) cell.gameObject.SetActive(false);
		foreach (var stat in _stats) stat.defaultValue = stat.CurrentValue;
		// Filters by index to keep wrappers aligned with their parameters.
		SpawnStats(_stats.Where((_, index) => _parameters[index].Group == category).ToArray());
		float height = ((RectTransform)statsCell.transform).rect.height;
		var cells = Cells;
		foreach (var cell in cells)
		{
			// Uses 116 when the prefab height is not yet laid out and reads as zero.
			FormationUI.Height((RectTransform)cell.transform, height > 0 ? height : 116);
			cell.m_InputField.onEndEdit.AddListener(_ => cell.UpdateValue(true));
		}
		for (int i = 0; i < _categories.Length; i++)
			_categories[i].GetComponent<Image>().color = i == category
				? FormationUI.Accent : FormationUI.Inset;
		// Links the first cell up to the active tab and the last cell down to Save, with the
		// matching reverse links, so a gamepad can move between tabs, fields and Save.
		if (cells.Count > 0)
		{
			var navigation = cells[0].navigation;
			navigation.selectOnUp = _categories[category];
			cells[0].navigation = navigation;
			navigation = cells[cells.Count - 1].navigation;
			navigation.selectOnDown = _save;
			cells[cells.Count - 1].navigation = navigation;
			_save.navigation = new Navigation
			{
				mode = Navigation.Mode.Explicit, selectOnUp = cells[cells.Count - 1], selectOnLeft = _back
			};
			_categories[category].navigation = new Navigation
			{
				mode = Navigation.Mode.Automatic, selectOnDown = cells[0]
			};
		}
		// Forces layout so the scroll view knows the new content height before it jumps to the
		// top, which is position 1.
		LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)contentParent);
		_scroll.StopMovement();
		_scroll.verticalNormalizedPosition = 1;
	}

	/// <summary>
	/// A field that still has focus has not yet fired onEndEdit, so its text is pushed through
	/// OnEdit and the field deactivated before values are read; this does nothing before Build has
	/// set contentParent.
	/// </summary>
	private void CommitInputs()
	{
		if (contentParent == null) return;
		foreach (var cell in Cells)
			if (cell.m_InputField.isFocused)
			{
				cell.OnEdit(cell.m_InputField.text);
				cell.m_InputField.DeactivateInputField(false);
			}
	}

	private List<UnitEditorStatCell> Cells =>
		AccessTools.Field(typeof(UnitEditorStatsPageUI), "cells")
			.GetValue(this) as List<UnitEditorStatCell>;

	/// <summary>
	/// Pairs parameter ids with wrapper values by position.
	/// </summary>
	private BehaviourProfile Draft() => new()
	{
		type = _type, targeting = _targeting,
		fields = _parameters.Select(parameter => parameter.Id).ToArray(),
		values = _stats.Select(stat => stat.CurrentValue).ToArray()
	};

	/// <summary>
	/// False once the editor's data object is replaced or the unit's current component no longer
	/// has the key this page opened with.
	/// </summary>
	private bool Valid =>
		_owner != null && _owner.Manager != null &&
		ReferenceEquals(_data, UnitBehaviourData.ForEditor(_owner.Manager)) &&
		BehaviourCatalog.Key(UnitBehaviourData.Component(_owner.Manager, _targeting)) == _type;

	private void Save()
	{
		CommitInputs();
		if (!Valid)
		{
			_note.text = "The unit or selected type changed. Go Back and open these settings again.";
			return;
		}
		// Builds the profile only after the staleness check and commit, so a stale page never
		// writes.
		var profile = Draft();
		if (!BehaviourCatalog.Valid(profile))
		{
			_note.text = "Maximum circle distance must be at least the minimum.";
			return;
		}
		_data.Save(profile);
		// Keeps a clone so later edits to the draft cannot reach the Revert target.
		_opening = profile.Clone();
		_note.text = "Settings saved. Save the primary unit when finished.";
	}

	internal sealed class TestBookmark
	{
		internal BehaviourProfile Draft;
		internal float Scroll;
		/// <summary>
		/// Field stays -1 when no input had focus; Anchor and Focus are the caret selection ends.
		/// </summary>
		internal int Field = -1, Anchor, Focus;
	}

	/// <summary>
	/// Records scroll and the caret before CommitInputs deactivates the field; returns null if the
	/// page is hidden, stale or holds an invalid draft, and the page stays open in each of those
	/// cases.
	/// </summary>
	internal TestBookmark CaptureForTest()
	{
		if (!gameObject.activeInHierarchy || !Valid) return null;
		var bookmark = new TestBookmark { Scroll = _scroll.verticalNormalizedPosition };
		foreach (var cell in Cells)
			if (cell.m_InputField.isFocused)
			{
				var stat = AccessTools.Field(typeof(UnitEditorStatCell), "stat")
					.GetValue(cell) as UnitEditorManager.StatsWrapper;
				bookmark.Field = Fields.TryGetValue(stat, out var field) ? field.Index : -1;
				bookmark.Anchor = cell.m_InputField.selectionStringAnchorPosition;
				bookmark.Focus = cell.m_InputField.selectionStringFocusPosition;
			}
		CommitInputs();
		if (!BehaviourCatalog.Valid(Draft()))
		{
			_note.text = "Maximum circle distance must be at least the minimum before testing.";
			return null;
		}
		bookmark.Draft = Draft().Clone();
		_testing = true;
		Suspend();
		return bookmark;
	}

	/// <summary>
	/// Only works between CaptureForTest and Resume; puts the bookmarked draft into a clone of the
	/// blueprint's settings, or into new settings, and stores that on the blueprint.
	/// </summary>
	internal bool ApplyTest(TestBookmark bookmark, UnitBlueprint blueprint)
	{
		if (bookmark == null || !_testing || !Valid) return false;
		var clone = UnitBehaviourData.Get(blueprint)?.Clone() ?? new UnitBehaviourSettings();
		clone.Put(bookmark.Draft);
		UnitBehaviourData.Set(blueprint, clone);
		return true;
	}

	/// <summary>
	/// A missing bookmark or a stale page closes the page instead of reopening it.
	/// </summary>
	internal bool Resume(TestBookmark bookmark)
	{
		if (bookmark == null || !Valid)
		{
			Back();
			return false;
		}
		_testing = false;
		_resumedFrame = Time.frameCount;
		_base.SetFocus(false);
		gameObject.SetActive(true);
		Open();
		_manager.EnableGroup(GetComponent<UINavigationGroup>(), true, true);
		// Updates the canvases so the layout exists before the saved scroll position is restored.
		Canvas.ForceUpdateCanvases();
		_scroll.StopMovement();
		_scroll.verticalNormalizedPosition = bookmark.Scroll;
		return true;
	}

	/// <summary>
	/// Finds the visible cell whose wrapper has the bookmarked index; gives null when Field is -1
	/// or that field's tab is not shown.
	/// </summary>
	internal TMP_InputField ResumeInput(TestBookmark bookmark) =>
		Cells.FirstOrDefault(cell =>
			AccessTools.Field(typeof(UnitEditorStatCell), "stat").GetValue(cell)
				is UnitEditorManager.StatsWrapper stat &&
			Fields.TryGetValue(stat, out var field) && field.Index == bookmark.Field
		)?.m_InputField;

	/// <summary>
	/// Removes the page's own navigation group, calls EnableGroup on each group saved at creation,
	/// and restores the base page's earlier focus.
	/// </summary>
	private void Suspend()
	{
		if (IsOpen) Close();
		_manager.RemoveGroup(GetComponent<UINavigationGroup>());
		foreach (var group in _groups)
			if (group != null) _manager.EnableGroup(group, false, false);
		_base.SetFocus(_focus);
		gameObject.SetActive(false);
	}

	/// <summary>
	/// _closing stops a second teardown, including the one from OnDestroy that Destroy triggers.
	/// </summary>
	internal void Back()
	{
		if (_closing) return;
		_closing = true;
		if (_manager != null && _base != null) Suspend();
		// Clears the owner's reference only if it still points at this page.
		if (_owner != null && _owner.Page == this) _owner.Page = null;
		Destroy(gameObject);
	}

	protected override void Update()
	{
		// Closes on its own once the unit or its behaviour type changes underneath it.
		if (!Valid)
		{
			Back();
			return;
		}
		if (_resumedFrame != Time.frameCount && Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
			return;
		}
		// Tab commits input and starts a test run only when the draft passes the catalog check.
		if (Input.GetKeyDown(KeyCode.Tab))
		{
			CommitInputs();
			if (BehaviourCatalog.Valid(Draft())) _owner.Manager.TestUnit();
			else _note.text = "Maximum circle distance must be at least the minimum before testing.";
			return;
		}
		var target = EventSystem.current?.currentSelectedGameObject;
		// Clears SelectedItem whenever the selection is outside every stat cell.
		if (target == null || target.GetComponentInParent<UnitEditorStatCell>() == null)
			SelectedItem = null;
		base.Update();
	}

	protected override void OnDestroy()
	{
		// If the object is destroyed some other way, Back still runs the cleanup.
		if (!_closing) Back();
		base.OnDestroy();
	}

	/// <summary>
	/// Ignores wrappers this page did not create; shows the name and hint as raw text instead of
	/// locale keys, and formats the value with at most three decimals, so 1.23456 shows as 1.235
	/// and 2 shows as 2.
	/// </summary>
	internal static void FormatCell(UnitEditorStatCell cell, UnitEditorManager.StatsWrapper stat)
	{
		if (stat == null || !Fields.TryGetValue(stat, out _)) return;
		cell.m_NameText.Localized = cell.m_DescriptionText.Localized = false;
		cell.m_NameText.LocaleID = stat.name;
		cell.m_DescriptionText.LocaleID = stat.description;
		cell.m_InputField.SetTextWithoutNotify(
			stat.CurrentValue.ToString("0.###", CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Returns true for wrappers not made here and false for this page's wrappers after handling
	/// the edit.
	/// </summary>
	internal static bool Edit(UnitEditorStatCell cell, string text)
	{
		var stat = AccessTools.Field(typeof(UnitEditorStatCell), "stat")
			.GetValue(cell) as UnitEditorManager.StatsWrapper;
		if (!IsField(stat)) return true;
		// Tries invariant parsing first, then current-culture parsing, and rejects values that are
		// not finite.
		if ((float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
				float.TryParse(text, out value)) && FormationMember.Finite(value))
		{
			// With min 0 and max 10, typing 12.7 stores 10; the mount-priority field is also
			// rounded, so 0.6 becomes 1.
			value = Mathf.Clamp(value, stat.minValue, stat.maxValue);
			if (Fields.TryGetValue(stat, out var field) && field.Id == BehaviourCatalog.PrioritizeMount)
				value = Mathf.Round(value);
			AccessTools.Field(typeof(UnitEditorStatCell), "value").SetValue(cell, value);
			cell.UpdateValue(false);
		}
		else FormatCell(cell, stat);
		return false;
	}
}

[HarmonyPatch(typeof(UnitEditorBasePageUI), "Start")]
static class BehaviourStatsStartPatch
{
	/// <summary>
	/// Attaches the behaviour editor whenever the base page starts or opens.
	/// </summary>
	static void Postfix(UnitEditorBasePageUI __instance) => UnitBehaviourEditor.Ensure(__instance);
}

[HarmonyPatch(typeof(UnitEditorBasePageUI), nameof(UnitEditorBasePageUI.Open))]
static class BehaviourStatsOpenPatch
{
	static void Postfix(UnitEditorBasePageUI __instance) => UnitBehaviourEditor.Ensure(__instance);
}

[HarmonyPatch(typeof(UnitEditorUnitPage), "Update")]
static class BehaviourStatsPrimaryPagePatch
{
	/// <summary>
	/// Skips the primary page's Update while the overlay is active, and lets it run when there is
	/// no page.
	/// </summary>
	static bool Prefix(UnitEditorUnitPage __instance) =>
		UnitBehaviourEditor.Of(__instance.manager)?.Page?.gameObject.activeInHierarchy != true;
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.DiscardUnit))]
static class BehaviourStatsBackPatch
{
	/// <summary>
	/// While the overlay is active, discard closes the overlay instead and the unit is not
	/// discarded.
	/// </summary>
	static bool Prefix(UnitEditorManager __instance)
	{
		var page = UnitBehaviourEditor.Of(__instance)?.Page;
		if (page == null || !page.gameObject.activeInHierarchy) return true;
		page.Back();
		return false;
	}
}
