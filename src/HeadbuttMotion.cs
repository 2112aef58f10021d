namespace Tabs.PersistentHealth.Mod
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using HarmonyLib;
    using Landfall.TABS;
    using Landfall.TABS.AI;
    using Landfall.TABS.UnitEditor;
    using Stitcher;
    using UnityEngine;
    internal sealed class HeadbuttMotionState : MonoBehaviour
    {
        internal const int HeadbuttId = 1636347514;
        internal const int MinotaurId = 2067929989;
        internal const float DefaultAccuracy = 100f;
        private static readonly Dictionary<int, DodgeMove> Authored = new();
        internal int Sequences;
        internal float AuthoredSpeed;
        internal float AuthoredPositiveSpeed;
        internal DataHandler Data;
        internal DataHandler Target;
        internal readonly HashSet<Unit> HitTargets = new();
        internal bool Contact;
        private bool _groundContact;
        private readonly Dictionary<Rigidbody, (int Iterations, int Velocity)> _solver = new();
        private readonly Dictionary<ConfigurableJoint, (JointProjectionMode Mode, float Distance, float Angle, bool Preprocessing)> _joints = new();
        private bool _guiding;
        private Rigidbody _aimBody;
        private DodgeMove _move;
        private bool _prepared;
        private bool _minotaur;
        private Balance _balance;
        private float _balanceForce;
        private bool _balanceReduced;
        internal static bool Supports(DodgeMove move)
        {
            var id = move == null ? null : move.GetComponent<SpecialAbility>()?.Entity.GUID;
            return id.HasValue && id.Value.m_modID == -1 && (id.Value.m_ID == HeadbuttId || id.Value.m_ID == MinotaurId);
        }
        internal static HeadbuttMotionState Get(DodgeMove move) => move.GetComponent<HeadbuttMotionState>();
        private static AnimationCurve CopyCurve(AnimationCurve curve) => curve == null ? null : new AnimationCurve(curve.keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };
        private static CombatMoveDataInstance CopyMove(CombatMoveDataInstance move) => new()
        {
            force = move.force,
            torque = move.torque,
            forceCurve = CopyCurve(move.forceCurve),
            rigidbodyToMove = move.rigidbodyToMove,
            specificRig = move.specificRig,
            forceDirection = move.forceDirection,
            setDirectionContiniouiouss = move.setDirectionContiniouiouss,
            includeWeapons = move.includeWeapons,
            ignoreY = move.ignoreY,
            predictionAmount = move.predictionAmount,
            randomizeDirection = move.randomizeDirection,
            normalize = move.normalize,
            useAlternateForceProjectMarsClient = move.useAlternateForceProjectMarsClient,
            alternateClientForce = move.alternateClientForce,
            randomMultiplier = move.randomMultiplier,
            randomCurve = CopyCurve(move.randomCurve)
        };
        internal void Prepare(DodgeMove move, DataHandler data)
        {
            if (_prepared) return;
            _move = move; Data = data;
            var isMinotaurRig = data.unit && data.unit.RigType == TransformCatalog.RigType.Minotaur;
            _minotaur = isMinotaurRig;
            // A Minotaur rig always uses Minotaur timing, whichever ability triggered the move.
            var motionId = isMinotaurRig ? MinotaurId : move.GetComponent<SpecialAbility>().Entity.GUID.m_ID;
            // Authored prefabs are cached per id; a destroyed cached entry is looked up again.
            if (!Authored.TryGetValue(motionId, out var authored) || !authored)
            {
                var prefab = DM.ContentDatabase.Instance()?.LandfallContentDatabase.GetCombatMoves().FirstOrDefault(prefab => prefab && prefab.GetComponent<SpecialAbility>()?.Entity.GUID == new DatabaseID(-1, motionId));
                authored = prefab ? prefab.GetComponent<DodgeMove>() : null; if (authored) Authored[motionId] = authored;
            }
            // Fallback speeds are used only if the authored prefab cannot be found.
            AuthoredSpeed = authored ? authored.animationSpeed : motionId == MinotaurId ? .7f : .8f; AuthoredPositiveSpeed = authored ? authored.animationSpeedWhenPositiveCurve : 1.2f;
            // The moves are copied so that later force changes never touch authored or shared
            // data.
            move.moves = authored && isMinotaurRig && motionId != move.GetComponent<SpecialAbility>().Entity.GUID.m_ID ? authored.moves.Select(CopyMove).ToArray() : move.moves.Select(CopyMove).ToArray();
            foreach (var weapon in data.unit.GetComponentsInChildren<CollisionWeapon>(true).Where(weapon => weapon.transform.IsChildOf(move.transform) || (data.head && weapon.transform.IsChildOf(data.head))))
                weapon.AddCollisionAction((collision, impulse) =>
                {
                    // Hard hits on objects with no rigidbody and no unit count as ground contact;
                    // 1 is the impulse threshold.
                    if (Sequences <= 0 || collision?.collider == null) return;
                    var hitUnit = collision.collider.GetComponentInParent<Unit>() != null;
                    var rigidbody = collision.collider.attachedRigidbody != null;
                    if (!hitUnit && !rigidbody && collision.impulse.magnitude > 1) { Contact = true; _groundContact = true; }
                });
            foreach (var weapon in data.unit.GetComponentsInChildren<CollisionWeapon>(true).Where(weapon => weapon.transform.IsChildOf(move.transform) || (data.head && weapon.transform.IsChildOf(data.head))))
                weapon.AddDealDamageAction((collision, damage, direction) =>
                {
                    // Any damaging hit on the current target counts as contact, whatever the
                    // weapon's source.
                    if (Sequences > 0 && damage > 0 && collision?.collider && Target && collision.collider.GetComponentInParent<Unit>() == Target.unit)
                        Contact = true;
                    // Only weapons registered to this same move record enemies hit, so each enemy
                    // is damaged once per sequence.
                    if (Sequences <= 0 || damage <= 0 || !weapon.GetComponent<HeadbuttImpactRegistry>() ||
                        !weapon.GetComponent<HeadbuttImpactRegistry>().Sources.TryGetValue(weapon, out var source) || source != _move) return;
                    var unit = collision.collider.GetComponentInParent<Unit>();
                    if (unit && unit.Team != Data.unit.Team) HitTargets.Add(unit);
                });
            _prepared = true;
        }
        internal void Begin(DataHandler target)
        {
            Target = target; Contact = false; _groundContact = false; HitTargets.Clear();
            _aimBody = target ? target.mainRig : null;
            if (target && target.head && Data.head)
            {
                var head = target.head.GetComponent<Rigidbody>();
                var torso = target.torso ? target.torso.GetComponent<Rigidbody>() : target.mainRig;
                // Aim at whichever of the enemy's head or torso is nearer our head; the torso
                // falls back to the main rig.
                if (head && (!torso || (head.position - Data.head.position).sqrMagnitude < (torso.position - Data.head.position).sqrMagnitude)) { _aimBody = head; return; }
                if (torso) _aimBody = torso;
            }
        }
        internal void Enter()
        {
            // Only the first of several nested sequences saves and raises settings; later ones
            // just count.
            if (Sequences++ != 0) return;
            _balance = _minotaur ? Data.GetComponent<Balance>() : null;
            if (_balance && _balance.forceMultiplier > 1)
            {
                _balanceForce = _balance.forceMultiplier; _balance.forceMultiplier = 1; _balanceReduced = true;
            }
            // Solver iterations are only raised, never lowered, and the old values are kept for
            // RestoreSolver.
            foreach (var body in Data.GetComponentsInChildren<Rigidbody>())
                if (body) { _solver[body] = (body.solverIterations, body.solverVelocityIterations); body.solverIterations = Math.Max(body.solverIterations, 32); body.solverVelocityIterations = Math.Max(body.solverVelocityIterations, 12); }
            // Projection distance is 0.01 per unit of size, with size clamped to 0.5..4, i.e.
            // between 0.005 and 0.04.
            var limit = .01f * Mathf.Clamp(Data.unit.unitBlueprint.sizeMultiplier, .5f, 4f);
            foreach (var joint in Data.GetComponentsInChildren<ConfigurableJoint>())
                if (joint.connectedBody && joint.xMotion == ConfigurableJointMotion.Locked && joint.yMotion == ConfigurableJointMotion.Locked && joint.zMotion == ConfigurableJointMotion.Locked)
                {
                    _joints[joint] = (joint.projectionMode, joint.projectionDistance, joint.projectionAngle, joint.enablePreprocessing);
                    joint.enablePreprocessing = true;
                    if (joint.projectionMode == JointProjectionMode.None) { joint.projectionMode = JointProjectionMode.PositionAndRotation; joint.projectionAngle = 180; joint.projectionDistance = limit; }
                    else joint.projectionDistance = Math.Min(joint.projectionDistance, limit);
                }
        }
        internal void Leave() { if (--Sequences <= 0) { Sequences = 0; RestoreSolver(); } }
        private void RestoreSolver()
        {
            // The balance force is put back only if nothing else changed it from 1 meanwhile.
            if (_balanceReduced && _balance && _balance.forceMultiplier == 1) _balance.forceMultiplier = _balanceForce;
            _balanceReduced = false;
            foreach (var entry in _solver) if (entry.Key) { entry.Key.solverIterations = entry.Value.Iterations; entry.Key.solverVelocityIterations = entry.Value.Velocity; }
            _solver.Clear();
            foreach (var entry in _joints) if (entry.Key) { entry.Key.projectionMode = entry.Value.Mode; entry.Key.projectionDistance = entry.Value.Distance; entry.Key.projectionAngle = entry.Value.Angle; entry.Key.enablePreprocessing = entry.Value.Preprocessing; }
            _joints.Clear();
        }
        /// <summary>
        /// Disabling resets the count as well, so a later Enter saves fresh values again.
        /// </summary>
        private void OnDisable() { Sequences = 0; RestoreSolver(); }
        private void OnDestroy() => RestoreSolver();
        internal void EnvironmentContact(Collision collision)
        {
            if (Sequences > 0 && collision?.collider && collision.contactCount > 0 && !collision.rigidbody && !collision.collider.GetComponentInParent<Unit>()) { Contact = true; _groundContact = true; }
        }
        internal float Accuracy => HeadbuttMotionPolicy.Accuracy(UnitAbilityRuntime.Number(_move, "headbuttAccuracy", DefaultAccuracy));
        internal IEnumerator Run(IEnumerator native, CombatMoveDataInstance move)
        {
            Enter(); var phase = 0f;
            try
            {
                while (_move && Data && !Data.Dead)
                {
                    // Force, torque and the direction lock are changed only around the native step
                    // and restored in the finally block, so the shared move data always keeps its
                    // own values between steps.
                    var originalForce = move.force; var originalTorque = move.torque; var originalLock = move.setDirectionContiniouiouss;
                    var curve = move.forceCurve.Evaluate(phase);
                    var scale = HeadbuttMotionPolicy.ForceScale(_move.animationSpeed, _move.animationSpeedWhenPositiveCurve, AuthoredSpeed, AuthoredPositiveSpeed, curve);
                    var targetDirection = move.forceDirection == CombatMoveDataInstance.ForceDirection.Target || move.forceDirection == CombatMoveDataInstance.ForceDirection.EnemyCenterOfMass;
                    // Once contact is made, any push toward the target stops, so the ram does not
                    // keep driving into the enemy.
                    if (Contact && targetDirection && curve * originalForce > 0) scale = 0;
                    // After hitting ground or scenery, the backward self-directed push is dropped
                    // as well.
                    if (_groundContact && move.forceDirection == CombatMoveDataInstance.ForceDirection.Self && curve * originalForce < 0) scale = 0;
                    bool next; var wasGuiding = _guiding;
                    try
                    {
                        move.force = originalForce * scale; move.torque = originalTorque * scale;
                        _guiding = targetDirection && curve * originalForce > 0 && !Contact;
                        if (_guiding && Accuracy > 0) move.setDirectionContiniouiouss = true;
                        next = native.MoveNext();
                    }
                    finally { move.force = originalForce; move.torque = originalTorque; move.setDirectionContiniouiouss = originalLock; _guiding = wasGuiding; }
                    if (!next) yield break;
                    // The phase tracks the native curve's position using the current playback
                    // rate, so the curve read next step matches the one the native sequence is
                    // using.
                    phase += Time.fixedDeltaTime * HeadbuttMotionPolicy.Playback(_move.animationSpeed, _move.animationSpeedWhenPositiveCurve, curve);
                    yield return native.Current;
                }
            }
            finally { (native as IDisposable)?.Dispose(); Leave(); }
        }
        internal Vector3 Direction(CombatMoveDataInstance move, Rigidbody target, Rigidbody own, Vector3 original)
        {
            var accuracy = Accuracy;
            // Guidance is applied only during a guided forward push with no contact, at a living
            // enemy.
            if (!_guiding || accuracy <= 0 || Contact || !target || !own || !Target || !Target.unit || Target.Dead || Target.unit.Team == Data.unit.Team) return original;
            var enemyCenter = move.forceDirection == CombatMoveDataInstance.ForceDirection.EnemyCenterOfMass;
            // For a non-Minotaur aiming at center of mass, the original torso is kept and aiming
            // is flat.
            var useOriginalBody = enemyCenter && !_minotaur;
            if (enemyCenter && _minotaur && Data.head) own = Data.head.GetComponent<Rigidbody>();
            if (!enemyCenter && move.forceDirection != CombatMoveDataInstance.ForceDirection.Target) return original;
            if (!useOriginalBody && _aimBody) target = _aimBody;
            var desired = target.position - own.position;
            var lead = HeadbuttMotionPolicy.LeadTime(desired.magnitude, own.velocity.magnitude);
            // The lead offset is capped at 1 m so fast targets do not pull the aim far off.
            var prediction = target.position + Vector3.ClampMagnitude(target.velocity * lead, 1) - own.position;
            if (useOriginalBody) prediction.y = 0;
            else if (enemyCenter && move.rigidbodyToMove != CombatMoveDataInstance.RigidBodyToMove.MainRigidbody) prediction.y = Math.Min(0, prediction.y);
            if (prediction.sqrMagnitude < .0001f) return original;
            if (move.normalize || enemyCenter)
            {
                prediction.Normalize();
                var sideVelocity = own.velocity - target.velocity;
                if (useOriginalBody) sideVelocity.y = 0;
                // Subtracting the sideways part of the relative velocity steers against drift; the
                // correction is 7% of it, capped at 0.65.
                var sideways = sideVelocity - prediction * Vector3.Dot(sideVelocity, prediction);
                prediction = (prediction - Vector3.ClampMagnitude(sideways * .07f, .65f)).normalized;
            }
            // Accuracy blends between the native direction (0) and the guided one (1).
            var direction = Vector3.Lerp(original, prediction, accuracy);
            return move.normalize && direction.sqrMagnitude > .0001f ? direction.normalized : direction;
        }
    }
    internal sealed class HeadbuttImpactRegistry : MonoBehaviour
    {
        private static readonly Action<CollisionWeapon, Collision> NativeImpact =
            AccessTools.MethodDelegate<Action<CollisionWeapon, Collision>>(AccessTools.Method(typeof(CollisionWeapon), nameof(OnCollisionEnter)));
        internal readonly Dictionary<CollisionWeapon, DodgeMove> Sources = new();
        private void OnCollisionEnter(Collision collision) => Environment(collision);
        private void OnCollisionStay(Collision collision)
        {
            // Staying in contact re-triggers the native impact for enemies not yet hit, so a ram
            // that grazes before it hits still deals damage once.
            Environment(collision); var unit = collision.collider.GetComponentInParent<Unit>(); if (!unit) return;
            foreach (var source in Sources)
                if (source.Key && source.Value && !source.Value.IsRemotelyControlled)
                {
                    var state = HeadbuttMotionState.Get(source.Value);
                    if (state && state.Sequences > 0 && state.Data && !state.Data.Dead && state.Data.unit.Team != unit.Team && !state.HitTargets.Contains(unit))
                        NativeImpact(source.Key, collision);
                }
        }
        private void Environment(Collision collision)
        {
            foreach (var move in Sources.Values)
                if (move) HeadbuttMotionState.Get(move)?.EnvironmentContact(collision);
        }
    }
    [HarmonyPatch(typeof(MoveCollisionWeapon), "Start")]
    internal static class HeadbuttTransferredCollisionPatch
    {
        private static void Postfix(MoveCollisionWeapon __instance, CollisionWeapon ___newWeapon)
        {
            var move = __instance.GetComponentInParent<DodgeMove>();
            // Only weapons created to act on their own, not as a body target, are registered.
            if (!___newWeapon || __instance.bodyTarget != MoveCollisionWeapon.BodyTarget.False || !HeadbuttMotionState.Supports(move)) return;
            (___newWeapon.GetComponent<HeadbuttImpactRegistry>() ?? ___newWeapon.gameObject.AddComponent<HeadbuttImpactRegistry>()).Sources[___newWeapon] = move;
        }
    }
    [HarmonyPatch(typeof(CollisionWeapon), "OnCollisionEnter")]
    internal static class HeadbuttImpactPatch
    {
        private static bool Prefix(CollisionWeapon __instance, Collision collision, out float __state)
        {
            // NaN marks that the multiplier was left unchanged, so the finalizer restores nothing.
            __state = float.NaN;
            var registry = __instance.GetComponent<HeadbuttImpactRegistry>();
            if (!registry || !registry.Sources.TryGetValue(__instance, out var move) || !move || move.IsRemotelyControlled) return true;
            var state = HeadbuttMotionState.Get(move);
            if (!state || state.Sequences <= 0 || !state.Data || !state.Data.unit || move.forceMultiplier <= 0 || collision?.rigidbody == null) return true;
            var unit = collision.collider.GetComponentInParent<Unit>();
            if (!unit || unit.Team == state.Data.unit.Team) return true;
            // Enemies already hit in this sequence are skipped.
            if (state.HitTargets.Contains(unit)) return false;
            bool meaningfulContact = false;
            for (int i = 0; i < collision.contactCount; i++)
            {
                var contact = collision.GetContact(i);
                var threshold = (contact.thisCollider ? contact.thisCollider.contactOffset : 0)
                    + (contact.otherCollider ? contact.otherCollider.contactOffset : 0);
                // Contacts beyond the two colliders' combined contact offsets are not real touches
                // and deal no impact.
                if (contact.separation <= threshold) { meaningfulContact = true; break; }
            }
            if (!meaningfulContact) return false;
            var body = __instance.GetComponent<Rigidbody>(); if (!body) return true;
            var adjust = HeadbuttMotionPolicy.ImpactScale(body.mass, state.Data.unit.unitBlueprint.massMultiplier);
            if (adjust <= 1) return true;
            __state = __instance.impactMultiplier; __instance.impactMultiplier *= adjust; return true;
        }
        private static Exception Finalizer(CollisionWeapon __instance, float __state, Exception __exception)
        {
            // Runs even if the original method throws, so the raised multiplier never stays set.
            if (__instance && HeadbuttMotionPolicy.Finite(__state)) __instance.impactMultiplier = __state; return __exception;
        }
    }
    [HarmonyPatch(typeof(DodgeMove), "DoMove", new[] { typeof(Rigidbody), typeof(Rigidbody), typeof(DataHandler) })]
    internal static class HeadbuttActivationPatch
    {
        private static bool Prefix(DodgeMove __instance, Rigidbody enemyTorso, DataHandler targetData)
        {
            if (!HeadbuttMotionState.Supports(__instance) || __instance.IsRemotelyControlled || !enemyTorso || !targetData) return true;
            var owner = __instance.transform.root.GetComponentInChildren<DataHandler>();
            if (!owner || !owner.unit || !targetData.unit || owner.Dead || owner.unit.Team == targetData.unit.Team) return true;
            // A unit already running a headbutt sequence refuses to start another, on any of its
            // moves.
            if (owner.unit.GetComponentsInChildren<HeadbuttMotionState>(true).Any(active => active.Sequences > 0)) return false;
            var state = HeadbuttMotionState.Get(__instance) ?? __instance.gameObject.AddComponent<HeadbuttMotionState>();
            state.Prepare(__instance, owner); state.Begin(targetData); return true;
        }
    }
    [HarmonyPatch(typeof(DodgeMove), "DoMoveSequence")]
    internal static class HeadbuttSequencePatch
    {
        private static void Postfix(DodgeMove __instance, CombatMoveDataInstance move, ref IEnumerator __result)
        {
            var state = HeadbuttMotionState.Get(__instance);
            if (state && state.Data) __result = state.Run(__result, move);
        }
    }
    [HarmonyPatch(typeof(DodgeMove), "GetDirection")]
    internal static class HeadbuttDirectionPatch
    {
        private static void Postfix(DodgeMove __instance, CombatMoveDataInstance move, Rigidbody enemyTorso, Rigidbody ownRig, ref Vector3 __result)
        {
            var state = HeadbuttMotionState.Get(__instance);
            if (state && state.Sequences > 0) __result = state.Direction(move, enemyTorso, ownRig, __result);
        }
    }
    internal static class HeadbuttMotionPolicy
    {
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Playback rate is speed times positive-curve speed while the curve is positive, else
        /// speed alone; NaN or infinite inputs count as 1 and each factor is floored at 0.01 so the
        /// phase always advances.
        /// </summary>
        internal static float Playback(float speed, float positiveSpeed, float curve) =>
            Math.Max(.01f, Finite(speed) ? speed : 1) * (curve > 0 ? Math.Max(.01f, Finite(positiveSpeed) ? positiveSpeed : 1) : 1);
        /// <summary>
        /// Force is scaled by how much faster than authored the move plays; e.g. speed 1.6 against
        /// authored 0.8 on a non-positive curve doubles the force.
        /// </summary>
        internal static float ForceScale(float speed, float positiveSpeed, float authoredSpeed, float authoredPositiveSpeed, float curve) =>
            Playback(speed, positiveSpeed, curve) / Playback(authoredSpeed, authoredPositiveSpeed, curve);
        /// <summary>
        /// Accuracy is clamped to 0..100 and mapped to a 0..1 lerp weight; a non-finite value
        /// counts as full accuracy.
        /// </summary>
        internal static float Accuracy(float value) => Finite(value) ? Math.Max(0, Math.Min(100, value)) * .01f : 1;
        /// <summary>
        /// Lead time is distance over approach speed, floored at 4 and capped at 0.2 s; e.g. 3 m at
        /// 10 m/s gives 0.3, capped to 0.2, and 0.5 m at 2 m/s gives 0.5/4 = 0.125.
        /// </summary>
        internal static float LeadTime(float distance, float approachSpeed) => Math.Max(0, Math.Min(.2f, distance / Math.Max(4, approachSpeed)));
        internal static float ImpactScale(float mass, float massMultiplier) =>
            !Finite(mass) || !Finite(massMultiplier) || mass <= 0 || massMultiplier <= 1 ? 1 : (mass + 10) / (mass / massMultiplier + 10);
    }
}
