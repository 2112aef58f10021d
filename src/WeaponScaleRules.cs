/*
 * Scales an authored vector per axis by settings keyed prefix plus .x, .y or .z; the last matching
 * entry wins, and a missing value or one outside 0.01 to 1000 counts as 1.
 */
using System.Linq;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal static class WeaponScaleRules
{
    internal static Vector3 Apply(Vector3 authored, WeaponSlotSettings settings, string prefix)
    {
        return new Vector3(authored.x * Multiplier(settings, prefix + ".x"),
            authored.y * Multiplier(settings, prefix + ".y"),
            authored.z * Multiplier(settings, prefix + ".z"));
    }

    private static float Multiplier(WeaponSlotSettings settings, string key)
    {
        var value = settings?.values?.LastOrDefault(item => item?.key == key);
        return value != null && value.number >= 0.01f && value.number <= 1000.0f ? value.number : 1.0f;
    }
}
