/*
 * Finds the built-in Assassin Poof combat move in the Landfall content database and caches it in a
 * static field. MigrateLegacyAbility uses it to rewrite saved blueprints that still list the
 * legacy ability ID. TryAttachToSpawnedUnit uses it to replace a spawned unit's built-in poof
 * effect with the mod's own component, but only when the personal override is on.
 */
#nullable enable

using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using DMDM = DM.ContentDatabase;
using DMLandfall = DM.LandfallContentDatabase;

namespace Tabs.PersistentHealth.Mod;

internal static class AssassinPoofCompatibility
{
    /// <summary>
    /// This is the blueprint entry that MigrateLegacyAbility swaps for the built-in move's ID.
    /// </summary>
    internal static readonly DatabaseID LegacyAbilityId = new(-2, 1847012603);

    /// <summary>
    /// Stays null until a lookup finds a match, so lookups that find nothing are tried again on the
    /// next call.
    /// </summary>
    private static Landfall.TABS.UnitEditor.SpecialAbility? s_nativeAbility;

    /// <summary>
    /// This is constant false, so TryAttachToSpawnedUnit returns false without touching the effect.
    /// </summary>
    internal static bool PersonalOverrideEnabled => false;

    private static Landfall.TABS.UnitEditor.SpecialAbility? ResolveNativeAbility(DMLandfall? database = null)
    {
        if (s_nativeAbility != null)
            return s_nativeAbility;

        database ??= DMDM.Instance()?.LandfallContentDatabase;
        if (database == null)
            return null;

        // Candidates are moves carrying an AssassinPoofEffect whose SpecialAbility belongs to
        // Landfall content. Ordering by the descending bool puts names containing "Assassin"
        // first; after that, database order decides.
        s_nativeAbility = database.GetCombatMoves()
            .Where(move => move != null && move.GetComponent<AssassinPoofEffect>() != null)
            .Select(move => move.GetComponent<Landfall.TABS.UnitEditor.SpecialAbility>())
            .Where(ability => ability != null && ability.Entity != null && ability.Entity.GUID.m_modID == DatabaseID._LANDFALL_CONTENT)
            .OrderByDescending(ability => (ability.DisplayName ?? string.Empty).IndexOf("Assassin", System.StringComparison.OrdinalIgnoreCase) >= 0)
            .FirstOrDefault();
        return s_nativeAbility;
    }

    internal static bool IsNativeAssassinPoof(AssassinPoofEffect effect)
    {
        var ability = effect != null ? effect.GetComponent<Landfall.TABS.UnitEditor.SpecialAbility>() : null;
        var native = ability != null ? ResolveNativeAbility() : null;
        // Returns false if either side lacks an Entity or the database is unavailable.
        return ability?.Entity != null && native?.Entity != null && ability.Entity.GUID == native.Entity.GUID;
    }

    internal static bool TryAttachToSpawnedUnit(AssassinPoofEffect effect)
    {
        if (!PersonalOverrideEnabled || effect == null)
            return false;

        var root = effect.transform.root.gameObject;
        var unit = root.GetComponent<Unit>();
        if (unit == null || !IsNativeAssassinPoof(effect))
            return false;

        // The search includes inactive children, so repeated calls add only one mod component per
        // unit.
        if (unit.GetComponentInChildren<ModAssassinPoofEffect>(true) == null)
            effect.gameObject.AddComponent<ModAssassinPoofEffect>().CopyPresentationFrom(effect);

        // Turning off automatic, stopping coroutines and disabling the component keeps the
        // built-in effect from running alongside the mod one.
        effect.automatic = false;
        effect.StopAllCoroutines();
        effect.enabled = false;
        return true;
    }

    internal static void MigrateLegacyAbility(SerializedUnitBlueprint? data, DMLandfall? database = null)
    {
        if (data?.m_combatMoves == null || !data.m_combatMoves.Contains(LegacyAbilityId))
            return;

        var native = ResolveNativeAbility(database);
        if (native?.Entity == null)
        {
            BetterTracingPlugin.LogPluginWarning("Could not convert the old modded Assassin Poof: the vanilla ability is unavailable.");
            return;
        }

        ReplaceLegacyAbilityIds(data, native.Entity.GUID);
    }

    internal static void ReplaceLegacyAbilityIds(SerializedUnitBlueprint? data, DatabaseID nativeId)
    {
        // Example: with native ID N, {legacy, X} becomes {N, X}. If N was already listed, the
        // duplicate is kept.
        if (data?.m_combatMoves == null || nativeId.IsDefaultID() || nativeId == LegacyAbilityId)
            return;

        data.m_combatMoves = data.m_combatMoves
            .Select(id => id == LegacyAbilityId ? nativeId : id)
            .ToArray();
    }
}
