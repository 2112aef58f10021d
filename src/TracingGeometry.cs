/*
 * Physics helpers for tracing units against level geometry. They provide a capsule penetration
 * test that reuses one shared hidden collider, a filter that accepts only environment colliders
 * and rejects units and carried items, a finiteness check for vectors, and a test of whether a
 * unit is simulated locally.
 */
using HarmonyLib;
using System;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    static class TracingGeometry
    {
        /// <summary>
        /// Created on first use and reused by every call; ReleaseQueryCollider destroys it, and the
        /// next call builds a new one.
        /// </summary>
        static CapsuleCollider s_queryCapsule;

        internal static bool CapsulePenetration(Vector3 ground, float radius, float height, Collider obstacle, out Vector3 direction, out float distance)
        {
            if (s_queryCapsule == null)
            {
                var owner = new GameObject("BetterTracing_OverlapQuery") { hideFlags = HideFlags.HideAndDontSave };
                // Hidden and kept across scene loads so it survives between queries; it is
                // disabled so it takes no part in collisions.
                UnityEngine.Object.DontDestroyOnLoad(owner);
                s_queryCapsule = owner.AddComponent<CapsuleCollider>();
                s_queryCapsule.enabled = false;
                // Direction 1 lines the capsule up with the Y axis.
                s_queryCapsule.direction = 1;
            }

            s_queryCapsule.radius = radius;
            s_queryCapsule.height = height;
            // The centre sits half the height plus 0.1 above ground, so the bottom clears the
            // ground by 0.1; a height of 2 puts the centre 1.1 up.
            return Physics.ComputePenetration(s_queryCapsule,
                ground + Vector3.up * (height * 0.5f + 0.1f), Quaternion.identity,
                obstacle, obstacle.transform.position, obstacle.transform.rotation,
                out direction, out distance);
        }

        internal static void ReleaseQueryCollider()
        {
            if (s_queryCapsule != null) UnityEngine.Object.Destroy(s_queryCapsule.gameObject);
            s_queryCapsule = null;
        }

        internal static bool IsEnvironment(Collider collider, Unit unit, Collider body = null)
        {
            // unit must be non-null for any collider that reaches the transform check.
            if (collider == null || !collider.enabled || collider.isTrigger
                || collider.GetComponentInParent<Unit>() != null
                || collider.transform.IsChildOf(unit.transform))
                return false;

            // Weapons and holdables that are currently held count as parts of a unit, not as
            // environment.
            if (collider.GetComponentInParent<Weapon>()?.connectedData != null
                || collider.GetComponentInParent<Holdable>()?.holderData != null)
                return false;

            // When a body is given, both the layer collision matrix and any per-pair ignore must
            // allow contact.
            return body == null || (!Physics.GetIgnoreLayerCollision(body.gameObject.layer, collider.gameObject.layer)
                && !Physics.GetIgnoreCollision(body, collider));
        }

        internal static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        internal static bool IsLocallyControlled(Unit unit)
        {
            // Besides remote, dead or inactive units, riders and units with a Mount component also
            // count as not locally controlled.
            return unit?.api != null && unit.api.Active && !unit.dead && unit.data != null
                && !unit.data.Dead && !unit.api.IsRemotelyControlled
                && !unit.IsRemotelyControlled && !unit.IsRider
                && unit.GetComponent<Mount>() == null;
        }
    }
}
