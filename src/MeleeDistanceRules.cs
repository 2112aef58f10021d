/*
 * Pure rules for melee-distance units: recognising the marker movement, clamping attack ranges,
 * and deciding whether a unit may hold position to attack.
 */
using System;

namespace Tabs.PersistentHealth.Mod
{
    internal static class MeleeDistanceRules
    {
        internal const float PreferredDistance = 1.2f;

        internal const float AttackAllowance = .3f;

        internal static bool IsMarker(object movement)
        {
            // Also matches by full type name, so a marker whose Type object differs but has the
            // same full name still counts; null gives false.
            return movement is MeleeDistanceMovement ||
                movement?.GetType().FullName == typeof(MeleeDistanceMovement).FullName;
        }

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static float AttackRange(float native, float? right, float? left)
        {
            // Negative or NaN inputs fall back to 0.1, while infinity is kept. Example: native
            // 0.05, right 2, left null gives max(0.1, 0.05) = 0.1, then max(0.1, 2) = 2.
            float range = !float.IsNaN(native) && native >= 0 ? Math.Max(.1f, native) : .1f;
            if (right.HasValue && !float.IsNaN(right.Value) && right.Value >= 0)
                range = Math.Max(range, right.Value);
            if (left.HasValue && !float.IsNaN(left.Value) && left.Value >= 0)
                range = Math.Max(range, left.Value);
            return range;
        }

        internal static bool CanHold(bool canAttack, bool canSee, bool meleeDistance,
            float targetDistance, float preferred)
        {
            // Units without melee distance need only attack and sight. With preferred 1.2, a
            // target at 0.8 passes (0.8 + 0.3 = 1.1) and one at 1.0 fails (1.3).
            return canAttack && canSee &&
                (!meleeDistance || (Finite(targetDistance) && Finite(preferred) &&
                    targetDistance + AttackAllowance <= preferred));
        }
    }
}
