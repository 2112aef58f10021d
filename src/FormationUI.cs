/*
 * A radial color picker for unit base colors: the palette is turned into a tree of color families,
 * and each level is shown as ring sectors around a center button. Clicking a family sector pushes
 * the current family onto a path stack and redraws with the child. The center button pops that
 * stack. Hovering or selecting a sector reports its swatch through the hover callback and rewrites
 * the caption; clicking a swatch sector passes it to the choose callback. Sectors draw their own
 * arc mesh and accept hits only inside their wedge, and the center accepts hits only inside its
 * circle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.VisualAssets.Particles;
using Landfall.TABS.VisualAssets.Particles.Specific;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Owns the ring, its sector buttons and the family navigation stack, and rebuilds all of them on
/// every Show.
/// </summary>
internal sealed class UnitBaseColorWheel
{
    private readonly FormationUI _ui;
    private readonly RectTransform _ring;
    private readonly TMP_Text _caption;
    private readonly Button _back;
    private readonly Action<BaseColorSwatch> _hover;
    private readonly Action<BaseColorSwatch> _choose;
    /// <summary>
    /// Families above the one on screen, most recent last; Back pops from the end, and an empty
    /// stack disables the center button.
    /// </summary>
    private readonly List<Family> _path = [];
    private readonly List<(Button Button, BaseColorWheelSector Sector, BaseColorSwatch Color)> _buttons = [];
    /// <summary>
    /// Kept across rebuilds so that sectors created by a later Show still highlight the chosen
    /// swatch.
    /// </summary>
    private BaseColorSwatch _selected;
    private Family _current;
    /// <summary>
    /// Raised at the end of every Show, because the sector buttons are recreated and any outside
    /// links made through Connect are lost with them.
    /// </summary>
    internal Action NavigationChanged;
    internal Selectable First => _buttons.Count > 0 ? _buttons[0].Button : _back;

    internal UnitBaseColorWheel(RectTransform parent, FormationUI ui, TMP_Text caption, Action<BaseColorSwatch> hover,
        Action<BaseColorSwatch> choose)
    {
        _ui = ui;
        _caption = caption;
        _hover = hover;
        _choose = choose;
        // The aspect fitter keeps the ring square, so the circle math below, which uses half the
        // smaller side as the radius, is not stretched.
        _ring = FormationUI.Rect("NativeStyleColorWheel", parent);
        var fit = _ring.gameObject.AddComponent<AspectRatioFitter>();
        fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        fit.aspectRatio = 1;
        var backdrop = ui.Panel("WheelBackdrop", _ring, FormationUI.Inset);
        FormationUI.Stretch(backdrop.rectTransform, Vector2.zero, Vector2.zero);
        backdrop.sprite = FormationUI.Circle;
        backdrop.raycastTarget = false;
        _back = ui.Button("WheelBack", _ring, "COLORS", Back, FormationUI.Inset, 15);
        _back.GetComponent<Image>().sprite = FormationUI.Circle;
        var centerRect = (RectTransform)_back.transform;
        // The center spans .36 to .64 of the ring, so its radius is .14 of the width, or .28 of
        // the ring radius. That sits just inside the sectors' inner edge at .30.
        centerRect.anchorMin = Vector2.one * .36f;
        centerRect.anchorMax = Vector2.one * .64f;
        centerRect.offsetMin = centerRect.offsetMax = Vector2.zero;
        _back.gameObject.AddComponent<BaseColorWheelCenter>();
        var centerText = _back.GetComponentInChildren<TMP_Text>();
        centerText.enableWordWrapping = true;
        centerText.enableAutoSizing = true;
        centerText.fontSizeMin = 10;
        centerText.fontSizeMax = 15;

        var palette = DM.ContentDatabase.Instance().GetUnitEditorColorPalette();
        var allColors = palette.Colors;
        var families = new List<Family>();
        // Categories with no colors are dropped. A parent with exactly one category keeps that
        // category's colors directly, which skips a level that would hold a single sector.
        foreach (var parentCategory in palette.ColorPaletteParentCatagories ?? [])
        {
            var directFamilies = (parentCategory.colorPaletteCatagories ?? [])
                .Select(category => new Family
                {
                    Name = Caption(category.name),
                    Icon = category.shardImage,
                    Colors = category.ShowTeamColors() ? TeamColors(category.TeamColors) : SolidColors(category.Colors)
                }).Where(item => item.Colors.Length > 0).ToArray();
            if (directFamilies.Length > 0)
                families.Add(new Family
                {
                    Name = Caption(parentCategory.name),
                    Icon = parentCategory.colorWheelSprite,
                    Children = directFamilies.Length > 1 ? directFamilies : null,
                    Colors = directFamilies.Length == 1 ? directFamilies[0].Colors : null
                });
        }
        // If no category yields colors, a flat solid family is used, plus a team family when the
        // palette has team colors.
        if (families.Count == 0)
        {
            families.Add(new Family { Name = "Colors", Colors = SolidColors(allColors) });
            if (palette.TeamColors.Length > 0) families.Add(new Family { Name = "Team colors", Colors = TeamColors(palette.TeamColors) });
        }

        // The root holds only children and the path is empty, so the first screen shows families
        // with the center labelled COLORS and disabled.
        Show(new Family { Name = "Choose a color family", Children = families.ToArray() });
    }

    private sealed class Family
    {
        internal string Name;
        internal Sprite Icon;
        internal Family[] Children;
        internal BaseColorSwatch[] Colors;
    }

    /// <summary>
    /// Plain names pass through. LABEL_ keys are localized, and if no phrase is found the prefix is
    /// stripped, so "LABEL_COLOR_DARK_RED" becomes "DARK RED".
    /// </summary>
    private static string Caption(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Colors";
        if (!name.StartsWith("LABEL_", StringComparison.Ordinal)) return name;
        var phrase = Localizer.GetSinglePhrase(name);
        return string.IsNullOrEmpty(phrase) || phrase == name
            ? name.Replace("LABEL_COLOR_", "").Replace('_', ' ')
            : phrase;
    }

    /// <summary>
    /// A solid swatch stores the same packed value for both teams, with Team left false.
    /// </summary>
    private static BaseColorSwatch[] SolidColors(ColorPaletteData[] colors) =>
        (colors ?? []).Select(color => new BaseColorSwatch
        {
            Red = UnitBaseColorCatalog.Pack(color.m_color),
            Blue = UnitBaseColorCatalog.Pack(color.m_color)
        }).ToArray();

    private static BaseColorSwatch[] TeamColors(TeamColorPaletteData[] colors) =>
        (colors ?? []).Select(color => new BaseColorSwatch
        {
            Red = UnitBaseColorCatalog.Pack(color.m_colorRed),
            Blue = UnitBaseColorCatalog.Pack(color.m_colorBlue),
            Team = true
        }).ToArray();

    private void Show(Family family)
    {
        // Clears any preview first, since the hovered sector is about to be destroyed.
        _hover(null);
        _current = family;
        foreach (var old in _buttons)
        {
            // Destroy is deferred to the end of the frame, so deactivating hides the old sector at
            // once and runs its hover OnDisable before the new sectors appear.
            old.Button.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(old.Button.gameObject);
        }
        _buttons.Clear();
        _caption.text = family.Name;

        // Children take precedence over colors. A family with neither yields zero sectors, and
        // only the center button remains.
        int count = family.Children?.Length ?? family.Colors?.Length ?? 0;
        for (int i = 0; i < count; i++)
        {
            var child = family.Children != null ? family.Children[i] : null;
            var swatch = child == null ? family.Colors[i] : null;
            // The click handler captures this iteration's child or swatch; exactly one of the two
            // is non-null.
            var button = _ui.Button("ColorSector" + i, _ring, "", () =>
            {
                if (child != null)
                {
                    _path.Add(_current);
                    Show(child);
                    // After drilling down, focus moves to the center so a controller can step back
                    // at once.
                    EventSystem.current?.SetSelectedGameObject(_back.gameObject);
                }
                else _choose(swatch);
            }, Color.white, 16);
            FormationUI.Stretch((RectTransform)button.transform, Vector2.zero, Vector2.zero);
            button.GetComponent<Image>().enabled = false;
            var sector = FormationUI.Rect("SectorSurface", button.transform);
            FormationUI.Stretch(sector, Vector2.zero, Vector2.zero);
            var band = sector.gameObject.AddComponent<BaseColorWheelSector>();
            // Angles run clockwise from straight up. With four items, the sectors start at 0, 90,
            // 180 and 270 and each spans 90 degrees.
            band.StartAngle = i * 360f / count;
            band.Span = 360f / count;
            // A family sector previews its own colors, or else the colors of all its grandchildren
            // flattened into one list.
            var samples = child?.Colors ?? child?.Children?.SelectMany(item => item.Colors ?? []).ToArray();
            // A team swatch gets two bands (red then blue) and a solid swatch one. A family gets
            // up to five evenly spaced samples: 12 samples give a step of 2 and indices 0, 2, 4,
            // 6, 8, while 3 samples give a step of 1 and all three.
            band.Bands = swatch != null
                ? swatch.Team
                    ? [swatch.Display(Team.Red), swatch.Display(Team.Blue)]
                    : [swatch.Display(Team.Red)]
                : (samples ?? []).Where((_, index) => index % Math.Max(1, (samples?.Length ?? 0) / 5) == 0).Take(5).Select(color => color.Display(Team.Red)).ToArray();
            // With the sector as target graphic, the button's tint transitions multiply into every
            // band color in OnPopulateMesh.
            button.targetGraphic = band;
            var hover = button.gameObject.AddComponent<BaseColorHover>();
            hover.Enter = () =>
            {
                _hover(swatch);
                // For swatches, the caption shows the red-team packed value as six hex digits.
                _caption.text = child?.Name ?? (swatch.Team ? "Team color" : "Color") + "  #" + swatch.Red.ToString("X6");
                button.transform.localScale = Vector3.one * 1.035f;
            };
            hover.Exit = () =>
            {
                _hover(null);
                _caption.text = _current.Name;
                // Exit can run from OnDisable while the button is being destroyed; Unity's null
                // check skips the scale reset then.
                if (button != null) button.transform.localScale = Vector3.one;
            };
            if (child?.Icon != null)
            {
                // The icon is centered on the sector's mid-angle, .32 of the ring width from the
                // center. That is .64 of the radius, near the middle of the .30 to .94 band.
                float angle = (band.StartAngle + band.Span * .5f) * Mathf.Deg2Rad;
                var icon = _ui.Panel("FamilyIcon", button.transform, Color.white);
                icon.sprite = child.Icon;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                var center = new Vector2(.5f + Mathf.Sin(angle) * .32f, .5f + Mathf.Cos(angle) * .32f);
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = center;
                icon.rectTransform.pivot = Vector2.one * .5f;
                icon.rectTransform.sizeDelta = new Vector2(38, 38);
            }
            _buttons.Add((button, band, swatch));
        }
        // Keeping the center last makes it draw above the full-size sector buttons and receive
        // raycasts first.
        _back.transform.SetAsLastSibling();
        _back.interactable = _path.Count > 0;
        _back.GetComponentInChildren<TMP_Text>().text = _path.Count > 0 ? "<\nBACK" : "COLORS";
        // Left and right wrap around the ring, so with four sectors the first one's left neighbour
        // is the fourth.
        for (int i = 0; i < _buttons.Count; i++)
            _buttons[i].Button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = _buttons[(i + _buttons.Count - 1) % _buttons.Count].Button, selectOnRight = _buttons[(i + 1) % _buttons.Count].Button, selectOnUp = _back, selectOnDown = _back };
        // When there are no sectors, First is the center button itself.
        _back.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnDown = First, selectOnRight = First };
        SetSelected(_selected);
        NavigationChanged?.Invoke();
    }

    /// <summary>
    /// Does nothing at the root; otherwise it restores the parent and focuses its first sector.
    /// </summary>
    private void Back()
    {
        if (_path.Count == 0) return;
        var previous = _path[_path.Count - 1];
        _path.RemoveAt(_path.Count - 1);
        Show(previous);
        EventSystem.current?.SetSelectedGameObject(First.gameObject);
    }

    /// <summary>
    /// Family sectors have no swatch and are never highlighted. SetVerticesDirty is needed because
    /// the highlight is part of the mesh, not of a color change.
    /// </summary>
    internal void SetSelected(BaseColorSwatch selected)
    {
        _selected = selected;
        foreach (var item in _buttons)
        {
            item.Sector.Selected = item.Color?.Same(selected) == true;
            item.Sector.SetVerticesDirty();
        }
    }

    /// <summary>
    /// Only up and down are overwritten, so the wrap-around left/right links survive. Links are
    /// lost on the next Show, which is why NavigationChanged is raised.
    /// </summary>
    internal void Connect(Selectable parts, Selectable value)
    {
        foreach (var item in _buttons)
        {
            var navigation = item.Button.navigation;
            navigation.selectOnUp = parts;
            navigation.selectOnDown = value;
            item.Button.navigation = navigation;
        }
        var back = _back.navigation;
        back.selectOnUp = parts;
        _back.navigation = back;
    }
}

/// <summary>
/// Limits the square center button's hits to its inscribed circle, so its corners do not steal
/// clicks meant for nearby sectors.
/// </summary>
internal sealed class BaseColorWheelCenter : MonoBehaviour, ICanvasRaycastFilter
{
    public bool IsRaycastLocationValid(Vector2 point, Camera camera)
    {
        var rect = (RectTransform)transform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, point, camera, out var local)) return false;
        return (local - rect.rect.center).magnitude <= Mathf.Min(rect.rect.width, rect.rect.height) * .5f;
    }
}

/// <summary>
/// Draws one wedge of the ring as colored arc bands and accepts raycasts only inside that wedge.
/// </summary>
internal sealed class BaseColorWheelSector : MaskableGraphic, ICanvasRaycastFilter
{
    internal float StartAngle;
    internal float Span;
    internal Color[] Bands;
    internal bool Selected;
    /// <summary>
    /// Inner and outer edges as fractions of the radius, which is half the smaller side of the
    /// rect.
    /// </summary>
    private const float Inner = .30f, Outer = .94f;
    public bool IsRaycastLocationValid(Vector2 point, Camera camera)
    {
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, point, camera, out var local)) return false;
        var rect = rectTransform.rect;
        local -= rect.center;
        float radius = Mathf.Min(rect.width, rect.height) * .5f;
        // Max(1, radius) keeps a zero-size rect from dividing by zero.
        float r = local.magnitude / Mathf.Max(1, radius);
        // Clockwise angle from up, relative to the wedge start and wrapped into 0..360. With
        // StartAngle 90, a point straight right gives 0 and falls in the gap.
        float angle = Mathf.Repeat(Mathf.Atan2(local.x, local.y) * Mathf.Rad2Deg - StartAngle, 360);
        return r >= Inner && r <= Outer && angle >= Gap && angle <= Span - Gap;
    }

    /// <summary>
    /// Gap is 6% of the span, capped at one degree: a 90 degree span gets 1 and a 10 degree span
    /// gets 0.6.
    /// </summary>
    private float Gap => Mathf.Min(1, Span * .06f);

    protected override void OnPopulateMesh(VertexHelper vertices)
    {
        vertices.Clear();
        var rect = GetPixelAdjustedRect();
        float radius = Mathf.Min(rect.width, rect.height) * .5f;
        var colors = Bands is { Length: > 0 } ? Bands : [FormationUI.Surface];
        // Bands split the span minus both gaps equally. With StartAngle 90, Span 90 and two bands,
        // they cover 91–135 and 135–179.
        for (int i = 0; i < colors.Length; i++) Arc(vertices, rect.center, radius, Inner, Outer, StartAngle + Gap + (Span - Gap * 2) * i / colors.Length, StartAngle + Gap + (Span - Gap * 2) * (i + 1) / colors.Length, colors[i] * color);
        // Drawn after the fill so the thin white rims at the outer and inner edges lie on top.
        if (Selected)
        {
            var white = Color.white;
            Arc(vertices, rect.center, radius, .915f, Outer, StartAngle + Gap, StartAngle + Span - Gap, white);
            Arc(vertices, rect.center, radius, Inner, .325f, StartAngle + Gap, StartAngle + Span - Gap, white);
        }
    }

    private static void Arc(VertexHelper vertices, Vector2 center, float radius, float inner, float outer, float start, float end, Color tint)
    {
        // Slices the arc into steps of at most 3 degrees, so a 44 degree band becomes 15 quads.
        int parts = Math.Max(1, Mathf.CeilToInt((end - start) / 3));
        for (int i = 0; i < parts; i++)
        {
            float a0 = Mathf.Lerp(start, end, (float)i / parts) * Mathf.Deg2Rad, a1 = Mathf.Lerp(start, end, (float)(i + 1) / parts) * Mathf.Deg2Rad;
            var p0 = new Vector2(Mathf.Sin(a0), Mathf.Cos(a0)); var p1 = new Vector2(Mathf.Sin(a1), Mathf.Cos(a1));
            int q = vertices.currentVertCount;
            vertices.AddVert(center + p0 * (radius * inner), tint, Vector2.zero);
            vertices.AddVert(center + p0 * (radius * outer), tint, Vector2.zero);
            vertices.AddVert(center + p1 * (radius * outer), tint, Vector2.zero);
            vertices.AddVert(center + p1 * (radius * inner), tint, Vector2.zero);
            // Each quad is two triangles over its four vertices, offset by the count before this
            // quad.
            vertices.AddTriangle(q, q + 1, q + 2); vertices.AddTriangle(q, q + 2, q + 3);
        }
    }
}

/// <summary>
/// Merges pointer hover and navigation selection into one pair of Enter/Exit callbacks.
/// </summary>
internal sealed class BaseColorHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    internal Action Enter, Exit;
    private bool _pointer;
    public void OnPointerEnter(PointerEventData data) { _pointer = true; Enter?.Invoke(); }
    public void OnPointerExit(PointerEventData data) { _pointer = false; Exit?.Invoke(); }
    public void OnSelect(BaseEventData data) => Enter?.Invoke();
    /// <summary>
    /// While the pointer is still over the sector, losing selection keeps the preview.
    /// </summary>
    public void OnDeselect(BaseEventData data) { if (!_pointer) Exit?.Invoke(); }
    /// <summary>
    /// Ensures a preview ends when the sector is hidden or destroyed.
    /// </summary>
    private void OnDisable() { _pointer = false; Exit?.Invoke(); }
}
