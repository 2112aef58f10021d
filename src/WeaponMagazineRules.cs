using System.Collections.Generic;
using System.Linq;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// On a weapon that fires one shot per cooldown, a magazine above 1 fires its shots quickly and
    /// the old cooldown becomes the reload; going back to one shot turns the reload into the
    /// cooldown again.
    /// </summary>
    internal static class WeaponMagazineRules
    {
        private const string Member = "magSize";
        /// <summary>
        /// Seconds between a magazine's shots.
        /// </summary>
        private const float ShotInterval = 0.1f;

        internal static bool IsMagazine(string key) => key != null && key.EndsWith("/" + Member, System.StringComparison.Ordinal);

        /// <summary>
        /// The key up to and including the last '/', shared by the weapon's other members.
        /// </summary>
        internal static string Prefix(string magazineKey) => magazineKey.Substring(0, magazineKey.LastIndexOf('/') + 1);

        /// <summary>
        /// Changes the draft's cooldown and reload and returns the keys it changed. A weapon whose
        /// own magazine is above 1, or whose cooldown is already that quick, is left alone.
        /// </summary>
        internal static ICollection<string> Apply(WeaponSlotSettings draft, Dictionary<string, WeaponSettingValue> defaults,
            string magazineKey, float magazine)
        {
            var changed = new List<string>();
            if (draft?.values == null || defaults == null || !IsMagazine(magazineKey)) return changed;
            string prefix = Prefix(magazineKey), cooldownKey = prefix + "internalCooldown", reloadKey = prefix + "reloadTime";
            if (!defaults.TryGetValue(magazineKey, out var ownMagazine) || ownMagazine.number > 1 ||
                !defaults.TryGetValue(cooldownKey, out var ownCooldown) || !defaults.TryGetValue(reloadKey, out var ownReload))
                return changed;
            float cooldown = Chosen(draft, cooldownKey, ownCooldown), reload = Chosen(draft, reloadKey, ownReload);
            if (magazine > 1 && cooldown > ShotInterval)
            {
                Set(draft, ownReload, reloadKey, cooldown, changed);
                Set(draft, ownCooldown, cooldownKey, ShotInterval, changed);
            }
            else if (magazine <= 1 && cooldown <= ShotInterval && ownCooldown.number > ShotInterval)
            {
                Set(draft, ownCooldown, cooldownKey, reload, changed);
                Set(draft, ownReload, reloadKey, ownReload.number, changed);
            }
            return changed;
        }

        private static float Chosen(WeaponSlotSettings draft, string key, WeaponSettingValue baseline)
            => draft.values.LastOrDefault(value => value?.key == key)?.number ?? baseline.number;

        /// <summary>
        /// Like the editor's own changes: a value equal to the default drops the override.
        /// </summary>
        private static void Set(WeaponSlotSettings draft, WeaponSettingValue baseline, string key, float number, List<string> changed)
        {
            var before = Chosen(draft, key, baseline);
            draft.values.RemoveAll(value => value?.key == key);
            if (number != baseline.number) draft.values.Add(new WeaponSettingValue { key = key, number = number });
            if (number != before) changed.Add(key);
        }
    }
}
