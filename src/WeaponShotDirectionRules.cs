using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponShotDirectionRules
    {
        /// <summary>
        /// The Shot direction row's choices, indexed by mode; mode 0 keeps the weapon's own aim.
        /// </summary>
        internal static readonly string[] Names = { "Weapon default", "Straight up", "Level toward target", "Unit facing" };

        /// <summary>
        /// The direction a shot leaves in for a mode, or null to keep its aim (mode 0, or a
        /// direction without length).
        /// </summary>
        internal static Vector3? Direction(int mode, Vector3 toTarget, Vector3 facing)
        {
            if (mode == 1) return Vector3.up;
            if (mode == 2) toTarget.y = 0f;
            Vector3 direction = mode == 2 ? toTarget : mode == 3 ? facing : Vector3.zero;
            return direction.sqrMagnitude > 1e-6f ? direction.normalized : (Vector3?)null;
        }
    }
}
