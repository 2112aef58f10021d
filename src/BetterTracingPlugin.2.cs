/*
 * Redirects several unit-simulation methods through Harmony patches and adds a standalone flee
 * behaviour and extra unit-editor stats. Freeze, unfreeze, per-update seeding, movement force,
 * torque, heading and death are each handed to SpawnLocomotionRuntime, with prefix, postfix and
 * finalizer pairs carrying a scope value so a change made before an original method can be undone
 * after it. A separate prefix takes over ReachForObject when the other hand already holds the same
 * weapon, pulling the free hand to its grip and jointing it on contact. StandaloneCreatorStats
 * registers four multiplier stats and a Flee Distance movement type in the unit editor and
 * converts them to and from blueprint fields. StandaloneFleeController scans enemies, plans escape
 * routes under a frame-wide search budget, steers the unit each LateUpdate, and through
 * StandaloneFleeAttackPatch stops attacks from starting while the flee policy forbids them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(global::Landfall.TABS.Unit), "FreezeBody")]
    internal static class SpawnLocomotionHoldPatch
    {
        /// <summary>
        /// Priority.Last orders this postfix after other postfixes on FreezeBody, so Hold sees the
        /// state those patches leave behind.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(global::Landfall.TABS.Unit __instance)
        {
            SpawnLocomotionRuntime.Hold(__instance);
        }
    }

    [HarmonyPatch(typeof(global::Landfall.TABS.Unit), "UnfreezeBody")]
    internal static class SpawnLocomotionReleasePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(global::Landfall.TABS.Unit __instance)
        {
            SpawnLocomotionRuntime.Release(__instance);
        }
    }

    [HarmonyPatch(typeof(global::DataHandler), "BatchedUpdate")]
    internal static class SpawnLocomotionIdleAnchorPatch
    {
        private static void Prefix(global::DataHandler __instance)
        {
            // Runs before the original BatchedUpdate, so whatever SeedStationaryState writes is
            // already in place when the original update reads the unit's data.
            SpawnLocomotionRuntime.SeedStationaryState(__instance);
        }
    }

    [HarmonyPatch(typeof(global::MovementHandler), "Move")]
    internal static class SpawnLocomotionForcePatch
    {
        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the private field force,
        /// passed by ref so BeginForce can change it in place. If BeginForce returns false, the
        /// original Move is skipped, but Harmony still runs the postfix and finalizer with the same
        /// __state.
        /// </summary>
        private static bool Prefix(
            global::MovementHandler __instance,
            ref Vector3 ___force,
            out SpawnLocomotionRuntime.ForceScope __state)
        {
            return SpawnLocomotionRuntime.BeginForce(__instance.data, ref ___force, out __state);
        }

        private static void Postfix(
            ref Vector3 ___force,
            SpawnLocomotionRuntime.ForceScope __state)
        {
            // On a normal return both this postfix and the finalizer run, so EndForce is reached
            // twice with one scope. The finalizer alone covers a Move that throws.
            SpawnLocomotionRuntime.EndForce(ref ___force, __state);
        }

        private static void Finalizer(
            ref Vector3 ___force,
            SpawnLocomotionRuntime.ForceScope __state)
        {
            SpawnLocomotionRuntime.EndForce(ref ___force, __state);
        }
    }

    [HarmonyPatch(typeof(global::RotationHandler), "BatchedFixedUpdate")]
    internal static class SpawnLocomotionTorquePatch
    {
        /// <summary>
        /// Same pattern as the force patch, applied to the private rotationMultiplier field and
        /// read with the private data field. A false return skips the original BatchedFixedUpdate.
        /// </summary>
        private static bool Prefix(
            global::DataHandler ___data,
            ref float ___rotationMultiplier,
            out SpawnLocomotionRuntime.TorqueScope __state)
        {
            return SpawnLocomotionRuntime.BeginTorque(
                ___data, ref ___rotationMultiplier, out __state);
        }

        private static void Postfix(
            ref float ___rotationMultiplier,
            SpawnLocomotionRuntime.TorqueScope __state)
        {
            SpawnLocomotionRuntime.EndTorque(ref ___rotationMultiplier, __state);
        }

        private static void Finalizer(
            ref float ___rotationMultiplier,
            SpawnLocomotionRuntime.TorqueScope __state)
        {
            // Runs after the postfix on a normal return and alone when the original throws, so
            // EndTorque sees the scope either once or twice.
            SpawnLocomotionRuntime.EndTorque(ref ___rotationMultiplier, __state);
        }
    }

    [HarmonyPatch(typeof(global::GeneralInput), "SetRotation")]
    internal static class SpawnLocomotionHeadingPatch
    {
        /// <summary>
        /// The rotation argument is taken by ref, so Heading can replace the rotation before the
        /// original SetRotation applies it. Priority.Last lets it see edits made by earlier
        /// prefixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(
            global::GeneralInput __instance,
            global::DataHandler ___data,
            ref Quaternion rotation)
        {
            SpawnLocomotionRuntime.Heading(__instance, ___data, ref rotation);
        }
    }

    [HarmonyPatch(typeof(global::HealthHandler), "Die", new Type[] { typeof(global::Landfall.TABS.Unit) })]
    internal static class SpawnLocomotionDeathPatch
    {
        private static void Postfix(global::HealthHandler __instance)
        {
            // Checked after Die has run. With no DataHandler both tests fail, and Cancel is not
            // called.
            global::DataHandler data = __instance.GetComponent<global::DataHandler>();
            if (data?.Dead == true || data?.unit?.dead == true)
            {
                SpawnLocomotionRuntime.Cancel(data.unit);
            }
        }
    }

    [HarmonyPatch(typeof(global::HoldingHandler), "ReachForObject")]
    internal static class SpawnWeaponSecondGripPatch
    {
        /// <summary>
        /// Handles a hand reaching for a holdable the other hand already grips. Returning true
        /// hands the call back to the original ReachForObject. Every path past the guards returns
        /// false, so the original never runs for a second-hand grip.
        /// </summary>
        private static bool Prefix(
            global::HoldingHandler __instance,
            global::Holdable holdable,
            global::HoldingHandler.HandType handType,
            global::DataHandler ___data,
            Rigidbody ___rightHand,
            Rigidbody ___leftHand,
            ref ConfigurableJoint ___rightHandJoint,
            ref ConfigurableJoint ___leftHandJoint)
        {
            if (!BetterTracingPlugin.IsEnabled() ||
                __instance.simpleAttach ||
                holdable?.rig == null ||
                ___data?.unit == null ||
                ___data.Dead ||
                ___data.playingStaticAnim ||
                ___data.unit.isUnitCopy ||
                ___data.unit.IsRider ||
                ___data.unit.IsRemotelyControlled ||
                ___data.unit.api?.IsRemotelyControlled == true ||
                ___data.unit.GetComponent<global::Mount>() != null)
            {
                return true;
            }

            // The joint checked is the opposite hand's. The grip is treated as a second grip only
            // when that joint sits on this holdable and is connected to the opposite hand, and
            // both hands belong to this unit.
            bool right = handType == global::HoldingHandler.HandType.Right;
            Rigidbody hand = right ? ___rightHand : ___leftHand;
            Rigidbody counter = right ? ___leftHand : ___rightHand;
            ConfigurableJoint primary = right ? ___leftHandJoint : ___rightHandJoint;
            if (hand == null || counter == null || primary == null ||
                primary.gameObject != holdable.gameObject ||
                primary.connectedBody != counter ||
                hand.GetComponentInParent<global::Landfall.TABS.Unit>() != ___data.unit ||
                counter.GetComponentInParent<global::Landfall.TABS.Unit>() != ___data.unit)
            {
                return true;
            }

            Transform handle = right
                ? holdable.holdableData.rightHand
                : holdable.holdableData.leftHand;
            // The world position of the grip comes from the handle's local position taken in the
            // holdable's space, so it follows the weapon as it moves.
            Vector3 grip = holdable.transform.TransformPoint(handle.localPosition);
            Vector3 toGrip = grip - hand.position;
            // 225 is 15 squared. A grip more than 15 m away, or a non-finite offset, is skipped
            // for this call without any pull, and the original is still suppressed.
            if (!TracingGeometry.IsFinite(toGrip) || toGrip.sqrMagnitude > 225f)
            {
                return false;
            }

            holdable.rig.isKinematic = false;
            // GetComponentInChildren also checks the hand itself. Only the first collider found is
            // disabled.
            Collider handleCollider = hand.GetComponentInChildren<Collider>();
            if (handleCollider != null)
            {
                handleCollider.enabled = false;
            }
            // The pull is an acceleration along the unit direction to the grip, so its strength
            // does not depend on distance or hand mass.
            hand.AddForceAtPosition(
                toGrip.normalized *
                (global::TFBGames.FixedTimeStepService.SmallForceCoefficient * 100f),
                hand.position,
                ForceMode.Acceleration);

            const float ContactRangeSqr = 0.16f; // 40cm.
            // Compared squared: an offset of 0.3 m gives 0.09, which is below 0.16, so the joint
            // is made this call. At 0.5 m the value is 0.25, so the hand only keeps being pulled.
            if (toGrip.sqrMagnitude < ContactRangeSqr)
            {
                ConfigurableJoint joint = JointActions.AttachJoint(
                    hand,
                    holdable,
                    grip,
                    handle.rotation,
                    false,
                    0f);
                // The new joint goes into the reaching hand's own field. The opposite hand's joint
                // stays as the primary grip.
                if (right)
                {
                    ___rightHandJoint = joint;
                }
                else
                {
                    ___leftHandJoint = joint;
                }

                // Both bodies are stopped on contact so the new joint starts from rest before
                // WasGrabbed is reported.
                hand.velocity = Vector3.zero;
                hand.angularVelocity = Vector3.zero;
                holdable.rig.velocity = Vector3.zero;
                holdable.rig.angularVelocity = Vector3.zero;
                holdable.WasGrabbed(___data, hand.transform);
            }
            return false;
        }
    }

    internal static class StandaloneCreatorStats
    {
        /// <summary>
        /// Stat ids 6 to 9 are consecutive. Names and Hints are indexed by id minus First, so both
        /// arrays must keep one entry per id from First to Last, in the same order.
        /// </summary>
        private const int TargetPriority = 6;
        private const int AnimationSpeed = TargetPriority + 1;
        private const int StepFrequency = AnimationSpeed + 1;
        private const int TurnSpeed = StepFrequency + 1;
        private const int First = TargetPriority;
        private const int Last = TurnSpeed;
        private static readonly string[] Names =
        {
            "Target Priority", "Animation Speed", "Step Frequency", "Turn Speed"
        };
        private static readonly string[] Hints =
        {
            "HOW MUCH ENEMIES PRIORITIZE THIS UNIT.",
            "HOW FAST THE UNIT'S MOVEMENT ANIMATIONS PLAY.",
            "HOW OFTEN THE UNIT TAKES STEPS.",
            "HOW FAST THE UNIT TURNS."
        };

        /// <summary>
        /// Safe to call repeatedly: the movement type and each stat are added only when absent, so
        /// repeated calls add no duplicates.
        /// </summary>
        internal static void Ensure(UnitEditorManager manager)
        {
            if (manager?.Stats == null)
            {
                return;
            }

            // The component and its wrapper are appended to the end of both lists together, so
            // their positions match when both lists were already the same length.
            if (manager.MovementTypesComponents != null &&
                manager.MovementTypes != null &&
                !System.Linq.Enumerable.Any(
                    manager.MovementTypesComponents,
                    component => component is FleeDistance))
            {
                manager.MovementTypesComponents.Add(new FleeDistance { Value = 10f });
                manager.MovementTypes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(
                    manager.MovementTypes,
                    new UnitEditorManager.MovementTypeWrapper[]
                    {
                        new UnitEditorManager.MovementTypeWrapper { DisplayName = "Flee Distance" }
                    }));
            }

            var stats = System.Linq.Enumerable.ToList(manager.Stats);
            for (int i = 0; i < Names.Length; i++)
            {
                // For example, i = 3 gives id 9, Turn Speed. That is also the only stat whose
                // minimum is 0.1 instead of 0.
                var id = (UnitEditorManager.StatsWrapper.UnitStat)(i + First);
                if (!System.Linq.Enumerable.Any(
                    stats,
                    stat => stat != null && stat.unitStat == id))
                {
                    stats.Add(new UnitEditorManager.StatsWrapper
                    {
                        name = Names[i],
                        description = Hints[i],
                        unitStat = id,
                        defaultValue = 1f,
                        minValue = i == 3 ? 0.1f : 0f,
                        maxValue = 100f,
                        statsMode = UnitEditorManager.StatMode.Multiplier
                    });
                }
            }
            manager.Stats = stats.ToArray();
        }

        /// <summary>
        /// Throws for any id outside 6 to 9.
        /// </summary>
        internal static float Read(global::Landfall.TABS.UnitBlueprint unit, int stat)
        {
            switch (stat)
            {
                case TargetPriority:
                    // Target priority is stored in three forms: NaN shows as 0, a stored 0 shows
                    // as the default 1, and any other value is shown as it is. Write applies the
                    // reverse mapping.
                    return float.IsNaN(unit.targetingPriorityMultiplier)
                        ? 0f
                        : unit.targetingPriorityMultiplier == 0f
                            ? 1f
                            : unit.targetingPriorityMultiplier;
                case AnimationSpeed:
                    return unit.animationMultiplier;
                case StepFrequency:
                    return unit.stepMultiplier;
                case TurnSpeed:
                    // Turn speed is read through UnitDefaultsControls rather than from a single
                    // field.
                    return UnitDefaultsControls.TurnSpeedMultiplier(unit);
                default:
                    throw new ArgumentOutOfRangeException("stat");
            }
        }

        internal static void Load(UnitEditorManager manager, global::Landfall.TABS.UnitBlueprint unit)
        {
            if (manager == null || unit == null)
            {
                return;
            }
            // Ensure runs first so every stat that SetStatValue writes has a wrapper in
            // manager.Stats.
            Ensure(manager);
            for (int stat = First; stat <= Last; stat++)
            {
                manager.SetStatValue(
                    (UnitEditorManager.StatsWrapper.UnitStat)stat,
                    Read(unit, stat));
            }
        }

        /// <summary>
        /// Only stats present in manager.Stats are written. Absent ones leave the blueprint field
        /// unchanged.
        /// </summary>
        internal static void Write(UnitEditorManager manager, global::Landfall.TABS.UnitBlueprint unit)
        {
            for (int stat = First; stat <= Last; stat++)
            {
                int id = stat;
                if (!System.Linq.Enumerable.Any(
                    manager.Stats,
                    candidate => candidate != null && (int)candidate.unitStat == id))
                {
                    continue;
                }
                float value = manager.GetStatValue((UnitEditorManager.StatsWrapper.UnitStat)stat);
                // Repair only invalid (non-finite) values; keep true
                // user-selected zeros intact.
                if (!FormationMember.Finite(value)) value = 1f;
                // After repair, values are clamped to 0 to 100. A NaN becomes 1, and 250 becomes
                // 100.
                value = Mathf.Clamp(value, 0f, 100f);
                switch (stat)
                {
                    case TargetPriority:
                        // Inverse of Read: an editor value of 0 is stored as NaN, 1 as 0, and 2.5
                        // as 2.5. A stored 0 therefore reads back as 1.
                        unit.targetingPriorityMultiplier = value == 0f
                            ? float.NaN
                            : value == 1f ? 0f : value;
                        break;
                    case AnimationSpeed:
                        unit.animationMultiplier = value;
                        break;
                    case StepFrequency:
                        unit.stepMultiplier = value;
                        break;
                    case TurnSpeed:
                        // The curve is copied before turningData is cleared. An editor value of
                        // 1.5 sets turnSpeed to 150, and a missing or empty curve is replaced by a
                        // flat curve at 1.
                        AnimationCurve curve = UnitDefaultsNavigation.CopyCurve(unit.TurnSpeedCurve);
                        unit.turningData = null;
                        unit.turnSpeed = value * 100f;
                        unit.turnSpeedCurve = curve != null && curve.length > 0
                            ? curve
                            : AnimationCurve.Linear(0f, 1f, 1f, 1f);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns false for stats outside this class's range so the caller can label them itself.
        /// With Localized turned off, the English name and hint are placed directly in LocaleID.
        /// </summary>
        internal static bool Label(UnitEditorStatCell cell, UnitEditorManager.StatsWrapper stat)
        {
            int index = (int)stat.unitStat - First;
            if (index < 0 || index >= Names.Length)
            {
                return false;
            }
            if (cell.m_NameText != null)
            {
                cell.m_NameText.Localized = false;
                cell.m_NameText.LocaleID = Names[index];
            }
            if (cell.m_DescriptionText != null)
            {
                cell.m_DescriptionText.Localized = false;
                cell.m_DescriptionText.LocaleID = Hints[index];
            }
            return true;
        }
    }

    /// <summary>
    /// The high execution order makes this LateUpdate run after components with lower order, so its
    /// speed, look direction and input writes come after theirs in the frame.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(11400)]
    internal sealed class StandaloneFleeController : UnityEngine.MonoBehaviour
    {
        private Landfall.TABS.Unit _unit;
        private Landfall.TABS.AI.UnitAPI _api;
        private LocalObstacleAvoidance _geometry;
        private FleeDistanceSettings _settings;
        /// <summary>
        /// _source keeps the blueprint's settings object to detect a change, while _settings holds
        /// the clone this controller actually uses.
        /// </summary>
        private FleeDistanceSettings _source;
        private Unity.Entities.GameObjectEntity _bridge;
        private GroundRouteSearch _search;
        private readonly FleeRetreatPolicy _policy = new FleeRetreatPolicy();
        private readonly System.Collections.Generic.List<UnityEngine.Vector3> _route =
            new System.Collections.Generic.List<UnityEngine.Vector3>();
        private float _nearest = float.PositiveInfinity;
        private UnityEngine.Vector3 _away;
        private UnityEngine.Vector3 _threat;
        private UnityEngine.Vector3 _origin;
        private float _radius, _height, _nextThreat, _nextPlan;
        private int _waypoint, _candidate, _stateFrame = -1;
        /// <summary>
        /// True only while LateUpdate is calling into the unit API, so other code can tell these
        /// calls apart through IsApplying.
        /// </summary>
        private bool _applying;

        internal bool Applying { get { return _applying; } }
        internal static bool IsApplying(Landfall.TABS.AI.UnitAPI api)
        {
            return api != null && api.GetComponent<StandaloneFleeController>()?._applying == true;
        }

        /// <summary>
        /// Does nothing when an external flee provider exists. It can be called again for the same
        /// unit. The obstacle-avoidance component is set up only when the controller is first
        /// added.
        /// </summary>
        internal static void Bind(Landfall.TABS.Unit unit, Unity.Entities.GameObjectEntity bridge)
        {
            if (FleeDistanceRuntime.HasExternalProvider || unit == null)
            {
                return;
            }
            StandaloneFleeController controller = unit.GetComponent<StandaloneFleeController>();
            bool created = controller == null;
            if (controller == null)
            {
                controller = unit.gameObject.AddComponent<StandaloneFleeController>();
            }
            controller._unit = unit;
            controller._api = unit.api ?? unit.GetComponent<Landfall.TABS.AI.UnitAPI>();
            controller._bridge = bridge;
            if (created)
            {
                controller._geometry = unit.GetComponent<LocalObstacleAvoidance>() ??
                    unit.gameObject.AddComponent<LocalObstacleAvoidance>();
                controller._geometry.Initialize(controller._api);
            }
            FleeDistanceSettings own = FleeDistanceData.Get(unit.unitBlueprint);
            float entityDistance =
                bridge.EntityManager.GetComponentData<FleeDistance>(bridge.Entity).Value;
            // Settings are kept when the blueprint source object is unchanged and, for units
            // without their own settings, when the entity's FleeDistance value also matches.
            if (controller._settings != null && own == controller._source &&
                (own != null || controller._settings.distance == entityDistance))
            {
                return;
            }
            controller._source = own;
            // Blueprint settings are cloned. Without them, default settings are built around the
            // entity's distance.
            controller._settings = own?.Clone() ?? new FleeDistanceSettings { distance = entityDistance };
        }

        /// <summary>
        /// Every unit, API, entity and control condition must hold, and the game must be in the
        /// sandbox state.
        /// </summary>
        private bool Automated()
        {
            if (FleeDistanceRuntime.HasExternalProvider || _unit == null || _unit.dead ||
                _unit.data?.Dead == true || _api == null || !_api.Active ||
                _api.IsPossessed || _api.IsRemotelyControlled ||
                _unit.IsRider || _bridge == null || _bridge.EntityManager == null ||
                !_bridge.EntityManager.IsCreated || !_bridge.EntityManager.Exists(_bridge.Entity) ||
                !_bridge.EntityManager.HasComponent<FleeDistance>(_bridge.Entity) ||
                !TracingGeometry.IsLocallyControlled(_unit) || _unit.data.mainRig == null ||
                _unit.data.playingStaticAnim)
            {
                return false;
            }
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            return state != null && state.GameState == GameState.SandboxGame;
        }

        private bool UpdateFleeing()
        {
            // Cached per frame, so BlocksAttack and LateUpdate share a single policy update in the
            // same frame.
            if (_stateFrame == UnityEngine.Time.frameCount)
            {
                return _policy.Fleeing;
            }
            _stateFrame = UnityEngine.Time.frameCount;
            bool automated = Automated() && _settings != null;
            // Enemies are rescanned at most every 0.1 s. Between scans, the policy keeps receiving
            // the last nearest distance.
            if (automated && UnityEngine.Time.time >= _nextThreat)
            {
                _nextThreat = UnityEngine.Time.time + 0.1f;
                _nearest = float.PositiveInfinity;
                _away = UnityEngine.Vector3.zero;
                UnityEngine.Vector3 here = _api.GetGroundPosition();
                Landfall.TABS.AI.Systems.TeamSystem teams =
                    Unity.Entities.World.Active?.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>();
                if (teams != null)
                    foreach (Landfall.TABS.Unit e in
                        teams.GetTeamUnits(Landfall.TABS.TeamUtlity.GetOtherTeam(_unit.Team)))
                    {
                        if (e == null || e.dead || e.data?.Dead != false || !e.gameObject.activeInHierarchy)
                        {
                            continue;
                        }
                        UnityEngine.Vector3 delta = here - e.data.groundPosition;
                        delta.y = 0f;
                        float distance = delta.magnitude;
                        if (distance < _nearest)
                        {
                            _nearest = distance;
                            _threat = e.data.groundPosition;
                        }
                        if (distance <= _settings.threatRadius)
                        {
                            // Each enemy inside threatRadius pushes along delta divided by its
                            // squared length, which weights it by one over distance. An enemy at 2
                            // m adds 0.5, one at 4 m adds 0.25. The divisor never drops below 0.1.
                            _away += delta / UnityEngine.Mathf.Max(0.1f, delta.sqrMagnitude);
                        }
                    }
                // Fallbacks in order: away from the nearest enemy, then straight back from the
                // unit's facing, so _away can be normalized.
                if (_away.sqrMagnitude < 0.001f)
                {
                    _away = here - _threat;
                }
                _away.y = 0f;
                if (_away.sqrMagnitude < 0.001f)
                {
                    _away = -_unit.transform.forward;
                }
                _away.Normalize();
            }
            bool was = _policy.Fleeing;
            // A fresh default settings object stands in when _settings is null, so the policy
            // always receives settings.
            bool fleeing = _policy.Update(automated, _nearest, UnityEngine.Time.time, _settings ?? new FleeDistanceSettings());
            // Starting or stopping a flee, or losing automation, discards the route, any running
            // search and the candidate count, so planning starts fresh.
            if (was != fleeing || !automated)
            {
                _route.Clear();
                _search = null;
                _candidate = 0;
                _nextPlan = 0f;
            }
            return fleeing;
        }

        internal bool BlocksAttack()
        {
            // Updates the flee state first, so the answer is current even before this frame's
            // LateUpdate.
            UpdateFleeing();
            return Automated() && _policy.BlocksAttack(UnityEngine.Time.time);
        }

        // The edge budget is shared by all controllers in a frame.
        private static int _budgetFrame;
        private static int _edges;
        private static long _budgetAt;
        /// <summary>
        /// Each call spends one edge. The count and the clock reset on the first call of a new
        /// frame. Calls fail once 512 edges are used or 1.5 ms have passed since that first call,
        /// across all controllers.
        /// </summary>
        private static bool Budget()
        {
            if (_budgetFrame != UnityEngine.Time.frameCount)
            {
                _budgetFrame = UnityEngine.Time.frameCount;
                _edges = 0;
                _budgetAt = System.Diagnostics.Stopwatch.GetTimestamp();
            }
            return _edges++ < 512 &&
                System.Diagnostics.Stopwatch.GetTimestamp() - _budgetAt <
                    System.Diagnostics.Stopwatch.Frequency * 0.0015;
        }

        private bool Step(UnityEngine.Vector3 from, UnityEngine.Vector3 to,
            out UnityEngine.Vector3 supported)
        {
            return _geometry.TryNavigationSegment(from, to, _radius, _height, out supported, 0.1736f);
        }

        /// <summary>
        /// Tries escape directions one search at a time. A search can span several frames because
        /// _search persists between calls.
        /// </summary>
        private void Plan(UnityEngine.Vector3 origin)
        {
            if (_search == null && UnityEngine.Time.time >= _nextPlan)
            {
                // After eight failed directions, planning pauses for the recovery cooldown, with
                // at least 0.1 s.
                if (_candidate >= 8)
                {
                    _candidate = 0;
                    _nextPlan = UnityEngine.Time.time + UnityEngine.Mathf.Max(0.1f, _settings.recoveryCooldown);
                    return;
                }
                // Candidates 0 to 7 give 0, 45, -45, 90, -90, 135, -135 and 180 degrees from the
                // away direction.
                float angle = _candidate == 0 ? 0
                    : (((_candidate + 1) / 2) * 45) * (_candidate % 2 == 0 ? -1 : 1);
                UnityEngine.Vector3 target = UnityEngine.Quaternion.Euler(0f, angle, 0f) * _away;
                _origin = origin;
                // The clearance is 0.8 of the probe radius, clamped to 0.25 to 0.8. A radius of
                // 0.5 gives 0.4.
                _search = new GroundRouteSearch(
                    origin, origin + target * _settings.RouteDistance,
                    UnityEngine.Mathf.Clamp(_radius * 0.8f, 0.25f, 0.8f), Step);
            }
            if (_search == null)
            {
                return;
            }
            // At most 32 node expansions per tick, subject to the
            // frame-global graph-edge budget.
            int work = 0;
            _search.Tick(() => work++ < 32 && Budget());
            if (!_search.Complete)
            {
                return;
            }
            var points = new System.Collections.Generic.List<UnityEngine.Vector3>();
            _search.CopyRoute(points);
            _search = null;
            // The candidate advances whether or not the route is accepted, so a rejected route
            // moves to the next direction.
            _candidate++;
            if (points.Count < 2)
            {
                return;
            }
            float length = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                length += UnityEngine.Vector3.Distance(points[i - 1], points[i]);
            }
            var goal = points[points.Count - 1];
            // Require measured progress away from the threat.
            if ((!_settings.AcceptsPath(length, false) &&
                 !_settings.AcceptsPath(length, true)) ||
                UnityEngine.Vector3.Distance(goal, _threat) <=
                UnityEngine.Vector3.Distance(_origin, _threat) + 0.25f)
            {
                return;
            }
            // Keeps the latest route point within 3 m of the current position that can be reached
            // in one straight step, so the earlier points are skipped.
            int best = -1;
            for (int i = 1; i < points.Count; i++)
            {
                UnityEngine.Vector3 ignored;
                if (UnityEngine.Vector3.Distance(origin, points[i]) <= 3f &&
                    Step(origin, points[i], out ignored))
                {
                    best = i;
                }
            }
            if (best < 0)
            {
                return;
            }
            _route.Clear();
            _route.AddRange(points.GetRange(best, points.Count - best));
            _waypoint = 0;
            _candidate = 0;
            _policy.Progress(UnityEngine.Vector3.Distance(origin, goal), UnityEngine.Time.time);
        }

        private void LateUpdate()
        {
            if (!UpdateFleeing())
            {
                return;
            }
            UnityEngine.Vector3 origin;
            // The probe also refreshes _radius and _height, which Step and Plan use.
            if (!_geometry.TryNavigationProbe(out origin, out _radius, out _height))
            {
                return;
            }
            if (_route.Count == 0)
            {
                Plan(origin);
            }
            UnityEngine.Vector3 target;
            if (_route.Count != 0)
            {
                // Waypoints within max(0.35, radius) are passed, but the last one is never
                // skipped.
                while (_waypoint < _route.Count - 1 &&
                    UnityEngine.Vector3.Distance(origin, _route[_waypoint]) <
                    UnityEngine.Mathf.Max(0.35f, _radius))
                {
                    _waypoint++;
                }
                target = _route[_waypoint];
                // Reaching the final point, or the policy asking for recovery, drops the route.
                // Replanning may then start at once, and the unit steers straight away meanwhile.
                if (UnityEngine.Vector3.Distance(origin, target) < 0.35f ||
                    _policy.Recover(UnityEngine.Vector3.Distance(
                        origin, _route[_route.Count - 1]), UnityEngine.Time.time, _settings))
                {
                    _route.Clear();
                    _search = null;
                    _candidate = 0;
                    _nextPlan = UnityEngine.Time.time;
                    target = origin + _away;
                }
            }
            else
            {
                target = origin + _away;
            }
            UnityEngine.Vector3 direction = target - origin;
            direction.y = 0f;
            // Only a short leg is checked: the full offset, capped at max(0.5, 2 x radius). A
            // radius of 0.4 caps it at 0.8 m. If that leg is blocked, or the target is within 0.1
            // m, the speed becomes 0 and the unit stands still.
            UnityEngine.Vector3 leg = origin + direction.normalized *
                UnityEngine.Mathf.Min(direction.magnitude, UnityEngine.Mathf.Max(0.5f, _radius * 2f));
            UnityEngine.Vector3 unused;
            float speed = direction.sqrMagnitude > 0.01f && Step(origin, leg, out unused)
                ? _settings.speed : 0f;
            _applying = true;
            // The finally block clears _applying even if an API call throws.
            try
            {
                if (speed > 0f)
                {
                    _api.SetLookDirection(direction.normalized, true);
                }
                _api.SetMovementSpeed(speed, true);
                if (_unit.Input != null)
                {
                    _unit.Input.inputDirection = speed > 0f
                        ? GroundPathRecovery.LocalMovement(_unit.Input.Direction, direction, speed)
                        : UnityEngine.Vector3.zero;
                }
            }
            finally
            {
                _applying = false;
            }
        }

        private void OnDisable()
        {
            // Resets the policy as not automated. Clearing _nextThreat and _stateFrame forces a
            // fresh scan and state update on the next enable.
            _policy.Update(false, float.PositiveInfinity, 0f, new FleeDistanceSettings());
            _route.Clear();
            _search = null;
            _nextThreat = 0f;
            _stateFrame = -1;
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetAttackTarget")]
    internal static class StandaloneFleeAttackPatch
    {
        /// <summary>
        /// SetAttackTarget still runs. Only the request to start attacking is cancelled while the
        /// controller blocks attacks.
        /// </summary>
        private static void Prefix(Landfall.TABS.AI.UnitAPI __instance, ref bool startAttack)
        {
            if (__instance.GetComponent<StandaloneFleeController>()?.BlocksAttack() == true)
            {
                startAttack = false;
            }
        }
    }
}
