/*
 * A ScrollRect that pages horizontally between equal-width pages. SetPages resets to page 0, and
 * ResizePages widens the content by one viewport width per extra page, so each page is 1/(pages-1)
 * of the normalized position. Move, JumpTo and OnScroll set a normalized target that LateUpdate
 * eases toward on unscaled time, and after a drag ends and slows down it snaps to the nearest
 * page.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponHorizontalScroll : ScrollRect
    {
        int _pages = 1;
        bool _dragging;
        bool _moving;
        float _target;
        float _speed;
        float _idle;
        float _width;

        /// <summary>
        /// For example, with 4 pages and a position of 0.4, 0.4 * 3 = 1.2 rounds to page 1.
        /// </summary>
        internal int CurrentPage => _pages <= 1 ? 0 : Mathf.Clamp(Mathf.RoundToInt(horizontalNormalizedPosition * (_pages - 1)), 0, _pages - 1);

        internal void SetPages(int pages)
        {
            _pages = pages;
            _moving = false;
            _width = 0;
            _speed = 0;
            _target = 0;
            velocity = Vector2.zero;
            horizontalNormalizedPosition = 0;
        }

        internal void JumpTo(int page)
        {
            ResizePages();
            _dragging = _moving = false;
            _speed = _idle = 0;
            velocity = Vector2.zero;
            _target = _pages <= 1 ? 0 : (float)Mathf.Clamp(page, 0, _pages - 1) / (_pages - 1);
            horizontalNormalizedPosition = _target;
        }

        internal void Move(int direction)
        {
            // While an animation runs, the step starts from the target page, so quick repeated
            // presses advance a page each instead of reading the lagging position.
            int current = _moving ? Mathf.RoundToInt(_target * (_pages - 1)) : CurrentPage;
            _target = _pages <= 1 ? 0 : (float)Mathf.Clamp(current + direction, 0, _pages - 1) / (_pages - 1);
            _moving = true;
            _idle = 0;
        }


        internal void ResizePages()
        {
            // A width change under half a pixel is ignored; otherwise the current page is read
            // first and restored after the content is resized.
            if (viewport == null || Mathf.Abs(viewport.rect.width - _width) < .5f) return;
            int page = CurrentPage;
            _width = viewport.rect.width;
            content.sizeDelta = new Vector2((_pages - 1) * Mathf.Max(1, _width), 0);
            horizontalNormalizedPosition = _pages <= 1 ? 0 : (float)page / (_pages - 1);
        }

        public override void OnBeginDrag(PointerEventData eventData)
        {
            _dragging = true;
            _moving = false;
            _idle = 0;
            base.OnBeginDrag(eventData);
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
            _idle = 0;
            base.OnEndDrag(eventData);
        }

        public override void OnScroll(PointerEventData eventData)
        {
            if (_pages <= 1) return;
            // Whichever wheel axis is larger wins, and the vertical delta is negated. One unit of
            // delta moves one page, because it is divided by pages - 1.
            float delta = Mathf.Abs(eventData.scrollDelta.x) > Mathf.Abs(eventData.scrollDelta.y) ? eventData.scrollDelta.x : -eventData.scrollDelta.y;
            _target = Mathf.Clamp01((_moving ? _target : horizontalNormalizedPosition) + delta / (_pages - 1));
            _moving = true;
            _idle = 0;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (_dragging || _pages <= 1) return;
            if (_moving)
            {
                velocity = Vector2.zero;
                // Inertia is cleared so it does not fight the easing, and unscaled time keeps
                // paging working when the time scale is 0.
                horizontalNormalizedPosition = Mathf.SmoothDamp(horizontalNormalizedPosition, _target, ref _speed, .14f, float.PositiveInfinity, Time.unscaledDeltaTime);
                if (Mathf.Abs(horizontalNormalizedPosition - _target) < .0005f)
                {
                    horizontalNormalizedPosition = _target;
                    _moving = false;
                }
            }
            else if (velocity.magnitude < 20)
            {
                _idle += Time.unscaledDeltaTime;
                if (_idle > .22f)
                {
                    _target = (float)CurrentPage / (_pages - 1);
                    _moving = true;
                    _idle = 0;
                }
            }
        }
    }
}
