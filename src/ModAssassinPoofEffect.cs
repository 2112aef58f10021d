/*
 * Replaces the game's assassin poof teleport with one that searches for a landing spot and moves
 * the unit only when that spot passes ground, clearance and line-of-sight checks. Harmony patches
 * pass blueprint data through AssassinPoofCompatibility.MigrateLegacyAbility on load and save.
 * They also skip the native AssassinPoofEffect Start and Update whenever
 * AssassinPoofCompatibility.TryAttachToSpawnedUnit returns true. ModAssassinPoofEffect silences
 * native poof components on its unit, counts down in Update, then runs a coroutine that picks an
 * enemy from the far end of the enemy list, samples points around it and validates each with
 * raycasts and overlap queries. The move freezes every rigidbody, shifts the whole ragdoll with
 * its followers and weapons, snaps the feet to the ground, fires the native poof event, and
 * restores physics after the next fixed update.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Hooks the DeserializedUnit overload selected by the three listed parameter types. The prefix
    /// runs before the original, so MigrateLegacyAbility sees the serialized data and content
    /// database before any blueprint is built from them.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.DeserializedUnit), new Type[] {
        typeof(SerializedUnitBlueprint), typeof(DM.AssetLoader), typeof(DM.LandfallContentDatabase)
    })]
    internal static class AssassinPoofLegacyLoadPatch
    {
        private static void Prefix(SerializedUnitBlueprint data, DM.LandfallContentDatabase landfallContentDatabase)
        {
            AssassinPoofCompatibility.MigrateLegacyAbility(data, landfallContentDatabase);
        }
    }

    /// <summary>
    /// The postfix receives the finished SerializedUnitBlueprint as __result and passes it to
    /// MigrateLegacyAbility with no content database, so saved data goes through the same call as
    /// loaded data.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SerializedUnit), new Type[] { typeof(DatabaseID) })]
    internal static class AssassinPoofVanillaSavePatch
    {
        private static void Postfix(SerializedUnitBlueprint __result)
        {
            AssassinPoofCompatibility.MigrateLegacyAbility(__result, null);
        }
    }

    /// <summary>
    /// Harmony skips the original method when a prefix returns false, so the native Start runs only
    /// when TryAttachToSpawnedUnit returns false for this instance.
    /// </summary>
    [HarmonyPatch(typeof(AssassinPoofEffect), "Start")]
    internal static class NativeAssassinPoofStartOverridePatch
    {
        private static bool Prefix(AssassinPoofEffect __instance)
        {
            return !AssassinPoofCompatibility.TryAttachToSpawnedUnit(__instance);
        }
    }

    /// <summary>
    /// Same gate for the native Update, evaluated every frame: any frame where
    /// TryAttachToSpawnedUnit returns true skips the native Update.
    /// </summary>
    [HarmonyPatch(typeof(AssassinPoofEffect), "Update")]
    internal static class NativeAssassinPoofUpdateOverridePatch
    {
        private static bool Prefix(AssassinPoofEffect __instance)
        {
            return !AssassinPoofCompatibility.TryAttachToSpawnedUnit(__instance);
        }
    }

    /// <summary>
    /// Per-unit controller: Start prepares the unit and silences native poofs, Update counts down,
    /// and DoSafePoof teleports at most once per component, because m_done is never cleared.
    /// </summary>
    public sealed class ModAssassinPoofEffect : MonoBehaviour
    {
        /// <summary>
        /// Samples per target for the normal and expanded passes of
        /// TryFindSafeDestinationAroundTarget.
        /// </summary>
        private const int NormalCandidateAttempts = 40;
        private const int ExpandedCandidateAttempts = 72;
        /// <summary>
        /// Successive sample angles step by this amount, so consecutive attempts fall far apart
        /// around the target instead of bunching on one side.
        /// </summary>
        private const float GoldenAngleDegrees = 137.50777f;
        private const float MaximumGroundDrop = 10f;
        /// <summary>
        /// Lowest accepted normal.y for landing ground; 0.55 corresponds to a slope of about 56.6
        /// degrees, and steeper surfaces are skipped.
        /// </summary>
        private const float MinimumWalkableNormalY = 0.55f;
        /// <summary>
        /// Gap kept between the feet and the ground on landing; it is also the upper bound of the
        /// random starting value of m_counter.
        /// </summary>
        private const float LandingClearance = 0.08f;
        /// <summary>
        /// Extra horizontal margin added to every overlap query around the body.
        /// </summary>
        private const float WallClearance = 0.14f;

        private Unit m_unit;
        private CanDoUnitEvents m_canDo;
        private ParticleSystem m_particles;
        private AssassinPoofEffect m_nativePresentation;
        private UnityEvent m_poofEvent;
        private float m_counter;
        /// <summary>
        /// Set when the trigger fires and never reset, so a search that finds no destination is not
        /// retried.
        /// </summary>
        private bool m_done;
        /// <summary>
        /// Stays false when Start returns early, which keeps Update inert.
        /// </summary>
        private bool m_initialized;

        /// <summary>
        /// Each tuning value is read on every access through UnitAbilityRuntime.Number from
        /// m_nativePresentation under the named key, with the literal as the default argument;
        /// nothing is cached.
        /// </summary>
        private float TriggerDelaySeconds
        {
            get { return UnitAbilityRuntime.Number(m_nativePresentation, "activationDelay", 0.28f); }
        }

        private float MoveDelaySeconds
        {
            get { return UnitAbilityRuntime.Number(m_nativePresentation, "moveDelay", 0.015f); }
        }

        private float BacklineFraction
        {
            // Converts a percentage to a fraction: the default 40 gives 0.4.
            get { return UnitAbilityRuntime.Number(m_nativePresentation, "backlinePercent", 40f) / 100f; }
        }

        private float MinimumTargetRadius
        {
            get { return UnitAbilityRuntime.Number(m_nativePresentation, "distanceFromUnit", 2f); }
        }

        private float NormalSearchWidth
        {
            get { return UnitAbilityRuntime.Number(m_nativePresentation, "searchWidth", 3.5f); }
        }

        private float ExpandedSearchWidth
        {
            // Always 2.5 wider than the normal width; with the default 3.5 it is 6.
            get { return NormalSearchWidth + 2.5f; }
        }

        /// <summary>
        /// Start later reassigns m_nativePresentation from this GameObject's own
        /// AssassinPoofEffect; m_poofEvent set here is overwritten only when that component exists.
        /// </summary>
        internal void CopyPresentationFrom(AssassinPoofEffect nativeEffect)
        {
            m_nativePresentation = nativeEffect;
            m_poofEvent = nativeEffect != null ? nativeEffect.poofEvent : null;
        }

        private void Start()
        {
            // The unit is looked up at the hierarchy root; without one, m_initialized stays false
            // and Update never acts.
            m_unit = transform.root.GetComponent<Unit>();
            if (m_unit == null)
            {
                return;
            }

            // Only the first ModAssassinPoofEffect under the root, inactive ones included, stays
            // enabled, so a unit carrying several copies teleports once.
            ModAssassinPoofEffect[] existing = m_unit.transform.root.GetComponentsInChildren<ModAssassinPoofEffect>(true);
            if (existing.Length > 0 && existing[0] != this)
            {
                enabled = false;
                return;
            }

            m_canDo = GetComponent<CanDoUnitEvents>();
            m_nativePresentation = GetComponent<AssassinPoofEffect>();
            // The native component on this object is switched off and its poofEvent is reused, so
            // its listeners fire at the moment of the teleport performed here.
            if (m_nativePresentation != null)
            {
                m_nativePresentation.automatic = false;
                m_nativePresentation.enabled = false;
                m_poofEvent = m_nativePresentation.poofEvent;
            }

            // Also silences native poofs anywhere else on the unit that IsNativeAssassinPoof
            // accepts.
            DisableNativePoofEffectsOnUnit(m_unit);

            m_particles = GetComponentInChildren<ParticleSystem>();
            if (m_particles != null)
            {
                try
                {
                    // ShapeModule is a struct that forwards to its particle system, so assigning
                    // through this copy makes the emitter spawn from the first skinned mesh under
                    // the root.
                    ParticleSystem.ShapeModule shape = m_particles.shape;
                    shape.skinnedMeshRenderer = transform.root.GetComponentInChildren<SkinnedMeshRenderer>();
                }
                catch
                {
                    // The disappearance event is the gameplay contract; the skinned mesh is only cosmetic.
                }
            }

            // A random start between 0 and LandingClearance (0.08) shortens the wait before the
            // trigger by up to that amount.
            m_counter = UnityEngine.Random.Range(0f, LandingClearance);
            m_initialized = true;
        }

        private static void DisableNativePoofEffectsOnUnit(Unit owner)
        {
            if (owner == null)
            {
                return;
            }

            foreach (AssassinPoofEffect candidate in owner.transform.root.GetComponentsInChildren<AssassinPoofEffect>(true))
            {
                if (candidate != null && AssassinPoofCompatibility.IsNativeAssassinPoof(candidate))
                {
                    candidate.automatic = false;
                    // Disabling a MonoBehaviour does not stop its running coroutines, so any
                    // native poof already in progress is stopped explicitly.
                    candidate.StopAllCoroutines();
                    candidate.enabled = false;
                }
            }
        }

        private void Update()
        {
            // Before Start completes, after firing, or while the unit is dead or missing data, the
            // countdown does not advance.
            if (!m_initialized || m_done || m_unit == null || m_unit.dead ||
                m_unit.data == null || m_unit.data.Dead)
            {
                return;
            }

            // While CanDoUnitEvents reports the unit cannot act, the countdown pauses rather than
            // resetting.
            if (m_canDo != null && !m_canDo.canDoStuff)
            {
                return;
            }

            m_counter += Time.deltaTime;
            // Fires on the first frame the accumulated time strictly exceeds the delay; with the
            // default 0.28 and a random start of 0.05, that takes more than 0.23 s of allowed
            // frames.
            if (m_counter <= TriggerDelaySeconds)
            {
                return;
            }

            // Set before the coroutine starts so later frames cannot launch a second one.
            m_done = true;
            StartCoroutine(DoSafePoof());
        }

        private IEnumerator DoSafePoof()
        {
            Vector3 teleportDelta;
            Vector3 groundPoint;
            Vector3 groundNormal;
            Unit target;
            // The first search only gates the warm-up particles; its results are discarded and
            // recomputed after the wait.
            if (!TryChooseSafeTeleportDestination(out target, out teleportDelta, out groundPoint, out groundNormal))
            {
                yield break;
            }

            if (m_particles != null)
            {
                m_particles.Emit(25);
            }

            yield return new WaitForSeconds(MoveDelaySeconds);
            // The unit may have died during the wait, and the search below needs a live main rig.
            if (!IsLiveUnit(m_unit))
            {
                yield break;
            }

            // Re-evaluate at the disappearance frame. The units may have moved since
            // the first choice, so it may no longer describe a safe body path.
            if (!TryChooseSafeTeleportDestination(out target, out teleportDelta, out groundPoint, out groundNormal))
            {
                yield break;
            }

            // Keep ragdoll bodies kinematic and collision-free while teleporting. They
            // then follow the root as one rigid subtree, instead of letting collision
            // ejection separate parts of the body.
            List<RigidbodySnapshot> snapshots = FreezeRagdollForTeleport(m_unit);
            // The ragdoll is first placed by the estimated rig-to-feet offset; SnapFeetToGround
            // then corrects it from the measured foot colliders at the new pose, so the snapshots
            // taken above must precede both.
            MoveRagdollAsOne(m_unit, teleportDelta);
            SnapFeetToGround(m_unit, groundPoint.y);

            // Now that the actual foot colliders are grounded, synchronise unit-owned
            // support/contact state.
            if (m_unit.data != null)
            {
                // Runs after the snap, so the reported contact matches the final grounded pose.
                m_unit.data.TouchGround(groundPoint, groundNormal, null);
            }

            UnityEvent poofEvent = m_poofEvent;
            if (poofEvent != null)
            {
                // Invoked only after the body already sits at the destination; a failed second
                // search above means it never fires.
                poofEvent.Invoke();
            }

            if (m_particles != null)
            {
                m_particles.Play();
            }

            // Restore body dynamics after teleportation.
            yield return new WaitForFixedUpdate();
            // Bodies stay kinematic and collision-free until one fixed update has passed; only
            // then are the original flags restored.
            RestoreRagdollAfterTeleport(m_unit, snapshots);
        }

        /// <summary>
        /// Returns the first enemy, in tier order, around which a grounded and clear destination is
        /// found; all out values keep their defaults when it returns false.
        /// </summary>
        private bool TryChooseSafeTeleportDestination(
            out Unit target,
            out Vector3 teleportDelta,
            out Vector3 groundPoint,
            out Vector3 groundNormal)
        {
            target = null;
            teleportDelta = Vector3.zero;
            groundPoint = Vector3.zero;
            groundNormal = Vector3.up;

            if (!IsLiveUnit(m_unit))
            {
                return false;
            }

            Team ownTeam = m_unit.Team;
            // Scans every Unit in the scene, keeps live units other than the caster on a different
            // team, and orders them farthest first from the caster's main rig.
            List<Unit> enemyTargets = UnityEngine.Object.FindObjectsOfType<Unit>()
                .Where(delegate(Unit candidate)
                {
                    return IsLiveUnit(candidate) && candidate != m_unit && candidate.Team != ownTeam;
                })
                .OrderByDescending(delegate(Unit candidate)
                {
                    return Vector3.Distance(
                        m_unit.data.mainRig.position,
                        candidate.data.mainRig.position);
                })
                .ToList();

            if (enemyTargets.Count == 0)
            {
                return false;
            }

            // Size of the far tier: 7 enemies at 0.4 gives ceil(2.8) = 3; the clamp keeps at least
            // one enemy and never more than the list holds.
            int backlineCount = Mathf.Clamp(
                Mathf.CeilToInt(enemyTargets.Count * BacklineFraction),
                1,
                enemyTargets.Count);

            // Each tier is shuffled separately, so the farthest enemies are still tried first but
            // in random order within their tier.
            ShuffleRange(enemyTargets, 0, backlineCount);
            ShuffleRange(enemyTargets, backlineCount, enemyTargets.Count - backlineCount);

            // Pass 0 tries every enemy with the normal width and 40 attempts; only if all fail
            // does pass 1 retry them with the wider search and 72 attempts. The first success
            // returns.
            for (int pass = 0; pass < 2; pass++)
            {
                bool expandedSearch = pass > 0;
                foreach (Unit candidate in enemyTargets)
                {
                    Vector3 candidateDelta;
                    Vector3 candidatePoint;
                    Vector3 candidateNormal;
                    if (!TryFindSafeDestinationAroundTarget(
                        m_unit,
                        candidate,
                        expandedSearch,
                        out candidateDelta,
                        out candidatePoint,
                        out candidateNormal))
                    {
                        continue;
                    }

                    target = candidate;
                    teleportDelta = candidateDelta;
                    groundPoint = candidatePoint;
                    groundNormal = candidateNormal;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fisher-Yates shuffle over indices start to start + count - 1; integer Random.Range
        /// excludes its maximum, hence i + 1. A count of 0 or 1 leaves the list unchanged.
        /// </summary>
        private static void ShuffleRange(List<Unit> units, int start, int count)
        {
            for (int i = start + count - 1; i > start; i--)
            {
                int swapIndex = UnityEngine.Random.Range(start, i + 1);
                Unit temporary = units[i];
                units[i] = units[swapIndex];
                units[swapIndex] = temporary;
            }
        }

        /// <summary>
        /// Samples points on rings around the target, then falls back to points on the line towards
        /// the caster; every point must pass TryBuildSafeGroundedDestination.
        /// </summary>
        private bool TryFindSafeDestinationAroundTarget(
            Unit caster,
            Unit target,
            bool expandedSearch,
            out Vector3 groundedDelta,
            out Vector3 groundPoint,
            out Vector3 groundNormal)
        {
            groundedDelta = Vector3.zero;
            groundPoint = Vector3.zero;
            groundNormal = Vector3.up;

            BodyShape casterShape;
            if (!IsLiveUnit(caster) || !IsLiveUnit(target) || !TryGetBodyShape(caster, out casterShape))
            {
                return false;
            }

            // Default target radius when the target's shape cannot be measured.
            float minimumHorizontalDistance = MinimumWalkableNormalY;
            BodyShape targetShape;
            if (TryGetBodyShape(target, out targetShape))
            {
                minimumHorizontalDistance = targetShape.Radius;
            }

            // Closest allowed distance: for two radius-0.45 bodies, 0.45 + 0.45 + 0.5 = 1.4,
            // raised to the default MinimumTargetRadius of 2.
            minimumHorizontalDistance = Mathf.Max(
                MinimumTargetRadius,
                casterShape.Radius + minimumHorizontalDistance + 0.5f);

            float searchWidth = expandedSearch ? ExpandedSearchWidth : NormalSearchWidth;
            int attempts = expandedSearch ? ExpandedCandidateAttempts : NormalCandidateAttempts;

            // Random per call, so repeated searches around the same target start at different
            // angles.
            float angleOffset = UnityEngine.Random.Range(0f, 360f);
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                // Each attempt adds one golden-angle step plus up to 9 degrees of jitter.
                float angle = angleOffset + attempt * GoldenAngleDegrees +
                    UnityEngine.Random.Range(-9f, 9f);
                // Integer remainder divided by 5 cycles the fraction through 0, 0.2, 0.4, 0.6,
                // 0.8, 1.0; attempt 3 with width 3.5 and minimum 2 lands about 2 + 2.1 = 4.1 away,
                // within 0.12.
                float radiusFraction = attempt % 6 / 5f;

                // Keep candidates thoroughly clear of the target, then spread them through
                // the search width, preventing destinations where both units occupy one
                // another's capsule radii.
                float desiredHorizontalDistance = minimumHorizontalDistance +
                    radiusFraction * searchWidth +
                    UnityEngine.Random.Range(-0.12f, 0.12f);

                // Rotating forward about Y gives a horizontal unit direction, so only X and Z of
                // the sample differ from the target rig.
                Vector3 direction =
                    Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                Vector3 horizontalPoint =
                    target.data.mainRig.position +
                    direction * desiredHorizontalDistance;

                if (TryBuildSafeGroundedDestination(
                    caster,
                    target,
                    casterShape,
                    horizontalPoint,
                    out groundedDelta,
                    out groundPoint,
                    out groundNormal))
                {
                    return true;
                }
            }

            // A last structured pass along the line from the target to the caster.
            // It still enforces every safety check.
            Vector3 awayFromTarget =
                caster.data.mainRig.position - target.data.mainRig.position;
            awayFromTarget.y = 0f;
            // Skipped when the caster is almost directly above or below the target, where the
            // horizontal direction is undefined; otherwise the steps sit at the minimum distance
            // plus 0, 0.8, 1.6 and 2.4.
            if (awayFromTarget.sqrMagnitude > 0.001f)
            {
                awayFromTarget.Normalize();
                for (int step = 0; step < 4; step++)
                {
                    Vector3 fallbackPoint = target.data.mainRig.position +
                        awayFromTarget * (minimumHorizontalDistance + step * 0.8f);
                    if (TryBuildSafeGroundedDestination(
                        caster,
                        target,
                        casterShape,
                        fallbackPoint,
                        out groundedDelta,
                        out groundPoint,
                        out groundNormal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks a sample in order: ground below, a non-negative rig-to-feet offset, a clear
        /// landing volume, no environment between target and destination, and clear room for every
        /// caster collider after the move.
        /// </summary>
        private static bool TryBuildSafeGroundedDestination(
            Unit caster,
            Unit target,
            BodyShape casterShape,
            Vector3 horizontalPoint,
            out Vector3 groundedDelta,
            out Vector3 groundPoint,
            out Vector3 groundNormal)
        {
            groundedDelta = Vector3.zero;
            groundPoint = Vector3.zero;
            groundNormal = Vector3.up;

            Vector3 currentPosition = caster.data.mainRig.position;
            RaycastHit ground;
            // The ray starts 2 above the higher of the two rigs: caster at y 1 and target at y 3
            // give an origin at y 5, so ground up to roughly 5 above the lower unit is reachable.
            Vector3 rayOrigin = new Vector3(
                horizontalPoint.x,
                Mathf.Max(currentPosition.y, target.data.mainRig.position.y) + 2f,
                horizontalPoint.z);
            if (!TryFindGroundBelow(rayOrigin, out ground))
            {
                return false;
            }

            // Distance from the main rig down to the body bottom; a bottom above the rig makes it
            // negative and the sample is rejected.
            float rigToFeet = currentPosition.y - casterShape.BottomY;
            if (rigToFeet < 0f)
            {
                return false;
            }

            // The rig keeps its current height above the feet: rig at 1.2, feet at 0.3 and ground
            // at 4 give a destination Y of 4 + 0.9 + 0.08 = 4.98.
            Vector3 rigDestination = new Vector3(
                horizontalPoint.x,
                ground.point.y + rigToFeet + LandingClearance,
                horizontalPoint.z);

            if (!IsLandingVolumeClear(rigDestination, casterShape, caster))
            {
                return false;
            }

            // A point on the other side of a wall can still have clear space. Cast
            // from the target's body to the destination to reject that case.
            if (HasEnvironmentBetweenTargetAndDestination(target, rigDestination))
            {
                return false;
            }

            // The delta is relative to the current main rig, and every rigidbody is later moved by
            // this same vector.
            groundedDelta = rigDestination - currentPosition;

            // Capsule checks only see the main body. Ragdoll limbs, head and other
            // independently colliding parts must move with the root through the same
            // destination. Otherwise the extra parts can be safe at the current pose but
            // stick through the wall while the root is grounded beside it.
            if (!AreTranslatedUnitCollidersClear(caster, groundedDelta))
            {
                // Cleared so a rejected sample leaves no partial result in the out value.
                groundedDelta = Vector3.zero;
                return false;
            }

            groundPoint = ground.point;
            groundNormal = ground.normal;
            return true;
        }

        /// <summary>
        /// The ray starts 2 above the given point and runs 12 down; with a point at y 5 it covers y
        /// 7 to -5.
        /// </summary>
        private static bool TryFindGroundBelow(Vector3 destination, out RaycastHit ground)
        {
            ground = new RaycastHit();
            RaycastHit[] hits = Physics.RaycastAll(
                destination + Vector3.up * 2f,
                Vector3.down,
                12f,
                ~0,
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first and
            // the highest acceptable surface wins.
            Array.Sort(hits, delegate(RaycastHit left, RaycastHit right)
            {
                return left.distance.CompareTo(right.distance);
            });

            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                // Units are never landing ground, so hits on any unit's colliders are skipped.
                if (collider == null || IsUnitCollider(collider))
                {
                    continue;
                }

                // Rejects slopes steeper than the walkable limit, surfaces more than 10 below the
                // point, and surfaces more than 0.25 above it.
                if (hit.normal.y < MinimumWalkableNormalY ||
                    destination.y - hit.point.y > MaximumGroundDrop ||
                    hit.point.y > destination.y + 0.25f)
                {
                    continue;
                }

                ground = hit;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rejects a destination if any collider outside the caster overlaps a capsule or a box
        /// sized from the body shape at the proposed rig position.
        /// </summary>
        private static bool IsLandingVolumeClear(
            Vector3 mainRigPosition,
            BodyShape shape,
            Unit caster)
        {
            // Capsule end centres sit one radius inside the body extents, so the capsule spans
            // from about the body bottom to the body top; the 0.08 landing lift keeps it clear of
            // the ground.
            float radius = shape.Radius + WallClearance;
            Vector3 point0 = mainRigPosition + Vector3.down *
                Mathf.Max(0f, shape.LowerExtent - radius);
            Vector3 point1 = mainRigPosition + Vector3.up *
                Mathf.Max(0f, shape.UpperExtent - radius);

            Collider[] capsuleOverlaps = Physics.OverlapCapsule(
                point0,
                point1,
                radius,
                ~0,
                QueryTriggerInteraction.Ignore);
            foreach (Collider collider in capsuleOverlaps)
            {
                // Any collider not under the caster's own transform fails the check, including
                // other units and props.
                if (collider != null && !collider.transform.IsChildOf(caster.transform))
                {
                    return false;
                }
            }

            // A box spanning the full body plus a small wall clearance catches
            // obstacles the narrower capsule can miss.
            float boxHalfHeight = Mathf.Max(0.12f, (shape.LowerExtent + shape.UpperExtent) * 0.5f - 0.06f);
            // The box's bottom lands 0.12 above the body bottom, 0.2 above the ground after the
            // 0.08 lift, and its top at the body top; its half-width is 1.08 times the widened
            // radius.
            Vector3 boxCenter = mainRigPosition + Vector3.up * ((shape.UpperExtent - shape.LowerExtent) * 0.5f + 0.06f);
            Vector3 halfExtents = new Vector3(radius * 1.08f, boxHalfHeight, radius * 1.08f);
            Collider[] boxOverlaps = Physics.OverlapBox(
                boxCenter,
                halfExtents,
                Quaternion.identity,
                ~0,
                QueryTriggerInteraction.Ignore);
            foreach (Collider collider in boxOverlaps)
            {
                if (collider != null && !collider.transform.IsChildOf(caster.transform))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Casts from just above the target's rig to the destination and reports solid non-unit
        /// geometry in between.
        /// </summary>
        private static bool HasEnvironmentBetweenTargetAndDestination(Unit target, Vector3 destination)
        {
            Vector3 origin = target.data.mainRig.position + Vector3.up * 0.15f;
            Vector3 offset = destination - origin;
            float distance = offset.magnitude;
            // A segment under 0.25 long leaves no room between the two 0.15 and 0.1 margins below,
            // so it counts as unobstructed.
            if (distance < 0.25f)
            {
                return false;
            }

            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                offset / distance,
                distance,
                ~0,
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || IsUnitCollider(hit.collider))
                {
                    continue;
                }

                // Only return true when the segment has well-separated geometry
                // before the destination.
                if (hit.distance > 0.15f && hit.distance < distance - 0.1f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves a box for every enabled, non-trigger collider under the caster's root, weapon
        /// colliders included, by the delta and rejects the move if any box overlaps something
        /// outside the caster.
        /// </summary>
        private static bool AreTranslatedUnitCollidersClear(Unit caster, Vector3 delta)
        {
            Collider[] colliders = caster.transform.root.GetComponentsInChildren<Collider>(true);
            foreach (Collider collider in colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }

                Bounds bounds = collider.bounds;
                // Each box is square in plan, using the larger horizontal extent plus
                // WallClearance, so rotated colliders are still covered.
                float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) + WallClearance;
                // Raising the centre 0.04 and shrinking the half-height by 0.04 lifts the box
                // bottom 0.08 above the translated collider, matching LandingClearance so the
                // ground below is not counted.
                Vector3 destinationCenter = bounds.center + delta + Vector3.up * 0.04f;
                Vector3 halfExtents = new Vector3(
                    radius,
                    Mathf.Max(0.02f, bounds.extents.y - 0.04f),
                    radius);

                Collider[] overlaps = Physics.OverlapBox(
                    destinationCenter,
                    halfExtents,
                    Quaternion.identity,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                foreach (Collider overlap in overlaps)
                {
                    if (overlap != null && !overlap.transform.IsChildOf(caster.transform))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Measures the body from the union of collider bounds of non-weapon rigidbodies and
        /// expresses it relative to the main rig; it returns false only for a non-live unit.
        /// </summary>
        private static bool TryGetBodyShape(Unit unit, out BodyShape shape)
        {
            shape = new BodyShape();
            if (!IsLiveUnit(unit))
            {
                return false;
            }

            Vector3 mainRigPosition = unit.data.mainRig.position;
            Bounds bounds = new Bounds();
            bool initialized = false;

            // Falls back to a child search when the unit has no rig list.
            Rigidbody[] rigidbodies = unit.data.allRigs != null
                ? unit.data.allRigs.AllRigs
                : unit.GetComponentsInChildren<Rigidbody>();
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                // Rigidbodies under a Weapon are left out so held weapons do not widen or lengthen
                // the body.
                if (rigidbody == null || rigidbody.GetComponentInParent<Weapon>() != null)
                {
                    continue;
                }

                foreach (Collider collider in rigidbody.GetComponentsInChildren<Collider>())
                {
                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }

                    if (!initialized)
                    {
                        bounds = collider.bounds;
                        initialized = true;
                    }
                    else
                    {
                        bounds.Encapsulate(collider.bounds);
                    }
                }
            }

            // Size multiplier clamped to 0.5..3 scales every limit below.
            float scale = unit.unitBlueprint != null
                ? Mathf.Clamp(unit.unitBlueprint.sizeMultiplier, 0.5f, 3f)
                : 1f;

            if (!initialized)
            {
                // With no usable colliders, a default body is assumed: at scale 1, bottom 0.8
                // below the rig, 0.8 up and down, radius 0.45.
                shape = new BodyShape(
                    mainRigPosition.y - 0.8f * scale,
                    0.8f * scale,
                    0.8f * scale,
                    0.45f * scale);
                return true;
            }

            float actualBottomY;
            // Measured foot colliders take precedence over the bounds minimum, which can include
            // parts hanging lower than the feet.
            float bottomY = TryGetActualFootBottomY(unit, out actualBottomY)
                ? actualBottomY
                : bounds.min.y;
            float lowerExtent = Mathf.Clamp(
                mainRigPosition.y - bottomY,
                0.35f * scale,
                2.5f * scale);
            float upperExtent = Mathf.Clamp(
                bounds.max.y - mainRigPosition.y,
                0.35f * scale,
                2.5f * scale);
            // Radius is 72% of the larger horizontal half-extent, clamped: extents of 0.6 and 0.4
            // at scale 1 give 0.432.
            float radius = Mathf.Clamp(
                Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.72f,
                0.38f * scale,
                1.15f * scale);

            shape = new BodyShape(bottomY, lowerExtent, upperExtent, radius);
            return true;
        }

        /// <summary>
        /// Returns the lowest point of either foot, preferring collider bounds and falling back to
        /// the foot transforms; false only when neither foot exists.
        /// </summary>
        private static bool TryGetActualFootBottomY(Unit unit, out float bottomY)
        {
            bottomY = float.PositiveInfinity;
            if (unit?.data == null)
            {
                return false;
            }

            bool found = false;
            Transform[] feet = new Transform[] { unit.data.footLeft, unit.data.footRight };
            foreach (Transform foot in feet)
            {
                if (foot == null)
                {
                    continue;
                }

                Rigidbody footRigidbody = foot.GetComponent<Rigidbody>();
                // With a foot rigidbody, colliders under it are searched; otherwise colliders
                // under the foot transform.
                Collider[] colliders = footRigidbody != null
                    ? footRigidbody.GetComponentsInChildren<Collider>()
                    : foot.GetComponentsInChildren<Collider>();
                foreach (Collider collider in colliders)
                {
                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }

                    // Exclude colliders parented several levels below a unit foot when they
                    // belong to an attached child object rather than the foot rigidbody.
                    if (footRigidbody != null && collider.attachedRigidbody != footRigidbody)
                    {
                        continue;
                    }

                    bottomY = Mathf.Min(bottomY, collider.bounds.min.y);
                    found = true;
                }
            }

            if (found)
            {
                return true;
            }

            // Without foot colliders, fall back to a modest estimate below the
            // foot transform.
            float scale = unit.unitBlueprint != null
                ? Mathf.Clamp(unit.unitBlueprint.sizeMultiplier, 0.5f, 3f)
                : 1f;
            // Each foot transform counts 0.12 times the scale below its position: a foot at y 0.5
            // at scale 1 gives 0.38.
            foreach (Transform foot in feet)
            {
                if (foot != null)
                {
                    bottomY = Mathf.Min(bottomY, foot.position.y - 0.12f * scale);
                }
            }
            return !float.IsPositiveInfinity(bottomY);
        }

        private static bool IsUnitCollider(Collider collider)
        {
            // Any collider with a Unit among its parents counts, so the ground and wall checks
            // ignore the caster, the target and all other units.
            return collider != null && collider.GetComponentInParent<Unit>() != null;
        }

        private static bool IsLiveUnit(Unit unit)
        {
            // A unit is live only with data, a main rig, positive health and neither dead flag
            // set; every search and move relies on these.
            return unit != null && !unit.dead &&
                unit.data != null && !unit.data.Dead &&
                unit.data.mainRig != null && unit.data.health > 0f;
        }

        /// <summary>
        /// Records each rigidbody's kinematic and collision flags, then makes all of them kinematic
        /// with collisions off; RestoreRagdollAfterTeleport uses the returned list.
        /// </summary>
        private static List<RigidbodySnapshot> FreezeRagdollForTeleport(Unit unit)
        {
            List<RigidbodySnapshot> snapshots = new List<RigidbodySnapshot>();
            foreach (Rigidbody rigidbody in unit.transform.root.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rigidbody == null)
                {
                    continue;
                }

                snapshots.Add(new RigidbodySnapshot(
                    rigidbody,
                    rigidbody.isKinematic,
                    rigidbody.detectCollisions));

                // Velocities are cleared only on non-kinematic bodies, before they are switched to
                // kinematic.
                if (!rigidbody.isKinematic)
                {
                    rigidbody.velocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }

                rigidbody.detectCollisions = false;
                rigidbody.isKinematic = true;
            }

            return snapshots;
        }

        private static void MoveRagdollAsOne(Unit unit, Vector3 delta)
        {
            MoveRagdollAsOne(unit, delta, true);
        }

        /// <summary>
        /// Shifts every rigidbody under the root by delta and optionally turns the body around,
        /// then moves parts that follow rather than ride on a rigidbody.
        /// </summary>
        private static void MoveRagdollAsOne(Unit unit, Vector3 delta, bool rotateBodyChildren)
        {
            Rigidbody[] rigidbodies =
                unit.transform.root.GetComponentsInChildren<Rigidbody>(true);

            HashSet<Transform> movedTransforms = new HashSet<Transform>();
            foreach (Rigidbody rigidbody in rigidbodies)
            {
                if (rigidbody == null)
                {
                    continue;
                }

                // Moved bodies are recorded so their descendants are not moved a second time
                // below.
                rigidbody.position += delta;
                movedTransforms.Add(rigidbody.transform);
            }

            if (rotateBodyChildren && unit.data != null)
            {
                Transform dataTransform = unit.data.transform;
                // Each direct child of the data transform turns 180 degrees about its own up axis;
                // SnapFeetToGround passes false so the turn happens only once per teleport.
                for (int index = 0; index < dataTransform.childCount; index++)
                {
                    dataTransform.GetChild(index).Rotate(Vector3.up * 180f);
                }
            }

            // Body-following parts and weapons that are not under a moved rigidbody
            // would otherwise stay at the old position.
            PhysicsFollowBodyPart[] physicsFollowers =
                unit.transform.root.GetComponentsInChildren<PhysicsFollowBodyPart>(true);
            // Followers under a moved rigidbody already travelled with it and are skipped.
            foreach (PhysicsFollowBodyPart follower in physicsFollowers)
            {
                if (follower == null || HasMovedRigidbodyParent(follower.transform, movedTransforms))
                {
                    continue;
                }

                follower.transform.position += delta;
            }

            // Held weapons not parented under a moved rigidbody are shifted the same way.
            MoveNonRigidbodyWeapon(unit.WeaponHandler?.rightWeapon, delta, movedTransforms);
            MoveNonRigidbodyWeapon(unit.WeaponHandler?.leftWeapon, delta, movedTransforms);

            if (unit.data != null)
            {
                // Clears the stored velocity, sets lastPos to the new rig position, and shifts the
                // stored ground and centre-of-mass positions by the delta; centreOfMassWithoutY
                // moves only horizontally.
                unit.data.currentVelocity = Vector3.zero;
                unit.data.lastPos = unit.data.mainRig != null
                    ? unit.data.mainRig.position
                    : Vector3.zero;
                unit.data.groundPosition += delta;
                unit.data.groundMapPosition += delta;
                unit.data.centerOfMass += delta;
                unit.data.centerOfMassWithoutY += new Vector3(delta.x, 0f, delta.z);
            }

            // Pushes transform changes to the physics scene so the foot bounds read by
            // SnapFeetToGround reflect the new positions.
            Physics.SyncTransforms();
        }

        private static void SnapFeetToGround(Unit unit, float groundY)
        {
            // Synced first so the foot colliders' bounds are read at the moved pose.
            Physics.SyncTransforms();

            float actualBottomY;
            if (!TryGetActualFootBottomY(unit, out actualBottomY))
            {
                return;
            }

            float targetBottomY = groundY + LandingClearance;
            float correctionY = targetBottomY - actualBottomY;
            // Only a correction of at least 0.005 is applied: feet at 4.15 on ground at 4 give a
            // target of 4.08 and a move of -0.07.
            if (Mathf.Abs(correctionY) < 0.005f)
            {
                return;
            }

            // Move the complete frozen ragdoll.
            MoveRagdollAsOne(unit, Vector3.up * correctionY, false);
        }

        /// <summary>
        /// True when the transform or any of its parents was moved as a rigidbody.
        /// </summary>
        private static bool HasMovedRigidbodyParent(
            Transform transform,
            HashSet<Transform> movedTransforms)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (movedTransforms.Contains(current))
                {
                    return true;
                }
            }

            return false;
        }

        private static void MoveNonRigidbodyWeapon(
            Weapon weapon,
            Vector3 delta,
            HashSet<Transform> movedTransforms)
        {
            if (weapon == null || HasMovedRigidbodyParent(weapon.transform, movedTransforms))
            {
                return;
            }

            weapon.transform.position += delta;
        }

        /// <summary>
        /// Restores each snapshot's kinematic and collision flags, clearing velocities on bodies
        /// that become dynamic again; destroyed rigidbodies are skipped.
        /// </summary>
        private static void RestoreRagdollAfterTeleport(
            Unit unit,
            List<RigidbodySnapshot> snapshots)
        {
            foreach (RigidbodySnapshot snapshot in snapshots)
            {
                Rigidbody rigidbody = snapshot.Rigidbody;
                if (rigidbody == null)
                {
                    continue;
                }

                rigidbody.isKinematic = snapshot.WasKinematic;
                if (!snapshot.WasKinematic)
                {
                    rigidbody.velocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }

                rigidbody.detectCollisions = snapshot.DetectedCollisions;
            }

            // Resets the stored velocity and last position once more after the physics step the
            // bodies spent frozen.
            if (unit != null && unit.data != null && unit.data.mainRig != null)
            {
                unit.data.currentVelocity = Vector3.zero;
                unit.data.lastPos = unit.data.mainRig.position;
            }

            Physics.SyncTransforms();
        }

        /// <summary>
        /// World-space bottom Y of the body, distances from the main rig down to that bottom and up
        /// to the top, and the horizontal radius used by the overlap checks.
        /// </summary>
        private readonly struct BodyShape
        {
            internal readonly float BottomY;
            internal readonly float LowerExtent;
            internal readonly float UpperExtent;
            internal readonly float Radius;

            internal BodyShape(float bottomY, float lowerExtent, float upperExtent, float radius)
            {
                BottomY = bottomY;
                LowerExtent = lowerExtent;
                UpperExtent = upperExtent;
                Radius = radius;
            }
        }

        /// <summary>
        /// Pre-teleport kinematic and collision flags of one rigidbody, restored after the
        /// teleport.
        /// </summary>
        private readonly struct RigidbodySnapshot
        {
            internal readonly Rigidbody Rigidbody;
            internal readonly bool WasKinematic;
            internal readonly bool DetectedCollisions;

            internal RigidbodySnapshot(
                Rigidbody rigidbody,
                bool wasKinematic,
                bool detectedCollisions)
            {
                Rigidbody = rigidbody;
                WasKinematic = wasKinematic;
                DetectedCollisions = detectedCollisions;
            }
        }
    }
}
