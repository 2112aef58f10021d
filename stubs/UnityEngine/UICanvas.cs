// Stand-in for the engine's Canvas, CanvasGroup and GraphicRaycaster, written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        WorldSpace = 2
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    /// <summary>Holds the canvas settings. Nothing is drawn; the per-frame callbacks and queued layout run on request.</summary>
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        public int sortingLayerID { get; set; }

        public bool isRootCanvas
        {
            get
            {
                var up = transform.parent;
                return up == null || up.GetComponentInParent<Canvas>() == null;
            }
        }

        /// <summary>The top-most canvas above (or at) this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }

        /// <summary>Runs the pending layout and the willRenderCanvases callbacks now.</summary>
        public static void ForceUpdateCanvases()
        {
            SendWillRenderCanvases();
        }

        /// <summary>What the frame loop calls once per frame, before anything would be drawn.</summary>
        internal static void SendWillRenderCanvases()
        {
            UI.LayoutRebuilder.RebuildPending();
            willRenderCanvases?.Invoke();
        }
    }

    /// <summary>Alpha and interaction switches for an object and everything below it.</summary>
    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return blocksRaycasts;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera { get { return null; } }

        /// <summary>A raycaster that knows no objects hits nothing.</summary>
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>
        /// The graphics of this canvas (not of a canvas nested in it) that take the screen point; a graphic later
        /// in the hierarchy lies above the earlier ones and gets the greater depth.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            var graphics = canvas.GetComponentsInChildren<Graphic>();
            for (var depth = 0; depth < graphics.Length; depth++)
            {
                var graphic = graphics[depth];
                if (graphic.canvas != canvas || !graphic.Raycast(eventData.position, eventCamera)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    depth = depth,
                    sortingOrder = canvas.sortingOrder,
                    screenPosition = eventData.position
                });
            }
        }
    }
}
