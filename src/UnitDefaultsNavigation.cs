/*
 * Compares unit bodies and copies turning settings between blueprints. Curves are duplicated, so a
 * target never shares a curve object with its source.
 */
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal static class UnitDefaultsNavigation
{
    /// <summary>
    /// Copies keys and wrap modes into a new curve; null stays null.
    /// </summary>
    internal static AnimationCurve CopyCurve(AnimationCurve curve)
        => curve == null ? null
            : new AnimationCurve(curve.keys) { preWrapMode = curve.preWrapMode, postWrapMode = curve.postWrapMode };

    /// <summary>
    /// Bodies match when they are the same object, or when both carry a Unit whose entity GUID is
    /// equal and not the default value.
    /// </summary>
    internal static bool SameBody(UnitBlueprint source, UnitBlueprint target)
    {
        if (source?.UnitBase == null || target?.UnitBase == null) return false;
        if (source.UnitBase == target.UnitBase) return true;
        var sourceEntity = source.UnitBase.GetComponent<Unit>()?.Entity;
        var targetEntity = target.UnitBase.GetComponent<Unit>()?.Entity;
        return sourceEntity != null && targetEntity != null &&
            sourceEntity.GUID != default(DatabaseID) && sourceEntity.GUID == targetEntity.GUID;
    }

    internal static void MergeTurning(UnitBlueprint source, UnitBlueprint target, bool hasTurnControl)
    {
        // Without a turn control the target takes every turning value from the source. With one,
        // turnSpeed is kept, turningData is cleared and only the curve is copied.
        if (!hasTurnControl)
        {
            target.turningData = source.turningData;
            target.turnSpeed = source.turnSpeed;
            target.turnSpeedCurve = CopyCurve(source.turnSpeedCurve);
            return;
        }
        target.turningData = null;
        target.turnSpeedCurve = CopyCurve(source.TurnSpeedCurve);
    }

    internal static void Repair(UnitBlueprint target, UnitBlueprint source)
    {
        if (!SameBody(source, target)) return;
        // A target that already has curve keys, or a source without any, is left unchanged.
        if (target.TurnSpeedCurve?.length > 0 || source.TurnSpeedCurve == null || source.TurnSpeedCurve.length == 0) return;
        target.turnSpeedCurve = CopyCurve(source.TurnSpeedCurve);
        // The source's turningData is kept only when the two turn speeds agree.
        if (target.turnSpeed == source.turnSpeed && source.turningData != null)
            target.turningData = source.turningData;
    }
}
