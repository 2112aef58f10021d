using System;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponVolleyRules
    {
        /// <summary>
        /// Makes each shot leave count projectiles together: the attack's projectiles and each
        /// batch grow count times. A batch of 0 (all at once) stays 0.
        /// </summary>
        internal static void Scale(int count, ref int numberOfObjects, ref int maxProjectilesPerFrane)
        {
            if (count <= 1) return;
            numberOfObjects = (int)Math.Min(int.MaxValue, (long)numberOfObjects * count);
            if (maxProjectilesPerFrane > 0)
                maxProjectilesPerFrane = (int)Math.Min(int.MaxValue, (long)maxProjectilesPerFrane * count);
        }

        /// <summary>
        /// The batch size of a stepped attack: one volley per step, at least one projectile.
        /// </summary>
        internal static int SteppedPerFrame(int volley)
        {
            return Math.Max(1, volley);
        }
    }
}
