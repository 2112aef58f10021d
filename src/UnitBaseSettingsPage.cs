/*
 * Shows a full-screen overlay inside the unit editor for editing one unit base's settings, split
 * into a stats tab and a colors tab. Edits go into a draft, which is previewed on the unit and
 * stored through UnitBaseData on save. Create builds the overlay, clones the stored settings into
 * the draft, and records the editor's selection, focus and enabled navigation groups. Lock then
 * disables the editor page underneath, and Close or a test run undoes this. CaptureForTest,
 * ApplyTest and Resume must run in that order: they hide the page during a unit test, hand it the
 * unsaved draft, then show the page again.
 */
namespace Tabs.PersistentHealth.Mod
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using HarmonyLib;
    using Landfall.TABS;
    using Landfall.TABS.AI.Components;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    internal sealed partial class UnitBaseSettingsPage :
        Landfall.TABS.UnitEditor.UnitEditorSubMenu
    {
        /// <summary>
        /// Editor that opened this page; its Manager, Owner and Page are used for previews, for
        /// locking the page underneath and for restoring focus.
        /// </summary>
        private UnitBaseEditor _owner;
        private FormationUI _ui;
        private GameObject _asset;
        /// <summary>
        /// Settings object UnitBaseData returned for this manager at creation. Valid compares
        /// against it by reference, so if that object is replaced the page counts as stale and
        /// closes.
        /// </summary>
        private UnitBaseSettings _token;
        /// <summary>
        /// Working copy that every edit writes into; the color editor is given this same instance.
        /// </summary>
        private UnitBaseSettings _draft;
        /// <summary>
        /// Baseline for Revert and for the preview restored on Close; Save replaces it with a clone
        /// of the draft.
        /// </summary>
        private UnitBaseSettings _opening;
        private List<BaseParameter> _parameters;
        private RectTransform _panel;
        private RectTransform _statsBody;
        private RectTransform _colorsBody;
        private RectTransform _statsContent;
        private UnitBaseColorEditor _colorEditor;
        /// <summary>
        /// Selected category. Its value is matched against the category buttons' names, and "ALL"
        /// disables group filtering.
        /// </summary>
        private string _group = "ALL";
        /// <summary>
        /// Frame on which Resume ran. Update skips its input handling on that frame, so a Tab press
        /// in the same frame does not start another test at once.
        /// </summary>
        private int _resumeFrame = -1;
        private readonly List<Button> _groupButtons = new List<Button>();
        /// <summary>
        /// Numeric fields of the rows currently shown, with their parameters. ShowStats rebuilds
        /// the list and CommitInputs walks it.
        /// </summary>
        private readonly List<(TMP_InputField, WeaponParameter)> _inputs =
            new List<(TMP_InputField, WeaponParameter)>();
        /// <summary>
        /// Keys whose typed text failed to parse. While any remain, Save, test capture and Tab
        /// testing are refused. Set clears a key's entry, and Reset (stats) and Revert clear all of
        /// them.
        /// </summary>
        private readonly HashSet<string> _invalid = new HashSet<string>();
        /// <summary>
        /// While non-null, Tab testing and test capture are refused; DismissPrompt destroys it.
        /// </summary>
        private GameObject _prompt;
        /// <summary>
        /// Canvas group of the editor page. Its previous interactable and raycast flags sit in the
        /// next two fields, and Lock(false) writes them back.
        /// </summary>
        private CanvasGroup _pageGroup;
        private bool _interactable;
        private bool _raycasts;
        /// <summary>
        /// Focus of the editor page when this page opened; Lock(false) restores it.
        /// </summary>
        private bool _focus;
        /// <summary>
        /// Stops Close from re-entering, because Close destroys the object and OnDestroy calls
        /// Close again.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Whether Lock(true) is in effect; makes repeated Lock calls with the same value no-ops.
        /// </summary>
        private bool _locked;
        /// <summary>
        /// True while the colors tab is shown; picks the branch in Reset, Refresh and PreviewDraft.
        /// </summary>
        private bool _colors;
        /// <summary>
        /// Navigation groups that were enabled at creation; Lock(false) re-enables each one.
        /// </summary>
        private UINavigationGroup[] _groups;
        /// <summary>
        /// Object selected before the page opened; reselected on Close if it is still active.
        /// </summary>
        private GameObject _previous;
        private ScrollRect _statsScroll;
        private TMP_Text _note;
        private TMP_InputField _search;
        private Button _back;
        private Button _save;
        private Button _statsTab;
        private Button _colorsTab;
        private Button _reset;

        /// <summary>
        /// True from CaptureForTest until Resume; Update ignores input while it is set.
        /// </summary>
        internal bool Suspended { get; private set; }

        /// <summary>
        /// True only while the owner, its manager and its owner object exist, the manager's editor
        /// settings are still the instance captured at creation, and the rider body still uses this
        /// asset as its unit base.
        /// </summary>
        private bool Valid =>
            _owner != null && _owner.Manager != null && _owner.Owner != null &&
            ReferenceEquals(_token, UnitBaseData.ForEditor(_owner.Manager)) &&
            UnitRiderRuntime.Body(_owner.Manager)?.UnitBase == _asset;

        internal static UnitBaseSettingsPage Create(
            UnitBaseEditor owner, FormationUI ui, GameObject asset, bool colors)
        {
            // The overlay goes on the root canvas rather than the editor page. Its own Canvas with
            // override sorting at 30000, plus a GraphicRaycaster, let it draw and take clicks
            // above the rest of the UI.
            var canvas = owner.Page.GetComponentInParent<Canvas>().rootCanvas;
            var image = ui.Panel(
                "BetterTracingBaseSettings", canvas.transform, new Color(.015f, .015f, .035f, .82f), false);
            FormationUI.Stretch(image.rectTransform, Vector2.zero, Vector2.zero);
            image.gameObject.SetActive(false);
            var overlay = image.gameObject.AddComponent<Canvas>();
            overlay.overrideSorting = true;
            overlay.sortingOrder = 30000;
            image.gameObject.AddComponent<GraphicRaycaster>();

            var page = image.gameObject.AddComponent<UnitBaseSettingsPage>();
            page._owner = owner;
            page._ui = ui;
            page._asset = asset;
            page._token = UnitBaseData.ForEditor(owner.Manager);
            // If the stored settings already belong to this asset, they are cloned. Otherwise the
            // draft starts empty, naming only this asset's mod and id, so settings from another
            // base are not carried over.
            var id = UnitRiderCatalog.Id(asset);
            page._draft = page._token.Matches(id)
                ? page._token.Clone()
                : new UnitBaseSettings { baseMod = id.m_modID, baseId = id.m_ID };
            // A separate clone, so edits to the draft never change the baseline.
            page._opening = page._draft.Clone();
            page._parameters = UnitBaseStatCatalog.Build(asset);
            page._previous = EventSystem.current?.currentSelectedGameObject;
            page._focus = owner.Page.HasFocus;
            // Reads the UI manager's private navigationGroups list through Harmony reflection.
            // Only groups enabled right now are kept, so that unlocking re-enables exactly those.
            // If the value is not a list, an empty array is used.
            var groups = AccessTools.Field(
                    typeof(UINavigationGroupManager), "navigationGroups")
                .GetValue(owner.Manager.UIManager)
                as List<UINavigationGroup>;
            page._groups = groups?.Where(group =>
                    group != null && group.NavigationEnabled).ToArray()
                ?? Array.Empty<UINavigationGroup>();

            // The overlay is activated only after the UI is built, and Lock runs before ShowTab
            // fills the first tab. If any step throws, Close undoes the partial lock and destroys
            // the overlay before the exception is rethrown.
            try
            {
                page.Build();
                page.Init(owner.Manager.UIManager);
                page.SetUpdateGlyphs(false);
                page.PressedBackButton += _ => page.Back();
                image.gameObject.SetActive(true);
                page.Lock(true);
                page.ShowTab(colors);
                EventSystem.current?.SetSelectedGameObject(
                    page._back.gameObject);
                return page;
            }
            catch
            {
                page.Close();
                throw;
            }
        }

        /// <summary>
        /// Lays out the inner panel with 55/48 px margins. On top sit the back button, the title
        /// and two half-width tabs. The stats and colors bodies share one area in the middle, and a
        /// note line plus the reset, revert and save buttons sit along the bottom.
        /// </summary>
        private void Build()
        {
            _panel = _ui.Panel("BaseSettingsPanel", transform,
                new Color(.115f, .115f, .16f, 1f), true).rectTransform;
            FormationUI.Stretch(_panel,
                new Vector2(55f, 48f), new Vector2(-55f, -48f));
            _back = _ui.Button("Back", _panel, "<  BACK",
                Back, null, 16f);
            FormationUI.Place(_back.transform, 28f, -24f, 122f, 44f);
            var title = _ui.Text("Title", _panel,
                "BASE SETTINGS  ·  " +
                    UnitBaseNames.For(_asset).ToUpperInvariant(), 27f,
                TextAlignmentOptions.Left);
            // Auto-sizing shrinks long base names down to 16 pt so they fit between the back
            // button and the right edge.
            title.enableAutoSizing = true;
            title.fontSizeMin = 16f;
            title.fontSizeMax = 27f;
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = Vector2.one;
            title.rectTransform.offsetMin = new Vector2(174f, -68f);
            title.rectTransform.offsetMax = new Vector2(-28f, -24f);

            _statsTab = _ui.Button("StatsTab", _panel,
                "BASE STATS", () => ShowTab(false), null, 16f);
            _colorsTab = _ui.Button("ColorsTab", _panel,
                "BASE COLORS", () => ShowTab(true), null, 16f);
            foreach (var tab in new[]
            {
                (button: _statsTab, anchor: 0f),
                (button: _colorsTab, anchor: .5f)
            })
            {
                var rect = tab.button.transform as RectTransform;
                rect.anchorMin = new Vector2(tab.anchor, 1f);
                rect.anchorMax = new Vector2(tab.anchor + .5f, 1f);
                // Outer edges use the panel's 28 px padding and inner edges 5 px, which leaves a
                // 10 px gap between the two tabs.
                rect.offsetMin = new Vector2(tab.anchor == 0 ? 28f : 5f, -124f);
                rect.offsetMax = new Vector2(tab.anchor == 0 ? -5f : -28f, -84f);
            }

            // Both bodies fill the same rectangle; ShowTab keeps only one of them active.
            _statsBody = FormationUI.Rect("Stats", _panel);
            FormationUI.Stretch(_statsBody, new Vector2(28f, 126f),
                new Vector2(-28f, -142f));
            _colorsBody = FormationUI.Rect("Colors", _panel);
            FormationUI.Stretch(_colorsBody, new Vector2(28f, 126f),
                new Vector2(-28f, -142f));

            BuildStats();
            BuildColors();

            _note = _ui.Text("Note", _panel,
                "Edits apply to this unit. Save the primary unit to keep them.", 14f,
                TextAlignmentOptions.Left, FormationUI.Muted);
            _note.enableWordWrapping = true;
            _note.rectTransform.anchorMin = Vector2.zero;
            _note.rectTransform.anchorMax = new Vector2(1f, 0f);
            _note.rectTransform.offsetMin = new Vector2(30f, 77f);
            _note.rectTransform.offsetMax = new Vector2(-30f, 114f);
            // Resets only the current tab: it clears either the color overrides or the stat
            // overrides. With no stat entries, Number falls back to each field's native value.
            // Committing first applies an edit still in a focused field before the clear, rather
            // than after it.
            _reset = _ui.Button("Reset", _panel, "RESET BASE", () =>
            {
                CommitInputs();
                if (_colors) _draft.colors.Clear();
                else
                {
                    _draft.values.Clear();
                    _invalid.Clear();
                }
                Refresh();
                PreviewDraft();
                _note.text = _colors
                    ? "Original base colors restored in this draft."
                    : "Original base stats restored in this draft.";
            }, null, 16f);
            FormationUI.Place(_reset.transform, 28f, 24f, 144f, 44f,
                Vector2.zero, Vector2.zero);
            // Unlike Reset, Revert replaces the whole draft, stats and colors together, with a
            // clone of the last saved baseline, and clears every invalid mark.
            FormationUI.Place(_ui.Button("Revert", _panel, "REVERT", () =>
            {
                CommitInputs();
                _draft = _opening.Clone();
                _invalid.Clear();
                Refresh();
                PreviewDraft();
                _note.text = "Reverted to your last saved base settings.";
            }, null, 16f).transform, 184f, 24f, 122f, 44f,
                Vector2.zero, Vector2.zero);
            // Saves without closing; Save(true) is used only by SaveAndClose.
            _save = _ui.Button("SaveBase", _panel, "SAVE BASE", () =>
            {
                Save(false);
            }, FormationUI.Accent, 16f);
            FormationUI.Place(_save.transform, -28f, 24f, 212f, 44f,
                new Vector2(1f, 0f), new Vector2(1f, 0f));
        }

        /// <summary>
        /// Builds the category bar, the search field and the scrolling list. Rows are filled later
        /// by ShowStats.
        /// </summary>
        private void BuildStats()
        {
            var bar = FormationUI.Rect("Categories", _statsBody);
            bar.anchorMin = new Vector2(0f, 1f);
            bar.anchorMax = Vector2.one;
            bar.offsetMin = new Vector2(0f, -36f);
            bar.offsetMax = Vector2.zero;
            // "ALL" is always listed, followed by those of the four fixed groups that have at
            // least one parameter, in fixed order.
            string[] groups = new[] { "ALL" }
                .Concat(new[]
                {
                    "MOVEMENT",
                    "BALANCE",
                    "ATTACKS",
                    "EFFECTS"
                }.Where(group => _parameters.Any(parameter =>
                    parameter.Group == group)))
                .ToArray();
            for (int i = 0; i < groups.Length; i++)
            {
                var choice = groups[i];
                var button = _ui.Button(choice, bar,
                    choice, () =>
                    {
                        CommitInputs();
                        _group = choice;
                        ShowStats();
                    }, null, 14f);
                var rect = button.transform as RectTransform;
                // Buttons share the bar evenly. With ALL, MOVEMENT and ATTACKS (3 buttons), i = 1
                // spans 1/3 to 2/3. Each button is named after its group, which ShowStats uses to
                // highlight the selection.
                rect.anchorMin = new Vector2((float)i / groups.Length, 0f);
                rect.anchorMax = new Vector2((float)(i + 1) / groups.Length, 1f);
                rect.offsetMin = new Vector2(3f, 0f);
                rect.offsetMax = new Vector2(-3f, 0f);
                _groupButtons.Add(button);
            }

            // Built with the numeric-field helper and then switched to standard content so any
            // text can be typed; every change rebuilds the list.
            _search = _ui.Number("Search", _statsBody, _ => { }, null);
            _search.contentType = TMP_InputField.ContentType.Standard;
            _search.textComponent.fontSize = 16f;
            _search.SetTextWithoutNotify("");
            var placeholder = _ui.Text("Placeholder", _search.textViewport,
                "Search base stats", 16f, TextAlignmentOptions.Left, FormationUI.Muted);
            FormationUI.Stretch(placeholder.rectTransform);
            _search.placeholder = placeholder;
            var field = _search.transform as RectTransform;
            field.anchorMin = new Vector2(0f, 1f);
            field.anchorMax = Vector2.one;
            field.offsetMin = new Vector2(0f, -85f);
            field.offsetMax = new Vector2(0f, -47f);
            _search.onValueChanged.AddListener(_ => ShowStats());
            _statsScroll = _ui.Scroll("BaseStatList", _statsBody,
                out _statsContent, null);
            FormationUI.Stretch(_statsScroll.transform as RectTransform,
                Vector2.zero, new Vector2(0f, -97f));
        }

        /// <summary>
        /// Each child is deactivated before Destroy, which only takes effect at the end of the
        /// frame. Deactivating hides the old rows at once and removes them from layout.
        /// </summary>
        private void Clear(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        /// <summary>
        /// Returns the draft's override for this key if there is one, otherwise the field's native
        /// value. If duplicates exist, the last one wins.
        /// </summary>
        private float Number(WeaponParameter field)
        {
            var saved = _draft.values.LastOrDefault(value => value.key == field.Key);
            return saved?.number ?? field.Read();
        }

        /// <summary>
        /// Drops every entry for the key and adds one back only if the value differs from native,
        /// so the list holds true overrides only. Native 2, set 3: one entry of 3; set 2 again: no
        /// entry. The key's invalid mark is also cleared.
        /// </summary>
        private void Set(WeaponParameter field, float value)
        {
            _draft.values.RemoveAll(saved => saved.key == field.Key);
            if (value != field.Read())
                _draft.values.Add(new WeaponSettingValue
                {
                    key = field.Key,
                    number = value
                });
            _invalid.Remove(field.Key);
        }

        /// <summary>
        /// Commits any focused field first, because its row is about to be destroyed. It then
        /// recolors the category buttons and rebuilds one row per visible parameter.
        /// </summary>
        private void ShowStats()
        {
            CommitInputs();
            _inputs.Clear();
            Clear(_statsContent);
            foreach (var button in _groupButtons)
                button.GetComponent<Image>().color = button.name == _group
                    ? FormationUI.Accent : FormationUI.Inset;
            var search = _search.text.Trim();
            // The search is a case-insensitive substring match against label, part and hint joined
            // by spaces. A blank or whitespace-only search matches everything in the group.
            var visible = _parameters.Where(parameter =>
                (_group == "ALL" ||
                 parameter.Group == _group) &&
                (search.Length == 0 ||
                 (parameter.Field.Label + " " + parameter.Part + " " + parameter.Field.Hint)
                    .IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();

            foreach (var item in visible)
            {
                var field = item.Field;
                var row = _ui.Panel(field.Key, _statsContent,
                    FormationUI.Surface, true).rectTransform;
                FormationUI.Height(row, 124f);
                var name = _ui.Text("Name", row,
                    field.Label.ToUpperInvariant(), 20f,
                    TextAlignmentOptions.Left);
                name.enableAutoSizing = true;
                name.fontSizeMin = 13f;
                name.fontSizeMax = 20f;
                name.rectTransform.anchorMin = new Vector2(0f, 1f);
                name.rectTransform.anchorMax = new Vector2(.65f, 1f);
                name.rectTransform.offsetMin = new Vector2(16f, -36f);
                name.rectTransform.offsetMax = new Vector2(-12f, -10f);
                var part = _ui.Text("Part", row, item.Part, 12f,
                    TextAlignmentOptions.Left, FormationUI.Muted);
                part.rectTransform.anchorMin = new Vector2(0f, 1f);
                part.rectTransform.anchorMax = new Vector2(.65f, 1f);
                part.rectTransform.offsetMin = new Vector2(16f, -60f);
                part.rectTransform.offsetMax = new Vector2(-12f, -38f);
                var description = _ui.Text("Hint", row, field.Hint, 13f,
                    TextAlignmentOptions.Left, FormationUI.Muted);
                description.enableWordWrapping = true;
                description.rectTransform.anchorMin = Vector2.zero;
                description.rectTransform.anchorMax = new Vector2(.65f, 1f);
                description.rectTransform.offsetMin = new Vector2(16f, 8f);
                description.rectTransform.offsetMax = new Vector2(-12f, -64f);

                // Toggles are stored as 0 and 1, and any non-zero value reads as ON. A click flips
                // the current draft value, not the button's label.
                if (field.Kind == WeaponValueKind.Toggle)
                {
                    // Declared first so the click handler can refer to its own button.
                    Button toggle = null;
                    toggle = _ui.Button("Toggle", row,
                        Number(field) != 0f ? "ON" : "OFF", () =>
                    {
                        var next = Number(field) == 0f ? 1f : 0f;
                        Set(field, next);
                        toggle.GetComponentInChildren<TMP_Text>().text =
                            next != 0f ? "ON" : "OFF";
                    }, null, 16f);
                    var rect = toggle.transform as RectTransform;
                    rect.anchorMin = new Vector2(.67f, .25f);
                    rect.anchorMax = new Vector2(1f, .75f);
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = new Vector2(-16f, 0f);
                    continue;
                }

                TMP_InputField input = null;
                // Text that parses goes through Set and clears the red highlight. Text that fails
                // only marks the key invalid and leaves the previous draft value in place.
                input = _ui.Number("Value", row, text =>
                {
                    if (field.TryNumber(text, out var value))
                    {
                        Set(field, value);
                        input.GetComponent<Image>().color = FormationUI.Inset;
                    }
                    else
                    {
                        _invalid.Add(field.Key);
                        input.GetComponent<Image>().color = FormationUI.Danger;
                        _note.text = "Enter a valid value for " +
                            field.Label.ToLowerInvariant() + ".";
                    }
                }, null);
                // Invariant culture with up to three decimals: 2 shows as "2", 1.5 as "1.5",
                // 0.12345 as "0.123". Filling the field this way does not fire the callback.
                input.SetTextWithoutNotify(Number(field).ToString(
                    "0.###", System.Globalization.CultureInfo.InvariantCulture));
                var holder = input.transform as RectTransform;
                holder.anchorMin = new Vector2(.67f, .44f);
                holder.anchorMax = new Vector2(1f, .9f);
                holder.offsetMin = Vector2.zero;
                holder.offsetMax = new Vector2(-16f, 0f);
                _inputs.Add((input, field));
                // Each button steps from the typed value if it parses, otherwise from the draft,
                // then clamps. With Step 0.5, Max 10 and text "9.8", + gives 10.3, clamped to 10.
                // Because Set runs, an invalid mark on the field is cleared too.
                foreach (var increase in new[] { false, true })
                {
                    var button = _ui.Button(increase ? "Increase" : "Decrease", row,
                        increase ? "+" : "−", () =>
                    {
                        var base_ = field.TryNumber(input.text, out var typed)
                            ? typed : Number(field);
                        var value = Mathf.Clamp(
                            base_ + (increase ? field.Step : -field.Step),
                            field.Min, field.Max);
                        Set(field, value);
                        input.SetTextWithoutNotify(value.ToString(
                            "0.###", System.Globalization.CultureInfo.InvariantCulture));
                        input.GetComponent<Image>().color = FormationUI.Inset;
                    }, null, 23f).transform as RectTransform;
                    button.anchorMin = new Vector2(increase ? .835f : .67f, .08f);
                    button.anchorMax = new Vector2(increase ? 1f : .835f, .37f);
                    button.offsetMin = new Vector2(increase ? 3f : 0f, 0f);
                    button.offsetMax = new Vector2(increase ? -16f : -3f, 0f);
                }
            }

            // Tells apart a base with no parameters at all from a filter that matched nothing.
            if (visible.Length == 0)
            {
                FormationUI.Height(_ui.Text("Empty", _statsContent,
                    _parameters.Count == 0
                        ? "This base has no additional native body stats."
                        : "No matching base stats.", 17f,
                    TextAlignmentOptions.Left, FormationUI.Muted)
                    .rectTransform, 64f);
            }
            // Each rebuild returns the list to the top with no leftover scroll momentum.
            _statsScroll.StopMovement();
            _statsScroll.verticalNormalizedPosition = 1f;
            LayoutRebuilder.MarkLayoutForRebuild(_statsContent);
        }

        /// <summary>
        /// The color editor works on the same draft instance. Its messages go to the note, which is
        /// null-checked because BuildColors runs before Build creates _note.
        /// </summary>
        private void BuildColors()
        {
            _colorEditor = UnitBaseColorEditor.Create(
                _colorsBody, _owner, _ui, _asset, _draft, text =>
                {
                    if (_note != null) _note.text = text;
                });
        }

        /// <summary>
        /// Preview on the colors tab goes through the color editor. On the stats tab it goes
        /// through the owner.
        /// </summary>
        private void PreviewDraft()
        {
            if (_colors) _colorEditor.SetDraft(_draft);
            else _owner.Preview(_draft);
        }

        /// <summary>
        /// Leaving the colors tab ends its preview first. ForceUpdateCanvases sizes the newly
        /// active body before its rows or colors are filled.
        /// </summary>
        private void ShowTab(bool colors)
        {
            CommitInputs();
            if (_colors && !colors) _colorEditor.EndPreview(true);
            _colors = colors;
            _statsBody.gameObject.SetActive(!colors);
            _colorsBody.gameObject.SetActive(colors);
            _statsTab.GetComponent<Image>().color = colors
                ? FormationUI.Inset : FormationUI.Accent;
            _colorsTab.GetComponent<Image>().color = colors
                ? FormationUI.Accent : FormationUI.Inset;
            _reset.GetComponentInChildren<TMP_Text>().text =
                colors ? "RESET COLORS" : "RESET STATS";
            Canvas.ForceUpdateCanvases();
            if (colors) _colorEditor.SetDraft(_draft);
            else ShowStats();
        }

        private void Refresh()
        {
            if (_colors) _colorEditor.SetDraft(_draft);
            else ShowStats();
        }

        /// <summary>
        /// Only focused fields need committing; for each, it fires end-edit with the current text
        /// and then releases focus. The loop runs over a copy, so it does not rely on _inputs
        /// staying unchanged while end-edit handlers run.
        /// </summary>
        private void CommitInputs()
        {
            _colorEditor?.CommitInput();
            foreach (var (input, field) in _inputs.ToArray())
            {
                if (input == null || !input.isFocused) continue;
                input.onEndEdit.Invoke(input.text);
                input.DeactivateInputField(false);
            }
        }

        /// <summary>
        /// Fails if the page is stale or any value is invalid. On success the draft is stored and
        /// becomes the new baseline, so Revert and Close return to it. Passing true also closes the
        /// page.
        /// </summary>
        private bool Save(bool exit)
        {
            CommitInputs();
            if (!Valid || _invalid.Count > 0)
            {
                _note.text = "Correct the highlighted stat values before saving.";
                return false;
            }
            UnitBaseData.SaveEditor(_owner.Manager, _draft);
            _opening = _draft.Clone();
            PreviewDraft();
            _note.text = "Base settings saved for this unit. Save the primary unit when finished.";
            if (exit) Close();
            return true;
        }

        private void SaveAndClose()
        {
            // If saving fails, the prompt is removed so the user can correct values on the page.
            if (!Save(true)) DismissPrompt();
        }

        private void DismissPrompt()
        {
            if (_prompt != null)
            {
                _prompt.SetActive(false);
                UnityEngine.Object.Destroy(_prompt);
                _prompt = null;
            }
            // Re-enables the panel's canvas group, if it has one, and returns selection to Back.
            var group = _panel.GetComponent<CanvasGroup>();
            if (group != null) group.interactable = group.blocksRaycasts = true;
            EventSystem.current?.SetSelectedGameObject(_back.gameObject);
        }

        /// <summary>
        /// Locking saves the editor's canvas-group flags and disables it, removes the editor's
        /// focus, opens this sub-menu and enables its navigation group. Unlocking closes the
        /// sub-menu, removes its group, restores the flags and focus, and re-enables the recorded
        /// groups. The null checks on unlock let it run from Close even when owner parts are gone.
        /// </summary>
        private void Lock(bool locked)
        {
            if (locked == _locked || _owner == null) return;
            if (locked)
            {
                _pageGroup = _owner.Owner.GetComponent<CanvasGroup>() ??
                    _owner.Owner.gameObject.AddComponent<CanvasGroup>();
                _interactable = _pageGroup.interactable;
                _raycasts = _pageGroup.blocksRaycasts;
                _pageGroup.interactable = _pageGroup.blocksRaycasts = false;
                _owner.Page.SetFocus(false);
                Open();
                _owner.Manager.UIManager.EnableGroup(navigationGroup, true, true);
            }
            else
            {
                if (IsOpen) base.Close();
                if (navigationGroup != null)
                    _owner.Manager.UIManager.RemoveGroup(navigationGroup);
                if (_pageGroup != null)
                {
                    _pageGroup.interactable = _interactable;
                    _pageGroup.blocksRaycasts = _raycasts;
                }
                if (_owner.Page != null) _owner.Page.SetFocus(_focus);
                if (_owner.Manager != null)
                    foreach (var group in _groups)
                        if (group != null)
                            _owner.Manager.UIManager.EnableGroup(group, false, false);
            }
            _locked = locked;
        }

        /// <summary>
        /// Returns null, which refuses the test, if the page is stale, already suspended, showing a
        /// prompt or holding invalid values. Otherwise it records the scroll position, ends the
        /// color preview, unlocks the editor and hides the overlay without destroying it.
        /// </summary>
        internal TestBookmark CaptureForTest()
        {
            if (!Valid || Suspended || _prompt != null) return null;
            CommitInputs();
            if (_invalid.Count > 0) return null;
            var bookmark = new TestBookmark
            {
                Scroll = _statsScroll.verticalNormalizedPosition
            };
            _colorEditor.EndPreview(true);
            Suspended = true;
            Lock(false);
            gameObject.SetActive(false);
            return bookmark;
        }

        /// <summary>
        /// Writes the unsaved draft into the blueprint being tested, but only during a valid
        /// suspension.
        /// </summary>
        internal void ApplyTest(TestBookmark bookmark, UnitBlueprint blueprint)
        {
            if (bookmark != null && Valid && Suspended)
                UnitBaseData.Set(blueprint, _draft);
        }

        /// <summary>
        /// Closes the page if there is no bookmark or the page is stale. Otherwise it relocks and
        /// shows the page, and forces a canvas update so the saved scroll position applies to
        /// laid-out content.
        /// </summary>
        internal bool Resume(TestBookmark bookmark)
        {
            if (bookmark == null || !Valid)
            {
                Close();
                return false;
            }
            Suspended = false;
            _resumeFrame = Time.frameCount;
            Lock(true);
            gameObject.SetActive(true);
            PreviewDraft();
            Canvas.ForceUpdateCanvases();
            _statsScroll.StopMovement();
            _statsScroll.verticalNormalizedPosition = bookmark.Scroll;
            EventSystem.current?.SetSelectedGameObject(_back.gameObject);
            return true;
        }

        /// <summary>
        /// Puts back the preview of the last saved settings unless a unit test is running. Failures
        /// there are only logged, so the finally block always unlocks, notifies the owner,
        /// reselects the earlier object and destroys the overlay.
        /// </summary>
        public override void Close()
        {
            if (_closing) return;
            _closing = true;
            try
            {
                _colorEditor?.EndPreview(false);
                if (Valid && !Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit)
                    _owner.Preview(_opening);
            }
            catch (Exception ex)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not restore the base color preview: " + ex.Message);
            }
            finally
            {
                Lock(false);
                if (_owner != null) _owner.Closed();
                if (_previous != null && _previous.activeInHierarchy)
                    EventSystem.current?.SetSelectedGameObject(_previous);
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Closes as soon as the page goes stale. Tab starts a unit test through the manager when
        /// no prompt is open and every value is valid; any other input goes to the base sub-menu
        /// handling.
        /// </summary>
        protected override void Update()
        {
            if (!Valid)
            {
                Close();
                return;
            }
            if (_resumeFrame == Time.frameCount || Suspended) return;
            if (Input.GetKeyDown(KeyCode.Tab) && _prompt == null)
            {
                CommitInputs();
                if (_invalid.Count == 0) _owner.Manager.TestUnit();
                else _note.text = "Correct the highlighted stat values before testing.";
                return;
            }
            base.Update();
        }

        protected override void OnDestroy()
        {
            // If the overlay is destroyed by something other than Close, running Close here still
            // restores the editor's state.
            if (!_closing) Close();
            base.OnDestroy();
        }

        /// <summary>
        /// Carries the stats scroll position from CaptureForTest to Resume.
        /// </summary>
        internal sealed class TestBookmark
        {
            internal float Scroll;
        }
    }
}
