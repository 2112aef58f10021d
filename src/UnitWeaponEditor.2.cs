/*
 * Adds an editable settings panel to the unit editor's equipped-item page, so the player can
 * change per-weapon or per-ability values and save them into the unit editor's data. The static
 * Setup decides whether the page shows a weapon or a special ability and routes to Bind or
 * BindAbility. Those methods build the parameter list from a catalog, record each parameter's
 * default, and prepare a sparse draft plus an opening snapshot before ShowBound builds or reuses
 * the paged rows. Every row edit passes through Change, and the save buttons write the draft into
 * the hand's or ability's stored settings and respawn the unit. CaptureForTest and ResumeAfterTest
 * carry the draft, category, page and scroll positions through a test run; the _resumingTest flag
 * tells the bind methods to keep the draft instead of reseeding it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DM;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Landfall.TABS_Input;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GamepadUI.StateManager.Core;
using InControl;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// MonoBehaviour added lazily to an equipped-item page; one instance serves both weapons and
    /// abilities, switching on _ability each time Setup runs.
    /// </summary>
    internal sealed class UnitWeaponEditor : MonoBehaviour
    {
        private UnitEditorEquipedClothing _page;
        private UnitEditorManager _manager;
        private RectTransform _root;
        private RectTransform _categories;
        private RectTransform _viewport;
        private RectTransform _content;
        private FormationUI _ui;
        private readonly List<Button> _categoryButtons = new List<Button>();
        private readonly List<TMP_InputField> _inputs = new List<TMP_InputField>();
        /// <summary>
        /// Parameter key to its input field for the rows currently built; cleared with the rows in
        /// ShowCategory and used to find the focused field when bookmarking and resuming.
        /// </summary>
        private readonly Dictionary<string, TMP_InputField> _inputKeys =
            new Dictionary<string, TMP_InputField>();
        /// <summary>
        /// Settings being edited. Change keeps only values that differ from _defaults, so its value
        /// count is the number of custom settings.
        /// </summary>
        private WeaponSlotSettings _draft;
        /// <summary>
        /// Snapshot copied back into _draft by REVERT; taken when a binding is fresh and again
        /// after each successful save.
        /// </summary>
        private WeaponSlotSettings _opening;
        private List<WeaponParameter> _parameters;
        /// <summary>
        /// Each parameter's value at bind time, keyed by parameter key; Chosen falls back to it,
        /// and Change compares against it.
        /// </summary>
        private Dictionary<string, WeaponSettingValue> _defaults;
        private UnitEditorStatCell _nativeStat;
        private WeaponCategory[] _groups;
        private WeaponCategory _category;
        /// <summary>
        /// Recomputed by ShowCategory from the viewport height before rows are created; rows read
        /// it when setting their height.
        /// </summary>
        private float _rowHeight = 86f;
        private WeaponHorizontalScroll _scroll;
        private TMP_Text _status;
        private TMP_Text _pageNumber;
        private Button _previous;
        private Button _next;
        private Button _save;
        private Button _projectile;
        private Button _companions;
        private Button _both;
        private Button _reset;
        private Button _revert;
        private bool _right;
        /// <summary>
        /// True while ShowCategory rebuilds rows. It blocks re-entry and makes input callbacks
        /// ignore text set during construction.
        /// </summary>
        private bool _building;
        /// <summary>
        /// Frame on which ResumeAfterTest ran; Update ignores the back action on that frame so the
        /// press that ended the test does not also close the page.
        /// </summary>
        private int _resumedFrame = -1;
        private GameObject _asset;
        private GameObject _projectileAsset;
        private int _pageCount;
        private UnitWeaponSettings _editorData;
        /// <summary>
        /// _boundRight, _editorData, _asset and _projectileAsset describe the binding that _draft
        /// was made for; Bind compares them to decide whether the draft can be kept.
        /// </summary>
        private bool _boundRight;
        /// <summary>
        /// Set when the projectile list is opened from this panel, so the next Bind treats the new
        /// projectile as the same binding and keeps the draft.
        /// </summary>
        private bool _choosingProjectile;
        /// <summary>
        /// True while the native page Setup runs again for a preview or test return; the bind
        /// methods then keep the current draft and layout.
        /// </summary>
        private bool _resumingTest;
        private bool _ability;
        private bool _boundAbility;
        private int _abilityIndex;
        private UnitAbilitySettings _abilityData;
        private UnitEditorManager.EquipedSpecialAbility _abilityWrapper;
        private TMP_Text _heading;
        private TMP_Text _note;
        /// <summary>
        /// Starts at -1 so the first width comparison in LayoutFooter cannot match.
        /// </summary>
        private float _footerWidth = -1f;
        /// <summary>
        /// Set by the unit and sound pickers, whose rows still show the old value; the next
        /// ShowBound or ResumeAfterTest rebuilds the rows.
        /// </summary>
        private bool _rowsNeedRebuild;
        /// <summary>
        /// Viewport size when rows were last built; ResumeAfterTest rebuilds when the size has
        /// moved by more than one unit.
        /// </summary>
        private Vector2 _rowsViewport;
        private bool _footerSecondary;

        internal int VisibleCategoryCount => _groups != null ? _groups.Length : 0;
        internal int ParameterCount => _parameters != null ? _parameters.Count : 0;

        /// <summary>
        /// Called with before set to true and then false around a preview. The before pass ends the
        /// color preview on each active editor of this manager whose item is spawned; the after
        /// pass runs the page Setup again with the wrapper now equipped. Nothing happens while a
        /// unit is being tested.
        /// </summary>
        internal static void PreviewBinding(UnitEditorManager manager, bool before)
        {
            if (manager == null || manager.UIManager == null ||
                UnitEditorManager.isTestingUnit) return;
            // The true argument includes inactive children, so editors on hidden pages are found
            // and then filtered by the state check below.
            Component[] editors = manager.UIManager.GetComponentsInChildren(
                typeof(UnitWeaponEditor), true);
            for (int i = 0; i < editors.Length; i++)
            {
                UnitWeaponEditor editor = editors[i] as UnitWeaponEditor;
                if (editor._manager != manager || editor._page == null ||
                    editor._page.State != GamepadUI.StateManager.Core.UIState.Active) continue;
                UnitEditorManager.EquipedWrapper equipped =
                    AccessTools.Field(typeof(UnitEditorEquipedClothing), "wrapper")
                        .GetValue(editor._page) as UnitEditorManager.EquipedWrapper;
                if (before)
                {
                    if (equipped != null && equipped.spawnedProp != null)
                        (AccessTools.Field(typeof(UnitEditorEquipedClothing), "colorWheel")
                            .GetValue(editor._page) as UnitEditorColorWheel)
                            ?.OnColorPreviewExit();
                    continue;
                }
                // A weapon wrapper can be replaced during the preview, so the current wrapper for
                // the same hand is fetched; other wrappers are reused as they are.
                UnitEditorManager.EquipedWrapper current =
                    equipped is UnitEditorManager.EquipedWeaponWrapper weapon
                        ? manager.GetEquipedWeapon(weapon.isRightHanded) : equipped;
                if (current == null || current.spawnedProp == null) continue;
                // The previous flag value is restored in finally so a nested call or an exception
                // cannot leave the editor stuck in resume mode.
                bool old = editor._resumingTest;
                editor._resumingTest = true;
                try { editor._page.Setup(current); } finally { editor._resumingTest = old; }
            }
        }

        /// <summary>
        /// Entry point for page setup. It adjusts the first tab, hides the panel for items that are
        /// neither weapons nor specials, and otherwise attaches and binds the editor.
        /// </summary>
        internal static void Setup(UnitEditorEquipedClothing page,
            UnitEditorManager.EquipedWrapper equipped)
        {
            UnitWeaponEditor editor = page.GetComponent<UnitWeaponEditor>();
            // A weapon editor is page 2. Equipped specials naturally open at
            // page 1 (the unit page), so show only the tab that will be active.
            TabbedUIPage[] pages =
                AccessTools.Field(typeof(TabbedUIComponent), "TABS").GetValue(page) as TabbedUIPage[];
            if (pages != null && pages.Length > 0)
            {
                bool special =
                    equipped is UnitEditorManager.EquipedSpecialAbility;
                // Hide both the visible tab and its activation dot; only the
                // unit tab is valid while a special is selected.
                pages[0].toggleTab.gameObject.SetActive(!special);
                Transform dot = pages[0].toggleTab.transform.parent.Find("Dot");
                if (dot != null) dot.gameObject.SetActive(!special);
            }
            // Items that are neither weapons nor specials get no component; an existing panel is
            // only hidden, so its draft stays on the component.
            if (!(equipped is UnitEditorManager.EquipedWeaponWrapper) &&
                !(equipped is UnitEditorManager.EquipedSpecialAbility))
            {
                if (editor?._root != null) editor._root.gameObject.SetActive(false);
                return;
            }
            // Created on first use only; later calls reuse the same component and its built UI.
            if (editor == null) editor = page.gameObject.AddComponent<UnitWeaponEditor>();
            editor._page = page;
            editor._manager = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            editor._ability = equipped is UnitEditorManager.EquipedSpecialAbility;
            if (equipped is UnitEditorManager.EquipedWeaponWrapper weapon)
            {
                editor._right = weapon.isRightHanded;
                editor.Bind(weapon);
            }
            else
            {
                // The ability page has its own Stats and Equipment panes; show
                // them normally instead of the weapon editor fields.
                foreach (string name in new[] { "TABSParent", "TABSContentParent" })
                    (AccessTools.Field(typeof(UnitEditorEquipedClothing), name)
                        .GetValue(page) as GameObject)?.SetActive(true);
                editor.BindAbility(
                    (UnitEditorManager.EquipedSpecialAbility)equipped);
                // Specials open on the second tab, matching the hidden first tab above.
                page.SwitchTab(1, true, true);
            }
        }

        /// <summary>
        /// Binds a weapon: rebuilds the parameter list and defaults, picks the draft, stamps it
        /// with the current weapon and projectile IDs, and shows the panel. Returns without change
        /// if there is no manager or prop.
        /// </summary>
        private void Bind(UnitEditorManager.EquipedWeaponWrapper weapon)
        {
            if (_manager == null || weapon?.prop == null) return;
            UnitWeaponSettings data = UnitWeaponData.ForEditor(_manager);
            GameObject projectile = _manager.GetProjectile(weapon)?.gameObject;
            // Same binding requires a weapon draft for the same hand, prop and data object, and
            // one of: a test resume, a projectile choice in progress, or a projectile that differs
            // from the last one. Reopening with an unchanged projectile outside those cases
            // reseeds the draft.
            bool sameBinding = !_boundAbility &&
                _draft != null && _boundRight == _right &&
                _asset == weapon.prop.gameObject && _editorData == data &&
                (_resumingTest || _choosingProjectile || projectile != _projectileAsset);
            // Fast path for a test resume with nothing changed: rows are reused unless a picker
            // marked them stale, and values typed before the test stay.
            if (_resumingTest && sameBinding && projectile == _projectileAsset &&
                _parameters != null && _root != null)
            {
                _choosingProjectile = false;
                ShowBound(!_rowsNeedRebuild);
                return;
            }
            WeaponSlotSettings previousForTest = _draft;
            WeaponSlotSettings previousOpening = _opening;
            _editorData = data;
            _boundRight = _right;
            _choosingProjectile = false;
            _boundAbility = false;
            _asset = weapon.prop.gameObject;
            _projectileAsset = projectile;
            // Parameters and defaults are rebuilt on every full bind because they depend on both
            // the weapon and its current projectile.
            _parameters = UnitWeaponCatalog.Build(_asset, _projectileAsset);
            _defaults = _parameters.ToDictionary(parameter => parameter.Key,
                parameter => parameter.Value());
            // Stored settings for this hand; they seed the draft only when their IDs match the
            // bound weapon, otherwise the draft starts empty.
            WeaponSlotSettings native = _right ? UnitWeaponData.ForEditor(_manager)
                .right : UnitWeaponData.ForEditor(_manager).left;
            _draft = sameBinding ? previousForTest.Clone() :
                native?.Matches(UnitWeaponData.Id(_asset)) == true ? native.Clone() :
                new WeaponSlotSettings();
            DatabaseID projectileId = UnitWeaponData.Id(_projectileAsset);
            DatabaseID weaponId = UnitWeaponData.Id(_asset);
            // Values whose key starts with "p:" are dropped when the draft was made for a
            // different projectile, so a kept draft loses those and keeps the rest.
            if (!_draft.MatchesProjectile(projectileId))
                _draft.values.RemoveAll(value => value.key.StartsWith("p:",
                    StringComparison.Ordinal));
            _draft.weaponMod = weaponId.m_modID;
            _draft.weaponId = weaponId.m_ID;
            _draft.projectileMod = projectileId.m_modID;
            _draft.projectileId = projectileId.m_ID;
            // Removes overrides for keys that no longer have a parameter, so Chosen and Change
            // never look up a key missing from _defaults.
            _draft.values.RemoveAll(value => !_defaults.ContainsKey(value.key));
            // A kept binding keeps its old opening snapshot so REVERT still returns to the state
            // seen when the page was first opened; it gets the same projectile and key cleanup as
            // the draft.
            _opening = sameBinding && previousOpening != null ? previousOpening.Clone() :
                _draft.Clone();
            if (!_opening.MatchesProjectile(projectileId))
                _opening.values.RemoveAll(value => value.key.StartsWith("p:",
                    StringComparison.Ordinal));
            _opening.weaponMod = weaponId.m_modID;
            _opening.weaponId = weaponId.m_ID;
            _opening.projectileMod = projectileId.m_modID;
            _opening.projectileId = projectileId.m_ID;
            _opening.values.RemoveAll(value => !_defaults.ContainsKey(value.key));
            ShowBound();
        }

        /// <summary>
        /// Binds a special ability by its position in the equipped list. If the wrapper is not
        /// found, nothing changes and the panel keeps its previous contents.
        /// </summary>
        private void BindAbility(UnitEditorManager.EquipedSpecialAbility ability)
        {
            if (_manager == null || ability?.prop == null) return;
            UnitAbilitySettings data = UnitAbilityData.ForEditor(_manager);
            int index = UnitAbilityRuntime.Equipped(_manager).IndexOf(ability);
            if (index < 0) return;
            bool resumedSameAbility = _boundAbility && _resumingTest &&
                data == _abilityData && ability == _abilityWrapper;
            if (resumedSameAbility && _asset == ability.prop.gameObject &&
                _parameters != null && _root != null)
            {
                // Restore the existing layout without discarding values typed
                // before the test run.
                ShowBound(!_rowsNeedRebuild);
                return;
            }
            WeaponSlotSettings previousForTest = _draft;
            WeaponSlotSettings previousOpening = _opening;
            _asset = ability.prop.gameObject;
            _projectileAsset = null;
            _abilityIndex = index;
            _abilityWrapper = ability;
            _abilityData = data;
            _boundAbility = true;
            // Abilities have no projectile, so _projectileAsset is cleared and the catalog is
            // built from the ability prop alone.
            _parameters = UnitAbilityCatalog.Build(_asset);
            _defaults = _parameters.ToDictionary(parameter => parameter.Key,
                parameter => parameter.Value());
            DatabaseID reference = UnitAbilityData.Id(_asset);
            // Preserve spawner drafts across the editor round trip, but seed a
            // fresh binding from the selected unit so picking a new unit does
            // not inherit the old recipe. Native specialists still prefer their
            // unit's saved constants when entering with no draft.
            _draft = resumedSameAbility ? previousForTest.Clone() :
                SpawnerAbilityRegistry.IsSpawner(ability.prop)
                    ? SpawnerAbilityData.EditorSlot(_manager, ability) :
                    data.At(index, reference)?.Clone() ?? new WeaponSlotSettings();
            // Only the weapon IDs are stamped here; ability drafts carry no projectile IDs.
            _draft.weaponMod = reference.m_modID;
            _draft.weaponId = reference.m_ID;
            _draft.values.RemoveAll(value => !_defaults.ContainsKey(value.key));
            _opening = resumedSameAbility ? previousOpening.Clone() :
                _draft.Clone();
            // Spawner enters on the projectile page, where recipe rows live.
            // Fresh bindings open on that page; resumed tests keep their category.
            if (!resumedSameAbility && SpawnerAbilityRegistry.IsSpawner(ability.prop))
                _category = WeaponCategory.Projectiles;
            ShowBound();
        }

        /// <summary>
        /// Shows the panel for the current binding. With reuseRows the existing rows stay and only
        /// the status text is refreshed; otherwise categories and rows are rebuilt.
        /// </summary>
        private void ShowBound(bool reuseRows = false)
        {
            // Built once per component; if the page lacks a second tab, Build leaves _root null
            // and the panel is not shown.
            if (_root == null) Build();
            if (_root == null) return;
            GameObject vanilla = AccessTools.Field(typeof(UnitEditorEquipedClothing),
                "ProjectileStat").GetValue(_page) as GameObject;
            if (vanilla != null) vanilla.SetActive(false);
            _root.gameObject.SetActive(true);
            _root.name = _ability ? "BetterTracingAbilityStats" : "BetterTracingWeaponStats";
            _heading.text = _ability ? "ABILITY SETTINGS" : "WEAPON SETTINGS";
            _note.text = "Save the unit to keep your " +
                (_ability ? "ability" : "weapon") + " settings.";
            _save.GetComponentInChildren<TMP_Text>().text = _ability ? "SAVE ABILITY" :
                "SAVE WEAPON";
            _save.interactable = _parameters.Count > 0;
            _companions.gameObject.SetActive(_ability);
            _companions.interactable = _parameters.Count > 0;
            UpdateBothButton();
            LayoutFooter(true);
            if (!reuseRows)
            {
                // Category tabs follow the enum order and include only categories that have at
                // least one parameter; spawner abilities use their own fixed category list.
                _groups = Enum.GetValues(typeof(WeaponCategory)).Cast<WeaponCategory>()
                    .Where(category => _parameters.Any(parameter => parameter.Category == category))
                    .ToArray();
                if (_ability && SpawnerAbilityRegistry.IsSpawner(_abilityWrapper?.prop))
                    _groups = SpawnerAbilityCatalog.Categories;
                BuildCategories();
                // Keeps the previous category when it still exists; otherwise falls back to the
                // first group, or the enum default when there are no groups.
                if (!Array.Exists(_groups, category => category == _category))
                    _category = _groups.FirstOrDefault();
                ShowCategory(_category);
            }
            else
            {
                UpdateStatus();
            }
            // The projectile button appears only for weapons with a RangeWeapon anywhere below the
            // prop, including inactive children.
            _projectile.gameObject.SetActive(!_ability &&
                _asset.GetComponentInChildren<RangeWeapon>(true) != null);
        }

        /// <summary>
        /// Creates the whole panel under the second tab's submenu: heading, projectile button,
        /// category strip, status line, horizontally paged viewport, page navigation, footer
        /// buttons and a save note. Returns early, leaving _root null, if the tab layout is not as
        /// expected.
        /// </summary>
        private void Build()
        {
            TabbedUIPage[] pages = AccessTools
                .Field(typeof(TabbedUIComponent), "TABS").GetValue(_page) as TabbedUIPage[];
            if (pages == null || pages.Length < 2 || pages[1].tabSubMenu == null) return;
            Transform parent = pages[1].tabSubMenu.transform;
            TMP_Text sample = _page.GetComponentInChildren<TMP_Text>(true);
            Image image = _page.GetComponentsInChildren<Image>(true)
                .FirstOrDefault(candidate => candidate.sprite != null &&
                    candidate.type == Image.Type.Sliced);
            // Borrows a text sample, a sliced sprite and the UI sounds from the page so the new
            // controls match its look.
            _ui = new FormationUI(sample, image?.sprite, _page.GetComponentInChildren<UISounds>(true));
            _nativeStat = _manager.UIManager.StatsPage.statsCell?.GetComponent<
                UnitEditorStatCell>();
            GameObject vanilla = AccessTools.Field(typeof(UnitEditorEquipedClothing),
                "ProjectileStat").GetValue(_page) as GameObject;
            if (vanilla != null) vanilla.SetActive(false);
            _root = _ui.Panel("BetterTracingWeaponStats", parent, new Color(0.115f, 0.115f, 0.16f), true).rectTransform;
            FormationUI.Stretch(_root, new Vector2(0f, 28f), new Vector2(-8f, 0f));
            _heading = _ui.Text("WeaponHeading", _root, "WEAPON SETTINGS", 17f,
                TextAlignmentOptions.Left);
            _heading.characterSpacing = 3f;
            FormationUI.Place(_heading.rectTransform, 16f, -12f, 280f, 30f);
            // Opens the native projectile list for the same hand; _choosingProjectile makes the
            // rebind that follows keep the current draft.
            _projectile = _ui.Button("ChooseProjectile", _root, "PROJECTILE  >", () =>
            {
                UnitEditorManager.EquipedWeaponWrapper weapon = _manager.GetEquipedWeapon(_right);
                _choosingProjectile = true;
                _manager.UIManager.listSelectScreen.SetWeapon(weapon);
                _manager.UIManager.ShowProjectiles();
            }, null, 14f);
            FormationUI.Place((RectTransform)_projectile.transform, -16f, -10f, 155f, 32f,
                new Vector2(1f, 1f), new Vector2(1f, 1f));
            _categories = FormationUI.Rect("Categories", _root);
            _categories.anchorMin = new Vector2(0f, 1f);
            _categories.anchorMax = Vector2.one;
            _categories.offsetMin = new Vector2(12f, -89f);
            _categories.offsetMax = new Vector2(-12f, -49f);
            _status = _ui.Text("Status", _root, "", 13f, TextAlignmentOptions.Left,
                FormationUI.Muted);
            _status.rectTransform.anchorMin = new Vector2(0f, 1f);
            _status.rectTransform.anchorMax = Vector2.one;
            _status.rectTransform.offsetMin = new Vector2(16f, -117f);
            _status.rectTransform.offsetMax = new Vector2(-16f, -92f);
            _viewport = _ui.Panel("SettingsViewport", _root, Color.clear, false).rectTransform;
            FormationUI.Stretch(_viewport, new Vector2(12f, 122f), new Vector2(-12f, -120f));
            _viewport.gameObject.AddComponent<RectMask2D>();
            _scroll = _viewport.gameObject.AddComponent<WeaponHorizontalScroll>();
            _scroll.viewport = _viewport;
            _scroll.horizontal = true;
            _scroll.vertical = false;
            _scroll.movementType = ScrollRect.MovementType.Elastic;
            _scroll.elasticity = 0.1f;
            _scroll.inertia = true;
            _scroll.decelerationRate = 0.135f;
            _scroll.scrollSensitivity = 38f;
            // Copies deceleration and elasticity from the native list's scroll view when one
            // exists, replacing the fallback values set above.
            ScrollRect nativeScroll = _manager.UIManager.listSelectScreen
                .GetComponentInChildren<ScrollRect>(true);
            if (nativeScroll != null)
            {
                _scroll.decelerationRate = nativeScroll.decelerationRate;
                _scroll.elasticity = nativeScroll.elasticity;
            }
            _content = FormationUI.Rect("Pages", _viewport);
            _content.anchorMin = Vector2.zero;
            _content.anchorMax = Vector2.one;
            // Left pivot with full-stretch anchors: widening sizeDelta in ShowCategory extends the
            // content to the right, one viewport width per extra page.
            _content.pivot = new Vector2(0f, 0.5f);
            _scroll.content = _content;
            _previous = _ui.Button("PreviousPage", _root, "<", () => _scroll.Move(-1), null, 21f);
            FormationUI.Place((RectTransform)_previous.transform, 12f, 77f, 42f, 32f,
                Vector2.zero, Vector2.zero);
            _next = _ui.Button("NextPage", _root, ">", () => _scroll.Move(1), null, 21f);
            FormationUI.Place((RectTransform)_next.transform, -12f, 77f, 42f, 32f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
            _pageNumber = _ui.Text("PageNumber", _root, "", 13f, TextAlignmentOptions.Center,
                FormationUI.Muted);
            _pageNumber.rectTransform.anchorMin = Vector2.zero;
            _pageNumber.rectTransform.anchorMax = new Vector2(1f, 0f);
            _pageNumber.rectTransform.offsetMin = new Vector2(64f, 77f);
            _pageNumber.rectTransform.offsetMax = new Vector2(-64f, 109f);
            // RESET clears every override in the draft, so all rows fall back to defaults; nothing
            // is saved until a save button is pressed.
            _reset = _ui.Button("ResetWeapon", _root, "RESET", () =>
            {
                _draft.values.Clear();
                ShowCategory(_category);
            }, null, 14f);
            // REVERT copies the opening snapshot back and rebuilds the rows so their texts show
            // the restored values.
            _revert = _ui.Button("RevertWeapon", _root, "REVERT", () =>
            {
                _draft = _opening.Clone();
                ShowCategory(_category);
            }, null, 14f);
            _save = _ui.Button("SaveWeapon", _root, "SAVE WEAPON", Save,
                FormationUI.Accent, 15f);
            _companions = _ui.Button("SaveToCompanions", _root,
                "SAVE TO COMPANIONS", SaveToCompanions, FormationUI.Accent, 14f);
            _both = _ui.Button("SaveToBoth", _root, "SAVE TO BOTH", SaveToBoth,
                FormationUI.Accent, 14f);
            // Footer labels shrink down to size 10 instead of wrapping when LayoutFooter narrows
            // the buttons.
            foreach (Button button in new[] { _reset, _revert, _companions, _both, _save })
            {
                TMP_Text text = button.GetComponentInChildren<TMP_Text>();
                text.enableAutoSizing = true;
                text.fontSizeMin = 10f;
                text.fontSizeMax = text.fontSize;
                text.enableWordWrapping = false;
            }
            _note = _ui.Text("UnitSaveNote", _root,
                "Save the unit to keep your weapon settings.", 12f,
                TextAlignmentOptions.Left, FormationUI.Muted);
            _note.rectTransform.anchorMin = Vector2.zero;
            _note.rectTransform.anchorMax = new Vector2(1f, 0f);
            _note.rectTransform.offsetMin = new Vector2(16f, 4f);
            _note.rectTransform.offsetMax = new Vector2(-16f, 26f);
        }

        /// <summary>
        /// Places the footer buttons. Unless forced, it does nothing while the secondary button
        /// state is unchanged and the width moved by less than half a unit.
        /// </summary>
        private void LayoutFooter(bool force = false)
        {
            float width = _root.rect.width;
            bool secondary = _ability || _both.gameObject.activeSelf;
            if (!force && _footerSecondary == secondary &&
                Mathf.Abs(_footerWidth - width) < 0.5f) return;
            _footerWidth = width;
            _footerSecondary = secondary;
            // With a secondary button, widths scale with panel width: at width 324, gap is (324 -
            // 54) / 540 = 0.5, giving side 48, primary 84 and compare 90; from width 594 upward
            // gap clamps to 1.
            float gap = secondary ? Mathf.Clamp01((width - 54f) / 540f) : 1f;
            float side = 96f * gap, primary = 168f * gap, compare = 180f * gap;
            FormationUI.Place((RectTransform)_reset.transform, 12f, 31f, side, 34f, Vector2.zero, Vector2.zero);
            FormationUI.Place((RectTransform)_revert.transform, 22f + side, 31f, side, 34f, Vector2.zero, Vector2.zero);
            FormationUI.Place((RectTransform)_save.transform, -12f, 31f, primary, 34f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
            // Companions and both share one slot. Companions is active only for abilities and both
            // only for weapons, so at most one of them shows.
            FormationUI.Place((RectTransform)_companions.transform, -22f - primary, 31f, compare, 34f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
            FormationUI.Place((RectTransform)_both.transform, -22f - primary, 31f, compare, 34f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
        }

        /// <summary>
        /// Shows SAVE TO BOTH only for weapons when UnitWeaponBoth reports the same weapon in both
        /// hands; SetActive is called only when visibility changes.
        /// </summary>
        private void UpdateBothButton()
        {
            bool show = !_ability && UnitWeaponBoth.SameWeapons(_manager);
            if (_both.gameObject.activeSelf != show) _both.gameObject.SetActive(show);
            _both.interactable = show && _parameters.Count > 0;
        }

        /// <summary>
        /// Rebuilds the category strip from _groups, giving each button an equal share of the width
        /// through its anchors.
        /// </summary>
        private void BuildCategories()
        {
            // Destroying the buttons still leaves Unity's layout pass a chance
            // to run, so hide them first.
            foreach (Transform child in _categories)
            {
                // Each button is hidden before Destroy, which only takes effect later in the
                // frame.
                Component item = (Component)child;
                item.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(item.gameObject);
            }
            _categoryButtons.Clear();
            for (int index = 0; index < _groups.Length; index++)
            {
                WeaponCategory category = _groups[index];
                // Weapon tabs use the upper-case enum name; ability tabs take their names from the
                // spawner or ability catalog.
                string name = !_ability ? category.ToString().ToUpperInvariant() :
                    SpawnerAbilityRegistry.IsSpawner(_abilityWrapper?.prop)
                        ? SpawnerAbilityCatalog.CategoryName(category)
                        : UnitAbilityCatalog.CategoryName(category);
                Button button = _ui.Button(category.ToString(), _categories, name,
                    () => ShowCategory(category), null, 15f);
                TMP_Text text = button.GetComponentInChildren<TMP_Text>();
                text.enableAutoSizing = true; text.fontSizeMin = 12f; text.fontSizeMax = 15f;
                RectTransform rect = (RectTransform)button.transform;
                // With four groups, the button at index 1 spans anchors 0.25 to 0.5.
                rect.anchorMin = new Vector2((float)index / _groups.Length, 0f);
                rect.anchorMax = new Vector2((float)(index + 1) / _groups.Length, 1f);
                rect.offsetMin = new Vector2(3f, 2f);
                rect.offsetMax = new Vector2(-3f, -2f);
                _categoryButtons.Add(button);
            }
        }

        /// <summary>
        /// Rebuilds the rows for one category as side-by-side pages in the horizontal scroll and
        /// refreshes tab colors, page count and status. Ignored before Build and during a rebuild
        /// in progress.
        /// </summary>
        internal void ShowCategory(WeaponCategory category)
        {
            if (_root == null || _building) return;
            _building = true;
            try
            {
                _category = category;
                foreach (Transform child in _content)
                {
                    Component item = (Component)child;
                    item.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(item.gameObject);
                }
                _inputs.Clear();
                _inputKeys.Clear();
                // Parameters flagged InlineSoundPitch get no row of their own; SoundRow shows them
                // inside their sound row.
                WeaponParameter[] rows = _parameters.Where(parameter =>
                    parameter.Category == category && !parameter.InlineSoundPitch).ToArray();
                // Forces a layout pass so the viewport rect used for sizing below is current.
                Canvas.ForceUpdateCanvases();
                // Rows per page are floor((height + 8) / 102), clamped to 1..4. For height 300
                // that gives 3 rows of max(94, (300 - 16) / 3) = 94.67; for height 400, 4 rows of
                // 94.
                int perPage = Math.Max(1, Math.Min(4,
                    Mathf.FloorToInt((_viewport.rect.height + 8f) / 102f)));
                _rowHeight = Math.Max(94f, (_viewport.rect.height - (perPage - 1) * 8) / perPage);
                // Page count rounds up and is at least 1: ten rows at four per page make three
                // pages, and an empty category still gets one.
                _pageCount = Math.Max(1, (rows.Length + perPage - 1) / perPage);
                _content.sizeDelta = new Vector2((_pageCount - 1) * Math.Max(1f, _viewport.rect.width), 0f);
                _content.anchoredPosition = Vector2.zero;
                for (int page = 0; page < _pageCount; page++)
                {
                    RectTransform holder = FormationUI.Rect("Page" + (page + 1), _content);
                    holder.anchorMin = new Vector2((float)page / _pageCount, 0f);
                    holder.anchorMax = new Vector2((float)(page + 1) / _pageCount, 1f);
                    holder.offsetMin = new Vector2(4f, 0f);
                    holder.offsetMax = new Vector2(-4f, 0f);
                    RectTransform pageRows;
                    // Each page has its own vertical scroll linked to the horizontal scroll
                    // through Horizontal; CaptureForTest records each page's vertical position.
                    WeaponPageScroll rows2 = (WeaponPageScroll)_ui.Scroll("PageRows", holder, out pageRows, typeof(WeaponPageScroll));
                    rows2.Horizontal = _scroll;
                    FormationUI.Stretch((RectTransform)rows2.transform, default(Vector2), default(Vector2));
                    foreach (WeaponParameter parameter in rows.Skip(page * perPage).Take(perPage))
                        Row(pageRows, parameter);
                }
                for (int index = 0; index < _categoryButtons.Count; index++)
                    _categoryButtons[index].GetComponent<Image>().color =
                        _groups[index] == category ? FormationUI.Accent : FormationUI.Inset;
                // The horizontal scroll is told the page count after the content is built;
                // LateUpdate reads CurrentPage from it for the page label and arrow buttons.
                _scroll.SetPages(_pageCount);
                _rowsViewport = _viewport.rect.size;
                _rowsNeedRebuild = false;
                UpdateStatus();
            }
            finally
            {
                _building = false;
            }
        }

        /// <summary>
        /// Current value for a parameter: the draft override when present, otherwise the default.
        /// </summary>
        private WeaponSettingValue Chosen(WeaponParameter parameter) =>
            _draft.values.FirstOrDefault(value => value.key == parameter.Key) ??
            _defaults[parameter.Key];

        /// <summary>
        /// Replaces any override for the key and adds the new value only when its number or text
        /// differs from the default. Setting 5 on a parameter whose default is 5 therefore removes
        /// the override and lowers the custom settings count.
        /// </summary>
        private void Change(WeaponParameter parameter, WeaponSettingValue value)
        {
            _draft.values.RemoveAll(item => item.key == parameter.Key);
            WeaponSettingValue defaultValue = _defaults[parameter.Key];
            if (value.number != defaultValue.number || value.text != defaultValue.text)
                _draft.values.Add(value);
            UpdateStatus();
        }

        /// <summary>
        /// Builds one row: title, hint and default label, then a control chosen in this order: unit
        /// chooser, sound chooser, cycling button for toggles and choices, or an input field for
        /// numbers and text.
        /// </summary>
        private void Row(Transform parent, WeaponParameter parameter)
        {
            Image row = _ui.Panel(parameter.Label, parent, FormationUI.Surface, true);
            FormationUI.Height(row.rectTransform, _rowHeight);
            TMP_Text title = _ui.Text("Title", row.transform, parameter.Label, 19f);
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = Vector2.one;
            title.rectTransform.offsetMin = new Vector2(12f, -32f);
            title.rectTransform.offsetMax = new Vector2(-238f, -6f);
            TMP_Text help = _ui.Text("Hint", row.transform, parameter.Hint, 13f, TextAlignmentOptions.Left, FormationUI.Muted);
            help.enableWordWrapping = true;
            help.rectTransform.anchorMin = Vector2.zero;
            help.rectTransform.anchorMax = Vector2.one;
            help.rectTransform.offsetMin = new Vector2(12f, 27f);
            help.rectTransform.offsetMax = new Vector2(-238f, -34f);
            TMP_Text defaultLabel = _ui.Text("Default", row.transform,
                "Default: " + Format(parameter, _defaults[parameter.Key]), 11f,
                TextAlignmentOptions.Left, FormationUI.Muted);
            FormationUI.Place(defaultLabel.rectTransform, 12f, 5f, 330f, 18f,
                Vector2.zero, Vector2.zero);
            if (parameter.UnitChoice)
            {
                UnitRow(row.transform, parameter);
                return;
            }
            if (parameter.Sound)
            {
                SoundRow(row.transform, parameter, defaultLabel);
                return;
            }
            if (parameter.Kind == WeaponValueKind.Toggle || parameter.Kind == WeaponValueKind.Choice)
            {
                Button button = null;
                button = _ui.Button("Value", row.transform, Format(parameter, Chosen(parameter)), () =>
                {
                    float number = Chosen(parameter).number;
                    // A toggle flips between 0 and 1; a choice cycles, so with three choices the
                    // value 2 becomes (2 + 1) % 3 = 0.
                    number = parameter.Kind == WeaponValueKind.Toggle ?
                        (number == 0 ? 1 : 0) : ((int)number + 1) % parameter.Choices.Length;
                    Change(parameter, new WeaponSettingValue { key = parameter.Key, number = number });
                    button.GetComponentInChildren<TMP_Text>().text = Format(parameter, Chosen(parameter));
                }, null, 14f);
                FormationUI.Place((RectTransform)button.transform, -12f, -17f, 210f, 40f,
                    new Vector2(1f, 1f), new Vector2(1f, 1f));
                return;
            }
            TMP_InputField input = null;
            input = _ui.Number("Value", row.transform, text =>
            {
                if (_building) return;
                WeaponSettingValue value = new WeaponSettingValue { key = parameter.Key };
                // Text must be empty, or at most 256 characters with exactly two non-blank parts
                // around one '/': "A/B" is accepted, while "A" and "A/B/C" are rejected.
                if (parameter.Kind == WeaponValueKind.Text)
                {
                    value.text = (text ?? "").Trim();
                    string[] sound = value.text.Split(new[] { '/' });
                    if (value.text.Length > 256 || value.text.Length > 0 && (sound.Length != 2 ||
                        sound.Any(string.IsNullOrWhiteSpace)))
                    {
                        _status.text = "Use a sound name as Category/Effect, or leave it empty.";
                        // On rejected input, the field is reset to the stored value so the row
                        // never shows text that is not in the draft.
                        input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
                        return;
                    }
                }
                else if (!parameter.TryNumber(text, out value.number))
                {
                    _status.text = "Enter a valid " + (parameter.Integer ? "whole number" : "number") +
                        " for " + parameter.Label + ".";
                    input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
                    return;
                }
                Change(parameter, value);
            }, _nativeStat?.m_InputField);
            input.contentType = parameter.Kind == WeaponValueKind.Text ? TMP_InputField.ContentType.Standard :
                TMP_InputField.ContentType.DecimalNumber;
            input.textComponent.fontSize = parameter.Kind == WeaponValueKind.Text ? 13f : 21f;
            input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
            FormationUI.Place((RectTransform)input.transform, -48f, -17f, 138f, 40f,
                new Vector2(1f, 1f), new Vector2(1f, 1f));
            _inputs.Add(input);
            _inputKeys.Add(parameter.Key, input);
            // Adds WeaponStatFocus to the row and passes it the FormationUI, the native stat cell
            // and this row's input field.
            row.gameObject.AddComponent<WeaponStatFocus>().Setup(_ui, _nativeStat, input);
            // Only plain numbers get step buttons; text fields have only the row reset.
            if (parameter.Kind == WeaponValueKind.Number)
            {
                foreach (int direction in new[] { -1, 1 })
                {
                    var step = _ui.Button(direction < 0 ? "Minus" : "Plus", row.transform,
                        direction < 0 ? "-" : "+", () =>
                    {
                        // The result is clamped to the parameter range, and a non-finite result
                        // becomes 0 before clamping, so stepping an "Unlimited" value yields the
                        // clamped 0 rather than infinity.
                        float number = Chosen(parameter).number + direction * parameter.Step;
                        if (!FormationMember.Finite(number)) number = 0;
                        number = Mathf.Clamp(number, parameter.Min, parameter.Max);
                        Change(parameter, new WeaponSettingValue { key = parameter.Key, number = number });
                        input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
                    }, null, 19f);
                    FormationUI.Place((RectTransform)step.transform, direction < 0 ? -192 : -12, -17f,
                        30f, 40f, new Vector2(1f, 1f), new Vector2(1f, 1f));
                    TMP_Text stepText = step.GetComponentInChildren<TMP_Text>();
                    FormationUI.Stretch(stepText.rectTransform, default(Vector2), default(Vector2));
                    stepText.overflowMode = TextOverflowModes.Overflow;
                }
            }
            // Stores a copy of the default, which Change then removes as an override, and rewrites
            // the field text.
            Button reset = _ui.Button("ResetValue", row.transform, "RESET", () =>
            {
                Change(parameter, _defaults[parameter.Key].Clone());
                input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
            }, null, 11f);
            FormationUI.Place((RectTransform)reset.transform, -12f, 6f, 60f, 23f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
        }

        /// <summary>
        /// Sound row: a button that opens the sound picker, whose choice arrives later through
        /// PickSound. When the sound has a pitch parameter, a small pitch field with step buttons
        /// is added beside RESET.
        /// </summary>
        private void SoundRow(
            Transform row, WeaponParameter parameter, TMP_Text defaultLabel)
        {
            Button chooser = _ui.Button("ChooseSound", row, WeaponSoundNames.Display(
                Chosen(parameter).text), () =>
            {
                // Open returning false leaves the draft unchanged and only reports the problem in
                // the status line.
                if (!UnitWeaponSoundPicker.Open(this, _manager, parameter, Chosen(parameter).text))
                    _status.text = "The sound list is unavailable. Try opening the weapon settings again.";
            }, null, 14f);
            TMP_Text name = chooser.GetComponentInChildren<TMP_Text>();
            name.enableWordWrapping = false; name.overflowMode = TextOverflowModes.Ellipsis;
            FormationUI.Place((RectTransform)chooser.transform, -12f, -17f, 210f, 40f,
                Vector2.one, Vector2.one);
            // The pitch row is the parameter whose key equals this sound's SoundPitchKey; it is
            // one of the rows that ShowCategory skipped.
            WeaponParameter pitch = _parameters.FirstOrDefault(item => item.Key == parameter.SoundPitchKey);
            TMP_InputField input = null;
            if (pitch != null)
            {
                // The default label is narrowed to end before the pitch controls, and cut off with
                // an ellipsis instead of overlapping them.
                defaultLabel.rectTransform.anchorMax = new Vector2(1f, 0f);
                defaultLabel.rectTransform.offsetMax = new Vector2(-239f, 23f);
                defaultLabel.enableWordWrapping = false;
                defaultLabel.overflowMode = TextOverflowModes.Ellipsis;
                FormationUI.Place(_ui.Text("PitchLabel", row, "PITCH", 10f,
                    TextAlignmentOptions.Left, FormationUI.Muted).rectTransform,
                    -191f, 6f, 42f, 23f, new Vector2(1f, 0f), new Vector2(1f, 0f));
                input = _ui.Number("Pitch", row, text =>
                {
                    if (_building) return;
                    if (pitch.TryNumber(text, out float value))
                        Change(pitch, new WeaponSettingValue { key = pitch.Key, number = value });
                    else _status.text = "Pitch must be between 0.1 and 3. One keeps the native pitch.";
                    // The field is rewritten with the stored pitch after both valid and invalid
                    // input, so it always shows the formatted value in the draft.
                    input.SetTextWithoutNotify(Format(pitch, Chosen(pitch)));
                }, _nativeStat?.m_InputField);
                input.textComponent.fontSize = 14f;
                FormationUI.Stretch(input.textViewport, new Vector2(4f, 2f), new Vector2(-4f, -2f));
                FormationUI.Place((RectTransform)input.transform, -103f, 6f, 60f, 23f,
                    new Vector2(1f, 0f), new Vector2(1f, 0f));
                input.SetTextWithoutNotify(Format(pitch, Chosen(pitch)));
                _inputs.Add(input); _inputKeys.Add(pitch.Key, input);
                foreach (int direction in new[] { -1, 1 })
                {
                    Button step = _ui.Button(direction < 0 ? "PitchMinus" : "PitchPlus", row,
                        direction < 0 ? "-" : "+", () =>
                    {
                        // Pitch steps clamp to the pitch range but have no non-finite check,
                        // unlike the number row steps.
                        float number = Mathf.Clamp(Chosen(pitch).number + direction * pitch.Step, pitch.Min, pitch.Max);
                        Change(pitch, new WeaponSettingValue { key = pitch.Key, number = number });
                        input.SetTextWithoutNotify(Format(pitch, Chosen(pitch)));
                    }, null, 14f);
                    FormationUI.Place((RectTransform)step.transform, direction < 0 ? -167 : -80, 6f, 20f, 23f,
                        new Vector2(1f, 0f), new Vector2(1f, 0f));
                    FormationUI.Stretch(step.GetComponentInChildren<TMP_Text>().rectTransform,
                        default(Vector2), default(Vector2));
                }
            }
            // Resets the sound and, when present, its pitch, updating both the button label and
            // the pitch field.
            Button reset = _ui.Button("ResetValue", row, "RESET", () =>
            {
                Change(parameter, _defaults[parameter.Key].Clone());
                name.text = WeaponSoundNames.Display(Chosen(parameter).text);
                if (pitch == null) return;
                Change(pitch, _defaults[pitch.Key].Clone());
                input.SetTextWithoutNotify(Format(pitch, Chosen(pitch)));
            }, null, 11f);
            FormationUI.Place((RectTransform)reset.transform, -12f, 6f, 60f, 23f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
        }

        /// <summary>
        /// Spawn-unit row: the button opens the unit list, whose choice arrives later through
        /// PickSpawnUnit; RESET restores the default unit.
        /// </summary>
        private void UnitRow(Transform row, WeaponParameter parameter)
        {
            var choose = _ui.Button("ChooseSpawnUnit", row, Format(parameter,
                Chosen(parameter)), () =>
                {
                    if (!SpawnerAbilityEditor.TryOpen(this, _manager, parameter))
                        _status.text = "Could not open the unit list. Try again.";
                }, null, 14f);
            FormationUI.Place((RectTransform)choose.transform, -12f, -17f, 210f, 40f,
                new Vector2(1f, 1f), new Vector2(1f, 1f));
            TMP_Text label = choose.GetComponentInChildren<TMP_Text>();
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            Button reset = _ui.Button("ResetSpawnUnit", row, "RESET", () =>
            {
                Change(parameter, _defaults[parameter.Key].Clone());
                label.text = Format(parameter, Chosen(parameter));
            }, null, 11f);
            FormationUI.Place((RectTransform)reset.transform, -12f, 5f, 60f, 23f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
        }

        /// <summary>
        /// Stores a unit chosen in the unit list as encoded text and copies the draft into the
        /// bookmark, so the choice survives the trip back to this page. Rows are marked stale
        /// because their labels still show the old unit.
        /// </summary>
        internal void PickSpawnUnit(WeaponParameter parameter, DatabaseID unit,
            TestBookmark bookmark)
        {
            Change(parameter, new WeaponSettingValue { key = parameter.Key,
                text = SpawnerAbilitySettings.EncodeUnit(unit) });
            bookmark.Draft = _draft.Clone();
            _rowsNeedRebuild = true;
        }

        /// <summary>
        /// Same as PickSpawnUnit for sound paths; a null path is stored as empty text.
        /// </summary>
        internal void PickSound(WeaponParameter parameter, string path, TestBookmark bookmark)
        {
            Change(parameter, new WeaponSettingValue { key = parameter.Key, text = path ?? "" });
            bookmark.Draft = _draft.Clone();
            _rowsNeedRebuild = true;
        }

        /// <summary>
        /// Turns a value into display text according to the parameter type: unit name, raw text,
        /// ON/OFF, a spaced choice name, or a number.
        /// </summary>
        private static string Format(WeaponParameter parameter, WeaponSettingValue value)
        {
            if (parameter.UnitChoice)
            {
                DatabaseID reference = SpawnerAbilitySettings.DecodeUnit(value.text);
                // A decoded unit ID of 0 shows the empty choice; an ID with no blueprint in the
                // content database shows the stored text as missing.
                if (reference.m_ID == 0) return "NONE  ·  CHOOSE UNIT";
                UnitBlueprint blueprint = ContentDatabase.Instance()?.GetUnitBlueprint(reference);
                return blueprint != null ? UnitFormationEditor.UnitName(blueprint) : "Missing unit (" + value.text + ")";
            }
            if (parameter.Kind == WeaponValueKind.Text)
                return value.text ?? "";
            if (parameter.Kind == WeaponValueKind.Toggle)
                return value.number != 0 ? "ON" : "OFF";
            // The index is clamped into the choice list, underscores become spaces and a space is
            // inserted between a lower-case and an upper-case letter, so "LongRange" shows as
            // "Long Range".
            if (parameter.Kind == WeaponValueKind.Choice)
                return Regex.Replace(parameter.Choices[Mathf.Clamp((int)value.number,
                    0, parameter.Choices.Length - 1)].Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");
            // Positive infinity shows as "Unlimited"; other numbers use up to three decimals with
            // invariant culture, so 1.23456 shows as "1.235" and 2 as "2".
            return float.IsPositiveInfinity(value.number) ? "Unlimited" :
                value.number.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal TestBookmark CaptureForTest()
        {
            // A specialist test can be launched from anywhere in the unit
            // editor. Only bookmark weapon settings that are actually the
            // active page; otherwise Page 2 would reopen over the whole editor.
            if (_root == null || !_root.gameObject.activeInHierarchy || _draft == null)
                return null;
            // The bookmark records which data, objects and hand or ability index the draft belongs
            // to, so CanResume can check them after the test.
            TestBookmark bookmark = new TestBookmark
            {
                Data = _editorData, Asset = _asset, Projectile = _projectileAsset,
                Right = _right, Ability = _ability,
                AbilityData = _abilityData, AbilityIndex = _abilityIndex,
                AbilityWrapper = _abilityWrapper,
                Category = _category, Page = _scroll.CurrentPage,
                Vertical = _content.GetComponentsInChildren<WeaponPageScroll>()
                    .Select(scroll => scroll.verticalNormalizedPosition).ToArray()
            };
            // For a focused field, the key and caret positions are stored and editing is ended
            // before the draft is copied.
            foreach (KeyValuePair<string, TMP_InputField> item in _inputKeys)
            {
                if (!item.Value.isFocused) continue;
                bookmark.FocusKey = item.Key; bookmark.Anchor = item.Value.selectionStringAnchorPosition;
                bookmark.Focus = item.Value.selectionStringFocusPosition;
                item.Value.DeactivateInputField();
            }
            bookmark.Draft = _draft.Clone(); bookmark.Opening = _opening.Clone();
            return bookmark;
        }

        /// <summary>
        /// A bookmark is resumable only if the editor data object is unchanged and the same prop,
        /// plus for weapons the same projectile, is still equipped in the recorded hand or ability
        /// slot.
        /// </summary>
        internal bool CanResume(TestBookmark bookmark)
        {
            if (bookmark == null || _manager == null) return false;
            if (bookmark.Ability)
                return bookmark.AbilityData == UnitAbilityData.ForEditor(_manager) &&
                    UnitAbilityRuntime.Equipped(_manager).ElementAtOrDefault(bookmark.AbilityIndex) ==
                        bookmark.AbilityWrapper && bookmark.AbilityWrapper?.prop?.gameObject == bookmark.Asset;
            return bookmark.Data == UnitWeaponData.ForEditor(_manager) &&
                _manager.GetEquipedWeapon(bookmark.Right)?.prop?.gameObject == bookmark.Asset &&
                _manager.GetProjectile(_manager.GetEquipedWeapon(bookmark.Right))?.gameObject ==
                    bookmark.Projectile;
        }

        /// <summary>
        /// Restores the page after a test. The draft and opening are set first, then the native
        /// page is reopened with _resumingTest set, so Bind or BindAbility treat it as the same
        /// binding and keep those drafts.
        /// </summary>
        internal bool ResumeAfterTest(TestBookmark bookmark)
        {
            if (!CanResume(bookmark)) return false;
            _resumedFrame = Time.frameCount;
            _draft = bookmark.Draft.Clone();
            _opening = bookmark.Opening.Clone();
            _resumingTest = true;
            try
            {
                if (bookmark.Ability)
                {
                    _manager.UIManager.NavigateToPage("EQUIPEDCLOTHING");
                    _manager.UIManager.SetupEquipedAbility(bookmark.AbilityWrapper);
                }
                else _manager.UIManager.ClickedUnitEditorWeaponSlot(bookmark.Right);
            }
            finally { _resumingTest = false; }
            // The tab switch and forced layout come before the checks below so the viewport size
            // reflects the reopened page.
            _page.SwitchTab(1);
            Canvas.ForceUpdateCanvases();
            // Rows are rebuilt only if the category differs, a picker marked them stale, or the
            // viewport size changed since they were built.
            if (_category != bookmark.Category || _rowsNeedRebuild || (_viewport.rect.size -
                _rowsViewport).sqrMagnitude > 1f)
                ShowCategory(bookmark.Category);
            _scroll.JumpTo(bookmark.Page);
            WeaponPageScroll[] vertical = _content.GetComponentsInChildren<WeaponPageScroll>();
            // Vertical positions are restored by page index and only for pages that exist both now
            // and in the bookmark.
            for (int index = 0; index < Math.Min(vertical.Length, bookmark.Vertical.Length); index++)
            {
                vertical[index].StopMovement();
                vertical[index].verticalNormalizedPosition = bookmark.Vertical[index];
            }
            return true;
        }

        /// <summary>
        /// Returns the input that had focus when the bookmark was taken, or null if there was none
        /// or its row is no longer built.
        /// </summary>
        internal TMP_InputField ResumeInput(TestBookmark bookmark)
        {
            if (bookmark == null || bookmark.FocusKey == null ||
                !_inputKeys.TryGetValue(bookmark.FocusKey, out TMP_InputField input)) return null;
            return input;
        }

        /// <summary>
        /// True only while the same ability data object is in use and the same wrapper and prop are
        /// still at the bound index.
        /// </summary>
        private bool AbilityStillEquipped() => _abilityData == UnitAbilityData.ForEditor(_manager) &&
            UnitAbilityRuntime.Equipped(_manager).ElementAtOrDefault(_abilityIndex) ==
            _abilityWrapper && _abilityWrapper?.prop?.gameObject == _asset;

        /// <summary>
        /// Writes the ability draft to added companions that have this ability, then saves it for
        /// the lead unit; reports and stops if the ability changed, the save failed or no companion
        /// matched.
        /// </summary>
        private void SaveToCompanions()
        {
            if (!_ability) return;
            foreach (TMP_InputField input in _inputs)
                if (input != null && input.isFocused) input.DeactivateInputField();
            if (!AbilityStillEquipped())
            {
                _status.text = "The equipped ability changed. Open its settings again.";
                return;
            }
            WeaponSlotSettings slot = _draft.Clone();
            // Normalize a spawner recipe the same way Save does so a companion
            // without a local override receives the recipe's base unit. Other
            // specialists keep the normal full clone.
            if (SpawnerAbilityRegistry.IsSpawner(_abilityWrapper.prop))
            {
                if (!SpawnerAbilitySettings.HasRecipe(slot))
                    slot.values.Add(new WeaponSettingValue { key =
                        "a:spawner/unit", text = "" });
                slot = SpawnerAbilitySettings.FromSlot(slot, null).ToSlot(SpawnerAbilityRegistry.AbilityId);
            }
            if (!FormationAbilityOverrides.TrySave(UnitFormationData.ForEditor(_manager),
                slot, out int changed, out _))
            {
                _status.text = "Could not save companion ability settings. Try opening the settings again.";
                return;
            }
            if (changed == 0)
            {
                _status.text = "No added companions have this ability.";
                return;
            }
            // The lead unit is respawned only when the normalized slot differs from what is
            // already stored; otherwise the formation editor is refreshed instead.
            bool changedLead = !slot.SameValues(UnitAbilityData.ForEditor(_manager)
                .At(_abilityIndex, UnitAbilityData.Id(_abilityWrapper.prop.gameObject)));
            _draft = slot;
            SaveCore(changedLead);
            if (!changedLead) UnitFormationEditor.Find(_manager)?.Refresh();
            _status.text = "Ability saved to " + changed + (changed == 1 ?
                " companion." : " companions.") + " Save the unit when finished.";
        }

        /// <summary>
        /// Saves the current draft for the bound weapon or ability and respawns the unit.
        /// </summary>
        internal void Save() => SaveCore(true);

        /// <summary>
        /// Writes the weapon draft to both hands through UnitWeaponBoth; on failure the button
        /// visibility is rechecked, since the hands may no longer match.
        /// </summary>
        private void SaveToBoth()
        {
            if (_ability) return;
            foreach (TMP_InputField input in _inputs)
                if (input != null && input.isFocused) input.DeactivateInputField();
            if (!UnitWeaponBoth.TrySave(_manager, _right, _asset, _projectileAsset, _draft))
            {
                _status.text = "Both hands must still have the same weapon. Open its settings again.";
                UpdateBothButton();
                return;
            }
            _opening = _draft.Clone();
            // RespawnUnit is not public, so it is called through reflection.
            AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(_manager, null);
            _status.text = "Weapon settings saved to both hands. Save the unit when finished.";
        }

        /// <summary>
        /// Stores the draft for the bound ability index or weapon hand and resets the opening
        /// snapshot to it. Weapon saves always respawn; ability saves respawn only when asked.
        /// Nothing is stored if the bound item is no longer equipped.
        /// </summary>
        private void SaveCore(bool respawn)
        {
            foreach (TMP_InputField input in _inputs)
                if (input != null && input.isFocused) input.DeactivateInputField();
            if (_ability)
            {
                if (!AbilityStillEquipped())
                {
                    _status.text = "The equipped ability changed. Open its settings again.";
                    return;
                }
                // Spawner drafts are replaced by what SaveEditor returns before being stored.
                if (SpawnerAbilityRegistry.IsSpawner(_abilityWrapper.prop))
                    _draft = SpawnerAbilityData.SaveEditor(_abilityWrapper, _draft);
                _abilityData.Put(_abilityIndex, _draft);
                _opening = _draft.Clone();
                if (respawn) AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(_manager, null);
                _status.text = "Ability settings saved. Save the unit when finished.";
                return;
            }
            UnitEditorManager.EquipedWeaponWrapper now = _manager.GetEquipedWeapon(_right);
            if (now?.prop?.gameObject != _asset)
            {
                _status.text = "The equipped weapon changed. Open its settings again.";
                return;
            }
            UnitWeaponSettings data = UnitWeaponData.ForEditor(_manager);
            // A copy is stored so later edits to the draft do not change the saved settings before
            // the next save.
            if (_right) data.right = _draft.Clone(); else data.left = _draft.Clone();
            _opening = _draft.Clone();
            AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(_manager, null);
            _status.text = "Weapon settings saved. Save the unit when finished.";
        }

        /// <summary>
        /// Shows which slot is edited and how many overrides the draft holds, for example "RIGHT
        /// WEAPON  ·  3 CUSTOM SETTINGS". An empty "a:spawner/unit" entry, as added by
        /// SaveToCompanions, is not counted.
        /// </summary>
        private void UpdateStatus()
        {
            _status.text = _ability && _parameters.Count == 0 ?
                "This ability has no supported numeric settings. Its normal behavior is preserved." :
                (_ability ? "ABILITY " + (_abilityIndex + 1) :
                (_right ? "RIGHT" : "LEFT") + " WEAPON") + "  ·  " +
                _draft.values.Count(value => value.key != "a:spawner/unit" ||
                    !string.IsNullOrEmpty(value.text)) + " CUSTOM SETTINGS";
        }

        /// <summary>
        /// The back action returns to the unit page only while the panel is visible, no input field
        /// is being typed in, and not on the frame a test resume happened.
        /// </summary>
        private void Update()
        {
            if (_resumedFrame != Time.frameCount && _root != null && _root.gameObject.activeInHierarchy &&
                PlayerActions.Instance.m_back.WasPressed &&
                !_inputs.Any(input => input != null && input.isFocused))
                _page.BackToUnitPage();
        }

        /// <summary>
        /// Each frame while visible: for weapons it rebinds when the equipped weapon, projectile or
        /// a projectile choice changed, then it updates the footer, page sizes and the page label
        /// and arrows.
        /// </summary>
        void LateUpdate()
        {
            if (_root == null || !_root.gameObject.activeInHierarchy || _draft == null) return;
            if (!_ability)
            {
                UnitEditorManager.EquipedWeaponWrapper weapon = _manager.GetEquipedWeapon(_right);
                // With no weapon prop in this hand, only the footer is refreshed; the stale rows
                // stay until a weapon returns.
                if (weapon?.prop == null) { UpdateBothButton(); LayoutFooter(); return; }
                GameObject projectile = _manager.GetProjectile(weapon)?.gameObject;
                if (_choosingProjectile ||
                    weapon.prop.gameObject != _asset || projectile != _projectileAsset)
                {
                    Bind(weapon);
                    return;
                }
            }
            UpdateBothButton();
            LayoutFooter();
            _scroll.ResizePages();
            int current = _scroll.CurrentPage;
            _pageNumber.text = "PAGE " + (current + 1) + " / " + _pageCount + "   ·   DRAG OR SCROLL LEFT / RIGHT";
            _previous.interactable = current > 0;
            _next.interactable = current < _pageCount - 1;
        }

        // Plain bookmark for the native specialist test round-trip.
        internal sealed class TestBookmark
        {
            /// <summary>
            /// Data, Asset, Projectile, Right and the ability fields identify the binding that
            /// CanResume checks against the editor's current state.
            /// </summary>
            internal UnitWeaponSettings Data;
            internal UnitAbilitySettings AbilityData;
            internal UnitEditorManager.EquipedSpecialAbility AbilityWrapper;
            internal bool Ability;
            internal int AbilityIndex;
            internal GameObject Asset, Projectile;
            internal WeaponSlotSettings Draft, Opening;
            internal bool Right;
            internal WeaponCategory Category;
            /// <summary>
            /// Page is the horizontal page index; Anchor and Focus are the caret positions of the
            /// field named by FocusKey.
            /// </summary>
            internal int Page, Anchor, Focus;
            /// <summary>
            /// One normalized vertical position per page, in the order the page scrolls appear
            /// under the content.
            /// </summary>
            internal float[] Vertical;
            internal string FocusKey;
        }
    }
}
