using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Pathfinding;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Runs late in the frame so movement reads and rewrites unit input after the native movement
    /// systems have written it.
    /// </summary>
    [DefaultExecutionOrder(11500)]
    internal sealed class GroundPathRecovery : MonoBehaviour
    {
        private Unit _unit;
        private UnitAPI _api;
        private LocalObstacleAvoidance _geometry;
        private GameObjectEntity _bridge;
        private readonly List<Vector3> _route = new List<Vector3>();
        private readonly List<Vector3> _physicalRoute = new List<Vector3>();
        private readonly List<Vector3> _rejoinRejected = new List<Vector3>(4);
        private readonly GroundRouteHistory _history = new GroundRouteHistory();
        private Unit _target;
        private float _requestedSpeed, _commandAt = -10f, _nextPlan, _blockedSince = -1f;
        private Vector3 _destination;
        private bool _steering, _applying;
        private GroundRouteSearch _search;
        private float _searchRadius, _searchHeight, _retrySearch;
        private Vector3 _searchGoal, _searchTargetGoal;
        private Vector3 _progressPosition;
        private float _progressAt, _lastGroundedAt = -10f;
        private bool _followingPhysical;
        private float _physicalReadyAt;
        private float _nextSafety;
        private bool _safeToMove = true;
        private Vector3 _safetyDirection;
        private float _restingSupportUntil;
        private Vector3 _nativeDirection;
        private float _nativeDirectionAt = -10f;
        private Vector3 _descentLanding;
        private Vector3 _descentStart;
        private float _descentUntil;
        private float _lastMovedAt;
        private float _escapeUntil, _retryEscape;
        private Vector3 _motionAnchor;
        private Vector3 _escapeDestination;
        private static int s_budgetFrame;
        private static int s_budgetEdges;
        private static long s_budgetStarted;

        internal bool IsSteering => _steering && CanFollow();
        internal bool IsApplying => _applying;

        internal void Initialize(UnitAPI api)
        {
            _api = api;
            _unit = api.GetComponent<Unit>();
            _geometry = api.GetComponent<LocalObstacleAvoidance>();
            _bridge = api.GetComponent<GameObjectEntity>();
            _steering = false; _requestedSpeed = 0f;
            _commandAt = -10f; _target = null; _search = null;
            _physicalRoute.Clear(); _history.Clear(); _progressAt = Time.time;
            _safeToMove = true; _nextSafety = 0f;
            _lastGroundedAt = -10f; _restingSupportUntil = 0f;
            _nativeDirection = Vector3.zero; _nativeDirectionAt = -10f;
            _descentUntil = 0f; _lastMovedAt = Time.time;
            _escapeUntil = 0f; _retryEscape = 0f;
            _motionAnchor = _unit.data.mainRig != null
                ? _unit.data.mainRig.position : Vector3.zero;
            if (_unit?.data?.mainRig != null &&
                _unit.data.GetComponent<StandingHandler>() != null)
            {
                GroundPathBodyContact contact = _unit.data.mainRig
                    .GetComponent<GroundPathBodyContact>()
                        ?? _unit.data.mainRig.gameObject
                            .AddComponent<GroundPathBodyContact>();
                contact.Owner = this;
            }
            // Staggers the first plan by up to 15 * 0.009 = 0.135 seconds per instance, so units
            // spawned together do not all plan on the same frame.
            _nextPlan = Time.time + (GetInstanceID() & 15) * 0.009f;
        }

        internal void ObserveMovement(float speed)
        {
            // Speed requests issued by this component itself are ignored, or its own output would
            // become the next requested speed.
            if (_applying) return;
            _requestedSpeed = speed; _commandAt = Time.time;
            // A stop request at or below 0.05 ends steering at once rather than waiting for the
            // next plan.
            if (speed <= 0.05f) _steering = false;
        }

        // This handles exactly one case: geometrically ON the floor, touching it,
        // barely moving, without feet.  The guards keep it out of navigation and
        // combat, airborne arcs and knockback, and out of possessed units.
        internal static bool CanRecoverRestingContact(
            float withoutFeet, float speedSquared, float normalY, float belowBody)
        {
            return withoutFeet >= 0.6f &&
                speedSquared <= 1f &&
                normalY >= 0.6f &&
                belowBody >= 0.08f;
        }

        /// <summary>
        /// Stands in for grounding only while the body rests on environment geometry; the first
        /// qualifying contact point grounds it for 0.12 seconds.
        /// </summary>
        internal void RestingContact(Collision collision)
        {
            if (!BetterTracingPlugin.IsEnabled() ||
                !TracingGeometry.IsLocallyControlled(_unit) || _api.IsPossessed ||
                _unit.data.mainRig == null || _unit.data.playingStaticAnim ||
                !TracingGeometry.IsEnvironment(collision.collider, _unit, null))
                return;
            // A contact that is still being held counts as unsupported for the full interval.
            bool renewing = Time.time < _restingSupportUntil;
            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                float below = _unit.data.mainRig.worldCenterOfMass.y - contact.point.y;
                // While an earlier contact is still within its 0.12 second window, 0.6 is passed
                // as the time without feet so the hold renews instead of lapsing once the grounded
                // timer resets.
                if (CanRecoverRestingContact(
                    renewing ? 0.6f : _unit.data.sinceGrounded,
                    _unit.data.mainRig.velocity.sqrMagnitude,
                    contact.normal.y, below))
                {
                    _unit.data.TouchGround(
                        contact.point, contact.normal, collision.rigidbody);
                    _restingSupportUntil = Time.time + 0.12f;
                    return;
                }
            }
        }

        internal void AdjustDirection(ref Vector3 direction)
        {
            // CreateAndRunPathSystem computes AIFacing after this.  Writing the
            // request back would also make the look direction circular.
            if (!_applying && _geometry?.IsApplying != true)
            {
                _nativeDirection = direction;
                _nativeDirectionAt = Time.time;
            }
            // Steering replaces only the horizontal heading; a destination within 0.05 units
            // leaves the native direction in place.
            if (!_steering || !CanFollow()) return;
            Vector3 toward = _destination - _unit.data.mainRig.worldCenterOfMass;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.0025f) direction = toward.normalized;
        }

        private bool CanWalk()
        {
            // CreateAndRunPathSystem sees stale grounded data for exactly one
            // frame.  Do not promote an arc to a route; only latch that stale
            // grounded value after the arc has entered the stable airborne range.
            if (_unit?.data?.isGrounded == true)
                _lastGroundedAt = Time.time;
            if (!BetterTracingPlugin.IsEnabled() || !TracingGeometry.IsLocallyControlled(_unit) ||
                _api.IsPossessed || _geometry == null || _bridge == null ||
                _unit.data.mainRig == null || _unit.data.mainRig.isKinematic ||
                !_unit.data.mainRig.detectCollisions || _unit.data.playingStaticAnim ||
                Time.time - _commandAt > 0.5f)
                return false;
            Vector3 normal = _unit.data.groundNormal;
            // Never resurrect old slope geometry as the fallback surface.
            if (!TracingGeometry.IsFinite(normal) ||
                normal.y < 0.1736f)
                normal = Vector3.up;
            float separation = Vector3.Dot(_unit.data.mainRig.velocity, normal.normalized);
            // Movement along the normal outside -3..2 is treated as a jump or knockback arc, which
            // a route must not take over.
            if (separation > 2f || separation < -3f) return false;
            // A fresh native contact may precede the grounded bit for one frame.
            // Only a traced body actually descending toward a walkable support may
            // still enter this path; its subsequently supported CoM is what
            // CreateAndRunPathSystem observes.  Horizontal or supported launches
            // remain excluded because a route cannot own a real arc.
            if (!_unit.data.isGrounded &&
                Time.time - _lastGroundedAt > 0.22f)
            {
                Vector3 support;
                float probeRadius, probeHeight;
                if (_unit.data.mainRig.velocity.sqrMagnitude > 4f ||
                    !_geometry.TryNavigationProbe(out support, out probeRadius,
                        out probeHeight))
                    return false;
                float drop = _unit.data.mainRig.worldCenterOfMass.y - support.y;
                // The support must sit between the probe radius and max(1.6, 1.4 x thickness)
                // below the centre of mass; a unit of thickness 2 allows a drop up to 2.8.
                if (drop < probeRadius || drop > Mathf.Max(1.6f, _unit.thickness * 1.4f))
                    return false;
            }
            // A short-range ranged route is authored by the entity system; a
            // second Unity route here only creates tug-of-war.  Leave movement,
            // the shot decision, predictive aim, guns and animation untouched.
            if (ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit)) return false;
            List<IMovementComponent> components = _unit.unitBlueprint?.MovementComponents;
            if (components != null)
                foreach (IMovementComponent component in components)
                    if (component is FleeDistance || component is NeverStopRunning)
                        return false;
            // Native confusion rotates its own velocity while preserving speed.
            // A reconstructed destination is therefore not its intended owner.
            if (_unit.unitConfusion.sqrMagnitude > 0.0001f) return false;
            return true;
        }

        /// <summary>
        /// Following also needs a live hostile target, a recent non-zero speed request, and no
        /// pending stop for melee.
        /// </summary>
        private bool CanFollow() =>
            CanWalk() && _requestedSpeed > 0.05f && _target != null && !_target.dead &&
            _target.data?.Dead != true && _target.Team != _unit.Team &&
            !MeleeDistanceRuntime.CanStopForAttack(_unit);

        /// <summary>
        /// Converts a world heading into a flat local input of the given length; a null basis,
        /// non-finite input or a near-vertical heading yields zero movement.
        /// </summary>
        internal static Vector3 LocalMovement(
            Transform basis, Vector3 direction, float speed)
        {
            if (basis == null || !TracingGeometry.IsFinite(direction) ||
                float.IsNaN(speed) || float.IsInfinity(speed))
                return Vector3.zero;
            direction.y = 0f;
            Vector3 local = basis.InverseTransformDirection(direction);
            local.y = 0f;
            return local.sqrMagnitude > 0.0001f ? local.normalized * speed : Vector3.zero;
        }

        // Called after native body isolation, combat positioning and ally avoidance.
        // Only the already traced navigation axis remains available, and its support
        // is sampled through the same Recast mesh before native velocity is exposed.
        internal void ProtectMovement(ref Vector3 movement)
        {
            if (movement.sqrMagnitude < 0.0025f || !CanWalk()) return;
            Transform basis = _unit.data.characterForwardObject != null
                ? _unit.data.characterForwardObject : _unit.Input?.Direction;
            Vector3 world = basis != null
                ? basis.TransformDirection(movement) : Vector3.zero;
            world.y = 0f;
            if (world.sqrMagnitude < 0.0001f) return;
            world.Normalize();

            // Reuse the prior probe at navigation rate; do not touch the physics
            // manager every frame.
            if (Time.time >= _nextSafety || Vector3.Dot(world, _safetyDirection) < 0.9f)
            {
                _nextSafety = Time.time + 0.1f;
                _safetyDirection = world;
                // Movement stays blocked until a probe proves support, so a failed probe stops the
                // unit rather than letting it walk blind.
                _safeToMove = false;
                Vector3 ground; float radius, height;
                if (_geometry.TryNavigationProbe(out ground, out radius, out height))
                {
                    // A stale probe may certify only its proven support span.
                    // Near route corners, clamp the next sample to the remaining
                    // travel, or the mesh can answer for a span the body never
                    // certified.
                    float probeDistance = Mathf.Clamp(
                        _unit.data.mainRig.velocity.magnitude * 0.3f + 0.8f,
                        1.0f, 2.0f);
                    Vector3 remaining = _destination - ground; remaining.y = 0f;
                    if (_requestedSpeed > 0f && _steering &&
                        remaining.sqrMagnitude > 0.0025f &&
                        Vector3.Dot(remaining.normalized, world) >= 0.9f)
                        probeDistance = Mathf.Min(probeDistance, remaining.magnitude);
                    _safeToMove = _geometry.HasWalkingSupport(
                        ground, ground + world * probeDistance, radius);
                }
            }
            if (!_safeToMove) movement = Vector3.zero;
        }

        private void LateUpdate()
        {
            if (_geometry == null) _geometry = GetComponent<LocalObstacleAvoidance>();
            if (_bridge == null) _bridge = GetComponent<GameObjectEntity>();
            Unit hostile = _unit?.data?.targetMainRig != null
                ? _unit.data.targetMainRig.GetComponentInParent<Unit>()
                : null;
            // A new target invalidates every route, search, stall timer and descent, and forces an
            // immediate plan.
            if (hostile != _target)
            {
                _target = hostile;
                _steering = false;
                _nextPlan = 0f;
                _search = null;
                _physicalRoute.Clear();
                _blockedSince = -1f;
                _progressAt = Time.time;
                _progressPosition = _unit.data.mainRig != null
                    ? _unit.data.mainRig.position : Vector3.zero;
                _motionAnchor = _progressPosition;
                _lastMovedAt = Time.time;
                _escapeUntil = 0f;
                _descentUntil = 0f;
                _history.ResetProgress(_progressPosition, Time.time);
            }
            if (!CanFollow())
            {
                _steering = false;
                ApplyMovementSafety();
                return;
            }
            // The bounded depth probe runs across passive frames; route replacement
            // still happens on a later navmesh sample, never inside physics input.
            if (_search != null && !_search.Complete)
            {
                // The search shares a global per-frame edge budget, so it may take several frames
                // to finish.
                _search.Tick(CanSearchThisFrame);
                if (_search.Complete && _search.TryCopyRoute(_physicalRoute) &&
                    _physicalRoute.Count > 1)
                {
                    _physicalReadyAt = Time.time;
                    _escapeUntil = 0f;
                }
                if (_search.Complete)
                {
                    // A finished search, found or not, blocks another for 2 seconds but replans at
                    // once so a found route is used now.
                    _retrySearch = Time.time + 2f;
                    _nextPlan = 0f;
                }
            }
            if (Time.time >= _nextPlan)
            {
                _steering = TryPlan(out _destination);
                Vector3 remaining = _destination - _unit.data.mainRig.worldCenterOfMass;
                remaining.y = 0f;
                // Replans every 0.05 seconds when within 0.6 units of the current destination,
                // otherwise every 0.16 seconds.
                _nextPlan = Time.time + (_steering &&
                    remaining.sqrMagnitude < 0.36f ? 0.05f : 0.16f);
            }
            if (!_steering)
            {
                ApplyMovementSafety();
                return;
            }
            Vector3 toward = _destination - _unit.data.mainRig.worldCenterOfMass;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.0025f) return;

            // The flag marks the speed and direction writes below as this component's own, so
            // ObserveMovement and AdjustDirection ignore them; finally clears it even if a write
            // throws.
            _applying = true;
            try
            {
                _api.SetLookDirection(toward.normalized, true);
                Vector3 local = RouteMovement(toward);
                _api.SetMovementSpeed(local.magnitude, true);
                if (_unit.Input != null) _unit.Input.inputDirection = local;
            }
            finally { _applying = false; }
            ApplyMovementSafety();
        }

        /// <summary>
        /// Also runs after every native speed change; even without steering, the walking support
        /// check still vets the input.
        /// </summary>
        internal void ApplyMovementSafety()
        {
            if (_unit?.Input == null) return;
            Vector3 movement = _unit.Input.inputDirection;
            if (_steering && !_applying && CanFollow())
            {
                Vector3 toward = _destination - _unit.data.mainRig.worldCenterOfMass;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.0025f) movement = RouteMovement(toward);
            }
            ProtectMovement(ref movement);
            _unit.Input.inputDirection = movement;
        }

        private Vector3 RouteMovement(Vector3 direction) =>
            LocalMovement(
                _unit.data.characterForwardObject != null
                    ? _unit.data.characterForwardObject : _unit.Input.Direction,
                direction, _requestedSpeed);

        /// <summary>
        /// Order of preference: ongoing escape, ongoing descent, new ledge descent, searched
        /// physical route, native route, then backtrack escape; a search starts after sustained
        /// blockage.
        /// </summary>
        private bool TryPlan(out Vector3 destination)
        {
            Vector3 goal = _destination;
            destination = default;
            // Plan from the traced ground point, not the rigid body centre.
            Vector3 ground; float radius, height;
            if (!_geometry.TryNavigationProbe(out ground, out radius, out height))
                return false;
            Vector3 body = _unit.data.mainRig.worldCenterOfMass;
            // Stall detection is the root through-wall signal: a body whose origin
            // and feet both clear an obstacle still makes no displacement toward a
            // destination the route has them already over.  Cast the traced ground
            // against it before advance, fallback, escape — and, since the blocker
            // now answers for this edge, the accumulated history restarts.
            bool stalled = _history.IsStalled(body, radius, Time.time);
            Vector3 ahead = goal - body; ahead.y = 0f;
            // A stall is only charged to a blocker when the unit was actively steering with a
            // cleared probe and real input, so idle or already blocked units do not poison the
            // history.
            if (stalled && _steering && _safeToMove && _unit.Input.inputDirection.sqrMagnitude > 0.01f &&
                _history.Block(ground, ahead, radius, Time.time))
            {
                _physicalRoute.Clear();
                _search = null; _retrySearch = 0f; _blockedSince = Time.time - 1f;
                // Backdating the blocked and progress timers makes the fallback search start on
                // this same plan.
                _progressAt = Time.time - 2f;
                _escapeUntil = 0f; _retryEscape = 0f;
                _history.ResetProgress(body, Time.time);
            }
            Vector3 toAnchor = body - _motionAnchor; toAnchor.y = 0f;
            if (toAnchor.sqrMagnitude > 0.36f)
            {
                _motionAnchor = body; _lastMovedAt = Time.time;
            }
            if (Time.time < _escapeUntil)
            {
                Vector3 toSafety = _escapeDestination - ground; toSafety.y = 0f;
                // The escape ends once within 0.4 units of its target or when the segment there
                // fails.
                if (toSafety.sqrMagnitude > 0.16f &&
                    _geometry.TryNavigationSegment(ground, _escapeDestination, radius,
                        height, out destination, 0.1736f))
                    return true;
                _escapeUntil = 0f; _nextPlan = 0f;
            }
            Vector3 travel = body - _progressPosition; travel.y = 0f;
            if (travel.sqrMagnitude > 0.36f) { _progressPosition = body; _progressAt = Time.time; }
            Vector3 nativeGoal = _target.api != null
                ? _target.api.GetGroundPosition() : _target.transform.position;
            // A native destination can truncate to a searched partial.  Treat
            // that as an objective estimate, not as reachability veto.
            bool nativePartial = NativeRouteIsPartial(nativeGoal);

            Vector3 toLanding = _descentLanding - body; toLanding.y = 0f;
            Vector3 descentOpening = _descentLanding - _descentStart;
            descentOpening.y = 0f;
            // A descent keeps its landing for up to 2 seconds while still more than 0.25 units
            // away, still ahead along the original opening, and, under a partial native route, not
            // away from the goal.
            if (Time.time < _descentUntil &&
                WalkingDistanceSquared(body, _descentLanding) > 0.25f * 0.25f &&
                Vector3.Dot(toLanding, descentOpening) > 0.05f &&
                (!nativePartial ||
                    Vector3.Dot(toLanding, nativeGoal - body) > 0f) &&
                !_history.Blocks(ground, _descentLanding, Time.time) &&
                _geometry.HasWalkingSupport(ground, _descentLanding, radius))
            {
                destination = _descentLanding; _followingPhysical = false;
                return true;
            }
            _descentUntil = 0f;

            if (nativePartial ||
                (Time.time - _nativeDirectionAt < 0.5f &&
                    TracingGeometry.IsFinite(_nativeDirection)))
            {
                Vector3 descent = nativePartial ? nativeGoal - ground : _nativeDirection;
                descent.y = 0f;
                if (descent.sqrMagnitude > 0.01f)
                {
                    descent.Normalize();
                    // Tries the farther probe at 2.6 units first and then 1.3, keeping a landing
                    // that drops at least max(0.25, radius).
                    for (int step = 2; step >= 1; step--)
                    {
                        Vector3 probe = ground + descent * (step * 1.3f);
                        Vector3 landing;
                        if (_geometry.HasLowerLanding(ground, probe, radius) &&
                            TryWalkingSegment(ground, probe, radius, height, out landing) &&
                            ground.y - landing.y >= Mathf.Max(0.25f, radius))
                        {
                            destination = landing;
                            _followingPhysical = false; _escapeUntil = 0f; _blockedSince = -1f;
                            _descentStart = ground; _descentLanding = landing;
                            _descentUntil = Time.time + 2f;
                            _physicalRoute.Clear();
                            // Committing to a descent drops the searched route and delays any new
                            // search by 0.75 seconds.
                            _search = null; _retrySearch = Time.time + 0.75f;
                            return true;
                        }
                    }
                }
            }

            // Native truncation is rechecked on the same bounded plan cadence as
            // a native partial.  An old detour is never allowed to outlive its
            // objective by more than that sample.
            if (_physicalRoute.Count > 0 &&
                Vector3.Distance(nativeGoal, _searchTargetGoal) > 2.5f)
                _physicalRoute.Clear();

            // A searched route whose final point is within 1 unit of the ground is complete and is
            // discarded.
            if (_physicalRoute.Count > 1 &&
                (ground - _physicalRoute[_physicalRoute.Count - 1]).sqrMagnitude <= 1f)
            {
                _physicalRoute.Clear(); _search = null; _retrySearch = 0f;
            }
            _followingPhysical = _physicalRoute.Count > 1;
            bool advanced = _followingPhysical &&
                TryRouteStep(_physicalRoute, ground, radius, height, out destination);
            if (!advanced)
            {
                _followingPhysical = false;
                advanced = TryNativeStep(
                    ground, radius, height, nativeGoal, out destination);
            }
            // Backtracking starts after 3 seconds without 0.6 units of movement, or 6 while a
            // route still advances, at most every 5 seconds, and not within 1.5 seconds of a new
            // searched route.
            if (Time.time - _lastMovedAt >
                (advanced ? 6f : 3f) && Time.time >= _retryEscape &&
                (!_followingPhysical || Time.time - _physicalReadyAt >= 1.5f))
            {
                _retryEscape = Time.time + 5f;
                Vector3 facing = _unit.Input.Direction.forward; facing.y = 0f;
                Vector3 proven;
                if (_geometry.TryBacktrack(ground, facing, radius, height, out proven) &&
                    !_history.Blocks(ground, proven, Time.time))
                {
                    destination = proven; _escapeDestination = proven;
                    _escapeUntil = Time.time + 3f; _lastMovedAt = Time.time;
                    _followingPhysical = false;
                    return true;
                }
            }
            if (advanced) _blockedSince = -1f;
            else if (_blockedSince < 0f) _blockedSince = Time.time;
            // The search aims at an intermediate route corner when the native route ends near the
            // goal, and its step radius is 0.8 x radius clamped to 0.2..0.5.
            if (Time.time >= _retrySearch && (_search == null || _search.Complete) &&
                ((!advanced && Time.time - _blockedSince > 0.35f) ||
                 Time.time - _progressAt > 1.5f))
            {
                _searchRadius = radius; _searchHeight = height; _searchTargetGoal = nativeGoal;
                _searchGoal = ChooseSearchGoal(_route, ground, nativeGoal);
                _search = new GroundRouteSearch(
                    ground, _searchGoal,
                    Mathf.Clamp(radius * 0.8f, 0.2f, 0.5f),
                    SearchStep);
                _progressAt = Time.time;
            }
            return advanced;
        }

        private bool SearchStep(Vector3 from, Vector3 to, out Vector3 supported)
        {
            return TryWalkingSegment(from, to, _searchRadius, _searchHeight, out supported);
        }

        private bool TryWalkingSegment(
            Vector3 from, Vector3 to, float radius, float height, out Vector3 supported)
        {
            supported = from;
            return !_history.Blocks(from, to, Time.time) &&
                _geometry.TryNavigationSegment(from, to, radius, height, out supported, 0.1736f);
        }

        /// <summary>
        /// Limits all units together to 96 search edges or 1.5 milliseconds per frame, whichever is
        /// hit first.
        /// </summary>
        private static bool CanSearchThisFrame()
        {
            if (s_budgetFrame != Time.frameCount)
            {
                s_budgetFrame = Time.frameCount; s_budgetEdges = 0;
                s_budgetStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            double elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - s_budgetStarted) *
                1000d / System.Diagnostics.Stopwatch.Frequency;
            if (s_budgetEdges >= 96 || elapsedMs >= 1.5) return false;
            s_budgetEdges++;
            return true;
        }

        // The native pathfinder already owns accessibility; only a walking edge
        // that tunnels or overshoots the monitored touching goal is refused,
        // never the route itself.
        private bool TryNativeStep(
            Vector3 ground, float radius, float height, Vector3 goal,
            out Vector3 destination)
        {
            destination = default;
            _route.Clear();
            EntityManager manager = _bridge.EntityManager;
            Entity bridge = _bridge.Entity;
            if (manager == null || !manager.IsCreated || !manager.Exists(bridge) ||
                !manager.HasComponent<PathPoint>(bridge)) return false;
            DynamicBuffer<PathPoint> route = manager.GetBuffer<PathPoint>(bridge);
            if (route.Length < 2) return false;
            for (int i = 0; i < route.Length; i++)
            {
                Vector3 point = route[i].Value;
                if (!TracingGeometry.IsFinite(point)) return false;
                _route.Add(point);
            }
            // A native route ending more than 12 units from the goal is not used.
            if (Vector3.Distance(_route[_route.Count - 1], goal) > 12f) return false;
            if (NativeRouteStopsShort(_unit.data.mainRig.worldCenterOfMass, goal))
                return false;
            return TryRouteStep(_route, ground, radius, height, out destination);
        }

        // A stale native request/path bridge contains the last locally supported route
        // until the next entity computation.  Do not certify it as a current objective
        // after crossing the level; fall through to our traced-ground Recast mesh.
        // A route already free of either traced endpoint remains authoritative.
        private bool NativeRouteStopsShort(Vector3 body, Vector3 goal)
        {
            if (!NativeRouteIsPartial(goal)) return false;
            Vector3 last = _route[_route.Count - 1];
            // 2.6 units is the walking distance at which a partial route's end counts as reached.
            return WalkingDistanceSquared(body, last) < 2.6f * 2.6f;
        }

        // A native route goal that differs from the monitored goal labels the
        // estimate partial.  The estimate may be bounded or hull-incomplete.
        private bool NativeRouteIsPartial(Vector3 goal)
        {
            return _route.Count > 0 &&
                (_route[_route.Count - 1] - goal).sqrMagnitude > 2f * 2f;
        }

        // Infinite cliffsides are a valid native answer but a poor residency
        // objective.  An actually drawn touch may freely serve as the target;
        // otherwise use a real bounded mesh corner before the goal.
        internal static Vector3 ChooseSearchGoal(
            IReadOnlyList<Vector3> route, Vector3 ground, Vector3 goal)
        {
            // Returns the goal when the route is too short or ends more than 12 units from it.
            if (route.Count < 2 ||
                (route[route.Count - 1] - goal).sqrMagnitude > 12f * 12f) return goal;
            float best = float.PositiveInfinity; int segment = 0;
            for (int i = 0; i < route.Count; i++)
            {
                float distance = (route[i] - ground).sqrMagnitude;
                if (distance < best) { best = distance; segment = i; }
            }
            for (int i = segment + 1; i < route.Count; i++)
            {
                Vector3 relative = route[i] - ground;
                // Corners nearer than 2 units are skipped; a corner beyond 12 units is replaced by
                // a point at most 8 units along its leg.
                if (relative.sqrMagnitude < 4f) continue;
                if (relative.sqrMagnitude <= 12f * 12f) return route[i];
                Vector3 delta = route[i] - route[i - 1];
                return route[i - 1] + delta.normalized *
                    Mathf.Min(8f, delta.magnitude);
            }
            return goal;
        }

        // CoM-independent walking distance; these gates measure the traced
        // ground like every other.
        private static float WalkingDistanceSquared(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            delta.y = 0f;
            return delta.sqrMagnitude;
        }

        private bool TryRouteStep(
            IReadOnlyList<Vector3> route, Vector3 ground, float radius, float height,
            out Vector3 destination)
        {
            destination = default;
            Vector3 body = _unit.data.mainRig.worldCenterOfMass;
            // The same traced ground may walk to a route point the body origin
            // already passed; these values are now genuinely independent, so the
            // arrived-point comparison uses the walking centre, not the origin.
            Vector3 walkingBody = new Vector3(body.x, ground.y, body.z);
            float best = float.PositiveInfinity; int segment = -1;
            Vector3 nearest = ground;
            for (int i = 0; i < route.Count - 1; i++)
            {
                Vector3 a = route[i], edge = route[i + 1] - a;
                float length = edge.sqrMagnitude;
                if (length < 0.0001f) continue;
                float amount = Mathf.Clamp01(Vector3.Dot(walkingBody - a, edge) / length);
                Vector3 candidate = a + edge * amount;
                float distance = (candidate - walkingBody).sqrMagnitude;
                // Segments more than 1.5 units above or below the traced ground are ignored so a
                // route on another floor is not joined.
                if (distance < best && Mathf.Abs(candidate.y - ground.y) <= 1.5f)
                    { best = distance; segment = i; nearest = candidate; }
            }
            // More than 4 units from every usable segment means rejoining instead of following.
            if (segment < 0 || best > 4f * 4f)
                return TryRouteEntry(route, ground, radius, height,
                    out destination);

            float lookAhead = Mathf.Clamp(
                _unit.data.mainRig.velocity.magnitude * 0.3f + 1f, 1.2f, 2.6f);
            Vector3 remaining = nearest;
            bool committed = false;
            for (int i = segment + 1; i < route.Count; i++)
            {
                Vector3 leg = route[i] - remaining;
                float legLength = leg.magnitude;
                Vector3 candidate = legLength > lookAhead
                    ? remaining + leg * (lookAhead / legLength) : route[i];
                // A leg whose end the body already stands on is skipped, passing its length on to
                // the next leg.
                if (WalkingDistanceSquared(candidate, walkingBody) <= 0.15f * 0.15f &&
                    legLength < lookAhead)
                {
                    lookAhead -= legLength; remaining = route[i]; continue;
                }
                Vector3 supported;
                if (!TryWalkingSegment(ground, candidate, radius, height,
                    out supported)) break;
                if (WalkingDistanceSquared(supported, walkingBody) > 0.15f * 0.15f)
                {
                    destination = supported;
                    committed = true;
                }
                if (legLength >= lookAhead) break;
                lookAhead -= legLength; remaining = route[i];
            }
            // The mesh may identify this very point as supported while its bounded
            // capsule is still intersecting the admissible Unity ground.  Do not
            // issue a micro move that it then cancels on every frame.
            if (committed) return true;

            // Once the branch point is already behind us, search only the
            // recently traversed part of this exact physical route.  Never drop
            // back to a stale native route after a partial feasibility search.
            float arrival = Mathf.Max(0.15f, radius * 0.75f);
            // Within the arrival radius of the nearest point, falling back would only issue a
            // micro move, so the step fails.
            if (WalkingDistanceSquared(walkingBody, nearest) <= arrival * arrival) return false;
            // Tries at most the four previous route points within 4 units as a fallback.
            for (int i = segment; i >= Mathf.Max(0, segment - 4); i--)
            {
                if ((route[i] - ground).sqrMagnitude > 16f ||
                    WalkingDistanceSquared(route[i], walkingBody) <= arrival * arrival ||
                    !TryWalkingSegment(ground, route[i], radius, height,
                        out destination)) continue;
                if (WalkingDistanceSquared(destination, walkingBody) > arrival * arrival)
                    return true;
            }
            return TryRouteEntry(route, ground, radius, height, out destination);
        }

        // Find a nearby point on the known route system when the body has been
        // displaced beyond its current segment.  This is a monotone rejoin bounded
        // by local distance and height, not a substitute for missing nav links.
        private bool TryRouteEntry(
            IReadOnlyList<Vector3> route, Vector3 ground, float radius, float height,
            out Vector3 destination)
        {
            destination = default;
            _rejoinRejected.Clear();
            // Up to four candidates are tried, nearest first within 12 units and 1.5 height; a
            // failed point also excludes others within 2 units of it.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                float best = 12f * 12f;
                int entry = -1;
                for (int i = 0; i < route.Count; i++)
                {
                    Vector3 candidate = route[i];
                    float distance = (candidate - ground).sqrMagnitude;
                    if (distance < 0.16f || distance >= best ||
                        Mathf.Abs(candidate.y - ground.y) > 1.5f) continue;
                    bool rejected = false;
                    foreach (Vector3 rejectedPoint in _rejoinRejected)
                        if ((candidate - rejectedPoint).sqrMagnitude < 2f * 2f)
                            { rejected = true; break; }
                    if (!rejected) { best = distance; entry = i; }
                }
                if (entry < 0) return false;
                Vector3 point = route[entry];
                if (TryWalkingSegment(ground, point, radius, height, out destination))
                    return true;
                _rejoinRejected.Add(point);
            }
            return false;
        }
    }

    // Forwards the body's collision stay to the recovery component.
    internal sealed class GroundPathBodyContact : MonoBehaviour
    {
        internal GroundPathRecovery Owner;

        private void OnCollisionStay(Collision collision)
            { Owner?.RestingContact(collision); }
    }

    [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.InitializeECSUnit))]
    internal static class GroundPathRecoveryInitPatch
    {
        /// <summary>
        /// Runs last so the native initialization has already set up the components this one reads.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitAPI __instance)
        {
            if (__instance == null) return;
            GroundPathRecovery recovery = __instance.GetComponent<GroundPathRecovery>()
                ?? __instance.gameObject.AddComponent<GroundPathRecovery>();
            recovery.Initialize(__instance);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetMovementSpeed), new System.Type[] { typeof(float), typeof(bool) })]
    internal static class GroundPathRecoveryMovementPatch
    {
        // Runs last so the recorded speed is the one actually requested.
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(UnitAPI __instance, float movementSpeed)
        {
            __instance?.GetComponent<GroundPathRecovery>()?.ObserveMovement(movementSpeed);
        }

        private static void Postfix(UnitAPI __instance)
        {
            __instance?.GetComponent<GroundPathRecovery>()?.ApplyMovementSafety();
        }
    }
}
