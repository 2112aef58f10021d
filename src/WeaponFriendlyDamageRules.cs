using System.Linq;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponFriendlyDamageRules
    {
        /// <summary>
        /// Reads the allied-damage settings saved for the collision weapon at key: "Ignore allies"
        /// gives 0, otherwise "Friendly damage multiplier" is used. False when neither is set.
        /// </summary>
        internal static bool TryMultiplier(WeaponSlotSettings settings, string key, out float multiplier)
        {
            multiplier = 1f;
            var ignore = settings?.values?.LastOrDefault(value => value?.key == key + "/ignoreTeamMates");
            var scale = settings?.values?.LastOrDefault(value => value?.key == key + "/teamDamage");
            if (ignore != null && ignore.number != 0f) { multiplier = 0f; return true; }
            if (scale == null || !FormationMember.Finite(scale.number) || scale.number < 0f) return false;
            multiplier = scale.number;
            return true;
        }

        internal static float Scale(float damage, bool friendly, float multiplier)
        {
            return friendly ? damage * multiplier : damage;
        }
    }
}
