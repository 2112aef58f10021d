using System;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponColorRules
    {
        /// <summary>
        /// Transparent, particle and additive materials, and those without a _Color, are not
        /// tinted.
        /// </summary>
        internal static bool CanTint(string shaderName, int renderQueue, bool hasColorProperty)
        {
            return hasColorProperty && shaderName != null && renderQueue < 2500
                && shaderName.IndexOf("particle", StringComparison.OrdinalIgnoreCase) < 0
                && shaderName.IndexOf("additive", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// A negative palette is the authored material, so it never counts as a change.
        /// </summary>
        internal static bool Changed(int palette, bool team, int authoredPalette, bool authoredTeam)
        {
            return palette >= 0 && (palette != authoredPalette || team != authoredTeam);
        }
    }
}
