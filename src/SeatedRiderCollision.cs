/*
 * Turns off physics collisions between a mounted rider's colliders and its vehicle's colliders,
 * and those of other riders already on the same vehicle, recording every pair it disables so each
 * can be turned back on. Bind sets up the component on the mount, Seated starts a settle
 * countdown, and FixedUpdate then reviews pairs, re-enabling those that stop overlapping. Release,
 * OnDisable, OnDestroy, or losing the mount or a live rider or vehicle all end in Reset, which
 * restores every recorded pair. The static Active set links instances so cross-rider pairs are
 * dropped when either side resets. A Mount.Fall postfix clears RiderSeatAlignment.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Tabs.PersistentHealth.Mod {
    internal sealed class SeatedRiderCollision : MonoBehaviour
    {
        /// <summary>
        /// Fixed ticks after Seated before the first full review.
        /// </summary>
        private const int SettleTicks = 36;
        /// <summary>
        /// Fixed ticks between later partial reviews.
        /// </summary>
        private const int ReviewTicks = 12;
        /// <summary>
        /// Most pairs checked in one partial review.
        /// </summary>
        private const int ReviewBudget = 64;
        /// <summary>
        /// Consecutive non-overlapping partial reviews a pair needs before its collision is
        /// restored.
        /// </summary>
        private const int ClearReviews = 2;
        /// <summary>
        /// One disabled collider pair; Passenger is set when Other belongs to another rider, and
        /// Clear counts consecutive reviews without overlap.
        /// </summary>
        private sealed class Pair {
            internal Collider Rider;
            internal Collider Other;
            internal SeatedRiderCollision Passenger;
            internal bool HasPassenger;
            internal int Clear;
        }
        /// <summary>
        /// Every bound instance not yet reset; used to find co-riders on the same vehicle and to
        /// purge pairs that point at a reset one.
        /// </summary>
        private static readonly HashSet<SeatedRiderCollision> Active =
            new HashSet<SeatedRiderCollision>();
        private readonly List<Pair> _pairs = new List<Pair>();
        /// <summary>
        /// -1 means no reviews; a positive value counts down to the full review; 0 means periodic
        /// reviews are running.
        /// </summary>
        private int _settle = -1;
        private int _sinceReview;
        private int _cursor;
        /// <summary>
        /// Starts true so an unbound component does nothing in FixedUpdate; Bind clears it and
        /// Reset sets it again.
        /// </summary>
        private bool _released = true;
        private Mount _mount;
        private Unit _rider;
        private Unit _vehicle;
        private Collider[] _colliders;
        /// <summary>
        /// Returns without binding when either unit is missing, the rider is remotely controlled,
        /// or the vehicle is a car base; an existing component is reused after Reset restores its
        /// earlier pairs.
        /// </summary>
        internal static void Bind(Mount mount) {
            Unit rider = mount.GetComponent<Unit>();
            Unit vehicle = mount.OtherData?.unit;
            if (rider == null
                || vehicle == null
                || rider.IsRemotelyControlled
                || rider.api?.IsRemotelyControlled == true
                || CarBodySupport.IsCarBase(vehicle.unitBlueprint?.UnitBase))
                return;
            SeatedRiderCollision state =
                mount.GetComponent<SeatedRiderCollision>()
                ?? mount.gameObject.AddComponent<SeatedRiderCollision>();
            state.Reset();
            state._mount = mount;
            state._rider = rider;
            state._vehicle = vehicle;
            state._released = false;
            // Keeps only colliders whose nearest Unit is the rider itself, inactive ones included,
            // so colliders of nested units are left alone.
            state._colliders = rider.GetComponentsInChildren<Collider>(true)
                .Where(collider => collider.GetComponentInParent<Unit>() == rider)
                .ToArray();
            Collider[] vehicleColliders = vehicle.GetComponentsInChildren<Collider>(true)
                .Where(collider => collider.GetComponentInParent<Unit>() == vehicle)
                .ToArray();
            foreach (Collider collider in state._colliders)
            {
                foreach (Collider other in vehicleColliders)
                    state.Ignore(collider, other, null);
            }
            // New arrivals cannot see mounts already pending removal, so replacement
            // time needs one explicit cross-ignore for each surviving rider.
            foreach (SeatedRiderCollision other in Active)
            {
                if (other._vehicle != vehicle
                    || other._mount == null
                    || !other._mount.IsMounted)
                    continue;
                foreach (Collider collider in state._colliders)
                {
                    foreach (Collider riderCollider in other._colliders)
                        state.Ignore(collider, riderCollider, other);
                }
            }
            // Reset removed this instance from Active, so the loop above never paired it with
            // itself.
            Active.Add(state);
        }
        /// <summary>
        /// Skips pairs already ignored, so only collisions this instance turned off are recorded
        /// and later turned back on.
        /// </summary>
        private void Ignore(Collider rider, Collider other, SeatedRiderCollision passenger)
        {
            if (rider == null
                || other == null
                || rider == other
                || Physics.GetIgnoreCollision(rider, other))
                return;
            Physics.IgnoreCollision(rider, other, true);
            _pairs.Add(new Pair
            {
                Rider = rider,
                Other = other,
                Passenger = passenger,
                HasPassenger = passenger != null
            });
        }
        /// <summary>
        /// Skips colliders that have since been destroyed.
        /// </summary>
        private static void Restore(Pair pair)
        {
            if (pair.Rider != null && pair.Other != null)
                Physics.IgnoreCollision(pair.Rider, pair.Other, false);
        }
        /// <summary>
        /// Only a bound instance starts the countdown; calling again restarts it at 36.
        /// </summary>
        internal static void Seated(Mount mount)
        {
            SeatedRiderCollision state = mount != null
                ? mount.GetComponent<SeatedRiderCollision>()
                : null;
            if (state != null && !state._released)
                state._settle = SettleTicks;
        }
        internal static void Release(Mount mount)
        {
            SeatedRiderCollision state = mount != null
                ? mount.GetComponent<SeatedRiderCollision>()
                : null;
            if (state != null)
                state.Reset();
        }
        private void FixedUpdate()
        {
            // Fall emits FellOff before removing data and fences collisions from
            // that emission immediately; never restore after the mounted path ends.
            if (_released)
                return;
            if (_mount == null
                || !_mount.IsMounted
                || _rider == null
                || _rider.dead
                || _rider.data?.Dead != false
                || _vehicle == null
                || _vehicle.dead
                || _vehicle.data?.Dead != false)
            {
                Reset();
                return;
            }

            // A replacement disappears instantly while the bystander keeps
            // colliding with its displaced body until the next native review.
            for (int index = _pairs.Count - 1; index >= 0; index--)
            {
                Pair pair = _pairs[index];
                if (pair.HasPassenger
                    && (pair.Passenger == null || pair.Passenger._released))
                {
                    Restore(pair);
                    _pairs.RemoveAt(index);
                }
            }

            if (_settle < 0)
                return;
            // Example: Seated sets 36; on the 36th tick the count reaches 0 and one review checks
            // every pair and restores any not overlapping at once; after that every 12th tick
            // checks up to 64 pairs, each needing two clear reviews in a row.
            if (_settle > 0)
            {
                if (--_settle == 0)
                {
                    _sinceReview = 0;
                    Review(int.MaxValue, 1);
                }
                return;
            }
            if (++_sinceReview < ReviewTicks)
                return;
            _sinceReview = 0;
            Review(ReviewBudget, ClearReviews);
        }
        private void Review(int budget, int clearReviews)
        {
            int count = _pairs.Count;
            if (count == 0)
                return;
            // Round-robin from _cursor: with 100 pairs and cursor 0, a budget of 64 checks 0 to 63
            // and leaves the cursor at 64, and the next review checks 64 to 99 then 0 to 27.
            // int.MaxValue caps to count, checking each pair once.
            int budgetedReviews = Math.Min(budget, count);
            var clear = new List<Pair>();
            for (int step = 0; step < budgetedReviews; step++)
            {
                Pair pair = _pairs[(_cursor + step) % count];
                // Any overlap resets the clear streak, so the pair must start counting again.
                if (RiderContact.Overlaps(pair.Rider, pair.Other))
                    pair.Clear = 0;
                else if (++pair.Clear >= clearReviews)
                    clear.Add(pair);
            }
            _cursor = (_cursor + budgetedReviews) % count;

            // Removal waits until after the loop so indices stay valid while reviewing.
            foreach (Pair pair in clear)
            {
                Restore(pair);
                _pairs.Remove(pair);
            }
        }
        /// <summary>
        /// Leaves Active first, then strips other riders' pairs whose Passenger is this instance,
        /// then restores its own pairs; a second call finds nothing left to restore.
        /// </summary>
        private void Reset()
        {
            _released = true;
            _settle = -1;
            Active.Remove(this);
            // A passenger may release before the rider sees it; never leave other
            // riders attached to this mount's collider identity.
            foreach (SeatedRiderCollision state in Active)
            {
                for (int index = state._pairs.Count - 1; index >= 0; index--)
                {
                    if (state._pairs[index].HasPassenger
                        && state._pairs[index].Passenger == this)
                    {
                        Restore(state._pairs[index]);
                        state._pairs.RemoveAt(index);
                    }
                }
            }
            foreach (Pair pair in _pairs)
                Restore(pair);
            _pairs.Clear();
        }
        /// <summary>
        /// Restores collisions when the component or its object is disabled or destroyed.
        /// </summary>
        private void OnDisable() { Reset(); }
        private void OnDestroy() { Reset(); }
    }
    /// <summary>
    /// Clears RiderSeatAlignment for the mount after Fall runs.
    /// </summary>
    [HarmonyPatch(typeof(Mount), "Fall")]
    internal static class SeatedRiderDismountPatch {
        private static void Postfix(Mount __instance) {
            RiderSeatAlignment.Clear(__instance);
        }
    }
}
