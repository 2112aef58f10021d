/*
 * Applies FleeDistanceSettings to an external flee AI that is located by assembly-qualified type
 * name. Install binds that assembly's ShouldFlee check and rewrites chosen float literals in its
 * methods so each one calls Constant with the method's entity. It also wraps the path search so
 * that the length checks read the searching entity's settings. Bind runs after a unit's ECS
 * initialization and after each ECS value update. It attaches a FleeDistanceLease holding a
 * clamped settings copy and registers it by entity. Constant, the path prefixes and Speed find
 * settings through that registry and keep the original behaviour for unregistered entities.
 */
namespace Tabs.PersistentHealth.Mod
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using HarmonyLib;
    using Landfall.TABS;
    using Landfall.TABS.AI;
    using Landfall.TABS.AI.Components;
    using Landfall.TABS.AI.Components.Modifiers;
    using Unity.Entities;
    using UnityEngine;

    internal static class FleeDistanceRuntime
    {
        /// <summary>
        /// Live lease per ECS entity. Entries are removed by Release, or by Get once the lease
        /// component has been destroyed.
        /// </summary>
        private static readonly Dictionary<Entity, FleeDistanceLease>
            Units = new Dictionary<Entity, FleeDistanceLease>();

        private static Func<EntityManager, Entity, bool> s_shouldFlee;
        /// <summary>
        /// Settings of the entity whose path search is running on this thread. They are set and
        /// restored around AdvanceSearchCandidate so the length prefixes, which receive no entity,
        /// can read them.
        /// </summary>
        [ThreadStatic]
        private static FleeDistanceSettings s_pathSettings;

        /// <summary>
        /// Names an external static method and the float literals in it to replace. Ordinal is the
        /// FleeDistanceSettings field index, or 9 for RouteDistance.
        /// </summary>
        internal sealed class Specification
        {
            internal readonly string Type;
            internal readonly string Method;
            internal readonly (float Original, int Ordinal)[] Values;

            internal Specification(string type, string method,
                params (float Original, int Ordinal)[] values)
            {
                Type = type;
                Method = method;
                Values = values;
            }
        }

        /// <summary>
        /// Each Original must occur exactly once in its method, or Transpile throws. The literals
        /// equal the defaults that replace them: 0.5 exitBuffer, 1 attackDelay, 4 threatRadius, 2
        /// recoveryCooldown, 0.5 stallDelay, and 13.5 as RouteDistance, which is (12 + 15) / 2.
        /// </summary>
        internal static readonly Specification[] Specifications =
        {
            new Specification("FleeShouldFleeCache", "Evaluate",
                (0.5f, 1)),
            new Specification("FleePostFleeAttackCooldown", "RecordExit",
                (1.0f, 8)),
            new Specification("FleeDistanceAiState",
                "ShouldUseCornerEscape", (4.0f, 5)),
            new Specification("FleeDistanceAiState",
                "ShouldRecoverFromStall",
                (4.0f, 5), (2.0f, 7)),
            new Specification("FleeDistanceAiState",
                "IsPathProgressStalled", (0.5f, 6)),
            new Specification("FleeDistancePathHelper",
                "TryResolveAwayDirection", (4.0f, 5)),
            new Specification("FleeDistancePathHelper",
                "AdvanceSearchCandidate", (13.5f, 9)),
        };

        internal static bool HasExternalProvider => s_shouldFlee != null;

        /// <summary>
        /// Registers the unit's entity with a clamped copy of its blueprint settings, or
        /// unregisters it when the blueprint has none. A unit without a live entity carrying
        /// FleeDistance is ignored.
        /// </summary>
        internal static void Bind(Unit unit)
        {
            if (unit == null) return;

            var settings = FleeDistanceData.Get(unit.unitBlueprint);
            var handle = unit.GetComponent<GameObjectEntity>();
            if (handle == null || handle.EntityManager == null ||
                !handle.EntityManager.IsCreated ||
                !handle.EntityManager.Exists(handle.Entity) ||
                !handle.EntityManager.HasComponent<FleeDistance>(handle.Entity))
                return;

            StandaloneFleeController.Bind(unit, handle);
            var lease = unit.GetComponent<FleeDistanceLease>();
            // With no settings, the registration is dropped and the lease component is destroyed.
            if (settings == null)
            {
                if (lease != null)
                {
                    Release(lease.Entity, lease);
                    UnityEngine.Object.Destroy(lease);
                }

                return;
            }

            // If the entity and the settings object are unchanged, compared by reference, the
            // stored clone is kept as it is.
            if (lease != null && lease.Entity == handle.Entity &&
                ReferenceEquals(lease.Source, settings)) return;

            var attached = lease ?? unit.gameObject.AddComponent<FleeDistanceLease>();
            // A lease moving to another entity releases its old registration first.
            if (lease != null && lease.Entity != handle.Entity)
                Release(lease.Entity, lease);

            attached.Entity = handle.Entity;
            attached.Source = settings;
            attached.Settings = settings.Clone();
            Units[handle.Entity] = attached;
            // The entity's FleeDistance component receives the blueprint settings' distance.
            handle.EntityManager.SetComponentData(handle.Entity,
                new FleeDistance { Value = settings.distance });
        }

        internal static void Release(Entity entity, FleeDistanceLease lease)
        {
            // Removes the entry only when the map still holds this lease, so a stale lease can't
            // drop a newer one registered for the same entity.
            if (Units.TryGetValue(entity, out var other) && ReferenceEquals(other, lease))
                Units.Remove(entity);
        }

        private static FleeDistanceSettings Get(Entity entity)
        {
            if (!Units.TryGetValue(entity, out var lease)) return null;
            // Unity's null check is true for a destroyed lease component, and such an entry is
            // removed here.
            if (lease == null)
            {
                Units.Remove(entity);
                return null;
            }

            return lease.Settings;
        }

        /// <summary>
        /// Target of the injected calls. original is the literal already on the stack. An unbound
        /// entity gets it back unchanged, so 13.5 stays 13.5. A bound entity with paths 10 to 20
        /// gets 15 for field 9.
        /// </summary>
        internal static float Constant(float original, Entity entity, int field)
        {
            var settings = Get(entity);
            return settings == null ? original :
                field == 9 ? settings.RouteDistance : settings.Read(field);
        }

        /// <summary>
        /// Scales speed only when the unit is active, neither possessed nor remotely controlled,
        /// and moving, its multiplier differs from 1, and the external check reports fleeing. A
        /// speed of 4 with a multiplier of 1.5 becomes 6.
        /// </summary>
        internal static void Speed(UnitAPI api, ref float movementSpeed)
        {
            if (s_shouldFlee == null || api == null || !api.Active ||
                api.IsPossessed || api.IsRemotelyControlled || movementSpeed <= 0f)
                return;

            var handle = api.GetComponent<GameObjectEntity>();
            if (handle == null || handle.EntityManager == null ||
                !handle.EntityManager.IsCreated) return;

            var settings = Get(handle.Entity);
            if (settings != null && settings.speed != 1f &&
                s_shouldFlee(handle.EntityManager, handle.Entity))
                movementSpeed *= settings.speed;
        }

        internal static void Install(Harmony harmony)
        {
            var cache = AccessTools.TypeByName(
                "StayCombatFix.FleeShouldFleeCache, StayCombatFix");
            // Without the external type, nothing is patched. Once the type is found, a missing
            // method throws MissingMethodException.
            if (cache == null) return;

            var core = AccessTools.Method(cache, "ShouldFlee",
                new[] { typeof(EntityManager), typeof(Entity) });
            if (core == null) throw new MissingMethodException(cache.FullName, "ShouldFlee");
            // CreateDelegate without a target requires ShouldFlee to be static.
            s_shouldFlee = (Func<EntityManager, Entity, bool>)
                Delegate.CreateDelegate(typeof(Func<EntityManager, Entity, bool>), core);

            var transpiler = new HarmonyMethod(typeof(FleeDistanceRuntime), "Transpile");
            foreach (var spec in Specifications)
            {
                var type = AccessTools.TypeByName(
                    "StayCombatFix." + spec.Type + ", StayCombatFix");
                var method = type == null ? null : AccessTools.Method(type, spec.Method);
                if (method == null)
                    throw new MissingMethodException(spec.Type, spec.Method);
                harmony.Patch(method, transpiler: transpiler);
            }

            // The loop above has already thrown if this type or AdvanceSearchCandidate were
            // missing.
            var helper = AccessTools.TypeByName(
                "StayCombatFix.FleeDistancePathHelper, StayCombatFix");
            var searchMethod = AccessTools.Method(helper, "AdvanceSearchCandidate");
            // The prefix and finalizer bracket the search, so the two length prefixes see the
            // searching entity's settings.
            harmony.Patch(searchMethod,
                prefix: new HarmonyMethod(typeof(FleeDistanceRuntime), nameof(PathBegin)),
                finalizer: new HarmonyMethod(typeof(FleeDistanceRuntime), nameof(PathEnd)));
            harmony.Patch(AccessTools.Method(helper, "IsPathLengthValid"),
                prefix: new HarmonyMethod(typeof(FleeDistanceRuntime), nameof(PathLength)));
            harmony.Patch(AccessTools.Method(helper, "IsRelaxedPathLengthValid"),
                prefix: new HarmonyMethod(typeof(FleeDistanceRuntime), nameof(RelaxedLength)));
        }

        /// <summary>
        /// Keeps every original instruction. After each matching ldc.r4 it pushes the entity
        /// argument and the ordinal, then calls Constant, which takes all three values and leaves
        /// the replacement. For example, ldc.r4 0.5 in Evaluate is followed by ldarg entity, ldc.i4
        /// 1 and call Constant, which yields exitBuffer.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // Matched by the declaring type's short name and the method name. Single throws unless
            // exactly one spec fits.
            var specification = Specifications.Single(spec =>
                spec.Type == __originalMethod.DeclaringType.Name &&
                spec.Method == __originalMethod.Name);
            var entityParameter = Array.FindIndex(__originalMethod.GetParameters(),
                parameter => parameter.ParameterType == typeof(Entity));
            // Ldarg takes the parameter index directly, which equals the argument index only in a
            // static method, where no this argument comes first.
            if (entityParameter < 0 || !__originalMethod.IsStatic)
                throw new InvalidOperationException(
                    "Flee settings require a static entity-scoped method.");

            var replacements = new int[specification.Values.Length];
            var output = new List<CodeInstruction>();
            foreach (var instruction in instructions)
            {
                output.Add(instruction);
                if (instruction.opcode != OpCodes.Ldc_R4) continue;

                if (!(instruction.operand is float value)) continue;
                for (var i = 0; i < specification.Values.Length; i++)
                {
                    // The comparison is exact, and each hit is counted against its spec value.
                    if (value != specification.Values[i].Original) continue;

                    replacements[i]++;
                    output.Add(new CodeInstruction(OpCodes.Ldarg, entityParameter));
                    output.Add(new CodeInstruction(OpCodes.Ldc_I4,
                        specification.Values[i].Ordinal));
                    output.Add(new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(FleeDistanceRuntime), "Constant")));
                }
            }

            // A literal found zero times or several times aborts the patch, because the target no
            // longer has the expected shape.
            if (replacements.Any(count => count != 1))
                throw new InvalidOperationException(
                    "The installed Flee AI tuning changed: " + specification.Method);
            return output;
        }

        /// <summary>
        /// Harmony hands the previous thread value out through __state, so a nested search restores
        /// its caller's settings.
        /// </summary>
        private static void PathBegin(Entity entity, out FleeDistanceSettings __state)
        {
            __state = s_pathSettings;
            s_pathSettings = Get(entity);
        }

        /// <summary>
        /// Runs even when the search throws. Returning __exception unchanged lets Harmony rethrow
        /// it.
        /// </summary>
        private static Exception PathEnd(FleeDistanceSettings __state, Exception __exception)
        {
            s_pathSettings = __state;
            return __exception;
        }

        /// <summary>
        /// Returning false skips the original check and uses __result. Without settings, for an
        /// unbound entity or a call outside the search, the original check runs.
        /// </summary>
        private static bool PathLength(float length, ref bool __result)
        {
            if (s_pathSettings == null) return true;
            __result = s_pathSettings.AcceptsPath(length);
            return false;
        }

        /// <summary>
        /// Same as PathLength but with the relaxed rule: the length must be at least half of
        /// minPath.
        /// </summary>
        private static bool RelaxedLength(float length, ref bool __result)
        {
            if (s_pathSettings == null) return true;
            __result = s_pathSettings.AcceptsPath(length, true);
            return false;
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "UpdateECSValues")]
    internal static class FleeDistanceEcsPatch
    {
        /// <summary>
        /// Last priority runs this postfix after the others on UpdateECSValues, so its FleeDistance
        /// write comes after theirs.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitAPI __instance) =>
            FleeDistanceRuntime.Bind(__instance.GetComponent<Unit>());
    }

    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class FleeDistanceInitializePatch
    {
        /// <summary>
        /// Binds as soon as the unit's ECS entity has been initialized.
        /// </summary>
        private static void Postfix(UnitAPI __instance) =>
            FleeDistanceRuntime.Bind(__instance.GetComponent<Unit>());
    }

    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed",
        new[] { typeof(float), typeof(bool) })]
    internal static class FleeDistanceSpeedPatch
    {
        // Last priority runs this prefix after the other prefixes, so it multiplies the speed they
        // pass on.
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(UnitAPI __instance, ref float movementSpeed) =>
            FleeDistanceRuntime.Speed(__instance, ref movementSpeed);
    }
}
