/*
 * Resolves a readable name for a unit base asset, and defines the record that pairs one base stat
 * field with its group and part labels. For looks up the asset's database ID and uses a fixed name
 * table only for native assets. Any other asset falls back to its cleaned, title-cased display
 * name.
 */
using System;
using System.Collections.Generic;

namespace Tabs.PersistentHealth.Mod;

internal static class UnitBaseNames
{
    /// <summary>
    /// Names for native bases, keyed by the ID part of a database ID and consulted only when the
    /// mod ID is -1.
    /// </summary>
    private static readonly Dictionary<int, string> Native = new()
    {
        [1760500345] = "Wobbler",
        [1288909650] = "Stiffy",
        [725035827] = "Halfling",
        [918509837] = "Ice Giant",
        [176831998] = "Minotaur",
        [162532997] = "Raptor",
        [991825326] = "Mammoth",
        [788570706] = "Wheelbarrow",
        [1245265591] = "Catapult",
        [2083794883] = "Ballista",
        [1507954364] = "Viking Boat",
        [1169567938] = "Dragon",
        [528370632] = "Hwacha",
        [1146934227] = "Horse",
        [544876659] = "Da Vinci Tank",
        [1932460658] = "Cannon",
        [1349624021] = "Spookypult",
        [759660666] = "Pinto Horse",
        [1685488572] = "Chariot",
        [1620026876] = "Tank",
        [1730302404] = "Elephant",
        [990538750] = "Torso",
        [1637012903] = "Raptor With Rider",
        [1186801386] = "Safe",
        [564713707] = "Broom",
        [1116741324] = "Upper Body",
        [802005042] = "Bomb Cannon",
        [1312544021] = "Large Horse",
        [1679270532] = "Gatling Gun",
        [1819508313] = "Blackbeard",
        [1377707370] = "Clam",
        [4885829] = "Snake",
        [1351590445] = "Crow",
        [2022032815] = "Vampire Bat",
        [1697585541] = "Chariot Horse",
        [1417331733] = "Demon",
        [301361418] = "Time Ninja"
    };

    internal static string For(UnityEngine.GameObject asset)
    {
        var id = UnitRiderCatalog.Id(asset);
        // Example: mod ID -1 with ID 176831998 yields Minotaur; a modded asset, or a native one
        // missing from the table, gets DisplayName of its name, trimmed and title-cased with the
        // invariant culture.
        return id.m_modID == -1 && Native.TryGetValue(id.m_ID, out var name)
            ? name
            : System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(UnitRiderCatalog.DisplayName(asset?.name).Trim());
    }
}

/// <summary>
/// One scanned stat: its group and part labels plus the WeaponParameter that reads, writes and
/// bounds its value.
/// </summary>
internal sealed class BaseParameter
{
    internal string Group;
    internal string Part;
    internal WeaponParameter Field;
}
