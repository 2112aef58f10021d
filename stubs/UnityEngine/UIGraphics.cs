// Stand-in for the engine's UI graphics (Graphic, Image, RawImage, masks, mesh effects, VertexHelper), written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>One vertex of a UI mesh.</summary>
    [Serializable]
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Collects the vertices and triangles a graphic would draw.</summary>
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount { get { return _vertices.Count; } }

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            _vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void Dispose() { Clear(); }
    }

    /// <summary>Something that sizes itself for layout groups and fitters.</summary>
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    /// <summary>A UI element with a colour and a mesh. Nothing is drawn; the mesh is built only when asked.</summary>
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private Material _material;

        public virtual Color color
        {
            get { return _color; }
            set { _color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material
        {
            get { return _material; }
            set { _material = value; SetMaterialDirty(); }
        }

        public RectTransform rectTransform { get { return RectOf(this); } }

        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        /// <summary>
        /// Unlike Unity, which queues the graphic for a mesh rebuild at the next canvas update,
        /// this stub does nothing, so a colour or sprite change never rebuilds a mesh.
        /// </summary>
        public virtual void SetVerticesDirty() { }

        /// <summary>
        /// Empty here, unlike Unity, which queues a material update for the next canvas update.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            int start = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }

        /// <summary>
        /// Returns the plain rectangle, unlike Unity, which snaps it to whole pixels when the
        /// graphic's canvas is pixel perfect and not in world space.
        /// </summary>
        public Rect GetPixelAdjustedRect()
        {
            return rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>Drawing does nothing, so a colour fade has nothing to fade.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }

        /// <summary>
        /// True when the point lies in the rectangle and every raycast filter on the way up to the canvas lets it
        /// through; a CanvasGroup that ignores its parent groups ends the check of the groups above it.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled || !raycastTarget
                || !RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera)) return false;
            var groups = true;
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var filter in t.GetComponents<ICanvasRaycastFilter>())
                {
                    if (filter is CanvasGroup group)
                    {
                        if (!groups || !group.enabled) continue;
                        if (group.ignoreParentGroups) groups = false;
                    }
                    if (!filter.IsRaycastLocationValid(sp, eventCamera)) return false;
                }
                if (t.GetComponent<Canvas>() != null) break;
            }
            return true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type
        {
            Sliced = 1
        }

        private Sprite _sprite;

        public Sprite sprite
        {
            get { return _sprite; }
            set { _sprite = value; SetAllDirty(); }
        }

        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public virtual float minWidth { get { return 0f; } }
        /// <summary>
        /// Fixed at zero whatever the sprite, unlike Unity, where an Image with a sprite prefers
        /// the sprite's pixel size divided by its pixels per unit; here an image child gets a size
        /// from a layout group only through a LayoutElement.
        /// </summary>
        public virtual float preferredWidth { get { return 0f; } }
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float minHeight { get { return 0f; } }
        public virtual float preferredHeight { get { return 0f; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 0; } }
    }

    public class RawImage : MaskableGraphic
    {
        private Texture _texture;

        public Texture texture
        {
            get { return _texture; }
            set { _texture = value; SetMaterialDirty(); }
        }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;

        public RectTransform rectTransform { get { return RectOf(this); } }
    }

    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform { get { return RectOf(this); } }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    /// <summary>An offset shadow behind the mesh; nothing is drawn.</summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }
}
