/*
 * Steers short-range ranged units to a spot they can shoot from, instead of letting them follow a
 * long pathfinding detour around an obstacle. TryShortenPath receives a freshly computed path for
 * an ECS entity and finds the entity's target through TeamSystem and HasTargetTag. When the native
 * path is much longer than the straight line, it overwrites the entity's PathPoint buffer. The new
 * path is either a two-point leg to a spot just short of the blocking obstacle, or the native path
 * cut at its first firing position. The other internal methods return single waypoints (obstacle
 * approach, recovery along the current path, a direct closing step) or yes/no answers. All of them
 * build on IsEligible, the tactical range and Unity physics casts that skip triggers and every
 * collider belonging to a unit.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Systems;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Unity.Entities;

namespace Tabs.PersistentHealth.Mod
{
    internal static class ShortRangeRangedPathAssist
    {
        /// <summary>
        /// Read off the TeamSystem instance in TryShortenPath; if this handle is null the `?.`
        /// yields null and that method returns without touching the path.
        /// </summary>
        private static readonly PropertyInfo EntityManagerProperty =
            AccessTools.Property(typeof(ComponentSystemBase), "EntityManager");
        /// <summary>
        /// Looked up under a short and a namespaced name. If neither resolves, this handle and the
        /// two property handles below stay null and TryGetEntity always fails, so
        /// TryGetPathRecoveryCandidate always returns false.
        /// </summary>
        private static readonly Type GameObjectEntityType =
            AccessTools.TypeByName("GameObjectEntity") ??
            AccessTools.TypeByName("Unity.Entities.GameObjectEntity");
        private static readonly PropertyInfo GameObjectEntityProperty =
            GameObjectEntityType != null ? AccessTools.Property(GameObjectEntityType, "Entity") : null;
        private static readonly PropertyInfo GameObjectEntityManagerProperty =
            GameObjectEntityType != null ? AccessTools.Property(GameObjectEntityType, "EntityManager") : null;

        /// <summary>
        /// TryGetTacticalRange rejects tactical ranges outside 2.5 to 24 metres, so units with very
        /// short or very long reach receive no assistance from any entry point.
        /// </summary>
        internal const float MinimumAssistedRange = 2.5f;
        internal const float MaximumAssistedRange = 24f;
        /// <summary>
        /// A native path counts as a detour only when it beats the straight ground distance by both
        /// 2.25 m and 25 percent; for a 10 m gap it must be at least 12.5 m long.
        /// </summary>
        private const float MinimumDetourMeters = 2.25f;
        private const float MinimumDetourRatio = 1.25f;
        private const float MinimumApproachMeters = 0.65f;
        /// <summary>
        /// Applied as tacticalRange * 0.9 plus the target's thickness clamped to 0..2, so a 10 m
        /// range against a thickness-1 target gives an effective 10 m.
        /// </summary>
        private const float FiringRangeSafety = 0.9f;
        private const float MinimumRecoveryWaypointMeters = 0.85f;
        private const float MaximumRecoveryWaypointMeters = 4.5f;
        /// <summary>
        /// Spacing between samples along native path segments; GetWeaponHeight also uses this value
        /// as its lower clamp.
        /// </summary>
        private const float NativePathFiringSampleMeters = 0.75f;
        private const float ObstacleApproachArrivalMeters = 0.62f;
        /// <summary>
        /// Static, so only the first exception caught in TryShortenPath is logged; later failures
        /// return silently.
        /// </summary>
        private static bool _reportedFailure;

        /// <summary>
        /// Replaces the entity's freshly computed path when a shorter route to a firing spot
        /// exists. Every early return leaves the native path in the buffer unchanged.
        /// </summary>
        internal static void TryShortenPath(Unity.Entities.Entity sourceEntity, Pathfinding.Path path)
        {
            try
            {
                // A path with fewer than two points has no detour to shorten.
                if (!BetterTracingPlugin.IsEnabled() ||
                    sourceEntity == Unity.Entities.Entity.Null ||
                    path?.vectorPath == null ||
                    path.vectorPath.Count < 2)
                    return;

                Unity.Entities.World world = Unity.Entities.World.Active;
                if (world == null) return;
                TeamSystem teams = world.GetExistingManager<TeamSystem>();
                if (teams == null) return;

                // The manager comes from the TeamSystem through reflection; the entity must still
                // exist and carry a target tag before its target can be read.
                Unity.Entities.EntityManager entityManager =
                    EntityManagerProperty?.GetValue(teams, null) as Unity.Entities.EntityManager;
                if (entityManager == null || !entityManager.Exists(sourceEntity) ||
                    !entityManager.HasComponent<Landfall.TABS.AI.Components.Tags.HasTargetTag>(sourceEntity))
                    return;

                Unity.Entities.Entity targetEntity =
                    entityManager.GetComponentData<Landfall.TABS.AI.Components.Tags.HasTargetTag>(sourceEntity).Target;
                if (targetEntity == Unity.Entities.Entity.Null || !entityManager.Exists(targetEntity)) return;

                // Units are found through each entity's main rig; a null result is rejected by
                // IsEligible on the next line.
                Unit source = GetUnit(teams, sourceEntity);
                Unit target = GetUnit(teams, targetEntity);
                if (!IsEligible(source, target)) return;
                // A unit that can already hit its target keeps the native path, since shortening
                // it would gain nothing.
                if (CanAttackFromCurrentPosition(source, target)) return;

                Vector3 sourceGround = source.api.GetGroundPosition();
                Vector3 targetGround = target.api != null ? target.api.GetGroundPosition() : target.transform.position;
                // Height is dropped so slopes do not inflate the straight-line distance compared
                // against the path length.
                Vector3 current = targetGround - sourceGround;
                current.y = 0f;
                float currentDistance = current.magnitude;
                if (currentDistance < 0.1f) return;
                float nativePathDistance = GetPathDistance(path.vectorPath);
                // Example: straight distance 8 m needs a native path of at least 10.25 m (8 +
                // 2.25) and 10 m (8 * 1.25); a 10.1 m path is left alone.
                if (nativePathDistance < currentDistance + MinimumDetourMeters ||
                    nativePathDistance < currentDistance * MinimumDetourRatio)
                    return;

                List<Vector3> assistedPath;
                // The direct two-point leg is preferred. The truncated native path is the
                // fallback, and if both fail the native path stays.
                if (TryGetApproachCandidate(source, target, out Vector3 candidate))
                {
                    assistedPath = new List<Vector3> { sourceGround, candidate };
                }
                else if (!TryBuildNativePathFiringRoute(
                             source, target, path.vectorPath, nativePathDistance, out assistedPath))
                {
                    return;
                }

                // Buffer contents, CurrentWaypoint and PathDistance are rewritten together so the
                // follower starts at index 0 of the new points with a matching length. An index
                // carried over from the old path could exceed the new, shorter buffer.
                var buffer = entityManager.GetBuffer<Landfall.TABS.AI.Components.Pathfinding.PathPoint>(sourceEntity);
                buffer.Clear();
                foreach (Vector3 point in assistedPath)
                    buffer.Add(new Landfall.TABS.AI.Components.Pathfinding.PathPoint
                    {
                        Value = (Unity.Mathematics.float3)point
                    });

                entityManager.SetComponentData(sourceEntity,
                    new Landfall.TABS.AI.Components.Pathfinding.CurrentWaypoint { Value = 0 });
                entityManager.SetComponentData(sourceEntity,
                    new Landfall.TABS.AI.Components.Pathfinding.PathDistance
                    {
                        Distance = GetPathDistance(assistedPath)
                    });
            }
            catch (Exception ex)
            {
                if (_reportedFailure) return;
                _reportedFailure = true;
                UnityEngine.Debug.LogWarning("Better Tracing short-range ranged path assist skipped a path: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds a ground point on the straight line to the target, just before the first
        /// environment block, from which the unit is in range and can fire.
        /// </summary>
        internal static bool TryGetApproachCandidate(Unit source, Unit target, out Vector3 candidate)
        {
            candidate = Vector3.zero;
            if (!BetterTracingPlugin.IsEnabled() || !IsEligible(source, target)) return false;
            if (!TryGetTacticalRange(source, out float tacticalRange)) return false;

            Vector3 sourceGround = source.api.GetGroundPosition();
            Vector3 targetGround = target.api != null ? target.api.GetGroundPosition() : target.transform.position;
            Vector3 toTarget = targetGround - sourceGround;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            if (distance < 0.1f) return false;
            Vector3 direction = toTarget / distance;
            float probeRadius = GetProbeRadius(source);

            // This route applies only when the sphere cast hits something before the target; an
            // open line returns false here.
            if (!TryFindEnvironmentBlock(
                    sourceGround, direction, distance, probeRadius, source, target, out RaycastHit block))
                return false;

            // Example: block at 5 m with probe radius 0.4 gives a stopping distance of 4.38 m.
            // Anything under 0.65 m means the unit is already against the obstacle.
            float firingDistance = block.distance - probeRadius - 0.22f;
            if (firingDistance < MinimumApproachMeters) return false;

            Vector3 rawCandidate = sourceGround + direction * firingDistance;
            // Snaps the point onto walkable ground within 1.6 m of the source's height, or fails.
            if (!TryGroundCandidate(rawCandidate, sourceGround, source, target, out candidate)) return false;

            // The candidate must be within effective range, reachable by a walkable straight
            // segment and offer a shot, whether clear or over a low obstacle.
            float effectiveRange = tacticalRange * FiringRangeSafety + Mathf.Clamp(target.thickness, 0f, 2f);
            Vector3 check = targetGround - candidate;
            check.y = 0f;
            return check.magnitude <= effectiveRange &&
                   HasClearWalkingSegment(sourceGround, candidate, probeRadius, source, target) &&
                   CanAttackFromCandidate(candidate, sourceGround, source, target);
        }

        /// <summary>
        /// Walks the native path from its start and cuts it at the first sampled point that is
        /// within effective range and offers a shot.
        /// </summary>
        private static bool TryBuildNativePathFiringRoute(
            Unit source, Unit target, IReadOnlyList<Vector3> nativePath,
            float nativePathDistance, out List<Vector3> assistedPath)
        {
            assistedPath = null;
            if (nativePath == null || nativePath.Count < 2 || !TryGetTacticalRange(source, out float tacticalRange))
                return false;

            Vector3 sourceGround = source.api.GetGroundPosition();
            Vector3 targetGround = target.api != null ? target.api.GetGroundPosition() : target.transform.position;
            float effectiveRange = tacticalRange * FiringRangeSafety + Mathf.Clamp(target.thickness, 0f, 2f);
            float traversed = 0f;

            for (int i = 1; i < nativePath.Count; i++)
            {
                Vector3 previous = nativePath[i - 1];
                Vector3 point = nativePath[i];
                float segment = Vector3.Distance(previous, point);
                if (segment < 0.01f) continue;

                // Example: a 2 m segment gets ceil(2 / 0.75) = 3 samples at fractions 1/3, 2/3 and
                // 1, so the segment's own end point is always tested.
                int steps = Mathf.Max(1, Mathf.CeilToInt(segment / NativePathFiringSampleMeters));
                for (int step = 1; step <= steps; step++)
                {
                    float fraction = step / (float)steps;
                    float samplePathDistance = traversed + segment * fraction;
                    // Samples in the first 0.65 m, and in the last 2.25 m of the path, are
                    // skipped; cutting there would barely shorten the route.
                    if (samplePathDistance < MinimumApproachMeters ||
                        nativePathDistance - samplePathDistance < MinimumDetourMeters)
                        continue;

                    Vector3 sample = Vector3.Lerp(previous, point, fraction);
                    Vector3 targetDistance = targetGround - sample;
                    targetDistance.y = 0f;
                    if (targetDistance.magnitude > effectiveRange) continue;
                    if (!CanAttackFromCandidate(sample, sourceGround, source, target)) continue;

                    // Keeps native points 0..i-1 and ends at the sample; for i = 1 that is just
                    // the start point plus the sample.
                    assistedPath = new List<Vector3>(i + 1);
                    for (int j = 0; j < i; j++) assistedPath.Add(nativePath[j]);
                    // A sample sitting on the previous point is not added twice, which keeps
                    // zero-length legs out of the path.
                    if (assistedPath.Count == 0 || Vector3.Distance(assistedPath[assistedPath.Count - 1], sample) > 0.05f)
                        assistedPath.Add(sample);
                    return assistedPath.Count >= 2;
                }

                traversed += segment;
            }
            return false;
        }

        /// <summary>
        /// When the unit cannot shoot yet, returns the next useful waypoint of the path already in
        /// its buffer, capped to a short step.
        /// </summary>
        internal static bool TryGetPathRecoveryCandidate(Unit source, Unit target, out Vector3 candidate)
        {
            candidate = Vector3.zero;
            if (!BetterTracingPlugin.IsEnabled() ||
                !IsEligible(source, target) ||
                !TryGetTacticalRange(source, out float tacticalRange)) return false;

            Vector3 sourceGround = source.api.GetGroundPosition();
            Vector3 targetGround = target.api != null ? target.api.GetGroundPosition() : target.transform.position;
            Vector3 currentTarget = targetGround - sourceGround;
            currentTarget.y = 0f;
            float distance = currentTarget.magnitude;
            float effectiveRange = GetEffectiveRange(tacticalRange, target);
            // A unit already in effective range with a clear shot needs no recovery.
            if (distance <= effectiveRange && HasClearShot(sourceGround, sourceGround, source, target)) return false;
            // The entity is found through the unit's GameObjectEntity component rather than
            // TeamSystem, and it must carry both path components.
            if (!TryGetEntity(source, out Unity.Entities.Entity sourceEntity, out Unity.Entities.EntityManager entityManager) ||
                !entityManager.Exists(sourceEntity) ||
                !entityManager.HasComponent<Landfall.TABS.AI.Components.Pathfinding.PathPoint>(sourceEntity) ||
                !entityManager.HasComponent<Landfall.TABS.AI.Components.Pathfinding.CurrentWaypoint>(sourceEntity))
                return false;

            Unity.Entities.DynamicBuffer<Landfall.TABS.AI.Components.Pathfinding.PathPoint> points;
            // A failed buffer read is treated as having no path rather than letting the exception
            // escape.
            try { points = entityManager.GetBuffer<Landfall.TABS.AI.Components.Pathfinding.PathPoint>(sourceEntity); }
            catch { return false; }
            if (points.Length < 2) return false;

            // Starts after the current waypoint. Example: CurrentWaypoint 0 gives index 1; a value
            // at or beyond the last index is clamped to the last point.
            int start = Mathf.Clamp(
                entityManager.GetComponentData<Landfall.TABS.AI.Components.Pathfinding.CurrentWaypoint>(sourceEntity).Value + 1,
                1, points.Length - 1);
            for (int i = start; i < points.Length; i++)
            {
                Vector3 point = (Vector3)points[i].Value;
                Vector3 offset = point - sourceGround;
                offset.y = 0f;
                float pointDistance = offset.magnitude;
                // Waypoints within 0.85 m on the ground plane are treated as already reached.
                if (pointDistance < MinimumRecoveryWaypointMeters) continue;

                // Cap the recovery jump so a distant waypoint yields a short leg toward it.
                candidate = pointDistance > MaximumRecoveryWaypointMeters
                    ? sourceGround + offset / pointDistance * MaximumRecoveryWaypointMeters
                    : point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Proposes a straight step toward the target just long enough to enter effective range, if
        /// the ground there is walkable and the way is open.
        /// </summary>
        internal static bool TryGetSafeDirectClosingCandidate(Unit source, Unit target, out Vector3 candidate)
        {
            candidate = Vector3.zero;
            if (!BetterTracingPlugin.IsEnabled() ||
                !IsEligible(source, target) ||
                !TryGetTacticalRange(source, out float tacticalRange)) return false;

            Vector3 sourceGround = source.api.GetGroundPosition();
            Vector3 targetGround = target.api != null ? target.api.GetGroundPosition() : target.transform.position;
            Vector3 toTarget = targetGround - sourceGround;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            float effectiveRange = GetEffectiveRange(tacticalRange, target);

            float advanceNeeded = distance - effectiveRange;
            // Targets less than 0.18 m beyond effective range, or on top of the unit, are not
            // worth a step.
            if (distance < 0.1f || advanceNeeded <= 0.18f) return false;
            Vector3 direction = toTarget / distance;
            // Example: distance 14 m, effective range 10 m, so 4 m is needed; 4.2 m is inside the
            // 0.85..4.5 clamp. The step is also kept 0.1 m short of the target.
            float steppingDistance = Mathf.Clamp(
                advanceNeeded + 0.2f, MinimumRecoveryWaypointMeters, MaximumRecoveryWaypointMeters);
            steppingDistance = Mathf.Min(steppingDistance, distance - 0.1f);
            return TryGroundCandidate(
                       sourceGround + direction * steppingDistance,
                       sourceGround, source, target, out candidate) &&
                   HasClearWalkingSegment(sourceGround, candidate, GetProbeRadius(source), source, target);
        }

        /// <summary>
        /// Unlike the other entry points, this check does not consult the plugin switch; it reports
        /// whether the unit can hit now from where it stands.
        /// </summary>
        internal static bool CanAttackFromCurrentPosition(Unit source, Unit target)
        {
            if (!IsEligible(source, target)) return false;
            Vector3 sourceGround = source.api.GetGroundPosition();
            // When the unit's own targeting data already reports this target in range and visible,
            // only the shot geometry is checked.
            if (source.data?.targetData?.unit == target &&
                source.data.inRange && source.data.CanSeeTarget)
                return CanAttackFromCandidate(sourceGround, sourceGround, source, target);
            float attackRange = source.api.GetAttackRange();
            if (!IsFinite(attackRange) || attackRange <= 0f) return false;
            Vector3 targetGround = target.api != null ? target.api.GetGroundPosition() : target.transform.position;
            float targetThickness = Mathf.Clamp(target.thickness, 0f, 2f);
            // Uses full 3D distance and the unclamped attack range, unlike the flattened tactical
            // checks elsewhere.
            return Vector3.Distance(sourceGround, targetGround) <=
                       attackRange + targetThickness && HasClearShot(sourceGround, sourceGround, source, target);
        }

        /// <summary>
        /// Reports whether the unit should move toward an obstacle-side firing spot rather than
        /// keep its current movement.
        /// </summary>
        internal static bool NeedsObstacleApproach(Unit source, Unit target)
        {
            if (!BetterTracingPlugin.IsEnabled() ||
                !IsEligible(source, target) ||
                !TryGetTacticalRange(source, out float tacticalRange))
                return false;

            if (CanAttackFromCurrentPosition(source, target)) return false;
            Vector3 sourceGround = source.api.GetGroundPosition();
            Vector3 targetGround = target.api != null ? target.api.GetGroundPosition() : target.transform.position;
            Vector3 toTarget = targetGround - sourceGround;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            float effectiveRange = GetEffectiveRange(tacticalRange, target);
            if (distance <= effectiveRange && HasClearShot(sourceGround, sourceGround, source, target))
                return false;

            // With a candidate, an approach is needed only if the candidate is more than 0.62 m
            // away on the ground plane; closer counts as arrived.
            if (TryGetApproachCandidate(source, target, out Vector3 approachCandidate))
            {
                Vector3 toApproach = approachCandidate - sourceGround;
                toApproach.y = 0f;
                return toApproach.magnitude > ObstacleApproachArrivalMeters;
            }

            // In range, but with a blocker so close that no spot at least 0.65 m ahead exists,
            // moving toward it is pointless. Out of range without a candidate still returns true.
            if (distance <= effectiveRange)
            {
                Vector3 direction = distance > 0.1f ? toTarget / distance : Vector3.forward;
                float probeRadius = GetProbeRadius(source);
                if (TryFindEnvironmentBlock(
                        sourceGround, direction, distance, probeRadius, source, target, out RaycastHit block) &&
                    block.distance - probeRadius - 0.22f < MinimumApproachMeters)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Example: attack range 12 and preferred range 8 give 8. A preferred range below 2.5 is
        /// ignored, giving 12. The result must be finite and inside 2.5..24.
        /// </summary>
        private static bool TryGetTacticalRange(Unit source, out float tacticalRange)
        {
            tacticalRange = 0f;
            if (source?.api == null) return false;
            float attackRange = source.api.GetAttackRange();
            float preferredRange = source.api.GetPrefferedRange();
            tacticalRange = preferredRange >= MinimumAssistedRange
                ? Mathf.Min(attackRange, preferredRange)
                : attackRange;
            return IsFinite(tacticalRange) &&
                   tacticalRange >= MinimumAssistedRange &&
                   tacticalRange <= MaximumAssistedRange;
        }

        /// <summary>
        /// Same formula as the inline versions above, with a null target treated as thickness 0.
        /// </summary>
        private static float GetEffectiveRange(float tacticalRange, Unit target)
        {
            return tacticalRange * FiringRangeSafety +
                   Mathf.Clamp(target != null ? target.thickness : 0f, 0f, 2f);
        }

        /// <summary>
        /// A null main rig, or a rig with no Unit above it, yields null.
        /// </summary>
        private static Unit GetUnit(TeamSystem teams, Unity.Entities.Entity entity)
        {
            Rigidbody mainRig = teams.GetMainRig(entity);
            return mainRig != null ? mainRig.GetComponentInParent<Unit>() : null;
        }

        /// <summary>
        /// Resolves the unit's ECS entity and manager entirely through reflection on a
        /// GameObjectEntity component; fails if the type or its members were not found.
        /// </summary>
        private static bool TryGetEntity(
            Unit source, out Unity.Entities.Entity entity, out Unity.Entities.EntityManager manager)
        {
            entity = Unity.Entities.Entity.Null;
            manager = null;
            if (source == null ||
                GameObjectEntityType == null ||
                GameObjectEntityProperty == null ||
                GameObjectEntityManagerProperty == null)
                return false;
            // Searches the unit itself first, then its children, then its parents, and takes the
            // first match.
            Component converted = source.GetComponent(GameObjectEntityType) ??
                                 source.GetComponentInChildren(GameObjectEntityType) ??
                                 source.GetComponentInParent(GameObjectEntityType);
            if (converted == null) return false;
            object entityValue = GameObjectEntityProperty.GetValue(converted, null);
            object managerValue = GameObjectEntityManagerProperty.GetValue(converted, null);
            // Both values must have the expected types and the manager must still be created; a
            // null entity still returns false.
            if (!(entityValue is Unity.Entities.Entity convertedEntity) ||
                !(managerValue is Unity.Entities.EntityManager convertedManager) || !convertedManager.IsCreated)
                return false;
            entity = convertedEntity;
            manager = convertedManager;
            return entity != Unity.Entities.Entity.Null;
        }

        /// <summary>
        /// Shared gate for every entry point: both units alive, the source active, assisted, not
        /// player or remotely controlled, not riding or a mount, and on the opposing team.
        /// </summary>
        internal static bool IsEligible(Unit source, Unit target)
        {
            if (source == null || target == null || source.dead || target.dead ||
                source.api == null || !source.api.Active)
                return false;
            BetterTracingController controller = source.GetComponent<BetterTracingController>();
            // A BetterTracingController on the unit decides by itself; without one, the
            // blueprint-based ranged check is used.
            if (!(controller != null ? controller.CanAssistSource : IsAssistedRangedSource(source)))
                return false;
            if (source.api.IsPossessed || source.api.IsRemotelyControlled ||
                source.IsRemotelyControlled || source.IsRider ||
                source.GetComponent<Mount>() != null)
                return false;
            return source.Team != target.Team;
        }

        /// <summary>
        /// Decides whether a unit without a controller counts as ranged for assistance.
        /// </summary>
        internal static bool IsAssistedRangedSource(Unit source)
        {
            if (source?.api == null) return false;
            // Melee-role units are handled by MeleeDistanceRuntime rather
            // than tactical ranged pathfinding.
            if (MeleeDistanceRuntime.Uses(source.unitBlueprint))
                return false;

            // Units flagged ranged by the API qualify at once; others must show ranged movement
            // intent and carry a ranged weapon.
            if (source.api.IsRangedUnit) return true;

            var movement = source.unitBlueprint?.MovementComponents;
            if (movement == null) return false;
            bool hasRangedIntent = false;
            for (int i = 0; i < movement.Count; i++)
            {
                var component = movement[i];
                if (component is KeepPreferredDistance || component is KeepRangedDistance)
                {
                    hasRangedIntent = true;
                    break;
                }
            }
            if (!hasRangedIntent) return false;
            // Inactive children are included, so a weapon that is not yet enabled still counts.
            return source.GetComponentInChildren<RangeWeapon>(true) != null;
        }

        /// <summary>
        /// Sums the 3D lengths of consecutive segments; fewer than two points give 0.
        /// </summary>
        private static float GetPathDistance(IReadOnlyList<Vector3> points)
        {
            float result = 0f;
            for (int i = 1; i < points.Count; i++)
                result += Vector3.Distance(points[i - 1], points[i]);
            return result;
        }

        /// <summary>
        /// Example: thickness 2.5 gives 0.4. Thin units are floored at 0.28 and bulky ones capped
        /// at 0.6.
        /// </summary>
        private static float GetProbeRadius(Unit source)
        {
            return Mathf.Clamp(Mathf.Max(0f, source.thickness) * 0.16f, 0.28f, 0.6f);
        }

        /// <summary>
        /// Sweeps a sphere from body height toward the target and reports the nearest solid,
        /// non-floor hit that stops clearly short of the full distance.
        /// </summary>
        private static bool TryFindEnvironmentBlock(
            Vector3 sourceGround, Vector3 direction, float distance, float radius,
            Unit source, Unit target, out RaycastHit blockHit)
        {
            blockHit = default;
            float nearest = float.PositiveInfinity;
            // Raised by at least 0.72 m, and always above the sphere's own radius, so the sweep
            // does not start inside the ground.
            Vector3 origin = sourceGround + Vector3.up * Mathf.Max(0.72f, radius + 0.35f);
            foreach (RaycastHit hit in Physics.SphereCastAll(
                         origin, radius, direction, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // Hits at 0.05 m or closer include colliders already overlapping the sphere where
                // the sweep starts, which Unity reports at distance 0.
                if (ShouldIgnore(hit.collider, source, target) || hit.distance <= 0.05f)
                    continue;
                // Upward-facing surfaces at or below ankle height are floor, not obstacles.
                if (hit.normal.y > 0.72f && hit.point.y <= sourceGround.y + 0.2f) continue;
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    blockHit = hit;
                }
            }
            // A hit within 0.2 m of the full distance lies at the target itself and is not counted
            // as a block.
            return !float.IsInfinity(nearest) && nearest < distance - 0.2f;
        }

        /// <summary>
        /// A segment is walkable only if every non-ignored hit along the sweep is floor-like and no
        /// higher than a 0.2 m step. Segments under 0.1 m fail.
        /// </summary>
        private static bool HasClearWalkingSegment(
            Vector3 from, Vector3 to, float radius, Unit source, Unit target)
        {
            Vector3 delta = to - from;
            delta.y = 0f;
            float distance = delta.magnitude;
            if (distance < 0.1f) return false;
            foreach (RaycastHit hit in Physics.SphereCastAll(
                         from + Vector3.up * Mathf.Max(0.72f, radius + 0.35f), radius,
                         delta / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (ShouldIgnore(hit.collider, source, target) || hit.distance <= 0.05f)
                    continue;
                // A steep face, or any surface higher than a step, blocks walking.
                if (hit.normal.y <= 0.72f || hit.point.y > from.y + 0.2f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Casts down from 3 m above over 7 m and takes the nearest walkable surface (normal.y at
        /// least 0.48) within 1.6 m of the source's ground height.
        /// </summary>
        private static bool TryGroundCandidate(
            Vector3 candidate, Vector3 sourceGround, Unit source, Unit target, out Vector3 grounded)
        {
            grounded = candidate;
            RaycastHit[] hits = Physics.RaycastAll(
                candidate + Vector3.up * 3f, Vector3.down, 7f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Physics.RaycastAll returns hits in no guaranteed order, so they are sorted to make
            // the nearest surface win.
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits)
            {
                if (ShouldIgnore(hit.collider, source, target) || hit.normal.y < 0.48f) continue;
                if (Mathf.Abs(hit.point.y - sourceGround.y) > 1.6f) continue;
                grounded = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests a straight ray from where the weapon would be if the unit stood at candidateGround
        /// to the target's torso, hip, or a point 1 m above its root.
        /// </summary>
        private static bool HasClearShot(Vector3 candidateGround, Vector3 currentGround, Unit source, Unit target)
        {
            float relativeHeight = GetWeaponHeight(source, currentGround);
            Vector3 weaponCurrent = source.api.GetRightWeaponPosition();
            // The current weapon position is shifted by the candidate's offset. A non-finite or
            // too-low result is rebuilt from the clamped weapon height.
            Vector3 weaponOrigin = weaponCurrent + candidateGround - currentGround;
            if (!TracingGeometry.IsFinite(weaponOrigin) || weaponOrigin.y < candidateGround.y + 0.3f)
                weaponOrigin = candidateGround + Vector3.up * relativeHeight;
            // Checks every layer. A collider whose closest point is within 0.01 m of the weapon
            // origin counts as embedding the weapon, and no shot is possible.
            foreach (Collider endpointCollider in Physics.OverlapSphere(
                         weaponOrigin, 0.04f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (ShouldIgnore(endpointCollider, source, target)) continue;
                if ((endpointCollider.ClosestPoint(weaponOrigin) - weaponOrigin).sqrMagnitude < .0001f)
                    return false;
            }
            Vector3 endpoint = target.data?.torso != null
                ? target.data.torso.position
                : target.Hip != null
                    ? target.Hip.position
                    : target.transform.position + Vector3.up;
            Vector3 toTarget = endpoint - weaponOrigin;
            float distance = toTarget.magnitude;
            if (distance < 0.1f) return true;
            // Any non-ignored hit between weapon and target blocks the shot; units are ignored, so
            // only scenery can block.
            foreach (RaycastHit hit in Physics.RaycastAll(
                         weaponOrigin, toTarget / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (!ShouldIgnore(hit.collider, source, target)) return false;
            }
            return true;
        }

        /// <summary>
        /// A clear shot is enough. Otherwise, firing is still allowed when the first environment
        /// block on the ground line is a low obstacle that can be shot over.
        /// </summary>
        private static bool CanAttackFromCandidate(Vector3 candidateGround, Vector3 currentGround, Unit source, Unit target)
        {
            if (HasClearShot(candidateGround, currentGround, source, target)) return true;

            Vector3 currentDistance = (target.api != null
                ? target.api.GetGroundPosition()
                : target.transform.position) - candidateGround;
            currentDistance.y = 0f;
            float distance = currentDistance.magnitude;
            if (distance < 0.1f) return true;
            // A narrower probe (0.12..0.3 m) lets gaps count as open that the walking sweep would
            // treat as blocked.
            float shotProbeRadius = Mathf.Clamp(GetProbeRadius(source) * 0.55f, 0.12f, 0.3f);
            if (TryFindEnvironmentBlock(
                    candidateGround, currentDistance / distance, distance, shotProbeRadius,
                    source, target, out RaycastHit block))
                return IsLowObstacle(block.collider, candidateGround, currentGround, source);
            // A blocked ray with no environment block on the ground line is not explained by a low
            // obstacle, so the candidate fails.
            return false;
        }

        /// <summary>
        /// Example: weapon height 1.4 m allows obstacle tops from 0.15 m up to 2.4 m above the
        /// candidate ground. The limit is never more than 3.2 m.
        /// </summary>
        private static bool IsLowObstacle(Collider obstacle, Vector3 candidateGround, Vector3 currentGround, Unit source)
        {
            if (obstacle == null) return false;
            float obstacleTop = obstacle.bounds.max.y - candidateGround.y;
            float currentWeaponHeight = GetWeaponHeight(source, currentGround);
            return obstacleTop > 0.15f && obstacleTop <= Mathf.Min(3.2f, currentWeaponHeight + 1f);
        }

        /// <summary>
        /// Falls back to hip height when the weapon reads below 0.55 m or is not finite, then
        /// clamps the result to 0.75..2.6 m.
        /// </summary>
        private static float GetWeaponHeight(Unit source, Vector3 currentGround)
        {
            float height = source.api.GetRightWeaponPosition().y - currentGround.y;
            if (!IsFinite(height) || height < 0.55f)
            {
                Vector3 hipPosition = (source.Hip != null ? source.Hip.position : source.transform.position);
                height = hipPosition.y - currentGround.y;
            }
            return Mathf.Clamp(height, NativePathFiringSampleMeters, 2.6f);
        }

        /// <summary>
        /// Triggers, anything under a Unit, and anything parented to the source or target never
        /// count as obstacles or ground.
        /// </summary>
        private static bool ShouldIgnore(Collider collider, Unit source, Unit target)
        {
            if (collider == null || collider.isTrigger) return true;
            if (collider.GetComponentInParent<Unit>() != null) return true;
            Transform transform = collider.transform;
            return transform.IsChildOf(source.transform) || transform.IsChildOf(target.transform);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
