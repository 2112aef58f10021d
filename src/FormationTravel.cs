/*
 * Keeps formation members near their slots during battle by rewriting the direction and speed that
 * units pass to UnitAPI.SetLookDirection and SetMovementSpeed. A member with a
 * FormationTravelController gets a blended plan from Plan. That plan is gated by CanTravel, combat
 * weight, other steering components and a ground-and-obstacle probe, and it falls back to the
 * native values whenever a gate fails. A leader that has a FormationSpawnGroup and no controller
 * instead slows through LeaderPace so lagging members can catch up. Each slot is the member's
 * LocalSlot rotated by the group's shared TravelFacing around the leader's ground position, and
 * UpdateFacing advances that facing at most once per frame.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitFormationMovement
    {
        /// <summary>
        /// Slot error in meters at which Plan's weight reaches zero; the fade starts at 16.
        /// </summary>
        internal const float MaximumSlotError = 24f;

        internal static Vector3 ComposeSlot(FormationMember entry, Vector3 nestedSlot)
        {
            // The nested slot is rotated by this entry's yaw and then offset by its local
            // position, so slots chain through nested formations.
            return entry.LocalPosition + Quaternion.Euler(0f, entry.rotation, 0f) * nestedSlot;
        }

        internal static bool Finite(Vector3 value)
        {
            return FormationMember.Finite(value.x) && FormationMember.Finite(value.y) && FormationMember.Finite(value.z);
        }

        internal static Vector3 Horizontal(Vector3 value)
        {
            return new Vector3(value.x, 0f, value.z);
        }

        /// <summary>
        /// Returns how strongly formation keeping applies against the current target, from 0 to 1.
        /// An infinite distance (no target) gives 1, and other non-finite inputs give 0. Example
        /// with thickness 1 and attackRange 5: release is 3. When visible but not in range, full is
        /// 7.5, so the weight eases from 0 at 7.5 m to 1 at 13.5 m and is 0.5 at 10.5 m. When not
        /// visible, the ramp runs from 3 to 9 m.
        /// </summary>
        internal static float CombatWeight(float distance, float attackRange, float thickness,
            bool visible, bool inRange)
        {
            if (float.IsPositiveInfinity(distance)) return 1f;
            if (!FormationMember.Finite(distance) || !FormationMember.Finite(attackRange) ||
                !FormationMember.Finite(thickness)) return 0f;
            float release = Mathf.Max(3f, Mathf.Clamp(thickness, 0f, 4f) + 2f);
            if (distance <= release || visible && inRange) return 0f;
            float full = visible
                ? Mathf.Max(release, Mathf.Max(0f, attackRange) + Mathf.Clamp(thickness, 0f, 2f) + 1.5f)
                : release;
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(full, full + 6f, distance));
        }

        /// <summary>
        /// Applied stays false, and the native values are returned, on non-finite input, a native
        /// speed at or below .05, or a nearly vertical direction.
        /// </summary>
        internal static TravelPlan Plan(Vector3 nativeDirection, float nativeSpeed, Vector3 leaderVelocity,
            Vector3 slotError, float cruiseSpeed, float tolerance, float weight)
        {
            TravelPlan plan = new TravelPlan { Direction = nativeDirection, Speed = nativeSpeed };
            if (!Finite(nativeDirection) || !Finite(leaderVelocity) || !Finite(slotError) ||
                !FormationMember.Finite(nativeSpeed) || !FormationMember.Finite(cruiseSpeed) ||
                !FormationMember.Finite(tolerance) || !FormationMember.Finite(weight) || nativeSpeed <= .05f) return plan;

            Vector3 nativeLateral = Horizontal(nativeDirection);
            if (nativeLateral.sqrMagnitude < .001f) return plan;
            float nativeMagnitude = nativeLateral.magnitude;
            Vector3 desired = nativeLateral.normalized;
            slotError = Horizontal(slotError);
            float error = slotError.magnitude;
            // Weight fades as the slot error grows from 16 to 24 m: an error of 20 halves it.
            weight = Mathf.Clamp01(weight) * (1f - Mathf.InverseLerp(16f, MaximumSlotError, error));
            if (weight < .01f) return plan;

            tolerance = Mathf.Clamp(tolerance, .5f, 2f);
            // The correction starts only beyond the tolerance and grows with the error. With an
            // error of 4 and a tolerance of 1, the factor is .65*(1-1/4)=.4875, a 1.95 m pull
            // toward the slot.
            Vector3 correction = error > tolerance ? slotError * (.65f * (1f - tolerance / error)) : Vector3.zero;
            Vector3 desiredVelocity = Horizontal(leaderVelocity) + Vector3.ClampMagnitude(correction, 8f);
            if (desiredVelocity.sqrMagnitude > .0225f)
            {
                Vector3 desiredDirection = desiredVelocity.normalized;
                // If the desired heading is more than about 104 degrees from the native one, the
                // unit is not turned. If the native direction also opposes the leader's motion,
                // nothing changes. Otherwise only the speed drops, down to .3625 of native at full
                // weight.
                if (Vector3.Dot(desired, desiredDirection) < -.25f)
                {
                    if (Vector3.Dot(desired, Horizontal(leaderVelocity)) < -.1f) return plan;
                    plan.Speed = nativeSpeed * Mathf.Lerp(1f, .25f, .85f * weight);
                    plan.Applied = true;
                    return plan;
                }

                Vector3 blended = Vector3.Slerp(desired, desiredDirection, .7f * weight);
                // The turn is capped at 45 degrees, and the native horizontal length and vertical
                // part are kept.
                Vector3 rotated = Vector3.RotateTowards(desired, blended, .7853981634f, 0f);
                plan.Direction = new Vector3(rotated.x * nativeMagnitude, nativeDirection.y,
                    rotated.z * nativeMagnitude);
            }

            // The pace is the desired speed over the cruise speed, clamped to .25..1. A near-zero
            // desired velocity therefore slows the unit even though its direction is left alone.
            float pace = Mathf.Clamp(desiredVelocity.magnitude / Mathf.Max(.75f, cruiseSpeed), .25f, 1f);
            plan.Speed = nativeSpeed * Mathf.Lerp(1f, pace, .85f * weight);
            plan.Applied = true;
            return plan;
        }

        /// <summary>
        /// Slows the leader by up to 22 percent as a member falls from 1.5 to 6 m behind its slot.
        /// A member 6 m behind at weight 1 gives .78.
        /// </summary>
        internal static float LagPace(float behind, float weight)
        {
            return 1f - .22f * Mathf.Clamp01(weight) *
                Mathf.InverseLerp(1.5f, 6f, behind);
        }

        /// <summary>
        /// Requires a locally controlled, unpossessed, grounded unit whose Input is present and
        /// does not have control. It must not be in a static animation, must have muscle control
        /// above .4, and must have a non-kinematic, colliding main rig moving vertically at under 2
        /// m/s.
        /// </summary>
        internal static bool CanTravel(Unit unit)
        {
            return TracingGeometry.IsLocallyControlled(unit) && !unit.api.IsPossessed && unit.Input != null &&
                   !unit.Input.hasControl && unit.data.isGrounded && !unit.data.playingStaticAnim &&
                   unit.data.muscleControl > .4f && unit.data.mainRig != null &&
                   !unit.data.mainRig.isKinematic && unit.data.mainRig.detectCollisions &&
                   Mathf.Abs(unit.data.mainRig.velocity.y) < 2f;
        }

        internal static bool InBattle()
        {
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            return state != null && state.GameState == GameState.BattleState;
        }

        internal static float CombatWeight(Unit unit)
        {
            // With no target, or a dead one, formation keeping applies at full weight.
            if (unit.data.targetMainRig == null && unit.data.targetData == null) return 1f;
            if (unit.data.targetData != null && unit.data.targetData.Dead) return 1f;
            return CombatWeight(unit.data.distanceToTarget, unit.api.GetAttackRange(), unit.thickness,
                unit.data.CanSeeTarget, unit.data.inRange);
        }

        internal static Vector3 LeaderVelocity(Unit leader)
        {
            // Returns zero unless the leader's forward input is above .05; the horizontal velocity
            // is capped at 15 m/s.
            if (!(leader.Input.inputDirection.z > .05f) || !Finite(leader.data.currentVelocity))
                return Vector3.zero;
            return Vector3.ClampMagnitude(Horizontal(leader.data.currentVelocity), 15f);
        }

        internal static void UpdateFacing(FormationSpawnGroup group, Vector3 velocity)
        {
            // The frame stamp stops the leader and every member from each rotating the shared
            // facing in the same frame. Below .4 m/s the last facing is kept.
            if (group.FacingFrame == Time.frameCount) return;
            group.FacingFrame = Time.frameCount;
            if (velocity.sqrMagnitude > .16f)
                group.TravelFacing = Quaternion.RotateTowards(group.TravelFacing,
                    Quaternion.LookRotation(velocity, Vector3.up), 80f * Mathf.Min(Time.deltaTime, .1f));
        }

        internal static float LeaderPace(FormationSpawnGroup group, float nativeSpeed)
        {
            Unit leader = group.Leader;
            // Any failing gate returns the native speed and leaves the cached Pace as it was.
            if (nativeSpeed <= .05f || group.RemovalRequested || !InBattle() || !CanTravel(leader) ||
                CombatWeight(leader) < .05f || leader.GetComponent<LocalObstacleAvoidance>()?.IsSteering == true ||
                leader.GetComponent<GroundPathRecovery>()?.IsSteering == true ||
                leader.GetComponent<BetterTracingController>()?.IsSteering == true) return nativeSpeed;
            if (Time.time >= group.NextPaceAt)
            {
                // Pace is recomputed every .2 s, and the cached value is reused in between. An
                // early return below leaves it at 1 until the next recompute.
                group.NextPaceAt = Time.time + .2f;
                group.Pace = 1f;
                Vector3 leaderVelocity = LeaderVelocity(leader);
                UpdateFacing(group, leaderVelocity);
                if (leaderVelocity.sqrMagnitude < .16f) return nativeSpeed;
                Vector3 direction = leaderVelocity.normalized;
                Vector3 leaderGround = leader.api.GetGroundPosition();
                foreach (Unit member in group.Members)
                {
                    if (!CanTravel(member) || member.Team != leader.Team ||
                        member.Input.inputDirection.z <= .05f ||
                        member.GetComponent<LocalObstacleAvoidance>()?.IsSteering == true ||
                        member.GetComponent<GroundPathRecovery>()?.IsSteering == true ||
                        member.GetComponent<BetterTracingController>()?.IsSteering == true) continue;
                    FormationCompanion memberLink = member.GetComponent<FormationCompanion>();
                    if (memberLink?.TravelGroup != group) continue;
                    Vector3 error = Horizontal(leaderGround + group.TravelFacing * memberLink.LocalSlot -
                                               member.api.GetGroundPosition());
                    // Members more than 16 m from their slot (squared 256) are ignored. The dot
                    // with the travel direction is positive when the slot lies ahead of the
                    // member.
                    if (!Finite(error) || error.sqrMagnitude > 256f) continue;
                    float weight = Mathf.Min(CombatWeight(leader), CombatWeight(member));
                    // The slowest lagging member sets the pace for the whole group.
                    group.Pace = Mathf.Min(group.Pace, LagPace(Vector3.Dot(error, direction), weight));
                }
            }
            return nativeSpeed * group.Pace;
        }

        /// <summary>
        /// Returns true only if there is static environment ground about one step ahead within 2.4
        /// m of the current height, and a capsule sized to the body can sweep there without
        /// touching the environment.
        /// </summary>
        internal static bool ClearStep(Unit unit, Vector3 direction)
        {
            direction = Horizontal(direction).normalized;
            Vector3 ground = unit.api.GetGroundPosition();
            // Thickness 3 gives a radius of .54 and a check distance of max(1.1, .81)=1.1 m.
            float radius = Mathf.Clamp(unit.thickness * .18f, .25f, 1.2f);
            float checkDistance = Mathf.Max(1.1f, radius * 1.5f);
            Vector3 checkGround = ground + direction * checkDistance;
            RaycastHit[] hits = Physics.RaycastAll(checkGround + Vector3.up * 2.5f,
                Vector3.down, 6f, ~0, QueryTriggerInteraction.Ignore);
            bool groundFound = false;
            foreach (RaycastHit hit in hits)
            {
                // Hits with a rigidbody are skipped, as are hits whose normal y is below .17 and
                // hits more than 2.4 m above or below the unit's ground.
                if (!TracingGeometry.IsEnvironment(hit.collider, unit, null) || hit.collider.attachedRigidbody != null ||
                    hit.normal.y < .17f || Mathf.Abs(hit.point.y - ground.y) > 2.4f) continue;
                groundFound = true;
                break;
            }
            if (!groundFound) return false;

            // The capsule is at least one radius-pair tall, and 1.8 times the centre-of-mass
            // height if that is taller; top is never below bottom.
            float height = Mathf.Max(radius * 2f + .2f,
                (unit.data.mainRig.worldCenterOfMass.y - ground.y) * 1.8f);
            Vector3 bottom = ground + Vector3.up * (radius + .08f);
            Vector3 top = ground + Vector3.up * Mathf.Max(radius + .08f, height - radius);
            // The unit's own rig collider is passed to IsEnvironment for the sweep, but not for
            // the ground rays.
            Collider ownCollider = unit.data.mainRig.GetComponent<Collider>();
            foreach (RaycastHit hit in Physics.CapsuleCastAll(bottom, top, radius, direction,
                         checkDistance, ~0, QueryTriggerInteraction.Ignore))
                if (TracingGeometry.IsEnvironment(hit.collider, unit, ownCollider)) return false;
            return true;
        }

        internal struct TravelPlan
        {
            internal Vector3 Direction;
            internal float Speed;
            /// <summary>
            /// False tells callers to keep the native direction and speed.
            /// </summary>
            internal bool Applied;
        }
    }

    internal sealed class FormationTravelController : MonoBehaviour
    {
        private Unit _unit;
        private FormationCompanion _link;
        private Vector3 _nativeDirection;
        /// <summary>
        /// Engagement level that moves toward the combat weight at 1.2 per second, so formation
        /// keeping eases in. It resets to 0 whenever a gate fails.
        /// </summary>
        private float _strength;
        /// <summary>
        /// Learned speed per unit of movementSpeed, used by Plan to turn the desired velocity into
        /// a pace.
        /// </summary>
        private float _cruiseSpeed = 3f;
        private float _appliedSpeed = 1f;
        /// <summary>
        /// Formation keeping stays off until this time, which is .6 s after the combat weight drops
        /// to zero.
        /// </summary>
        private float _releasedUntil;
        private int _strengthFrame = -1;
        private float _nextProbe;
        private Vector3 _probeDirection;
        /// <summary>
        /// Cached result of ClearStep, reused for .12 s unless the direction changes.
        /// </summary>
        private bool _clearStep;

        internal void Initialize(Unit unit, FormationCompanion link)
        {
            _unit = unit;
            _link = link;
            float multiplier = unit.unitBlueprint?.movementSpeedMuiltiplier ?? 1f;
            // A multiplier of 1.5 gives 4.5, clamped to .75..15. A non-finite multiplier keeps 3.
            _cruiseSpeed = FormationMember.Finite(multiplier)
                ? Mathf.Clamp(3f * multiplier, .75f, 15f) : 3f;
            _strength = 0f;
            _strengthFrame = -1;
            _releasedUntil = 0f;
            _nextProbe = 0f;
        }

        private UnitFormationMovement.TravelPlan Evaluate(float nativeSpeed)
        {
            UnitFormationMovement.TravelPlan plan = new UnitFormationMovement.TravelPlan
            { Direction = _nativeDirection, Speed = nativeSpeed };
            Unit leader = _link?.Owner;
            FormationSpawnGroup group = _link?.TravelGroup;
            // The leader moving backward, another team, or another steering component taking over
            // sends the native plan and resets the strength.
            if (group == null || group.RemovalRequested || !UnitFormationMovement.InBattle() ||
                !UnitFormationMovement.CanTravel(_unit) || !UnitFormationMovement.CanTravel(leader) ||
                _unit.Team != leader.Team || leader.Input.inputDirection.z < 0f || nativeSpeed <= .05f ||
                _unit.GetComponent<LocalObstacleAvoidance>()?.IsSteering == true ||
                _unit.GetComponent<GroundPathRecovery>()?.IsSteering == true ||
                _unit.GetComponent<BetterTracingController>()?.IsSteering == true)
            {
                _strength = 0f;
                return plan;
            }

            float weight = Mathf.Min(UnitFormationMovement.CombatWeight(_unit),
                UnitFormationMovement.CombatWeight(leader));
            if (weight < .01f)
            {
                _strength = 0f;
                _releasedUntil = Time.time + .6f;
                return plan;
            }
            if (Time.time < _releasedUntil) return plan;

            // Strength and cruise speed update once per frame, however many times Evaluate runs.
            if (_strengthFrame != Time.frameCount)
            {
                _strengthFrame = Time.frameCount;
                _strength = Mathf.MoveTowards(_strength, weight, Time.deltaTime * 1.2f);
                Vector3 horizontal = UnitFormationMovement.Horizontal(_unit.data.currentVelocity);
                // The cruise speed drifts at .5 per second toward the observed speed over the last
                // applied speed. At 4.5 m/s with an applied speed of 1.5, the target is 3.
                if (UnitFormationMovement.Finite(horizontal) && horizontal.magnitude > .5f && _appliedSpeed > .25f)
                    _cruiseSpeed = Mathf.Lerp(_cruiseSpeed, Mathf.Clamp(horizontal.magnitude / _appliedSpeed,
                        .75f, 15f), Time.deltaTime * .5f);
            }

            Vector3 leaderVelocity = UnitFormationMovement.LeaderVelocity(leader);
            UnitFormationMovement.UpdateFacing(group, leaderVelocity);
            Vector3 slotGround = leader.api.GetGroundPosition() +
                                 group.TravelFacing * _link.LocalSlot;
            Vector3 error = slotGround - _unit.api.GetGroundPosition();
            // Thickness 2 gives .85. Plan clamps it again to .5..2.
            float tolerance = Mathf.Clamp(_unit.thickness * .2f + .45f, .65f, 1.8f);
            UnitFormationMovement.TravelPlan proposed = UnitFormationMovement.Plan(_nativeDirection, nativeSpeed,
                leaderVelocity, error, _cruiseSpeed, tolerance, _strength);
            if (!proposed.Applied) return plan;
            // The step is re-probed every .12 s, or sooner once the direction turns by more than
            // about 20 degrees (cosine .94).
            if (Time.time >= _nextProbe ||
                Vector3.Dot(_probeDirection, proposed.Direction.normalized) < .94f)
            {
                _nextProbe = Time.time + .12f;
                _probeDirection = proposed.Direction.normalized;
                _clearStep = UnitFormationMovement.ClearStep(_unit, proposed.Direction);
            }
            // A blocked step keeps the native plan instead of steering into the obstacle.
            if (!_clearStep) return plan;
            return proposed;
        }

        internal void AdjustDirection(ref Vector3 direction, bool forceSet)
        {
            if (forceSet) return;
            // The native direction is stored here so AdjustSpeed's Evaluate can use it. The speed
            // plan therefore uses the direction from the last SetLookDirection call.
            _nativeDirection = direction;
            // The unit's forward input is passed as the native speed, so the speed gates in
            // Evaluate and Plan act on that input.
            UnitFormationMovement.TravelPlan plan = Evaluate(_unit?.Input?.inputDirection.z ?? 0f);
            if (plan.Applied) direction = plan.Direction;
        }

        internal void AdjustSpeed(ref float speed, bool forceSet)
        {
            if (forceSet) return;
            speed = Evaluate(speed).Speed;
            // The applied speed is recorded for the cruise-speed estimate.
            _appliedSpeed = speed;
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection", typeof(Vector3), typeof(bool))]
    internal static class FormationTravelDirectionPatch
    {
        /// <summary>
        /// Priority 20 makes this prefix run after higher-priority prefixes, so it sees their
        /// adjusted direction.
        /// </summary>
        [HarmonyPriority(20)]
        private static void Prefix(UnitAPI __instance, ref Vector3 localDirection, bool forceSet)
        {
            __instance?.GetComponent<FormationTravelController>()?.AdjustDirection(ref localDirection, forceSet);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed", typeof(float), typeof(bool))]
    internal static class FormationTravelSpeedPatch
    {
        [HarmonyPriority(20)]
        private static void Prefix(UnitAPI __instance, ref float movementSpeed, bool forceSet)
        {
            if (__instance == null || forceSet) return;
            FormationTravelController controller = __instance.GetComponent<FormationTravelController>();
            // A member controller takes precedence; only a unit without one is paced as a group
            // leader.
            if (controller != null)
            {
                controller.AdjustSpeed(ref movementSpeed, false);
                return;
            }
            FormationSpawnGroup group = __instance.GetComponent<FormationSpawnGroup>();
            if (group != null)
                movementSpeed = UnitFormationMovement.LeaderPace(group, movementSpeed);
        }
    }
}
