using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

[HarmonyPatch(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "OnPathComplete")]
internal static class CalculateNavPathSystemShortRangeRangedAssistPatch
{
    // Preserve the private CalculateNavPathSystem instance across the native completion callback and do not
    // alter its existing Path.Claim/ReturnPath/Release paths.
    private static readonly FieldInfo PathIdsField = AccessTools.Field(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "m_pathIDs");

    /// <summary>
    /// Reads the entity for the path before the original runs, because the completion callback may
    /// remove the id from the map.
    /// </summary>
    private static void Prefix(
        Landfall.TABS.AI.Systems.CalculateNavPathSystem __instance,
        Pathfinding.Path path,
        ref Entity __state)
    {
        // Entity.Null is passed on when the path or map is missing or the id is not found.
        __state = Entity.Null;
        if (path == null ||
            PathIdsField?.GetValue(__instance) is not Dictionary<int, Entity> pathIds) return;
        pathIds.TryGetValue(path.pathID, out __state);
    }

    private static void Postfix(Pathfinding.Path path, Entity __state)
    {
        ShortRangeRangedPathAssist.TryShortenPath(__state, path);
    }
}

// Translate only the balance foot-distance decisions from the rig center to the vertical center of the feet.
// This patch changes only which position is used before Balance.DoBalance's native distance comparison.
[HarmonyPatch(typeof(Balance), "DoBalance")]
internal static class SpawnBalanceFootChoicePatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo native = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance),
            new[] { typeof(Vector3), typeof(Vector3) });
        MethodInfo foot = AccessTools.Method(typeof(SpawnBalanceGeometry), nameof(SpawnBalanceGeometry.FootDistance));
        FieldInfo data = AccessTools.Field(typeof(Balance), nameof(Balance.data));
        List<CodeInstruction> result = new List<CodeInstruction>();
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // Each Distance call becomes FootDistance with `this.data` added as a third argument,
            // keeping the two existing operands on the stack.
            if (instruction.Calls(native))
            {
                // Insert `this.data` between the foot and center operands. Labels/exception blocks move to the inserted load.
                CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                // Jumps aimed at the call must now land on the inserted load, or they would skip
                // pushing `data`.
                load.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                load.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                result.Add(load);
                result.Add(new CodeInstruction(OpCodes.Ldfld, data));
                instruction.operand = foot;
                replaced++;
            }
            result.Add(instruction);
        }
        // Exactly two Distance calls are expected; any other count stops patching rather than
        // rewriting the wrong comparisons.
        if (replaced != 2) throw new InvalidOperationException("The native balance foot-selection distances changed.");
        return result;
    }
}

internal static class SpawnBalanceGeometry
{
    internal static float FootDistance(Vector3 foot, Vector3 center, DataHandler data)
    {
        // Lowers the foot height by the ground height before measuring; with the mod disabled this
        // matches plain Vector3.Distance.
        if (BetterTracingPlugin.IsEnabled() && data != null) foot.y -= data.groundPosition.y;
        return Vector3.Distance(foot, center);
    }
}
