/*
 * Shared geometry helpers for the tracing and avoidance code: capsule penetration against one
 * collider, a filter for which colliders count as environment, a finiteness check for vectors, and
 * a test for whether local AI drives a unit.
 */
using System;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod {
    internal static class TracingGeometry {
        /// <summary>
        /// Lazily created hidden capsule whose shape serves every penetration query; radius and
        /// height are rewritten on each call.
        /// </summary>
        private static CapsuleCollider s_queryCapsule;

        /// <summary>
        /// Places the capsule upright with its center height/2 + 0.1 above the ground point, so its
        /// bottom sits 0.1 above ground. The direction output is the offset that separates the
        /// capsule from the obstacle.
        /// </summary>
        internal static bool CapsulePenetration(Vector3 ground, float radius, float height, Collider obstacle, out Vector3 direction, out float distance) {
            if (s_queryCapsule == null) {
                GameObject host = new GameObject("BetterTracing_OverlapQuery") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(host);
                s_queryCapsule = host.AddComponent<CapsuleCollider>();
                s_queryCapsule.enabled = false;
                s_queryCapsule.direction = 1;
            }

            s_queryCapsule.radius = radius;
            s_queryCapsule.height = height;
            return Physics.ComputePenetration(
                s_queryCapsule,
                ground + Vector3.up * (height * 0.5f + 0.1f),
                Quaternion.identity,
                obstacle,
                obstacle.transform.position,
                obstacle.transform.rotation,
                out direction,
                out distance
            );
        }

        /// <summary>
        /// Destroys the query object; the next CapsulePenetration call recreates it.
        /// </summary>
        internal static void ReleaseQueryCollider() {
            if (s_queryCapsule != null) {
                UnityEngine.Object.Destroy(s_queryCapsule.gameObject);
            }

            s_queryCapsule = null;
        }

        /// <summary>
        /// Excludes disabled or trigger colliders, parts of any unit or children of this unit,
        /// weapons or holdables currently held, and, when a body is given, colliders that layer or
        /// pair settings make it ignore.
        /// </summary>
        internal static bool IsEnvironment(Collider collider, Unit unit, Collider body = null) {
            if (collider == null
                || !collider.enabled
                || collider.isTrigger
                || collider.GetComponentInParent<Unit>() != null
                || collider.transform.IsChildOf(unit.transform)) {
                return false;
            }

            Weapon weapon = collider.GetComponentInParent<Weapon>();
            if (weapon?.connectedData != null) {
                return false;
            }

            Holdable holdable = collider.GetComponentInParent<Holdable>();
            if (holdable?.holderData != null) {
                return false;
            }
            return body == null
                || !Physics.GetIgnoreLayerCollision(body.gameObject.layer, collider.gameObject.layer)
                && !Physics.GetIgnoreCollision(body, collider);
        }

        internal static bool IsFinite(Vector3 value) {
            return !float.IsNaN(value.x)
                && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y)
                && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z)
                && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// True for an active, living unit that neither its API nor the unit marks as remotely
        /// controlled, that isn't a rider, and that has no Mount component.
        /// </summary>
        internal static bool IsLocallyControlled(Unit unit) {
            return unit?.api != null
                && unit.api.Active
                && !unit.dead
                && unit.data != null
                && !unit.data.Dead
                && !unit.api.IsRemotelyControlled
                && !unit.IsRemotelyControlled
                && !unit.IsRider
                && unit.GetComponent<Mount>() == null;
        }
    }
}
