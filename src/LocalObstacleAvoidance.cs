/*
 * Steers a grounded unit around nearby obstacles while it chases an enemy it cannot yet attack
 * from where it stands. Prefixes on the unit's speed and look-direction calls feed ObserveMovement
 * and AdjustDirection, which record the AI's requested speed and heading. LateUpdate periodically
 * runs FindDetour. FindDetour sweeps the body capsule along the requested heading and, if that is
 * blocked, along fanned-out side angles. LateUpdate then re-issues the chosen heading and speed
 * with _applying set, so its own calls are not recorded as new requests. Ground-snapping and
 * capsule-clearance probes underneath are also exposed to other code, and they share this
 * instance's hit buffers and scratch sets, so one probe must finish before another starts.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod {
    /// <summary>
    /// A high execution order makes this component's updates run after those of scripts with lower
    /// order, so its re-issued heading and speed come late in the frame.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class LocalObstacleAvoidance : MonoBehaviour {
        /// <summary>
        /// Minimum upward component of a ground normal that the ordinary probes accept as walkable;
        /// smaller values mean steeper surfaces.
        /// </summary>
        private const float NativeGroundNormalY = 0.1736f;
        /// <summary>
        /// Stricter slope limit for side detour candidates, so a detour only crosses gentler ground
        /// than the straight path may.
        /// </summary>
        private const float DetourGroundNormalY = 0.6f;
        /// <summary>
        /// Shared non-allocating buffers for raycasts, capsule casts and overlaps; when a query
        /// fills all 48 slots, the code repeats it with an allocating call so no hit is lost.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[48];
        private readonly Collider[] _overlaps = new Collider[48];
        private Unit _unit;
        private UnitAPI _api;
        private Collider _body;
        private Unit _target;
        private Vector3 _requestedDirection;
        private Vector3 _detourDirection;
        private float _requestedSpeed;
        /// <summary>
        /// Time of the last recorded speed command; starting 10 seconds in the past makes
        /// CanSteer's 0.5-second freshness check fail until a real command arrives.
        /// </summary>
        private float _commandAt = -10f;
        private float _nextProbe;
        private float _sideUntil;
        /// <summary>
        /// Largest body height seen while the unit stood upright; it only grows until Initialize
        /// resets it.
        /// </summary>
        private float _standingHeight;
        /// <summary>
        /// Last chosen detour side, +1 for positive angles, -1 for negative and 0 for none;
        /// _sideUntil is when the preference for it lapses.
        /// </summary>
        private int _side;
        private bool _steering;
        /// <summary>
        /// Set only around LateUpdate's own SetLookDirection and SetMovementSpeed calls, so the
        /// patched prefixes can tell this component's calls from the AI's.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Per-call scratch sets for ClearSegment: colliders the capsule overlaps at the start and
        /// may leave, colliders it only touches at the start, and colliders it overlaps at the end.
        /// </summary>
        private readonly HashSet<Collider> _startOverlaps = new HashSet<Collider>();
        private readonly HashSet<Collider> _startTouches = new HashSet<Collider>();
        private readonly HashSet<Collider> _endOverlaps = new HashSet<Collider>();
        /// <summary>
        /// Detour angles in degrees about the vertical, alternating sides and widening by 25
        /// degrees; FindDetour walks them from the narrowest, TryBacktrack from the widest.
        /// </summary>
        private static readonly float[] Angles = { 30f, -30f, 55f, -55f, 80f, -80f, 105f, -105f, 130f, -130f, 155f, -155f, 180f };

        /// <summary>
        /// Re-checks CanSteer so a stale _steering flag is not reported once conditions fail
        /// between LateUpdates.
        /// </summary>
        internal bool IsSteering => _steering && CanSteer();
        internal bool IsApplying => _applying;

        /// <summary>
        /// Resets all steering state. The body collider comes from the main rigidbody and may be
        /// null, in which case probe radius falls back to the unit's thickness.
        /// </summary>
        internal void Initialize(UnitAPI api) {
            _api = api;
            _unit = api.GetComponent<Unit>();
            _body = _unit?.data?.mainRig != null ? _unit.data.mainRig.GetComponent<Collider>() : null;
            _requestedSpeed = 0f;
            _commandAt = -10f;
            _target = null;
            _steering = false;
            _side = 0;
            _standingHeight = 0f;
            // Staggers the first probe by 0 to 0.105 seconds using the low four bits of the
            // instance id, so units initialized together do not all probe in the same frame.
            _nextProbe = Time.time + ((GetInstanceID() & 15) * 0.007f);
        }

        /// <summary>
        /// Runs before every SetMovementSpeed. Speeds set by this component, or by
        /// GroundPathRecovery while it applies, are ignored, so only the AI's own request is
        /// stored.
        /// </summary>
        internal void ObserveMovement(float speed) {
            if (_applying || GetComponent<GroundPathRecovery>()?.IsApplying == true) return;
            _requestedSpeed = speed;
            _commandAt = Time.time;
            // A negative speed, or a near-zero speed for a unit that isn't an assisted ranged
            // source, ends any detour at once instead of waiting for the next LateUpdate.
            if (speed < 0f || (speed <= 0.05f
                && !ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit))) {
                _steering = false;
            }
        }

        /// <summary>
        /// Runs before every SetLookDirection. Flee control and an applying GroundPathRecovery pass
        /// through untouched. Otherwise the heading is stored as probe input, unless this component
        /// is the caller, and while a detour is active and allowed it is replaced with the detour.
        /// </summary>
        internal void AdjustDirection(ref Vector3 direction) {
            if (StandaloneFleeController.IsApplying(_api)) return;
            GroundPathRecovery recovery = GetComponent<GroundPathRecovery>();
            if (recovery?.IsApplying == true) return;
            if (!_applying) _requestedDirection = direction;
            // A steering GroundPathRecovery takes precedence: its heading is still recorded but
            // not overridden.
            if (recovery?.IsSteering == true) return;
            if (_steering && CanSteer()) direction = _detourDirection;
        }

        /// <summary>
        /// Steering needs a locally controlled, unpossessed, grounded unit whose rig is dynamic,
        /// collides and isn't rising faster than 2 units per second, plus a forward speed command
        /// no older than 0.5 seconds.
        /// </summary>
        private bool CanSteer() {
            if (!BetterTracingPlugin.IsEnabled()
                || !TracingGeometry.IsLocallyControlled(_unit)
                || _api.IsPossessed
                || !_unit.data.isGrounded
                || _unit.data.mainRig == null
                || _unit.data.mainRig.isKinematic
                || !_unit.data.mainRig.detectCollisions
                || _unit.data.mainRig.velocity.y > 2f
                || _requestedSpeed < 0f
                || (_requestedSpeed <= 0.05f && !ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit))
                || Time.time - _commandAt > 0.5f) {
                return false;
            }

            // It also needs a living enemy target, and the unit must be unable to stop for a melee
            // attack or be an assisted ranged source. The detour then holds only while the target
            // can't be attacked from the current position; with no such target, steering is off.
            if (_target != null
                && !_target.dead
                && _target.data?.Dead != true
                && _target.Team != _unit.Team
                && (!MeleeDistanceRuntime.CanStopForAttack(_unit)
                    || ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit))) {
                return !ShortRangeRangedPathAssist.CanAttackFromCurrentPosition(_unit, _target);
            }
            return false;
        }

        private void LateUpdate() {
            // While GroundPathRecovery steers, this component yields and drops its own detour.
            if (GetComponent<GroundPathRecovery>()?.IsSteering == true) {
                _steering = false;
                return;
            }
            // The target is the unit owning the rig the AI targets. A new target clears the detour
            // and side preference, since both were chosen for the old chase.
            Unit target = _unit?.data?.targetMainRig != null ? _unit.data.targetMainRig.GetComponentInParent<Unit>() : null;
            if (target != _target) {
                _target = target;
                _steering = false;
                _side = 0;
            }
            if (!CanSteer()) {
                _steering = false;
                return;
            }
            // Probes run at most every 0.15 seconds; between probes the last detour keeps being
            // applied.
            if (Time.time >= _nextProbe) {
                _nextProbe = Time.time + 0.15f;
                FindDetour();
            }
            if (!_steering) return;
            // Re-issues the detour every frame with _applying set, and the finally block clears
            // the flag even if a call throws. A near-zero requested speed, which only assisted
            // ranged sources can steer with, is replaced by 1 so the unit still moves.
            _applying = true;
            try {
                _api.SetLookDirection(_detourDirection, true);
                _api.SetMovementSpeed(_requestedSpeed > 0.05f ? _requestedSpeed : 1f, true);
            } finally {
                _applying = false;
            }
        }

        /// <summary>
        /// Picks a detour heading from the last requested heading, or clears steering when the
        /// straight path is passable or no angle fits.
        /// </summary>
        private void FindDetour() {
            Vector3 requested = _requestedDirection;
            requested.y = 0f;
            // A non-finite or nearly vertical request, with horizontal length under 0.1, leaves
            // nothing to steer around.
            if (!TracingGeometry.IsFinite(requested) || requested.sqrMagnitude < 0.01f) {
                _steering = false;
                return;
            }
            requested.Normalize();
            // Starts from the reported ground point, moved horizontally under the rig's center of
            // mass.
            Vector3 ground = _api.GetGroundPosition();
            Vector3 testHub = ground;
            testHub.x = _unit.data.mainRig.worldCenterOfMass.x;
            testHub.z = _unit.data.mainRig.worldCenterOfMass.z;
            Vector3 groundNormal = _unit.data.groundNormal;
            // On ground within the walkable limit, the height follows the ground plane: dy =
            // -(n.x*dx + n.z*dz)/n.y. For example, moving 0.5 along x on a plane with normal (0.2,
            // 0.98, 0) lowers the point by about 0.10.
            if (TracingGeometry.IsFinite(groundNormal) && groundNormal.y >= NativeGroundNormalY) {
                testHub.y -= (groundNormal.x * (testHub.x - ground.x)
                    + groundNormal.z * (testHub.z - ground.z)) / groundNormal.y;
            }
            // Radius is 80 percent of the body's larger horizontal extent, clamped to 0.22–1.5, so
            // an extent of 0.5 gives 0.4. Without a body collider it is 20 percent of the
            // thickness, clamped to 0.28–1.5.
            float radius = _body != null
                ? Mathf.Clamp(Mathf.Max(_body.bounds.extents.x, _body.bounds.extents.z) * 0.8f, 0.22f, 1.5f)
                : Mathf.Clamp(_unit.thickness * 0.2f, 0.28f, 1.5f);
            // Vertical span for snapping the hub to ground; a 0.4 radius gives 0.48.
            float probeVertical = Mathf.Clamp(radius * 1.2f, 0.35f, 0.8f);
            if (!TryGround(
                testHub,
                probeVertical,
                out testHub,
                NativeGroundNormalY)) {
                _steering = false;
                return;
            }
            // Capsule height is at least two radii plus 0.12, otherwise 1.55 times the center of
            // mass's height above the hub.
            float height = Mathf.Max(
                radius * 2f + 0.12f,
                (_unit.data.mainRig.worldCenterOfMass.y - testHub.y) * 1.55f
            );
            // Looks ahead 3.5 radii, clamped to 1.2–4; a 0.4 radius gives 1.4.
            float probeDistance = Mathf.Clamp(radius * 3.5f, 1.2f, 4f);
            // If the straight path is plainly clear, or walkable step by step on ordinary slopes,
            // there is nothing to avoid, and the side preference is dropped.
            if (ClearSegment(testHub, testHub + requested * probeDistance, radius, height)
                || TrySupportedSegment(
                    testHub,
                    requested,
                    probeDistance,
                    radius,
                    height,
                    NativeGroundNormalY)) {
                _steering = false;
                _side = 0;
                return;
            }

            float bestScore = float.NegativeInfinity;
            Vector3 best = Vector3.zero;
            int bestSide = 0;
            // Each candidate must be walkable step by step under the stricter slope limit. Its
            // score is its alignment with the request plus 0.65 when it lies on the
            // still-preferred side. With side -1 preferred, -55° scores 0.574 + 0.65 = 1.224 and
            // beats 30° at 0.866, which keeps the unit from flipping sides between probes.
            foreach (float angle in Angles) {
                Vector3 candidate = Quaternion.AngleAxis(angle, Vector3.up) * requested;
                int candidateSide = angle > 0f ? 1 : -1;
                if (TrySupportedSegment(
                    testHub,
                    candidate,
                    probeDistance,
                    radius,
                    height,
                    DetourGroundNormalY)) {
                    float score = ScoreCandidate(
                        Vector3.Dot(requested, candidate),
                        candidateSide,
                        Time.time < _sideUntil ? _side : 0
                    );
                    // The strict comparison keeps the earlier, narrower angle on a tie, so without
                    // a preference 30° wins over -30°.
                    if (score > bestScore) {
                        bestScore = score;
                        best = candidate;
                        bestSide = candidateSide;
                    }
                }
            }

            // If no candidate passed, bestSide stays 0 and steering stops.
            _steering = bestSide != 0;
            if (!_steering) return;
            // The side preference lasts 1.2 seconds from when a side is newly chosen or its hold
            // has lapsed; choosing the same side again within the hold does not extend it.
            if (_side != bestSide || Time.time >= _sideUntil) _sideUntil = Time.time + 1.2f;
            _side = bestSide;
            _detourDirection = best;
        }

        /// <summary>
        /// A preferredSide of 0 means no preference, so the score is just the alignment.
        /// </summary>
        internal static float ScoreCandidate(float alignment, int side, int preferredSide) {
            return alignment + (preferredSide != 0 && side == preferredSide ? 0.65f : 0f);
        }

        /// <summary>
        /// Measures the ground point, capsule radius and height for other navigation code, and
        /// returns whether walkable ground was found under the center of mass. Height is latched
        /// upward through _standingHeight, so probes taken while crouching or tumbling keep the
        /// upright size.
        /// </summary>
        internal bool TryNavigationProbe(out Vector3 ground, out float radius, out float height) {
            ground = _api.GetGroundPosition();
            Vector3 groundSearch = ground;
            ground.x = _unit.data.mainRig.worldCenterOfMass.x;
            ground.z = _unit.data.mainRig.worldCenterOfMass.z;
            Vector3 inclinedNormal = _unit.data.groundNormal;
            // Same ground-plane height correction as in FindDetour.
            if (TracingGeometry.IsFinite(inclinedNormal) && inclinedNormal.y >= NativeGroundNormalY) {
                ground.y -= (inclinedNormal.x * (ground.x - groundSearch.x)
                    + inclinedNormal.z * (ground.z - groundSearch.z)) / inclinedNormal.y;
            }
            radius = _body != null
                ? Mathf.Clamp(Mathf.Max(_body.bounds.extents.x, _body.bounds.extents.z) * 0.8f, 0.22f, 1.5f)
                : Mathf.Clamp(_unit.thickness * 0.2f, 0.28f, 1.5f);
            // Searches up and down by the center's height over ground plus 0.35, clamped to
            // 1.25–1.6.
            float probeVertical = Mathf.Clamp(_unit.data.mainRig.worldCenterOfMass.y - ground.y + 0.35f, 1.25f, 1.6f);
            bool grounded = TryGround(ground, probeVertical, out ground, NativeGroundNormalY);
            // If that fails while the unit still reports being grounded, the raw ground point is
            // tried directly. It must lie within max(2.5 radii, one step) horizontally of the
            // center of mass, and is accepted only when it lies between half a radius and max(2
            // radii, 1.25 scaled base heights) below that center.
            if (!grounded
                && _unit.data.isGrounded
                && TracingGeometry.IsFinite(groundSearch)) {
                Vector3 horizontal = groundSearch - _unit.data.mainRig.worldCenterOfMass;
                horizontal.y = 0f;
                float shortDrop = NavigationStep(radius);
                float shortReach = Mathf.Max(radius * 2.5f, shortDrop);
                float maxHeadDrop = Mathf.Max(
                    radius * 2f,
                    _unit.data.baseHeight
                    * _unit.transform.lossyScale.y * 1.25f
                );
                if (horizontal.sqrMagnitude <= shortReach * shortReach
                    && TryGround(
                    groundSearch,
                    shortDrop,
                    out Vector3 shortGround,
                    NativeGroundNormalY
                    )) {
                    float landingDrop = _unit.data.mainRig.worldCenterOfMass.y - shortGround.y;
                    if (landingDrop >= radius * 0.5f && landingDrop <= maxHeadDrop) {
                        ground = shortGround;
                        grounded = true;
                    }
                }
            }
            // Height covers the top of the body bounds plus 0.1 and the head plus three quarters
            // of a radius; without a head it is 1.55 times the center's height. It never drops
            // below two radii plus 0.12 or the scaled base height.
            float headHeight = _body != null ? _body.bounds.max.y : _unit.data.mainRig.worldCenterOfMass.y + radius;
            height = _unit.data.head != null
                ? Mathf.Max(headHeight - ground.y + 0.1f, _unit.data.head.position.y - ground.y + radius * 0.75f)
                : (_unit.data.mainRig.worldCenterOfMass.y - ground.y) * 1.55f;
            height = Mathf.Max(radius * 2f + 0.12f, height);
            height = Mathf.Max(height, _unit.data.baseHeight * _unit.transform.lossyScale.y);
            float normalHeight = _unit.data.baseHeight * _unit.transform.lossyScale.y;
            float centerHeight = _unit.data.mainRig.worldCenterOfMass.y - ground.y;
            // Latches only in a settled upright pose: grounded, vertical speed at most 0.5, center
            // at 60–90 percent of the scaled base height, and head at least 20 percent of it above
            // the center.
            if (grounded
                && _unit.data.isGrounded
                && _unit.data.head != null
                && Mathf.Abs(_unit.data.mainRig.velocity.y) <= 0.5f
                && centerHeight >= normalHeight * 0.6f && centerHeight <= normalHeight * 0.9f
                && _unit.data.head.position.y - _unit.data.mainRig.worldCenterOfMass.y
                    >= normalHeight * 0.2f) {
                _standingHeight = Mathf.Max(_standingHeight, height);
            }
            height = Mathf.Max(height, _standingHeight);
            return grounded;
        }

        /// <summary>
        /// Largest rise or fall per sample that counts as a step: the larger of 1.2 radii and 35
        /// percent of the scaled base height, clamped to 0.35–0.8. A 0.4 radius with height 2 gives
        /// 0.7.
        /// </summary>
        private float NavigationStep(float radius) {
            return Mathf.Clamp(
                Mathf.Max(
                    radius * 1.2f,
                    _unit.data.baseHeight * _unit.transform.lossyScale.y * 0.35f
                ),
                0.35f,
                0.8f
            );
        }

        /// <summary>
        /// Deepest fall searched below a sample: at least one step, otherwise twice the scaled base
        /// height clamped to 0.6–4, so height 2 gives 4.
        /// </summary>
        private float NavigationDrop(float radius) {
            return Mathf.Max(
                NavigationStep(radius),
                Mathf.Clamp(
                    _unit.data.baseHeight * _unit.transform.lossyScale.y * 2f,
                    0.6f,
                    4f
                )
            );
        }

        private bool TryWalkingGround(
            Vector3 point,
            float rise,
            float drop,
            out Vector3 ground,
            float minimumNormalY
        ) {
            return TryGroundRange(point, rise, drop, out ground, minimumNormalY);
        }

        /// <summary>
        /// Looks for ground under `to` at `from`'s height, one step up and one drop down. Returns
        /// true only if that ground lies at least max(0.25, radius) below `from`, so a 0.4 radius
        /// needs a drop of 0.4.
        /// </summary>
        internal bool HasLowerLanding(Vector3 from, Vector3 to, float radius) {
            to.y = from.y;
            if (!TryWalkingGround(
                to,
                NavigationStep(radius),
                NavigationDrop(radius),
                out Vector3 ground,
                NativeGroundNormalY
            )) {
                return false;
            }
            return from.y - ground.y >= Mathf.Max(0.25f, radius);
        }

        /// <summary>
        /// Requires ground on both flanks of the next sample. The search starts from the higher of
        /// the two centers, so a downward step is still searched from above.
        /// </summary>
        private bool HasWalkingWidth(
            Vector3 previous,
            Vector3 next,
            Vector3 side,
            float step,
            float drop,
            float minimumNormalY
        ) {
            Vector3 center = next;
            center.y = Mathf.Max(previous.y, next.y);
            return TryWalkingGround(
                       center + side,
                       step,
                       drop,
                       out _,
                       minimumNormalY
                   )
                && TryWalkingGround(
                    center - side,
                    step,
                    drop,
                    out _,
                    minimumNormalY
                );
        }

        /// <summary>
        /// Walks the horizontal path in samples. Each sample snaps to ground within a step up or a
        /// drop down of the last ground point, and needs ground on both flanks. The capsule must
        /// fit between successive ground points, possibly lifted; failing that, the segment is
        /// accepted only as a descent off a ledge. `grounded` ends at the last ground point
        /// reached, even on failure.
        /// </summary>
        internal bool TryNavigationSegment(
            Vector3 from,
            Vector3 to,
            float radius,
            float height,
            out Vector3 grounded,
            float minimumNormalY = NativeGroundNormalY
        ) {
            grounded = from;
            Vector3 horizontal = to - from;
            horizontal.y = 0f;
            float distance = horizontal.magnitude;
            if (distance < 0.02f) return false;
            Vector3 direction = horizontal / distance;
            // Flank offset is 75 percent of the radius, horizontal and perpendicular to the path.
            Vector3 side = new Vector3(-direction.z, 0f, direction.x) * (radius * 0.75f);
            float step = NavigationStep(radius);
            float drop = NavigationDrop(radius);
            // Spacing tightens under steeper limits: a 0.7 step with the native limit gives
            // min(0.28, 0.7*0.1736*0.85 ≈ 0.103), so a 1.2 path takes 12 samples.
            float normalStep = Mathf.Min(
                0.28f,
                step * minimumNormalY * 0.85f
            );
            int steps = Mathf.CeilToInt(distance / normalStep);
            bool aboveClear = true;
            bool droppedBelowStep = false;
            for (int i = 1; i <= steps; i++) {
                Vector3 sample = from + direction * (distance * i / steps);
                sample.y = grounded.y;
                if (!TryWalkingGround(
                    sample,
                    step,
                    drop,
                    out Vector3 next,
                    minimumNormalY
                )) return false;
                // Once the lifted retry also fails, aboveClear stays false, and later samples skip
                // the clearance test but are still checked for footing.
                if (aboveClear && !ClearSegment(grounded, next, radius, height, minimumNormalY)) {
                    // A blocked sample retries with the capsule lifted by half the scaled base
                    // height, or three quarters when the sample is more than a step lower, capped
                    // by the headroom above a minimal capsule. Lifts under 0.05 count as blocked.
                    float liftFraction = next.y < grounded.y - step
                        ? 0.75f
                        : 0.5f;
                    float lift = Mathf.Min(
                        _unit.data.baseHeight * _unit.transform.lossyScale.y * liftFraction,
                        Mathf.Max(0f, height - radius * 2f - 0.12f)
                    );
                    aboveClear = lift >= 0.05f
                        && ClearSegment(
                            grounded + Vector3.up * lift,
                            next + Vector3.up * lift,
                            radius,
                            height - lift,
                            minimumNormalY
                        );
                }
                if (!HasWalkingWidth(
                    grounded,
                    next,
                    side,
                    step,
                    drop,
                    minimumNormalY
                )) return false;
                // Records whether any sample fell more than a step, which the ledge case below
                // requires.
                droppedBelowStep |= grounded.y - next.y > step;
                grounded = next;
            }
            if (aboveClear) return true;
            // Without clearance, only a path that dropped off an edge and ends more than a step
            // below the start is accepted.
            if (!droppedBelowStep || grounded.y >= from.y - step) return false;

            // Models stepping off: a level sweep at start height to above the final point, lifted
            // by up to three quarters of the base height if needed, then a straight drop to the
            // landing.
            Vector3 edge = grounded;
            edge.y = from.y;
            bool levelClear = ClearSegment(from, edge, radius, height, minimumNormalY);
            if (!levelClear) {
                float lift = Mathf.Min(
                    _unit.data.baseHeight * _unit.transform.lossyScale.y * 0.75f,
                    Mathf.Max(0f, height - radius * 2f - 0.12f)
                );
                levelClear = lift >= 0.05f
                    && ClearSegment(
                        from + Vector3.up * lift,
                        edge + Vector3.up * lift,
                        radius,
                        height - lift,
                        minimumNormalY
                    );
            }
            return levelClear && ClearSegment(edge, grounded, radius, height, minimumNormalY);
        }

        /// <summary>
        /// Uses the same sampling and flank checks as TryNavigationSegment under the native slope
        /// limit, but no body clearance; a path shorter than 0.02 counts as supported.
        /// </summary>
        internal bool HasWalkingSupport(Vector3 from, Vector3 to, float radius) {
            Vector3 horizontal = to - from;
            horizontal.y = 0f;
            float distance = horizontal.magnitude;
            if (distance < 0.02f) return true;
            Vector3 direction = horizontal / distance;
            Vector3 side = new Vector3(-direction.z, 0f, direction.x) * (radius * 0.75f);
            float step = NavigationStep(radius);
            float drop = NavigationDrop(radius);
            float normalStep = Mathf.Min(
                0.28f,
                step * NativeGroundNormalY * 0.85f
            );
            int steps = Mathf.CeilToInt(distance / normalStep);
            Vector3 previous = from;
            for (int i = 1; i <= steps; i++) {
                Vector3 sample = from + direction * (distance * i / steps);
                sample.y = previous.y;
                if (!TryWalkingGround(
                    sample,
                    step,
                    drop,
                    out Vector3 grounded,
                    NativeGroundNormalY
                ) || !HasWalkingWidth(
                    previous,
                    grounded,
                    side,
                    step,
                    drop,
                    NativeGroundNormalY
                )) return false;
                previous = grounded;
            }
            return true;
        }

        /// <summary>
        /// Tries 1.2-long walkable segments from the widest angle inward (180°, -155°, 155°, …) and
        /// returns the end of the first one that passes. A non-finite heading, or one with
        /// horizontal length under 0.1, returns false with destination at ground.
        /// </summary>
        internal bool TryBacktrack(
            Vector3 ground,
            Vector3 heading,
            float radius,
            float height,
            out Vector3 destination
        ) {
            destination = ground;
            heading.y = 0f;
            if (!TracingGeometry.IsFinite(heading) || heading.sqrMagnitude < 0.01f) return false;
            for (int i = Angles.Length - 1; i >= 0; i--) {
                Vector3 direction = Quaternion.AngleAxis(Angles[i], Vector3.up) * heading.normalized;
                if (TryNavigationSegment(
                    ground,
                    ground + direction * 1.2f,
                    radius,
                    height,
                    out destination
                )) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks a straight line in samples, each snapped to ground within a fixed step of the
        /// previous ground height, and requires the capsule to fit between successive ground
        /// points. Spacing is at most max(0.3, radius) and tighter under steeper slope limits.
        /// </summary>
        private bool TrySupportedSegment(
            Vector3 start,
            Vector3 direction,
            float distance,
            float radius,
            float height,
            float minimumGroundNormalY = NativeGroundNormalY
        ) {
            Vector3 previousGround = start;
            float groundStep = Mathf.Clamp(radius * 1.2f, 0.35f, 0.8f);
            float searchDistance = Mathf.Min(
                Mathf.Max(0.3f, radius),
                groundStep * minimumGroundNormalY * 0.85f
            );
            int steps = Mathf.CeilToInt(distance / searchDistance);
            for (int i = 1; i <= steps; i++) {
                Vector3 sample = start + direction * (distance * i / steps);
                sample.y = previousGround.y;
                if (!TryGround(sample, groundStep, out Vector3 ground, minimumGroundNormalY)
                    || !ClearSegment(
                        previousGround,
                        ground,
                        radius,
                        height,
                        minimumGroundNormalY
                    )) return false;
                previousGround = ground;
            }
            return true;
        }

        private bool TryGround(
            Vector3 point,
            float step,
            out Vector3 ground,
            float minimumGroundNormalY = NativeGroundNormalY
        ) {
            // Searches equally far up and down.
            return TryGroundRange(point, step, step, out ground, minimumGroundNormalY);
        }

        /// <summary>
        /// Casts a ray down from rise + 0.1 above the point to drop below it. Keeps the nearest
        /// hit, which is the highest surface, that is environment, within the slope limit, and no
        /// more than rise above or drop below the point. Returns false, with ground left at the
        /// point, when no hit qualifies.
        /// </summary>
        private bool TryGroundRange(
            Vector3 point,
            float rise,
            float drop,
            out Vector3 ground,
            float minimumNormalY
        ) {
            ground = point;
            int count = Physics.RaycastNonAlloc(point + Vector3.up * (rise + 0.1f),
                Vector3.down, _hits, rise + drop + 0.1f, ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the ray is repeated with RaycastAll.
            RaycastHit[] hits = count == _hits.Length
                ? Physics.RaycastAll(point + Vector3.up * (rise + 0.1f),
                    Vector3.down, rise + drop + 0.1f, ~0,
                    QueryTriggerInteraction.Ignore)
                : _hits;
            if (hits != _hits) count = hits.Length;
            // Non-allocating results are unordered, so the nearest hit is chosen by comparing
            // distances.
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < count; i++) {
                RaycastHit hit = hits[i];
                if (!TracingGeometry.IsEnvironment(hit.collider, _unit, _body)
                    || hit.normal.y < minimumNormalY
                    || hit.distance >= bestDistance
                    || hit.point.y - point.y > rise
                    || point.y - hit.point.y > drop) continue;
                ground = hit.point;
                bestDistance = hit.distance;
            }
            return !float.IsInfinity(bestDistance);
        }

        /// <summary>
        /// Tests whether the body capsule can move between two ground points without entering
        /// environment geometry. Colliders overlapped at the start are sorted first: shallow floor
        /// contacts are ignored, overlaps the move reduces are exempted from the sweep, and any
        /// other overlap blocks. A capsule cast then blocks on any remaining hit that is neither a
        /// supporting floor contact nor a touch the move leaves.
        /// </summary>
        private bool ClearSegment(
            Vector3 from,
            Vector3 to,
            float radius,
            float height,
            float minimumGroundNormalY = DetourGroundNormalY
        ) {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A move under 0.01 counts as clear.
            if (distance < 0.01f) return true;

            // Sphere centers of the same capsule that CapsulePenetration places 0.1 above the
            // ground point.
            Vector3 bottom = from + Vector3.up * (radius + 0.1f);
            Vector3 top = from + Vector3.up * (height - radius + 0.1f);
            _startOverlaps.Clear();
            _startTouches.Clear();
            int overlapCount = Physics.OverlapCapsuleNonAlloc(
                bottom,
                top,
                radius,
                _overlaps,
                ~0,
                QueryTriggerInteraction.Ignore
            );
            Collider[] overlaps = overlapCount == _overlaps.Length
                ? Physics.OverlapCapsule(bottom, top, radius, ~0, QueryTriggerInteraction.Ignore)
                : _overlaps;
            if (overlaps != _overlaps) overlapCount = overlaps.Length;
            for (int i = 0; i < overlapCount; i++) {
                Collider collider = overlaps[i];
                if (!TracingGeometry.IsEnvironment(collider, _unit, _body)) continue;
                // The overlap query can report colliders that ComputePenetration finds not
                // penetrating; these are kept as mere touches for the sweep.
                if (!TracingGeometry.CapsulePenetration(
                    from,
                    radius,
                    height,
                    collider,
                    out Vector3 direction,
                    out float depth
                )) {
                    _startTouches.Add(collider);
                    continue;
                }
                if (!TracingGeometry.CapsulePenetration(
                    to,
                    radius,
                    height,
                    collider,
                    out _,
                    out float endDepth
                )) endDepth = 0f;
                // Contact point estimated on the bottom sphere, opposite the separation direction.
                Vector3 contact = bottom - direction * (radius - depth);
                // A shallow contact at both ends that acts as ground under both endpoints is
                // ignored.
                if (depth <= radius + 0.02f
                    && endDepth <= radius + 0.02f
                    && IsSupportingContact(
                        from,
                        to,
                        contact,
                        direction,
                        minimumGroundNormalY
                    )) continue;
                // A real overlap is allowed only if the move heads out of it and ends shallower.
                // Such colliders are skipped by the sweep, which would otherwise report them at
                // distance zero.
                if (!CanEscapeOverlap(delta, direction, depth, endDepth)) return false;
                _startOverlaps.Add(collider);
            }

            _endOverlaps.Clear();
            // End overlaps are gathered only when touches exist, since only touches use them;
            // _overlaps can be reused because the start loop is finished.
            if (_startTouches.Count > 0) {
                int endCount = Physics.OverlapCapsuleNonAlloc(
                    bottom + delta,
                    top + delta,
                    radius,
                    _overlaps,
                    ~0,
                    QueryTriggerInteraction.Ignore
                );
                Collider[] endOverlaps = endCount == _overlaps.Length
                    ? Physics.OverlapCapsule(
                        bottom + delta,
                        top + delta,
                        radius,
                        ~0,
                        QueryTriggerInteraction.Ignore
                    ) : _overlaps;
                if (endOverlaps != _overlaps) endCount = endOverlaps.Length;
                for (int i = 0; i < endCount; i++) _endOverlaps.Add(endOverlaps[i]);
            }

            int count = Physics.CapsuleCastNonAlloc(bottom, top, radius, delta / distance,
                _hits, distance, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = count == _hits.Length
                ? Physics.CapsuleCastAll(bottom, top, radius, delta / distance,
                    distance, ~0, QueryTriggerInteraction.Ignore)
                : _hits;
            if (hits != _hits) count = hits.Length;
            // A zero-distance hit on a start touch is ignored if the capsule no longer overlaps
            // that collider at the end, or if no intermediate position penetrates it.
            for (int i = 0; i < count; i++) {
                RaycastHit hit = hits[i];
                if (!TracingGeometry.IsEnvironment(hit.collider, _unit, _body)
                    || _startOverlaps.Contains(hit.collider)
                    || (hit.distance <= 0.001f
                        && _startTouches.Contains(hit.collider)
                        && (!_endOverlaps.Contains(hit.collider)
                            || ClearTouchingStep(
                                from,
                                to,
                                radius,
                                height,
                                hit.collider
                            )))
                    || IsSupportingContact(
                        from,
                        to,
                        hit.point,
                        hit.normal,
                        minimumGroundNormalY
                    )) {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks positions every min(half a radius, 0.15) along the move, end included and start
        /// excluded, for penetration of one collider. A 0.6 move with a 0.4 radius checks 4
        /// positions.
        /// </summary>
        private static bool ClearTouchingStep(
            Vector3 from,
            Vector3 to,
            float radius,
            float height,
            Collider obstacle
        ) {
            Vector3 delta = to - from;
            int steps = Mathf.CeilToInt(
                delta.magnitude / Mathf.Min(radius * 0.5f, 0.15f)
            );
            for (int i = 1; i <= steps; i++) {
                if (TracingGeometry.CapsulePenetration(
                    from + (to - from) * (i / (float)steps),
                    radius,
                    height,
                    obstacle,
                    out _,
                    out _
                )) return false;
            }
            return true;
        }

        /// <summary>
        /// A contact supports the capsule when its normal is within the slope limit and both
        /// endpoints are no more than 0.12 behind the surface plane through the contact.
        /// </summary>
        private static bool IsSupportingContact(
            Vector3 from,
            Vector3 to,
            Vector3 point,
            Vector3 normal,
            float minimumGroundNormalY
        ) {
            return normal.y >= minimumGroundNormalY
                && Vector3.Dot(from - point, normal) >= -0.12f
                && Vector3.Dot(to - point, normal) >= -0.12f;
        }

        /// <summary>
        /// True when the step points along the separation direction and cuts depth by more than
        /// 0.001. Depth 0.2 to 0.15 while moving along the escape direction passes; staying at 0.2
        /// fails.
        /// </summary>
        internal static bool CanEscapeOverlap(
            Vector3 step,
            Vector3 escape,
            float depth,
            float endDepth
        ) {
            return Vector3.Dot(step, escape) > 0.0001f && endDepth < depth - 0.001f;
        }
    }
}
