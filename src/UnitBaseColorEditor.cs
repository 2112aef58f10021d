/*
 * Builds a three-column recolor editor (body-part list, color wheel with hex entry and restore,
 * and a live unit preview) and edits the colors list of a draft UnitBaseSettings, where each
 * region key holds at most one BaseColorValue. Create stores the collaborators, Build lays out the
 * UI, and SetDraft fills the rows and the selection. Row clicks, wheel picks, hex entry, restore
 * and the team buttons change _draft or the selection, then redraw through RefreshSelection and
 * UpdateRows. Hover and edit paths set _dirty, and LateUpdate then pushes the draft, plus any
 * temporary hover override, into the owner's preview. CommitInput runs before the selected part or
 * team changes, so pending hex text lands on the part and team it was typed for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DM;

namespace Tabs.PersistentHealth.Mod
{
 /// <summary>Team-aware base color editor — Red/Blue chips, two-layer wheel, shared palette, hex entry, live preview.</summary>
 internal sealed class UnitBaseColorEditor : MonoBehaviour
 {
  /// <summary>
  /// Team tints used for the RED/BLUE preview buttons; RefreshSelection swaps a button back to the
  /// inset color when its team is not previewed.
  /// </summary>
  static readonly Color Red = new Color(.73f, .28f, .3f);
  static readonly Color Blue = new Color(.31f, .4f, .72f);

  FormationUI _ui;
  UnitBaseEditor _owner;
  GameObject _asset;
  GameObject _previewRoot;
  /// <summary>
  /// The caller's settings object; Choose and RestorePart edit its colors list in place.
  /// </summary>
  UnitBaseSettings _draft;
  /// <summary>
  /// Resolved once from the asset; a region's array index is its part number, and the UI shows
  /// index + 1.
  /// </summary>
  UnitBaseColorCatalog.Region[] _regions;
  RectTransform _partsContent;
  ScrollRect _partsScroll;
  TMP_Text _partTitle;
  TMP_Text _colorType;
  TMP_Text _hexLabel;
  TMP_Text _count;
  TMP_InputField _search;
  TMP_InputField _hex;
  Button _restore;
  Button _redTeam;
  Button _blueTeam;
  Image _currentRed;
  Image _currentBlue;
  UnitBaseColorWheel _wheel;
  UnitBaseColorPreview _preview;
  /// <summary>
  /// Only the rows that pass the current search filter, so a row's list position can differ from
  /// its region index.
  /// </summary>
  readonly List<PartRow> _rows = new List<PartRow>();
  Action<string> _note;
  /// <summary>
  /// Hover state read by ApplyPreview: a wheel hover sets the color and clears the part, and a row
  /// hover sets the part and clears the color.
  /// </summary>
  BaseColorSwatch _hoverColor;
  int _hoverPart = -1;
  /// <summary>
  /// _previewTeam picks the preview team and the team side that hex edits change; _renderedTeam is
  /// the team last applied to _previewRoot.
  /// </summary>
  Team _previewTeam;
  Team _renderedTeam;
  int _selectedPart;
  /// <summary>
  /// Stays false while Build runs, so ApplyHex, CommitInput and OnEnable ignore calls made before
  /// the editor is wired.
  /// </summary>
  bool _ready;
  bool _previewing;
  bool _committing;
  /// <summary>
  /// Starts true so the first LateUpdate after a preview begins applies the draft.
  /// </summary>
  bool _dirty = true;

  /// <summary>
  /// Adds the editor to the parent's GameObject, and the preview team starts at the owner's team.
  /// _ready is set only after Build, so callbacks fired during construction do nothing, and
  /// SetDraft then fills the rows and selection.
  /// </summary>
  internal static UnitBaseColorEditor Create(RectTransform parent, UnitBaseEditor owner, FormationUI ui, GameObject asset, UnitBaseSettings draft, Action<string> note)
  {
   UnitBaseColorEditor editor = parent.gameObject.AddComponent<UnitBaseColorEditor>();
   editor._owner = owner;
   editor._ui = ui;
   editor._asset = asset;
   editor._draft = draft;
   editor._regions = UnitBaseColorCatalog.For(asset);
   editor._previewTeam = owner.Team;
   editor._note = note;
   editor.Build(parent);
   editor._ready = true;
   editor.SetDraft(draft);
   return editor;
  }

  /// <summary>
  /// Stretches a rect between the horizontal anchor fractions left and right over the full height,
  /// with bottom/top insets and a margin on both sides; for example, Box(middle, .22f, .58f, 0f,
  /// 0f, 10f) spans 22%–58% of the width, inset 10 px on each side.
  /// </summary>
  static void Box(RectTransform rect, float left, float right, float bottom = 0f, float top = 0f, float margin = 0f)
  {
   rect.anchorMin = new Vector2(left, 0f);
   rect.anchorMax = new Vector2(right, 1f);
   rect.offsetMin = new Vector2(margin, bottom);
   rect.offsetMax = new Vector2(-margin, -top);
  }

  /// <summary>
  /// Pins a label to the top strip from 12 to 46 px below the top edge, with 18 px side insets,
  /// auto-sizing between 12 and the given size.
  /// </summary>
  TMP_Text Heading(string name, Transform parent, string text, float size = 17f)
  {
   TMP_Text label = _ui.Text(name, parent, text, size, TextAlignmentOptions.Left);
   label.enableAutoSizing = true;
   label.fontSizeMin = 12f;
   label.fontSizeMax = size;
   label.rectTransform.anchorMin = new Vector2(0f, 1f);
   label.rectTransform.anchorMax = Vector2.one;
   label.rectTransform.offsetMin = new Vector2(18f, -46f);
   label.rectTransform.offsetMax = new Vector2(-18f, -12f);
   return label;
  }

  /// <summary>
  /// The columns take 22%, 36% and 42% of the width. _hex and _wheel are created before the final
  /// ShowParts call because ConnectNavigation links the last row to _hex and every row to the
  /// wheel.
  /// </summary>
  void Build(RectTransform parent)
  {
   RectTransform parts = _ui.Panel("BodyParts", parent, FormationUI.Surface).rectTransform;
   Box(parts, 0f, .22f);
   RectTransform middle = _ui.Panel("BodyColorWheel", parent, FormationUI.Surface).rectTransform;
   Box(middle, .22f, .58f, 0f, 0f, 10f);
   RectTransform preview = _ui.Panel("LiveUnitPreview", parent, new Color(.085f, .085f, .125f)).rectTransform;
   Box(preview, .58f, 1f);

   Heading("PartsHeading", parts, "BODY PARTS");
   _count = _ui.Text("PartCount", parts, "", 13f, TextAlignmentOptions.Right, FormationUI.Muted);
   _count.rectTransform.anchorMin = new Vector2(.66f, 1f);
   _count.rectTransform.anchorMax = Vector2.one;
   _count.rectTransform.offsetMin = new Vector2(0f, -46f);
   _count.rectTransform.offsetMax = new Vector2(-18f, -12f);
   // The search box reuses the numeric-field factory with a no-op callback, then switches to
   // Standard content so any text can be typed; filtering runs through onValueChanged.
   _search = _ui.Number("FindPart", parts, _ => { });
   _search.contentType = TMP_InputField.ContentType.Standard;
   _search.characterLimit = 96;
   _search.SetTextWithoutNotify("");
   _search.textComponent.fontSize = 15f;
   TMP_Text placeholder = _ui.Text("Placeholder", _search.textViewport, "Find a part…", 15f, TextAlignmentOptions.Left, FormationUI.Muted);
   FormationUI.Stretch(placeholder.rectTransform);
   _search.placeholder = placeholder;
   RectTransform searchRect = _search.transform as RectTransform;
   searchRect.anchorMin = new Vector2(0f, 1f);
   searchRect.anchorMax = Vector2.one;
   searchRect.offsetMin = new Vector2(14f, -94f);
   searchRect.offsetMax = new Vector2(-14f, -56f);
   _search.onValueChanged.AddListener(_ => ShowParts());
   _partsScroll = _ui.Scroll("PartList", parts, out _partsContent);
   FormationUI.Stretch(_partsScroll.transform as RectTransform, new Vector2(12f, 14f), new Vector2(-12f, -108f));

   _partTitle = Heading("SelectedPart", middle, "Select a body part", 21f);
   TMP_Text family = _ui.Text("PaletteFamily", middle, "Choose a color family", 14f, TextAlignmentOptions.Center, FormationUI.Muted);
   family.rectTransform.anchorMin = new Vector2(0f, 1f);
   family.rectTransform.anchorMax = Vector2.one;
   family.rectTransform.offsetMin = new Vector2(10f, -80f);
   family.rectTransform.offsetMax = new Vector2(-10f, -48f);
   RectTransform wheelArea = FormationUI.Rect("WheelArea", middle);
   FormationUI.Stretch(wheelArea, new Vector2(14f, 170f), new Vector2(-14f, -86f));
   // A swatch hover clears _hoverPart, so ApplyPreview shows the hovered color on the selected
   // part. Choose is the callback that commits a swatch.
   _wheel = new UnitBaseColorWheel(wheelArea, _ui, family, swatch =>
   {
    _hoverPart = -1;
    _hoverColor = swatch;
    _dirty = true;
   }, Choose);
   // Rewires keyboard navigation whenever the wheel reports a change in its navigation.
   _wheel.NavigationChanged = ConnectNavigation;

   RectTransform currentPanel = _ui.Panel("CurrentColor", middle, FormationUI.Inset).rectTransform;
   currentPanel.anchorMin = Vector2.zero;
   currentPanel.anchorMax = new Vector2(1f, 0f);
   currentPanel.offsetMin = new Vector2(18f, 100f);
   currentPanel.offsetMax = new Vector2(-18f, 158f);
   // The blue image is a child that covers the right half of the red square, so a team color shows
   // as a red/blue split, and RefreshSelection hides it for single colors.
   _currentRed = _ui.Panel("Color", currentPanel, Color.white, false);
   FormationUI.Place(_currentRed.rectTransform, 12f, -11f, 36f, 36f);
   _currentRed.raycastTarget = false;
   _currentBlue = _ui.Panel("TeamBlue", _currentRed.transform, Color.white, false);
   _currentBlue.raycastTarget = false;
   Box(_currentBlue.rectTransform, .5f, 1f);
   _colorType = _ui.Text("ColorType", currentPanel, "ORIGINAL", 13f, TextAlignmentOptions.Left, FormationUI.Muted);
   FormationUI.Stretch(_colorType.rectTransform, new Vector2(60f, 0f), new Vector2(-10f, 0f));
   _hexLabel = _ui.Text("HexLabel", middle, "HEX COLOR", 12f, TextAlignmentOptions.Left, FormationUI.Muted);
   _hexLabel.rectTransform.anchorMin = Vector2.zero;
   _hexLabel.rectTransform.anchorMax = new Vector2(.48f, 0f);
   _hexLabel.rectTransform.offsetMin = new Vector2(18f, 72f);
   _hexLabel.rectTransform.offsetMax = new Vector2(-8f, 94f);
   _hex = _ui.Number("HexColor", middle, ApplyHex);
   _hex.contentType = TMP_InputField.ContentType.Alphanumeric;
   // Seven characters leave room for an optional leading '#' plus six hex digits, which ApplyHex
   // strips.
   _hex.characterLimit = 7;
   _hex.textComponent.fontSize = 19f;
   RectTransform hex = _hex.transform as RectTransform;
   hex.anchorMin = Vector2.zero;
   hex.anchorMax = new Vector2(.48f, 0f);
   hex.offsetMin = new Vector2(18f, 22f);
   hex.offsetMax = new Vector2(-8f, 68f);
   _restore = _ui.Button("RestorePart", middle, "RESTORE PART", RestorePart, null, 13f);
   RectTransform restore = _restore.transform as RectTransform;
   restore.anchorMin = new Vector2(.48f, 0f);
   restore.anchorMax = new Vector2(1f, 0f);
   restore.offsetMin = new Vector2(4f, 22f);
   restore.offsetMax = new Vector2(-18f, 68f);

   Heading("PreviewHeading", preview, "LIVE PREVIEW");
   _redTeam = _ui.Button("PreviewRed", preview, "RED", () => SetTeam(Team.Red), Red, 13f);
   _blueTeam = _ui.Button("PreviewBlue", preview, "BLUE", () => SetTeam(Team.Blue), Blue, 13f);
   FormationUI.Place(_redTeam.transform as RectTransform, -150f, -14f, 64f, 34f, Vector2.one, Vector2.one);
   FormationUI.Place(_blueTeam.transform as RectTransform, -78f, -14f, 64f, 34f, Vector2.one, Vector2.one);

   RectTransform viewport = FormationUI.Rect("PreviewViewport", preview);
   FormationUI.Stretch(viewport, new Vector2(8f, 102f), new Vector2(-8f, -58f));
   viewport.gameObject.AddComponent<RectMask2D>();
   RectTransform rendererRect = FormationUI.Rect("UnitRender", viewport);
   RawImage render = rendererRect.gameObject.AddComponent<RawImage>();
   AspectRatioFitter fitter = rendererRect.gameObject.AddComponent<AspectRatioFitter>();
   fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
   fitter.aspectRatio = 1f;
   _preview = rendererRect.gameObject.AddComponent<UnitBaseColorPreview>();
   _preview.Init(_owner, render);

   RectTransform controls = FormationUI.Rect("ViewControls", preview);
   controls.anchorMin = Vector2.zero;
   controls.anchorMax = new Vector2(1f, 0f);
   controls.offsetMin = new Vector2(16f, 44f);
   controls.offsetMax = new Vector2(-16f, 84f);
   (string Name, string Text, UnityAction Action)[] viewButtons =
   {
    ("TurnLeft", "<", () => _preview.Rotate(-30f)),
    ("TurnRight", ">", () => _preview.Rotate(30f)),
    ("ZoomOut", "−", () => _preview.Zoom(1.18f)),
    ("ZoomIn", "+", () => _preview.Zoom(.85f)),
    ("Fit", "FIT", () => _preview.Frame())
   };
   for (int index = 0; index < viewButtons.Length; index++)
   {
    (string name, string text, UnityAction action) = viewButtons[index];
    RectTransform buttonRect = _ui.Button(name, controls, text, action, null, 15f).transform as RectTransform;
    // The buttons share the width equally; with five buttons, index 2 spans anchors 0.4 to 0.6,
    // with 3 px gaps.
    buttonRect.anchorMin = new Vector2(index / (float)viewButtons.Length, 0f);
    buttonRect.anchorMax = new Vector2((index + 1) / (float)viewButtons.Length, 1f);
    buttonRect.offsetMin = new Vector2(3f, 0f);
    buttonRect.offsetMax = new Vector2(-3f, 0f);
   }
   TMP_Text hint = _ui.Text("PreviewHint", preview, "Drag to rotate  ·  Scroll to zoom", 13f, TextAlignmentOptions.Center, FormationUI.Muted);
   hint.rectTransform.anchorMin = Vector2.zero;
   hint.rectTransform.anchorMax = new Vector2(1f, 0f);
   hint.rectTransform.offsetMin = new Vector2(10f, 10f);
   hint.rectTransform.offsetMax = new Vector2(-10f, 35f);
   ShowParts();
  }

  /// <summary>
  /// Cleans a region name for display. It drops a leading "m" before a capital letter (or "m"/"M"
  /// plus whitespace), splits camel case, rewrites vertex-color-unit phrases to "Surface", and
  /// removes a run of four or more digits right before "·". For example, "mLeftArm" becomes "Left
  /// Arm" and "SimpleVertexColorUnit" becomes "Surface".
  /// </summary>
  static string Name(UnitBaseColorCatalog.Region region)
  {
   string part = Regex.Replace(region.Name, "^(?:m(?=[A-Z])|[mM]\\s+)", "").Trim();
   part = Regex.Replace(part, "(?<=[a-z])(?=[A-Z])", " ");
   part = Regex.Replace(part, @"(?:Simple\s+)?Vert(?:ex)?\s+Color\s+Unit", "Surface", RegexOptions.IgnoreCase);
   return Regex.Replace(part, @"\s*\d{4,}(?=\s*·)", "");
  }

  /// <summary>
  /// Looks up the effective color of a part in three steps: the draft entry for the region's key;
  /// then, for regions without a Vertex value, the first palette team color whose red or blue
  /// material matches the region's material (returned as a team swatch); then the region's original
  /// color packed into both sides as a non-team swatch.
  /// </summary>
  BaseColorSwatch Current(int part)
  {
   BaseColorValue existing = _draft.colors.FirstOrDefault(value => value.key == _regions[part].Key);
   if (existing != null) return BaseColorSwatch.From(existing);
   UnitBaseColorCatalog.Region region = _regions[part];
   if (!region.Vertex.HasValue)
   {
    foreach (TeamColorPaletteData data in ContentDatabase.Instance().GetUnitEditorColorPalette().TeamColors)
     if (data.m_materialRed == region.Material || data.m_materialBlue == region.Material)
      return new BaseColorSwatch { Red = UnitBaseColorCatalog.Pack(data.m_colorRed), Blue = UnitBaseColorCatalog.Pack(data.m_colorBlue), Team = true };
   }
   int value = UnitBaseColorCatalog.Pack(region.Original);
   return new BaseColorSwatch { Red = value, Blue = value };
  }

  void ShowParts()
  {
   // Rows are deactivated before Destroy because Destroy takes effect only at the end of the
   // frame, and the old rows would otherwise still show and take part in layout.
   for (int index = _partsContent.childCount - 1; index >= 0; index--)
   {
    GameObject child = _partsContent.GetChild(index).gameObject;
    child.SetActive(false);
    Destroy(child);
   }
   _rows.Clear();
   string filter = _search.text.Trim();
   for (int index = 0; index < _regions.Length; index++)
   {
    // A per-iteration copy, so each row's click and hover lambdas capture their own region index.
    int part = index;
    string name = Name(_regions[index]);
    // A part matches when its display name contains the filter, ignoring case, or when its 1-based
    // number contains it; for example, the filter "2" keeps parts 2, 12 and 20.
    if (filter.Length > 0 && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 && !(index + 1).ToString().Contains(filter)) continue;
    Button button = _ui.Button("BodyPart" + index, _partsContent, "", () => SelectPart(part), FormationUI.Inset, 16f);
    FormationUI.Height(button.transform as RectTransform, 80f);
    Image redSwatch = _ui.Panel("Color", button.transform, Color.white, false);
    FormationUI.Place(redSwatch.rectTransform, 12f, -22f, 34f, 34f);
    redSwatch.raycastTarget = false;
    Image blueSwatch = _ui.Panel("Blue", redSwatch.transform, Color.white, false);
    Box(blueSwatch.rectTransform, .5f, 1f);
    blueSwatch.raycastTarget = false;
    TMP_Text title = _ui.Text("Name", button.transform, (part + 1) + "  " + name, 16f, TextAlignmentOptions.Left);
    title.enableAutoSizing = true;
    title.fontSizeMin = 12f;
    title.fontSizeMax = 16f;
    title.rectTransform.anchorMin = new Vector2(0f, 1f);
    title.rectTransform.anchorMax = Vector2.one;
    title.rectTransform.offsetMin = new Vector2(58f, -40f);
    title.rectTransform.offsetMax = new Vector2(-10f, -10f);
    TMP_Text state = _ui.Text("State", button.transform, "", 12f, TextAlignmentOptions.Left, FormationUI.Muted);
    state.rectTransform.anchorMin = Vector2.zero;
    state.rectTransform.anchorMax = new Vector2(1f, 0f);
    state.rectTransform.offsetMin = new Vector2(58f, 12f);
    state.rectTransform.offsetMax = new Vector2(-10f, 35f);
    BaseColorHover hover = button.gameObject.AddComponent<BaseColorHover>();
    hover.Enter = () => { _hoverPart = part; _hoverColor = null; _dirty = true; };
    // Clears the hover only if this row is still the hovered one, so an Enter on another row that
    // arrives before this Exit is not undone.
    hover.Exit = () => { if (_hoverPart == part) { _hoverPart = -1; _dirty = true; } };
    _rows.Add(new PartRow{Index = part, Button = button, Red = redSwatch, Blue = blueSwatch, State = state});
   }
   // Shows the total region count, whatever the filter is.
   _count.text = _regions.Length.ToString();
   if (_rows.Count == 0)
   {
    // Tells apart an asset with no regions and a filter that matches nothing.
    TMP_Text empty = _ui.Text("NoParts", _partsContent, _regions.Length == 0 ? "No recolorable body parts." : "No matching parts.", 15f, TextAlignmentOptions.Left, FormationUI.Muted);
    empty.enableWordWrapping = true;
    FormationUI.Height(empty.rectTransform, 64f);
   }
   UpdateRows();
   ConnectNavigation();
   _partsScroll.StopMovement();
   // Resets the list to the top after each rebuild.
   _partsScroll.verticalNormalizedPosition = 1f;
  }

  /// <summary>Wires stable, unobstructed browse → body part → active wheel row → hex focus. Scrolling never moves selection.</summary>
  void ConnectNavigation()
  {
   for (int row = 0; row < _rows.Count; row++)
   {
    Button button = _rows[row].Button;
    // Up from the first row goes to the search box, Down from the last row goes to the hex field,
    // and Right from any row enters the wheel.
    button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = _wheel?.First, selectOnUp = row <= 0 ? (Selectable)_search : _rows[row - 1].Button, selectOnDown = row + 1 >= _rows.Count ? (Selectable)_hex : _rows[row + 1].Button };
   }
   // The wheel links back to the selected part's row, or to the search box when the filter hides
   // that row.
   _wheel?.Connect(_rows.FirstOrDefault(row => row.Index == _selectedPart)?.Button ?? (Selectable)_search, _hex);
  }

  /// <summary>
  /// Repaints every visible row's swatch, highlight and state label. A palette team color with no
  /// draft entry still shows a split swatch but is labeled ORIGINAL, because the label checks only
  /// the draft.
  /// </summary>
  void UpdateRows()
  {
   foreach (PartRow row in _rows)
   {
    BaseColorSwatch color = Current(row.Index);
    row.Red.color = color.Display(Team.Red);
    row.Blue.color = color.Display(Team.Blue);
    row.Blue.enabled = color.Team;
    row.Button.GetComponent<Image>().color = row.Index == _selectedPart ? FormationUI.Accent : FormationUI.Inset;
    row.State.text = _draft.colors.Any(value => value.key == _regions[row.Index].Key) ? (color.Team ? "TEAM COLOR" : "CUSTOM COLOR") : "ORIGINAL";
   }
  }

  /// <summary>
  /// CommitInput runs first so hex text being typed is applied to the previously selected part
  /// before _selectedPart changes.
  /// </summary>
  void SelectPart(int index)
  {
   CommitInput();
   _selectedPart = index;
   ClearHover();
   RefreshSelection();
   UpdateRows();
   ConnectNavigation();
  }

  void RefreshSelection()
  {
   // With no regions, hex and restore are disabled and the method returns before touching the
   // wheel, whose selection would need Current(0).
   bool available = _regions.Length > 0;
   _hex.interactable = available;
   _restore.interactable = available;
   if (!available)
   {
    _partTitle.text = "No recolorable body parts";
    _hex.SetTextWithoutNotify("");
    return;
   }
   BaseColorSwatch color = Current(_selectedPart);
   // The hex field shows the blue side only for a team swatch while Blue is previewed, and the red
   // side otherwise. "X6" prints uppercase, zero-padded, so the value 0xFF6633 shows as "FF6633".
   int hex = color.Team && _previewTeam == Team.Blue ? color.Blue : color.Red;
   _partTitle.text = (_selectedPart + 1) + "  " + Name(_regions[_selectedPart]);
   _hex.SetTextWithoutNotify(hex.ToString("X6"));
   _hexLabel.text = !color.Team ? "HEX COLOR" : _previewTeam == Team.Blue ? "BLUE TEAM HEX" : "RED TEAM HEX";
   _currentRed.color = color.Display(Team.Red);
   _currentBlue.color = color.Display(Team.Blue);
   _currentBlue.enabled = color.Team;
   _colorType.text = _draft.colors.Any(value => value.key == _regions[_selectedPart].Key) ? (color.Team ? "TEAM COLOR  ·  RED / BLUE" : "CUSTOM COLOR") : "ORIGINAL COLOR";
   _wheel.SetSelected(color);
   _redTeam.GetComponent<Image>().color = _previewTeam == Team.Red ? Red : FormationUI.Inset;
   _blueTeam.GetComponent<Image>().color = _previewTeam == Team.Blue ? Blue : FormationUI.Inset;
  }

  /// <summary>
  /// Replaces any existing entry for the key, so the draft keeps at most one entry per region. The
  /// chosen color stays as the hover color with _hoverPart at -1, so the preview keeps showing it
  /// on the selected part.
  /// </summary>
  void Choose(BaseColorSwatch color)
  {
   if (_regions.Length == 0) return;
   string key = _regions[_selectedPart].Key;
   _draft.colors.RemoveAll(value => value.key == key);
   _draft.colors.Add(new BaseColorValue { key = key, red = color.Red, blue = color.Blue, team = color.Team });
   _hoverColor = color;
   _hoverPart = -1;
   _dirty = true;
   RefreshSelection();
   UpdateRows();
   _note("Color selected. Save Base, then save the unit to keep your changes.");
  }

  void RestorePart()
  {
   if (_regions.Length == 0) return;
   // With the entry removed, Current falls back to the palette team color or the region's original
   // color.
   _draft.colors.RemoveAll(value => value.key == _regions[_selectedPart].Key);
   ClearHover();
   RefreshSelection();
   UpdateRows();
   _note("Original color restored for this body part.");
  }

  void ApplyHex(string text)
  {
   // The _ready guard drops callbacks that fire during Build.
   if (!_ready || _regions.Length == 0) return;
   text = (text ?? "").Trim().TrimStart('#');
   // Accepts exactly six hex digits after trimming and removing leading '#'. Any other input shows
   // a note and restores the field through RefreshSelection.
   if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int selected))
   {
    _note("Use a six-digit hex color, such as FF6633.");
    RefreshSelection();
    return;
   }
   BaseColorSwatch color = Current(_selectedPart);
   // For a team swatch, only the side of the previewed team changes; typing 00FF00 while Blue is
   // previewed leaves Red untouched. A single color gets both sides.
   if (color.Team)
   {
    if (_previewTeam == Team.Blue) color.Blue = selected;
    else color.Red = selected;
   }
   else color.Red = color.Blue = selected;
   // Choose runs only when Same reports a difference, so re-entering a part's current value adds
   // no draft entry and does not turn ORIGINAL into CUSTOM.
   if (!color.Same(Current(_selectedPart))) Choose(color);
  }

  internal void CommitInput()
  {
   // _committing blocks nested calls while one is in progress, and the finally block resets it
   // even if ApplyHex throws.
   if (!_ready || _committing) return;
   _committing = true;
   try
   {
    if (_hex.isFocused)
    {
     // Text is applied only while the hex field has focus, and the field is then deactivated so
     // its edit session ends.
     ApplyHex(_hex.text);
     _hex.DeactivateInputField();
    }
    ClearHover();
   }
   finally
   {
    _committing = false;
   }
  }

  void SetTeam(Team team)
  {
   // Commits first so pending text goes to the team side it was typed for before the team
   // switches.
   CommitInput();
   _previewTeam = team;
   _dirty = true;
   RefreshSelection();
  }

  internal void SetDraft(UnitBaseSettings draft)
  {
   _draft = draft;
   // Keeps the selection inside the new region range; for example, a previous selection of 7 with
   // 5 regions becomes 4, and zero regions gives 0.
   _selectedPart = Mathf.Clamp(_selectedPart, 0, Math.Max(0, _regions.Length - 1));
   ClearHover();
   UpdateRows();
   RefreshSelection();
   // When the component is inactive, the preview starts later through OnEnable.
   if (isActiveAndEnabled) BeginPreview();
  }

  void ClearHover()
  {
   _hoverColor = null;
   _hoverPart = -1;
   _dirty = true;
  }

  void BeginPreview()
  {
   if (!_ready) return;
   _previewing = true;
   _preview.Begin();
   _dirty = true;
  }

  /// <summary>
  /// When the owner's preview root or the preview team has changed, it first resets the preview
  /// with empty settings, applies the team to every TeamColor, and records what it rendered.
  /// </summary>
  void ApplyPreview()
  {
   GameObject root = _owner?.PreviewRoot;
   if (root == null) return;
   if (root != _previewRoot || _renderedTeam != _previewTeam)
   {
    _owner.Preview(new UnitBaseSettings(), _previewTeam);
    foreach (TeamColor teamColor in TeamRenderers()) teamColor.SetTeamColor(_previewTeam);
    _previewRoot = root;
    _renderedTeam = _previewTeam;
   }
   UnitBaseSettings preview = _draft;
   // The override targets the hovered row, or the selected part when a wheel swatch is hovered.
   // The hoverPart < _regions.Length check skips it when there are no regions.
   int hoverPart = _hoverPart >= 0 ? _hoverPart : _selectedPart;
   if (hoverPart < _regions.Length && (_hoverColor != null || _hoverPart >= 0))
   {
    // Works on a clone, so hover overrides never touch the draft. A row hover with no swatch marks
    // the part with the fixed color 0xFFE4A0.
    preview = _draft.Clone();
    string key = _regions[hoverPart].Key;
    preview.colors.RemoveAll(value => value.key == key);
    BaseColorSwatch color = _hoverColor ?? new BaseColorSwatch { Red = 0xFFE4A0, Blue = 0xFFE4A0 };
    preview.colors.Add(new BaseColorValue { key = key, red = color.Red, blue = color.Blue, team = color.Team });
   }
   _owner.Preview(preview, _previewTeam);
   _dirty = false;
  }

  /// <summary>
  /// Resets the unit only when the preview root is still the owner's and the rider body still uses
  /// this asset. It applies empty settings and the owner's real team colors, then reapplies the
  /// draft if restoreDraft is set.
  /// </summary>
  internal void EndPreview(bool restoreDraft)
  {
   if (!_previewing) return;
   _previewing = false;
   ClearHover();
   _preview.End();
   if (_owner != null && _owner.Manager != null && _previewRoot != null && _previewRoot == _owner.PreviewRoot)
   {
    if (UnitRiderRuntime.Body(_owner.Manager)?.UnitBase == _asset)
    {
     _owner.Preview(new UnitBaseSettings());
     foreach (TeamColor teamColor in TeamRenderers()) teamColor.SetTeamColor(_owner.Team);
     if (restoreDraft) _owner.Preview(_draft);
    }
   }
   // Cleared so the next ApplyPreview fully reinitializes the preview.
   _previewRoot = null;
  }

  IEnumerable<TeamColor> TeamRenderers()
  {
   // Distinct TeamColor components under the non-null preview objects; a null list yields none.
   return (_owner.PreviewObjects ?? Array.Empty<GameObject>()).Where(item => item != null).SelectMany(item => item.GetComponentsInChildren<TeamColor>()).Distinct();
  }

  void OnEnable()
  {
   if (_ready) BeginPreview();
  }

  /// <summary>
  /// Disabling the editor ends the preview and reapplies the draft to the unit.
  /// </summary>
  void OnDisable() => EndPreview(true);

  void LateUpdate()
  {
   if (!_previewing) return;
   // Reapplies when something marked the preview dirty or when the owner's preview root no longer
   // matches the one last rendered.
   if (_dirty || _owner?.PreviewRoot != _previewRoot) ApplyPreview();
  }

  /// <summary>
  /// Index is the region index, not the row's position in _rows.
  /// </summary>
  sealed class PartRow { internal int Index; internal Button Button; internal Image Red, Blue; internal TMP_Text State; }
 }
}
