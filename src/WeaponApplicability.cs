/*
 * Prunes a list of weapon parameter rows down to those that can affect the given projectile or
 * weapon. A Shot records which movement, physics, hit and targeting components the projectile
 * carries. Applies then checks each row against that profile by owner type and member name. A
 * RangeWeapon row that fails against the given projectile gets a second chance against the
 * weapon's own ObjectToSpawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponApplicability
    {
        /// <summary>
        /// All flags are set once in the constructor; a null projectile leaves every flag false, so
        /// each projectile-dependent member is then rejected.
        /// </summary>
        internal sealed class Shot
        {
            internal readonly GameObject Root;
            internal bool Moves, Steered, Rigid, Hits, Targeted, Speed;

            internal Shot(GameObject projectile)
            {
                Root = projectile;
                if (projectile == null)
                    return;
                // Passing true includes inactive children, so disabled parts of the prefab still
                // count.
                bool translates = projectile.GetComponentInChildren<MoveTransform>(true) != null;
                bool pushes = projectile.GetComponentInChildren<AddForce>(true) != null;
                Rigid = projectile.GetComponentInChildren<Rigidbody>(true) != null;
                Steered = projectile.GetComponentInChildren<Compensation>(true) != null;
                Hits = projectile.GetComponentInChildren<ProjectileHit>(true) != null;
                // Unlike the other checks, TargetableEffect is looked for on the root object only,
                // not on its children.
                Targeted = projectile.GetComponents<TargetableEffect>().Length > 0;
                // Any translation, force, rigidbody or steering counts as moving, but Speed is set
                // only by MoveTransform.
                Moves = translates || pushes || Rigid || Steered;
                Speed = translates;
            }
        }

        /// <summary>
        /// Edits the list in place. The dictionary lives for this one call, so each weapon's own
        /// projectile is profiled at most once however many of its rows appear.
        /// </summary>
        internal static void Filter(List<WeaponParameter> rows, GameObject projectile)
        {
            var shot = new Shot(projectile);
            var ownShots = new Dictionary<RangeWeapon, Shot>();
            rows.RemoveAll(row => !Applies(row, shot, ownShots));
        }

        /// <summary>
        /// Example: a RangeWeapon row "force" when the given projectile has no Rigidbody fails the
        /// first check. If the weapon's own ObjectToSpawn has a Rigidbody, the row is kept through
        /// the second check.
        /// </summary>
        internal static bool Applies(WeaponParameter row, Shot shot, Dictionary<RangeWeapon, Shot> ownShots = null)
        {
            if (row.Owner is RangeWeapon weapon)
            {
                if (RangeApplies(row.Member, weapon, shot))
                    return true;
                var ownProjectile = weapon.ObjectToSpawn;
                // Rechecking against the same projectile would only repeat the first answer, so
                // the row is dropped at once.
                if (ownProjectile == null || ownProjectile == shot.Root)
                    return false;
                // Without a cache, a fresh Shot is built on every call.
                if (ownShots == null)
                    return RangeApplies(row.Member, weapon, new Shot(ownProjectile));
                if (!ownShots.TryGetValue(weapon, out var ownShot))
                    ownShots[weapon] = ownShot = new Shot(ownProjectile);
                return RangeApplies(row.Member, weapon, ownShot);
            }
            if (row.Owner is RaycastTrail ray)
                return row.Member != "radius" || ray.useSphereCastOnUnits;
            if (row.Owner is AddForce push)
                return push.GetComponentInChildren<Rigidbody>(true) != null;
            // Rows with any other owner type are always kept.
            return true;
        }

        /// <summary>
        /// Member names must match exactly, and unknown names are kept. "parentToMe" is never kept.
        /// "fallTime" depends on the weapon's unitToSpawn, and the two recoil members depend on the
        /// weapon's own components, not on the shot.
        /// </summary>
        private static bool RangeApplies(string member, RangeWeapon weapon, Shot shot)
        {
            switch (member)
            {
                case "spread":
                case "shotDirection": return shot.Moves;
                case "projectileSpeedSpread": return shot.Speed;
                case "extraSpreadInMelee":
                case "extraCDInMelee": return shot.Steered;
                case "force": return shot.Rigid;
                case "parentToMe": return false;
                case "charge": return shot.Speed || shot.Hits;
                case "clampRange": return shot.Targeted;
                case "fallTime": return weapon.unitToSpawn != null;
                case "torsoRecoil": return weapon.GetComponent<Holdable>() != null;
                case "shootRecoil": return weapon.GetComponentInParent<Rigidbody>() != null;
                default: return true;
            }
        }
    }
}
