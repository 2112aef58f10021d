using System;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponBurstRules
    {
        /// <summary>
        /// An attack that would fire all its projectiles at once (0 per frame) is stepped when a
        /// timing row is set for it, so the delay between shots applies.
        /// </summary>
        internal static bool NeedsStepping(Func<string, bool> hasKey, string prefix, int maxProjectilesPerFrane, int numberOfObjects)
        {
            return maxProjectilesPerFrane <= 0 && numberOfObjects > 1 && (hasKey(prefix + "delayPerSpawn") ||
                hasKey(prefix + "useRandomDelay") || hasKey(prefix + "minRandom") || hasKey(prefix + "maxRandom"));
        }
    }
}
