/*
 * Harmony patches that rewrite three native grounding methods through ScaledUnitGrounding
 * transpiler helpers and pass each freshly spawned unit to ScaledUnitGrounding.Spawn. The standing
 * and body-part patches share NormalizeHeight and differ only in target type, field name and the
 * integer passed; the idle patch uses its own helper.
 */
using HarmonyLib;
using Landfall.TABS;
using System.Collections.Generic;
using System.Linq;

namespace Tabs.PersistentHealth.Mod {
    [HarmonyPatch(typeof(StandingBodyPart), "FixedUpdate")]
    internal static class ScaledBodyPartGroundingPatch {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) {
            return ScaledUnitGrounding.NormalizeHeight(
                instructions,
                typeof(StandingBodyPart),
                "BodyHeight",
                1);
        }
    }
    [HarmonyPatch(typeof(StandingHandler), "BatchedFixedUpdate")]
    internal static class ScaledStandingGroundingPatch {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) {
            return ScaledUnitGrounding.NormalizeHeight(
                instructions,
                typeof(StandingHandler),
                "StandingHeight",
                2);
        }
    }
    [HarmonyPatch(typeof(DataHandler), "BatchedUpdate")]
    internal static class ScaledIdleGroundingPatch {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) {
            return ScaledUnitGrounding.NormalizeIdleOffset(instructions);
        }
    }
    [HarmonyPatch]
    internal static class ScaledGroundingSpawnPatch {
        /// <summary>
        /// Picks the one declared Spawn overload that takes a Unit by reference; Single throws if
        /// none or several match, so patching fails instead of hooking the wrong overload.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() {
            return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint))
                .Single(method => {
                    return method.Name == "Spawn"
                        && method.GetParameters()
                            .Any(parameter => {
                                return parameter.ParameterType
                                    == typeof(Unit).MakeByRefType();
                            });
                });
        }
        /// <summary>
        /// Last priority runs this after other postfixes on Spawn; Harmony binds unitToSpawn by
        /// name and supplies its value after the original method has returned.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Unit unitToSpawn) {
            ScaledUnitGrounding.Spawn(unitToSpawn);
        }
    }
}
