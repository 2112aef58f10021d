/*
 * Spawned units get an optional particle visual and a short movement start-up window. Play finds a
 * particle effect among the game's native combat moves, weapons and projectiles, copies it under
 * the unit with only its visual components kept, plays it and schedules it for destruction.
 * Separately, a postfix on UnitBlueprint spawning arms a per-unit Startup record. While that
 * record lives, Harmony prefixes on animation forces, torques and curve animations scale their
 * output by a SpawnLocomotionPolicy strength: zero while held, then rising from 0.15 to full over
 * 0.45 seconds of physics time. Damage, death, remote control or finishing the ramp cancels the
 * record and restores any rotation locks it added.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Mathematics;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Landfall.TABS.GameMode;
using Pathfinding;
using UI = UnityEngine.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tabs.PersistentHealth.Mod
{
    // ── Spawner effect asset and startup locomotion ──────────────────────
    internal static class SpawnerSpawnEffects
    {
        /// <summary>
        /// Cache of the native prefab found for each effect; entries whose Unity object has been
        /// destroyed compare equal to null and are dropped on the next scan.
        /// </summary>
        private static readonly Dictionary<SpawnerSpawnEffect, GameObject> Prefabs = new Dictionary<SpawnerSpawnEffect, GameObject>();
        /// <summary>
        /// Effects already warned about, so each failure is logged once; a successful scan removes
        /// the effect so a later failure can warn again.
        /// </summary>
        private static readonly HashSet<SpawnerSpawnEffect> Warned = new HashSet<SpawnerSpawnEffect>();
        /// <summary>
        /// Unscaled time before which Resolve will not rescan, which keeps a missing effect from
        /// triggering a full asset walk every call.
        /// </summary>
        private static float s_nextScan;

        internal static void Play(Unit unit, SpawnerAbilitySettings settings)
        {
            // A missing unit, missing settings or the None effect plays nothing and logs nothing.
            if (unit == null || settings == null || settings.SpawnEffect == SpawnerSpawnEffect.None) return;
            GameObject visual = null;
            try
            {
                // Every value below is read from this clone rather than from the caller's
                // settings.
                SpawnerAbilitySettings copy = settings.Clone();
                GameObject prefab = Resolve(copy.SpawnEffect); if (prefab == null) return;
                visual = new GameObject("Spawner " + SpawnerEffectOptions.Labels[(int)copy.SpawnEffect] + " Visual");
                // The holder starts inactive so the copied prefab's components do not wake up
                // before they are stripped and configured.
                visual.SetActive(false);
                visual.transform.SetParent(unit.transform, false);
                visual.transform.localPosition = Vector3.up * copy.EffectHeight;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one * copy.EffectScale;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, visual.transform, false);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                // Runs before any particle setup, so only transforms, particle systems, their
                // renderers, force fields and lights survive into the visual.
                StripGameplay(instance);
                ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem system in systems)
                {
                    // Play on awake is turned off so emission begins only at the explicit Play
                    // below, after the holder is activated. Simulation speed is multiplied by
                    // EffectSpeed, and hierarchy scaling lets the holder's EffectScale resize the
                    // particles.
                    ParticleSystem.MainModule main = system.main;
                    main.playOnAwake = false;
                    main.stopAction = ParticleSystemStopAction.None;
                    main.simulationSpeed *= copy.EffectSpeed;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    // Only Fire loops, and it simulates in local space so its particles travel
                    // with the unit instead of trailing in world space.
                    if (copy.SpawnEffect == SpawnerSpawnEffect.Fire)
                    {
                        main.loop = true;
                        main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    }
                    ParticleSystem.CollisionModule collision = system.collision;
                    collision.enabled = false;
                    ParticleSystem.TriggerModule trigger = system.trigger;
                    trigger.enabled = false;
                    ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) renderer.enabled = true;
                    // Clears anything the prefab copy had already emitted so every playback starts
                    // empty.
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                // Child objects may be inactive in the source prefab, so every one is switched on
                // before the holder becomes active.
                foreach (Transform transform in instance.GetComponentsInChildren<Transform>(true)) transform.gameObject.SetActive(true);
                visual.SetActive(true);
                foreach (ParticleSystem system in systems) system.Play(false);
                // The holder, and with it the prefab copy, is destroyed after EffectDuration
                // seconds.
                UnityEngine.Object.Destroy(visual, copy.EffectDuration);
            }
            catch (Exception error)
            {
                // A half-built holder is removed so a failed setup leaves nothing parented to the
                // unit.
                if (visual != null) UnityEngine.Object.Destroy(visual);
                if (Warned.Add(settings.SpawnEffect)) BetterTracingPlugin.LogPluginWarning(string.Format("Spawner could not play its {0} visual: {1}", settings.SpawnEffect, error.Message));
            }
        }

        /// <summary>
        /// Allow list used by StripGameplay; any other component type counts as gameplay and is
        /// removed.
        /// </summary>
        internal static bool IsVisualComponent(Type type) { return type == typeof(Transform) || type == typeof(ParticleSystem) || type == typeof(ParticleSystemRenderer) || type == typeof(ParticleSystemForceField) || type == typeof(Light); }
        private static void StripGameplay(GameObject visual)
        {
            // DestroyImmediate is used so the removed components are gone before the particle
            // systems are configured and the holder is activated.
            foreach (UnityEngine.Component component in visual.GetComponentsInChildren<UnityEngine.Component>(true)) if (component != null && !IsVisualComponent(component.GetType())) UnityEngine.Object.DestroyImmediate(component);
        }

        private static GameObject Resolve(SpawnerSpawnEffect effect)
        {
            // Effects with no native prefab name are never looked up or scanned for.
            if (SpawnerEffectOptions.PrefabFor(effect) == null) return null;
            GameObject prefab; if (Prefabs.TryGetValue(effect, out prefab) && prefab != null) return prefab;
            // At most one scan every five seconds of unscaled time. For example, a miss at time 10
            // sets the next allowed scan to 15, and misses in between return null without walking
            // the assets again.
            if (Time.unscaledTime >= s_nextScan) { s_nextScan = Time.unscaledTime + 5f; ScanNativeAssets(); }
            if (Prefabs.TryGetValue(effect, out prefab) && prefab != null) return prefab;
            if (Warned.Add(effect)) BetterTracingPlugin.LogPluginWarning("Spawner is waiting for the native '" + SpawnerEffectOptions.PrefabFor(effect) + "' visual.");
            return null;
        }

        private static void ScanNativeAssets()
        {
            DM.ContentDatabase database = DM.ContentDatabase.Instance();
            if (database == null) return;
            // Dropping destroyed entries lets a fresh scan replace them and keeps the completion
            // count below honest.
            foreach (SpawnerSpawnEffect key in Prefabs.Where(pair => pair.Value == null).Select(pair => pair.Key).ToArray()) Prefabs.Remove(key);
            // Breadth-first walk seeded with every combat move, weapon and projectile root in the
            // content database; visited holds instance IDs so shared or cyclic references are
            // walked once.
            Queue<GameObject> pending = new Queue<GameObject>(database.GetAllCombatMoves().Concat(database.GetAllWeapons()).Concat(database.GetAllProjectiles()).Where(root => root != null));
            HashSet<int> visited = new HashSet<int>();
            while (pending.Count > 0)
            {
                GameObject root = pending.Dequeue(); if (root == null || !visited.Add(root.GetInstanceID())) continue;
                // Every descendant transform is compared by name, ignoring case, with each prefab
                // name from index 1 upward. A match counts only if it has at least one particle
                // system beneath it, and a later match for the same effect replaces an earlier
                // one.
                foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
                    for (int index = 1; index < SpawnerEffectOptions.PrefabNames.Length; index++)
                        if (transform.name.Equals(SpawnerEffectOptions.PrefabNames[index], StringComparison.OrdinalIgnoreCase) && transform.GetComponentsInChildren<ParticleSystem>(true).Length > 0)
                        {
                            Prefabs[(SpawnerSpawnEffect)index] = transform.gameObject;
                            Warned.Remove((SpawnerSpawnEffect)index);
                        }
                // The walk ends early once every name from index 1 up has a prefab, that is
                // PrefabNames.Length minus one entries.
                if (Prefabs.Count == SpawnerEffectOptions.PrefabNames.Length - 1) return;
                // Objects that these components spawn, poof or attach are queued too, so effects
                // nested a few references deep are still found.
                foreach (SpawnObject component in root.GetComponentsInChildren<SpawnObject>(true)) Enqueue(component.objectToSpawn, ref pending, ref visited);
                foreach (UnitSpawner component in root.GetComponentsInChildren<UnitSpawner>(true)) Enqueue(component.poofEffect, ref pending, ref visited);
                foreach (ProjectileHitSpawn component in root.GetComponentsInChildren<ProjectileHitSpawn>(true)) Enqueue(component.objectToSpawn?.objectToSpawn, ref pending, ref visited);
                foreach (MeleeWeaponAddEffect component in root.GetComponentsInChildren<MeleeWeaponAddEffect>(true)) Enqueue(component.EffectPrefab?.gameObject, ref pending, ref visited);
                foreach (AddObjectEffect component in root.GetComponentsInChildren<AddObjectEffect>(true)) Enqueue(component.EffectPrefab?.gameObject, ref pending, ref visited);
            }
        }
        /// <summary>
        /// Skips null references and roots already visited; a root queued twice before it is
        /// visited is caught by the visited check at dequeue.
        /// </summary>
        private static void Enqueue(GameObject root, ref Queue<GameObject> pending, ref HashSet<int> visited) { if (root != null && !visited.Contains(root.GetInstanceID())) pending.Enqueue(root); }
    }
    // ── Spawn-only locomotion gait and event attribution ─────────────────

    internal static class SpawnLocomotionGait
    {
        /// <summary>
        /// Per owner, maps each original force animation to one reusable scaled copy; weak keys let
        /// both go away with their originals and avoid allocating a copy every frame.
        /// </summary>
        private static readonly ConditionalWeakTable<AnimationForce, ConditionalWeakTable<AnimationForceInstance, AnimationForceInstance>> Forces = new ConditionalWeakTable<AnimationForce, ConditionalWeakTable<AnimationForceInstance, AnimationForceInstance>>();
        private static readonly ConditionalWeakTable<AnimationTorque, ConditionalWeakTable<AnimationTorqueInstance, AnimationTorqueInstance>> Torques = new ConditionalWeakTable<AnimationTorque, ConditionalWeakTable<AnimationTorqueInstance, AnimationTorqueInstance>>();
        internal static bool Force(AnimationForce owner, DataHandler data, ref AnimationForceInstance animation)
        {
            // A null animation is passed through and the original method runs unchanged.
            if (animation == null) return true;
            float strength = SpawnLocomotionRuntime.GaitStrength(data, animation.ID);
            // A return of false makes the Harmony prefix skip the original Animate, so zero
            // strength applies no force at all; full strength runs the original with the untouched
            // animation.
            if (strength == 0f) return false; if (strength >= 1f) return true;
            // For partial strength the cached copy is refreshed from the original on every call,
            // so changes to the source animation still carry through.
            AnimationForceInstance scaled = Forces.GetValue(owner, _ => new ConditionalWeakTable<AnimationForceInstance, AnimationForceInstance>())
                .GetValue(animation, _ => new AnimationForceInstance());
            scaled.name = animation.name; scaled.ID = animation.ID; scaled.forceType = animation.forceType;
            scaled.switchDelay = animation.switchDelay; scaled.smoothing = animation.smoothing;
            scaled.forwardForce = animation.forwardForce * strength; scaled.backwardForce = animation.backwardForce * strength;
            // Swapping the ref parameter makes the original Animate run against the scaled copy
            // for this call only.
            animation = scaled;
            return true;
        }

        /// <summary>
        /// Same scheme as Force for torque animations, with only forwardTorque and backwardTorque
        /// scaled.
        /// </summary>
        internal static bool Torque(AnimationTorque owner, DataHandler data, ref AnimationTorqueInstance animation)
        {
            if (animation == null) return true;
            float strength = SpawnLocomotionRuntime.GaitStrength(data, animation.ID); if (strength == 0f) return false; if (strength >= 1f) return true;
            AnimationTorqueInstance scaled = Torques.GetValue(owner, _ => new ConditionalWeakTable<AnimationTorqueInstance, AnimationTorqueInstance>())
                .GetValue(animation, _ => new AnimationTorqueInstance());
            scaled.name = animation.name; scaled.ID = animation.ID; scaled.forceType = animation.forceType;
            scaled.switchDelay = animation.switchDelay; scaled.smoothing = animation.smoothing;
            scaled.forwardTorque = animation.forwardTorque * strength; scaled.backwardTorque = animation.backwardTorque * strength;
            animation = scaled;
            return true;
        }
    }
    [HarmonyPatch(typeof(SetAnimationByInput), "BatchedUpdate")]
    internal static class SpawnLocomotionAnimationStatePatch
    {
        /// <summary>
        /// Runs after other postfixes so, while a unit is held, its animation state is reset to 0
        /// after everything else has set it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(DataHandler ___data, AnimationHandler ___anim) { SpawnLocomotionRuntime.HoldAnimation(___data, ___anim); }
    }
    [HarmonyPatch(typeof(CurveAnimation), "Animate")]
    internal static class SpawnLocomotionCurvePatch
    {
        /// <summary>
        /// A null current animation passes ID -1, which GaitStrength treats as full strength, so
        /// the multiplier is left alone.
        /// </summary>
        private static bool Prefix(DataHandler ___data, CurveAnimationInstance currentAnimation, ref float ___multiplier, out SpawnLocomotionRuntime.TorqueScope __state)
        { return SpawnLocomotionRuntime.BeginGait(___data, currentAnimation != null ? currentAnimation.ID : -1, ref ___multiplier, out __state); }
        /// <summary>
        /// Postfix and finalizer both restore; EndTorque acts only while the multiplier still
        /// equals the scaled value, so once the first call has restored the original the second
        /// normally changes nothing.
        /// </summary>
        private static void Postfix(ref float ___multiplier, SpawnLocomotionRuntime.TorqueScope __state) { SpawnLocomotionRuntime.EndTorque(ref ___multiplier, __state); }
        private static void Finalizer(ref float ___multiplier, SpawnLocomotionRuntime.TorqueScope __state) { SpawnLocomotionRuntime.EndTorque(ref ___multiplier, __state); }
    }
    /// <summary>
    /// Both prefixes can skip the original Animate when the gait strength is zero.
    /// </summary>
    [HarmonyPatch(typeof(AnimationForce), "Animate")]
    internal static class SpawnLocomotionAnimationForcePatch
    {
        private static bool Prefix(AnimationForce __instance, DataHandler ___data, ref AnimationForceInstance currentAnimation) { return SpawnLocomotionGait.Force(__instance, ___data, ref currentAnimation); }
    }
    [HarmonyPatch(typeof(AnimationTorque), "Animate")]
    internal static class SpawnLocomotionAnimationTorquePatch
    {
        private static bool Prefix(AnimationTorque __instance, DataHandler ___data, ref AnimationTorqueInstance currentAnimation) { return SpawnLocomotionGait.Torque(__instance, ___data, ref currentAnimation); }
    }
    /// <summary>
    /// Per-unit state machine: held (strength 0), ramping, or finished (strength 1 and no heading
    /// limit).
    /// </summary>
    internal sealed class SpawnLocomotionPolicy
    {
        /// <summary>
        /// Ramp length in seconds, strength at the ramp's start, and turning speed in degrees per
        /// second.
        /// </summary>
        internal const float Duration = 0.45f, MinimumStrength = 0.15f, HeadingRate = 180f;
        /// <summary>
        /// _lastPhysics starts as NaN so the first Strength call always counts a step.
        /// </summary>
        private float _lastPhysics = float.NaN, _elapsed, _headingRemaining;
        private int _headingFrame = -1;
        internal bool Holding { get; private set; }
        internal bool Finished { get; private set; }
        internal bool Started { get { return _elapsed > 0f; } }
        private static bool Finite(float value) { return !(float.IsNaN(value) || float.IsInfinity(value)); }
        /// <summary>
        /// Clamps each time step to 0 through 0.05 seconds and turns non-finite steps into zero, so
        /// a long frame cannot jump the ramp forward.
        /// </summary>
        private static float Delta(float value) { return Finite(value) ? Math.Max(0f, Math.Min(0.05f, value)) : 0f; }
        /// <summary>
        /// Hold and Release both restart the ramp from zero; after Finish neither has any effect.
        /// </summary>
        internal void Hold() { if (!Finished) { Holding = true; _elapsed = 0f; _lastPhysics = float.NaN; _headingFrame = -1; } }
        internal void Release() { if (!Finished) { Holding = false; _elapsed = 0f; _lastPhysics = float.NaN; _headingFrame = -1; } }
        internal void Finish() { Finished = true; Holding = false; }
        /// <summary>
        /// Elapsed time advances once per distinct physics time, so repeated calls within one fixed
        /// step do not speed up the ramp.
        /// </summary>
        internal float Strength(float physicsTime, float delta)
        {
            if (Finished) return 1f; if (Holding) return 0f;
            if (Finite(physicsTime) && physicsTime != _lastPhysics) { _lastPhysics = physicsTime; _elapsed += Delta(delta); }
            // With a 0.02 second fixed step the ramp finishes after 23 steps, since 22 steps reach
            // only 0.44.
            if (_elapsed >= Duration) { Finish(); return 1f; }
            float x = _elapsed / Duration;
            // Smoothstep from 0.15 to 1. For example, at 0.225 seconds x is 0.5, smoothstep is
            // 0.5, and strength is 0.15 + 0.85 × 0.5 = 0.575.
            return MinimumStrength + (1f - MinimumStrength) * x * x * (3f - 2f * x);
        }
        internal float HeadingBudget(int frame, float delta)
        {
            if (Finished) return float.PositiveInfinity; if (Holding) return 0f;
            // The budget refills once per rendered frame; at a delta of 1/60 that is 180/60 = 3
            // degrees, shared by every heading change in that frame.
            if (frame != _headingFrame) { _headingFrame = frame; _headingRemaining = HeadingRate * Delta(delta); }
            return _headingRemaining;
        }
        /// <summary>
        /// Non-finite or non-positive angles are ignored and the budget never drops below zero.
        /// </summary>
        internal void SpendHeading(float degrees) { if (Finite(degrees) && degrees > 0f) _headingRemaining = Math.Max(0f, _headingRemaining - degrees); }
    }

    internal static class SpawnLocomotionRuntime
    {
        /// <summary>
        /// Live start-up records keyed weakly by unit, so a unit that is collected takes its record
        /// with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Unit, Startup> Units = new ConditionalWeakTable<Unit, Startup>();
        /// <summary>
        /// The MovementHandler field "force", read by reflection so Release can zero it.
        /// </summary>
        private static readonly FieldInfo MovementForce = AccessTools.Field(typeof(MovementHandler), "force");

        internal static void Arm(Unit unit)
        {
            // Copies, riders, units with a Mount, units without an enabled MovementHandler, and
            // units built in the unit creator outside battle are never armed. Since && binds
            // tighter than ||, the game-mode and game-state tests form one condition.
            if (!BetterTracingPlugin.IsEnabled() || unit?.data?.mainRig == null || unit.isUnitCopy || unit.IsRider || ServiceLocator.GetService<GameModeService>()?.CurrentGameMode is UnitCreatorGameMode && ServiceLocator.GetService<GameStateManager>()?.GameState != GameState.BattleState ||
                unit.GetComponent<Mount>() != null || unit.GetComponentInChildren<MovementHandler>()?.enabled != true) return;
            // ConditionalWeakTable.Add throws on an existing key, so any earlier record is
            // cancelled, with its locks restored, before a new one is added.
            Cancel(unit);
            Units.Add(unit, new Startup(unit));
        }

        /// <summary>
        /// Restores added rotation locks and marks the policy finished before dropping the record,
        /// so a caller still holding the policy sees full strength.
        /// </summary>
        internal static void Cancel(Unit unit)
        {
            Startup startup; if (unit == null || !Units.TryGetValue(unit, out startup)) return;
            startup.RestoreLocks(); startup.Policy.Finish(); Units.Remove(unit);
        }

        private static Startup Get(DataHandler data)
        {
            Unit unit = data?.unit; Startup startup; if (unit == null || !Units.TryGetValue(unit, out startup)) return null;
            // Any disqualifying state cancels the record on the spot. Losing more than 0.001
            // health below the value captured when the unit was armed ends the start-up, so damage
            // hands the unit back to normal movement.
            if (!BetterTracingPlugin.IsEnabled() || unit.dead || data.Dead || unit.isUnitCopy || unit.IsRider || unit.IsRemotelyControlled || unit.api?.IsRemotelyControlled == true || unit.api?.IsPossessed == true || data.playingStaticAnim || startup.Policy.Finished || data.health < startup.Health - 1E-3f) { Cancel(unit); return null; }
            return startup;
        }

        /// <summary>
        /// Freezes rotation on the main rig and, where it can, the head, recording only the
        /// constraint bits it added. For example, if the body already froze X rotation, AddedLocks
        /// holds only Y and Z, and RestoreLocks leaves X frozen.
        /// </summary>
        internal static void Hold(Unit unit)
        {
            Startup startup = Get(unit?.data); if (startup == null) return;
            startup.Policy.Hold();
            Rigidbody body = unit.data.mainRig;
            if (body == null || body.isKinematic) return;
            // If the main rig has been replaced, the old body is unlocked before the new one is
            // recorded.
            if (startup.Body != null && startup.Body != body) startup.RestoreLocks();
            startup.Body = body;
            startup.AddedLocks |= RigidbodyConstraints.FreezeRotation & ~body.constraints;
            body.constraints |= RigidbodyConstraints.FreezeRotation;
            Rigidbody head = unit.data.head != null ? unit.data.head.GetComponent<Rigidbody>() : null;
            // A changed head rigidbody has its earlier added locks undone before the new head is
            // considered.
            if (startup.Head != head)
            {
                if (startup.Head != null) startup.Head.constraints &= ~startup.AddedHeadLocks;
                startup.Head = null;
                startup.AddedHeadLocks = RigidbodyConstraints.None;
            }
            // The head is left unlocked when it is the main rig, is kinematic, or belongs to a
            // different unit.
            if (head == null || head == body || head.isKinematic || head.GetComponentInParent<Unit>() != unit) return;
            startup.Head = head;
            startup.AddedHeadLocks |= RigidbodyConstraints.FreezeRotation & ~head.constraints;
            head.constraints |= RigidbodyConstraints.FreezeRotation;
        }

        internal static void Release(Unit unit)
        {
            Startup startup = Get(unit?.data); if (startup == null) return;
            if (unit.data.mainRig == null) { Cancel(unit); return; }
            // Order matters: the locks come off and the policy restarts its ramp before position
            // and velocity are reseeded from the rig, so the unit starts moving from where it
            // stands.
            startup.RestoreLocks(); startup.Policy.Release(); SeedStationaryState(unit.data); unit.data.currentVelocity = unit.data.mainRig.velocity;
            // Clearing the stored movement force keeps force accumulated during the hold from
            // being applied on release.
            MovementHandler movement = unit.GetComponentInChildren<MovementHandler>(); if (movement != null) MovementForce.SetValue(movement, Vector3.zero);
        }

        internal static void SeedStationaryState(DataHandler data)
        {
            Startup startup = Get(data); if (startup == null || data.mainRig == null) return;
            // lastPos always follows the rig; currentVelocity is only copied while holding.
            data.lastPos = data.mainRig.position; if (startup.Policy.Holding) data.currentVelocity = data.mainRig.velocity;
        }

        private static float Strength(DataHandler data)
        {
            Startup startup = Get(data); if (startup == null) return 1f; if (startup.Policy.Holding) return 0f;
            // The ramp advances only for units not under input control, on the ground or already
            // moving, with muscle control above 0.4, an active api and battle in progress;
            // otherwise full strength is returned and the ramp does not advance.
            if (data.input?.hasControl != true && data.mainRig != null && (data.isGrounded || startup.Policy.Started) && data.muscleControl > .4f && data.unit.api?.Active == true && ServiceLocator.GetService<GameStateManager>()?.GameState == GameState.BattleState)
            {
                float strength = startup.Policy.Strength(Time.fixedTime, Time.fixedDeltaTime);
                // Finishing the ramp removes the record at once, so later lookups return null and
                // cost nothing.
                if (startup.Policy.Finished) Cancel(data.unit);
                return strength;
            }
            return 1f;
        }

        /// <summary>
        /// Saved values so a scaled force or multiplier can be put back after the patched method
        /// runs.
        /// </summary>
        internal struct ForceScope { internal bool Changed; internal Vector3 Original, Applied; }
        internal struct TorqueScope { internal bool Changed; internal float Original, Applied; }
        internal static bool BeginForce(DataHandler data, ref Vector3 force, out ForceScope scope)
        {
            scope = default(ForceScope); float strength = Strength(data); if (strength == 0f) return false;
            // A zero strength returns false to skip the caller's work; full strength leaves the
            // value alone and Changed false.
            if (strength < 1f) { scope = new ForceScope { Changed = true, Original = force, Applied = force * strength }; force = scope.Applied; }
            return true;
        }
        /// <summary>
        /// Restores only when the value is still the scaled one, so a new value written by the
        /// patched method is kept.
        /// </summary>
        internal static void EndForce(ref Vector3 force, ForceScope scope) { if (scope.Changed && force == scope.Applied) force = scope.Original; }

        internal static bool BeginTorque(DataHandler data, ref float multiplier, out TorqueScope scope)
        {
            scope = default(TorqueScope); float strength = Strength(data); if (strength == 0f) return false;
            // The multiplier is scaled only when FormationMember.Finite accepts it; otherwise it
            // is left as it is.
            if (strength < 1f && FormationMember.Finite(multiplier)) { scope = new TorqueScope { Changed = true, Original = multiplier, Applied = multiplier * strength }; multiplier = scope.Applied; }
            return true;
        }
        internal static void EndTorque(ref float multiplier, TorqueScope scope) { if (scope.Changed && multiplier == scope.Applied) multiplier = scope.Original; }

        /// <summary>
        /// Only states 1 through 3 are scaled; every other state ID, including -1, gets full
        /// strength.
        /// </summary>
        internal static float GaitStrength(DataHandler data, int state) { return state >= 1 && state <= 3 ? Strength(data) : 1f; }
        internal static bool BeginGait(DataHandler data, int state, ref float multiplier, out TorqueScope scope)
        {
            scope = default(TorqueScope); float strength = GaitStrength(data, state); if (strength == 0f) return false;
            if (strength < 1f && FormationMember.Finite(multiplier)) { scope = new TorqueScope { Changed = true, Original = multiplier, Applied = multiplier * strength }; multiplier = scope.Applied; }
            return true;
        }
        /// <summary>
        /// Setting the state to 0 each update holds the unit's animation state at 0 while the
        /// start-up is held.
        /// </summary>
        internal static void HoldAnimation(DataHandler data, AnimationHandler animation) { if (animation != null && Get(data)?.Policy.Holding == true) animation.currentState = 0; }

        internal static void Heading(GeneralInput input, DataHandler data, ref Quaternion rotation)
        {
            Startup startup = Get(data); if (startup == null || input?.Direction == null || !input.AllowRotationChange || input.hasControl || !startup.Policy.Holding && !((data.isGrounded || startup.Policy.Started) && data.muscleControl > .4f && data.unit.api?.Active == true && ServiceLocator.GetService<GameStateManager>()?.GameState == GameState.BattleState)) return;
            // Limits the turn from the current direction toward the requested rotation to the
            // frame's remaining budget. While held the budget is 0, so the heading does not
            // change.
            Quaternion from = input.Direction.rotation; rotation = Quaternion.RotateTowards(from, rotation, startup.Policy.HeadingBudget(Time.frameCount, Time.deltaTime));
            // The angle actually turned is charged, so several calls in one frame together stay
            // within the budget.
            startup.Policy.SpendHeading(Quaternion.Angle(from, rotation));
        }

        /// <summary>
        /// One unit's start-up: its health when armed, the rigidbodies it locked with the bits it
        /// added, and its policy.
        /// </summary>
        private sealed class Startup
        {
            internal readonly float Health;
            internal Rigidbody Body, Head;
            internal RigidbodyConstraints AddedLocks, AddedHeadLocks;
            internal readonly SpawnLocomotionPolicy Policy = new SpawnLocomotionPolicy();
            internal Startup(Unit unit) { Health = unit.data.health; }
            /// <summary>
            /// Clears only the recorded bits and forgets both bodies, so calling it twice is
            /// harmless.
            /// </summary>
            internal void RestoreLocks()
            {
                if (Body != null) Body.constraints &= ~AddedLocks; if (Head != null) Head.constraints &= ~AddedHeadLocks;
                AddedLocks = RigidbodyConstraints.None; Body = null; AddedHeadLocks = RigidbodyConstraints.None; Head = null;
            }
        }
    }
    [HarmonyPatch] internal static class SpawnLocomotionArmPatch
    {
        /// <summary>
        /// Targets the one UnitBlueprint.Spawn overload declared with a by-ref Unit parameter;
        /// Single throws if there is not exactly one such overload.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() { return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Single(method => method.Name == "Spawn" && method.GetParameters().Any(parameter => parameter.ParameterType == typeof(Unit).MakeByRefType())); }
        /// <summary>
        /// Lowest priority, so the unit is armed after other postfixes have worked on the spawned
        /// unit.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Unit unitToSpawn) { SpawnLocomotionRuntime.Arm(unitToSpawn); }
    }
}
