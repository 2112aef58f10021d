// Stand-in for the TextMeshPro UI text and input field (namespace TMPro), written from the mod's calls; not the package's code.
// Nothing is drawn: text sizes are plain estimates from the character count and the font size.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Horizontal part in the low byte, vertical part in the high byte.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Left = 0x201,
        Center = 0x202,
        Right = 0x204
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1
    }

    [Flags]
    public enum FontStyles
    {
        LowerCase = 8,
        UpperCase = 16
    }

    /// <summary>A font: the set of characters it has glyphs for.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>
        /// This stub keeps plain code points; in TextMeshPro the character table holds
        /// TMP_Character entries.
        /// </summary>
        public List<uint> characterTable = new List<uint>();
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        /// <summary>
        /// tryAddCharacter is ignored here, so a glyph is found only if it is already listed. In
        /// TextMeshPro a dynamic font asset can add a missing glyph from its source font when
        /// tryAddCharacter is true.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characterTable.Contains(character)) return true;
            if (!searchFallbacks) return false;
            foreach (var fallback in fallbackFontAssetTable)
            {
                if (fallback != null && fallback.HasCharacter(character, false, false)) return true;
            }
            return false;
        }
    }

    /// <summary>Text with its settings; sizes are estimated as fontSize/2 per character and 1.2 × fontSize per line.</summary>
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private const float CharacterWidth = 0.5f;
        private const float LineHeight = 1.2f;

        private string _text = "";
        private float _fontSize = 36f;

        public virtual string text
        {
            get { return _text; }
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public float fontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; SetVerticesDirty(); SetLayoutDirty(); }
        }

        private float _fontSizeMin = 18f, _fontSizeMax = 72f, _characterSpacing, _lineSpacing;
        private bool _enableAutoSizing, _enableWordWrapping = true, _richText = true;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        private FontStyles _fontStyle;
        private TextOverflowModes _overflowMode;
        private Vector4 _margin;
        private TMP_FontAsset _font;
        private Material _fontSharedMaterial;

        public float fontSizeMin { get { return _fontSizeMin; } set { _fontSizeMin = value; SetVerticesDirty(); } }
        public float fontSizeMax { get { return _fontSizeMax; } set { _fontSizeMax = value; SetVerticesDirty(); } }
        public bool enableAutoSizing { get { return _enableAutoSizing; } set { _enableAutoSizing = value; SetVerticesDirty(); } }
        public TextAlignmentOptions alignment { get { return _alignment; } set { _alignment = value; SetVerticesDirty(); } }
        public FontStyles fontStyle { get { return _fontStyle; } set { _fontStyle = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public bool enableWordWrapping { get { return _enableWordWrapping; } set { _enableWordWrapping = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public TextOverflowModes overflowMode { get { return _overflowMode; } set { _overflowMode = value; SetVerticesDirty(); } }
        public bool richText { get { return _richText; } set { _richText = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public Vector4 margin { get { return _margin; } set { _margin = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public float characterSpacing { get { return _characterSpacing; } set { _characterSpacing = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public float lineSpacing { get { return _lineSpacing; } set { _lineSpacing = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public TMP_FontAsset font { get { return _font; } set { _font = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public Material fontSharedMaterial { get { return _fontSharedMaterial; } set { _fontSharedMaterial = value; SetMaterialDirty(); } }

        /// <summary>True after a change that would alter the text mesh, until <see cref="ForceMeshUpdate"/>.</summary>
        public bool havePropertiesChanged { get; set; }

        public override void SetVerticesDirty()
        {
            base.SetVerticesDirty();
            havePropertiesChanged = true;
        }

        /// <summary>Nothing is drawn, so there is no mesh to refresh (the estimates are always current); it clears havePropertiesChanged.</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            havePropertiesChanged = false;
        }

        /// <summary>The text as shown: rich-text tags removed when rich text is on.</summary>
        protected string VisibleText()
        {
            var shown = _text ?? "";
            // Any text between angle brackets is removed here. TextMeshPro removes only the tags
            // it recognises and shows unknown tags as literal text, so sizes can differ for such
            // strings.
            if (richText) shown = Regex.Replace(shown, "<[^<>]*>", "");
            if ((fontStyle & FontStyles.UpperCase) != 0) shown = shown.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) shown = shown.ToLowerInvariant();
            return shown;
        }

        private float CharWidth()
        {
            return _fontSize * CharacterWidth + characterSpacing * _fontSize * 0.01f;
        }

        private string[] Lines()
        {
            return VisibleText().Split('\n');
        }

        /// <summary>Width of the longest line, margins not included.</summary>
        private float TextWidth()
        {
            int longest = 0;
            foreach (var line in Lines()) longest = Math.Max(longest, line.Length);
            return longest * CharWidth();
        }

        /// <summary>Height of all lines, wrapped at <paramref name="width"/> when word wrapping is on and a width is given.</summary>
        private float TextHeight(float width)
        {
            var lines = Lines();
            if (lines.Length == 1 && lines[0].Length == 0) return 0f;
            int count = 0;
            foreach (var line in lines)
            {
                float length = line.Length * CharWidth();
                count += enableWordWrapping && width > 0f ? Math.Max(1, Mathf.CeilToInt(length / width)) : 1;
            }
            return count * _fontSize * LineHeight + Math.Max(0, count - 1) * lineSpacing * _fontSize * 0.01f;
        }

        public virtual float preferredWidth { get { return TextWidth() + margin.x + margin.z; } }

        public virtual float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width - margin.x - margin.z : 0f;
                return TextHeight(width) + margin.y + margin.w;
            }
        }

        public virtual float minWidth { get { return 0f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 0; } }

        /// <summary>Where the text lies in local space, placed by the alignment inside the rectangle less the margins.</summary>
        public Bounds textBounds
        {
            get
            {
                var r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                float left = r.xMin + margin.x, right = r.xMax - margin.z;
                float top = r.yMax - margin.y, bottom = r.yMin + margin.w;
                float width = TextWidth();
                if (enableWordWrapping) width = Mathf.Min(width, Mathf.Max(0f, right - left));
                float height = TextHeight(right - left);
                int horizontal = (int)alignment & 0xff;
                int vertical = (int)alignment & 0xff00;
                float x = horizontal == 0x04 ? right - width * 0.5f
                    : horizontal == 0x02 ? (left + right) * 0.5f
                    : left + width * 0.5f;
                float y = vertical == 0x100 ? top - height * 0.5f
                    : vertical == 0x400 ? bottom + height * 0.5f
                    : (top + bottom) * 0.5f;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(width, height, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// An editable text box. Setting <see cref="text"/> raises onValueChanged; ending the edit (deactivating, submitting,
    /// losing the selection) raises onEndEdit with the text.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Password = 7,
            Pin = 8
        }

        public enum LineType
        {
            SingleLine = 0
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = "";
        private TMP_Text _textComponent;
        private int _characterLimit;
        private int _anchor, _focus;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        /// <summary>
        /// This is a plain property here. In TextMeshPro, setting contentType also adjusts the line
        /// type, keyboard type and character validation to match, for example Pin limits input to
        /// digits.
        /// </summary>
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public bool onFocusSelectAll { get; set; } = true;

        public bool isFocused { get; private set; }

        /// <summary>True when the last edit ended by cancelling; nothing here cancels an edit.</summary>
        public bool wasCanceled { get; private set; }

        public TMP_Text textComponent
        {
            get { return _textComponent; }
            set { _textComponent = value; ShowText(); }
        }

        public int characterLimit
        {
            get { return _characterLimit; }
            set
            {
                _characterLimit = Math.Max(0, value);
                if (_characterLimit > 0 && _text.Length > _characterLimit) text = _text.Substring(0, _characterLimit);
            }
        }

        public string text
        {
            get { return _text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        /// <summary>What the unit picker calls on its search field (FormationPickerSearch): the same as SetTextWithoutNotify.</summary>
        public void SetTextNoNotify(string input)
        {
            // TextMeshPro's input field has no method of this name; its own method is
            // SetTextWithoutNotify.
            SetText(input, false);
        }

        private void SetText(string input, bool notify)
        {
            input = input ?? "";
            // Only the length limit is applied here. In TextMeshPro, a single-line field also
            // strips newlines, and a field with character validation filters each character before
            // storing it.
            if (_characterLimit > 0 && input.Length > _characterLimit) input = input.Substring(0, _characterLimit);
            if (_text == input) return;
            _text = input;
            _anchor = Math.Min(_anchor, _text.Length);
            _focus = Math.Min(_focus, _text.Length);
            ShowText();
            if (notify) onValueChanged.Invoke(_text);
        }

        /// <summary>Shows the current text in the text component.</summary>
        public void ForceLabelUpdate()
        {
            ShowText();
        }

        private void ShowText()
        {
            if (_textComponent != null) _textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin
                ? new string('*', _text.Length) : _text;
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
        }

        public int selectionStringAnchorPosition
        {
            get { return _anchor; }
            set { _anchor = Mathf.Clamp(value, 0, _text.Length); }
        }

        public int selectionStringFocusPosition
        {
            get { return _focus; }
            set { _focus = Mathf.Clamp(value, 0, _text.Length); }
        }

        public int selectionAnchorPosition
        {
            get { return _anchor; }
            set { selectionStringAnchorPosition = value; }
        }

        public int selectionFocusPosition
        {
            get { return _focus; }
            set { selectionStringFocusPosition = value; }
        }

        /// <summary>Starts editing: the field takes focus and selects all its text when onFocusSelectAll is set.</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (isFocused) return;
            // Focus is taken at once here; in TextMeshPro activation is deferred, and isFocused
            // becomes true only on the next frame's update.
            isFocused = true;
            wasCanceled = false;
            _anchor = onFocusSelectAll ? 0 : _text.Length;
            _focus = _text.Length;
        }

        /// <summary>Ends editing and raises onEndEdit with the text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            if (clearSelection) _anchor = _focus;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(_text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(_text);
        }

        /// <summary>Submitting a focused field ends the edit (onEndEdit) and raises onSubmit; otherwise it starts editing.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused)
            {
                ActivateInputField();
                return;
            }
            DeactivateInputField();
            onSubmit.Invoke(_text);
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
