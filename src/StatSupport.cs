/*
 * Adds Arm Movement and Balance stats to the Unit Creator and keeps them in sync with unit
 * blueprints. Prefixes on the UI manager's Start and the editor manager's Awake append the stat
 * wrappers and the Melee distance movement type to the manager's arrays. The SetStats postfix
 * writes the stat values into the blueprint. The LoadUnit prefix and postfix bracket a load with a
 * static flag and then read the values back from the loaded blueprint. Stat cell patches pass
 * formatting and editing to UnitBehaviourStatsPage. Balance also goes through an extended save
 * object by reflection: a thread-static slot holds it between capture and write, and restore reads
 * the last parsable value back.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitEditorUIManager), "Start")]
    [HarmonyAfter("prinolin.staycombatfix")]
    static class UnitEditorUiManagerArmMovementStartPatch
    {
        /// <summary>
        /// The UI may start before the manager's Awake patch has run, so the manager is looked up
        /// and injected here too; injection is idempotent.
        /// </summary>
        static void Prefix()
        {
            UnitCreatorArmMovementStatSupport
                .EnsureStatsInjectedFromUi();
            UnitCreatorMeleeDistanceMovementSupport
                .EnsureMovementTypeInjectedFromUi();
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "Awake")]
    [HarmonyAfter("prinolin.staycombatfix")]
    static class UnitEditorManagerArmMovementAwakePatch
    {
        /// <summary>
        /// Injecting in an Awake prefix puts the extra stats and movement type in place before the
        /// manager's own Awake uses those arrays.
        /// </summary>
        static void Prefix(UnitEditorManager __instance)
        {
            UnitCreatorArmMovementStatSupport
                .EnsureStatsInjected(__instance);
            UnitCreatorMeleeDistanceMovementSupport
                .EnsureMovementTypeInjected(__instance);
        }
    }

    /// <summary>
    /// Writes the Creator-only Arm Movement and Balance stats into the
    /// blueprint.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "SetStats", new Type[] {
        typeof(UnitBlueprint)
    })]
    static class UnitEditorManagerArmMovementSetStatsPatch
    {
        // This runs after SetStats has filled the blueprint, so the normalized values written here
        // override whatever it set.
        static void Postfix(UnitEditorManager __instance,
            UnitBlueprint blueprint)
        {
            UnitCreatorArmMovementStatSupport
                .WriteArmMovementToBlueprint(__instance, blueprint);
        }
    }

    /// <summary>
    /// Marks a Creator load in progress and restores the additional stats
    /// from the loaded blueprint afterwards.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit", new Type[] {
        typeof(UnitBlueprint)
    })]
    static class UnitEditorManagerArmMovementLoadUnitPatch
    {
        // Setting the flag and injecting the stats before LoadUnit runs lets
        // PreserveArmMovementWhileSwitchingBase act during the load.
        static void Prefix(UnitEditorManager __instance)
        {
            UnitCreatorArmMovementStatSupport
                .BeginLoading(__instance);
        }

        static void Postfix(UnitEditorManager __instance,
            UnitBlueprint blueprint)
        {
            UnitCreatorArmMovementStatSupport
                .FinishLoading(__instance, blueprint);
        }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), "Init")]
    static class BehaviourStatsCellPatch
    {
        static void Postfix(UnitEditorStatCell __instance,
            UnitEditorManager.StatsWrapper stat)
        {
            UnitBehaviourStatsPage.FormatCell(__instance, stat);
        }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), "UpdateValue")]
    static class BehaviourStatsValuePatch
    {
        /// <summary>
        /// The cell's stat is read from its private field on every update, because UpdateValue does
        /// not receive it as a parameter.
        /// </summary>
        static void Postfix(UnitEditorStatCell __instance)
        {
            UnitBehaviourStatsPage.FormatCell(__instance,
                AccessTools.Field(typeof(UnitEditorStatCell), "stat")
                    .GetValue(__instance) as UnitEditorManager.StatsWrapper);
        }
    }

    [HarmonyPatch(typeof(UnitEditorStatCell), "OnEdit")]
    static class BehaviourStatsEditPatch
    {
        /// <summary>
        /// When Edit returns false, the stock OnEdit is skipped.
        /// </summary>
        static bool Prefix(UnitEditorStatCell __instance, string newValue)
        {
            return UnitBehaviourStatsPage.Edit(__instance, newValue);
        }
    }

    internal static class UnitCreatorArmMovementStatSupport
    {
        /// <summary>
        /// These are custom UnitStat values cast from integers; the injected wrappers, the value
        /// lookups and the cell configuration all key on them.
        /// </summary>
        internal static readonly UnitEditorManager.StatsWrapper
            .UnitStat ArmMovementStat =
                (UnitEditorManager.StatsWrapper.UnitStat)10;
        internal static readonly UnitEditorManager.StatsWrapper
            .UnitStat BalanceStat =
                (UnitEditorManager.StatsWrapper.UnitStat)11;

        private static readonly FieldInfo LoadedUnitField =
            AccessTools.Field(typeof(UnitEditorManager), "loadedUnit");
        private const string ArmMovementName = "Arm Movement";
        private const string ArmMovementDescription =
            "HOW FAR THE UNIT'S ARMS CAN ROTATE AT THEIR JOINTS.";
        private const string BalanceName = "Balance";
        private const string BalanceDescription =
            "HOW WELL THE UNIT CAN KEEP ITS BALANCE.";
        /// <summary>
        /// RestoreBalanceFromExtendedSave accepts any name ending in ".BalanceMultiplier", and this
        /// key matches.
        /// </summary>
        private const string BalanceSaveKey =
            "BetterTracing.BalanceMultiplier";
        /// <summary>
        /// Both stats range from 0.1 to 100 with a default of 1; the normalizers clamp to the same
        /// bounds.
        /// </summary>
        private const float MinimumArmMovement = 0.1f;
        private const float MaximumArmMovement = 100f;
        private const float MinimumBalance = 0.1f;
        private const float MaximumBalance = 100f;

        /// <summary>
        /// This flag is true only between the LoadUnit prefix and postfix, and it is shared by all
        /// managers.
        /// </summary>
        private static bool _isLoadingUnit;
        /// <summary>
        /// Set by CaptureSerializedBalance and consumed by AddBalanceToExtendedSave on the same
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static float? _pendingSerializedBalance;

        /// <summary>
        /// Appends each of the two stats only if it is missing, so repeated calls from Start, Awake
        /// and loading add nothing twice; null entries in Stats are tolerated.
        /// </summary>
        internal static void EnsureStatsInjected(UnitEditorManager manager)
        {
            if (manager?.Stats == null) return;

            StandaloneCreatorStats.Ensure(manager);
            List<UnitEditorManager.StatsWrapper> stats = manager.Stats.ToList();
            if (!stats.Any(stat => stat != null && stat.unitStat ==
                ArmMovementStat))
            {
                stats.Add(new UnitEditorManager.StatsWrapper
                {
                    name = ArmMovementName,
                    description = ArmMovementDescription,
                    unitStat = ArmMovementStat,
                    defaultValue = 1f,
                    minValue = MinimumArmMovement,
                    maxValue = MaximumArmMovement,
                    statsMode = UnitEditorManager.StatMode.TypeStat
                });
            }
            if (!stats.Any(stat => stat != null && stat.unitStat ==
                BalanceStat))
            {
                stats.Add(new UnitEditorManager.StatsWrapper
                {
                    name = BalanceName,
                    description = BalanceDescription,
                    unitStat = BalanceStat,
                    defaultValue = 1f,
                    minValue = MinimumBalance,
                    maxValue = MaximumBalance,
                    statsMode = UnitEditorManager.StatMode.TypeStat
                });
            }
            // Stats is reassigned even when nothing was added, replacing the array with a copy of
            // the same contents.
            manager.Stats = stats.ToArray();
        }

        internal static void EnsureStatsInjectedFromUi()
        {
            UnitEditorManager manager =
                UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            if (manager != null) EnsureStatsInjected(manager);
        }

        internal static void WriteArmMovementToBlueprint(
            UnitEditorManager manager, UnitBlueprint blueprint)
        {
            if (manager == null || blueprint == null) return;
            // Values are normalized on the way out as well: 0 becomes 1, 250 becomes 100 and 0.05
            // becomes 0.1.
            blueprint.ArmLimitMultiplier = NormalizeArmMovement(
                manager.GetStatValue(ArmMovementStat));
            blueprint.balanceMultiplier = NormalizeBalance(
                manager.GetStatValue(BalanceStat));
            StandaloneCreatorStats.Write(manager, blueprint);
        }

        internal static void BeginLoading(UnitEditorManager manager)
        {
            _isLoadingUnit = true;
            EnsureStatsInjected(manager);
        }

        internal static void FinishLoading(UnitEditorManager manager,
            UnitBlueprint blueprint)
        {
            // The finally block clears the loading flag even if syncing or the UI refresh throws.
            try
            {
                SyncAdditionalStatsFromBlueprint(manager, blueprint);
                manager?.UIManager?.UpdateStatUI();
            }
            finally
            {
                _isLoadingUnit = false;
            }
        }

        internal static void PreserveArmMovementWhileSwitchingBase(
            UnitEditorManager manager)
        {
            // Outside a load this does nothing; during one, it reapplies the stat values of the
            // blueprint held in the private loadedUnit field.
            if (!_isLoadingUnit || manager == null) return;
            SyncAdditionalStatsFromBlueprint(
                manager, LoadedUnitField?.GetValue(manager) as UnitBlueprint);
        }

        internal static void ConfigureArmMovementCell(
            UnitEditorStatCell cell, UnitEditorManager.StatsWrapper stat)
        {
            // StandaloneCreatorStats.Label gets the first chance at the cell, and this method
            // stops if it returns true.
            if (cell != null && stat != null &&
                StandaloneCreatorStats.Label(cell, stat)) return;
            if (cell == null || stat == null || (stat.unitStat !=
                ArmMovementStat && stat.unitStat != BalanceStat)) return;

            bool isArmMovement = stat.unitStat == ArmMovementStat;
            // The bounds are reset on the shared wrapper each time a cell is configured, so later
            // edits are clamped to 0.1 to 100.
            stat.minValue = isArmMovement ?
                MinimumArmMovement : MinimumBalance;
            stat.maxValue = isArmMovement ?
                MaximumArmMovement : MaximumBalance;
            if (cell.m_NameText != null)
            {
                if (cell.m_NameText.Text != null)
                    cell.m_NameText.Text.richText = true;
                // Localization is turned off and the plain English name is placed in LocaleID.
                cell.m_NameText.Localized = false;
                cell.m_NameText.LocaleID = isArmMovement ?
                    ArmMovementName : BalanceName;
            }
            if (cell.m_DescriptionText != null)
            {
                cell.m_DescriptionText.Localized = false;
                cell.m_DescriptionText.LocaleID = isArmMovement ?
                    ArmMovementDescription : BalanceDescription;
            }
        }

        /// <summary>
        /// Remembers the balance of the blueprint being serialized so it can
        /// be added to the extended save.
        /// </summary>
        internal static void CaptureSerializedBalance(
            UnitBlueprint blueprint)
        {
            // A null blueprint clears the pending value, so a stale balance is not written for it.
            _pendingSerializedBalance = blueprint == null ?
                (float?)null : NormalizeBalance(blueprint.balanceMultiplier);
        }

        internal static void AddBalanceToExtendedSave(object serializedUnit)
        {
            // Only an object with exactly this runtime type name receives the value; on a mismatch
            // the pending value stays set.
            if (!_pendingSerializedBalance.HasValue ||
                serializedUnit == null ||
                serializedUnit.GetType().FullName !=
                    "StayCombatFix.UnitMarker.ExtraSerializedUnit")
                return;
            try
            {
                MethodInfo add = AccessTools.Method(
                    serializedUnit.GetType(), "AddData",
                    new Type[] { typeof(string), typeof(string) });
                // AddData is invoked only if a (string, string) overload exists, and the "R"
                // format writes the value so it parses back exactly, for example 1.5 as "1.5".
                add?.Invoke(serializedUnit, new object[] {
                    BalanceSaveKey,
                    _pendingSerializedBalance.Value.ToString(
                        "R", CultureInfo.InvariantCulture)
                });
            }
            finally { _pendingSerializedBalance = null; }
        }

        internal static void RestoreBalanceFromExtendedSave(
            SerializedUnitBlueprint serializedUnit, UnitBlueprint blueprint)
        {
            // The method does nothing when the serialized unit already has modern standalone data
            // or is not the extended type.
            if (serializedUnit == null || blueprint == null ||
                StandaloneUnitData.HasModern(serializedUnit) ||
                serializedUnit.GetType().FullName !=
                    "StayCombatFix.UnitMarker.ExtraSerializedUnit")
                return;

            FieldInfo namesField = AccessTools.Field(
                serializedUnit.GetType(), "extraFieldNames");
            FieldInfo valuesField = AccessTools.Field(
                serializedUnit.GetType(), "extraFieldValues");
            // Names and values are parallel lists; only indexes present in both are read.
            if (namesField?.GetValue(serializedUnit) is IList<string> names &&
                valuesField?.GetValue(serializedUnit) is IList<string> values)
            {
                // The last parsable pair wins.
                for (int index = Math.Min(names.Count, values.Count) - 1;
                    index >= 0; index--)
                {
                    if (names[index] == null ||
                        !names[index].EndsWith(
                            ".BalanceMultiplier", StringComparison.Ordinal))
                        continue;
                    float balance;
                    if (float.TryParse(values[index], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out balance))
                    {
                        blueprint.balanceMultiplier =
                            NormalizeBalance(balance);
                        break;
                    }
                }
            }
        }

        internal static void MigrateLegacyMovementTypeNames(
            SerializedUnitBlueprint serializedUnit)
        {
            // Each stored movement type name is rewritten in place through
            // ExtraStatsCompatibility.MovementTypeName.
            if (serializedUnit?.m_movementTypes == null) return;
            for (int index = 0; index < serializedUnit.m_movementTypes.Length;
                index++)
            {
                serializedUnit.m_movementTypes[index] =
                    ExtraStatsCompatibility.MovementTypeName(
                        serializedUnit.m_movementTypes[index]);
            }
        }

        private static void SyncAdditionalStatsFromBlueprint(
            UnitEditorManager manager, UnitBlueprint blueprint)
        {
            if (manager == null || blueprint == null) return;
            // The stats must exist before SetStatValue, so injection is repeated here.
            EnsureStatsInjected(manager);
            manager.SetStatValue(ArmMovementStat, NormalizeArmMovement(
                blueprint.ArmLimitMultiplier));
            manager.SetStatValue(BalanceStat, NormalizeBalance(
                blueprint.balanceMultiplier));
            StandaloneCreatorStats.Load(manager, blueprint);
        }

        private static float NormalizeArmMovement(float armMovement)
        {
            // NaN, infinities, zero and negative values fall back to the default 1; other values
            // are clamped to the range.
            return float.IsNaN(armMovement) || float.IsInfinity(armMovement) ||
                armMovement <= 0f ? 1f : Mathf.Clamp(
                    armMovement, MinimumArmMovement, MaximumArmMovement);
        }

        private static float NormalizeBalance(float balance)
        {
            return float.IsNaN(balance) || float.IsInfinity(balance) ||
                balance <= 0f ? 1f : Mathf.Clamp(
                    balance, MinimumBalance, MaximumBalance);
        }
    }
}
