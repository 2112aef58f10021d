/*
 * Rescales the line and trail renderers under an effect root about a world-space center, by a
 * relative factor. Capture records, for each owned renderer, its LineEffects component, the
 * effect's inherited scale and the root's x scale. Resize later compares these saved values with
 * the current ones, so that growth already applied through hierarchy scale is not applied twice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace Tabs.PersistentHealth.Mod
{
    internal static class EffectRadiusLines
    {
        /// <summary>
        /// Private LineEffects fields, read and written by reflection in Resize.
        /// </summary>
        private static readonly FieldInfo Initialized = AccessTools.Field(typeof(LineEffects), "inited");
        private static readonly FieldInfo StartWidth = AccessTools.Field(typeof(LineEffects), "startWidth");
        private static readonly FieldInfo ScaleMultiplier = AccessTools.Field(typeof(LineEffects), "scaleMultiplier");

        internal sealed class State
        {
            internal Renderer Renderer;
            internal LineEffects Effect;
            internal float Inherited;
            internal float RootScale;
        }

        internal static List<State> Capture(GameObject root)
        {
            List<State> lines = new List<State>();
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is LineRenderer || renderer is TrailRenderer) || !EffectRadiusVisuals.Owned(root.transform, renderer.transform)) continue;
                LineEffects effect = renderer is LineRenderer ? renderer.GetComponent<LineEffects>() : null;
                // Trails, and lines without a LineEffects component, record an inherited scale of
                // 1.
                lines.Add(new State { Renderer = renderer, Effect = effect, Inherited = effect != null ? Inherited(effect) : 1.0f, RootScale = renderer.transform.root.localScale.x });
            }
            return lines;
        }

        private static float Inherited(LineEffects effect)
        {
            // Blends 1 and the lossy x scale by inheritScaleFactor. With a factor of 0.5 and a
            // lossy scale of 3, this gives 1 - 0.5 + 1.5 = 2.
            return 1.0f - effect.inheritScaleFactor + effect.transform.lossyScale.x * effect.inheritScaleFactor;
        }

        internal static void Resize(List<State> lines, Vector3 center, float factor)
        {
            foreach (State state in lines)
            {
                if (state.Renderer == null) continue;
                TrailRenderer trail = state.Renderer as TrailRenderer;
                if (trail != null)
                {
                    // Trail points already laid down are moved about the center, so the existing
                    // trail matches the new size.
                    trail.widthMultiplier *= factor;
                    Vector3[] points = new Vector3[trail.positionCount];
                    trail.GetPositions(points);
                    for (int i = 0; i < points.Length; i++) points[i] = center + (points[i] - center) * factor;
                    trail.SetPositions(points);
                    continue;
                }
                LineRenderer line = (LineRenderer)state.Renderer;
                LineEffects effect = state.Effect;
                if (effect != null)
                {
                    float inherited = Inherited(effect);
                    // Removes the part of the growth already delivered by hierarchy scale. For
                    // example, a factor of 2 with a captured inherited scale of 1 and a current
                    // one of 2 gives an ownerFactor of 1. When the current value is near zero, 1
                    // is used as the divisor.
                    float ownerFactor = factor * state.Inherited / (Mathf.Abs(inherited) > 0.00001f ? inherited : 1.0f);
                    // Once the effect is initialized, its stored start width and scale multiplier
                    // are updated directly. Before that, only the renderer's width multiplier
                    // carries the change.
                    if ((bool)Initialized.GetValue(effect))
                    {
                        StartWidth.SetValue(effect, (float)StartWidth.GetValue(effect) * ownerFactor);
                        ScaleMultiplier.SetValue(effect, inherited);
                        line.widthMultiplier *= factor;
                    }
                    else line.widthMultiplier *= ownerFactor;
                    float rootScale = effect.transform.root.localScale.x;
                    // The circle radius compensates for any root scale change since capture. A
                    // factor of 2 with the root scale going from 1 to 2 leaves the radius
                    // unchanged.
                    if (effect.lineType == LineEffects.LineType.Circle && Mathf.Abs(rootScale) > 0.00001f) effect.radius *= factor * state.RootScale / rootScale;
                    foreach (LineEffectInstance instance in effect.effects ?? Array.Empty<LineEffectInstance>())
                        if (instance.curveType == LineEffectInstance.CurveType.Width) instance.mainCurveMultiplier *= factor;
                    state.Inherited = inherited;
                    state.RootScale = rootScale;
                }
                else
                {
                    line.widthMultiplier *= factor;
                    // Local-space points follow the transform, so only world-space positions are
                    // moved.
                    if (!line.useWorldSpace) continue;
                    Vector3[] points = new Vector3[line.positionCount];
                    line.GetPositions(points);
                    for (int i = 0; i < points.Length; i++) points[i] = center + (points[i] - center) * factor;
                    line.SetPositions(points);
                }
            }
        }
    }
}
