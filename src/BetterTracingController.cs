/*
 * Adds a per-unit movement assist. When a unit's current target is flagged as needing an obstacle
 * approach, or the unit stops closing on it, the assist takes over walking toward an approach
 * point chosen by ShortRangeRangedPathAssist. A Harmony postfix attaches and initializes the
 * controller on each UnitAPI. Update samples progress every 0.18 s and decides when to start
 * steering, while LateUpdate and Harmony prefixes on SetMovementSpeed and SetLookDirection force
 * forward movement toward the stored destination. Steering ends on arrival, contact, target change
 * or death, after 4 s, or after 1.15 s without progress, and most stops push back the next
 * attempt.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Order 10000 makes Unity run this component's Update and LateUpdate after components with a lower
/// execution order, so its writes to look direction, speed and input come after theirs.
/// </summary>
[DefaultExecutionOrder(10_000)]
internal sealed class BetterTracingController : MonoBehaviour
{
    /// <summary>
    /// Times are Time.time seconds and distances are horizontal world units. Update reads the
    /// window values together: a unit that moves 1.0 in 0.85 s but closes only 0.1 on its target
    /// counts as stalled, because 0.1 &lt; 0.18.
    /// </summary>
    private const float EvaluationInterval = 0.18f;
    private const float ProgressWindowSeconds = 0.85f;
    private const float MinimumWindowDisplacement = 0.72f;
    private const float MinimumClosingProgress = 0.18f;
    private const float NonForwardCommandSeconds = 0.22f;
    private const float ArrivalDistance = 0.58f;
    private const float MaximumSteeringSeconds = 4.0f;
    private const float NoProgressTimeout = 1.15f;
    private const float RecoveryTurnDegreesPerSecond = 900f;
    private const float ObstacleStateRefreshSeconds = 0.12f;

    private UnitAPI _api;
    private Unit _unit;
    private bool _canAssistSource;
    private Unit _steeringTarget;
    private Unit _progressTarget;
    /// <summary>
    /// Point being steered to; on arrival it is replaced by the next path-recovery candidate when
    /// _followingNativePath is set.
    /// </summary>
    private Vector3 _destination;
    private Vector3 _progressWindowStartPosition;
    private bool _hasProgressWindow;
    private bool _steering;
    private bool _followingNativePath;
    private float _progressWindowStartDistance;
    private float _progressWindowStartedAt;
    private float _nextEvaluationAt;
    private float _steeringDeadline;
    private float _lastDestinationDistance;
    private float _noProgressFor;
    private float _retryAfter;
    /// <summary>
    /// -1 means no slowed command is pending; otherwise it holds the Time.time when
    /// OverrideMovementSpeed first saw a speed below 0.75 while the target needed an obstacle
    /// approach.
    /// </summary>
    private float _nonForwardCommandSince = -1f;
    private Unit _obstacleStateTarget;
    private bool _needsObstacleApproach;
    private float _nextObstacleStateRefreshAt;

    internal bool CanAssistSource => _canAssistSource;
    /// <summary>
    /// Reports false while the plugin is disabled even if _steering is still set, since Update
    /// clears it only on its next frame.
    /// </summary>
    internal bool IsSteering => _steering && BetterTracingPlugin.IsEnabled();

    /// <summary>
    /// Runs on every InitializeECSUnit, including for a controller that already exists, so it
    /// rereads the Unit and drops all steering, window and retry state.
    /// </summary>
    internal void Initialize(UnitAPI api)
    {
        _api = api;
        _unit = api != null ? api.GetComponent<Unit>() : null;
        _canAssistSource = ShortRangeRangedPathAssist.IsAssistedRangedSource(_unit);
        ResetTracking();
    }

    private void Update()
    {
        // Any disabled, missing, dead or inactive state cancels steering without adding a retry
        // delay of its own, so a unit that becomes valid again is evaluated on the next check.
        if (!BetterTracingPlugin.IsEnabled() || _unit == null || _unit.dead || _api == null || !_api.Active)
        {
            StopSteering();
            return;
        }

        // While steering, the 0.18 s evaluation is skipped and state is checked every frame;
        // LateUpdate checks it again after other scripts have run.
        if (_steering)
        {
            MaintainSteeringState();
            return;
        }
        if (Time.time < _nextEvaluationAt) return;
        _nextEvaluationAt = Time.time + EvaluationInterval;

        Unit target = GetCurrentTarget();
        if (target == null)
        {
            ClearObstacleState();
            ResetProgressWindow();
            return;
        }

        Vector3 ground = _api.GetGroundPosition();
        float distance = GetHorizontalTargetDistance(ground, target);
        bool needsObstacleApproach = TargetNeedsObstacleApproach(target);

        // A flagged target starts steering without waiting for a stalled window. If
        // TryStartSteering fails it has already set _retryAfter, and control falls through to the
        // progress check.
        if (needsObstacleApproach && Time.time >= _retryAfter && TryStartSteering(target, ground))
        {
            BeginProgressWindow(target, ground, distance);
            return;
        }

        // A new target or a cleared window only records a starting point; progress is judged on a
        // later evaluation.
        if (!_hasProgressWindow || target != _progressTarget)
        {
            BeginProgressWindow(target, ground, distance);
            return;
        }

        // Becomes true once a slowed command has been overridden for 0.22 s, which lets the check
        // run before the 0.85 s window has elapsed.
        bool nonForwardCommand = _nonForwardCommandSince >= 0f && Time.time - _nonForwardCommandSince >= NonForwardCommandSeconds;
        float elapsed = Time.time - _progressWindowStartedAt;
        if (!nonForwardCommand && elapsed < ProgressWindowSeconds) return;

        Vector3 displacement = ground - _progressWindowStartPosition;
        displacement.y = 0f;
        // Positive when the unit got closer; a target moving away can make it negative, which
        // counts as insufficient.
        float distanceClosed = _progressWindowStartDistance - distance;
        bool insufficientProgress = displacement.magnitude < MinimumWindowDisplacement || distanceClosed < MinimumClosingProgress;
        // The window restarts at every check, so each measurement covers only the time since the
        // previous one.
        BeginProgressWindow(target, ground, distance);
        // Steering is attempted only when movement was slowed or stalled and no retry delay is
        // pending.
        if ((!nonForwardCommand && !insufficientProgress) || Time.time < _retryAfter) return;
        TryStartSteering(target, ground);
    }

    private bool TryStartSteering(Unit target, Vector3 ground)
    {
        // Let vanilla ranged firing define contact. Path recovery is for the following shot,
        // not for stepping a contactable ranged source backward.
        if (ShortRangeRangedPathAssist.CanAttackFromCurrentPosition(_unit, target)) return false;
        // Stays false when the first approach candidate succeeds. It becomes true when the
        // destination came from path recovery or direct closing, which lets MaintainSteeringState
        // chain to the next path-recovery candidate on arrival.
        bool followingNativePath = false;
        if (!ShortRangeRangedPathAssist.TryGetApproachCandidate(_unit, target, out Vector3 destination))
        {
            followingNativePath = ShortRangeRangedPathAssist.TryGetPathRecoveryCandidate(
                _unit, target, out destination);
            if (!followingNativePath)
            {
                // Vanilla currently has no route/path even though the target's visual collision volume is visible;
                // close directly only if the next straight approach segment is endpoint-clear.
                followingNativePath = ShortRangeRangedPathAssist.TryGetSafeDirectClosingCandidate(
                    _unit, target, out destination);
            }
            if (!followingNativePath)
            {
                // No candidate of any kind was found, so the next attempt waits 0.45 s.
                _retryAfter = Time.time + 0.45f;
                return false;
            }
        }

        Vector3 offset = destination - ground;
        offset.y = 0f;
        // A destination within 0.58 counts as already reached, so steering is not started and a
        // 0.65 s retry delay is set.
        if (offset.magnitude <= ArrivalDistance)
        {
            _retryAfter = Time.time + 0.65f;
            return false;
        }

        // From here until StopSteering, LateUpdate and the two prefixes force movement toward
        // _destination.
        _steeringTarget = target;
        _destination = destination;
        _steering = true;
        _followingNativePath = followingNativePath;
        _steeringDeadline = Time.time + MaximumSteeringSeconds;
        _lastDestinationDistance = offset.magnitude;
        _noProgressFor = 0f;
        _nonForwardCommandSince = -1f;
        return true;
    }

    private void LateUpdate()
    {
        // Rechecking state first means a unit that arrived, gained contact or timed out this frame
        // is not pushed forward once more.
        if (!_steering || _api == null || _unit == null) return;
        MaintainSteeringState();
        if (!_steering) return;

        // Late-update forward pins later game movement but preserves the active target and attack path.
        Vector3 destinationOffset = _destination - _api.GetGroundPosition();
        destinationOffset.y = 0f;
        // Within 0.1 of the destination the direction would be unstable, so nothing is forced this
        // frame.
        if (destinationOffset.sqrMagnitude < 0.01f) return;

        Vector3 direction = destinationOffset.normalized;
        // These calls pass through this controller's own prefixes. OverrideMovementSpeed can call
        // StopSteering when contact is found, hence the recheck before touching input.
        _api.SetLookDirection(direction, true);
        _api.SetMovementSpeed(1f, true);
        if (!_steering) return;
        if (_unit.Input != null)
        {
            if (_unit.Input.Direction != null)
            {
                // Turns at most 900 degrees per second toward the destination, e.g. 15 degrees in
                // a 1/60 s frame.
                Quaternion desired = Quaternion.LookRotation(direction, Vector3.up);
                Quaternion next = Quaternion.RotateTowards(
                    _unit.Input.Direction.rotation,
                    desired,
                    RecoveryTurnDegreesPerSecond * Time.deltaTime);
                _unit.Input.SetRotation(next);
            }
            // Local forward input makes the unit walk along its facing, which the rotation above
            // turns toward the destination.
            _unit.Input.inputDirection = new Vector3(0f, 0f, 1f);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, each with its own retry delay: target lost, changed or dead, or
    /// the 4 s deadline (0.75 s); then contact (0.35 s); then arrival (0.65 s unless chained); then
    /// 1.15 s without progress (1 s).
    /// </summary>
    private void MaintainSteeringState()
    {
        if (!BetterTracingPlugin.IsEnabled() || GetCurrentTarget() != _steeringTarget ||
            _steeringTarget == null || _steeringTarget.dead || Time.time >= _steeringDeadline)
        {
            StopSteering(0.75f);
            return;
        }
        if (ShortRangeRangedPathAssist.CanAttackFromCurrentPosition(_unit, _steeringTarget))
        {
            StopSteering(0.35f);
            return;
        }

        Vector3 offset = _destination - _api.GetGroundPosition();
        offset.y = 0f;
        float distance = offset.magnitude;
        if (distance <= ArrivalDistance)
        {
            // The vanilla route is a repeated sequence of candidate footprints. Once one candidate
            // is reached, immediately continue to the next candidate instead of relying on target
            // distance to appear in the next 180 ms evaluation.
            if (_followingNativePath && ShortRangeRangedPathAssist.TryGetPathRecoveryCandidate(
                    _unit, _steeringTarget, out Vector3 nextCandidate))
            {
                // The distance baseline and no-progress timer restart for the new candidate, so
                // only the 4 s deadline carries across candidates.
                _destination = nextCandidate;
                Vector3 nextOffset = nextCandidate - _api.GetGroundPosition();
                nextOffset.y = 0f;
                _lastDestinationDistance = nextOffset.magnitude;
                _noProgressFor = 0f;
                return;
            }
            StopSteering(0.65f);
            return;
        }

        // Only a drop of over 0.035 below the distance at the last progress counts as progress, so
        // jitter near a wall still accumulates toward the 1.15 s timeout.
        if (distance < _lastDestinationDistance - 0.035f)
        {
            _noProgressFor = 0f;
            _lastDestinationDistance = distance;
        }
        else _noProgressFor += Time.deltaTime;
        if (_noProgressFor >= NoProgressTimeout) StopSteering(1f);
    }

    /// <summary>
    /// Takes the rig the unit is targeting and resolves it to its owning Unit; returns null when no
    /// rig is set.
    /// </summary>
    private Unit GetCurrentTarget()
    {
        Rigidbody targetRig = _unit?.data?.targetMainRig;
        return targetRig != null ? targetRig.GetComponentInParent<Unit>() : null;
    }

    /// <summary>
    /// Uses the target's ground position when it has an API, otherwise its transform position;
    /// height is ignored in both cases.
    /// </summary>
    private static float GetHorizontalTargetDistance(Vector3 ground, Unit target)
    {
        Vector3 targetGround = target.api != null
            ? target.api.GetGroundPosition()
            : target.transform.position;
        Vector3 offset = targetGround - ground;
        offset.y = 0f;
        return offset.magnitude;
    }

    /// <summary>
    /// Caches the path assist's answer per target for 0.12 s, because this also runs from
    /// OverrideMovementSpeed on every SetMovementSpeed call.
    /// </summary>
    private bool TargetNeedsObstacleApproach(Unit target)
    {
        if (target == null)
        {
            ClearObstacleState();
            return false;
        }
        if (target != _obstacleStateTarget || Time.time >= _nextObstacleStateRefreshAt)
        {
            _obstacleStateTarget = target;
            _needsObstacleApproach = ShortRangeRangedPathAssist.NeedsObstacleApproach(_unit, target);
            _nextObstacleStateRefreshAt = Time.time + ObstacleStateRefreshSeconds;
        }
        return _needsObstacleApproach;
    }

    private void ClearObstacleState()
    {
        _obstacleStateTarget = null;
        _needsObstacleApproach = false;
        _nextObstacleStateRefreshAt = 0f;
    }

    private void BeginProgressWindow(Unit target, Vector3 ground, float targetDistance)
    {
        _hasProgressWindow = true;
        _progressTarget = target;
        _progressWindowStartPosition = ground;
        _progressWindowStartDistance = targetDistance;
        _progressWindowStartedAt = Time.time;
    }

    private void ResetProgressWindow()
    {
        _hasProgressWindow = false;
        _progressTarget = null;
        _progressWindowStartedAt = 0f;
    }

    /// <summary>
    /// Mathf.Max means a stop never shortens a pending delay: with _retryAfter at now+0.45,
    /// StopSteering(0.35) keeps now+0.45.
    /// </summary>
    private void StopSteering(float retryDelay = 0f)
    {
        _steering = false;
        _followingNativePath = false;
        _steeringTarget = null;
        _noProgressFor = 0f;
        _nonForwardCommandSince = -1f;
        ResetProgressWindow();
        _retryAfter = Mathf.Max(_retryAfter, Time.time + retryDelay);
    }

    /// <summary>
    /// Unlike StopSteering, this also zeroes the retry and evaluation timers, so the next Update
    /// evaluates at once.
    /// </summary>
    private void ResetTracking()
    {
        _steering = false;
        _followingNativePath = false;
        _steeringTarget = null;
        _nonForwardCommandSince = -1f;
        ResetProgressWindow();
        _noProgressFor = 0f;
        _retryAfter = 0f;
        _nextEvaluationAt = 0f;
        ClearObstacleState();
    }

    /// <summary>
    /// Runs before every SetMovementSpeed call. If the unit can already attack its target, steering
    /// stops and positive speed is clamped to 0, while zero or negative speeds pass through
    /// unchanged.
    /// </summary>
    internal void OverrideMovementSpeed(ref float movementSpeed)
    {
        if (!BetterTracingPlugin.IsEnabled())
        {
            _nonForwardCommandSince = -1f;
            return;
        }
        Unit target = GetCurrentTarget();
        if (ShortRangeRangedPathAssist.CanAttackFromCurrentPosition(_unit, target))
        {
            StopSteering(0.35f);
            ClearObstacleState();
            if (movementSpeed > 0f) movementSpeed = 0f;
            return;
        }
        if (_steering)
        {
            // While steering, speed is raised to at least 1, so slower commands cannot stall the
            // approach.
            movementSpeed = Mathf.Max(1f, movementSpeed);
            return;
        }
        // A slowed command against a flagged target is replaced with full speed, and its start
        // time is kept for Update's 0.22 s check; any other command clears that time.
        bool nonForwardCommand = movementSpeed < 0.75f && TargetNeedsObstacleApproach(target);
        if (nonForwardCommand)
        {
            if (_nonForwardCommandSince < 0f) _nonForwardCommandSince = Time.time;
            // Preserve the unit's attack state and current target while disabling a retreat/strafe
            // action until the native ranged pipeline has been unable to clear its blocked contact.
            movementSpeed = 1f;
            return;
        }
        _nonForwardCommandSince = -1f;
    }

    /// <summary>
    /// Replaces the direction only while steering and more than 0.1 from the destination; otherwise
    /// the caller's direction stands.
    /// </summary>
    internal void OverrideLookDirection(ref Vector3 direction)
    {
        if (!_steering || !BetterTracingPlugin.IsEnabled() || _api == null) return;
        Vector3 offset = _destination - _api.GetGroundPosition();
        offset.y = 0f;
        if (offset.sqrMagnitude > 0.01f) direction = offset.normalized;
    }
}

[HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
internal static class UnitApiBetterTracingControllerPatch
{
    private static void Postfix(UnitAPI __instance)
    {
        if (__instance == null) return;
        // Reuses a controller already on the object or adds one, then reinitializes it either way.
        BetterTracingController controller = __instance.GetComponent<BetterTracingController>()
            ?? __instance.gameObject.AddComponent<BetterTracingController>();
        controller.Initialize(__instance);
    }
}

[HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed", new[] { typeof(float), typeof(bool) })]
internal static class UnitApiBetterTracingMovementPatch
{
    // Priority.Last runs this prefix after other SetMovementSpeed prefixes, so it sees and
    // overrides the speed they leave. Harmony binds the ref parameter by its name, which must
    // match the patched method's parameter.
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(UnitAPI __instance, ref float movementSpeed)
    {
        __instance?.GetComponent<BetterTracingController>()?.OverrideMovementSpeed(ref movementSpeed);
    }
}

[HarmonyPatch(typeof(UnitAPI), "SetLookDirection", new[] { typeof(Vector3), typeof(bool) })]
internal static class UnitApiBetterTracingDirectionPatch
{
    private static void Prefix(UnitAPI __instance, ref Vector3 localDirection)
    {
        __instance?.GetComponent<BetterTracingController>()?.OverrideLookDirection(ref localDirection);
    }
}
