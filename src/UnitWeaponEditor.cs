/*
 * Builds and runs a paged settings panel inside the unit editor's equipped-item page for the
 * weapon in one hand or for an equipped special ability. Setup is the entry point. It decides
 * whether the item gets this panel, attaches one editor component per page, and calls Bind or
 * BindAbility, which load the item's parameter catalogue, its defaults and a working draft.
 * ShowBound then builds the UI, and ShowCategory lays the rows out as horizontal pages. Edits
 * change only the draft, through Change; the save actions copy it into the editor data and respawn
 * the unit. CaptureForTest and ResumeAfterTest carry the draft, category, page and scroll
 * positions across a test run.
 */
namespace Tabs.PersistentHealth.Mod {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using GamepadUI.StateManager.Core;
    using HarmonyLib;
    using Landfall.TABS;
    using Landfall.TABS.UnitEditor;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// One component lives on each equipped-item page. _draft holds the edits being made, _opening
    /// is the snapshot that UNDO restores, and _defaults holds the catalogue's values from bind
    /// time. Every row reads and writes through these three.
    /// </summary>
    internal sealed class UnitWeaponEditor : MonoBehaviour {
        /// <summary>
        /// Every editor created by Setup is kept here so the static PreviewBinding can reach it.
        /// Destroyed components compare equal to null in Unity, which is how they get pruned.
        /// </summary>
        private static readonly List<UnitWeaponEditor> Live = new List<UnitWeaponEditor>();
        private UnitEditorEquipedClothing _page;
        private UnitEditorManager _manager;
        private RectTransform _root;
        private RectTransform _categories;
        private RectTransform _viewport;
        private RectTransform _content;
        private FormationUI _ui;
        /// <summary>
        /// The draft stores only values that differ from _defaults, because Change drops any value
        /// equal to its baseline. _opening is refreshed on every successful save.
        /// </summary>
        private WeaponSlotSettings _draft;
        private WeaponSlotSettings _opening;
        private List<WeaponParameter> _parameters;
        /// <summary>
        /// Keyed by parameter key and built with ToDictionary, so the catalogue must not yield
        /// duplicate keys. Chosen falls back to this map when the draft has no override.
        /// </summary>
        private Dictionary<string, WeaponSettingValue> _defaults;
        private UnitEditorStatCell _nativeStat;
        private WeaponCategory[] _groups;
        private WeaponCategory _category;
        private WeaponHorizontalScroll _scroll;
        private readonly List<Button> _categoryButtons = new List<Button>();
        private readonly List<TMP_InputField> _inputs = new List<TMP_InputField>();
        private readonly Dictionary<string, TMP_InputField> _inputKeys = new Dictionary<string, TMP_InputField>();
        private TMP_Text _status, _pageNumber;
        private Button _previous, _next, _save, _projectile, _companions, _both, _reset, _revert;
        /// <summary>
        /// _building blocks a re-entrant ShowCategory. It also makes input callbacks ignore events
        /// fired while rows are being created and filled.
        /// </summary>
        private bool _right, _building;
        private GameObject _asset, _projectileAsset;
        private float _rowHeight = 86f;
        /// <summary>
        /// _resumedFrame records the frame in which ResumeAfterTest ran, so Update ignores a Back
        /// press in that same frame. _pageCount is the page count of the category now shown.
        /// </summary>
        private int _pageCount, _resumedFrame = -1;
        private UnitWeaponSettings _editorData;
        /// <summary>
        /// _boundRight and _boundAbility record what the current draft was built for.
        /// _choosingProjectile stays set while the projectile list is open, so the next Bind keeps
        /// the draft. _resumingTest is set while the page is set up again after a test or preview.
        /// </summary>
        private bool _boundRight, _choosingProjectile, _resumingTest;
        private bool _ability, _boundAbility;
        private int _abilityIndex;
        private UnitAbilitySettings _abilityData;
        private UnitEditorManager.EquipedSpecialAbility _abilityWrapper;
        private TMP_Text _heading, _note;
        /// <summary>
        /// LayoutFooter caches the width and the secondary-button state here. It skips relayout
        /// unless the width moves by half a unit or more, or the secondary state flips.
        /// </summary>
        private float _footerWidth = -1;
        /// <summary>
        /// _rowsNeedRebuild is set after a sound or unit pick, so a resume rebuilds the rows and
        /// shows the new labels. _rowsViewport is the viewport size the current rows were laid out
        /// for.
        /// </summary>
        private bool _rowsNeedRebuild;
        private Vector2 _rowsViewport;
        private bool _footerSecondary;
        /// <summary>
        /// A page whose rows were not created yet. Rows is the page's row container, and Parameters
        /// are the rows it still needs.
        /// </summary>
        private sealed class PendingPage {
            internal int Index;
            internal Transform Rows;
            internal WeaponParameter[] Parameters;
        }

        private readonly List<PendingPage> _pendingPages = new List<PendingPage>();

        internal int VisibleCategoryCount { get { return _groups == null ? 0 : _groups.Length; } }
        internal int ParameterCount { get { return _parameters == null ? 0 : _parameters.Count; } }
        /// <summary>
        /// A snapshot taken before a test run. CanResume compares the data, asset, projectile and
        /// wrapper references by identity. Page and Vertical restore the scroll positions, and
        /// FocusKey with Anchor and Focus restore the selection of the input that had focus.
        /// </summary>
        internal sealed class TestBookmark {
            internal UnitWeaponSettings Data;
            internal UnitAbilitySettings AbilityData;
            internal UnitEditorManager.EquipedSpecialAbility AbilityWrapper;
            internal bool Ability;
            internal int AbilityIndex;
            internal GameObject Asset, Projectile;
            internal WeaponSlotSettings Draft, Opening;
            internal bool Right;
            internal WeaponCategory Category;
            internal int Page, Anchor, Focus;
            internal float[] Vertical;
            internal string FocusKey;
        }

        /// <summary>
        /// With before set, it only ends the color-wheel preview of pages whose prop is spawned.
        /// Otherwise it runs the page's Setup again on the current equipped wrapper, with
        /// _resumingTest set, so Bind or BindAbility keep the draft. It does nothing during a unit
        /// test and skips editors of another manager, inactive pages and pages outside the
        /// manager's UI.
        /// </summary>
        internal static void PreviewBinding(UnitEditorManager manager, bool before) {
            if (manager?.UIManager == null || UnitEditorManager.isTestingUnit) return;
            Live.RemoveAll(item => item == null);
            // Iterating a copy keeps the loop valid if Live changes while a page is set up.
            foreach (var editor in Live.ToArray()) {
                if (editor._manager != manager || editor._page == null ||
                    editor._page.State != GamepadUI.StateManager.Core.UIState.ACTIVE ||
                    !editor.transform.IsChildOf(manager.UIManager.transform)) continue;
                // The page keeps its equipped wrapper in a private field, read here by reflection.
                var wrapper = AccessTools.Field(typeof(UnitEditorEquipedClothing), "wrapper")
                    .GetValue(editor._page) as UnitEditorManager.EquipedWrapper;
                if (before) {
                    if (wrapper?.spawnedProp != null)
                        (AccessTools.Field(typeof(UnitEditorEquipedClothing), "colorWheel")
                            .GetValue(editor._page) as UnitEditorColorWheel)?.OnColorPreviewExit();
                    continue;
                }
                // A weapon wrapper whose prop is no longer spawned is replaced by the manager's
                // current weapon for the same hand. Other wrappers are used as they are.
                UnitEditorManager.EquipedWrapper equipped = wrapper is UnitEditorManager.EquipedWeaponWrapper
                    ? (wrapper.spawnedProp == null ? manager.GetEquipedWeapon((wrapper as UnitEditorManager.EquipedWeaponWrapper).isRightHanded) : wrapper)
                    : wrapper;
                if (equipped?.spawnedProp == null) continue;
                // The previous flag value is restored in finally, even if Setup throws, so a
                // nested call cannot leave it set.
                bool wasResuming = editor._resumingTest; editor._resumingTest = true;
                try { editor._page.Setup(equipped); }
                finally { editor._resumingTest = wasResuming; }
            }
        }

        /// <summary>
        /// Shows the first tab only for non-ability items. Items that are neither weapons nor
        /// abilities hide this panel and get only the name editor. Weapons and abilities get an
        /// editor component, created and registered on first use, bound to the item.
        /// </summary>
        internal static void Setup(UnitEditorEquipedClothing page, UnitEditorManager.EquipedWrapper equipped) {
            var editor = page.GetComponent<UnitWeaponEditor>();
            var tabs = AccessTools.Field(typeof(TabbedUIComponent), "TABS").GetValue(page) as TabbedUIPage[];
            if (tabs != null && tabs.Length > 0) {
                bool ability = equipped is UnitEditorManager.EquipedSpecialAbility;
                tabs[0].toggleTab.gameObject.SetActive(!ability);
                var dot = tabs[0].toggleTab.transform.parent.Find("Dot");
                if (dot != null) dot.gameObject.SetActive(!ability);
            }
            if (!(equipped is UnitEditorManager.EquipedWeaponWrapper) && !(equipped is UnitEditorManager.EquipedSpecialAbility)) {
                if (editor?._root != null) editor._root.gameObject.SetActive(false);
                UnitItemNameEditor.Setup(page, equipped);
                return;
            }
            if (editor == null) { editor = page.gameObject.AddComponent<UnitWeaponEditor>(); Live.Add(editor); }
            editor._page = page;
            // The manager is looked up again on every call rather than kept from an earlier one.
            editor._manager = EditorManagerLookup.Find();
            editor._ability = equipped is UnitEditorManager.EquipedSpecialAbility;
            var weapon = equipped as UnitEditorManager.EquipedWeaponWrapper;
            if (weapon != null) {
                editor._right = weapon.isRightHanded;
                editor.Bind(weapon);
            } else {
                // For abilities, the tab bar and its content are switched on and tab 1 is opened
                // directly, because the first tab was hidden above.
                foreach (var field in new[] { "TABSParent", "TABSContentParent" })
                    (AccessTools.Field(typeof(UnitEditorEquipedClothing), field)
                        .GetValue(page) as GameObject)?.SetActive(true);
                editor.BindAbility((UnitEditorManager.EquipedSpecialAbility)equipped);
                page.SwitchTab(1, true, true);
            }
            // The name editor is set up after binding, so name changes reach a draft that already
            // exists.
            UnitItemNameEditor.Setup(page, equipped);
        }
        /// <summary>
        /// Writing the name into both the draft and the snapshot means UNDO, which copies _opening,
        /// does not undo a rename.
        /// </summary>
        internal void NameChanged(string name) {
            if (_draft != null) _draft.customName = name;
            if (_opening != null) _opening.customName = name;
        }

        /// <summary>
        /// Resume keeps the previous draft when the same hand, weapon asset and data object are
        /// still bound. It also needs a test resume, an open projectile choice or a changed
        /// projectile. For example, if a new projectile is picked, LateUpdate sees the change and
        /// calls Bind; the draft survives, and Stamp drops its "p:" values if the projectile no
        /// longer matches.
        /// </summary>
        private void Bind(UnitEditorManager.EquipedWeaponWrapper weapon) {
            if (_manager == null || weapon?.prop == null) return;
            var data = UnitWeaponData.ForEditor(_manager);
            GameObject projectile = WeaponShotAssets.Resolve(weapon.prop.gameObject, _manager.GetProjectile(weapon)?.gameObject);
            bool resume = !_boundAbility && _draft != null && _boundRight == _right && weapon.prop.gameObject == _asset &&
                ReferenceEquals(_editorData, data) && (_resumingTest || _choosingProjectile || projectile != _projectileAsset);
            // Fast path for returning from a test with nothing changed: the built rows are reused
            // unless a pick marked them for rebuild.
            if (_resumingTest && resume && projectile == _projectileAsset && _parameters != null && _root != null) {
                _choosingProjectile = false;
                ShowBound(!_rowsNeedRebuild);
                return;
            }
            var previousDraft = _draft;
            var previousOpening = _opening;
            _editorData = data;
            _boundRight = _right; _choosingProjectile = false;
            _boundAbility = false;
            _asset = weapon.prop.gameObject; _projectileAsset = projectile;
            _parameters = UnitWeaponCatalog.Build(_asset, _projectileAsset, true);
            // The defaults are a snapshot of each parameter's value at bind time, and every
            // override is measured against them.
            _defaults = _parameters.ToDictionary(p => p.Key, p => p.Value());
            var saved = _right ? UnitWeaponData.ForEditor(_manager).right : UnitWeaponData.ForEditor(_manager).left;
            // The draft comes from the previous draft when resuming, else from this hand's saved
            // slot if it matches the weapon's id, else from an empty slot.
            _draft = resume ? previousDraft.Clone() : saved?.Matches(UnitWeaponData.Id(_asset)) == true ? saved.Clone() : new WeaponSlotSettings();
            DatabaseID weaponId = UnitWeaponData.Id(_asset), projectileId = UnitWeaponData.Id(_projectileAsset);
            // MatchesProjectile must run before the ids are overwritten, or it would always match.
            // Values whose keys are not in the new catalogue are removed too, so Chosen and Change
            // never look up a missing default.
            void Stamp(WeaponSlotSettings slot) {
                if (!slot.MatchesProjectile(projectileId))
                    slot.values.RemoveAll(value => value.key.StartsWith("p:", StringComparison.Ordinal));
                slot.weaponMod = weaponId.m_modID;
                slot.weaponId = weaponId.m_ID;
                slot.projectileMod = projectileId.m_modID;
                slot.projectileId = projectileId.m_ID;
                slot.values.RemoveAll(value => !_defaults.ContainsKey(value.key));
            }
            Stamp(_draft);
            // On resume the earlier snapshot is kept, so UNDO still returns to the state from
            // before the test.
            _opening = resume && previousOpening != null ? previousOpening.Clone() : _draft.Clone();
            Stamp(_opening);
            ShowBound();
        }
        /// <summary>
        /// The ability is found by its position in the equipped list, and an ability that is not
        /// equipped is ignored. Resume happens only during a test resume with the same data object
        /// and the same wrapper.
        /// </summary>
        private void BindAbility(UnitEditorManager.EquipedSpecialAbility ability) {
            if (_manager == null || ability?.prop == null) return;
            var data = UnitAbilityData.ForEditor(_manager);
            int index = UnitAbilityRuntime.Equipped(_manager).IndexOf(ability);
            if (index < 0) return;
            bool resume = _boundAbility && _resumingTest && ReferenceEquals(data, _abilityData) && ReferenceEquals(ability, _abilityWrapper);
            // This mirrors Bind's fast path: same asset, already built, so only the status is
            // refreshed unless a pick marked the rows as stale.
            if (resume && _asset == ability.prop.gameObject && _parameters != null && _root != null) { ShowBound(!_rowsNeedRebuild); return; }
            var previousDraft = _draft; var previousOpening = _opening;
            _asset = ability.prop.gameObject; _projectileAsset = null; _abilityIndex = index; _abilityWrapper = ability;
            _abilityData = data; _boundAbility = true;
            _parameters = UnitAbilityCatalog.Build(_asset);
            _defaults = _parameters.ToDictionary(p => p.Key, p => p.Value());
            var id = UnitAbilityData.Id(_asset);
            // Spawner abilities take their slot from the spawner data. Other abilities use the
            // stored slot for this index and id, or an empty one.
            _draft = resume ? previousDraft.Clone()
                : SpawnerAbilityRegistry.IsSpawner(ability.prop) ? SpawnerAbilityData.EditorSlot(_manager, ability)
                : data.At(index, id)?.Clone() ?? new WeaponSlotSettings();
            // Unlike weapons there is no projectile to check, so only the ids are stamped and
            // unknown keys removed.
            _draft.weaponMod = id.m_modID; _draft.weaponId = id.m_ID;
            _draft.values.RemoveAll(value => !_defaults.ContainsKey(value.key));
            _opening = resume ? previousOpening.Clone() : _draft.Clone();
            // A spawner ability opens on the Projectiles category when it is bound fresh.
            if (!resume && SpawnerAbilityRegistry.IsSpawner(ability.prop)) _category = WeaponCategory.Projectiles;
            ShowBound();
        }

        /// <summary>
        /// With reuseRows set, the existing rows stay and only the status line is refreshed.
        /// Otherwise the category list and the rows are rebuilt from _parameters.
        /// </summary>
        private void ShowBound(bool reuseRows = false) {
            if (_root == null) Build();
            // Build leaves _root null when the page has fewer than two tabs, and then nothing is
            // shown.
            if (_root == null) return;
            // The page's own projectile stat is hidden every time the panel is shown, not only
            // when it is first built.
            if (AccessTools.Field(typeof(UnitEditorEquipedClothing), "ProjectileStat").GetValue(_page) is GameObject nativeProjectileStat)
                nativeProjectileStat.SetActive(false);
            _root.gameObject.SetActive(true);
            _root.name = _ability ? "BetterTracingAbilityStats" : "BetterTracingWeaponStats";
            _heading.text = _ability ? "ABILITY SETTINGS" : "WEAPON SETTINGS";
            _note.text = "Save the unit to keep your " + (_ability ? "ability" : "weapon") + " settings.";
            _save.GetComponentInChildren<TMP_Text>().text = _ability ? "SAVE ABILITY" : "SAVE WEAPON";
            // With an empty catalogue the save buttons stay visible but cannot be used.
            _save.interactable = _parameters.Count > 0;
            _companions.gameObject.SetActive(_ability);
            _companions.interactable = _parameters.Count > 0;
            UpdateBothButton();
            LayoutFooter(true);
            if (!reuseRows) {
                // Categories come in enum order, and only those with at least one parameter
                // appear. Spawner abilities use a fixed list from their catalogue instead.
                _groups = Enum.GetValues(typeof(WeaponCategory)).Cast<WeaponCategory>()
                    .Where(category => _parameters.Any(parameter => parameter.Category == category)).ToArray();
                if (_ability && SpawnerAbilityRegistry.IsSpawner(_abilityWrapper?.prop))
                    _groups = SpawnerAbilityCatalog.Categories;
                BuildCategories();
                // The previous category is kept when it is still available. Otherwise the first
                // one is used, or the enum default when there are no groups.
                if (!_groups.Contains(_category)) _category = _groups.FirstOrDefault();
                ShowCategory(_category);
            } else UpdateStatus();
            // The projectile button appears only for weapons that contain a RangeWeapon, counting
            // inactive children.
            _projectile.gameObject.SetActive(!_ability && _asset.GetComponentInChildren<RangeWeapon>(true) != null);
        }

        /// <summary>
        /// Builds the panel once, under the second tab's submenu, borrowing the page's font, first
        /// sliced sprite and UI sounds. It needs _manager to be set, because it reads the native
        /// stats cell and list screen through it.
        /// </summary>
        private void Build() {
            var tabSet = AccessTools.Field(typeof(TabbedUIComponent), "TABS").GetValue(_page) as TabbedUIPage[];
            if (tabSet == null || tabSet.Length < 2 || tabSet[1].tabSubMenu == null) return;
            var parent = tabSet[1].tabSubMenu.transform;
            var font = _page.GetComponentInChildren<TMP_Text>(true);
            var background = _page.GetComponentsInChildren<Image>(true).FirstOrDefault(i => i.sprite != null && i.type == Image.Type.Sliced);
            _ui = new FormationUI(font, background?.sprite, _page.GetComponentInChildren<UISounds>(true));
            _nativeStat = _manager.UIManager.StatsPage.statsCell?.GetComponent<UnitEditorStatCell>();
            if (AccessTools.Field(typeof(UnitEditorEquipedClothing), "ProjectileStat").GetValue(_page) is GameObject nativeProjectileStat)
                nativeProjectileStat.SetActive(false);
            _root = _ui.Panel("BetterTracingWeaponStats", parent, new Color(.115f, .115f, .16f, 1), true).rectTransform;
            FormationUI.Stretch(_root, new Vector2(0, 28), new Vector2(-8, 0));
            _heading = _ui.Text("WeaponHeading", _root, "WEAPON SETTINGS", 17, TextAlignmentOptions.Left); _heading.characterSpacing = 3;
            FormationUI.Place(_heading.rectTransform, 16, -12, 280, 30);
            // The choosing flag is set before the list opens, so the rebind that follows a
            // projectile pick keeps the draft.
            _projectile = _ui.Button("ChooseProjectile", _root, "PROJECTILE  >", () => {
                var current = _manager.GetEquipedWeapon(_right);
                _choosingProjectile = true;
                _manager.UIManager.listSelectScreen.SetWeapon(current);
                _manager.UIManager.ShowProjectiles();
            }, fontSize: 14);
            FormationUI.Place(_projectile.transform, -16, -10, 155, 32, new Vector2(1, 1), new Vector2(1, 1));
            _categories = FormationUI.Rect("Categories", _root);
            _categories.anchorMin = new Vector2(0, 1); _categories.anchorMax = Vector2.one;
            _categories.offsetMin = new Vector2(12, -89); _categories.offsetMax = new Vector2(-12, -49);
            _status = _ui.Text("Status", _root, "", 13, TextAlignmentOptions.Left, FormationUI.Muted);
            _status.rectTransform.anchorMin = new Vector2(0, 1); _status.rectTransform.anchorMax = Vector2.one;
            _status.rectTransform.offsetMin = new Vector2(16, -117); _status.rectTransform.offsetMax = new Vector2(-16, -92);
            _viewport = _ui.Panel("SettingsViewport", _root, Color.clear, false).rectTransform;
            // The viewport leaves 122 units at the bottom for paging and the footer, and 120 at
            // the top for the heading, categories and status.
            FormationUI.Stretch(_viewport, new Vector2(12, 122), new Vector2(-12, -120));
            _viewport.gameObject.AddComponent<RectMask2D>();
            // A horizontal scroller moves between pages. It copies deceleration and elasticity
            // from the native list screen when one is found.
            _scroll = _viewport.gameObject.AddComponent<WeaponHorizontalScroll>();
            _scroll.viewport = _viewport; _scroll.horizontal = true; _scroll.vertical = false;
            _scroll.movementType = ScrollRect.MovementType.Elastic; _scroll.elasticity = 0.1f; _scroll.inertia = true;
            _scroll.decelerationRate = 0.135f; _scroll.scrollSensitivity = 38;
            var nativePages = _manager.UIManager.listSelectScreen.GetComponentInChildren<ScrollRect>(true);
            if (nativePages != null) {
                _scroll.decelerationRate = nativePages.decelerationRate;
                _scroll.elasticity = nativePages.elasticity;
            }
            _content = FormationUI.Rect("Pages", _viewport);
            // The left pivot makes anchoredPosition zero show the first page.
            _content.anchorMin = Vector2.zero; _content.anchorMax = Vector2.one; _content.pivot = new Vector2(0, .5f);
            _scroll.content = _content;
            _previous = _ui.Button("PreviousPage", _root, "<", () => _scroll.Move(-1), fontSize: 21);
            FormationUI.Place(_previous.transform, 12, 77, 42, 32, Vector2.zero, Vector2.zero);
            _next = _ui.Button("NextPage", _root, ">", () => _scroll.Move(1), fontSize: 21);
            FormationUI.Place(_next.transform, -12, 77, 42, 32, new Vector2(1, 0), new Vector2(1, 0));
            _pageNumber = _ui.Text("PageNumber", _root, "", 13, TextAlignmentOptions.Center, FormationUI.Muted);
            _pageNumber.rectTransform.anchorMin = Vector2.zero; _pageNumber.rectTransform.anchorMax = new Vector2(1, 0);
            _pageNumber.rectTransform.offsetMin = new Vector2(64, 77); _pageNumber.rectTransform.offsetMax = new Vector2(-64, 109);
            // RESET drops every override, so all rows show their defaults. UNDO restores the
            // snapshot. Both rebuild the current category so the inputs show the new values, and
            // neither one saves.
            _reset = _ui.Button("ResetWeapon", _root, "RESET", () => { _draft.values.Clear(); ShowCategory(_category); }, fontSize: 14);
            _revert = _ui.Button("RevertWeapon", _root, "UNDO", () => { _draft = _opening.Clone(); ShowCategory(_category); }, fontSize: 14);
            _save = _ui.Button("SaveWeapon", _root, "SAVE WEAPON", Save, FormationUI.Accent, 15);
            _companions = _ui.Button("SaveToCompanions", _root, "SAVE TO COMPANIONS", SaveToCompanions, FormationUI.Accent, 14);
            _both = _ui.Button("SaveToBoth", _root, "SAVE TO BOTH", SaveToBoth, FormationUI.Accent, 14);
            foreach (var button in new[] { _reset, _revert, _companions, _both, _save }) {
                var text = button.GetComponentInChildren<TMP_Text>();
                // All weapon actions must remain fully readable, including the longest companion action.
                text.enableAutoSizing = true; text.fontSizeMin = 10; text.fontSizeMax = text.fontSize; text.enableWordWrapping = false;
            }
            _note = _ui.Text("UnitSaveNote", _root, "Save the unit to keep your weapon settings.", 12, TextAlignmentOptions.Left, FormationUI.Muted);
            _note.rectTransform.anchorMin = Vector2.zero; _note.rectTransform.anchorMax = new Vector2(1, 0);
            _note.rectTransform.offsetMin = new Vector2(16, 4); _note.rectTransform.offsetMax = new Vector2(-16, 26);
        }

        /// <summary>
        /// In secondary mode the buttons shrink with the width: scale = clamp01((width − 54) /
        /// 540). A width of 594 gives 1. A width of 324 gives 0.5, so RESET becomes 48 wide and
        /// SAVE 84 wide. Companions and Both share one slot, and only one of them is shown, since
        /// one is for abilities and the other for weapons.
        /// </summary>
        private void LayoutFooter(bool force = false) {
            float width = _root.rect.width;
            bool secondary = _ability || _both.gameObject.activeSelf;
            if (!force && _footerSecondary == secondary && Mathf.Abs(_footerWidth - width) < .5f) return;
            _footerWidth = width;
            _footerSecondary = secondary;
            float scale = secondary ? Mathf.Clamp01((width - 54) / 540f) : 1;
            FormationUI.Place(_reset.transform, 12, 31, 96 * scale, 34, Vector2.zero, Vector2.zero);
            FormationUI.Place(_revert.transform, 22 + 96 * scale, 31, 96 * scale, 34, Vector2.zero, Vector2.zero);
            FormationUI.Place(_save.transform, -12, 31, 168 * scale, 34, new Vector2(1, 0), new Vector2(1, 0));
            FormationUI.Place(_companions.transform, -22 - 168 * scale, 31, 180 * scale, 34, new Vector2(1, 0), new Vector2(1, 0));
            FormationUI.Place(_both.transform, -22 - 168 * scale, 31, 180 * scale, 34, new Vector2(1, 0), new Vector2(1, 0));
        }
        /// <summary>
        /// Both hands can share a save only for weapons, and only when UnitWeaponBoth reports that
        /// they are the same. The active state changes only when it differs, so a call each frame
        /// does no needless work.
        /// </summary>
        private void UpdateBothButton() {
            bool show = !_ability && UnitWeaponBoth.SameWeapons(_manager);
            if (_both.gameObject.activeSelf != show) _both.gameObject.SetActive(show);
            _both.interactable = show && _parameters.Count > 0;
        }

        /// <summary>
        /// Old buttons are deactivated before Destroy, because Destroy takes effect at the end of
        /// the frame and they would otherwise still show this frame. Each button gets an equal
        /// share of the width: with 4 groups, button 1 spans 0.25 to 0.5.
        /// </summary>
        private void BuildCategories() {
            foreach (Transform child in _categories) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            _categoryButtons.Clear();
            for (int i = 0; i < _groups.Length; i++) {
                var category = _groups[i];
                // Labels come from the spawner or ability catalogue names, or for weapons from the
                // upper-cased enum name.
                var button = _ui.Button(category.ToString(), _categories,
                    _ability ? (SpawnerAbilityRegistry.IsSpawner(_abilityWrapper?.prop) ? SpawnerAbilityCatalog.CategoryName(category) : UnitAbilityCatalog.CategoryName(category)) : category.ToString().ToUpperInvariant(),
                    () => ShowCategory(category), fontSize: 15);
                var text = button.GetComponentInChildren<TMP_Text>();
                text.enableAutoSizing = true; text.fontSizeMin = 12; text.fontSizeMax = 15;
                var rect = (RectTransform)button.transform;
                rect.anchorMin = new Vector2(i / (float)_groups.Length, 0);
                rect.anchorMax = new Vector2((i + 1) / (float)_groups.Length, 1);
                rect.offsetMin = new Vector2(3, 2); rect.offsetMax = new Vector2(-3, -2);
                _categoryButtons.Add(button);
            }
        }

        /// <summary>
        /// Clears and rebuilds every page of the category. Rows are split into pages that fit the
        /// viewport, the first two pages are filled now and the rest are queued.
        /// </summary>
        internal void ShowCategory(WeaponCategory category) {
            if (_root == null || _building) return;
            _building = true;
            try {
            _category = category;
            foreach (Transform child in _content) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            _inputs.Clear();
            _inputKeys.Clear();
            // Inline sound controls are left out as rows of their own, because SoundRow draws them
            // inside their sound's row.
            var parameters = _parameters.Where(parameter => parameter.Category == category && !parameter.InlineSoundControl).ToList();
            // Each projectilesPerShot row is moved right after the numberOfObjects row with the
            // same prefix. For example, the key "x/numberOfObjects" loses its last 15 characters,
            // giving "x/", which becomes "x/projectilesPerShot".
            foreach (var projectilesPerAttack in parameters.Where(parameter => parameter.Key.EndsWith("/numberOfObjects", StringComparison.Ordinal)).ToArray()) {
                string shotKey = projectilesPerAttack.Key.Substring(0, projectilesPerAttack.Key.Length - "numberOfObjects".Length) + "projectilesPerShot";
                var projectilesPerShot = parameters.Find(parameter => parameter.Key == shotKey);
                if (projectilesPerShot != null) {
                    parameters.Remove(projectilesPerShot);
                    parameters.Insert(parameters.IndexOf(projectilesPerAttack) + 1, projectilesPerShot);
                }
            }
            var rows = parameters.ToArray();
            // Forcing a canvas update makes the viewport rect current before it is measured.
            Canvas.ForceUpdateCanvases();
            // For a height of 420: floor(428 / 102) = 4 rows, each max(94, (420 − 24) / 4) = 99
            // tall. For a height of 250: 2 rows of 121. For a height of 90: the floor gives 0,
            // raised to 1, and the row height is 94. No more than 4 rows fit on a page.
            int rowsPerPage = Math.Max(1, Math.Min(4, Mathf.FloorToInt((_viewport.rect.height + 8) / 102)));
            _rowHeight = Math.Max(94, (_viewport.rect.height - (rowsPerPage - 1) * 8) / rowsPerPage);
            // Ceiling division: 9 rows at 4 per page give 3 pages, and zero rows still give one
            // empty page.
            _pageCount = Math.Max(1, (rows.Length + rowsPerPage - 1) / rowsPerPage);
            // The content stretches to the viewport, so sizeDelta adds (pages − 1) viewport
            // widths, and each page's anchors give it an equal share.
            _content.sizeDelta = new Vector2((_pageCount - 1) * Math.Max(1, _viewport.rect.width), 0);
            _content.anchoredPosition = Vector2.zero;
            _pendingPages.Clear();
            for (int page = 0; page < _pageCount; page++) {
                var pageRect = FormationUI.Rect("Page" + (page + 1), _content);
                pageRect.anchorMin = new Vector2(page / (float)_pageCount, 0); pageRect.anchorMax = new Vector2((page + 1) / (float)_pageCount, 1);
                pageRect.offsetMin = new Vector2(4, 0); pageRect.offsetMax = new Vector2(-4, 0);
                var scroll = (WeaponPageScroll)_ui.Scroll("PageRows", pageRect, out var rowsRoot, typeof(WeaponPageScroll));
                scroll.Horizontal = _scroll;
                FormationUI.Stretch(scroll.transform as RectTransform);
                var pageRows = rows.Skip(page * rowsPerPage).Take(rowsPerPage).ToArray();
                // Only pages 0 and 1 are filled now. The others are queued and filled one per
                // LateUpdate by BuildPendingPage, nearest to the current page first.
                if (page < 2) {
                    foreach (var parameter in pageRows) Row(rowsRoot, parameter);
                } else {
                    _pendingPages.Add(new PendingPage { Index = page, Rows = rowsRoot, Parameters = pageRows });
                }
            }
            // Highlighting by index needs _categoryButtons to be built from the same _groups
            // array.
            for (int i = 0; i < _categoryButtons.Count; i++) _categoryButtons[i].GetComponent<Image>().color = _groups[i] == category ? FormationUI.Accent : FormationUI.Inset;
            _scroll.SetPages(_pageCount);
            // The viewport size is stored so ResumeAfterTest can tell whether the layout changed
            // since the rows were built.
            _rowsViewport = _viewport.rect.size;
            _rowsNeedRebuild = false;
            UpdateStatus();
            } finally { _building = false; }
        }
        /// <summary>
        /// The page leaves the queue before its rows are built. _building is restored to its
        /// previous value rather than cleared, so a call inside ShowCategory keeps that guard.
        /// </summary>
        private void BuildPage(PendingPage page) {
            _pendingPages.Remove(page);
            if (page.Rows == null) return;
            bool wasBuilding = _building;
            _building = true;
            try { foreach (var parameter in page.Parameters) Row(page.Rows, parameter); }
            finally { _building = wasBuilding; }
        }
        /// <summary>
        /// Fills the queued page nearest the current page, with ties going to the earlier entry.
        /// With current page 5 and pages 2, 4 and 7 queued, page 4 is built. Nothing is filled
        /// while a rebuild is running.
        /// </summary>
        private void BuildPendingPage() {
            if (_pendingPages.Count == 0 || _building) return;
            int current = _scroll != null ? _scroll.CurrentPage : 0;
            PendingPage next = null;
            foreach (var page in _pendingPages) {
                if (next == null || Math.Abs(page.Index - current) < Math.Abs(next.Index - current)) next = page;
            }
            BuildPage(next);
        }
        /// <summary>
        /// Fills every queued page, so all page scroll views exist before scroll positions are
        /// captured or restored.
        /// </summary>
        private void BuildAllPages() { while (_pendingPages.Count > 0) BuildPage(_pendingPages[0]); }
        /// <summary>
        /// Returns the override when there is one, else the default. The key must be in _defaults,
        /// or the dictionary indexer throws.
        /// </summary>
        private WeaponSettingValue Chosen(WeaponParameter parameter) { return _draft.values.FirstOrDefault(v => v.key == parameter.Key) ?? _defaults[parameter.Key]; }
        /// <summary>
        /// Replaces any override for the key, and adds the new value only if its number or text
        /// differs from the baseline. Setting a value back to its default therefore removes the
        /// override and lowers the custom count.
        /// </summary>
        private void Change(WeaponParameter parameter, WeaponSettingValue value) {
            _draft.values.RemoveAll(item => item.key == parameter.Key);
            var baseline = _defaults[parameter.Key];
            if (value.number != baseline.number || value.text != baseline.text) _draft.values.Add(value);
            UpdateStatus();
            if (!_ability && WeaponMagazineRules.IsMagazine(parameter.Key)) SetUpMagazine(parameter.Key, value.number);
        }

        /// <summary>
        /// WeaponMagazineRules returns the keys it changed in the draft. Only those with a row
        /// built now get their shown text refreshed. When something changed and the magazine is
        /// above 1, the status line explains the timing it produced.
        /// </summary>
        private void SetUpMagazine(string magazineKey, float magazine) {
            var changed = WeaponMagazineRules.Apply(_draft, _defaults, magazineKey, magazine);
            foreach (var key in changed) {
                var chosen = _parameters.FirstOrDefault(item => item.Key == key);
                if (chosen != null && _inputKeys.TryGetValue(key, out var changedInput) && changedInput != null)
                    changedInput.SetTextWithoutNotify(Format(chosen, Chosen(chosen)));
            }
            if (changed.Count == 0 || magazine <= 1) { UpdateStatus(); return; }
            string prefix = WeaponMagazineRules.Prefix(magazineKey);
            var interval = _parameters.FirstOrDefault(item => item.Key == prefix + "internalCooldown");
            var reload = _parameters.FirstOrDefault(item => item.Key == prefix + "reloadTime");
            // The explanation needs both the cooldown and the reload parameter under the
            // magazine's key prefix, or the status line is left as it is.
            if (interval != null && reload != null)
                _status.text = "Magazine " + Format(_parameters.First(item => item.Key == magazineKey),
                    new WeaponSettingValue { key = magazineKey, number = magazine }) + ": shots " + Format(interval, Chosen(interval)) +
                    " s apart, then a " + Format(reload, Chosen(reload)) + " s reload. Change Attack cooldown and Reload time to tune it.";
        }

        /// <summary>
        /// Each row has a title, a hint and a default line, then one of four controls: a unit
        /// picker, a sound picker, a cycling button for toggles and choices, or a text or number
        /// field.
        /// </summary>
        private void Row(Transform parent, WeaponParameter parameter) {
            var row = _ui.Panel(parameter.Label, parent, FormationUI.Surface, true);
            FormationUI.Height(row.rectTransform, _rowHeight);
            var title = _ui.Text("Title", row.transform, parameter.Label, 19, TextAlignmentOptions.Left);
            title.rectTransform.anchorMin = new Vector2(0, 1); title.rectTransform.anchorMax = Vector2.one;
            title.rectTransform.offsetMin = new Vector2(12, -32); title.rectTransform.offsetMax = new Vector2(-238, -6);
            var hint = _ui.Text("Hint", row.transform, parameter.Hint, 13, TextAlignmentOptions.Left, FormationUI.Muted);
            hint.enableWordWrapping = true; hint.rectTransform.anchorMin = Vector2.zero; hint.rectTransform.anchorMax = Vector2.one;
            hint.rectTransform.offsetMin = new Vector2(12, 27); hint.rectTransform.offsetMax = new Vector2(-238, -34);
            var defaults = _ui.Text("Default", row.transform, "Default: " + Format(parameter, _defaults[parameter.Key]), 11, TextAlignmentOptions.Left, FormationUI.Muted);
            FormationUI.Place(defaults.rectTransform, 12, 5, 330, 18, Vector2.zero, Vector2.zero);
            if (parameter.UnitChoice) { UnitRow(row.transform, parameter); return; }
            if (parameter.Sound) { SoundRow(row.transform, parameter, defaults); return; }
            if (parameter.Kind == WeaponValueKind.Toggle || parameter.Kind == WeaponValueKind.Choice) {
                Button selector = null;
                selector = _ui.Button("Value", row.transform, Format(parameter, Chosen(parameter)), () => {
                    float next = Chosen(parameter).number;
                    // A toggle flips between 0 and 1. A choice advances by one and wraps: with 3
                    // choices, index 2 goes to 0.
                    next = parameter.Kind == WeaponValueKind.Toggle ? (next == 0 ? 1 : 0) : ((int)next + 1) % parameter.Choices.Length;
                    Change(parameter, new WeaponSettingValue { key = parameter.Key, number = next });
                    selector.GetComponentInChildren<TMP_Text>().text = Format(parameter, Chosen(parameter));
                }, fontSize: 14);
                FormationUI.Place(selector.transform, -12, -17, 210, 40, new Vector2(1, 1), new Vector2(1, 1));
                return;
            }
            TMP_InputField input = null;
            // The field callback checks the text and either stores it through Change or restores
            // the shown value. Changes fired while rows are being built are ignored.
            input = _ui.Number("Value", row.transform, text => {
                if (_building) return;
                var chosen = new WeaponSettingValue { key = parameter.Key };
                if (parameter.Kind == WeaponValueKind.Text) {
                    chosen.text = (text ?? "").Trim();
                    string[] parts = chosen.text.Split('/');
                    // Empty text is accepted. Otherwise the text must be at most 256 characters
                    // with exactly one slash and non-blank text on both sides: "A/B" passes,
                    // "A/B/C" and "A/" fail.
                    if (chosen.text.Length > 256 || (chosen.text.Length > 0 && (parts.Length != 2 || parts.Any(string.IsNullOrWhiteSpace)))) {
                        _status.text = "Use a sound name as Category/Effect, or leave it empty.";
                        input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
                        return;
                    }
                }
                else if (!parameter.TryNumber(text, out chosen.number)) {
                    _status.text = "Enter a valid " + (parameter.Integer ? "whole number" : "number") + " for " + parameter.Label + ".";
                    input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
                    return;
                }
                Change(parameter, chosen);
            }, _nativeStat?.m_InputField);
            input.contentType = parameter.Kind == WeaponValueKind.Text ? TMP_InputField.ContentType.Standard : TMP_InputField.ContentType.DecimalNumber;
            input.textComponent.fontSize = parameter.Kind == WeaponValueKind.Text ? 13 : 21;
            input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
            FormationUI.Place(input.transform, -48, -17, 138, 40, new Vector2(1, 1), new Vector2(1, 1));
            _inputs.Add(input);
            // Dictionary.Add throws on a repeated key, so each key may have only one field among
            // the rows built.
            _inputKeys.Add(parameter.Key, input);
            row.gameObject.AddComponent<WeaponStatFocus>().Setup(_ui, _nativeStat, input);
            // Only Number parameters get minus and plus buttons. Text fields do not.
            if (parameter.Kind == WeaponValueKind.Number) foreach (int direction in new[] { -1, 1 }) {
                var step = _ui.Button(direction < 0 ? "Minus" : "Plus", row.transform, direction < 0 ? "-" : "+", () => {
                    float next = Chosen(parameter).number + direction * parameter.Step;
                    // When the sum fails FormationMember.Finite, for example stepping from an
                    // "Unlimited" infinite value, it becomes 0 before being clamped to the
                    // parameter's range.
                    if (!FormationMember.Finite(next)) next = 0;
                    next = Mathf.Clamp(next, parameter.Min, parameter.Max);
                    Change(parameter, new WeaponSettingValue { key = parameter.Key, number = next });
                    input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
                }, fontSize: 19);
                FormationUI.Place(step.transform, direction < 0 ? -192 : -12, -17, 30, 40, new Vector2(1, 1), new Vector2(1, 1));
                var lbl = step.GetComponentInChildren<TMP_Text>();
                FormationUI.Stretch(lbl.rectTransform);
                lbl.overflowMode = TextOverflowModes.Overflow;
            }
            // Passing the default makes Change drop the override completely, instead of storing a
            // copy of the default.
            var reset = _ui.Button("ResetValue", row.transform, "RESET", () => {
                Change(parameter, _defaults[parameter.Key].Clone());
                input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
            }, fontSize: 11);
            FormationUI.Place(reset.transform, -12, 6, 60, 23, new Vector2(1, 0), new Vector2(1, 0));
        }
        /// <summary>
        /// Draws the sound picker with optional volume and pitch fields for the same sound. The
        /// row's RESET restores all three.
        /// </summary>
        private void SoundRow(Transform row, WeaponParameter parameter, TMP_Text defaultText) {
            var selector = _ui.Button("ChooseSound", row, WeaponSoundNames.Display(Chosen(parameter).text), () => {
                if (!UnitWeaponSoundPicker.Open(this, _manager, parameter, Chosen(parameter).text))
                    _status.text = "The sound list is unavailable. Try opening the weapon settings again.";
            }, fontSize: 14);
            var label = selector.GetComponentInChildren<TMP_Text>();
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            FormationUI.Place(selector.transform, -12, -7, 210, 30, Vector2.one, Vector2.one);
            var pitch = _parameters.FirstOrDefault(item => item.Key == parameter.SoundPitchKey);
            var volume = _parameters.FirstOrDefault(item => item.Key == parameter.SoundVolumeKey);
            // When there are companion fields, the default line is kept short and cut with an
            // ellipsis so it does not run under them.
            if (pitch != null || volume != null) {
                defaultText.rectTransform.anchorMax = new Vector2(1, 0);
                defaultText.rectTransform.offsetMax = new Vector2(-239, 23);
                defaultText.enableWordWrapping = false;
                defaultText.overflowMode = TextOverflowModes.Ellipsis;
            }
            TMP_InputField volumeInput = SoundControl(row, volume, "Volume", 32);
            TMP_InputField pitchInput = SoundControl(row, pitch, "Pitch", 6);
            var reset = _ui.Button("ResetValue", row, "RESET", () => {
                Change(parameter, _defaults[parameter.Key].Clone());
                label.text = WeaponSoundNames.Display(Chosen(parameter).text);
                foreach (var companion in new[] { volume, pitch }) if (companion != null) Change(companion, _defaults[companion.Key].Clone());
                if (volumeInput != null) volumeInput.SetTextWithoutNotify(Format(volume, Chosen(volume)));
                if (pitchInput != null) pitchInput.SetTextWithoutNotify(Format(pitch, Chosen(pitch)));
            }, fontSize: 11);
            FormationUI.Place(reset.transform, -12, 6, 60, 23, new Vector2(1, 0), new Vector2(1, 0));
        }
        /// <summary>
        /// Returns null and draws nothing when the parameter does not exist. The callback always
        /// rewrites the field with the stored value, so valid input shows in canonical form and
        /// invalid input is reverted.
        /// </summary>
        private TMP_InputField SoundControl(Transform row, WeaponParameter parameter, string title, float y) {
            if (parameter == null) return null;
            var label = _ui.Text(title + "Label", row, title.ToUpperInvariant(), 10, TextAlignmentOptions.Left, FormationUI.Muted);
            FormationUI.Place(label.rectTransform, -191, y, title == "Volume" ? 60 : 42, 23, new Vector2(1, 0), new Vector2(1, 0));
            label.enableWordWrapping = false;
            TMP_InputField input = null;
            input = _ui.Number(title, row, text => {
                if (_building) return;
                if (parameter.TryNumber(text, out float value)) Change(parameter, new WeaponSettingValue { key = parameter.Key, number = value });
                else _status.text = title == "Pitch"
                    ? "Pitch must be between 0.1 and 3. One keeps the native pitch."
                    : "Volume must be between 0 and 10. Zero mutes this sound; one keeps the original volume.";
                input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
            }, _nativeStat?.m_InputField);
            input.textComponent.fontSize = 14;
            FormationUI.Stretch(input.textViewport, new Vector2(4, 2), new Vector2(-4, -2));
            FormationUI.Place(input.transform, -103, y, 60, 23, new Vector2(1, 0), new Vector2(1, 0));
            input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
            _inputs.Add(input); _inputKeys.Add(parameter.Key, input);
            foreach (int direction in new[] { -1, 1 }) {
                var step = _ui.Button(title + (direction < 0 ? "Minus" : "Plus"), row, direction < 0 ? "-" : "+", () => {
                    // Unlike the main number rows, this step clamps without a finiteness check.
                    float next = Mathf.Clamp(Chosen(parameter).number + direction * parameter.Step, parameter.Min, parameter.Max);
                    Change(parameter, new WeaponSettingValue { key = parameter.Key, number = next });
                    input.SetTextWithoutNotify(Format(parameter, Chosen(parameter)));
                }, fontSize: 14);
                FormationUI.Place(step.transform, direction < 0 ? -167 : -80, y, 20, 23, new Vector2(1, 0), new Vector2(1, 0));
                FormationUI.Stretch(step.GetComponentInChildren<TMP_Text>().rectTransform);
            }
            return input;
        }
        /// <summary>
        /// Shows the chosen spawn unit and opens the unit list on click. The status line reports
        /// when the list cannot open.
        /// </summary>
        private void UnitRow(Transform row, WeaponParameter parameter) {
            var selector = _ui.Button("ChooseSpawnUnit", row, Format(parameter, Chosen(parameter)), () => {
                if (!SpawnerAbilityEditor.TryOpen(this, _manager, parameter))
                    _status.text = "Could not open the unit list. Try again.";
            }, fontSize: 14);
            FormationUI.Place(selector.transform, -12, -17, 210, 40, new Vector2(1, 1), new Vector2(1, 1));
            var label = selector.GetComponentInChildren<TMP_Text>();
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            var reset = _ui.Button("ResetSpawnUnit", row, "RESET", () => { Change(parameter, _defaults[parameter.Key].Clone()); label.text = Format(parameter, Chosen(parameter)); }, fontSize: 11);
            FormationUI.Place(reset.transform, -12, 5, 60, 23, new Vector2(1, 0), new Vector2(1, 0));
        }
        /// <summary>
        /// ResumeAfterTest restores the draft from the bookmark, so the pick is copied into the
        /// bookmark too, or it would be lost. The rows are marked for rebuild so the button label
        /// shows the new unit.
        /// </summary>
        internal void PickSpawnUnit(WeaponParameter parameter, DatabaseID unit, TestBookmark bookmark) {
            Change(parameter, new WeaponSettingValue { key = parameter.Key, text = SpawnerAbilitySettings.EncodeUnit(unit) });
            bookmark.Draft = _draft.Clone(); _rowsNeedRebuild = true;
        }
        /// <summary>
        /// As with a unit pick, the bookmark's draft is updated and the rows are marked for
        /// rebuild. A null path is stored as empty text.
        /// </summary>
        internal void PickSound(WeaponParameter parameter, string path, TestBookmark bookmark) {
            Change(parameter, new WeaponSettingValue { key = parameter.Key, text = path ?? "" });
            bookmark.Draft = _draft.Clone();
            _rowsNeedRebuild = true;
        }

        /// <summary>
        /// A unit id of 0 means no unit is chosen. The choice index is clamped into the array,
        /// underscores become spaces, and a space goes between a lowercase and an uppercase letter,
        /// so "FireRate_Mode" shows as "Fire Rate Mode". Numbers use at most three decimals in
        /// invariant culture, so 1.23456 shows as "1.235", and positive infinity shows as
        /// "Unlimited".
        /// </summary>
        private static string Format(WeaponParameter parameter, WeaponSettingValue value) {
            if (parameter.UnitChoice) {
                DatabaseID unit = SpawnerAbilitySettings.DecodeUnit(value.text);
                if (unit.m_ID == 0) return "NONE  ·  CHOOSE UNIT";
                var blueprint = DM.ContentDatabase.Instance()?.GetUnitBlueprint(unit);
                return blueprint == null ? "Missing unit (" + value.text + ")" : UnitFormationEditor.UnitName(blueprint);
            }
            if (parameter.Kind == WeaponValueKind.Text) return value.text ?? "";
            if (parameter.Kind == WeaponValueKind.Toggle) return value.number != 0 ? "ON" : "OFF";
            if (parameter.Kind == WeaponValueKind.Choice) {
                string raw = parameter.Choices[Mathf.Clamp((int)value.number, 0, parameter.Choices.Length - 1)].Replace('_', ' ');
                return System.Text.RegularExpressions.Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " ");
            }
            return float.IsPositiveInfinity(value.number) ? "Unlimited" : value.number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns null when the panel is hidden or nothing is bound. All pages are filled first so
        /// each page's vertical position can be recorded in page order.
        /// </summary>
        internal TestBookmark CaptureForTest() {
            if (_root == null || !_root.gameObject.activeInHierarchy || _draft == null) return null;
            BuildAllPages();
            var bookmark = new TestBookmark {
                Data = _editorData, Asset = _asset, Projectile = _projectileAsset,
                Right = _right, Ability = _ability, AbilityData = _abilityData, AbilityIndex = _abilityIndex, AbilityWrapper = _abilityWrapper,
                Category = _category, Page = _scroll.CurrentPage,
                Vertical = _content.GetComponentsInChildren<WeaponPageScroll>().Select(scroll => scroll.verticalNormalizedPosition).ToArray()
            };
            // The selection of the focused field is recorded before the field is deactivated.
            foreach (var keyedInput in _inputKeys) {
                if (!keyedInput.Value.isFocused) continue;
                bookmark.FocusKey = keyedInput.Key; bookmark.Anchor = keyedInput.Value.selectionStringAnchorPosition;
                bookmark.Focus = keyedInput.Value.selectionStringFocusPosition;
                keyedInput.Value.DeactivateInputField(false);
            }
            // The drafts are cloned after the focused field is deactivated, so the snapshot
            // includes whatever that deactivation changed.
            bookmark.Draft = _draft.Clone(); bookmark.Opening = _opening.Clone();
            return bookmark;
        }
        /// <summary>
        /// A bookmark is valid only for the same data object, by reference. For weapons it also
        /// needs the same asset and resolved projectile in that hand. For abilities it needs the
        /// same wrapper at the same index, still holding the same asset.
        /// </summary>
        internal bool CanResume(TestBookmark bookmark) {
            if (bookmark == null || _manager == null) return false;
            if (!bookmark.Ability) return ReferenceEquals(bookmark.Data, UnitWeaponData.ForEditor(_manager)) &&
                _manager.GetEquipedWeapon(bookmark.Right)?.prop?.gameObject == bookmark.Asset &&
                WeaponShotAssets.Resolve(bookmark.Asset, _manager.GetProjectile(_manager.GetEquipedWeapon(bookmark.Right))?.gameObject) == bookmark.Projectile;
            return ReferenceEquals(bookmark.AbilityData, UnitAbilityData.ForEditor(_manager)) &&
                UnitAbilityRuntime.Equipped(_manager).ElementAtOrDefault(bookmark.AbilityIndex) == bookmark.AbilityWrapper &&
                bookmark.AbilityWrapper?.prop?.gameObject == bookmark.Asset;
        }

        /// <summary>
        /// The drafts are set before navigation, so the Bind or BindAbility it triggers takes the
        /// resume path and clones them. Afterwards the rows are rebuilt only if the category
        /// differs, a pick marked them as stale, or the viewport changed by more than one unit.
        /// Then the page and the vertical scroll positions are restored.
        /// </summary>
        internal bool ResumeAfterTest(TestBookmark bookmark) {
            if (!CanResume(bookmark)) return false;
            _resumedFrame = Time.frameCount;
            _draft = bookmark.Draft.Clone(); _opening = bookmark.Opening.Clone();
            _resumingTest = true;
            try {
                if (bookmark.Ability) {
                    _manager.UIManager.NavigateToPage("EQUIPEDCLOTHING");
                    _manager.UIManager.SetupEquipedAbility(bookmark.AbilityWrapper);
                } else _manager.UIManager.ClickedUnitEditorWeaponSlot(bookmark.Right);
            } finally { _resumingTest = false; }
            _page.SwitchTab(1);
            Canvas.ForceUpdateCanvases();
            if (_category != bookmark.Category || _rowsNeedRebuild || (_viewport.rect.size - _rowsViewport).sqrMagnitude > 1f)
                ShowCategory(bookmark.Category);
            BuildAllPages();
            _scroll.JumpTo(bookmark.Page);
            var restoredPages = _content.GetComponentsInChildren<WeaponPageScroll>();
            for (int i = 0; i < Math.Min(restoredPages.Length, bookmark.Vertical.Length); i++) {
                // StopMovement clears leftover scroll velocity before the position is set.
                restoredPages[i].StopMovement();
                restoredPages[i].verticalNormalizedPosition = bookmark.Vertical[i];
            }
            return true;
        }
        /// <summary>
        /// Gives the caller the field that had focus before the test, or null if there was none or
        /// it is not built.
        /// </summary>
        internal TMP_InputField ResumeInput(TestBookmark bookmark) {
            return bookmark != null && bookmark.FocusKey != null && _inputKeys.TryGetValue(bookmark.FocusKey, out var input) ? input : null;
        }
        /// <summary>
        /// The ability is still the bound one only if the data object, the wrapper at the stored
        /// index and its prop asset all match the values bound earlier.
        /// </summary>
        private bool AbilityStillEquipped() {
            return ReferenceEquals(_abilityData, UnitAbilityData.ForEditor(_manager)) &&
                UnitAbilityRuntime.Equipped(_manager).ElementAtOrDefault(_abilityIndex) == _abilityWrapper &&
                _abilityWrapper?.prop?.gameObject == _asset;
        }
        /// <summary>
        /// Writes the ability draft to every added companion that has this ability. Spawner drafts
        /// are first normalized through the spawner settings, keeping the custom name. After
        /// saving, the owner's own copy is updated too, and the unit is respawned only if that copy
        /// changed; otherwise the formation editor is refreshed.
        /// </summary>
        private void SaveToCompanions() {
            if (!_ability) return;
            foreach (var active in _inputs) if (active != null && active.isFocused) active.DeactivateInputField(false);
            if (!AbilityStillEquipped()) { _status.text = "The equipped ability changed. Open its settings again."; return; }
            var saved = _draft.Clone();
            if (SpawnerAbilityRegistry.IsSpawner(_abilityWrapper.prop)) {
                // The empty unit entry gives FromSlot a recipe to read. UpdateStatus does not
                // count it as a custom setting.
                if (!SpawnerAbilitySettings.HasRecipe(saved)) saved.values.Add(new WeaponSettingValue { key = "a:spawner/unit", text = "" });
                string draftName = saved.customName;
                saved = SpawnerAbilitySettings.FromSlot(saved).ToSlot(SpawnerAbilityRegistry.AbilityId);
                saved.customName = draftName;
            }
            if (!FormationAbilityOverrides.TrySave(UnitFormationData.ForEditor(_manager), saved,
                    out int saveCount, out int _)) {
                _status.text = "Could not save companion ability settings. Try opening the settings again.";
                return;
            }
            if (saveCount == 0) { _status.text = "No added companions have this ability."; return; }
            // The comparison is made before SaveCore stores the draft, so it tells whether the
            // owner's stored slot differs from what is being saved.
            bool ownerSlotChanged = !saved.SameValues(UnitAbilityData.ForEditor(_manager).At(_abilityIndex, UnitAbilityData.Id(_abilityWrapper.prop.gameObject)));
            _draft = saved;
            SaveCore(ownerSlotChanged); // respawn only if the owner's copy actually differs
            if (!ownerSlotChanged) UnitFormationEditor.Find(_manager)?.Refresh();
            _status.text = "Ability saved to " + saveCount + (saveCount == 1 ? " companion." : " companions.") + " Save the unit when finished.";
        }
        /// <summary>
        /// A direct save always respawns the unit.
        /// </summary>
        internal void Save() { SaveCore(true); }

        /// <summary>
        /// UnitWeaponBoth checks that both hands still hold the same weapon and projectile. If they
        /// do not, the status line explains it and the button state is refreshed.
        /// </summary>
        private void SaveToBoth() {
            if (_ability) return;
            foreach (var active in _inputs) if (active != null && active.isFocused) active.DeactivateInputField(false);
            if (!UnitWeaponBoth.TrySave(_manager, _right, _asset, _projectileAsset, _draft)) {
                _status.text = "Both hands must still have the same weapon. Open its settings again.";
                UpdateBothButton(); return;
            }
            _opening = _draft.Clone();
            AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(_manager, null);
            _status.text = "Weapon settings saved to both hands. Save the unit when finished.";
        }
        /// <summary>
        /// First commits any focused field. For abilities it checks the binding is still current,
        /// converts spawner drafts, stores the draft at its index and respawns only on request. For
        /// weapons it refuses when the hand's weapon changed, stores a clone in that hand's slot
        /// and always respawns.
        /// </summary>
        private void SaveCore(bool respawn) {
            foreach (var active in _inputs) if (active != null && active.isFocused) active.DeactivateInputField(false);
            if (_ability) {
                if (!AbilityStillEquipped()) { _status.text = "The equipped ability changed. Open its settings again."; return; }
                if (SpawnerAbilityRegistry.IsSpawner(_abilityWrapper.prop)) _draft = SpawnerAbilityData.SaveEditor(_abilityWrapper, _draft);
                _abilityData.Put(_abilityIndex, _draft);
                _opening = _draft.Clone();
                if (respawn) AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(_manager, null);
                _status.text = "Ability settings saved. Save the unit when finished.";
                return;
            }
            if (_manager.GetEquipedWeapon(_right)?.prop?.gameObject != _asset) {
                _status.text = "The equipped weapon changed. Open its settings again.";
                return;
            }
            var data = UnitWeaponData.ForEditor(_manager);
            // A clone is stored, so later edits to the draft do not reach the saved data until the
            // next save.
            if (_right) data.right = _draft.Clone();
            else data.left = _draft.Clone();
            _opening = _draft.Clone();
            AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(_manager, null);
            _status.text = "Weapon settings saved. Save the unit when finished.";
        }

        /// <summary>
        /// Shows which hand or ability is bound and how many overrides the draft holds. The empty
        /// spawner unit placeholder is not counted. An ability with no parameters gets a fixed
        /// message instead.
        /// </summary>
        private void UpdateStatus() {
            _status.text = _ability && _parameters.Count == 0
                ? "This ability has no supported numeric settings. Its normal behavior is preserved."
                : (_ability ? "ABILITY " + (_abilityIndex + 1) : (_right ? "RIGHT" : "LEFT") + " WEAPON") + "  ·  " +
                    _draft.values.Count(value => value.key != "a:spawner/unit" || !string.IsNullOrEmpty(value.text)) + " CUSTOM SETTINGS";
        }

        /// <summary>
        /// Back returns to the unit page unless a field or the item name box has focus, so Back
        /// while typing stays in the field. The frame of a test resume is also skipped.
        /// </summary>
        private void Update() {
            if (_resumedFrame != Time.frameCount && _root != null && _root.gameObject.activeInHierarchy &&
                Landfall.TABS_Input.PlayerActions.Instance.m_back.WasPressed && !_inputs.Any(input => input != null && input.isFocused) &&
                _page.GetComponent<UnitItemNameEditor>()?.BlocksInput != true)
                _page.BackToUnitPage();
        }
        /// <summary>
        /// While the panel is visible it rebinds weapons whose asset or resolved projectile
        /// changed, and clears the projectile-choice flag once they match. Then it fills one queued
        /// page per frame, keeps the footer current and updates the page label and arrow buttons.
        /// </summary>
        private void LateUpdate() {
            if (_root == null || !_root.gameObject.activeInHierarchy || _draft == null) return;
            if (!_ability) {
                var equipped = _manager.GetEquipedWeapon(_right);
                // With no weapon equipped in this hand, only the footer is kept current and the
                // rows are left as they are.
                if (equipped?.prop == null) { UpdateBothButton(); LayoutFooter(); return; }
                GameObject projectile = WeaponShotAssets.Resolve(equipped.prop.gameObject, _manager.GetProjectile(equipped)?.gameObject);
                if (equipped.prop.gameObject != _asset || projectile != _projectileAsset) { Bind(equipped); return; }
                _choosingProjectile = false;
            }
            BuildPendingPage();
            UpdateBothButton();
            LayoutFooter();
            _scroll.ResizePages();
            int page = _scroll.CurrentPage;
            _pageNumber.text = "PAGE " + (page + 1) + " / " + _pageCount + "   ·   DRAG OR SCROLL LEFT / RIGHT";
            _previous.interactable = page > 0; _next.interactable = page < _pageCount - 1;
        }
    }
}
