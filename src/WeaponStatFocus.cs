/*
 * Draws a background behind an input row that fades between normal, highlighted and selected
 * colors depending on pointer hover and input focus. When given a native Selectable, it copies
 * that control's sprite, material and color block. A left click anywhere on the row selects and
 * activates the input field.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponStatFocus : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        Image _background;
        ColorBlock _colors;
        TMP_InputField _input;
        bool _hovered, _focused;

        internal void Setup(FormationUI ui, Selectable native, TMP_InputField input)
        {
            _input = input;
            Image source = native?.targetGraphic as Image;
            _background = ui.Panel("FocusBackground", transform, source != null ? source.color : Color.white, true);
            _background.transform.SetAsFirstSibling();
            FormationUI.Stretch(_background.rectTransform, default, default);
            _background.raycastTarget = false;
            if (source != null) { _background.sprite = source.sprite; _background.type = source.type; _background.material = source.material; }
            _colors = native != null ? native.colors : ColorBlock.defaultColorBlock;
            // Without a native control the row is transparent at rest and turns 18% white on hover
            // or focus.
            if (native == null) { _colors.normalColor = new Color(1, 1, 1, 0); _colors.highlightedColor = _colors.selectedColor = new Color(1, 1, 1, .18f); _colors.fadeDuration = .1f; }
            input.onSelect.AddListener(_ => { _focused = true; Fade(); });
            input.onDeselect.AddListener(_ => { _focused = false; Fade(); });
            Fade(true);
        }

        void Fade(bool immediate = false)
        {
            if (_background == null) return;
            // Focus outranks hover, so a focused field stays in the selected color when the
            // pointer leaves.
            Color color = _focused ? _colors.selectedColor : _hovered ? _colors.highlightedColor : _colors.normalColor;
            _background.CrossFadeColor(color * _colors.colorMultiplier, immediate ? 0 : _colors.fadeDuration, true, true);
        }

        public void OnPointerEnter(PointerEventData e) { _hovered = true; Fade(); }
        public void OnPointerExit(PointerEventData e) { _hovered = false; Fade(); }
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || _input == null) return;
            _input.Select();
            _input.ActivateInputField();
        }

        /// <summary>
        /// The state is cleared on disable, so a reopened row does not come back highlighted.
        /// </summary>
        void OnDisable() { _hovered = _focused = false; Fade(true); }
    }
}
