// Stand-in for the engine's RectTransform, RectTransformUtility and RectOffset, written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A transform with a rectangle. The rectangle comes from the parent's rectangle, the anchors, sizeDelta and
    /// the pivot. The pivot sits at localPosition; anchoredPosition is that point measured from the anchors.
    /// </summary>
    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get { return _anchorMin; }
            set { Change(() => _anchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get { return _anchorMax; }
            set { Change(() => _anchorMax = value); }
        }

        public Vector2 pivot
        {
            get { return _pivot; }
            set { Change(() => _pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set { Change(() => _sizeDelta = value); }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                var reference = AnchorReference();
                var local = localPosition;
                return new Vector2(local.x - reference.x, local.y - reference.y);
            }
            set
            {
                var reference = AnchorReference();
                localPosition = new Vector3(value.x + reference.x, value.y + reference.y, localPosition.z);
            }
        }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get
            {
                var a = anchoredPosition;
                return new Vector2(a.x - _sizeDelta.x * _pivot.x, a.y - _sizeDelta.y * _pivot.y);
            }
            set
            {
                var max = offsetMax;
                SetOffsets(value, max);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get
            {
                var a = anchoredPosition;
                return new Vector2(a.x + _sizeDelta.x * (1f - _pivot.x), a.y + _sizeDelta.y * (1f - _pivot.y));
            }
            set
            {
                var min = offsetMin;
                SetOffsets(min, value);
            }
        }

        /// <summary>The rectangle in local space, with the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                var size = Size();
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentRect().size;
            var delta = _sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - parentSize.x * (_anchorMax.x - _anchorMin.x);
            else delta.y = size - parentSize.y * (_anchorMax.y - _anchorMin.y);
            sizeDelta = delta;
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        /// <summary>The size of the screen the stand-in engine shows, in pixels.</summary>
        internal static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        private Vector2 Size()
        {
            // A root canvas on the screen takes the screen's size, over its scale factor.
            if (!(parent is RectTransform) && GetComponent<Canvas>() is Canvas canvas && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace)
                return ScreenSize / canvas.scaleFactor;
            var parentSize = ParentRect().size;
            return new Vector2(parentSize.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                parentSize.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
        }

        private Rect ParentRect()
        {
            var owner = parent as RectTransform;
            return owner != null ? owner.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>The point, in the parent's space, from which anchoredPosition is measured.</summary>
        private Vector2 AnchorReference()
        {
            var r = ParentRect();
            float x = Mathf.Lerp(_anchorMin.x, _anchorMax.x, _pivot.x);
            float y = Mathf.Lerp(_anchorMin.y, _anchorMax.y, _pivot.y);
            return new Vector2(r.x + r.width * x, r.y + r.height * y);
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            var size = new Vector2(max.x - min.x, max.y - min.y);
            var position = new Vector2(min.x + size.x * _pivot.x, min.y + size.y * _pivot.y);
            // Offsets are measured from different anchors, so the anchor spread is taken out of the size
            // and put into the position.
            sizeDelta = size;
            anchoredPosition = position;
        }

        /// <summary>
        /// Applies a change to this rectangle while this one and every rectangle below it keep their
        /// anchoredPosition, so children follow a parent that is resized or re-anchored.
        /// </summary>
        private void Change(Action change)
        {
            var kept = new List<KeyValuePair<RectTransform, Vector2>>();
            Collect(this, kept);
            change();
            foreach (var item in kept) item.Key.anchoredPosition = item.Value;
        }

        private static void Collect(RectTransform rect, List<KeyValuePair<RectTransform, Vector2>> kept)
        {
            kept.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.anchoredPosition));
            for (int i = 0; i < rect.childCount; i++)
            {
                if (rect.GetChild(i) is RectTransform child) Collect(child, kept);
            }
        }
    }

    /// <summary>Screen/rectangle math. With no camera a screen point is the world point (x, y) seen along z.</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            // The ray runs along world z through the screen point; it meets the rectangle's plane.
            var origin = rect.TransformPoint(Vector3.zero);
            var normal = rect.TransformDirection(new Vector3(0f, 0f, 1f));
            if (Mathf.Abs(normal.z) < 1e-6f) return false;
            float z = origin.z - ((screenPoint.x - origin.x) * normal.x + (screenPoint.y - origin.y) * normal.y) / normal.z;
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, z);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            var local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null || !ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local)) return false;
            return rect.rect.Contains(local);
        }

        /// <summary>Bounds of <paramref name="child"/> and every rectangle below it, in the space of <paramref name="root"/>.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            bool any = false;
            var min = Vector3.zero;
            var max = Vector3.zero;
            foreach (var rect in child.GetComponentsInChildren<RectTransform>(false))
            {
                rect.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    var point = root.InverseTransformPoint(corner);
                    if (!any) { min = max = point; any = true; continue; }
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
            }
            var bounds = new Bounds(any ? (min + max) * 0.5f : Vector3.zero, Vector3.zero);
            if (any) bounds.size = max - min;
            return bounds;
        }
    }

    /// <summary>Four insets, as layout groups use for padding.</summary>
    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public int horizontal { get { return left + right; } }

        public int vertical { get { return top + bottom; } }
    }
}
