/*
 * Wraps a setter for a damage-over-time value so the effect's RemoveAfterSeconds timer keeps the
 * same extra time past the effect's active span.
 */
using System;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponEffectTiming
    {
        internal static Action<float> Bind(DamageOverTimeEffect effect, Action<float> write)
        {
            var cleanup = effect.GetComponent<RemoveAfterSeconds>();
            if (cleanup == null)
                return write;
            // Example: seconds 5, effectTime 0.5, duration 4 gives span 2 and tail 3; if a write
            // makes duration 6, the timer becomes 3 + 3 = 6.
            double tail = Math.Max(0d, cleanup.seconds - effect.effectTime * effect.effectDuration);
            return value =>
            {
                write(value);
                double span = effect.effectTime * effect.effectDuration + tail;
                // Only non-negative spans that fit in a float are written back.
                if (cleanup != null && span >= 0d && span <= float.MaxValue)
                    cleanup.seconds = (float)span;
            };
        }
    }
}
