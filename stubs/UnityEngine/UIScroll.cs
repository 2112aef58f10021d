// Stand-in for the engine's ScrollRect and Scrollbar, written from the mod's calls; not the engine's code.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Moves its content rectangle inside the viewport. The normalized positions are measured from the content's and
    /// the viewport's rectangles: 0 shows the left/bottom end of the content, 1 the right/top end.
    /// </summary>
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler,
        IEndDragHandler, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        /// <summary>
        /// Only AutoHide is defined in this stub, and the stub never reads
        /// verticalScrollbarVisibility; Unity's enum also has Permanent (0) and
        /// AutoHideAndExpandViewport (2).
        /// </summary>
        public enum ScrollbarVisibility
        {
            AutoHide = 1
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        /// <summary>
        /// Only a vertical scrollbar is kept here; Unity's ScrollRect also links a
        /// horizontalScrollbar.
        /// </summary>
        private Scrollbar _verticalScrollbar;
        private bool _dragging;
        private Vector2 _pointerStart;
        private Vector2 _contentStart;
        private Vector2 _previous;
        private bool _hasPrevious;
        private Vector2 _lastFrame;
        private bool _hasLastFrame;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// Elasticity is stored but never read: Elastic content that is out of bounds snaps back
        /// within one LateUpdate, where Unity eases it back with SmoothDamp over about this many
        /// seconds.
        /// </summary>
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get { return _verticalScrollbar; }
            set
            {
                if (_verticalScrollbar != null) _verticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                _verticalScrollbar = value;
                if (value != null) value.onValueChanged.AddListener(SetVerticalNormalizedPosition);
                UpdateScrollbars();
            }
        }

        public RectTransform rectTransform { get { return RectOf(this); } }

        protected RectTransform viewRect { get { return viewport != null ? viewport : rectTransform; } }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (content == null || viewRect == null) return;
            ContentBounds(out var min, out var max);
            var view = viewRect.rect;
            float viewMin = axis == 0 ? view.xMin : view.yMin;
            float viewSize = axis == 0 ? view.width : view.height;
            float contentMin = axis == 0 ? min.x : min.y;
            float contentSize = axis == 0 ? max.x - min.x : max.y - min.y;
            float wanted = viewMin - value * (contentSize - viewSize);
            float shift = wanted - contentMin;
            // When it moves the content, Unity also sets this axis's velocity to zero; this stub
            // leaves velocity as it is, so a fling that is still running keeps going.
            if (Mathf.Abs(shift) < 1e-5f) return;
            MoveContent(axis == 0 ? new Vector2(shift, 0f) : new Vector2(0f, shift));
            ValueChanged();
        }

        private float GetNormalizedPosition(int axis)
        {
            if (content == null || viewRect == null) return 0f;
            ContentBounds(out var min, out var max);
            var view = viewRect.rect;
            float viewMin = axis == 0 ? view.xMin : view.yMin;
            float viewSize = axis == 0 ? view.width : view.height;
            float contentMin = axis == 0 ? min.x : min.y;
            float contentSize = axis == 0 ? max.x - min.x : max.y - min.y;
            float hidden = contentSize - viewSize;
            if (hidden <= 0f) return viewMin > contentMin + 0.001f ? 1f : 0f;
            return (viewMin - contentMin) / hidden;
        }

        private void SetVerticalNormalizedPosition(float value) { SetNormalizedPosition(value, 1); }

        /// <summary>The content's rectangle in the viewport's space.</summary>
        private void ContentBounds(out Vector2 min, out Vector2 max)
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var view = viewRect;
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in corners)
            {
                var p = view.InverseTransformPoint(corner);
                min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
                max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
            }
        }

        /// <summary>Moves the content by a shift given in the viewport's space.</summary>
        private void MoveContent(Vector2 shift)
        {
            var world = viewRect.TransformVector(new Vector3(shift.x, shift.y, 0f));
            var local = content.parent != null ? content.parent.InverseTransformVector(world) : world;
            var position = content.anchoredPosition;
            content.anchoredPosition = new Vector2(position.x + local.x, position.y + local.y);
        }

        /// <summary>Shift that keeps the content over the viewport (or, when smaller, inside it).</summary>
        private Vector2 ClampShift()
        {
            ContentBounds(out var min, out var max);
            var view = viewRect.rect;
            return new Vector2(
                horizontal ? AxisShift(min.x, max.x, view.xMin, view.xMax) : 0f,
                vertical ? AxisShift(min.y, max.y, view.yMin, view.yMax) : 0f);
        }

        private static float AxisShift(float contentMin, float contentMax, float viewMin, float viewMax)
        {
            if (contentMax - contentMin >= viewMax - viewMin)
            {
                if (contentMin > viewMin) return viewMin - contentMin;
                if (contentMax < viewMax) return viewMax - contentMax;
                return 0f;
            }
            if (contentMin < viewMin) return viewMin - contentMin;
            if (contentMax > viewMax) return viewMax - contentMax;
            return 0f;
        }

        private void Clamp()
        {
            if (content == null || movementType == MovementType.Unrestricted) return;
            var shift = ClampShift();
            if (shift.x != 0f || shift.y != 0f) MoveContent(shift);
        }

        public virtual void StopMovement()
        {
            velocity = Vector2.zero;
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out _pointerStart)) return;
            _contentStart = content.anchoredPosition;
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var local)) return;
            var target = new Vector2(
                horizontal ? _contentStart.x + local.x - _pointerStart.x : content.anchoredPosition.x,
                vertical ? _contentStart.y + local.y - _pointerStart.y : content.anchoredPosition.y);
            content.anchoredPosition = target;
            // Elastic drags are not slowed here; Unity damps the part of a drag that goes past the
            // content's edge, its rubber-band effect, before it sets the position.
            if (movementType == MovementType.Clamped) Clamp();
            ValueChanged();
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            _dragging = false;
        }

        /// <summary>A wheel step up shows content further up; with only horizontal scrolling the wheel moves sideways.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var delta = data.scrollDelta;
            if (vertical && !horizontal && Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta = new Vector2(0f, delta.x);
            if (horizontal && !vertical && Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta = new Vector2(delta.y, 0f);
            var position = content.anchoredPosition;
            if (horizontal) position.x -= delta.x * scrollSensitivity;
            if (vertical) position.y -= delta.y * scrollSensitivity;
            content.anchoredPosition = position;
            // Unity clamps a wheel step only for Clamped and lets Elastic content pass the edge
            // and ease back in LateUpdate; this stub clamps Elastic at once as well.
            if (movementType != MovementType.Unrestricted) Clamp();
            ValueChanged();
        }

        /// <summary>Carries on the inertia of a finished drag, and keeps the scrollbars in step.</summary>
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            float dt = Time.unscaledDeltaTime;
            var position = content.anchoredPosition;
            if (!_dragging && (velocity.x != 0f || velocity.y != 0f))
            {
                if (inertia && dt > 0f)
                {
                    var v = velocity * Mathf.Pow(decelerationRate, dt);
                    // The stub stops both axes once the combined speed drops below 1; Unity zeroes
                    // each axis separately when that axis's speed falls below 1.
                    if (v.magnitude < 1f) v = Vector2.zero;
                    velocity = new Vector2(horizontal ? v.x : 0f, vertical ? v.y : 0f);
                    content.anchoredPosition = position + velocity * dt;
                    if (movementType != MovementType.Unrestricted) Clamp();
                }
                else velocity = Vector2.zero;
            }
            else if (!_dragging && movementType == MovementType.Elastic) Clamp();
            var now = content.anchoredPosition;
            if (_dragging && inertia && dt > 0f && _hasLastFrame)
            {
                velocity = Vector2.Lerp(velocity, (now - _lastFrame) / dt, dt * 10f);
            }
            _lastFrame = now;
            _hasLastFrame = true;
            if (!_hasPrevious)
            {
                _previous = now;
                _hasPrevious = true;
                UpdateScrollbars();
            }
            else if ((now - _previous).sqrMagnitude > 0f) ValueChanged();
        }

        private void ValueChanged()
        {
            if (content != null)
            {
                _previous = content.anchoredPosition;
                _hasPrevious = true;
            }
            UpdateScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }

        private void UpdateScrollbars()
        {
            if (content == null || viewRect == null) return;
            ContentBounds(out var min, out var max);
            var view = viewRect.rect;
            if (_verticalScrollbar != null)
            {
                float size = max.y - min.y;
                _verticalScrollbar.size = size > 0f ? Mathf.Clamp01(view.height / size) : 1f;
                _verticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // A copied scroll view gets its scrollbars' listeners again.
            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                _verticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        protected override void OnDisable()
        {
            _dragging = false;
            velocity = Vector2.zero;
            base.OnDisable();
        }
    }

    /// <summary>A value from 0 to 1 with a handle sized by <see cref="size"/>.</summary>
    public class Scrollbar : Selectable
    {
        /// <summary>
        /// Unity names value 0 LeftToRight; here 0 has no name, but as the default it still acts as
        /// left to right, because UpdateHandle treats it as neither reversed nor vertical.
        /// </summary>
        public enum Direction
        {
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        private float _value;
        private float _size = 0.2f;
        private Direction _direction;
        private RectTransform _handleRect;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public int numberOfSteps { get; set; }

        public RectTransform handleRect
        {
            get { return _handleRect; }
            set { _handleRect = value; UpdateHandle(); }
        }

        public Direction direction
        {
            get { return _direction; }
            set { _direction = value; UpdateHandle(); }
        }

        public float size
        {
            get { return _size; }
            set { _size = Mathf.Clamp01(value); UpdateHandle(); }
        }

        public float value
        {
            get { return Stepped(_value); }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private float Stepped(float input)
        {
            if (numberOfSteps <= 1) return input;
            return Mathf.Round(input * (numberOfSteps - 1)) / (numberOfSteps - 1);
        }

        private void Set(float input, bool notify)
        {
            float before = value;
            _value = Mathf.Clamp01(input);
            UpdateHandle();
            if (notify && before != value) onValueChanged.Invoke(value);
        }

        /// <summary>Puts the handle's anchors at the part of the track the value and size cover.</summary>
        private void UpdateHandle()
        {
            if (_handleRect == null) return;
            bool verticalAxis = _direction == Direction.BottomToTop || _direction == Direction.TopToBottom;
            bool reversed = _direction == Direction.RightToLeft || _direction == Direction.TopToBottom;
            float start = value * (1f - _size);
            if (reversed) start = 1f - _size - start;
            float end = start + _size;
            if (verticalAxis)
            {
                _handleRect.anchorMin = new Vector2(0f, start);
                _handleRect.anchorMax = new Vector2(1f, end);
            }
            else
            {
                _handleRect.anchorMin = new Vector2(start, 0f);
                _handleRect.anchorMax = new Vector2(end, 1f);
            }
        }
    }
}
