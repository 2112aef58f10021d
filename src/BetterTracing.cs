/*
 * Defers unit-button icon loads so that only icons scrolled into view get loaded, with about 2 ms
 * of loading work per frame. A Harmony prefix hands each GetSpriteIconAsync call to Defer. Defer
 * either answers from the formation icon cache or queues a Request tied to the button's ScrollRect
 * viewport and the current generation. A hidden Runner drains the queue in LateUpdate, and it
 * rescans only after RefreshVisibility is called or a tracked View moves, resizes or toggles.
 * Deferral applies only between Begin and End, or inside FillNext. Cancel bumps the generation so
 * that queued and in-flight loads are dropped.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Landfall.TABS;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(DatabaseEntity), "GetSpriteIconAsync")]
    internal static class DeferredUnitIconsPatch
    {
        /// <summary>
        /// Returning false skips the original method, so the original runs whenever Defer declines
        /// the request.
        /// </summary>
        private static bool Prefix(DatabaseEntity __instance, Action<Sprite> __0)
        {
            return !DeferredUnitIcons.Defer(__instance, __0);
        }
    }

    internal static class DeferredUnitIcons
    {
        /// <summary>
        /// Per-frame time limit for Drain, in milliseconds. It is checked before each request, so a
        /// single slow load can run past it.
        /// </summary>
        private const double BudgetMs = 2;
        private static readonly Queue<Request> Pending = new Queue<Request>();
        /// <summary>
        /// Shared buffer for GetWorldCorners, so Visible allocates nothing per call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Holds one View per viewport, so each scroll list's movement is checked once per frame
        /// however many of its icons are queued.
        /// </summary>
        private static readonly Dictionary<RectTransform, View> Views =
            new Dictionary<RectTransform, View>();
        private static readonly AccessTools.FieldRef<DatabaseEntity, Sprite> StoredIcon =
            AccessTools.FieldRefAccess<DatabaseEntity, Sprite>("m_spriteIcon");
        /// <summary>
        /// How many queued requests Drain may still examine. At zero, hidden icons stop being
        /// rechecked every frame and wait for the next refresh.
        /// </summary>
        private static int s_scanRemaining;
        /// <summary>
        /// Nesting depth of Begin and End calls; Defer acts only while this is exactly zero or
        /// above, and declines at zero.
        /// </summary>
        private static int s_fillDepth;
        /// <summary>
        /// Stamped on each Request. Any increment makes older requests and their pending callbacks
        /// stale.
        /// </summary>
        private static int s_generation;
        /// <summary>
        /// Set while Drain calls LoadIcon, so that any icon request made during that load goes
        /// straight to the original method instead of being queued again.
        /// </summary>
        private static bool s_loading;
        private static Runner s_runner;

        internal static int Begin()
        {
            // Returns the generation at entry, which lets a caller tell whether a Cancel has
            // happened since.
            s_fillDepth++;
            return s_generation;
        }

        internal static void End()
        {
            // Keeps an unmatched End from driving the depth below zero, where Defer's zero test
            // would treat deferral as switched on.
            if (s_fillDepth > 0) s_fillDepth--;
        }

        internal static void Cancel()
        {
            // Bumping the generation also invalidates load callbacks already handed to LoadIcon,
            // which clearing the collections cannot reach.
            s_generation++;
            Pending.Clear();
            Views.Clear();
            s_scanRemaining = 0;
        }

        internal static void RefreshVisibility()
        {
            // Allows one full pass over everything queued, so icons that were hidden earlier get a
            // fresh visibility check.
            s_scanRemaining = Pending.Count;
        }

        internal static bool FillNext(IEnumerator setup)
        {
            // Runs exactly one step of the setup enumerator with deferral on. End sits in finally
            // so the depth stays balanced even if the step throws.
            Begin();
            try
            {
                return setup.MoveNext();
            }
            finally
            {
                End();
            }
        }

        internal static bool Defer(DatabaseEntity entity, Action<Sprite> callback)
        {
            // Declines outside a fill, during the mod's own load, and for null input, letting the
            // game load the icon normally.
            if (s_fillDepth == 0 || s_loading || ReferenceEquals(entity, null) || callback == null) return false;
            UnitButtonBase owner = callback.Target as UnitButtonBase;
            // Only button callbacks are deferred. An entity that already holds its icon in
            // m_spriteIcon is left to the original method.
            if (ReferenceEquals(owner, null) || StoredIcon(entity) != null) return false;

            Sprite cached;
            // A cached icon is delivered synchronously, and the original method is still skipped.
            if (UnitFormationData.TryGetIcon(entity, out cached))
            {
                callback(cached);
                return true;
            }

            // Falls back to the button's own RectTransform when the button has no icon image.
            RectTransform icon = owner.IconImage != null
                ? owner.IconImage.rectTransform
                : owner.transform as RectTransform;
            ScrollRect scroll = owner.GetComponentInParent<ScrollRect>();
            Canvas canvas = owner.GetComponentInParent<Canvas>();
            RectTransform viewport = scroll != null ? scroll.viewport : null;
            // A button outside any ScrollRect gets a null viewport, which Visible treats as always
            // in view while the button is active.
            if (viewport != null && !Views.ContainsKey(viewport))
                Views.Add(viewport, new View { Viewport = viewport, Content = scroll.content,
                    Canvas = canvas });

            Pending.Enqueue(new Request { Entity = entity, Callback = callback,
                Generation = s_generation, Icon = icon, Viewport = viewport, Canvas = canvas });
            // Resets the scan allowance to cover the whole queue, so the new request is checked on
            // the next frame.
            RefreshVisibility();
            if (s_runner == null)
            {
                // The runner host is created once, hidden and kept across scene loads, and it
                // drives Drain every frame.
                GameObject host = new GameObject("BetterTracingUnitIcons")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                UnityEngine.Object.DontDestroyOnLoad(host);
                s_runner = host.AddComponent<Runner>();
            }
            return true;
        }

        private static void Drain()
        {
            if (Pending.Count == 0) return;

            // Any viewport that scrolled, resized, or was shown or hidden triggers a full rescan.
            foreach (View view in Views.Values)
                if (view.Changed()) RefreshVisibility();
            if (s_scanRemaining <= 0) return;
            Stopwatch timer = Stopwatch.StartNew();
            // Caps the loop at one pass over the queue, so a request put back at the tail is not
            // revisited in the same frame.
            int scans = Pending.Count;
            while (scans-- > 0 && s_scanRemaining > 0 && Pending.Count > 0
                && timer.Elapsed.TotalMilliseconds < BudgetMs)
            {
                s_scanRemaining--;
                Request request = Pending.Dequeue();
                // Stale requests from before a Cancel are dropped simply by not re-enqueuing them.
                if (request.Generation != s_generation) continue;
                UnityEngine.Object callbackObject = request.Callback.Target as UnityEngine.Object;
                // A destroyed Unity object compares equal to null even though its reference is not
                // null, and such requests are dropped.
                if (!ReferenceEquals(callbackObject, null) && callbackObject == null) continue;
                UnitButtonBase owner = request.Callback.Target as UnitButtonBase;
                // If the button has since been reused for a different unit, the request is dropped
                // rather than requeued.
                if (ReferenceEquals(owner, null)
                    || ReferenceEquals(owner.GetUnit()?.Entity, request.Entity))
                {
                    if (!Visible(request))
                    {
                        // Out-of-view requests go to the back of the queue and wait for the next
                        // rescan.
                        Pending.Enqueue(request);
                        continue;
                    }
                    s_loading = true;
                    try
                    {
                        UnitFormationData.LoadIcon(request.Entity, sprite =>
                        {
                            // Repeats the generation, destruction and entity checks so that a
                            // sprite arriving after a Cancel, after the button is destroyed, or
                            // after the button is reused for another unit is ignored.
                            if (request.Generation != s_generation) return;
                            UnityEngine.Object target = request.Callback.Target as UnityEngine.Object;
                            if (!ReferenceEquals(target, null) && target == null) return;
                            UnitButtonBase ownerButton = request.Callback.Target as UnitButtonBase;
                            if (ReferenceEquals(ownerButton, null)
                                || ReferenceEquals(ownerButton.GetUnit()?.Entity, request.Entity))
                                request.Callback(sprite);
                        });
                    }
                    catch (Exception exception)
                    {
                        // A failed load is logged, and the request is not retried.
                        BetterTracingPlugin.LogPluginWarning(
                            "Could not load a unit icon: " + exception.Message);
                    }
                    finally
                    {
                        s_loading = false;
                    }
                }
            }
        }

        private static bool Visible(Request request)
        {
            // An inactive icon or a disabled canvas counts as hidden.
            if (request.Icon == null || !request.Icon.gameObject.activeInHierarchy
                || (request.Canvas != null && !request.Canvas.isActiveAndEnabled)) return false;
            RectTransform viewport = request.Viewport;
            if (viewport == null) return true;
            request.Icon.GetWorldCorners(Corners);
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                // Only the vertical extent in viewport space is measured; the horizontal position
                // is ignored.
                float y = viewport.InverseTransformPoint(Corners[i]).y;
                min = Mathf.Min(min, y);
                max = Mathf.Max(max, y);
            }
            Rect bounds = viewport.rect;
            // The icon counts as visible when its vertical span overlaps the viewport rect widened
            // by 32 units on each side. For example, with yMin at -500 and an icon spanning -540
            // to -520, max is -520, which is at least -532, so the icon loads just before it
            // scrolls in.
            return max >= bounds.yMin - 32 && min <= bounds.yMax + 32;
        }

        private sealed class Request
        {
            internal DatabaseEntity Entity;
            internal Action<Sprite> Callback;
            internal int Generation;
            internal RectTransform Icon, Viewport;
            internal Canvas Canvas;
        }
        private sealed class View
        {
            internal RectTransform Viewport, Content;
            internal Canvas Canvas;
            internal Vector2 Position, Size, ViewSize;
            internal bool Shown;
            /// <summary>
            /// Compares the content's anchored position, the content size, the viewport size and
            /// the active state with the last call. If any differs, it stores the new values and
            /// returns true. A destroyed viewport or content reports no change.
            /// </summary>
            internal bool Changed()
            {
                if (Viewport == null || Content == null) return false;
                Vector2 p = Content.anchoredPosition, s = Content.rect.size, v = Viewport.rect.size;
                bool enabled = Viewport.gameObject.activeInHierarchy
                    && (Canvas == null || Canvas.isActiveAndEnabled);
                if (p == Position && s == Size && v == ViewSize && enabled == Shown) return false;
                Position = p; Size = s; ViewSize = v; Shown = enabled; return true;
            }
        }
        private sealed class Runner : MonoBehaviour
        {
            private void LateUpdate() { DeferredUnitIcons.Drain(); }
        }
    }
}
