using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class RiderContact
    {
        /// <summary>
        /// True while the two colliders' shapes penetrate; a destroyed collider never overlaps.
        /// </summary>
        internal static bool Overlaps(Collider rider, Collider other)
        {
            return rider != null && other != null && Physics.ComputePenetration(
                rider, rider.transform.position, rider.transform.rotation,
                other, other.transform.position, other.transform.rotation, out _, out _);
        }
    }
}
