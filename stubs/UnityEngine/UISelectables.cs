// Stand-in for the engine's selectable UI controls (Selectable, Navigation, ColorBlock, SpriteState, Button), written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Where keyboard/gamepad moves go from a selectable.</summary>
    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation
        {
            get { return new Navigation { mode = Mode.Automatic }; }
        }
    }

    /// <summary>Tints a selectable's graphic takes in each state.</summary>
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = Color.white,
                    highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
                    pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
                    selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
                    disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    /// <summary>
    /// Empty in this stub; Unity's SpriteState holds the highlighted, pressed, selected and
    /// disabled sprites that sprite-swap transitions use.
    /// </summary>
    [Serializable]
    public struct SpriteState
    {
    }

    /// <summary>
    /// A control that can be selected, hovered and pressed. It keeps its state; the visual transition is not drawn.
    /// </summary>
    public class Selectable : UIBehaviour, IMoveHandler,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Unity's enum also has SpriteSwap (2) and Animation (3); this stub defines only these
        /// two.
        /// </summary>
        public enum Transition
        {
            None = 0,
            ColorTint = 1
        }

        private static readonly List<Selectable> s_enabled = new List<Selectable>();

        private bool _interactable = true;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }

        public bool interactable
        {
            get { return _interactable; }
            set
            {
                _interactable = value;
                if (!value && hasSelection && EventSystem.current != null
                    && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        protected bool isPointerInside { get; set; }
        protected bool hasSelection { get; set; }

        /// <summary>Interactable, and no CanvasGroup above it turns interaction off.</summary>
        public virtual bool IsInteractable()
        {
            if (!_interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system == null || system.alreadySelecting) return;
            system.SetSelectedGameObject(gameObject);
        }

        public virtual Selectable FindSelectableOnLeft()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnLeft;
            return (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(new Vector3(-1f, 0f, 0f)) : null;
        }

        public virtual Selectable FindSelectableOnRight()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnRight;
            return (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(new Vector3(1f, 0f, 0f)) : null;
        }

        public virtual Selectable FindSelectableOnUp()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnUp;
            return (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(new Vector3(0f, 1f, 0f)) : null;
        }

        public virtual Selectable FindSelectableOnDown()
        {
            if (navigation.mode == Navigation.Mode.Explicit) return navigation.selectOnDown;
            return (navigation.mode & Navigation.Mode.Vertical) != 0 ? FindSelectable(new Vector3(0f, -1f, 0f)) : null;
        }

        /// <summary>
        /// The nearest enabled, navigable selectable whose centre lies on the side <paramref name="localDirection"/>
        /// points to; nearer and better aligned ones win.
        /// </summary>
        public Selectable FindSelectable(Vector3 localDirection)
        {
            var direction = transform.TransformDirection(localDirection).normalized;
            // Distances are measured from this control's centre; Unity measures them from the
            // point on this control's rectangle edge in the search direction.
            var from = Centre(this);
            Selectable best = null;
            float bestScore = 0f;
            foreach (var other in s_enabled)
            {
                if (other == null || other == this || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None) continue;
                var offset = Centre(other) - from;
                float along = Vector3.Dot(direction, offset);
                if (along <= 0f) continue;
                float score = along / offset.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }
            return best;
        }

        private static Vector3 Centre(Selectable selectable)
        {
            var rect = selectable.transform as RectTransform;
            if (rect == null) return selectable.transform.position;
            var centre = rect.rect.center;
            return rect.TransformPoint(new Vector3(centre.x, centre.y, 0f));
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: Navigate(eventData, FindSelectableOnLeft()); break;
                case MoveDirection.Right: Navigate(eventData, FindSelectableOnRight()); break;
                case MoveDirection.Up: Navigate(eventData, FindSelectableOnUp()); break;
                case MoveDirection.Down: Navigate(eventData, FindSelectableOnDown()); break;
            }
        }

        private static void Navigate(AxisEventData eventData, Selectable target)
        {
            if (target == null || !target.IsActive()) return;
            eventData.selectedObject = target.gameObject;
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_enabled.Contains(this)) s_enabled.Add(this);
        }

        protected override void OnDisable()
        {
            s_enabled.Remove(this);
            isPointerInside = hasSelection = false;
            base.OnDisable();
        }
    }

    /// <summary>Invokes onClick when clicked with the left button or submitted, while active and interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return _onClick; }
            set { _onClick = value; }
        }

        /// <summary>
        /// In this stub only OnPointerClick reaches Press; Unity's Button also implements
        /// ISubmitHandler, so a submit event presses it as well.
        /// </summary>
        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            _onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
    }
}
