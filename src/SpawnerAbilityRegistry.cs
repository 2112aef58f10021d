/*
 * Registers a runtime-built Spawner special ability by writing a prefab into two private
 * dictionaries found by reflection: the content database's combat moves and the asset loader's
 * non-streamable assets. An entry already under the same ID is reused and only has its editor
 * visibility reset, so repeated calls create no duplicates. Otherwise a native ability is picked
 * as the source of icon and tags. The new prefab gets a SpecialAbility with a fresh DatabaseEntity
 * and a SpawnerAbilityBehaviour and is kept across scene loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal static class SpawnerAbilityRegistry
{
    /// <summary>
    /// Matches by entity GUID only, so any item carrying AbilityId counts, whether or not it is the
    /// prefab built here.
    /// </summary>
    internal static bool IsSpawner(CharacterItem item)
    {
        return item != null && item.Entity != null && item.Entity.GUID == AbilityId;
    }

    internal static readonly DatabaseID AbilityId = new DatabaseID(-2, 1_847_012_604);
    internal const string DisplayName = "Spawner";
    // Keep the runtime item discoverable by other asset consumers while leaving the Unit Creator entry hidden.
    internal const bool CreatorVisible = false;
    /// <summary>
    /// Private fields are looked up by name; a missing field leaves null here, and the ?. calls
    /// below then skip the write instead of throwing.
    /// </summary>
    private static readonly FieldInfo CharacterItemEntityField = AccessTools.Field(typeof(CharacterItem), "m_entity");
    private static readonly FieldInfo CharacterItemShowInEditorField = AccessTools.Field(typeof(CharacterItem), "m_showInEditor");
    private static readonly FieldInfo CharacterItemUnitBaseRestrictionsField = AccessTools.Field(
        typeof(CharacterItem), "m_unitBasesRestriction");
    private static readonly FieldInfo CombatMovesField = AccessTools.Field(typeof(DM.LandfallContentDatabase), "m_combatMoves");
    private static readonly FieldInfo NonStreamableAssetsField = AccessTools.Field(typeof(DM.AssetLoader), "m_nonStreamableAssets");
    private static readonly FieldInfo SpriteField = AccessTools.Field(typeof(DatabaseEntity), "m_spriteIcon");
    private static GameObject s_prefab;
    /// <summary>
    /// Set by the first waiting warning and cleared on each successful registration, so the warning
    /// appears once per run of failed attempts.
    /// </summary>
    private static bool s_loggedMissingDatabase;

    internal static bool EnsureRegistered()
    {
        try
        {
            // A missing database, loader or dictionary returns false with no changes, and a later
            // call repeats the whole lookup.
            DM.ContentDatabase dm = DM.ContentDatabase.Instance();
            if (dm?.LandfallContentDatabase == null || dm.AssetLoader == null)
            {
                LogMissingDatabaseOnce();
                return false;
            }

            System.Collections.Generic.Dictionary<DatabaseID, GameObject> combatMoves =
                CombatMovesField?.GetValue(dm.LandfallContentDatabase)
                    as System.Collections.Generic.Dictionary<DatabaseID, GameObject>;
            System.Collections.Generic.Dictionary<DatabaseID, UnityEngine.Object> nonStreamableAssets =
                NonStreamableAssetsField?.GetValue(dm.AssetLoader)
                    as System.Collections.Generic.Dictionary<DatabaseID, UnityEngine.Object>;
            if (combatMoves == null || nonStreamableAssets == null) { LogMissingDatabaseOnce(); return false; }
            // The ID is already present, so that prefab is adopted and also written into the asset
            // loader, covering the case where only the combat moves held it.
            if (combatMoves.TryGetValue(AbilityId, out GameObject existing) && existing != null)
            {
                s_prefab = existing;
                nonStreamableAssets[AbilityId] = existing;
                // Repair the registered instance as well as every future construction path.
                ConfigureEditorVisibility(existing.GetComponent<SpecialAbility>());
                s_loggedMissingDatabase = false;
                return true;
            }

            // Descending order on booleans puts true first. Abilities with any UnitSpawner among
            // their children rank first, then those whose display name contains "spawn" or
            // "present" in any case; ties keep enumeration order.
            SpecialAbility source = dm.LandfallContentDatabase.GetCombatMoves()
                .Where(move => move != null)
                .Select(move => move.GetComponent<SpecialAbility>())
                .Where(ability => ability != null)
                .OrderByDescending(ability => ability.GetComponentsInChildren<UnitSpawner>(true).Length != 0)
                .ThenByDescending(ability => ability.DisplayName.IndexOf("spawn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ability.DisplayName.IndexOf("present", StringComparison.OrdinalIgnoreCase) >= 0)
                .FirstOrDefault();
            if (source == null)
            {
                BetterTracingPlugin.LogPluginWarning("Could not register (MOD ONLY) Spawner because no native ability icon source was available.");
                return false;
            }

            GameObject prefab = new GameObject("MOD_ONLY_Spawner_Ability");
            // Places the holder object far below the scene and hides it from the hierarchy view.
            prefab.transform.position = new Vector3(0f, -10_000f, 0f);
            prefab.hideFlags = HideFlags.HideInHierarchy;
            SpecialAbility ability = prefab.AddComponent<SpecialAbility>();
            DatabaseEntity entity = new DatabaseEntity(WorkshopContentType.Ability) { Name = DisplayName, GUID = AbilityId };
            DatabaseEntity sourceEntity = source.Entity;
            // Icon only.
            string iconPath = sourceEntity?.GetSpriteIconPath();
            // Prefers the source's sprite path; without one, the source's private sprite is copied
            // directly, which may be null.
            if (!string.IsNullOrEmpty(iconPath)) entity.SetSpriteIconPath(iconPath);
            else if (sourceEntity != null) entity.SetSpriteIcon(SpriteField?.GetValue(sourceEntity) as Sprite);
            CharacterItemEntityField?.SetValue(ability, entity);
            CharacterItemUnitBaseRestrictionsField?.SetValue(ability, CharacterItem.UnitBaseRestrictions.Mage);
            // A new list copies the source tags, so later edits to either list do not affect the
            // other.
            ability.tags = source.tags != null ? new List<CharacterItem.Tag>(source.tags) : new List<CharacterItem.Tag>();
            ConfigureEditorVisibility(ability);
            prefab.AddComponent<SpawnerAbilityBehaviour>();

            // Keeps the prefab alive across scene loads, so both dictionary entries keep pointing
            // at a live object.
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            combatMoves[AbilityId] = prefab;
            nonStreamableAssets[AbilityId] = prefab;
            s_prefab = prefab;
            s_loggedMissingDatabase = false;
            BetterTracingPlugin.LogPluginInfo("Registered (MOD ONLY) Spawner runtime with its Unit Creator entry hidden.");
            return true;
        }
        catch (Exception exception)
        {
            // Any exception during registration is logged with its type and message and reported
            // as failure.
            BetterTracingPlugin.LogPluginWarning("Could not register (MOD ONLY) Spawner: " + exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    private static void ConfigureEditorVisibility(SpecialAbility ability)
    {
        if (ability != null) CharacterItemShowInEditorField?.SetValue(ability, CreatorVisible);
    }

    private static void LogMissingDatabaseOnce()
    {
        if (s_loggedMissingDatabase) return;
        s_loggedMissingDatabase = true;
        BetterTracingPlugin.LogPluginWarning("Spawner registration is waiting for the TABS content database.");
    }
}
