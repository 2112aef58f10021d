// Stand-in for the engine's UI auto layout (layout groups, LayoutElement, fitters, LayoutRebuilder, LayoutUtility), written from the mod's calls; not the engine's code.
// The layout is a plain one: groups stack or grid their children from the children's preferred sizes; fitters size their rectangle.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0
    }
}

namespace UnityEngine.UI
{
    /// <summary>Overrides the sizes layout groups read from an object. A negative value means "not set".</summary>
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        private bool _ignoreLayout;
        private float _minWidth = -1f, _minHeight = -1f, _preferredWidth = -1f, _preferredHeight = -1f;
        private float _flexibleWidth = -1f, _flexibleHeight = -1f;
        private int _layoutPriority = 1;

        public virtual bool ignoreLayout { get { return _ignoreLayout; } set { _ignoreLayout = value; SetDirty(); } }
        public virtual float minWidth { get { return _minWidth; } set { _minWidth = value; SetDirty(); } }
        public virtual float minHeight { get { return _minHeight; } set { _minHeight = value; SetDirty(); } }
        public virtual float preferredWidth { get { return _preferredWidth; } set { _preferredWidth = value; SetDirty(); } }
        public virtual float preferredHeight { get { return _preferredHeight; } set { _preferredHeight = value; SetDirty(); } }
        public virtual float flexibleWidth { get { return _flexibleWidth; } set { _flexibleWidth = value; SetDirty(); } }
        public virtual float flexibleHeight { get { return _flexibleHeight; } set { _flexibleHeight = value; SetDirty(); } }
        public virtual int layoutPriority { get { return _layoutPriority; } set { _layoutPriority = value; SetDirty(); } }

        private void SetDirty()
        {
            if (transform is RectTransform rect) LayoutRebuilder.MarkLayoutForRebuild(rect);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }
    }

    /// <summary>Arranges the child rectangles; it also reports the size its children need.</summary>
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        private RectOffset _padding = new RectOffset();
        private TextAnchor _childAlignment = TextAnchor.UpperLeft;

        public RectOffset padding { get { return _padding; } set { _padding = value ?? new RectOffset(); SetDirty(); } }

        public RectTransform rectTransform { get { return RectOf(this); } }

        public abstract float minWidth { get; }
        public abstract float preferredWidth { get; }
        /// <summary>
        /// Always -1, "not set", unlike Unity, where a layout group reports the flexible sizes it
        /// sums up from its children; a nested group therefore only grows here when its parent
        /// forces expansion.
        /// </summary>
        public virtual float flexibleWidth { get { return -1f; } }
        public abstract float minHeight { get; }
        public abstract float preferredHeight { get; }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 0; } }

        /// <summary>Places and sizes the children inside this rectangle.</summary>
        public abstract void SetLayout();

        /// <summary>The active children that take part in the layout, in sibling order.</summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                var result = new List<RectTransform>();
                if (transform == null) return result;
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (!(transform.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf) continue;
                    bool ignored = false;
                    foreach (var element in child.GetComponents<LayoutElement>())
                    {
                        if (element.enabled && element.ignoreLayout) ignored = true;
                    }
                    if (!ignored) result.Add(child);
                }
                return result;
            }
        }

        /// <summary>Puts a child's top-left corner at (x, y) below and right of this rectangle's top-left corner.</summary>
        protected void SetChild(RectTransform child, float x, float y, float width, float height)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = new Vector2(width, height);
            var p = child.pivot;
            child.anchoredPosition = new Vector2(x + width * p.x, -y - height * (1f - p.y));
        }

        /// <summary>Offset of a block of the given size inside the free space, by the child alignment.</summary>
        protected float AlignOffset(float free, int axis)
        {
            // _childAlignment has no setter here and stays UpperLeft (0), so the fraction is 0 on
            // both axes and every offset is 0, unlike Unity, whose groups honour all nine
            // alignments.
            int index = (int)_childAlignment;
            float fraction = axis == 0 ? (index % 3) * 0.5f : (index / 3) * 0.5f;
            return Mathf.Max(0f, free) * fraction;
        }

        protected void SetDirty()
        {
            if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }

        protected virtual void OnTransformChildrenChanged() => SetDirty();
    }

    /// <summary>Stacks the children in a row or a column with spacing between them.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        private float _spacing;
        private bool _childForceExpandWidth = true, _childForceExpandHeight = true;
        private bool _childControlWidth = true, _childControlHeight = true;

        public float spacing { get { return _spacing; } set { _spacing = value; SetDirty(); } }
        public bool childForceExpandWidth { get { return _childForceExpandWidth; } set { _childForceExpandWidth = value; SetDirty(); } }
        public bool childForceExpandHeight { get { return _childForceExpandHeight; } set { _childForceExpandHeight = value; SetDirty(); } }
        public bool childControlWidth { get { return _childControlWidth; } set { _childControlWidth = value; SetDirty(); } }
        public bool childControlHeight { get { return _childControlHeight; } set { _childControlHeight = value; SetDirty(); } }

        protected abstract bool isVertical { get; }

        public override float minWidth { get { return Total(0, false); } }
        public override float preferredWidth { get { return Total(0, true); } }
        public override float minHeight { get { return Total(1, false); } }
        public override float preferredHeight { get { return Total(1, true); } }

        private bool Controls(int axis) { return axis == 0 ? _childControlWidth : _childControlHeight; }

        private bool Expands(int axis) { return axis == 0 ? _childForceExpandWidth : _childForceExpandHeight; }

        private float ChildSize(RectTransform child, int axis, bool preferred)
        {
            if (!Controls(axis)) return axis == 0 ? child.rect.width : child.rect.height;
            return preferred ? LayoutUtility.GetPreferredSize(child, axis) : LayoutUtility.GetMinSize(child, axis);
        }

        private float Total(int axis, bool preferred)
        {
            var children = rectChildren;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            bool along = isVertical == (axis == 1);
            float total = 0f;
            foreach (var child in children)
            {
                float size = ChildSize(child, axis, preferred);
                total = along ? total + size : Mathf.Max(total, size);
            }
            if (along && children.Count > 1) total += spacing * (children.Count - 1);
            return total + pad;
        }

        public override void SetLayout()
        {
            var children = rectChildren;
            var size = rectTransform.rect.size;
            int main = isVertical ? 1 : 0;
            int cross = 1 - main;
            float mainSpace = (main == 0 ? size.x - padding.horizontal : size.y - padding.vertical) - spacing * Mathf.Max(0, children.Count - 1);
            float crossSpace = cross == 0 ? size.x - padding.horizontal : size.y - padding.vertical;

            var lengths = new float[children.Count];
            float used = 0f, flexible = 0f, minTotal = 0f;
            for (int i = 0; i < children.Count; i++)
            {
                lengths[i] = ChildSize(children[i], main, true);
                used += lengths[i];
                if (Controls(main))
                {
                    minTotal += LayoutUtility.GetMinSize(children[i], main);
                    flexible += Flexible(children[i], main);
                }
            }
            if (Controls(main))
            {
                float extra = mainSpace - used;
                for (int i = 0; i < children.Count; i++)
                {
                    if (extra > 0f && flexible > 0f) lengths[i] += extra * Flexible(children[i], main) / flexible;
                    else if (extra < 0f && used > minTotal)
                    {
                        // Too little room: every child gives up the same share of what it has above its minimum.
                        float min = LayoutUtility.GetMinSize(children[i], main);
                        lengths[i] = Mathf.Lerp(min, lengths[i], Mathf.Clamp01((mainSpace - minTotal) / (used - minTotal)));
                    }
                }
            }

            float total = spacing * Mathf.Max(0, children.Count - 1);
            foreach (var length in lengths) total += length;
            float position = (main == 0 ? padding.left : padding.top) + AlignOffset(mainSpace + spacing * Mathf.Max(0, children.Count - 1) - total, main);
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                float crossLength = ChildSize(child, cross, true);
                if (Controls(cross) && (Expands(cross) || Flexible(child, cross) > 0f)) crossLength = crossSpace;
                else if (Controls(cross)) crossLength = Mathf.Min(crossLength, Mathf.Max(crossSpace, LayoutUtility.GetMinSize(child, cross)));
                float crossPosition = (cross == 0 ? padding.left : padding.top) + AlignOffset(crossSpace - crossLength, cross);
                if (main == 0) SetChild(child, position, crossPosition, lengths[i], crossLength);
                else SetChild(child, crossPosition, position, crossLength, lengths[i]);
                position += lengths[i] + spacing;
            }
        }

        private float Flexible(RectTransform child, int axis)
        {
            float flexible = LayoutUtility.GetFlexibleSize(child, axis);
            return Expands(axis) ? Mathf.Max(flexible, 1f) : flexible;
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool isVertical { get { return false; } }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool isVertical { get { return true; } }
    }

    /// <summary>Places the children in equal cells, row by row from the top left.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Constraint
        {
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        /// <summary>
        /// These four have no setters here, so cells stay 100 by 100 with no spacing, and the
        /// constraint stays 0, which no member names, so Columns goes by the width; Unity lets all
        /// of them be set.
        /// </summary>
        private Vector2 _cellSize = new Vector2(100f, 100f);
        private Vector2 _spacing = Vector2.zero;
        private Constraint _constraint;
        private int _constraintCount = 2;

        public Corner startCorner { get; set; }

        private int Columns(int count, float width)
        {
            if (count == 0) return 0;
            if (_constraint == Constraint.FixedColumnCount) return _constraintCount;
            if (_constraint == Constraint.FixedRowCount) return Mathf.CeilToInt(count / (float)_constraintCount);
            if (width < 0f) return Mathf.CeilToInt(Mathf.Sqrt(count));
            int fit = Mathf.FloorToInt((width - padding.horizontal + _spacing.x + 0.001f) / (_cellSize.x + _spacing.x));
            return Mathf.Clamp(fit, 1, count);
        }

        private float Width(int columns)
        {
            return padding.horizontal + columns * _cellSize.x + Mathf.Max(0, columns - 1) * _spacing.x;
        }

        private float Height(int count, int columns)
        {
            int rows = columns > 0 ? Mathf.CeilToInt(count / (float)columns) : 0;
            return padding.vertical + rows * _cellSize.y + Mathf.Max(0, rows - 1) * _spacing.y;
        }

        public override float minWidth
        {
            get
            {
                int count = rectChildren.Count;
                return Width(_constraint == Constraint.FixedColumnCount ? _constraintCount : Math.Min(count, 1));
            }
        }

        public override float preferredWidth
        {
            get
            {
                int count = rectChildren.Count;
                return Width(Columns(count, -1f));
            }
        }

        public override float minHeight { get { return preferredHeight; } }

        public override float preferredHeight
        {
            get
            {
                int count = rectChildren.Count;
                float width = rectTransform != null ? rectTransform.rect.width : -1f;
                return Height(count, Columns(count, width));
            }
        }

        public override void SetLayout()
        {
            var children = rectChildren;
            var size = rectTransform.rect.size;
            int columns = Columns(children.Count, size.x);
            if (columns == 0) return;
            int rows = Mathf.CeilToInt(children.Count / (float)columns);
            float usedWidth = Width(Math.Min(columns, children.Count)) - padding.horizontal;
            float usedHeight = Height(children.Count, columns) - padding.vertical;
            float startX = padding.left + AlignOffset(size.x - padding.horizontal - usedWidth, 0);
            float startY = padding.top + AlignOffset(size.y - padding.vertical - usedHeight, 1);
            for (int i = 0; i < children.Count; i++)
            {
                int column = i % columns, row = i / columns;
                if (startCorner == Corner.UpperRight || startCorner == Corner.LowerRight) column = Math.Min(columns, children.Count) - 1 - column;
                if (startCorner == Corner.LowerLeft || startCorner == Corner.LowerRight) row = rows - 1 - row;
                SetChild(children[i], startX + column * (_cellSize.x + _spacing.x), startY + row * (_cellSize.y + _spacing.y), _cellSize.x, _cellSize.y);
            }
        }
    }

    /// <summary>Sizes its own rectangle to its minimum or preferred layout size.</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        private FitMode _horizontalFit, _verticalFit;

        public FitMode horizontalFit { get { return _horizontalFit; } set { _horizontalFit = value; SetDirty(); } }
        public FitMode verticalFit { get { return _verticalFit; } set { _verticalFit = value; SetDirty(); } }

        public virtual void SetLayoutHorizontal() { Fit(0, _horizontalFit); }

        public virtual void SetLayoutVertical() { Fit(1, _verticalFit); }

        private void Fit(int axis, FitMode mode)
        {
            if (!(transform is RectTransform rect) || mode == FitMode.Unconstrained) return;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, axis) : LayoutUtility.GetPreferredSize(rect, axis);
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        private void SetDirty()
        {
            if (transform is RectTransform rect) LayoutRebuilder.MarkLayoutForRebuild(rect);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }
    }

    /// <summary>Keeps its rectangle at a width:height ratio.</summary>
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            WidthControlsHeight = 1,
            HeightControlsWidth = 2,
            FitInParent = 3,
            EnvelopeParent = 4
        }

        private AspectMode _aspectMode;
        private float _aspectRatio = 1f;

        public AspectMode aspectMode { get { return _aspectMode; } set { _aspectMode = value; SetDirty(); } }
        public float aspectRatio { get { return _aspectRatio; } set { _aspectRatio = value; SetDirty(); } }

        /// <summary>
        /// Here the fitting runs only when a layout rebuild reaches this object, unlike Unity,
        /// whose AspectRatioFitter leaves this method empty and refits by itself when enabled, when
        /// its rectangle changes size and on update after being marked dirty.
        /// </summary>
        public virtual void SetLayoutHorizontal() { Fit(); }

        private void Fit()
        {
            if (!(transform is RectTransform rect) || _aspectRatio <= 0f) return;
            var size = rect.rect.size;
            switch (_aspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.x / _aspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.y * _aspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    var parentRect = rect.parent as RectTransform;
                    if (parentRect == null) return;
                    var parentSize = parentRect.rect.size;
                    bool parentWider = parentSize.y > 0f && parentSize.x / parentSize.y > _aspectRatio;
                    bool byHeight = _aspectMode == AspectMode.FitInParent ? parentWider : !parentWider;
                    var fitted = byHeight
                        ? new Vector2(parentSize.y * _aspectRatio, parentSize.y)
                        : new Vector2(parentSize.x, parentSize.x / _aspectRatio);
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.anchoredPosition = Vector2.zero;
                    rect.sizeDelta = fitted - parentSize;
                    break;
            }
        }

        private void SetDirty()
        {
            if (transform is RectTransform rect) LayoutRebuilder.MarkLayoutForRebuild(rect);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }
    }

    /// <summary>Reads the layout sizes of a rectangle: the enabled layout element with the highest priority that sets a value wins.</summary>
    public static class LayoutUtility
    {
        public static float GetMinWidth(RectTransform rect) { return GetLayoutProperty(rect, e => e.minWidth, 0f); }

        public static float GetPreferredWidth(RectTransform rect)
        {
            return Mathf.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        }

        public static float GetFlexibleWidth(RectTransform rect) { return GetLayoutProperty(rect, e => e.flexibleWidth, 0f); }

        public static float GetMinHeight(RectTransform rect) { return GetLayoutProperty(rect, e => e.minHeight, 0f); }

        public static float GetPreferredHeight(RectTransform rect)
        {
            return Mathf.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        }

        public static float GetFlexibleHeight(RectTransform rect) { return GetLayoutProperty(rect, e => e.flexibleHeight, 0f); }

        public static float GetMinSize(RectTransform rect, int axis) { return axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect); }

        public static float GetPreferredSize(RectTransform rect, int axis) { return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect); }

        public static float GetFlexibleSize(RectTransform rect, int axis) { return axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect); }

        // Like the groups' children, a part counts by its own object's state, so a forced rebuild also lays
        // out a list filled under a hidden page; the canvas update still waits until it is shown.
        internal static bool Counts(Behaviour part) => part.enabled && part.gameObject.activeSelf;

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0f;
            float value = defaultValue;
            int priority = int.MinValue;
            foreach (var component in rect.GetComponents<Component>())
            {
                if (!(component is ILayoutElement element)) continue;
                if (component is Behaviour behaviour && !Counts(behaviour)) continue;
                float candidate = property(element);
                if (candidate < 0f) continue;
                if (element.layoutPriority > priority)
                {
                    priority = element.layoutPriority;
                    value = candidate;
                }
                else if (element.layoutPriority == priority && candidate > value)
                {
                    value = candidate;
                }
            }
            return value;
        }
    }

    /// <summary>Runs the layout of a rectangle and everything below it, at once or at the next canvas update.</summary>
    public static class LayoutRebuilder
    {
        private static readonly List<RectTransform> s_pending = new List<RectTransform>();

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            s_pending.Remove(layoutRoot);
            Rebuild(layoutRoot);
        }

        /// <summary>Queues the outermost rectangle whose layout depends on <paramref name="rect"/>.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            var root = rect;
            while (root.parent is RectTransform up && Controls(up)) root = up;
            if (!s_pending.Contains(root)) s_pending.Add(root);
        }

        internal static void RebuildPending()
        {
            var pending = s_pending.ToArray();
            s_pending.Clear();
            foreach (var rect in pending)
            {
                if (rect != null && rect.gameObject.activeInHierarchy) Rebuild(rect);
            }
        }

        private static bool Controls(RectTransform rect)
        {
            foreach (var group in rect.GetComponents<LayoutGroup>()) if (group.isActiveAndEnabled) return true;
            foreach (var fitter in rect.GetComponents<ContentSizeFitter>()) if (fitter.isActiveAndEnabled) return true;
            return false;
        }

        /// <summary>
        /// Unity computes and sets every width in the tree before any height, in separate passes;
        /// here each rectangle runs its fitters, then its aspect fitters, then its groups, all in
        /// one pass before its children are visited, so a size read from a child whose axis the
        /// group does not control comes from that child's last layout.
        /// </summary>
        private static void Rebuild(RectTransform rect)
        {
            if (!rect.gameObject.activeSelf) return;
            foreach (var fitter in rect.GetComponents<ContentSizeFitter>())
            {
                if (!LayoutUtility.Counts(fitter)) continue;
                fitter.SetLayoutHorizontal();
                fitter.SetLayoutVertical();
            }
            foreach (var fitter in rect.GetComponents<AspectRatioFitter>())
            {
                if (LayoutUtility.Counts(fitter)) fitter.SetLayoutHorizontal();
            }
            foreach (var group in rect.GetComponents<LayoutGroup>())
            {
                if (LayoutUtility.Counts(group)) group.SetLayout();
            }
            for (int i = 0; i < rect.childCount; i++)
            {
                if (rect.GetChild(i) is RectTransform child) Rebuild(child);
            }
        }
    }
}
