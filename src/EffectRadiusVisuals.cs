/*
 * Scales the blast and storm-cloud radii of an effect object to values saved in weapon slot
 * settings, and resizes the object's visuals to match. Configure captures each owned Explosion's
 * and StormCloud's native radius, and any radius curve, on the first call that finds a matching
 * key. On every call after that it recomputes the targets and ratios from those native values.
 * Reset sets the targets back to native and the ratios to 1. Apply writes the targets into the
 * components and, unless the object is itself a unit or weapon, scales the transform, particles
 * and lines by the change from the factor already rendered.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;
using Stitcher;
using Landfall.TABS.RuntimeCleanup;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class EffectRadiusVisuals : MonoBehaviour
    {
        public Explosion[] blasts;
        public float[] nativeRadii;
        public float[] targets;
        /// <summary>
        /// The ratio of each blast's set radius to its native radius, or 1 when unset. It drives
        /// the curve rescale and the choice of visual scale.
        /// </summary>
        public float[] factors;
        public ExplosionRadiusCurve[] drivers; public AnimationCurve[] nativeCurves;
        public StormCloud[] clouds; public float[] cloudRadii; public float[] cloudFactors; public float[] cloudTargets;
        private static readonly FieldInfo CurveRadius = AccessTools.Field(typeof(ExplosionRadiusCurve), "originalRadius");
        private static readonly FieldInfo AnimationReady = AccessTools.Field(typeof(CodeAnimation), "inited");
        private static readonly FieldInfo AnimationScale = AccessTools.Field(typeof(CodeAnimation), "defaultScale");
        internal static void Configure(GameObject root, WeaponSlotSettings settings, string prefix)
        {
            if (root == null) return;
            EffectRadiusVisuals state = root.GetComponent<EffectRadiusVisuals>();
            List<WeaponSettingValue> settingValues = settings != null ? settings.values : null;
            if (settingValues == null)
            {
                settingValues = new List<WeaponSettingValue>();
            }
            Dictionary<String, float> values = settingValues.ToDictionary(value => value.key, value => value.number);
            if (state == null)
            {
                // Components under a nested template marker, a BetterTracingWeaponEffects holder
                // or a unit are left out; see Owned.
                Explosion[] blasts = root.GetComponentsInChildren<Explosion>(true).Where(component => Owned(root.transform, component.transform)).ToArray();
                StormCloud[] clouds = root.GetComponentsInChildren<StormCloud>(true).Where(component => Owned(root.transform, component.transform)).ToArray();
                bool hasBlastTarget = blasts.Any(component => values.ContainsKey(Key(root, component, prefix, "radius")));
                bool hasCloudTarget = clouds.Any(component => values.ContainsKey(Key(root, component, prefix, "cloudRadius")));
                // No state is added while no owned component has a key, so a later call that
                // brings matching keys still captures the native values then.
                if (!hasBlastTarget && !hasCloudTarget) return;
                state = root.AddComponent<EffectRadiusVisuals>();
                state.blasts = blasts;
                state.nativeRadii = blasts.Select(component => component.radius).ToArray();
                state.drivers = blasts.Select(component => component.GetComponent<ExplosionRadiusCurve>()).ToArray();
                // Each curve is captured through RescaleCurve with both scales at 1, so Apply can
                // always rescale from the native shape and not from an earlier rescale.
                state.nativeCurves = state.drivers.Select(driver => driver == null ? null : UnitWeaponCatalog.RescaleCurve(driver.radiusCurve, 1f, 1f)).ToArray();
                state.clouds = clouds; state.cloudRadii = clouds.Select(component => component.cloudRadius).ToArray();
            }
            // Every scaled value is recomputed from the captured native value on each settings change.
            state.factors = state.blasts.Select((component, index) => Ratio(values, Key(root, component, prefix, "radius"), state.nativeRadii[index])).ToArray();
            // A target falls back to the native radius when its value is missing, non-finite or
            // negative; a value of 0 is kept.
            state.targets = state.blasts.Select((component, index) => values.TryGetValue(Key(root, component, prefix, "radius"), out float radius) && FormationMember.Finite(radius) && radius >= 0f ? radius : state.nativeRadii[index]).ToArray();
            state.cloudFactors = state.clouds.Select((component, index) => Ratio(values, Key(root, component, prefix, "cloudRadius"), state.cloudRadii[index])).ToArray();
            state.cloudTargets = state.clouds.Select((component, index) => values.TryGetValue(Key(root, component, prefix, "cloudRadius"), out float radius) && FormationMember.Finite(radius) && radius >= 0f ? radius : state.cloudRadii[index]).ToArray();
            // On an inactive root, OnEnable applies the values once the object is enabled.
            if (root.activeInHierarchy) state.Apply();
        }
        /// <summary>
        /// The key is the prefix, a colon, the component's path under the root, a slash and the
        /// member, such as prefix w and path P giving "w:P/radius".
        /// </summary>
        private static String Key(GameObject root, Component component, String prefix, String member) =>
            prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + member;

        /// <summary>
        /// Returns 1 for a missing, non-finite or negative value, or one equal to the native
        /// radius. A native radius of 0 or below divides by 1, so native 4 with value 6 gives 1.5,
        /// and native 0 with value 3 gives 3.
        /// </summary>
        private static float Ratio(Dictionary<String, float> values, String key, float original)
        {
            if (!values.TryGetValue(key, out float value) || !FormationMember.Finite(value) || value < 0f || value == original) return 1f;
            return value / (original > 0f ? original : 1f);
        }

        internal static void Reset(GameObject root)
        {
            EffectRadiusVisuals state = root != null ? root.GetComponent<EffectRadiusVisuals>() : null;
            // Configure fills nativeRadii and cloudRadii together, so a state without them has
            // nothing to restore.
            if (state?.nativeRadii == null) return;
            state.factors = state.nativeRadii.Select(_ => 1f).ToArray();
            state.targets = (float[])state.nativeRadii.Clone();
            state.cloudFactors = state.cloudRadii.Select(_ => 1f).ToArray();
            state.cloudTargets = (float[])state.cloudRadii.Clone();
            if (root.activeInHierarchy) state.Apply();
        }

        /// <summary>
        /// Walks from the node up to, but not including, the root, and the node itself is checked.
        /// A Unit on the root therefore does not exclude anything.
        /// </summary>
        internal static bool Owned(Transform root, Transform node)
        {
            for (; node != null && node != root; node = node.parent)
                if (node.GetComponent<AbilityTemplateMarker>() != null ||
                    node.GetComponent<UnitBaseTemplateMarker>() != null ||
                    node.name == "BetterTracingWeaponEffects" ||
                    node.GetComponent<Unit>() != null)
                    return false;
            return true;
        }
        /// <summary>
        /// The visual scale factor already applied to the transform, relative to its native size.
        /// </summary>
        public float rendered = 1f;
        /// <summary>
        /// AddComponent runs OnEnable on an active object before Configure has filled the arrays,
        /// so this guard skips that call.
        /// </summary>
        private void OnEnable() { if (nativeRadii != null) Apply(); }
        private void Apply()
        {
            for (int i = 0; i < blasts.Length; i++)
                if (blasts[i] != null)
                {
                    float factor = factors[i];
                    blasts[i].radius = targets[i];
                    ExplosionRadiusCurve driver = drivers[i];
                    if (driver != null && nativeCurves[i] != null)
                    {
                        driver.radiusCurve = UnitWeaponCatalog.RescaleCurve(nativeCurves[i], 1f, factor);
                        // The private originalRadius field is set to the new radius alongside the
                        // rescaled curve.
                        CurveRadius.SetValue(driver, blasts[i].radius);
                    }
                }
            for (int i = 0; i < clouds.Length; i++) if (clouds[i] != null) clouds[i].cloudRadius = cloudTargets[i];

            // FirstOrDefault gives 0 when every factor is 1, so a real factor of 0 is told apart
            // with Contains. For example, blast factors {1, 2} give 2. Blast factors {1} with
            // cloud factors {3} give 3, and all factors at 1 give 1.
            float physicalFactor = factors.FirstOrDefault(factor => factor != 1f);
            if (physicalFactor == 0f && !factors.Contains(0f)) physicalFactor = cloudFactors.FirstOrDefault(factor => factor != 1f);
            if (physicalFactor == 0f && !factors.Contains(0f) && !cloudFactors.Contains(0f)) physicalFactor = 1f;
            // On a unit or weapon, only the radii and curves change; the transform and rendered
            // are left as they are.
            if (GetComponent<Unit>() != null || GetComponent<Weapon>() != null) return;
            // A factor of 0 becomes 0.0001, which keeps the scale non-zero and rendered usable as
            // a divisor.
            physicalFactor = Mathf.Max(0.0001f, physicalFactor);
            if (physicalFactor == rendered) return;
            // Only the change is applied: with rendered at 2 and a new factor of 3, the scale is
            // multiplied by 1.5.
            float relativeFactor = physicalFactor / rendered;

            // Particle and line states are captured before the transform is scaled and resized
            // around its position afterwards.
            List<EffectRadiusParticles.State> particles = EffectRadiusParticles.Capture(gameObject);
            List<EffectRadiusLines.State> lines = EffectRadiusLines.Capture(gameObject);
            transform.localScale *= relativeFactor;
            CodeAnimation animation = GetComponent<CodeAnimation>();
            // The animation's stored default scale is scaled by the same amount, but only once its
            // inited field is true.
            if (animation != null && (bool)AnimationReady.GetValue(animation)) AnimationScale.SetValue(animation, (Vector3)AnimationScale.GetValue(animation) * relativeFactor);
            EffectRadiusParticles.Resize(particles, transform.position, relativeFactor);
            EffectRadiusLines.Resize(lines, transform.position, relativeFactor);
            rendered = physicalFactor;
        }
    }
}
