/*
 * Harmony prefixes leave a hidden, inactive placeholder at a part's old sibling position just
 * before a SetParent or GoToBodyPart component moves that part away from a parent lying under a
 * SpecialAbility. The other class finds the vanilla Landfall ability that carries
 * AssassinPoofEffect and caches it. Saved blueprints use it to swap the legacy combat-move ID for
 * the vanilla ID. It can also disable a native AssassinPoofEffect and attach a
 * ModAssassinPoofEffect copied from it, but only when PersonalOverrideEnabled allows this.
 */
using System;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    // Keeps a disabled placeholder at a part's old sibling index when the part is reparented
    // from somewhere inside a SpecialAbility.
    internal static class AbilityPartSlots
    {
        internal const string SlotName = "BetterTracingPartSlot";

        internal static void Hold(Transform part)
        {
            var slotParent = part != null ? part.parent : null;
            // The walk starts at the parent itself, so a parent that holds a SpecialAbility
            // counts.
            if (slotParent == null || !InsideAbility(slotParent)) return;
            // Hold runs in a prefix, before the move, so GetSiblingIndex still gives the part's
            // old index. Example: a part at index 2 gets a slot inserted at 2, and the part shifts
            // to 3 until it leaves.
            var slot = new GameObject(SlotName) { hideFlags = HideFlags.HideInHierarchy };
            slot.SetActive(false);
            slot.transform.SetParent(slotParent, false);
            slot.transform.SetSiblingIndex(part.GetSiblingIndex());
        }

        private static bool InsideAbility(Transform node)
        {
            for (; node != null; node = node.parent)
            {
                if (node.GetComponent<SpecialAbility>() != null) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(SetParent), "Doit")]
    internal static class AbilityPartSetParentPatch
    {
        private static void Prefix(SetParent __instance)
        {
            // Skipped when the target is already the parent, because the part would not leave its
            // slot.
            if (__instance.targetParent != __instance.transform.parent) AbilityPartSlots.Hold(__instance.transform);
        }
    }

    [HarmonyPatch(typeof(GoToBodyPart), "GoToPart")]
    internal static class AbilityPartBodyPatch
    {
        private static void Prefix(GoToBodyPart __instance, bool ___done)
        {
            // ___done is Harmony's access to the private done field, so a placeholder is only made
            // before the part has gone to its body part.
            if (!___done) AbilityPartSlots.Hold(__instance.transform);
        }
    }

    internal static class AssassinPoofCompatibility
    {
        internal static readonly DatabaseID LegacyAbilityId = new DatabaseID(-2, 1847012603);

        private static SpecialAbility s_nativeAbility;

        internal static bool PersonalOverrideEnabled => false;

        private static SpecialAbility ResolveNativeAbility(LandfallContentDatabase database = null)
        {
            // Only a found ability is cached, so a null result is looked up again on the next
            // call.
            if (s_nativeAbility != null) return s_nativeAbility;
            if (database == null) database = ContentDatabase.Instance()?.LandfallContentDatabase;
            if (database == null) return null;
            // Prefer Landfall's own Assassin; fall back to any vanilla SpecialAbility carrying the
            // component.
            s_nativeAbility = database.GetCombatMoves()
                .Where(move => move != null && move.GetComponent<AssassinPoofEffect>() != null)
                .Select(move => move.GetComponent<SpecialAbility>())
                .Where(ability => ability != null
                    && ability.Entity != null
                    && ability.Entity.GUID.m_modID == DatabaseID._LANDFALL_CONTENT)
                .OrderByDescending(ability => (ability.DisplayName ?? string.Empty)
                    .IndexOf("Assassin", StringComparison.OrdinalIgnoreCase) >= 0)
                .FirstOrDefault();
            // Only Landfall-content abilities are kept. Sorting on the bool puts names containing
            // "Assassin" first, and ties keep the database order.
            return s_nativeAbility;
        }

        internal static bool IsNativeAssassinPoof(AssassinPoofEffect effect)
        {
            var ownerAbility = effect != null ? effect.GetComponent<SpecialAbility>() : null;
            var nativeAbility = ownerAbility != null ? ResolveNativeAbility() : null;
            // Matching is by GUID, so any object carrying the same ability entity counts as
            // native.
            return ownerAbility?.Entity != null && nativeAbility?.Entity != null
                && ownerAbility.Entity.GUID == nativeAbility.Entity.GUID;
        }

        internal static bool TryAttachToSpawnedUnit(AssassinPoofEffect effect)
        {
            if (!PersonalOverrideEnabled || effect == null) return false;
            var unit = effect.transform.root.GetComponent<Unit>();
            if (unit == null || !IsNativeAssassinPoof(effect)) return false;
            // Inactive children are searched too, so each unit gets at most one mod effect.
            if (unit.GetComponentInChildren<ModAssassinPoofEffect>(true) == null)
            {
                effect.gameObject.AddComponent<ModAssassinPoofEffect>().CopyPresentationFrom(effect);
            }
            // Turning off automatic, stopping coroutines and disabling the component leave the
            // vanilla effect idle beside its copy.
            effect.automatic = false;
            effect.StopAllCoroutines();
            effect.enabled = false;
            return true;
        }

        internal static void MigrateLegacyAbility(SerializedUnitBlueprint data, LandfallContentDatabase database = null)
        {
            // Returns before any database lookup when no legacy ID is present.
            if (data?.m_combatMoves == null || !data.m_combatMoves.Contains(LegacyAbilityId)) return;
            var nativeAbility = ResolveNativeAbility(database);
            if (nativeAbility?.Entity == null)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not convert the old modded Assassin Poof: the vanilla ability is unavailable.");
                return;
            }
            ReplaceLegacyAbilityIds(data, nativeAbility.Entity.GUID);
        }

        internal static void ReplaceLegacyAbilityIds(SerializedUnitBlueprint data, DatabaseID nativeId)
        {
            // A default or unchanged target ID is ignored, so the array is never rewritten
            // uselessly.
            if (data?.m_combatMoves == null || nativeId.IsDefaultID() || nativeId == LegacyAbilityId) return;
            // Builds a new array, e.g. [A, legacy, legacy] becomes [A, N, N].
            data.m_combatMoves = data.m_combatMoves
                .Select(id => id == LegacyAbilityId ? nativeId : id)
                .ToArray();
        }
    }
}
