/*
 * A transpiler on CalculateNavPathSystem.OnUpdate redirects each call to the NNConstraint.None
 * getter to Constraint. Constraint returns the default path constraint while Better Tracing is
 * enabled and None otherwise, so the system's nearest-node lookups follow that setting.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS.AI.Systems;
using Pathfinding;
using Unity.Entities;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(CalculateNavPathSystem), "OnUpdate")]
    internal static class NativeGroundRoutePatch
    {
        internal static NNConstraint Constraint()
        {
            return BetterTracingPlugin.IsEnabled() ? PathNNConstraint.Default : NNConstraint.None;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.PropertyGetter(typeof(NNConstraint), nameof(NNConstraint.None));
            var replacement = AccessTools.Method(typeof(NativeGroundRoutePatch), nameof(Constraint));
            foreach (CodeInstruction instruction in instructions)
            {
                // Only the operand is swapped and the call opcode is kept. This works because both
                // targets are static, take no arguments and return an NNConstraint.
                if (instruction.Calls(original))
                    instruction.operand = replacement;
                yield return instruction;
            }
        }
    }
}
