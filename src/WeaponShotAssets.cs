using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponShotAssets
    {
        /// <summary>
        /// The shot a weapon fires: the chosen projectile, or else the projectile its RangeWeapon
        /// spawns by default.
        /// </summary>
        internal static GameObject Resolve(GameObject weapon, GameObject projectile)
        {
            if (projectile != null || weapon == null) return projectile;
            var range = weapon.GetComponentInChildren<RangeWeapon>(true);
            return range != null ? range.ObjectToSpawn : null;
        }
    }
}
