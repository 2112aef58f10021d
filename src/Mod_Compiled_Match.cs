/*
 * Harmony patches and helpers for a BepInEx mod of TABS. While a converting spawner runs, it swaps
 * in hidden copies of its blueprints that carry the root unit's weapon loadout, and puts the
 * originals back afterwards. The copies live on a hidden host object, so destroying that host
 * frees them. In the unit editor, prop spawning is pointed at the owning unit's rig. Other helpers
 * detect edge-triggered test start and stop, and resize line, trail and particle effects about a
 * center. The effect helpers need Capture before Resize, and Resize can be repeated because it
 * refreshes the captured baselines.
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
    /// <summary>
    /// Gives a converting spawner temporary copies of its blueprints carrying the root unit's weapon loadout,
    /// restoring the original blueprints once the spawn has finished.
    /// </summary>
    [HarmonyPatch(typeof(UnitSpawner), "Spawn")]
    internal static class ConversionWeaponSpawn
    {
        /// <summary>
        /// Harmony keeps __state from this prefix for Finalizer, which restores the spawner only
        /// when __state is non-null, so every early return leaves it null.
        /// </summary>
        private static void Prefix(UnitSpawner __instance, Unit ___rootUnit, bool ___isHumanoid, out State __state)
        {
            __state = null;
            // Only humanoid spawners that take the root's weapon and scale, and that have a root
            // unit with a blueprint, are rewritten; every other spawn runs unchanged.
            if (!__instance.useRootWeapon || !__instance.spawnWithRootScaleAndMass || !___isHumanoid || ___rootUnit == null || ___rootUnit.unitBlueprint == null) return;
            State state = new State { Original = __instance.unitBlueprint, Ranged = __instance.rangedUnitBlueprint };
            GameObject host = null;
            ConversionWeaponRecipes recipes = null;
            try
            {
                host = new GameObject("Converted weapon recipes") { hideFlags = HideFlags.HideAndDontSave };
                recipes = host.AddComponent<ConversionWeaponRecipes>();
                recipes.Normal = Duplicate(state.Original, ___rootUnit.unitBlueprint);
                if (__instance.switchIfRanged)
                    recipes.Ranged = state.Ranged == state.Original ? recipes.Normal : Duplicate(state.Ranged, ___rootUnit.unitBlueprint);
                // The host is handed to the runtime garbage collector service, and destroying the
                // host runs OnDestroy, which frees both copies.
                ServiceLocator.GetService<RuntimeGarbageCollector>().AddGameObject(host);
                // __state is set only after both copies exist, so a failure above leaves the
                // spawner's fields untouched and Finalizer does nothing.
                __state = state;
                __instance.unitBlueprint = recipes.Normal;
                if (__instance.switchIfRanged) __instance.rangedUnitBlueprint = recipes.Ranged;
            }
            catch (Exception exception)
            {
                // Release runs first and nulls the fields, so the OnDestroy that Destroy(host)
                // triggers does not destroy the copies a second time.
                recipes?.Release();
                if (host != null) UnityEngine.Object.Destroy(host);
                BetterTracingPlugin.LogPluginWarning("Could not preserve converted weapon settings: " + exception.Message);
            }
        }
        /// <summary>
        /// Returns a hidden clone of template with source's weapon loadout copied in, or null for a
        /// null template. If the copy fails, the clone is destroyed and the exception is rethrown
        /// to Prefix's catch.
        /// </summary>
        private static UnitBlueprint Duplicate(UnitBlueprint template, UnitBlueprint source)
        {
            if (template == null) return null;
            UnitBlueprint instance = UnityEngine.Object.Instantiate(template);
            try
            {
                instance.hideFlags = HideFlags.HideAndDontSave;
                ConversionWeaponLoadout.Copy(instance, source);
                return instance;
            }
            catch
            {
                UnityEngine.Object.Destroy(instance);
                throw;
            }
        }
        /// <summary>
        /// Runs whether Spawn succeeds or throws. It puts back both original blueprints and returns
        /// the exception unchanged, so any failure from Spawn still propagates.
        /// </summary>
        private static Exception Finalizer(UnitSpawner __instance, State __state, Exception __exception)
        {
            if (__state != null)
            {
                __instance.unitBlueprint = __state.Original;
                __instance.rangedUnitBlueprint = __state.Ranged;
            }
            return __exception;
        }
        internal sealed class State { internal UnitBlueprint Original; internal UnitBlueprint Ranged; }
    }
    /// <summary>
    /// Owns the temporary blueprint copies for one spawn; Normal and Ranged may reference the same
    /// object.
    /// </summary>
    internal sealed class ConversionWeaponRecipes : MonoBehaviour
    {
        internal UnitBlueprint Normal;
        internal UnitBlueprint Ranged;
        internal void Release()
        {
            if (Ranged != null && Ranged != Normal) UnityEngine.Object.Destroy(Ranged);
            if (Normal != null) UnityEngine.Object.Destroy(Normal);
            // Nulling both fields makes a second Release call do nothing.
            Normal = Ranged = null;
        }
        private void OnDestroy() { Release(); }
    }
    internal static class CreatorClothingRig
    {
        /// <summary>
        /// In the unit editor with no catalog, a Humanoid request is replaced by the rig type of
        /// the Unit on the rig or its parents, provided TransformCatalog knows bones for that type;
        /// otherwise the request passes through. The owner != null test applies Unity's
        /// destroyed-object check, which the type pattern does not.
        /// </summary>
        internal static TransformCatalog.RigType Resolve(UnitRig target, TransformCatalog.RigType requested, TransformCatalog catalog, bool isUnitEditor) =>
            isUnitEditor && catalog == null && target != null && requested == TransformCatalog.RigType.Humanoid
            && (target.GetComponent<Unit>() ?? target.GetComponentInParent<Unit>()) is Unit owner
            && owner != null && TransformCatalog.GetBoneNames(owner.RigType).Count > 0 ? owner.RigType : requested;
    }
    [HarmonyPatch(typeof(UnitRig), "SpawnProp")]
    internal static class CreatorClothingRigPatch
    {
        /// <summary>
        /// Rewrites the rigType argument before SpawnProp reads it.
        /// </summary>
        private static void Prefix(UnitRig __instance, ref TransformCatalog.RigType rigType, TransformCatalog catalog, bool isUnitEditor) =>
            rigType = CreatorClothingRig.Resolve(__instance, rigType, catalog, isUnitEditor);
    }
    internal sealed class EditorTestCycle
    {
        /// <summary>
        /// Starting at -10 keeps frame 0 from matching either field, and keeps _stop + 1 below any
        /// real frame.
        /// </summary>
        private int _start = -10, _stop = -10;
        /// <summary>
        /// Reports a start once per frame, only while not testing, and only at least two frames
        /// after the last stop. For example, after a stop at frame 100, frame 101 is refused and
        /// frame 102 is accepted.
        /// </summary>
        internal bool Start(bool testing, int frame) { if (testing || frame == _start || frame <= _stop + 1) return false; _start = frame; return true; }
        /// <summary>
        /// Reports a stop at most once per frame, only while testing.
        /// </summary>
        internal bool Stop(bool testing, int frame) { if (!testing || frame == _stop) return false; _stop = frame; return true; }
    }
    internal static class EffectRadiusLines
    {
        /// <summary>
        /// Blends 1 with the lossy x scale by inheritScaleFactor; a factor of 0.5 with scale 3
        /// gives 1 − 0.5 + 1.5 = 2.
        /// </summary>
        private static float Inherited(LineEffects effect) => 1f - effect.inheritScaleFactor +
            effect.transform.lossyScale.x * effect.inheritScaleFactor;

        /// <summary>
        /// Records each line and trail renderer under root that EffectRadiusVisuals.Owned accepts.
        /// For each it stores the inherited scale and the root's x scale as baselines for Resize.
        /// </summary>
        internal static List<State> Capture(GameObject root)
        {
            List<State> lines = new List<State>();
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                if ((renderer is LineRenderer || renderer is TrailRenderer) && EffectRadiusVisuals.Owned(root.transform, renderer.transform))
                {
                    LineEffects effect = renderer is LineRenderer ? renderer.GetComponent<LineEffects>() : null;
                    lines.Add(new State { Renderer = renderer, Effect = effect,
                        Inherited = effect != null ? Inherited(effect) : 1f,
                        RootScale = renderer.transform.root.localScale.x });
                }
            return lines;
        }
        /// <summary>
        /// Scales widths by factor and moves world-space points about center. Lines driven by
        /// LineEffects are corrected for transform scaling since the last baseline.
        /// </summary>
        internal static void Resize(List<State> lines, Vector3 center, float factor)
        {
            foreach (State line in lines)
            {
                if (line.Renderer == null) continue;
                if (line.Renderer is TrailRenderer trail)
                {
                    trail.widthMultiplier *= factor;
                    Vector3[] points = new Vector3[trail.positionCount];
                    trail.GetPositions(points);
                    for (int i = 0; i < points.Length; i++) points[i] = center + (points[i] - center) * factor;
                    trail.SetPositions(points);
                    continue;
                }
                LineRenderer renderer = (LineRenderer)line.Renderer;
                LineEffects effect = line.Effect;
                if (effect != null)
                {
                    float scale = Inherited(effect);
                    // Removes growth already applied through transform scale. For example, a
                    // factor of 2 with a baseline of 1 and a current scale of 2 gives a
                    // localFactor of 1. A scale near zero is treated as 1 to avoid dividing by it.
                    float localFactor = factor * line.Inherited / (Mathf.Abs(scale) > 1e-5f ? scale : 1f);
                    // Once initialised, LineEffects keeps its own start width and scale
                    // multiplier, so those fields are adjusted through reflection; before that,
                    // only the renderer width is scaled.
                    if ((bool)Initialized.GetValue(effect))
                    {
                        StartWidth.SetValue(effect, (float)StartWidth.GetValue(effect) * localFactor);
                        ScaleMultiplier.SetValue(effect, scale);
                        renderer.widthMultiplier *= factor;
                    }
                    else renderer.widthMultiplier *= localFactor;
                    float rootScale = effect.transform.root.localScale.x;
                    if (effect.lineType == LineEffects.LineType.Circle && Mathf.Abs(rootScale) > 1e-5f)
                        effect.radius *= factor * line.RootScale / rootScale;
                    if (effect.effects != null) foreach (LineEffectInstance instance in effect.effects)
                            if (instance.curveType == LineEffectInstance.CurveType.GrowingBuiltIn) instance.mainCurveMultiplier *= factor;
                    // Storing the current values makes a later Resize measure from this call.
                    line.Inherited = scale;
                    line.RootScale = rootScale;
                    continue;
                }
                renderer.widthMultiplier *= factor;
                // Local-space points follow the transform, so only world-space points are moved.
                if (renderer.useWorldSpace)
                {
                    Vector3[] points = new Vector3[renderer.positionCount];
                    renderer.GetPositions(points);
                    for (int i = 0; i < points.Length; i++) points[i] = center + (points[i] - center) * factor;
                    renderer.SetPositions(points);
                }
            }
        }
        /// <summary>
        /// Private LineEffects fields, looked up once through reflection.
        /// </summary>
        private static readonly FieldInfo Initialized = AccessTools.Field(typeof(LineEffects), "inited");
        private static readonly FieldInfo StartWidth = AccessTools.Field(typeof(LineEffects), "startWidth");
        private static readonly FieldInfo ScaleMultiplier = AccessTools.Field(typeof(LineEffects), "scaleMultiplier");
        internal sealed class State { internal Renderer Renderer; internal LineEffects Effect; internal float Inherited; internal float RootScale; }
    }
    internal static class EffectRadiusParticles
    {
        /// <summary>
        /// Snapshots every live particle of each owned system, together with the system's
        /// simulation-space matrix at that moment.
        /// </summary>
        internal static List<State> Capture(GameObject root)
        {
            List<State> systems = new List<State>();
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
                if (EffectRadiusVisuals.Owned(root.transform, system.transform))
                {
                    ParticleSystem.Particle[] particles = new ParticleSystem.Particle[system.particleCount];
                    system.GetParticles(particles);
                    systems.Add(new State { System = system, Space = Space(system), Particles = particles });
                }
            return systems;
        }
        /// <summary>
        /// World space maps to identity, and a custom space with a transform maps to that
        /// transform's matrix. Every other case uses the system's own transform.
        /// </summary>
        private static Matrix4x4 Space(ParticleSystem system)
        {
            ParticleSystem.MainModule main = system.main;
            return main.simulationSpace == ParticleSystemSimulationSpace.World ? Matrix4x4.identity :
                main.simulationSpace == ParticleSystemSimulationSpace.Custom && main.customSimulationSpace != null
                    ? main.customSimulationSpace.localToWorldMatrix : system.transform.localToWorldMatrix;
        }
        internal static void Resize(List<State> systems, Vector3 center, float factor)
        {
            foreach (State capture in systems)
            {
                ParticleSystem system = capture.System;
                if (system == null) continue;
                ParticleSystem.MainModule main = system.main;
                // When the scaling mode is anything but Hierarchy, hierarchical is true and the
                // module settings and particle sizes are scaled here.
                bool hierarchical = main.scalingMode != ParticleSystemScalingMode.Hierarchy;
                if (hierarchical)
                {
                    main.startSizeX = Scale(main.startSizeX, factor);
                    if (main.startSize3D)
                    {
                        main.startSizeY = Scale(main.startSizeY, factor);
                        main.startSizeZ = Scale(main.startSizeZ, factor);
                    }
                    main.startSpeed = Scale(main.startSpeed, factor);
                    main.gravityModifier = Scale(main.gravityModifier, factor);
                    ParticleSystem.ShapeModule shape = system.shape;
                    shape.scale *= factor;
                    shape.position *= factor;
                    ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
                    velocity.x = Scale(velocity.x, factor);
                    velocity.y = Scale(velocity.y, factor);
                    velocity.z = Scale(velocity.z, factor);
                    velocity.radial = Scale(velocity.radial, factor);
                    velocity.orbitalOffsetX = Scale(velocity.orbitalOffsetX, factor);
                    velocity.orbitalOffsetY = Scale(velocity.orbitalOffsetY, factor);
                    velocity.orbitalOffsetZ = Scale(velocity.orbitalOffsetZ, factor);
                    ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;
                    force.x = Scale(force.x, factor);
                    force.y = Scale(force.y, factor);
                    force.z = Scale(force.z, factor);
                    ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
                    if (limit.separateAxes)
                    {
                        limit.limitX = Scale(limit.limitX, factor);
                        limit.limitY = Scale(limit.limitY, factor);
                        limit.limitZ = Scale(limit.limitZ, factor);
                    }
                    else limit.limit = Scale(limit.limit, factor);
                    ParticleSystem.NoiseModule noise = system.noise;
                    noise.strengthX = Scale(noise.strengthX, factor);
                    if (noise.separateAxes)
                    {
                        noise.strengthY = Scale(noise.strengthY, factor);
                        noise.strengthZ = Scale(noise.strengthZ, factor);
                    }
                    ParticleSystem.TrailModule trails = system.trails;
                    // When size affects width, trail width follows the scaled particle size, so it
                    // is not scaled a second time.
                    if (!trails.sizeAffectsWidth) trails.widthOverTrail = Scale(trails.widthOverTrail, factor);
                }
                // Captured particles are taken to world space through the matrix stored at
                // capture, scaled about center, and brought back through the inverse of the
                // current space. For example, a factor of 2 about the origin moves a world point
                // (1,0,0) to (2,0,0).
                Matrix4x4 inverse = Space(system).inverse;
                for (int i = 0; i < capture.Particles.Length; i++)
                {
                    ParticleSystem.Particle particle = capture.Particles[i];
                    Vector3 world = capture.Space.MultiplyPoint3x4(particle.position);
                    particle.position = inverse.MultiplyPoint3x4(center + (world - center) * factor);
                    particle.velocity = inverse.MultiplyVector(capture.Space.MultiplyVector(particle.velocity) * factor);
                    if (hierarchical)
                    {
                        if (main.startSize3D) particle.startSize3D *= factor;
                        else particle.startSize *= factor;
                    }
                    capture.Particles[i] = particle;
                }
                // The captured array is written back in place and Space is refreshed, so a
                // repeated Resize compounds from the new state.
                system.SetParticles(capture.Particles, capture.Particles.Length);
                capture.Space = Space(system);
            }
        }
        /// <summary>
        /// A constant curve is scaled directly, and two-constant curves have both ends scaled.
        /// Curve modes are scaled through curveMultiplier, so a constant of 3 with a factor of 2
        /// becomes 6.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve curve, float factor)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: curve.constant *= factor; break;
                case ParticleSystemCurveMode.TwoConstants: curve.constantMin *= factor; curve.constantMax *= factor; break;
                default: curve.curveMultiplier *= factor; break;
            }
            return curve;
        }
        internal sealed class State { internal ParticleSystem System; internal Matrix4x4 Space; internal ParticleSystem.Particle[] Particles; }
    }
}
