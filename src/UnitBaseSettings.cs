/*
 * Holds a base's stat values and colors, tagged with the base's mod and ID, and converts them to
 * and from parallel arrays for serialization. Clone is the one normalizer: it drops invalid
 * entries, caps counts and removes duplicate keys. From, Restore and Same all go through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tabs.PersistentHealth.Mod;

[Serializable]
public sealed class UnitBaseSettings
{
    public int version = 1;
    public int baseMod;
    public int baseId;
    public List<WeaponSettingValue> values = [];
    public List<BaseColorValue> colors = [];

    /// <summary>
    /// A null list counts as empty.
    /// </summary>
    internal bool HasValues => values?.Count > 0 || colors?.Count > 0;

    internal bool Matches(Landfall.TABS.DatabaseID id) => baseMod == id.m_modID && baseId == id.m_ID && baseId != 0;

    internal static bool Key(string key) => !string.IsNullOrEmpty(key) && key.Length <= 1024;

    internal UnitBaseSettings Clone()
    {
        return new UnitBaseSettings
        {
            baseMod = baseMod,
            baseId = baseId,
            values = (values ?? []).Where(value => value is not null && Key(value.key) && FormationMember.Finite(value.number))
                .Take(2048).GroupBy(value => value.key).Select(group => group.Last().Clone()).ToList(),
            colors = (colors ?? []).Where(value => value is not null && Key(value.key) && value.red >= 0 && value.red <= 0xFFFFFF && value.blue >= 0 && value.blue <= 0xFFFFFF)
                .Take(256).GroupBy(value => value.key).Select(group => group.Last().Clone()).ToList()
        };
    }

    internal bool Same(UnitBaseSettings other)
    {
        // A null other or a different base identity never matches; both sides are normalized, so
        // invalid or duplicate entries do not affect the result.
        if (other is null || baseMod != other.baseMod || baseId != other.baseId) return false;
        var left = Clone();
        var right = other.Clone();
        // Because Clone leaves keys unique, equal counts plus every left entry found on the right
        // give an order-insensitive match.
        return left.values.Count == right.values.Count && left.colors.Count == right.colors.Count
               && left.values.All(value => right.values.Any(candidate =>
                   candidate.key == value.key && candidate.number == value.number))
               && left.colors.All(value => right.colors.Any(candidate =>
                   candidate.key == value.key && candidate.red == value.red && candidate.blue == value.blue && candidate.team == value.team));
    }
}

[Serializable]
public sealed class SerializedUnitBaseSettings
{
    public int version = 1;
    public int baseMod;
    public int baseId;
    public string[] keys;
    public float[] numbers;
    public string[] colorKeys;
    public int[] red;
    public int[] blue;
    public bool[] team;

    internal static SerializedUnitBaseSettings From(UnitBaseSettings settings)
    {
        // Normalizing first keeps the arrays index-aligned and within the caps that Restore
        // accepts.
        var clone = settings.Clone();
        return new SerializedUnitBaseSettings
        {
            baseMod = clone.baseMod,
            baseId = clone.baseId,
            keys = clone.values.Select(value => value.key).ToArray(),
            numbers = clone.values.Select(value => value.number).ToArray(),
            colorKeys = clone.colors.Select(value => value.key).ToArray(),
            red = clone.colors.Select(value => value.red).ToArray(),
            blue = clone.colors.Select(value => value.blue).ToArray(),
            team = clone.colors.Select(value => value.team).ToArray()
        };
    }

    internal UnitBaseSettings Restore()
    {
        var result = new UnitBaseSettings { baseMod = baseMod, baseId = baseId };
        // An unknown version or base ID 0 yields settings that carry the identity but no entries.
        if (version != 1 || baseId == 0) return result;
        // Mismatched or oversized arrays drop that whole list. Values and colors are checked
        // separately, so one list can survive without the other.
        if (keys is { Length: <= 2048 } && numbers?.Length == keys.Length)
            for (var index = 0; index < keys.Length; ++index) result.values.Add(new WeaponSettingValue { key = keys[index], number = numbers[index] });
        if (colorKeys is { Length: <= 256 } && red?.Length == colorKeys.Length && blue?.Length == colorKeys.Length && team?.Length == colorKeys.Length)
            for (var index = 0; index < colorKeys.Length; ++index)
                result.colors.Add(new BaseColorValue
                {
                    key = colorKeys[index],
                    red = red[index],
                    blue = blue[index],
                    team = team[index]
                });
        // The final Clone filters out invalid keys, numbers and colors and removes duplicate keys.
        return result.Clone();
    }
}
