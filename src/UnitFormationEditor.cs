/*
 * Adds a formation section to the unit editor's base page. It wraps the page content in a scroll
 * viewport, puts a DEFAULTS button beside the unit-base selector, lists added units with per-row
 * actions, and provides a full-screen board for dragging members and the placement block. It also
 * runs unit-picker sessions on the game's shared list-select screen. Saved-row actions change the
 * formation from UnitFormationData.ForEditor directly, while the board edits a cloned draft that
 * only SaveLayout copies back. The picker, stats page, companion editor and board share the page
 * lock, a generation counter and a handled-back frame stamp, and HandleBack closes the first one
 * that is open.
 */
using System;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Lives on the base page's GameObject, but its board overlay is parented to the outermost canvas,
/// so OnDestroy has to destroy that overlay separately.
/// </summary>
internal sealed class UnitFormationEditor : MonoBehaviour
{
    /// <summary>
    /// Weak-keyed map from an editor manager to its formation editor. Entries do not keep a manager
    /// alive, and Initialize replaces any earlier entry for the same manager.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        UnitEditorManager,
        UnitFormationEditor
    > Editors =
        new System.Runtime.CompilerServices.ConditionalWeakTable<
            UnitEditorManager,
            UnitFormationEditor
        >();

    private UnitEditorManager _manager;
    private UnitEditorBasePageUI _basePage;
    private UnitEditorUnitPage _page;
    private FormationUI _ui;
    private RectTransform _content;
    private RectTransform _section;
    private RectTransform _rows;
    /// <summary>
    /// _rowSnapshot and _rowFormation record what the added-units rows were last built from.
    /// Refresh uses them to skip a rebuild while the same formation object still matches the
    /// snapshot at the current library revision.
    /// </summary>
    private FormationPreviewSnapshot _rowSnapshot;
    private UnitFormation _rowFormation;
    private ScrollRect _baseScroll;
    private TMP_Text _count;
    private TMP_Text _status;
    private UnitFormationStatsPage _statsPage;
    private Button _layoutButton;
    private Button _allStatsButton;
    private Button _defaultsButton;
    /// <summary>
    /// _picker through _riderTitle hold the state of one picker session. SelectFromPicker reads
    /// them to decide whether a pick goes to a rider callback, copies defaults, replaces a slot or
    /// adds a member, and CancelPicker resets all of them.
    /// </summary>
    private UnitEditorListSelectScreen _picker;
    private UnitBlueprint _pickerCurrentUnit;
    private Coroutine _openRoutine;
    /// <summary>
    /// Incremented by every OpenPicker and CancelPicker. A PopulatePicker coroutine started with an
    /// older value stops at its next check, so a slow population cannot finish into a session that
    /// has since been closed or reopened.
    /// </summary>
    private int _generation;
    private bool _pickerReturnsToLayout;
    private bool _pickerDefaults;
    private bool _oldHeaderLocalized;
    private UnitFormation _pickerFormation;
    private FormationMember _pickerReplaceMember;
    private float _pickerScrollPosition;
    private string _oldHeaderId;
    private TMP_Text _pickerMessage;
    private Func<UnitBlueprint, bool> _riderPick;
    private Func<UnitBlueprint, bool> _riderFilter;
    private Action<bool> _riderClosed;
    private string _riderTitle;
    private CustomContentPageLoadingRefreshIcon _loading;
    /// <summary>
    /// Cloned formation edited on the board. It is non-null while the board is open or hidden
    /// behind a picker opened from it. CancelLayout discards it, and SaveLayout discards it after
    /// copying it back.
    /// </summary>
    private UnitFormation _draft;
    private GameObject _overlay;
    private RectTransform _panel;
    private RectTransform _board;
    private RectTransform _list;
    private RectTransform _markers;
    private RectTransform _placementMarker;
    private FormationGrid _grid;
    private FormationPlacementBlock _placementOutline;
    private TMP_Text _placementLabel;
    private TMP_Text _selectedName;
    private TMP_Text _layoutHint;
    private TMP_Text _snapLabel;
    private TMP_Text _scaleLabel;
    private TMP_InputField _rightInput;
    private TMP_InputField _forwardInput;
    private TMP_InputField _rotationInput;
    private Button _resetButton;
    private Button _removeButton;
    private Button _replaceButton;
    private Button _saveButton;
    private Button _placementButton;
    /// <summary>
    /// Index into _draft.units; -1 selects the placement block instead of a member, which is the
    /// case IsMovingPlacement tests.
    /// </summary>
    private int _selected;
    /// <summary>
    /// _locked and the _was* fields remember the page CanvasGroup and camera spinner state, so
    /// SetPageLocked can restore exactly what it changed.
    /// </summary>
    private bool _locked;
    private bool _wasInteractable;
    private bool _wasBlocking;
    private bool _spinnerWasEnabled;
    private CanvasGroup _pageGroup;
    private UnitEditorCameraSpinner _spinner;
    private GameObject _previousSelection;
    private Vector2 _lastBoardSize;
    private bool _dragging;
    /// <summary>
    /// -1 unless the picker was opened to replace a member; in that case it and
    /// _pickerReplaceMember identify the chosen slot.
    /// </summary>
    private int _pickerReplaceIndex = -1;
    /// <summary>
    /// Parallel lists filled by RebuildLayoutMembers: entry i of each belongs to _draft.units[i],
    /// so they must be cleared and rebuilt together whenever members are added or removed.
    /// </summary>
    private readonly System.Collections.Generic.List<RectTransform> _pins = new System.Collections.Generic.List<RectTransform>();
    private readonly System.Collections.Generic.List<Image> _pinFrames = new System.Collections.Generic.List<Image>();
    private readonly System.Collections.Generic.List<Image> _listFrames = new System.Collections.Generic.List<Image>();
    private readonly System.Collections.Generic.List<TMP_Text> _listOffsets = new System.Collections.Generic.List<TMP_Text>();
    /// <summary>
    /// Half-width in metres that the board shows. BoardScale divides the board's pixel size by
    /// twice this value, Zoom multiplies it, and Fit recomputes it from the content.
    /// </summary>
    private float _radius = 5f;
    private bool _snap = true;
    /// <summary>
    /// Frame in which a back or close action was last handled here. HandleBack and
    /// BlocksPrimaryUpdate treat that whole frame as consumed, so one back press is not acted on
    /// twice in the same frame.
    /// </summary>
    private int _handledBackFrame = -1;

    /// <summary>
    /// Editor whose picker session currently owns the shared list-select screen. OpenPicker cancels
    /// another editor's session before claiming it, and CancelPicker clears the property.
    /// </summary>
    internal static UnitFormationEditor ActivePicker { get; private set; }

    /// <summary>
    /// True while the stats page is open, while the rider editor reports BlocksPage, or during the
    /// frame in which a back action was handled.
    /// </summary>
    internal bool BlocksPrimaryUpdate =>
        _statsPage != null
        || (UnitRiderEditor.Find(_manager)?.BlocksPage ?? false)
        || _handledBackFrame == Time.frameCount;

    /// <summary>
    /// Placement-block mode requires an open draft; without one, a leftover -1 in _selected means
    /// nothing.
    /// </summary>
    internal bool IsMovingPlacement => _draft != null && _selected == -1;

    /// <summary>
    /// Returns null for a null manager, for a manager with no entry, and for an entry whose
    /// component has been destroyed, because editor != null uses Unity's destroyed-object
    /// comparison.
    /// </summary>
    internal static UnitFormationEditor Find(UnitEditorManager manager) =>
        manager != null && Editors.TryGetValue(manager, out var editor) && editor != null
            ? editor
            : null;

    /// <summary>
    /// Attaches one editor per base page. A later call on the same page returns at the component
    /// check, so setup never runs twice.
    /// </summary>
    internal static void Ensure(UnitEditorBasePageUI page)
    {
        if (page == null || page.GetComponent<UnitFormationEditor>() != null)
        {
            return;
        }

        // The manager is found scene-wide, and the content parent is read from the page's private
        // contentParent field. If either is missing, nothing is attached and the page stays as it
        // was.
        var manager = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
        var content = AccessTools.Field(typeof(UnitEditorBasePageUI), "contentParent")?.GetValue(page) as RectTransform;
        if (manager == null || content == null)
        {
            return;
        }

        page.gameObject.AddComponent<UnitFormationEditor>().Initialize(page, manager, content);
    }

    /// <summary>
    /// Setup order matters. The content is wrapped in the scroll viewport first, and the DEFAULTS
    /// row is then inserted among the content's children. The rider editor is set up next, and the
    /// formation section is appended last so it sits below the page's own rows before the first
    /// Refresh fills it.
    /// </summary>
    private void Initialize(
        UnitEditorBasePageUI page,
        UnitEditorManager manager,
        RectTransform content
    )
    {
        _basePage = page;
        _manager = manager;
        _page = page.GetComponentInParent<UnitEditorUnitPage>();
        _content = content;
        // ConditionalWeakTable.Add throws if the key is already present, so any stale entry for
        // this manager is removed first.
        Editors.Remove(manager);
        Editors.Add(manager, this);
        // The first text, UISounds and exit-button sprite found on the page are passed to the
        // FormationUI instance that builds every control in this class.
        var text = content.GetComponentInChildren<TMP_Text>(true);
        var sounds = content.GetComponentInChildren<UISounds>(true);
        var exitIcon = _page?.exitButton?.GetComponent<Image>()?.sprite;
        _ui = new FormationUI(text, exitIcon, sounds);
        // Layout is rebuilt now so that the content rect read by CreateBaseScroll and
        // CreateSection reflects the current layout pass.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        CreateBaseScroll();
        CreateDefaultsButton();
        UnitRiderEditor.Ensure(page, manager, content, _ui);
        CreateSection();
        Refresh();
    }

    /// <summary>
    /// Moves the page content into a new masked viewport with a vertical ScrollRect, so the
    /// original rows plus the formation section can grow taller than the page. The viewport takes
    /// the content's former horizontal offsets widened by 24 pixels on each side, and its bottom
    /// edge sits 112 pixels above the parent's bottom.
    /// </summary>
    private void CreateBaseScroll()
    {
        var minX = _content.offsetMin.x;
        var maxX = _content.offsetMax.x;
        var maxY = _content.offsetMax.y;
        var viewport = _ui.Panel("BetterTracingBaseViewport", _content.parent, Color.clear)
            .rectTransform;
        FormationUI.Stretch(
            viewport,
            new Vector2(minX - 24f, 112f),
            new Vector2(maxX + 24f, maxY)
        );
        viewport.gameObject.AddComponent<RectMask2D>();
        _content.SetParent(viewport, false);
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = Vector2.one;
        _content.pivot = new Vector2(0.5f, 1f);
        _content.anchoredPosition = Vector2.zero;
        // The content is anchored to the viewport's top edge and made 48 pixels narrower than the
        // viewport. This cancels the 24-pixel widening on each side, so the rows keep their former
        // width.
        _content.sizeDelta = new Vector2(-48f, _content.sizeDelta.y);
        // Only the fitter's horizontal fit is released, so it no longer controls the width set
        // above; vertical fitting still lets the content grow with its rows.
        var fitter = _content.GetComponent<ContentSizeFitter>();
        if (fitter != null)
        {
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        }

        // Only vertical movement, clamped at both ends. The sensitivity sets how far one wheel
        // step moves, and the low deceleration rate stops inertia quickly.
        _baseScroll = viewport.gameObject.AddComponent<ScrollRect>();
        _baseScroll.viewport = viewport;
        _baseScroll.content = _content;
        _baseScroll.horizontal = false;
        _baseScroll.movementType = ScrollRect.MovementType.Clamped;
        _baseScroll.scrollSensitivity = 42f;
        _baseScroll.decelerationRate = .08f;
        viewport.gameObject.AddComponent<FormationScrollFocus>().Scroll = _baseScroll;
        // The scrollbar track is a sibling of the viewport rather than a child, so the RectMask2D
        // does not clip it. After Stretch, its anchorMin and offsetMin are overridden to make it a
        // narrow strip just past the content's right edge.
        var track = _ui.Panel("BetterTracingBaseScrollbar", viewport.parent, new Color(1f, 1f, 1f, .06f), true)
            .rectTransform;
        FormationUI.Stretch(
            track,
            new Vector2(0f, 112f),
            new Vector2(maxX + 34f, maxY)
        );
        track.anchorMin = new Vector2(1f, 0f);
        track.offsetMin = new Vector2(maxX + 26f, 112f);
        var thumb = _ui.Panel("Thumb", track, new Color(.67f, .69f, .82f, .65f), true).rectTransform;
        FormationUI.Stretch(thumb, Vector2.zero, Vector2.zero);
        var scrollbar = track.gameObject.AddComponent<Scrollbar>();
        // BottomToTop matches ScrollRect's vertical normalized position, where 1 is the top and 0
        // the bottom. AutoHide hides the bar whenever the content fits in the viewport.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = thumb;
        scrollbar.targetGraphic = thumb.GetComponent<Image>();
        _baseScroll.verticalScrollbar = scrollbar;
        _baseScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    /// <summary>
    /// Puts a DEFAULTS button to the left of the page's unit-base selector by wrapping both in a
    /// new horizontal row at the selector's old position. If the private unitBase field is missing
    /// or the selector is not under _content, no button is made and _defaultsButton stays null.
    /// </summary>
    private void CreateDefaultsButton()
    {
        var unitBase = AccessTools.Field(typeof(UnitEditorBasePageUI), "unitBase")?.GetValue(_basePage) as Selectable;
        if (unitBase == null)
        {
            return;
        }

        var unitRect = unitBase.transform as RectTransform;
        // Walks up from the selector to the ancestor that is a direct child of _content, so the
        // whole block moves and not just the inner control. A null result means the selector is
        // not under _content.
        while (unitRect != null && unitRect.parent != _content)
        {
            unitRect = unitRect.parent as RectTransform;
        }
        if (unitRect == null)
        {
            return;
        }

        // The row takes the block's old sibling index, so it appears where the block was. Its
        // height is the largest of 96, the block's preferred height and its current height, so
        // moving the block into the row cannot shrink it.
        var index = unitRect.GetSiblingIndex();
        const float rowHeight = 96f;
        var unitHeight = LayoutUtility.GetPreferredHeight(unitRect);
        var height = Mathf.Max(rowHeight, unitHeight, unitRect.rect.height);
        var row = FormationUI.Rect("DefaultsAndUnitBase", _content);
        row.SetSiblingIndex(index);
        FormationUI.Height(row, height);
        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 14f;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        var defaults = _ui.Button(
            "Defaults",
            row,
            "DEFAULTS",
            () => OpenPicker(false, true),
            FormationUI.Surface,
            16f
        );
        _defaultsButton = defaults;
        // DEFAULTS keeps a fixed 116-pixel width, while the unit-base block, with flexible width
        // 1, takes the rest of the row.
        var defaultsLayout = defaults.gameObject.AddComponent<LayoutElement>();
        defaultsLayout.minWidth = defaultsLayout.preferredWidth = 116f;
        defaultsLayout.flexibleWidth = 0f;

        unitRect.SetParent(row, false);
        var unitLayout = unitRect.GetComponent<LayoutElement>()
            ?? unitRect.gameObject.AddComponent<LayoutElement>();
        unitLayout.minWidth = 0f;
        unitLayout.preferredWidth = 400f;
        unitLayout.flexibleWidth = 1f;

        // Navigation becomes explicit in both directions: right from DEFAULTS goes to the selector
        // and left from the selector comes back, while up and down reuse the selector's own
        // neighbours. Navigation is a struct, so the edited copy must be assigned back to the
        // selector.
        var unitNavigation = unitBase.navigation;
        defaults.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnRight = unitBase,
            selectOnUp = unitNavigation.selectOnUp,
            selectOnDown = unitNavigation.selectOnDown,
        };
        unitNavigation.selectOnLeft = defaults;
        unitBase.navigation = unitNavigation;
    }

    /// <summary>
    /// Appends a divider and the formation section to the page content. The section holds a
    /// 136-pixel ADD UNIT block whose header carries the count, ALL STATS and MOVE UNITS, then the
    /// added-units container and a status note. Both vertical groups size to their preferred
    /// height, so the scroll content grows with the rows.
    /// </summary>
    private void CreateSection()
    {
        var divider = _ui.Panel("FormationDivider", _content, new Color(.7f, .7f, .7f, .5f));
        divider.raycastTarget = false;
        divider.rectTransform.sizeDelta = new Vector2(_content.rect.width, 2f);
        FormationUI.Height(divider.rectTransform, 2f);

        _section = FormationUI.Rect("BetterTracingAddUnits", _content);
        _section.sizeDelta = new Vector2(_content.rect.width, 170f);
        var layout = _section.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        _section.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The whole block is one transparent button that opens the add picker, with the header
        // buttons and the ring-and-plus graphic laid out inside it.
        var button = _ui.Button("AddUnit", _section, "", () => OpenPicker(false), Color.clear);
        FormationUI.Height(button.transform as RectTransform, 136f);
        var header = FormationUI.Rect("Header", button.transform);
        FormationUI.Place(header, 0f, 0f, 0f, 32f);
        header.anchorMax = Vector2.one;
        var title = _ui.Text("Title", header, "ADD UNIT", 14, TMPro.TextAlignmentOptions.Left);
        title.characterSpacing = 25f;
        FormationUI.Place(title.rectTransform, 0f, 0f, 160f, 32f);
        _count = _ui.Text("Count", header, "0 ADDED", 13, TMPro.TextAlignmentOptions.Right, FormationUI.Muted);
        FormationUI.Place(_count.rectTransform, -280f, 0f, 110f, 32f, Vector2.one, Vector2.one);

        _allStatsButton = _ui.Button("AllStats", header, "ALL STATS", OpenAllStats);
        FormationUI.Place(_allStatsButton.transform as RectTransform, -152f, 0f, 112f, 32f, Vector2.one, Vector2.one);
        _layoutButton = _ui.Button(
            "MoveUnits",
            header,
            "MOVE UNITS",
            () => OpenLayout(0)
        );
        FormationUI.Place(_layoutButton.transform as RectTransform, 0f, 0f, 144f, 32f, Vector2.one, Vector2.one);
        var unitAction = FormationUI.Rect("AddUnitAction", button.transform);
        FormationUI.Place(unitAction, 0f, -40f, 0f, 96f);
        unitAction.anchorMax = Vector2.one;
        var optionCircle = _ui.Panel("AddCircle", unitAction, Color.white);
        optionCircle.sprite = FormationUI.Ring;
        optionCircle.raycastTarget = false;
        FormationUI.Place(optionCircle.rectTransform, 0f, -2f, 88f, 88f);
        var plus = _ui.Text("Plus", optionCircle.transform, "+", 37, TMPro.TextAlignmentOptions.Center);
        FormationUI.Stretch(plus.rectTransform, Vector2.zero, Vector2.zero);
        var unitLabel = _ui.Text("AddUnitLabel", unitAction, "ADD UNIT", 26, TMPro.TextAlignmentOptions.Left);
        unitLabel.characterSpacing = 3f;
        FormationUI.Place(unitLabel.rectTransform, 112f, -17f, 480f, 38f);
        var help = _ui.Text(
            "Help",
            unitAction,
            "Choose an ally to spawn beside this unit",
            14,
            TMPro.TextAlignmentOptions.Left,
            FormationUI.Muted
        );
        FormationUI.Place(help.rectTransform, 114f, -55f, 490f, 24f);
        var rider =
            AccessTools.Field(typeof(UnitEditorBasePageUI), "rider")
                ?.GetValue(_basePage) as Selectable;
        _ui.MatchRowHover(button, rider);

        // Container for the per-member rows that Refresh rebuilds; it sizes to its children so the
        // section grows with each added unit.
        _rows = FormationUI.Rect("AddedUnits", _section);
        var rowsLayout = _rows.gameObject.AddComponent<VerticalLayoutGroup>();
        rowsLayout.spacing = 8f;
        rowsLayout.childControlWidth = rowsLayout.childControlHeight = true;
        rowsLayout.childForceExpandHeight = false;
        _rows.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        _status = _ui.Text(
            "FormationNote",
            _section,
            "Save the primary unit to keep your formation and added-unit changes.",
            13,
            TMPro.TextAlignmentOptions.Left,
            FormationUI.Muted
        );
        FormationUI.Height(_status.rectTransform, 40f);
        _status.enableWordWrapping = true;
    }

    /// <summary>
    /// Rebuilds the added-units rows from the editor's formation and updates the section's buttons.
    /// A preview refresh is requested on every call, but the rows are rebuilt only when the
    /// formation object changed, the snapshot no longer matches at the current library revision, or
    /// the number of active rows differs from the member count.
    /// </summary>
    internal void Refresh()
    {
        if (_section == null || _manager == null)
        {
            return;
        }

        UnitFormationPreview.RequestRefresh(_manager);
        // A non-null private isSubUnitTo marks the edited unit as linked to another, and the whole
        // formation section is hidden then.
        var linked = AccessTools.Field(typeof(UnitEditorManager), "isSubUnitTo")?.GetValue(_manager) as UnitBlueprint != null;
        if (_defaultsButton != null)
        {
            _defaultsButton.interactable = UnitDefaultsSelection.CanOpen(_manager);
        }
        _section.gameObject.SetActive(!linked);
        var formation = UnitFormationData.ForEditor(_manager);
        // Only active children are counted because ClearChildren deactivates old rows at once
        // while their destruction waits until the end of the frame.
        if (ReferenceEquals(_rowFormation, formation)
            && _rowSnapshot != null
            && _rowSnapshot.Matches(formation, FormationPreviewRecipes.LibraryRevision)
            && _rows.Cast<Transform>().Count(child => child.gameObject.activeSelf) == formation.units.Count)
        {
            return;
        }

        ClearChildren(_rows);
        _count.text = formation.units.Count + " ADDED";
        _layoutButton.interactable = true;
        var resolvedAny = false;
        // Each row copies the loop index into selected, so its callbacks keep acting on that row.
        // Member i is shown as i+1. A member that does not resolve to a blueprint still gets a
        // row, named by UnitName's fallback, with STATS disabled.
        for (var index = 0; index < formation.units.Count; index++)
        {
            var selected = index;
            var member = formation.units[index];
            var blueprint = UnitFormationData.ResolveMember(member);
            resolvedAny |= blueprint != null;
            var row = _ui.Panel("AddedUnit" + index, _rows, FormationUI.Surface, true);
            FormationUI.Height(row.rectTransform, 78f);
            var portrait = _ui.Portrait("Portrait", row.transform, blueprint, 54f);
            FormationUI.Place(portrait.rectTransform, 14f, -12f, 54f, 54f);
            var name = _ui.Text("Name", row.transform, (index + 1) + "  " + UnitName(blueprint), 19, TMPro.TextAlignmentOptions.Left);
            FormationUI.Place(name.rectTransform, 84f, -10f, 0f, 28f);
            name.rectTransform.anchorMax = Vector2.one;
            // The name and offset texts stretch to the row's right edge minus 347 pixels, leaving
            // room for the four buttons anchored there.
            name.rectTransform.offsetMax = new Vector2(-347f, -10f);
            var offset = _ui.Text("Position", row.transform, Describe(member), 13, TMPro.TextAlignmentOptions.Left, FormationUI.Muted);
            FormationUI.Place(offset.rectTransform, 84f, -42f, 0f, 24f);
            offset.rectTransform.anchorMax = Vector2.one;
            offset.rectTransform.offsetMax = new Vector2(-347f, -42f);
            var replace = _ui.Button("Replace", row.transform, "REPLACE", () => OpenPicker(false, false, selected), null, 14);
            FormationUI.Place(replace.transform as RectTransform, -245f, -17f, 92f, 44f, Vector2.one, Vector2.one);
            var stats = _ui.Button(
                "Stats",
                row.transform,
                "STATS",
                () => OpenCompanion(selected)
            );
            stats.interactable = blueprint != null;
            FormationUI.Place(stats.transform as RectTransform, -149f, -17f, 88f, 44f, Vector2.one, Vector2.one);
            var move = _ui.Button("Move", row.transform, "MOVE", () => OpenLayout(selected));
            FormationUI.Place(move.transform as RectTransform, -53f, -17f, 88f, 44f, Vector2.one, Vector2.one);
            var remove = _ui.Button(
                "Remove",
                row.transform,
                "×",
                () => RemoveSaved(selected),
                FormationUI.Danger,
                24
            );
            FormationUI.Place(remove.transform as RectTransform, -10f, -17f, 36f, 44f, Vector2.one, Vector2.one);
        }

        // ALL STATS is enabled only when at least one member resolved; with no members it stays
        // disabled.
        _allStatsButton.interactable = resolvedAny;
        // The section is rebuilt before the content, because the content's height depends on the
        // section's preferred height.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_section);
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        // The skip check's source is recorded only after the rows exist, so a rebuild interrupted
        // by an exception is not mistaken for a finished one on the next call.
        _rowFormation = formation;
        _rowSnapshot = new FormationPreviewSnapshot(
            formation,
            FormationPreviewRecipes.LibraryRevision
        );
    }

    /// <summary>
    /// Opens the companion editor for one added unit, unless a test run, the stats page or another
    /// companion session is active. The current tab and scroll position are captured now and passed
    /// to FinishCompanion through the callback, so the page can be put back as it was. If the open
    /// call returns false, only the status text changes.
    /// </summary>
    private void OpenCompanion(int index)
    {
        if (_manager == null
            || UnitEditorManager.isTestingUnit
            || _statsPage != null
            || RiderUnitEditor.Active(_manager))
        {
            return;
        }

        var tab = (int)AccessTools.Field(typeof(GamepadUI.StateManager.Core.TabbedUIComponent), "currentPage")
            .GetValue(_page);
        var scroll = _baseScroll != null ? _baseScroll.verticalNormalizedPosition : 1f;
        if (!RiderUnitEditor.OpenCompanion(
            _manager,
            index,
            saved => FinishCompanion(index, tab, scroll, saved)))
        {
            _status.text = "Could not open this added unit. Choose an available unit and try again.";
        }
    }

    /// <summary>
    /// The callback can arrive after this component has been destroyed, so Unity's null check
    /// returns first. The back frame is stamped, the tab restored, rows refreshed and canvases
    /// updated, so the saved scroll value applies to the new content height. The row's STATS button
    /// is then reselected if that row exists.
    /// </summary>
    private void FinishCompanion(int index, int tab, float scroll, bool saved)
    {
        if (this == null)
        {
            return;
        }

        _handledBackFrame = Time.frameCount;
        _page.SwitchTab(tab, true, true);
        Refresh();
        Canvas.ForceUpdateCanvases();
        if (_baseScroll != null)
        {
            _baseScroll.verticalNormalizedPosition = scroll;
        }
        _status.text = saved
            ? "Added unit updated. Save the primary unit to keep your changes."
            : "Returned to added units. Unsaved changes were discarded.";
        if (index >= 0 && index < _rows.childCount)
        {
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(
                _rows.GetChild(index).Find("Stats")?.gameObject);
        }
    }

    /// <summary>
    /// Opens the combined stats page for every added unit. Nothing happens with no members or while
    /// another session blocks it. The page is locked before the stats page is created, and any
    /// exception, including a missing native stats cell, runs FinishStats(false) to unlock it again
    /// and shows the error text.
    /// </summary>
    private void OpenAllStats()
    {
        if (_manager == null
            || UnitEditorManager.isTestingUnit
            || _statsPage != null
            || RiderUnitEditor.Active(_manager))
        {
            return;
        }

        var formation = UnitFormationData.ForEditor(_manager);
        if (formation.units.Count == 0)
        {
            return;
        }

        try
        {
            var ui = _manager.UIManager ?? _manager.unitEditorUIManager;
            if (ui?.StatsPage?.statsCell == null)
            {
                throw new InvalidOperationException("The native stats page is unavailable.");
            }

            var session = new FormationStatSession(formation, _manager.Stats);
            SetPageLocked(true);
            _statsPage = UnitFormationStatsPage.Create(
                _page,
                _basePage,
                ui,
                _ui,
                session,
                () => UnitFormationData.ForEditor(_manager),
                FinishStats
            );
        }
        catch (Exception error)
        {
            FinishStats(false);
            _status.text = "Could not open these stats: " + error.Message;
            BetterTracingPlugin.LogPluginWarning("Could not open companion stats: " + error);
        }
    }

    /// <summary>
    /// Shared close path for the stats page, including the failure case. _statsPage is cleared and
    /// the page unlocked on every call; rows are rebuilt and ALL STATS reselected only when saved
    /// is true.
    /// </summary>
    private void FinishStats(bool saved)
    {
        _handledBackFrame = Time.frameCount;
        _statsPage = null;
        SetPageLocked(false);
        if (saved)
        {
            Refresh();
            _status.text = "Stats saved for all added units. Save the primary unit to keep your changes.";
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current
                    .SetSelectedGameObject(_allStatsButton.gameObject);
            }
        }
    }

    /// <summary>
    /// Removes from the live formation rather than a draft, so the change applies at once. An
    /// out-of-range index removes nothing, but the rows are still refreshed.
    /// </summary>
    private void RemoveSaved(int index)
    {
        var units = UnitFormationData.ForEditor(_manager).units;
        if (index >= 0 && index < units.Count)
        {
            units.RemoveAt(index);
        }
        Refresh();
    }

    /// <summary>
    /// Rider entry point: reuses the general picker with the caller's pick, filter, close callback
    /// and title, no replacement slot and no return to the board.
    /// </summary>
    internal void OpenRiderPicker(
        Func<UnitBlueprint, bool> pick,
        Func<UnitBlueprint, bool> filter,
        Action<bool> closed,
        string title
    )
    {
        OpenPicker(false, false, -1, pick, filter, closed, title);
    }

    /// <summary>
    /// Starts a picker session on the game's list-select screen. Any earlier session of this
    /// editor, and another editor's active session, are cancelled first; the options are then
    /// stored for SelectFromPicker. returnToLayout makes picks go into the open draft and hides the
    /// board meanwhile, defaults copies a unit's setup, and replaceIndex names the slot to replace.
    /// </summary>
    internal void OpenPicker(
        bool returnToLayout,
        bool defaults = false,
        int replaceIndex = -1,
        Func<UnitBlueprint, bool> riderPick = null,
        Func<UnitBlueprint, bool> riderFilter = null,
        Action<bool> riderClosed = null,
        string riderTitle = null
    )
    {
        if (_manager == null
            || UnitEditorManager.isTestingUnit
            || (defaults && !UnitDefaultsSelection.CanOpen(_manager)))
        {
            return;
        }

        CancelPicker(false);
        if (ActivePicker != null && ActivePicker != this)
        {
            ActivePicker.CancelPicker(false);
        }
        _riderPick = riderPick;
        _riderFilter = riderFilter;
        _riderClosed = riderClosed;
        _riderTitle = riderTitle;
        _pickerReturnsToLayout = returnToLayout;
        _pickerDefaults = defaults;
        _pickerFormation = returnToLayout ? _draft : UnitFormationData.ForEditor(_manager);
        _pickerReplaceIndex = -1;
        _pickerReplaceMember = null;
        _pickerScrollPosition = _baseScroll != null ? _baseScroll.verticalNormalizedPosition : 0f;
        // A replace index outside the target formation's range returns here after the earlier
        // session was already cancelled, so no picker opens.
        if (replaceIndex >= 0)
        {
            if (_pickerFormation?.units == null || replaceIndex >= _pickerFormation.units.Count)
            {
                return;
            }
            _pickerReplaceIndex = replaceIndex;
            _pickerReplaceMember = _pickerFormation.units[replaceIndex];
        }
        if (returnToLayout)
        {
            // The board is hidden but _draft is kept, so a later pick or a navigating cancel can
            // show it again through ShowLayout.
            SetModalVisible(false);
        }
        ActivePicker = this;
        // The coroutine runs on the manager, not on this component, and receives the incremented
        // generation it must keep matching.
        _openRoutine = _manager.StartCoroutine(PopulatePicker(++_generation));
    }

    /// <summary>
    /// Fills the list-select screen over several frames and then shows it. The loading icon is set
    /// to Downloading while the unit list is built, and reset once the screen is shown. A missing
    /// list-select screen ends the session with navigation.
    /// </summary>
    private System.Collections.IEnumerator PopulatePicker(int generation)
    {
        var ui = _manager.UIManager ?? _manager.unitEditorUIManager;
        _picker = ui?.listSelectScreen;
        if (_picker == null)
        {
            CancelPicker(true);
            yield break;
        }

        _loading = AccessTools.Field(typeof(UnitEditorUIManager), "_loadingIcon")?.GetValue(ui)
            as CustomContentPageLoadingRefreshIcon;
        _loading?.UpdateLoadingScreenState(
            CustomContentPageLoadingRefreshIcon.LoadingIconState.Downloading
        );
        // For a plain add or replace session, the manager's current blueprint becomes an extra
        // option. It is named after the editor's unit name (or Current unit when blank), given the
        // current icon, and passed to UnitFormationData.Set with null.
        _pickerCurrentUnit = _pickerDefaults || _riderPick != null
            ? null
            : AccessTools
                .Method(typeof(UnitEditorManager), "GetBlueprint")
                .Invoke(_manager, null) as UnitBlueprint;
        if (_pickerCurrentUnit != null)
        {
            var currentName = ui.GetUnitName();
            _pickerCurrentUnit.Entity.Name = string.IsNullOrWhiteSpace(currentName)
                ? "Current unit"
                : currentName;
            _pickerCurrentUnit.SetIconTexture(
                AccessTools.Field(typeof(UnitEditorManager), "currentIcon")
                    ?.GetValue(_manager) as Texture2D
            );
            UnitFormationData.Set(_pickerCurrentUnit, null);
        }
        // Every database blueprint that has an entity is kept, except the one whose GUID equals
        // the edited unit's ID. That exclusion does not apply when picking defaults or when no ID
        // is set yet, and the current unit enters separately as _pickerCurrentUnit.
        var currentId = _manager.GetCurrentID();
        var units = DM.ContentDatabase.Instance()
            .GetAllUnitBlueprints()
            .Where(unit => unit?.Entity != null
                && (_pickerDefaults || currentId == default || unit.Entity.GUID != currentId));
        if (_pickerDefaults)
        {
            units = units.Where(unit => UnitDefaultsSelection.Allows(_manager, unit));
        }
        if (_riderFilter != null)
        {
            units = units.Where(_riderFilter);
        }
        // The current unit is placed first in the sequence passed to DistinctUnits, together with
        // the name function and the manager's unit-base blueprints.
        var sourceUnits = UnitFormationCatalog.DistinctUnits(
            new[] { _pickerCurrentUnit }.Concat(units),
            UnitName,
            (_manager.UnitBases ?? System.Array.Empty<UnitEditorManager.UnitBaseWrapper>())
                .Select(wrapper => wrapper?.UnitBaseBlueprint)
        );
        // Setup is advanced one MoveNext at a time, with a frame yielded after every eighth step;
        // for 20 steps that means pauses after steps 8 and 16. Each step first checks the
        // generation, so a cancelled or restarted session stops without finishing.
        var setup = CreatorUnitPicker.Setup(_picker, sourceUnits);
        var batch = 0;
        while (setup.MoveNext())
        {
            if (generation != _generation)
            {
                yield break;
            }
            if (++batch % 8 == 0)
            {
                yield return null;
            }
        }
        // The session must still be current before the header is touched, because a cancelled
        // session would otherwise overwrite a header CancelPicker already restored.
        if (generation != _generation || ActivePicker != this)
        {
            yield break;
        }
        // The header's localization flag and ID are saved before being replaced with a plain
        // title. CancelPicker restores them only while the header still shows one of these titles.
        if (_picker.header != null)
        {
            _oldHeaderLocalized = _picker.header.Localized;
            _oldHeaderId = _picker.header.LocaleID;
            _picker.header.Localized = false;
            var title = _riderPick != null
                ? _riderTitle ?? "SELECT RIDER"
                : _pickerDefaults
                    ? "SELECT UNIT DEFAULTS"
                    : _pickerReplaceIndex >= 0
                        ? "REPLACE UNIT"
                        : "SELECT UNIT TO ADD";
            _picker.header.LocaleID = title;
            if (_picker.header.Text != null)
            {
                _picker.header.Text.text = title;
            }
            // A help line is placed near the bottom of the list screen. For a plain add it starts
            // empty, so SelectFromPicker still has somewhere to show its error messages.
            _pickerMessage = _ui.Text(
                "FormationPickerHelp",
                _picker.transform,
                _riderPick != null
                    ? "Choose a rider for this slot. Its own equipment, abilities and stats stay in use."
                : _pickerDefaults
                    ? RiderUnitEditor.Active(_manager)
                        ? "Choose a unit to copy its setup for this entry only. Use Save, then Back; the original unit stays unchanged."
                        : "Choose an original or custom unit to copy its complete setup. Save your copy as a new unit."
                : _pickerReplaceIndex >= 0
                        ? "Keep this slot's position and facing. The replacement uses its own stats."
                        : "",
                14,
                TMPro.TextAlignmentOptions.Left,
                FormationUI.Muted
            );
            _pickerMessage.enableWordWrapping = true;
            FormationUI.Place(
                _pickerMessage.rectTransform,
                0f,
                110f,
                650f,
                50f,
                new Vector2(.5f, 0f),
                new Vector2(.5f, 0f)
            );
        }
        // The list screen is shown only after population. The loading icon is then reset and the
        // coroutine handle cleared, which tells CancelPicker that nothing is still running.
        ui.NavigateToPage("VOICESELECT");
        _loading?.UpdateLoadingScreenState(
            CustomContentPageLoadingRefreshIcon.LoadingIconState.Refresh
        );
        _loading = null;
        _openRoutine = null;
    }

    /// <summary>
    /// Handles a click on a list cell. Returns false only when this editor's picker is not the
    /// active one or the cell lies outside it; every other case returns true, including a cell
    /// without a unit. Rider sessions go to the rider callback and defaults sessions copy the
    /// unit's setup. Otherwise a member is built that either replaces the chosen slot or is added
    /// at the first free default slot.
    /// </summary>
    internal bool SelectFromPicker(UnitEditorRiderSelectCell cell)
    {
        if (ActivePicker != this
            || _picker == null
            || !cell.transform.IsChildOf(_picker.transform))
        {
            return false;
        }
        var unit = AccessTools
            .Field(typeof(UnitEditorRiderSelectCell), "m_unit")
            ?.GetValue(cell) as UnitBlueprint;
        if (unit == null)
        {
            return true;
        }
        if (_riderPick != null)
        {
            // The rider callback decides acceptance; a refusal keeps the picker open and shows a
            // message instead.
            if (_riderPick(unit))
            {
                CancelPicker(true);
            }
            else if (_pickerMessage != null)
            {
                _pickerMessage.text = "This unit cannot use the selected attachment. Choose another unit.";
            }
            return true;
        }
        if (_pickerDefaults)
        {
            if (!UnitDefaultsSelection.Allows(_manager, unit))
            {
                if (_pickerMessage != null)
                {
                    _pickerMessage.text = "Choose a unit that can use this rider's attachment.";
                }
                return true;
            }
            // The rider flag and the unit name are read before CancelPicker clears the session.
            // The back frame is stamped so that HandleBack and BlocksPrimaryUpdate treat this
            // frame as handled while the page switches to UNIT.
            var copyingRider = RiderUnitEditor.Active(_manager);
            var unitName = UnitName(unit);
            CancelPicker(false);
            try
            {
                UnitDefaultsEditor.Apply(_manager, unit, unitName);
                _handledBackFrame = Time.frameCount;
                (_manager.UIManager ?? _manager.unitEditorUIManager)?.NavigateToPage("UNIT");
                Refresh();
                if (_baseScroll != null)
                {
                    _baseScroll.verticalNormalizedPosition = 1f;
                }
                _status.text = copyingRider
                    ? "Copied " + unitName + " for this entry. Use Save, then Back, then save the parent unit."
                    : "Copied " + unitName + ". Edit its setup, then save your new unit.";
            }
            catch (Exception error)
            {
                BetterTracingPlugin.LogPluginWarning("Could not apply unit defaults: " + error);
                (_manager.UIManager ?? _manager.unitEditorUIManager)?.NavigateToPage("UNIT");
                _status.text = "Could not copy this unit. Try choosing another unit in Defaults.";
            }
            return true;
        }
        // Picking the current unit, whether the synthetic entry or a blueprint with its GUID,
        // creates a copy member and skips the cycle check. Any other unit is refused when
        // WouldCreateCycle reports that its formation already leads back to the primary unit.
        var current = unit == _pickerCurrentUnit || unit.Entity.GUID == _manager.GetCurrentID();
        if (!current && UnitFormationData.WouldCreateCycle(unit, _manager.GetCurrentID()))
        {
            if (_pickerMessage != null)
            {
                _pickerMessage.text = "This formation already includes the primary unit. Choose another unit.";
                _pickerMessage.color = new Color(1f, .56f, .56f);
            }
            return true;
        }
        // The target is the draft when the picker came from the board, otherwise the live
        // formation; a null target ends the session with navigation.
        var formation = _pickerReturnsToLayout ? _draft : UnitFormationData.ForEditor(_manager);
        if (formation == null)
        {
            CancelPicker(true);
            return true;
        }
        FormationMember member;
        try
        {
            member = current
                ? UnitFormationData.CreateCopy(unit, _manager.GetCurrentID())
                : new FormationMember { unit = unit.Entity.GUID };
        }
        catch (Exception error)
        {
            BetterTracingPlugin.LogPluginWarning("Could not add unit copy: " + error.Message);
            if (_pickerMessage != null)
            {
                _pickerMessage.text = "Could not copy this unit. Please choose another unit.";
            }
            return true;
        }
        // FormationReplacement.Apply receives the target, the formation captured when the picker
        // opened, the slot index and the member found there. When it returns false, the session
        // ends with a message to open Replace again.
        var replacing = _pickerReplaceIndex >= 0;
        if (replacing)
        {
            if (!FormationReplacement.Apply(
                formation,
                _pickerFormation,
                _pickerReplaceIndex,
                _pickerReplaceMember,
                member))
            {
                CancelPicker(true);
                _status.text = "This formation changed. Open Replace again.";
                return true;
            }
        }
        else
        {
        // Spacing comes from the primary and new unit footprints. A slot counts as taken when a
        // member is closer than spacing divided by the square root of 2, because squared distance
        // is compared with half the squared spacing; with spacing 2 that is about 1.41 m. Slots
        // are tried from 0 upward until one is free.
        var spacing = DefaultSpacing(unit);
        // Take the first default grid slot that no existing member already occupies.
        Vector3 position;
        var defaultSlot = 0;
        do
        {
            position = UnitFormation.DefaultPosition(defaultSlot++, spacing);
        } while (formation.units.Any(member =>
            (member.LocalPosition - position).sqrMagnitude < spacing * spacing * .5f));
        // Only right and forward are stored from the slot position; its y component is not kept.
        member.right = position.x;
        member.forward = position.z;
        formation.units.Add(member);
        }
        // The index, return flag and scroll value are read before CancelPicker(false) resets the
        // session fields they come from.
        var index = replacing ? _pickerReplaceIndex : formation.units.Count - 1;
        var returnToLayout = _pickerReturnsToLayout;
        var scrollPosition = _pickerScrollPosition;
        CancelPicker(false);
        (_manager.UIManager ?? _manager.unitEditorUIManager)?.NavigateToPage("UNIT");
        // From the board, the new or replaced member is selected and the board shown again. From
        // the page, the rows refresh, then a coroutine either returns to the replaced row or
        // scrolls to the bottom, where a new row is appended.
        if (returnToLayout)
        {
            _selected = index;
            ShowLayout();
        }
        else
        {
            Refresh();
            if (replacing)
            {
                _status.text = "Unit replaced. Position and facing kept. Save the primary unit to keep your changes.";
                _manager.StartCoroutine(ReturnToReplaced(index, scrollPosition));
            }
            else
            {
                _manager.StartCoroutine(ScrollToAdded());
            }
        }
        return true;
    }

    /// <summary>
    /// Center-to-center distance between the primary unit and the new one. With footprints 1 and 2
    /// it is (1 + 2) * 0.5 + 0.6 = 2.1; with two footprints of 1 it would be 1.6, so the 1.8
    /// minimum applies.
    /// </summary>
    private float DefaultSpacing(UnitBlueprint selected)
    {
        var primary = CurrentBlueprint();
        // Spacing is center-to-center: half of both footprints plus a small gap.
        return Mathf.Max(1.8f, (FootprintSize(primary) + FootprintSize(selected)) * .5f + .6f);
    }

    /// <summary>
    /// Larger side of the unit's placement square times its size multiplier, with the multiplier
    /// floored at 0.1. For example, a 2 by 1.5 square with multiplier 1.5 gives 3. A blueprint
    /// without a Unit on its base gives 1.
    /// </summary>
    internal static float FootprintSize(UnitBlueprint blueprint)
    {
        var unit = blueprint?.UnitBase?.GetComponent<Unit>();
        if (unit == null)
        {
            return 1f;
        }
        return Mathf.Max(unit.PlacementSquare.Size.x, unit.PlacementSquare.Size.z)
            * Mathf.Max(.1f, blueprint.sizeMultiplier);
    }

    /// <summary>
    /// Waits one frame so the rebuilt rows are laid out, then scrolls to the bottom (normalized 0),
    /// where the newest row sits.
    /// </summary>
    private System.Collections.IEnumerator ScrollToAdded()
    {
        yield return null;
        Canvas.ForceUpdateCanvases();
        if (_baseScroll != null)
        {
            _baseScroll.verticalNormalizedPosition = 0f;
        }
    }

    /// <summary>
    /// Waits one frame for layout, restores the saved scroll position, and selects that row's
    /// REPLACE button if the row still exists.
    /// </summary>
    private System.Collections.IEnumerator ReturnToReplaced(int index, float position)
    {
        yield return null;
        Canvas.ForceUpdateCanvases();
        if (_baseScroll != null)
        {
            _baseScroll.verticalNormalizedPosition = position;
        }
        if (_rows != null && index >= 0 && index < _rows.childCount)
        {
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(
                _rows.GetChild(index).Find("Replace")?.gameObject);
        }
    }

    /// <summary>
    /// Ends this editor's picker session, whether it is populated or still populating; it returns
    /// at once only when neither is the case. Values needed after cleanup are captured, the
    /// generation is incremented to stop a running PopulatePicker, the help text is destroyed, the
    /// header restored and every session field reset. With navigate, the UNIT page is shown and the
    /// board or the replaced row is returned to. The rider close callback runs last.
    /// </summary>
    internal void CancelPicker(bool navigate)
    {
        if (ActivePicker != this && _openRoutine == null)
        {
            return;
        }
        var fromLayout = _pickerReturnsToLayout;
        var replaceIndex = _pickerReplaceIndex;
        var scrollPosition = _pickerScrollPosition;
        var callback = _riderClosed;
        var closedTitle = _riderTitle;
        _generation++;
        if (_openRoutine != null && _manager != null)
        {
            _manager.StopCoroutine(_openRoutine);
        }
        _openRoutine = null;
        _loading?.UpdateLoadingScreenState(
            CustomContentPageLoadingRefreshIcon.LoadingIconState.Refresh
        );
        _loading = null;
        if (_pickerMessage != null)
        {
            UnityEngine.Object.Destroy(_pickerMessage.gameObject);
        }
        _pickerMessage = null;
        // If the header's LocaleID no longer equals a title set by a session here, it is left as
        // it is.
        if (_picker?.header != null
            && (_picker.header.LocaleID == "SELECT UNIT TO ADD"
                || _picker.header.LocaleID == "SELECT UNIT DEFAULTS"
                || _picker.header.LocaleID == "REPLACE UNIT"
                || _picker.header.LocaleID == closedTitle))
        {
            _picker.header.Localized = _oldHeaderLocalized;
            _picker.header.LocaleID = _oldHeaderId;
        }
        _picker = null;
        _pickerCurrentUnit = null;
        if (ActivePicker == this)
        {
            ActivePicker = null;
        }
        _pickerReturnsToLayout = false;
        _pickerDefaults = false;
        _pickerReplaceIndex = -1;
        _pickerReplaceMember = null;
        _pickerFormation = null;
        _riderPick = _riderFilter = null;
        _riderClosed = null;
        _riderTitle = null;
        if (navigate && _manager != null)
        {
            _handledBackFrame = Time.frameCount;
            (_manager.UIManager ?? _manager.unitEditorUIManager)?.NavigateToPage("UNIT");
            if (fromLayout && _draft != null)
            {
                ShowLayout();
            }
            // Cancel must return from the replacement-unit picker to the selected
            // slot, not leave the form at the top or lose the stacked-unit scroll.
            else if (replaceIndex >= 0)
            {
                _manager.StartCoroutine(ReturnToReplaced(replaceIndex, scrollPosition));
            }
        }
        callback?.Invoke(navigate);
    }

    /// <summary>
    /// Opens the board on a clone of the live formation, so edits stay separate until SaveLayout.
    /// The requested index is clamped to the members; an empty formation selects the placement
    /// block (-1).
    /// </summary>
    internal void OpenLayout(int selected)
    {
        if (_manager == null || UnitEditorManager.isTestingUnit)
        {
            return;
        }

        _draft = UnitFormationData.ForEditor(_manager).Clone();
        _selected = _draft.units.Count == 0 ? -1 : Mathf.Clamp(selected, 0, _draft.units.Count - 1);
        ShowLayout();
    }

    /// <summary>
    /// Builds the overlay on first use, then shows it and rebuilds the markers. Canvases are
    /// updated before Fit so BoardScale reads the board's final size, and SelectMember runs last
    /// because it needs the rebuilt lists.
    /// </summary>
    private void ShowLayout()
    {
        if (_overlay == null)
        {
            CreateLayout();
        }
        SetModalVisible(true);
        RebuildLayoutMembers();
        Canvas.ForceUpdateCanvases();
        Fit();
        SelectMember(_selected);
    }

    private void CreateLayout()
    {
        // GetComponentsInParent lists from this object upward, so Last is the outermost canvas.
        // The overlay is parented there and given its own canvas sorted at 30000 so it draws above
        // the page, with a GraphicRaycaster so its controls receive clicks.
        var root = _page.GetComponentsInParent<Canvas>(true).Last();
        var overlay = _ui.Panel(
            "BetterTracingFormationEditor",
            root.transform,
            new Color(.015f, .015f, .035f, .88f)
        );
        FormationUI.Stretch(overlay.rectTransform, Vector2.zero, Vector2.zero);
        _overlay = overlay.gameObject;
        var overlayCanvas = _overlay.AddComponent<Canvas>();
        overlayCanvas.overrideSorting = true;
        overlayCanvas.sortingOrder = 30000;
        _overlay.AddComponent<GraphicRaycaster>();

        var panel = _ui.Panel(
            "FormationPanel",
            overlay.transform,
            new Color(.115f, .115f, .165f, 1f),
            true
        );
        _panel = panel.rectTransform;
        // The panel is inset 4.5% on each side horizontally and 5.5% vertically. Inside it the
        // list takes the left 29% and the board the rest, both leaving 230 pixels at the bottom
        // for the edit controls and 115 at the top for the titles.
        _panel.anchorMin = new Vector2(.045f, .055f);
        _panel.anchorMax = new Vector2(.955f, .945f);
        _panel.offsetMax = _panel.offsetMin = Vector2.zero;
        var panelShadow = panel.gameObject.AddComponent<Shadow>();
        panelShadow.effectColor = new Color(0f, 0f, 0f, .5f);
        panelShadow.effectDistance = new Vector2(0f, -7f);
        var title = _ui.Text("Title", _panel, "UNIT FORMATION", 30, TMPro.TextAlignmentOptions.Left);
        title.characterSpacing = 3f;
        FormationUI.Place(title.rectTransform, 28f, -25f, 800f, 45f);
        var subtitle = _ui.Text(
            "Subtitle",
            _panel,
            "Drag a unit to move it. The primary unit stays at the center.",
            17,
            TMPro.TextAlignmentOptions.Left,
            FormationUI.Muted
        );
        FormationUI.Place(subtitle.rectTransform, 30f, -71f, 950f, 28f);
        var close = _ui.Button("Close", _panel, "×", CancelLayout, FormationUI.Inset, 28);
        FormationUI.Place(close.transform as RectTransform, -28f, -28f, 46f, 46f, Vector2.one, Vector2.one);
        var listPanel = _ui.Panel("UnitListPanel", _panel, new Color(.085f, .085f, .13f), true);
        listPanel.rectTransform.anchorMin = new Vector2(0f, 0f);
        listPanel.rectTransform.anchorMax = new Vector2(.29f, 1f);
        listPanel.rectTransform.offsetMin = new Vector2(28f, 230f);
        listPanel.rectTransform.offsetMax = new Vector2(0f, -115f);
        var unitsTitle = _ui.Text("UnitListTitle", listPanel.transform, "ADDED UNITS", 14, TMPro.TextAlignmentOptions.Left, FormationUI.Muted);
        unitsTitle.characterSpacing = 2f;
        FormationUI.Place(unitsTitle.rectTransform, 14f, -10f, 250f, 30f);
        var scroll = _ui.Scroll(
            "UnitListViewport",
            listPanel.transform,
            out _list
        );
        FormationUI.Stretch(scroll.transform as RectTransform, new Vector2(10f, 76f), new Vector2(-10f, -50f));
        _placementButton = _ui.Button(
            "MovePlacementBlock",
            listPanel.transform,
            "MOVE PLACEMENT BLOCK",
            () => SelectMember(-1)
        );
        var placementRect = _placementButton.transform as RectTransform;
        placementRect.anchorMin = Vector2.zero;
        placementRect.anchorMax = new Vector2(1f, 0f);
        placementRect.offsetMin = new Vector2(14f, 14f);
        placementRect.offsetMax = new Vector2(-14f, 60f);
        var board = _ui.Panel("FormationBoard", _panel, FormationUI.Inset, true);
        _board = board.rectTransform;
        _board.anchorMin = new Vector2(.29f, 0f);
        _board.anchorMax = Vector2.one;
        _board.offsetMin = new Vector2(20f, 230f);
        _board.offsetMax = new Vector2(-28f, -115f);
        // The mask clips pins and the grid at the board edge when members lie outside the visible
        // radius.
        board.gameObject.AddComponent<RectMask2D>();
        board.gameObject.AddComponent<FormationBoardInput>().Editor = this;
        var gridRect = FormationUI.Rect("Grid", _board);
        FormationUI.Stretch(gridRect, Vector2.zero, Vector2.zero);
        _grid = gridRect.gameObject.AddComponent<FormationGrid>();
        _grid.raycastTarget = false;
        _markers = FormationUI.Rect("UnitMarkers", _board);
        FormationUI.Stretch(_markers, Vector2.zero, Vector2.zero);
        var front = _ui.Text("Front", _board, "FRONT", 13, TMPro.TextAlignmentOptions.Center, FormationUI.Muted);
        front.characterSpacing = 2f;
        FormationUI.Place(front.rectTransform, 0f, -10f, 150f, 24f, new Vector2(.5f, 1f), new Vector2(.5f, 1f));
        var back = _ui.Text("Back", _board, "BACK", 13, TMPro.TextAlignmentOptions.Center, FormationUI.Muted);
        back.characterSpacing = 2f;
        FormationUI.Place(back.rectTransform, 0f, 10f, 150f, 24f, new Vector2(.5f, 0f), new Vector2(.5f, 0f));
        var fit = _ui.Button("Fit", _board, "FIT", Fit);
        FormationUI.Place(fit.transform as RectTransform, -14f, -14f, 64f, 34f, Vector2.one, Vector2.one);
        // Zoom multiplies the visible radius, so the minus button passes 1.25 to show more area
        // and the plus button passes 0.8 to show less.
        var zoomOut = _ui.Button("ZoomOut", _board, "-", () => Zoom(1.25f), null, 26);
        FormationUI.Place(zoomOut.transform as RectTransform, -86f, -14f, 34f, 34f, Vector2.one, Vector2.one);
        var zoomIn = _ui.Button("ZoomIn", _board, "+", () => Zoom(.8f), null, 24);
        FormationUI.Place(zoomIn.transform as RectTransform, -128f, -14f, 34f, 34f, Vector2.one, Vector2.one);
        foreach (var zoomButton in new[] { zoomOut, zoomIn })
        {
            var label = zoomButton.GetComponentInChildren<TMP_Text>();
            FormationUI.Stretch(label.rectTransform, Vector2.zero, Vector2.zero);
            label.overflowMode = TMPro.TextOverflowModes.Overflow;
        }
        _scaleLabel = _ui.Text("Scale", _board, "", 12, TMPro.TextAlignmentOptions.Right, FormationUI.Muted);
        FormationUI.Place(_scaleLabel.rectTransform, -16f, 12f, 170f, 22f, new Vector2(1f, 0f), new Vector2(1f, 0f));

        _selectedName = _ui.Text("SelectedUnit", _panel, "", 18, TMPro.TextAlignmentOptions.Left);
        FormationUI.Place(_selectedName.rectTransform, 30f, 194f, 650f, 28f, Vector2.zero, Vector2.zero);
        // Toggles snapping for drags only; typed values and arrow-key steps are not rounded by
        // this flag.
        var snap = _ui.Button("SnapToGrid", _panel, "", () =>
        {
            _snap = !_snap;
            UpdateSnapLabel();
        }, null, 16);
        FormationUI.Place(snap.transform as RectTransform, -28f, 190f, 188f, 32f, new Vector2(1f, 0f), new Vector2(1f, 0f));
        _snapLabel = snap.GetComponentInChildren<TMP_Text>();
        UpdateSnapLabel();
        // The three offset fields split the panel width by anchors; each field's change callback
        // reads that field on axis 0 (right), 1 (forward) or 2 (facing).
        _rightInput = CreateOffsetField("LeftRight", "LEFT / RIGHT", .018f, .335f, () => ReadField(_rightInput, 0));
        _forwardInput = CreateOffsetField("BackFront", "BACK / FRONT", .346f, .663f, () => ReadField(_forwardInput, 1));
        _rotationInput = CreateOffsetField("Facing", "FACING (DEGREES)", .674f, .982f, () => ReadField(_rotationInput, 2));
        _layoutHint = _ui.Text(
            "LayoutHint",
            _panel,
            "",
            13,
            TMPro.TextAlignmentOptions.Left,
            FormationUI.Muted
        );
        FormationUI.Place(_layoutHint.rectTransform, 30f, 74f, 1100f, 22f, Vector2.zero, Vector2.zero);
        var add = _ui.Button("AddAnotherUnit", _panel, "+  ADD UNIT", () => OpenPicker(true));
        FormationUI.Place(add.transform as RectTransform, 28f, 22f, 170f, 42f, Vector2.zero, Vector2.zero);
        _replaceButton = _ui.Button("ReplaceSelectedUnit", _panel, "REPLACE", () => OpenPicker(true, false, _selected));
        FormationUI.Place(_replaceButton.transform as RectTransform, 210f, 22f, 120f, 42f, Vector2.zero, Vector2.zero);
        _resetButton = _ui.Button("ResetPosition", _panel, "RESET POSITION", ResetSelected);
        FormationUI.Place(_resetButton.transform as RectTransform, 342f, 22f, 190f, 42f, Vector2.zero, Vector2.zero);
        _removeButton = _ui.Button("RemoveSelectedUnit", _panel, "REMOVE", RemoveSelected, FormationUI.Danger);
        FormationUI.Place(_removeButton.transform as RectTransform, 544f, 22f, 130f, 42f, Vector2.zero, Vector2.zero);
        _saveButton = _ui.Button("SaveFormation", _panel, "SAVE POSITIONS", SaveLayout, FormationUI.Accent);
        FormationUI.Place(_saveButton.transform as RectTransform, -28f, 22f, 230f, 42f, new Vector2(1f, 0f), new Vector2(1f, 0f));
        var cancel = _ui.Button("CancelFormation", _panel, "CANCEL", CancelLayout);
        FormationUI.Place(cancel.transform as RectTransform, -270f, 22f, 130f, 42f, new Vector2(1f, 0f), new Vector2(1f, 0f));
        // Built hidden; SetModalVisible makes it visible.
        _overlay.SetActive(false);
    }

    /// <summary>
    /// Creates a labelled number field whose container spans the given fractions of the panel
    /// width, is 74 pixels tall and sits 108 pixels above the bottom. The sizeDelta x of -12 leaves
    /// a gap between neighbouring fields.
    /// </summary>
    private TMP_InputField CreateOffsetField(
        string name,
        string label,
        float left,
        float right,
        Action changed
    )
    {
        var container = FormationUI.Rect(name, _panel);
        container.anchorMin = new Vector2(left, 0f);
        container.anchorMax = new Vector2(right, 0f);
        container.pivot = new Vector2(0f, 0f);
        container.anchoredPosition = new Vector2(0f, 108f);
        container.sizeDelta = new Vector2(-12f, 74f);
        var text = _ui.Text("Label", container, label, 12, TMPro.TextAlignmentOptions.Left, FormationUI.Muted);
        text.characterSpacing = 1f;
        FormationUI.Place(text.rectTransform, 0f, 0f, 300f, 22f);
        var field = _ui.Number("Offset", container, _ => changed());
        FormationUI.Stretch(field.transform as RectTransform, Vector2.zero, new Vector2(0f, -26f));
        return field;
    }

    /// <summary>
    /// Shows or hides the board and locks or unlocks the page with it. Hiding also ends any drag in
    /// progress; showing selects SAVE POSITIONS so controller input starts there.
    /// </summary>
    private void SetModalVisible(bool visible)
    {
        if (!visible)
        {
            _dragging = false;
        }
        SetPageLocked(visible);
        if (_overlay != null)
        {
            _overlay.SetActive(visible);
        }
        if (visible && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(_saveButton.gameObject);
        }
    }

    /// <summary>
    /// Idempotent in both directions: locking twice saves the previous state only once, and
    /// unlocking while not locked does nothing, so the saved state is never overwritten by
    /// already-locked values.
    /// </summary>
    private void SetPageLocked(bool locked)
    {
        if (locked && !_locked)
        {
            _previousSelection = EventSystem.current?.currentSelectedGameObject;
            // The page gets a CanvasGroup if it has none; its interactable and raycast blocking
            // are then turned off so nothing behind the overlay or stats page reacts.
            _pageGroup = _page.GetComponent<CanvasGroup>() ?? _page.gameObject.AddComponent<CanvasGroup>();
            if (_pageGroup != null)
            {
                _wasInteractable = _pageGroup.interactable;
                _wasBlocking = _pageGroup.blocksRaycasts;
                _pageGroup.interactable = _pageGroup.blocksRaycasts = false;
            }
            // The camera spinner is reached through the private m_CameraSpinner field and disabled
            // while the page is locked.
            _spinner = AccessTools
                .Field(typeof(UnitEditorManager), "m_CameraSpinner")
                ?.GetValue(_manager) as UnitEditorCameraSpinner;
            if (_spinner != null)
            {
                _spinnerWasEnabled = _spinner.enabled;
                _spinner.enabled = false;
            }
            _locked = true;
        }
        if (!locked && _locked)
        {
            if (_pageGroup != null)
            {
                _pageGroup.interactable = _wasInteractable;
                _pageGroup.blocksRaycasts = _wasBlocking;
            }
            if (_spinner != null)
            {
                _spinner.enabled = _spinnerWasEnabled;
            }
            _locked = false;
            // Focus returns to what was selected before the lock only if that object is still
            // active in the hierarchy.
            if (EventSystem.current != null && _previousSelection != null && _previousSelection.activeInHierarchy)
            {
                EventSystem.current.SetSelectedGameObject(_previousSelection);
            }
        }
    }

    /// <summary>
    /// Rebuilds the board list and markers from _draft. The placement block marker and the primary
    /// unit marker come first, then one list row and one pin per member, filling the four parallel
    /// lists in member order. Existing children are destroyed and the lists cleared first, so
    /// indices always match _draft.units.
    /// </summary>
    private void RebuildLayoutMembers()
    {
        ClearChildren(_list);
        ClearChildren(_markers);
        _pins.Clear();
        _pinFrames.Clear();
        _listFrames.Clear();
        _listOffsets.Clear();

        // The placement block marker is a clear button whose FormationMarker has Index -1;
        // UpdateBoard sets its position and size from the placement values. The primary unit is a
        // fixed 64-pixel portrait at the board centre.
        var placementButton = _ui.Button(
            "PlacementBlock",
            _markers,
            "",
            () => SelectMember(-1),
            Color.clear
        );
        _placementMarker = placementButton.transform as RectTransform;
        FormationUI.Place(
            _placementMarker,
            0f,
            0f,
            64f,
            64f,
            Vector2.one * .5f,
            Vector2.one * .5f
        );
        var placementFootprint = FormationUI.Rect("Footprint", placementButton.transform);
        FormationUI.Stretch(placementFootprint, Vector2.zero, Vector2.zero);
        _placementOutline = placementFootprint.gameObject.AddComponent<FormationPlacementBlock>();
        _placementOutline.raycastTarget = false;
        placementButton.targetGraphic = _placementOutline;
        var placementHandler = placementButton.gameObject.AddComponent<FormationMarker>();
        placementHandler.Editor = this;
        placementHandler.Index = -1;
        _placementLabel = _ui.Text(
            "PlacementLabel",
            placementButton.transform,
            "PLACEMENT BLOCK",
            11,
            TMPro.TextAlignmentOptions.Center,
            FormationUI.Placement
        );
        _placementLabel.characterSpacing = 2f;
        FormationUI.Place(
            _placementLabel.rectTransform,
            0f,
            0f,
            190f,
            22f,
            Vector2.one * .5f,
            Vector2.one * .5f
        );

        var primary = _ui.Portrait("PrimaryUnit", _markers, CurrentBlueprint(), 64f);
        primary.color = new Color(.95f, .92f, .8f);
        FormationUI.Place(
            primary.rectTransform,
            0f,
            0f,
            64f,
            64f,
            Vector2.one * .5f,
            Vector2.one * .5f
        );
        var primaryLabel = _ui.Text("PrimaryLabel", primary.transform, "PRIMARY UNIT", 12, TMPro.TextAlignmentOptions.Center);
        primaryLabel.characterSpacing = 2f;
        FormationUI.Place(
            primaryLabel.rectTransform,
            0f,
            -12f,
            160f,
            23f,
            new Vector2(.5f, 0f),
            new Vector2(.5f, 1f)
        );
        var primaryDirection = _ui.Text(
            "PrimaryFacing",
            primary.transform,
            "▲",
            13,
            TMPro.TextAlignmentOptions.Center,
            new Color(.95f, .92f, .8f)
        );
        FormationUI.Place(
            primaryDirection.rectTransform,
            0f,
            6f,
            30f,
            20f,
            new Vector2(.5f, 1f),
            new Vector2(.5f, 0f)
        );

        // For each member there is a list row and a 64 by 84 pixel pin holding a portrait, its
        // number, and a facing arrow inside a full-size Direction rect that UpdateBoard rotates.
        // The same captured index drives both the row and pin callbacks.
        for (var index = 0; index < _draft.units.Count; index++)
        {
            var selected = index;
            var member = _draft.units[index];
            var blueprint = UnitFormationData.ResolveMember(member);
            var row = _ui.Button(
                "Unit" + index,
                _list,
                "",
                () => SelectMember(selected),
                FormationUI.Surface
            );
            FormationUI.Height(row.transform as RectTransform, 72f);
            _listFrames.Add(row.GetComponent<Image>());
            var listPortrait = _ui.Portrait("Portrait", row.transform, blueprint, 42f);
            FormationUI.Place(
                listPortrait.rectTransform,
                10f,
                -15f,
                42f,
                42f
            );
            var listName = _ui.Text("Name", row.transform, (index + 1) + "  " + UnitName(blueprint), 16, TMPro.TextAlignmentOptions.Left);
            listName.rectTransform.anchorMin = new Vector2(0f, 1f);
            listName.rectTransform.anchorMax = Vector2.one;
            listName.rectTransform.pivot = new Vector2(0f, 1f);
            listName.rectTransform.offsetMin = new Vector2(63f, -37f);
            listName.rectTransform.offsetMax = new Vector2(-10f, -10f);
            var listOffset = _ui.Text(
                "Offset",
                row.transform,
                Describe(member),
                12,
                TMPro.TextAlignmentOptions.Left,
                FormationUI.Muted
            );
            listOffset.rectTransform.anchorMin = new Vector2(0f, 1f);
            listOffset.rectTransform.anchorMax = Vector2.one;
            listOffset.rectTransform.offsetMin = new Vector2(63f, -63f);
            listOffset.rectTransform.offsetMax = new Vector2(-10f, -39f);
            _listOffsets.Add(listOffset);

            var pin = _ui.Button("Companion" + index, _markers, "", () => SelectMember(selected), Color.clear);
            var pinRect = pin.transform as RectTransform;
            FormationUI.Place(pinRect, 0f, 0f, 64f, 84f, Vector2.one * .5f, Vector2.one * .5f);
            var portrait = _ui.Portrait("Portrait", pin.transform, blueprint, 58f);
            FormationUI.Place(portrait.rectTransform, 0f, 0f, 58f, 58f, Vector2.one * .5f, Vector2.one * .5f);
            _pinFrames.Add(portrait);
            var number = _ui.Text("Index", pin.transform, (index + 1).ToString(), 12, TMPro.TextAlignmentOptions.Center);
            FormationUI.Place(
                number.rectTransform,
                20f,
                -20f,
                22f,
                22f,
                Vector2.one * .5f,
                Vector2.one * .5f
            );
            var direction = FormationUI.Rect("Direction", pin.transform);
            FormationUI.Stretch(direction, Vector2.zero, Vector2.zero);
            var facing = _ui.Text("Facing", direction, "▲", 13, TMPro.TextAlignmentOptions.Center, FormationUI.Accent);
            FormationUI.Place(
                facing.rectTransform,
                0f,
                31f,
                22f,
                22f,
                Vector2.one * .5f,
                Vector2.one * .5f
            );
            var handler = pin.gameObject.AddComponent<FormationMarker>();
            handler.Editor = this;
            handler.Index = index;
            _pins.Add(pinRect);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(_list);
        UpdateBoard();
    }

    /// <summary>
    /// Sets the selection and syncs the controls. Any negative index or an empty draft gives -1,
    /// the placement block; other indices are clamped to the member range. In block mode the
    /// position fields edit the block, while facing, REMOVE and REPLACE are disabled.
    /// </summary>
    internal void SelectMember(int index)
    {
        if (_draft == null)
        {
            return;
        }

        _selected = index < 0 || _draft.units.Count == 0
            ? -1
            : Mathf.Clamp(index, 0, _draft.units.Count - 1);
        var hasMembers = _draft.units.Count > 0;
        _rightInput.interactable = _forwardInput.interactable = IsMovingPlacement || hasMembers;
        _rotationInput.interactable = _removeButton.interactable = !IsMovingPlacement && hasMembers;
        _replaceButton.interactable = !IsMovingPlacement && hasMembers;
        _resetButton.interactable = true;
        _resetButton.GetComponentInChildren<TMP_Text>().text = IsMovingPlacement
            ? "RESET BLOCK"
            : "RESET POSITION";
        (_placementButton.GetComponent<Image>()).color = IsMovingPlacement
            ? new Color(.16f, .34f, .39f)
            : FormationUI.Inset;
        _placementOutline.Selected = IsMovingPlacement;
        _placementOutline.SetVerticesDirty();
        _placementLabel.gameObject.SetActive(IsMovingPlacement);

        if (IsMovingPlacement)
        {
            var position = PlacementPosition();
            _selectedName.text = "PLACEMENT BLOCK  ·  Cursor anchor";
            // SetTextWithoutNotify fills the fields without firing their change callbacks, which
            // would otherwise run ReadField and write the shown values back.
            _rightInput.SetTextWithoutNotify(Number(position.x));
            _forwardInput.SetTextWithoutNotify(Number(position.z));
            _rotationInput.SetTextWithoutNotify("0");
        }
        else
        {
            var member = _draft.units[_selected];
            _selectedName.text = "UNIT " + (_selected + 1) + "  ·  "
                + UnitName(UnitFormationData.ResolveMember(member));
            _rightInput.SetTextWithoutNotify(Number(member.right));
            _forwardInput.SetTextWithoutNotify(Number(member.forward));
            _rotationInput.SetTextWithoutNotify(Number(member.rotation));
        }
        // _pinFrames and _listFrames hold one entry per member, so with -1 selected none of them
        // is highlighted.
        for (var frame = 0; frame < _pinFrames.Count; frame++)
        {
            _pinFrames[frame].color = frame == _selected
                ? FormationUI.Accent
                : new Color(.73f, .75f, .85f);
            _listFrames[frame].color = frame == _selected
                ? new Color(.23f, .26f, .4f)
                : FormationUI.Surface;
        }
        _layoutHint.text = IsMovingPlacement
            ? "Drag the block or empty grid to move it. The cursor places the block here; unit spacing stays unchanged."
            : "Negative positions move left or behind. Save positions, then save the primary unit.";
        _layoutHint.color = FormationUI.Muted;
    }

    /// <summary>
    /// Parses a field and applies it to the selection. It returns false, with a red hint, when the
    /// text is not a finite number in invariant or current culture, and true otherwise; facing in
    /// block mode is ignored. Positions are clamped to ±10000 and facing wrapped into 0 to 360, so
    /// -90 becomes 270 and 450 becomes 90. The field is rewritten with the stored value.
    /// </summary>
    private bool ReadField(TMP_InputField field, int axis)
    {
        if (_draft == null || (IsMovingPlacement && axis == 2))
        {
            return true;
        }
        if (!float.TryParse(field.text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            && !float.TryParse(field.text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value)
            || !FormationMember.Finite(value))
        {
            _layoutHint.text = "Enter a valid number for the position or facing.";
            _layoutHint.color = new Color(1f, .56f, .56f);
            return false;
        }
        if (IsMovingPlacement)
        {
            var position = PlacementPosition();
            var current = axis == 0 ? position.x : position.z;
            value = Mathf.Clamp(value, -10000f, 10000f);
            // The block becomes custom only when the rounded text changes. Retyping 1.004 over 1
            // shows "1" both times, so an automatic placement is left untouched.
            if (Number(value) != Number(current))
            {
                if (axis == 0)
                {
                    position.x = value;
                }
                else
                {
                    position.z = value;
                }
                SetPlacementPosition(position);
            }
            field.SetTextWithoutNotify(Number(axis == 0 ? PlacementPosition().x : PlacementPosition().z));
            UpdateBoard();
            return true;
        }

        var member = _draft.units[_selected];
        if (axis == 0)
        {
            member.right = Mathf.Clamp(value, -10000f, 10000f);
        }
        else if (axis == 1)
        {
            member.forward = Mathf.Clamp(value, -10000f, 10000f);
        }
        else
        {
            member.rotation = Mathf.Repeat(value, 360f);
        }
        field.SetTextWithoutNotify(Number(axis == 0 ? member.right : axis == 1 ? member.forward : member.rotation));
        _listOffsets[_selected].text = Describe(member);
        UpdateBoard();
        return true;
    }

    /// <summary>
    /// In block mode this clears the custom placement and zeroes its offsets, then refits. For a
    /// member, it restores the default slot for its index, using spacing from its footprint, and
    /// resets facing to 0. Members other than the selected one keep their positions.
    /// </summary>
    private void ResetSelected()
    {
        if (IsMovingPlacement)
        {
            _draft.customPlacement = false;
            _draft.placementRight = _draft.placementForward = 0f;
            SelectMember(-1);
            Fit();
            return;
        }
        if (_draft.units.Count == 0)
        {
            return;
        }
        var member = _draft.units[_selected];
        var spacing = DefaultSpacing(UnitFormationData.ResolveMember(member));
        var position = UnitFormation.DefaultPosition(_selected, spacing);
        member.right = position.x;
        member.forward = position.z;
        member.rotation = 0f;
        _listOffsets[_selected].text = Describe(member);
        SelectMember(_selected);
        Fit();
    }

    /// <summary>
    /// After removal the selection stays at the same index, clamped to the new last member. When
    /// none remain it becomes 0, which SelectMember turns into -1. The board is rebuilt because the
    /// parallel lists are indexed by member.
    /// </summary>
    private void RemoveSelected()
    {
        if (IsMovingPlacement || _draft.units.Count == 0)
        {
            return;
        }
        _draft.units.RemoveAt(_selected);
        _selected = Mathf.Clamp(_selected, 0, Mathf.Max(0, _draft.units.Count - 1));
        RebuildLayoutMembers();
        SelectMember(_selected);
    }

    /// <summary>
    /// All three fields are read first so typed values that were never committed still apply; any
    /// invalid one stops the save and leaves the board open. The live formation then takes the
    /// units and placement values from a fresh clone of the draft, and the board closes.
    /// </summary>
    private void SaveLayout()
    {
        if (!ReadField(_rightInput, 0)
            || !ReadField(_forwardInput, 1)
            || !ReadField(_rotationInput, 2))
        {
            return;
        }
        var source = UnitFormationData.ForEditor(_manager);
        var complete = _draft.Clone();
        source.units = complete.units;
        source.customPlacement = complete.customPlacement;
        source.placementRight = complete.placementRight;
        source.placementForward = complete.placementForward;
        SetModalVisible(false);
        _draft = null;
        Refresh();
        _status.text = "Positions saved to this formation. Save the primary unit to keep your changes.";
    }

    /// <summary>
    /// Discards the draft and hides the board, leaving the live formation unchanged. The back frame
    /// is stamped so the same back or Escape press is not handled again.
    /// </summary>
    private void CancelLayout()
    {
        _handledBackFrame = Time.frameCount;
        SetModalVisible(false);
        _draft = null;
    }

    /// <summary>
    /// Closes each open piece in turn: the rider editor, the picker without navigation, the stats
    /// page, and finally the board.
    /// </summary>
    internal void CancelTransientUI()
    {
        UnitRiderEditor.Find(_manager)?.Cancel();
        CancelPicker(false);
        if (_statsPage != null)
        {
            _statsPage.Back();
        }
        CancelLayout();
    }

    /// <summary>
    /// Closes the first open piece and returns true, or returns false when nothing here is open.
    /// The order is: a back already handled this frame, the stats page, this editor's picker, the
    /// rider editor, then the board.
    /// </summary>
    internal bool HandleBack()
    {
        if (_handledBackFrame == Time.frameCount)
        {
            return true;
        }
        if (_statsPage != null)
        {
            _statsPage.Back();
            return true;
        }
        if (ActivePicker == this)
        {
            CancelPicker(true);
            return true;
        }
        if (UnitRiderEditor.Find(_manager)?.IsOpen ?? false)
        {
            UnitRiderEditor.Find(_manager).Cancel();
            return true;
        }
        if (_overlay != null && _overlay.activeSelf)
        {
            CancelLayout();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves a member, or the block for index -1, to the pointer. The board-local point is clamped
    /// 36 pixels from the sides and 42 from top and bottom, then divided by the scale to get
    /// metres. With snapping, 1.37 m becomes round(5.48) * 0.25 = 1.25 m.
    /// </summary>
    internal void DragMember(int index, UnityEngine.EventSystems.PointerEventData e)
    {
        if (_draft == null || index < -1 || index >= _draft.units.Count)
        {
            return;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _board,
            e.position,
            e.pressEventCamera,
            out var local))
        {
            return;
        }
        _dragging = true;
        var scale = BoardScale();
        var x = Mathf.Clamp(
                local.x,
                _board.rect.xMin + 36f,
                _board.rect.xMax - 36f
            ) / scale;
        var z = Mathf.Clamp(
                local.y,
                _board.rect.yMin + 42f,
                _board.rect.yMax - 42f
            )
            / scale;
        x = _snap ? Mathf.Round(x * 4f) * 0.25f : x;
        z = _snap ? Mathf.Round(z * 4f) * 0.25f : z;
        if (index == -1)
        {
            SetPlacementPosition(new Vector3(x, 0f, z));
        }
        else
        {
            var member = _draft.units[index];
            member.right = x;
            member.forward = z;
            _listOffsets[index].text = Describe(member);
        }
        SelectMember(index);
        UpdateBoard();
    }

    internal void EndDrag()
    {
        _dragging = false;
    }

    /// <summary>
    /// Pixels per metre. For an 800 by 500 board with radius 5, this gives (500 - 90) / 10 = 41.
    /// The 1-pixel floor keeps the scale positive on a tiny board.
    /// </summary>
    private float BoardScale()
    {
        return Mathf.Max(
            1f,
            Mathf.Min(_board.rect.width, _board.rect.height) - 90f
        ) / (_radius * 2f);
    }

    internal void Zoom(float multiplier)
    {
        // Clamped between 1.5 m and 15000 m; the board is redrawn at once.
        _radius = Mathf.Clamp(_radius * multiplier, 1.5f, 15000f);
        UpdateBoard();
    }

    /// <summary>
    /// Sizes the view to the farthest member axis or block edge, with a 3 m minimum, plus a 1.6 m
    /// margin. A member at right 4 and forward -6, with a 2 by 2 block at the centre, gives max(3,
    /// 6, 1) + 1.6 = 7.6.
    /// </summary>
    internal void Fit()
    {
        var radius = 3f;
        foreach (var member in _draft.units)
        {
            radius = Mathf.Max(radius, Mathf.Abs(member.right), Mathf.Abs(member.forward));
        }
        var placement = PlacementPosition();
        var footprint = PlacementSize();
        radius = Mathf.Max(
            radius,
            Mathf.Abs(placement.x) + footprint.x * .5f,
            Mathf.Abs(placement.z) + footprint.z * .5f
        );
        _radius = radius + 1.6f;
        UpdateBoard();
    }

    /// <summary>
    /// Positions and sizes every marker from the draft in pixels at the current scale. The block
    /// label sits above the block by half its pixel height (at least 32) plus 34. Facing is negated
    /// on the UI z axis, so 90 degrees turns the arrow a quarter turn clockwise on screen.
    /// </summary>
    private void UpdateBoard()
    {
        if (_board == null || _draft == null)
        {
            return;
        }
        var scale = BoardScale();
        if (_placementMarker != null)
        {
            var placement = PlacementPosition();
            var size = PlacementSize();
            _placementMarker.anchoredPosition = new Vector2(placement.x, placement.z) * scale;
            _placementMarker.sizeDelta = new Vector2(size.x, size.z) * scale;
            _placementLabel.rectTransform.anchoredPosition = new Vector2(
                0f,
                Mathf.Max(32f, size.z * scale * .5f) + 34f
            );
        }
        for (var index = 0; index < _pins.Count; index++)
        {
            var member = _draft.units[index];
            _pins[index].anchoredPosition = new Vector2(member.right, member.forward) * scale;
            _pins[index].Find("Direction").localRotation = Quaternion.Euler(0f, 0f, -member.rotation);
        }
        _grid.Scale = scale;
        _grid.SetVerticesDirty();
        _scaleLabel.text = "VIEW  ±" + Number(_radius) + " m";
    }

    private void UpdateSnapLabel()
    {
        if (_snapLabel != null)
        {
            _snapLabel.text = _snap ? "SNAP 0.25 m  ·  ON" : "SNAP 0.25 m  ·  OFF";
        }
    }

    /// <summary>
    /// Runs only while the board is open with a draft. It redraws when the board size changes and
    /// closes the board on Escape. Arrow keys move the selection only while no drag or field input
    /// is active, by 0.25 m per press or 1 m with Shift.
    /// </summary>
    private void Update()
    {
        if (_overlay == null || !_overlay.activeSelf || _draft == null)
        {
            return;
        }
        if (_board.rect.size != _lastBoardSize)
        {
            _lastBoardSize = _board.rect.size;
            UpdateBoard();
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CancelLayout();
            return;
        }
        if (_dragging || _rightInput.isFocused || _forwardInput.isFocused || _rotationInput.isFocused)
        {
            return;
        }
        var step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 1f : .25f;
        var position = (IsMovingPlacement ? PlacementPosition() : _draft.units[_selected].LocalPosition);
        var moved = false;
        if (Input.GetKeyDown(KeyCode.LeftArrow)) { position.x -= step; moved = true; }
        if (Input.GetKeyDown(KeyCode.RightArrow)) { position.x += step; moved = true; }
        if (Input.GetKeyDown(KeyCode.UpArrow)) { position.z += step; moved = true; }
        if (Input.GetKeyDown(KeyCode.DownArrow)) { position.z -= step; moved = true; }
        if (moved)
        {
            if (IsMovingPlacement)
            {
                SetPlacementPosition(position);
            }
            else
            {
                var member = _draft.units[_selected];
                member.right = position.x;
                member.forward = position.z;
                _listOffsets[_selected].text = Describe(member);
            }
            SelectMember(_selected);
            UpdateBoard();
        }
    }

    private Unit PlacementUnit()
    {
        // Prefer the spawned base; fall back to the blueprint's base before the first spawn.
        var spawnedBases = AccessTools.Field(typeof(UnitEditorManager), "spawnedBase")
            ?.GetValue(_manager) as GameObject[];
        return spawnedBases?.FirstOrDefault()?.GetComponent<Unit>()
            ?? CurrentBlueprint()?.UnitBase?.GetComponent<Unit>();
    }

    private Vector3 PlacementPosition()
    {
        return UnitFormationPlacement.Position(_draft, PlacementUnit());
    }

    /// <summary>
    /// Native placement square of the placement unit times the editor's SizeMultiplier stat, with a
    /// non-finite multiplier treated as 1. Each axis is made positive and floored at 0.1 m.
    /// </summary>
    private Vector3 PlacementSize()
    {
        var measured = UnitFormationPlacement.NativeSquare(PlacementUnit()).Size;
        var multiplier = _manager.GetStatValue(
            UnitEditorManager.StatsWrapper.UnitStat.SizeMultiplier
        );
        if (!FormationMember.Finite(multiplier))
        {
            multiplier = 1f;
        }
        return new Vector3(
            Mathf.Max(.1f, Mathf.Abs(measured.x * multiplier)),
            0f,
            Mathf.Max(.1f, Mathf.Abs(measured.z * multiplier))
        );
    }

    /// <summary>
    /// Any explicit move marks the placement as custom; both offsets are clamped to ±10000 like
    /// member positions.
    /// </summary>
    private void SetPlacementPosition(Vector3 position)
    {
        _draft.customPlacement = true;
        _draft.placementRight = Mathf.Clamp(position.x, -10000f, 10000f);
        _draft.placementForward = Mathf.Clamp(position.z, -10000f, 10000f);
    }

    /// <summary>
    /// Prefers the private loadedUnit, then falls back to the blueprint of the first spawned base;
    /// null when neither exists.
    /// </summary>
    private UnitBlueprint CurrentBlueprint()
    {
        var loaded = AccessTools.Field(typeof(UnitEditorManager), "loadedUnit")
            ?.GetValue(_manager) as UnitBlueprint;
        if (loaded != null)
        {
            return loaded;
        }

        var spawned = AccessTools.Field(typeof(UnitEditorManager), "spawnedBase")
            ?.GetValue(_manager) as GameObject[];
        return spawned?.FirstOrDefault()?.GetComponent<Unit>()?.unitBlueprint;
    }

    /// <summary>
    /// Returns Unavailable unit for null and prefers the entity name, falling back to the object
    /// name when that is empty.
    /// </summary>
    internal static string UnitName(UnitBlueprint blueprint)
    {
        if (blueprint == null)
        {
            return "Unavailable unit";
        }
        var name = !string.IsNullOrEmpty(blueprint.Entity?.Name) ? blueprint.Entity.Name : blueprint.name;
        if (name != null
            && (name.StartsWith("UNIT_", StringComparison.Ordinal)
                || name.StartsWith("LABEL_", StringComparison.Ordinal)))
        {
            // TABS uses phrase keys for some bundled units. Show their localized name,
            // falling back to the ID only when the key has no current translation.
            var localized = Localizer.GetSinglePhrase(name);
            if (!string.IsNullOrEmpty(localized))
            {
                return localized;
            }
        }
        return name;
    }

    /// <summary>
    /// Adds a suffix only for the current-unit entry created for this picker session, so other
    /// units with the same name stay unmarked.
    /// </summary>
    internal string PickerName(UnitBlueprint blueprint)
    {
        return UnitName(blueprint) + (blueprint == _pickerCurrentUnit ? " (current unit)" : "");
    }

    /// <summary>
    /// Up to two decimals in invariant culture: 1.256 gives "1.26" and 2 gives "2".
    /// </summary>
    private static string Number(float value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A member at right -1.5 and forward 2 reads "Left 1.5 m  ·  Front 2 m"; zero counts as Right
    /// and Front.
    /// </summary>
    private static string Describe(FormationMember member)
    {
        return (member.right < 0f ? "Left " : "Right ") + Number(Mathf.Abs(member.right))
            + " m  ·  " + (member.forward < 0f ? "Behind " : "Front ") + Number(Mathf.Abs(member.forward)) + " m";
    }

    /// <summary>
    /// Walks children from the last index down so removing them cannot shift the indices still to
    /// visit.
    /// </summary>
    private static void ClearChildren(Transform parent)
    {
        if (parent == null)
        {
            return;
        }
        for (var index = parent.childCount - 1; index >= 0; index--)
        {
            // Destroy() is deferred. UGUI keeps hovering/pressed handlers engaged,
            // so another pointer event can still invoke a removed row until the
            // end-of-frame destruction finally runs. Disable the old row first.
            var child = parent.GetChild(index).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
    }

    /// <summary>
    /// Closes any open picker, stats page, rider editor or board, destroys the overlay (which is
    /// not under this object), and drops the manager's table entry so Find no longer returns this
    /// editor.
    /// </summary>
    private void OnDestroy()
    {
        CancelTransientUI();
        if (_overlay != null)
        {
            UnityEngine.Object.Destroy(_overlay);
        }
        if (_manager != null)
        {
            Editors.Remove(_manager);
        }
    }
}
