using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    // Keeps a unit mounted on a car from fighting the car's physics: while
    // seated, collisions between the rider and the car, and between riders
    // of the same car, are ignored, the seat joint is attached to the car's
    // chassis and the rider's rigidbodies get more solver iterations.
    // Everything is undone when the rider leaves or is disabled.
    internal sealed class CarRiderPhysics : MonoBehaviour
    {
        private static readonly HashSet<CarRiderPhysics> Riders = new HashSet<CarRiderPhysics>();
        private readonly List<Pair> _pairs = new List<Pair>();
        private readonly List<ConfigurableJoint> _joints = new List<ConfigurableJoint>();
        private readonly List<Solver> _solvers = new List<Solver>();
        private sealed class Pair { internal Collider First, Second; internal CarRiderPhysics Other; internal bool HasOther; }
        private sealed class Solver { internal Rigidbody Rig; internal int Iterations, Velocity; }
        private Mount _mount;
        private Collider[] _colliders;
        private bool _released;
        internal CarBodySupport Car { get; private set; }
        /// <summary>
        /// Only acts when the mounted-on unit has a car base and the mount is actually seated.
        /// </summary>
        internal static void Bind(Mount mount)
        {
            CarBodySupport body = CarBodySupport.Ensure(mount?.OtherData?.unit);
            if (body == null || !mount.IsMounted) return;
            CarRiderPhysics rider = mount.GetComponent<CarRiderPhysics>() ??
                mount.gameObject.AddComponent<CarRiderPhysics>();
            // Release marks the rider released, so the flag is cleared afterwards to make
            // FixedUpdate keep watching the new mount.
            rider.Release(); // Drop links left from an earlier mount first.
            rider._released = false;
            rider._mount = mount;
            rider.Car = body;
            rider._colliders = mount.GetComponentsInChildren<Collider>(true);
            Collider[] bodyColliders = body.GetComponentsInChildren<Collider>(true);
            // Ignore collisions between the rider and the car's own
            // colliders; restored when the rider is released.
            foreach (Collider riderCollider in rider._colliders)
                foreach (Collider bodyCollider in bodyColliders)
                    if (bodyCollider.GetComponentInParent<Unit>() == body.Unit)
                        rider.Ignore(riderCollider, bodyCollider, null);
            // Riders of the same car ignore each other while both are seated.
            foreach (CarRiderPhysics other in Riders)
            {
                if (other.Car != body || other._mount == null || !other._mount.IsMounted) continue;
                foreach (Collider a in rider._colliders)
                foreach (Collider b in other._colliders)
                    rider.Ignore(a, b, other);
            }
            // Raise the solver iterations of the rider's own rigidbodies
            // while seated.
            foreach (Rigidbody limb in mount.GetComponentsInChildren<Rigidbody>(true))
            {
                // Only the rider's own limbs are changed, not nested units under the mount.
                if (limb.GetComponentInParent<Unit>() != mount.GetComponent<Unit>()) continue;
                rider._solvers.Add(new Solver { Rig = limb, Iterations = limb.solverIterations, Velocity = limb.solverVelocityIterations });
                // Raises the values to at least 12 and 4 but never lowers them; the originals are
                // stored for Release.
                limb.solverIterations = Mathf.Max(limb.solverIterations, 12);
                limb.solverVelocityIterations = Mathf.Max(limb.solverVelocityIterations, 4);
            }
            Riders.Add(rider);
        }
        private void Ignore(Collider first, Collider second, CarRiderPhysics other)
        {
            // Pairs already ignored are not recorded, so Release never re-enables a collision that
            // something else turned off.
            if (first == null || second == null || first == second || Physics.GetIgnoreCollision(first, second)) return;
            Physics.IgnoreCollision(first, second, true);
            _pairs.Add(new Pair { First = first, Second = second, Other = other, HasOther = other != null });
        }
        internal static CarRiderPhysics For(Rigidbody rider, Rigidbody vehicle)
        {
            CarRiderPhysics physics = rider != null ? rider.GetComponentInParent<CarRiderPhysics>() : null;
            // Matches only while this rider is seated and the joint's other body belongs to the
            // same car; otherwise the seat joint is left alone.
            return physics != null && !physics._released && physics._mount != null &&
                   physics._mount.IsMounted && physics.Car != null && vehicle != null &&
                   vehicle.GetComponentInParent<Unit>() == physics.Car.Unit ? physics : null;
        }
        internal void Track(ConfigurableJoint joint)
        {
            if (joint == null) return;
            // The rider already ignores the car's colliders; disabling joint collision keeps the
            // joint from reintroducing contact.
            joint.enableCollision = false;
            _joints.Add(joint);
        }
        private void FixedUpdate()
        {
            if (_released) return;
            if (_mount == null || !_mount.IsMounted || Car == null || !Car.isActiveAndEnabled)
            { Release(); return; }
            for (int i = _pairs.Count - 1; i >= 0; i--)
            {
                Pair pair = _pairs[i];
                // Pairs with another rider are restored once that rider is released or destroyed.
                // The car pairs stay until this rider releases.
                if (!pair.HasOther || (pair.Other != null && !pair.Other._released)) continue;
                Restore(pair); _pairs.RemoveAt(i);
            }
        }
        private static void Restore(Pair pair)
        {
            if (pair.First != null && pair.Second != null) Physics.IgnoreCollision(pair.First, pair.Second, false);
        }
        private void Release()
        {
            _released = true;
            Riders.Remove(this);
            foreach (Pair pair in _pairs) Restore(pair);
            _pairs.Clear();
            foreach (ConfigurableJoint joint in _joints) if (joint != null) Destroy(joint);
            _joints.Clear();
            foreach (Solver solver in _solvers)
            {
                if (solver.Rig == null) continue;
                // An original value is restored only if the current value still equals what Bind
                // set, so later changes by other code are kept.
                if (solver.Rig.solverIterations == Mathf.Max(solver.Iterations, 12)) solver.Rig.solverIterations = solver.Iterations;
                if (solver.Rig.solverVelocityIterations == Mathf.Max(solver.Velocity, 4)) solver.Rig.solverVelocityIterations = solver.Velocity;
            }
            _solvers.Clear();
        }
        private void OnDisable() => Release();
        private void OnDestroy() => Release();
    }

    // Bind the rider physics once a unit has mounted: a car's rider gets CarRiderPhysics, a rider
    // of any other unit its seated collisions.
    [HarmonyPatch(typeof(Mount), "EnterMount")]
    internal static class CarRiderMountedPatch
    {
        private static void Postfix(Mount __instance)
        {
            CarRiderPhysics.Bind(__instance);
            SeatedRiderCollision.Bind(__instance);
        }
    }

    // Attach a car rider's seat joint to the car's chassis and track the
    // joint so it is removed when the rider is released.
    [HarmonyPatch(typeof(JointActions), "AttachJoint", new[] { typeof(Rigidbody), typeof(Rigidbody), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(float) })]
    internal static class CarRiderSeatJointPatch
    {
        private static void Prefix(Rigidbody __0, ref Rigidbody __1, out CarRiderPhysics __state)
        {
            // The state carries the rider into the postfix so the created joint can be tracked;
            // null means the call is not a car seat.
            __state = CarRiderPhysics.For(__0, __1);
            // The seat is reattached to the car's main rigidbody instead of the body passed in.
            if (__state?.Car.Chassis != null) __1 = __state.Car.Chassis;
        }
        private static void Postfix(CarRiderPhysics __state, ConfigurableJoint __result) => __state?.Track(__result);
    }
}
