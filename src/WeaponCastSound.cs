/*
 * Chooses a substitute cast sound for a range weapon whose own sound path has no playable clip and
 * whose projectile root carries a TargetableEffect. It returns the first play-on-awake
 * PlaySoundEffect in the projectile hierarchy whose path resolves to a real clip in the
 * SoundPlayer's bank, or null.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponCastSound
    {
        internal static PlaySoundEffect Fallback(RangeWeapon weapon)
        {
            var projectile = weapon.ObjectToSpawn;
            if (projectile == null || projectile.GetComponent<TargetableEffect>() == null)
                return null;
            var bank = ServiceLocator.GetService<SoundPlayer>()?.soundBank;
            // Returns null when no bank is available, or when the weapon's own sound already has
            // clips and needs no substitute.
            if (bank?.Categories == null || HasClips(bank, weapon.SoundRef))
                return null;
            return projectile.GetComponentsInChildren<PlaySoundEffect>(true)
                .FirstOrDefault(sound => sound.PlayOnAwake && HasClips(bank, sound.SoundRef));
        }

        /// <summary>
        /// Expects paths of the form category/sound and checks them with ValidPath first. Every
        /// category with a matching name is searched and null entries are skipped. The result is
        /// true only if some variation holds at least one non-null clip.
        /// </summary>
        private static bool HasClips(SoundBank bank, string path)
        {
            if (!WeaponSoundNames.ValidPath(path))
                return false;
            var parts = path.Split('/');
            return bank.Categories.Where(category => category != null && category.categoryName == parts[0])
                .SelectMany(category => category.soundEffects ?? Array.Empty<SoundEffectInstance>())
                .Where(sound => sound != null && sound.soundRef == parts[1])
                .Any(sound => sound.clipTypes?.Any(variation => variation?.clips?.Any(clip => clip != null) == true) == true);
        }
    }
}
