/*
 * Lets a blueprint's formation data override a unit's offset inside its placement square. A
 * postfix on the PlacementSquare getter rewrites the square's private m_offset through reflection
 * when customPlacement is on. A brush prefix and finalizer store the blueprint being placed in a
 * thread-static slot, so the unit that the brush acts on takes its formation from that blueprint.
 * Position reports the offset that applies, in meters, with no vertical part.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitFormationPlacement
    {
        /// <summary>
        /// If the field is not found, this is null; NativeSquare then returns the default square,
        /// and Apply leaves the square unchanged.
        /// </summary>
        private static readonly FieldInfo SquareField =
            AccessTools.Field(typeof(Unit), "m_placementSquare");

        private static readonly FieldInfo OffsetField =
            AccessTools.Field(typeof(PlacementSquare), "m_offset");

        /// <summary>
        /// Holds a value only while a brush's PrimaryActionOnObject call runs; ThreadStatic gives
        /// each thread its own copy.
        /// </summary>
        [ThreadStatic] internal static UnitBlueprint CursorBlueprint;

        internal static PlacementSquare NativeSquare(Unit unit)
        {
            return unit != null && SquareField != null
                ? (PlacementSquare)SquareField.GetValue(unit) : default(PlacementSquare);
        }

        internal static Vector3 Position(UnitFormation formation, Unit unit)
        {
            if (formation == null || !formation.customPlacement)
            {
                PlacementSquare square = NativeSquare(unit);
                return new Vector3(square.Offset.x, 0f, square.Offset.z);
            }
            return new Vector3(formation.placementRight, 0f, formation.placementForward);
        }

        internal static void Apply(Unit unit, ref PlacementSquare square)
        {
            if (unit == null || OffsetField == null) return;
            // The unit is matched to the brush blueprint when its game object is that blueprint's
            // UnitBase. It then takes formation data from that blueprint and is treated as
            // unscaled.
            bool cursor = CursorBlueprint != null && CursorBlueprint.UnitBase == unit.gameObject;
            UnitFormation formation = UnitFormationData.Get(cursor ? CursorBlueprint : unit.unitBlueprint);
            if (formation == null || !formation.customPlacement) return;
            Vector3 offset = square.Offset;
            Vector3 scale = cursor ? Vector3.one : unit.transform.lossyScale;
            // Meters are divided by world scale so the scaled offset lands at the requested
            // distance: placementRight 2 at lossyScale.x 2 stores 1.
            offset.x = LocalOffset(formation.placementRight, scale.x);
            offset.z = LocalOffset(formation.placementForward, scale.z);
            // The square is boxed so SetValue writes into the boxed copy, which is then unboxed
            // back into the caller's ref.
            object boxed = square; OffsetField.SetValue(boxed, offset); square = (PlacementSquare)boxed;
        }

        private static float LocalOffset(float meters, float scale)
        {
            // A non-finite scale or one near zero leaves the meters unchanged rather than dividing
            // by it.
            return !FormationMember.Finite(scale) || Mathf.Abs(scale) <= .00001f ? meters : meters / scale;
        }
    }

    [HarmonyPatch(typeof(Unit), "get_PlacementSquare")]
    internal static class FormationPlacementSquarePatch
    {
        private static void Postfix(Unit __instance, ref PlacementSquare __result)
        {
            UnitFormationPlacement.Apply(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(BrushBehaviourBase), "PrimaryActionOnObject")]
    internal static class FormationPlacementCursorPatch
    {
        internal static void Prefix(BrushBehaviourBase __instance, out UnitBlueprint __state)
        {
            // The previous value is kept in __state so the Finalizer, which Harmony runs even if
            // the original throws, restores it.
            __state = UnitFormationPlacement.CursorBlueprint;
            UnitFormationPlacement.CursorBlueprint = __instance.UnitPlacementBrush?.UnitToSpawn;
        }

        internal static void Finalizer(UnitBlueprint __state)
        {
            UnitFormationPlacement.CursorBlueprint = __state;
        }
    }
}
