/*
 * Adds vertical scrolling to the weapon and clothes/props tabs of the unit editor page. A Harmony
 * postfix on the page's OnOpen calls Ensure, which attaches one EquipmentTabScroll to each named
 * tab child that lacks it. Each component's OnEnable starts a coroutine that waits, forces a
 * canvas update, and passes the tab's "Content" child to Wrap. Wrap inserts a masked viewport
 * between Content and its parent, sized from Content's current corners, and adds a ScrollRect and
 * scrollbar. _built ends retries once Wrap reports success, and _building keeps coroutines from
 * overlapping.
 */
using System.Collections;
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class EquipmentTabScroll : MonoBehaviour
    {
        /// <summary>
        /// Names the inserted viewport and also serves as the marker Wrap checks to see that a tab
        /// is already wrapped.
        /// </summary>
        internal const string ViewportName = "BetterTracingTabViewport";
        /// <summary>
        /// PadLeft and PadRight widen the viewport past Content's left and right edges; BottomInset
        /// lifts its bottom edge 112 units above the parent's bottom.
        /// </summary>
        internal const float PadLeft = 24f;
        internal const float PadRight = 84f;
        internal const float BottomInset = 112f;
        /// <summary>
        /// Looked up as direct children of the page; a missing tab is skipped.
        /// </summary>
        static readonly string[] Tabs = { "WeaponTab", "ClothesAndPropsTab" };

        /// <summary>
        /// Set true whenever Wrap returns true, including when a scroll view already existed, so
        /// later enables do nothing.
        /// </summary>
        bool _built;
        Coroutine _building;

        internal static void Ensure(Component page)
        {
            if (page == null) return;
            foreach (var name in Tabs)
            {
                var tab = page.transform.Find(name);
                if (tab != null && tab.GetComponent<EquipmentTabScroll>() == null)
                    tab.gameObject.AddComponent<EquipmentTabScroll>();
            }
        }

        void OnEnable()
        {
            // Never parent a ScrollRect to an inactive transform; the native
            // Weapon tab starts inactive and may be deactivated again before the
            // menu animation completes. ENABLE only queues the rebuild; Build()
            // finds Content after it is fully initialized and owns progress.
            if (!_built && _building == null) _building = StartCoroutine(Build());
        }

        /// <summary>
        /// Unity stops a GameObject's coroutines when it is deactivated, so clearing the handle
        /// lets the next OnEnable start a fresh Build while _built is still false.
        /// </summary>
        void OnDisable() => _building = null;

        IEnumerator Build()
        {
            for (int frame = 0; frame < 3; frame++) yield return null;
            // Rect sizes and corners read by Wrap depend on an up-to-date layout.
            Canvas.ForceUpdateCanvases();
            try
            {
                // A missing Content makes Wrap return false, and an exception leaves _built
                // unchanged; either way the next enable retries.
                _built = Wrap(transform.Find("Content") as RectTransform);
            }
            catch (System.Exception error)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not add scrolling to the " + name + ": " + error.Message);
            }
            _building = null;
        }

        // Content's parent receives a masked viewport; Content keeps its natural
        // height and the ContentSizeFitter establishes the scroll range after an
        // immediate rebuild.
        static bool Wrap(RectTransform content)
        {
            // Already built, either by our own viewport or by any existing
            // ScrollRect above Content; never mask or scroll it twice.
            if (content == null || !(content.parent is RectTransform viewport))
                return false;
            // Returning true still marks the tab built; GetComponentsInParent also checks Content
            // itself and inactive ancestors.
            if (viewport.name == ViewportName ||
                content.GetComponentsInParent<ScrollRect>(true).Length > 0)
                return true;

            // Captured before reparenting so the height can be restored on Content's new anchors.
            float contentHeight = content.rect.height;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            // Corner 1 is top-left and corner 2 bottom-right; both are converted into the parent's
            // local space.
            var contentTopLeft = viewport.InverseTransformPoint(corners[1]);
            var contentBottomRight = viewport.InverseTransformPoint(corners[2]);
            var scrollViewport = FormationUI.Rect(ViewportName, viewport);
            scrollViewport.anchorMin = Vector2.zero;
            scrollViewport.anchorMax = Vector2.one;
            // With stretch anchors, offsets are measured from the parent's edges, e.g. Content's
            // left at x=-300 in a parent whose xMin is -400 gives -300+400-24 = 76.
            scrollViewport.offsetMin = new Vector2(
                contentTopLeft.x - viewport.rect.xMin - PadLeft, BottomInset);
            scrollViewport.offsetMax = new Vector2(
                contentBottomRight.x - viewport.rect.xMax + PadRight,
                contentTopLeft.y - viewport.rect.yMax);
            // Taking Content's sibling index keeps its draw order among siblings.
            scrollViewport.SetSiblingIndex(content.GetSiblingIndex());
            // The clear Image gives the viewport a raycast target, so scrolling works over empty
            // areas.
            scrollViewport.gameObject.AddComponent<Image>().color = Color.clear;
            scrollViewport.gameObject.AddComponent<RectMask2D>();

            // Local values are assigned explicitly below, so world position is not kept.
            content.SetParent(scrollViewport, false);
            // Top-stretched anchors with a top pivot hang Content from the viewport's top edge,
            // keeping its restored height.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5f, 1f);
            content.anchoredPosition = new Vector2(-30f, 0f);
            content.sizeDelta = new Vector2(-108f, contentHeight);
            // With vertical PreferredSize, Content's height follows its layout, and that height
            // sets the scroll range.
            var fit = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = scrollViewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = scrollViewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 42f;
            scroll.decelerationRate = .08f;
            scrollViewport.gameObject.AddComponent<FormationScrollFocus>().Scroll = scroll;

            // Keep a visible slider on the viewport edge. This is the single
            // scrollbar for the augmented tabs.
            var scrollbar = FormationUI.Rect("Scrollbar", scrollViewport);
            // A 5-unit column on the viewport's right edge, inset 2 units at top and bottom.
            scrollbar.anchorMin = new Vector2(1f, 0f);
            scrollbar.anchorMax = Vector2.one;
            scrollbar.offsetMin = new Vector2(-5f, 2f);
            scrollbar.offsetMax = new Vector2(0f, -2f);
            var thumb = FormationUI.Rect("Thumb", scrollbar);
            FormationUI.Stretch(thumb, Vector2.zero, Vector2.zero);
            var thumbImage = thumb.gameObject.AddComponent<Image>();
            thumbImage.color = new Color(.67f, .69f, .82f, .65f);
            var bar = scrollbar.gameObject.AddComponent<Scrollbar>();
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = thumb;
            bar.targetGraphic = thumbImage;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Refresh layout geometry only.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            // 1 is the top, so the tab opens scrolled to its start.
            scroll.verticalNormalizedPosition = 1f;
            return true;
        }
    }

    [HarmonyPatch(typeof(UnitEditorUnitPage), "OnOpen")]
    internal static class EquipmentTabScrollPatch
    {
        static void Postfix(UnitEditorUnitPage __instance) => EquipmentTabScroll.Ensure(__instance);
    }
}
