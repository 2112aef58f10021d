/*
 * Finds units built on a "Car" or "Volkswagen" base and caches their chassis colliders that can
 * report a closest point. Distances are measured from that surface instead of from the unit's
 * centre. Before each line-of-sight update, AI units that target a car get their target distance
 * and range flags rewritten from this measurement. Melee attacks on a car are aimed at the closest
 * chassis point. The Active set lets the per-frame refresh skip all work when no car is enabled.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    // Tracks units built on the Car or Volkswagen base and measures
    // distances to the colliders of their chassis.
    internal sealed class CarBodySupport : MonoBehaviour
    {
        /// <summary>
        /// Holds the enabled car bodies only; the enable and disable callbacks and Ensure keep it
        /// current.
        /// </summary>
        private static readonly HashSet<CarBodySupport> Active = new HashSet<CarBodySupport>();
        /// <summary>
        /// Built once on the first Ensure call; colliders added later are not included.
        /// </summary>
        private Collider[] _colliders;
        internal Unit Unit { get; private set; }
        internal Rigidbody Chassis => Unit?.data?.mainRig;
        internal static bool HasCars => Active.Count != 0;
        internal static bool IsCarBase(GameObject asset) =>
            asset != null && (string.Equals(asset.name, "Car", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(asset.name, "Volkswagen", StringComparison.OrdinalIgnoreCase));
        internal static CarBodySupport Ensure(Unit unit)
        {
            // Units on any other base get null and no component.
            if (unit == null || !IsCarBase(unit.unitBlueprint?.UnitBase)) return null;
            CarBodySupport body = unit.GetComponent<CarBodySupport>() ?? unit.gameObject.AddComponent<CarBodySupport>();
            body.Unit = unit;
            if (body._colliders == null)
            {
                var colliders = new List<Collider>();
                foreach (Collider collider in unit.GetComponentsInChildren<Collider>(true))
                {
                    // Skips colliders that belong to a nested unit or to a held item.
                    if (collider.GetComponentInParent<Unit>() != unit || collider.GetComponentInParent<Holdable>() != null) continue;
                    // Only primitive and convex mesh colliders can report a
                    // closest point.
                    if (!(collider is BoxCollider) && !(collider is SphereCollider) && !(collider is CapsuleCollider))
                    {
                        MeshCollider mesh = collider as MeshCollider;
                        if (mesh == null || !mesh.convex) continue;
                    }
                    colliders.Add(collider);
                }
                body._colliders = colliders.ToArray();
            }
            // An inactive body is added later by OnEnable.
            if (body.isActiveAndEnabled) Active.Add(body);
            return body;
        }
        internal bool TryDistance(Vector3 origin, out float distance) =>
            TryClosestPoint(origin, out _, out distance);
        internal bool TryClosestPoint(Vector3 origin, out Vector3 point, out float distance)
        {
            point = origin;
            distance = float.PositiveInfinity;
            // Fails for a non-finite origin, a dead unit, missing unit data or no cached
            // colliders; the out values keep the defaults above.
            if (!TracingGeometry.IsFinite(origin) || Unit == null || Unit.dead || Unit.data?.Dead != false || _colliders == null) return false;
            foreach (Collider collider in _colliders)
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger)
                    continue;
                Vector3 closest = collider.ClosestPoint(origin);
                // Squared distances are compared, and a single square root is taken at the end.
                float squared = (closest - origin).sqrMagnitude;
                // NaN results are skipped and cannot win the comparison.
                if (!float.IsNaN(squared) && squared < distance) { distance = squared; point = closest; }
            }
            if (float.IsInfinity(distance)) return false;
            // The result is reduced by 0.3. For example, a closest point 2.3 away gives 2.0, and
            // an origin closer than 0.3 gives a negative distance.
            distance = Mathf.Sqrt(distance) - 0.3f;
            return true;
        }
        private void OnEnable()
        {
            // AddComponent calls OnEnable before Ensure sets Unit, so at that moment Ensure adds
            // the body to the set instead.
            if (Unit != null) Active.Add(this);
        }
        private void OnDisable() => Active.Remove(this);
        private void OnDestroy() => Active.Remove(this);

        // For every AI unit whose target is a car, rewrite the target
        // distance and range flags, measured from the unit's predicted
        // position to the closest point of the car's chassis.
        internal static void RefreshTargets()
        {
            var world = World.Active;
            var teams = world?.GetExistingManager<TeamSystem>();
            if (teams == null) return;
            var manager = world.GetExistingManager<EntityManager>();
            if (manager == null || !manager.IsCreated) return;
            foreach (Unit sourceUnit in teams.GetAllUnits())
            {
                // Only AI-driven units are changed; possessed and remotely controlled units are
                // skipped.
                if (sourceUnit == null || sourceUnit.dead || sourceUnit.api == null || sourceUnit.api.IsPossessed || sourceUnit.api.IsRemotelyControlled) continue;
                var entity = sourceUnit.GetComponent<GameObjectEntity>();
                if (entity == null || entity.EntityManager != manager || !manager.Exists(entity.Entity) ||
                    !manager.HasComponent<HasTargetTag>(entity.Entity) ||
                    !manager.HasComponent<TargetData>(entity.Entity) ||
                    !manager.HasComponent<Range>(entity.Entity)) continue;
                var has = manager.GetComponentData<HasTargetTag>(entity.Entity);
                if (has.Target == Entity.Null || !manager.Exists(has.Target)) continue;
                Unit target = teams.GetDataHandler(has.Target)?.unit;
                CarBodySupport body = target != null ? target.GetComponent<CarBodySupport>() : null;
                // Targets that are not cars, or cannot be measured, keep the distance the game
                // computed.
                if (body == null || !body.TryDistance(sourceUnit.api.GetPredictedPosition(), out float distance)) continue;
                var data = manager.GetComponentData<TargetData>(entity.Entity);
                var range = manager.GetComponentData<Range>(entity.Entity);
                data.DistanceToTarget = distance;
                // For example, a surface 3.0 away gives a distance of 2.7. With an attack range of
                // 2.8 the target is in attack range.
                data.TargetInAttackRange = distance <= range.AttackRange ? 1 : 0;
                // Adding back 0.3 compares the raw surface distance. With a preferred range of
                // 2.9, 3.0 > 2.9 gives 0 for the example above.
                data.TargetInPreferredRange = distance + 0.3f <= range.PreferredRange ? 1 : 0;
                // Component data is a struct copy, so the changes only take effect once written
                // back.
                manager.SetComponentData(entity.Entity, data);
            }
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class CarBodyInitializePatch
    {
        /// <summary>
        /// Every unit passes through here when its ECS data is created; Ensure ignores non-car
        /// units.
        /// </summary>
        private static void Postfix(UnitAPI __instance) => CarBodySupport.Ensure(__instance.GetComponent<Unit>());
    }

    // Before the line-of-sight checks run, measure targets that are cars
    // to their chassis surface.
    [HarmonyPatch(typeof(CanSeeSystem), "OnUpdate")]
    internal static class CarTargetSurfacePatch
    {
        private static void Prefix(JobHandle inputDeps)
        {
            // Skips completing jobs when no car is active.
            if (!CarBodySupport.HasCars) return;
            // Finish pending jobs before writing target data.
            inputDeps.Complete();
            CarBodySupport.RefreshTargets();
        }
    }

    [HarmonyPatch(typeof(MeleeWeapon), "Attack")]
    internal static class CarMeleeSurfaceAimPatch
    {
        // Aim a melee attack against a car at the closest point of its
        // chassis instead of at the target rigidbody.
        private static void Prefix(MeleeWeapon __instance, Rigidbody targetRig, Transform ___forcePoint, ref Vector3 position)
        {
            // The melee attack's origin is the weapon's force point, or the weapon's own position
            // when there is none.
            CarBodySupport body = targetRig != null ? targetRig.GetComponentInParent<CarBodySupport>() : null;
            // The aim point is changed only when a surface point was found; otherwise the original
            // position stays.
            if (body != null && body.TryClosestPoint(___forcePoint != null ? ___forcePoint.position : __instance.transform.position, out Vector3 point, out _))
                position = point;
        }
    }
}
