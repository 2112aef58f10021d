/*
 * Builds menu widgets in code from one font template, an optional rounded sprite and optional
 * sounds. Rect creates each bare object. Panel, Text, Button, Number, Portrait and Scroll build on
 * it and return components that are ready to use. Place, Stretch and Height set their layout. The
 * circle and ring sprites are generated once, shared by every instance and freed with
 * ReleaseAssets.
 */
using TMPro;
using Tabs.PersistentHealth.Mod;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod;
/// <summary>Shared primitives for menu UI built in code.</summary>
internal sealed class FormationUI {
    internal static readonly Color Surface = new Color(0.150f, 0.150f, 0.200f);
    internal static readonly Color Inset = new Color(0.065f, 0.065f, 0.105f);
    internal static readonly Color Accent = new Color(0.450f, 0.520f, 0.820f);
    internal static readonly Color Placement = new Color(0.380f, 0.800f, 0.880f);
    internal static readonly Color Muted = new Color(0.670f, 0.680f, 0.760f);
    internal static readonly Color Danger = new Color(0.570f, 0.230f, 0.260f);
    /// <summary>
    /// Created on first access and shared until ReleaseAssets clears it.
    /// </summary>
    internal static Sprite Circle => s_circle ??= Shape(false);
    internal static Sprite Ring => s_ring ??= Shape(true);
    /// <summary>
    /// The font's asset and shared material are copied into each text; a null font or sprite falls
    /// back to the TMP default or to a plain rect.
    /// </summary>
    internal FormationUI(TMP_Text font, Sprite rounded = null, UISounds sounds = null) { _font = font; _rounded = rounded; _sounds = sounds; }
    internal static RectTransform Rect(string name, Transform parent) {
        // Takes the parent's layer so cameras and raycasts treat the child like its parent;
        // SetParent(false) keeps the fresh local values.
        var obj = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        obj.transform.SetParent(parent, false);
        return (RectTransform)obj.transform;
    }
    internal Image Panel(string name, Transform parent, Color color, bool rounded = true) {
        var image = Rect(name, parent).gameObject.AddComponent<Image>();
        image.color = color;
        // Sliced mode is used only when a rounded sprite was given.
        if (rounded && _rounded != null) { image.sprite = _rounded; image.type = Image.Type.Sliced; }
        return image;
    }
    internal TextMeshProUGUI Text(string name, Transform parent, string text, float size = 18,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left, Color? color = null) {
        var tmp = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (_font != null) { tmp.font = _font.font; tmp.fontSharedMaterial = _font.fontSharedMaterial; }
        tmp.text = text; tmp.fontSize = size; tmp.alignment = alignment; tmp.color = color ?? Color.white;
        // Text ignores raycasts so it never blocks clicks on the control beneath it; long text is
        // cut with an ellipsis instead of wrapping.
        tmp.raycastTarget = false; tmp.richText = false; tmp.enableWordWrapping = false;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        return tmp;
    }
    internal Button Button(string name, Transform parent, string label, UnityAction action, Color? color = null, float fontSize = 16) {
        var image = Panel(name, parent, color ?? Inset);
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        var colors = button.colors;
        // ColorTint multiplies the image colour, so components above 1 brighten on hover. Selected
        // matches highlighted so keyboard focus looks the same.
        colors.normalColor = Color.white; colors.highlightedColor = new Color(1.24f, 1.24f, 1.30f);
        colors.selectedColor = colors.highlightedColor;
        colors.pressedColor = new Color(0.72f, 0.72f, 0.80f); colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.6f);
        colors.fadeDuration = 0.1f; button.colors = colors;
        button.onClick.AddListener(action);
        var caption = Text("Label", image.transform, label, fontSize, TextAlignmentOptions.Center) ;
        Stretch(caption.rectTransform, new Vector2(8f, 0f), new Vector2(-8f, 0f));
        if (_sounds != null) {
            var custom = image.gameObject.AddComponent<UISounds>();
            // Copies only the enter and click sounds from the template component.
            custom.forceSound = true; custom.EnterRef = _sounds.EnterRef; custom.ClickRef = _sounds.ClickRef;
        }
        return button;
    }
    /// <summary>Replaces the generic panel highlight with the exact background of
    /// a native selectable.</summary>
    internal void MatchRowHover(Button button, Selectable nativeRow) {
        bool active = button.gameObject.activeSelf;
        button.gameObject.SetActive(false);
        var native = nativeRow?.targetGraphic as Image;
        var image = Panel("HoverBackground", button.transform, native != null ? native.color : Color.white);
        // First sibling so the background renders behind the label; it reaches 11 units past each
        // side.
        image.transform.SetAsFirstSibling();
        Stretch(image.rectTransform, new Vector2(-11f, 0f), new Vector2(11f, 0f));
        if (native != null) {
            image.sprite = native.sprite; image.type = native.type; image.material = native.material;
            image.pixelsPerUnitMultiplier = native.pixelsPerUnitMultiplier;
        }
        button.targetGraphic = image;
        button.transition = Selectable.Transition.ColorTint;
        // Without a native row, the fallback is invisible at rest with a faint white wash on hover
        // or selection.
        if (nativeRow != null) button.colors = nativeRow.colors; else {
            var colors = button.colors;
            colors.normalColor = new Color(1f, 1f, 1f, 0f);
            colors.selectedColor = colors.highlightedColor = new Color(1f, 1f, 1f, 18f / 255f);
            colors.pressedColor = new Color(1f, 1f, 1f, 50f / 255f);
            colors.disabledColor = new Color(48f / 255f, 48f / 255f, 59f / 255f, 0f);
            colors.colorMultiplier = 1f; colors.fadeDuration = 0.1f; button.colors = colors;
        }
        button.gameObject.SetActive(active);
    }
    /// <summary>
    /// The object stays inactive until the viewport, text and colours are wired, and is activated
    /// last. The callback gets the string only when editing ends, not on every keystroke. A native
    /// field supplies caret, selection and transition settings; otherwise fixed defaults apply.
    /// </summary>
    internal TMP_InputField Number(string name, Transform parent, UnityAction<string> changed, TMP_InputField native = null) {
        var image = Panel(name, parent, Inset);
        image.gameObject.SetActive(false);
        var input = image.gameObject.AddComponent<TMP_InputField>();
        input.targetGraphic = image;
        var viewport = Rect("Text area", image.transform);
        Stretch(viewport, new Vector2(14f, 3f), new Vector2(-14f, -3f));
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = Text("Value", viewport, "0", 22);
        Stretch(text.rectTransform);
        text.overflowMode = TextOverflowModes.Overflow;
        input.textViewport = viewport; input.textComponent = text; input.contentType = TMP_InputField.ContentType.DecimalNumber;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.customCaretColor = native == null || native.customCaretColor;
        input.caretColor = native != null ? native.caretColor : Color.white;
        input.caretBlinkRate = native != null ? native.caretBlinkRate : 0.85f;
        input.caretWidth = native != null ? native.caretWidth : 1;
        input.selectionColor = native != null ? native.selectionColor : new Color(0.24f, 0.44f, 0.70f, 0.75f);
        input.onFocusSelectAll = native == null || native.onFocusSelectAll;
        if (native != null) input.colors = native.colors;
        input.onEndEdit.AddListener(changed);
        image.gameObject.SetActive(true);
        return input;
    }
    internal Image Portrait(string name, Transform parent, Landfall.TABS.UnitBlueprint blueprint, float size) {
        var frame = Panel(name, parent, new Color(0.83f, 0.84f, 0.90f), false);
        // The frame shows as a light rim because the mask inside it is inset 2 units on every
        // side.
        frame.sprite = Circle; frame.rectTransform.sizeDelta = new Vector2(size, size); frame.raycastTarget = false;
        var mask = Panel("Mask", frame.transform, Color.white, false);
        mask.sprite = Circle; Stretch(mask.rectTransform, Vector2.one * 2f, Vector2.one * -2f);
        mask.raycastTarget = false; mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        // Native roster portraits carry their own opaque body backdrop. Tint all
        // unit handles to the same dark backdrop rather than showing transparent
        // gaps around silhouettes.
        var backdrop = Panel("Backdrop", mask.transform, Inset, false);
        Stretch(backdrop.rectTransform); backdrop.raycastTarget = false;
        var portrait = Panel("Portrait", mask.transform, Color.white, false);
        Stretch(portrait.rectTransform); portrait.preserveAspect = true; portrait.raycastTarget = false;
        // Hidden until the async icon arrives. The callback checks for a destroyed image because
        // the handle may be gone by then. Non-custom units are shrunk to 70%.
        portrait.enabled = false;
        if (blueprint?.Entity != null) {
            blueprint.Entity.GetSpriteIconAsync(sprite => {
                if (portrait == null || sprite == null) return;
                portrait.sprite = sprite; portrait.enabled = true;
                if (!blueprint.IsCustomUnit) portrait.transform.localScale = Vector3.one * 0.7f;
            });
        }
        return frame;
    }
    /// <summary>
    /// Defaults anchor and pivot to the top-left corner, so x and y are offsets from the parent's
    /// top-left.
    /// </summary>
    internal static void Place(RectTransform rect, float x, float y, float width, float height,
        Vector2? anchor = null, Vector2? pivot = null) {
        rect.anchorMin = rect.anchorMax = anchor ?? new Vector2(0f, 1f);
        rect.pivot = pivot ?? new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
    }
    internal static void Place(Transform rect, float x, float y, float width, float height,
        Vector2? anchor = null, Vector2? pivot = null) => Place((RectTransform)rect, x, y, width, height, anchor, pivot);
    /// <summary>
    /// Offsets are measured from the parent's edges; the defaults fill the parent exactly.
    /// </summary>
    internal static void Stretch(RectTransform rect, Vector2 min = default, Vector2 max = default) {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = min; rect.offsetMax = max;
    }
    internal static void Height(RectTransform rect, float height) {
        var element = rect.GetComponent<LayoutElement>() ?? rect.gameObject.AddComponent<LayoutElement>();
        // Fixes the height for layout groups; zero flexible height stops extra space from
        // stretching the element.
        element.minHeight = element.preferredHeight = height; element.flexibleHeight = 0;
    }
    /// <summary>
    /// The container is both mask and viewport. Content is anchored to the top and grows downward
    /// to its preferred height. A scrollType given by the caller must derive from ScrollRect for
    /// the cast to work.
    /// </summary>
    internal ScrollRect Scroll(string name, Transform parent, out RectTransform content, System.Type scrollType = null) {
        var container = Panel(name, parent, Color.clear, false).rectTransform;
        container.gameObject.AddComponent<RectMask2D>();
        var scroll = (ScrollRect)container.gameObject.AddComponent(scrollType ?? typeof(ScrollRect));
        scroll.viewport = container; scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 38f; scroll.decelerationRate = 0.08f;
        content = Rect("Content", container);
        content.anchorMin = new Vector2(0f, 1f); content.anchorMax = Vector2.one; content.pivot = new Vector2(.5f, 1f);
        content.sizeDelta = Vector2.zero;
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 8f; layout.childControlHeight = true; layout.childControlWidth = true;
        layout.childForceExpandHeight = false; layout.childForceExpandWidth = true;
        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        scroll.content = content;
        // Adds keyboard-follow scrolling to every list built here.
        var focus = container.gameObject.AddComponent<FormationScrollFocus>();
        focus.Scroll = scroll;
        return scroll;
    }

    private readonly TMP_Text _font;
    private readonly Sprite _rounded;
    private readonly UISounds _sounds;

    private static Sprite s_circle, s_ring;

    private static Sprite Shape(bool ring) {
        var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        var pixels = new Color[96 * 96];
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++) {
            // Distance from each pixel centre to the texture centre at 48.
            float radius = Vector2.Distance(new Vector2(x + .5f, y + .5f), Vector2.one * 48f);
            // Fades over the last unit before radius 47, which softens the edge: radius 46.5 gives
            // alpha .5.
            float alpha = Mathf.Clamp01(47f - radius);
            // The ring also fades in from radius 44.5, leaving a band about 2.5 units wide; radius
            // 45 gets .5 from this factor.
            if (ring) alpha *= Mathf.Clamp01(radius - 44.5f);
            pixels[y * 96 + x] = new Color(1, 1, 1, alpha);
        }
        // The second argument frees the CPU copy of the pixels once they are uploaded.
        texture.SetPixels(pixels); texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, 96, 96), Vector2.one * .5f);
        sprite.name = ring ? "Formation ring" : "Formation circle";
        return sprite;
    }

    /// <summary>The generated shapes are application-lifetime assets. Releasing
    /// them avoids leaking one texture/sprite pair per mod load.</summary>
    internal static void ReleaseAssets() {
        // Each texture is destroyed along with its sprite, and the fields are nulled, so the next
        // Circle or Ring access builds fresh ones.
        foreach (var sprite in new[] { s_circle, s_ring }) if (sprite != null) {
            UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }
        s_ring = null; s_circle = null;
    }
}
