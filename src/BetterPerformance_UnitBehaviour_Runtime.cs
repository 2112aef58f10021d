/*
 * Keeps per-blueprint behaviour settings, converts them to and from a flat serializable form, and
 * applies them at runtime through Harmony patches on UnitAPI and IL rewrites of native targeting
 * jobs. Bind runs after ECS initialization, after ECS value updates and after targeting changes,
 * and maps the unit's entity to a snapshot of its targeting profile in a shared dictionary. The
 * rewritten job code then passes the attacker entity to Constant and Score, which swap native
 * constants and adjust candidate scores. Movement profiles scale speed, preferred range and
 * turning, and a targeting radius can drop targets and block attacks, but only for automated
 * units.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using Unity.Mathematics;
using HarmonyLib;
using UnityEngine;
namespace Tabs.PersistentHealth.Mod
{
    [Serializable]
    public sealed class UnitBehaviourSettings
    {
        public int version = 1;
        public string activeMovement;
        public string activeTargeting;
        public BehaviourProfile[] profiles = Array.Empty<BehaviourProfile>();

        /// <summary>
        /// When several profiles share a type and targeting flag, the last one is returned,
        /// matching the order Put appends in.
        /// </summary>
        internal BehaviourProfile Find(string type, bool targeting) => (profiles ?? Array.Empty<BehaviourProfile>()).LastOrDefault(profile => profile != null && profile.type == type && profile.targeting == targeting);
        /// <summary>
        /// Drops null profiles and empty types, keeps only the last profile for each type and
        /// targeting pair, and clones each so its fields pass the catalog filter.
        /// </summary>
        internal UnitBehaviourSettings Clone() => new UnitBehaviourSettings { activeMovement = activeMovement, activeTargeting = activeTargeting, profiles = (profiles ?? Array.Empty<BehaviourProfile>()).Where(profile => profile != null && !string.IsNullOrEmpty(profile.type)).GroupBy(profile => (profile.type, profile.targeting)).Select(group => group.Last().Clone()).ToArray() };
        internal void Put(BehaviourProfile profile)
        {
            // Replaces any profile with the same type and targeting flag by appending a filtered
            // clone, so the newest copy is last.
            profiles = (profiles ?? Array.Empty<BehaviourProfile>()).Where(item => item != null && (item.type != profile.type || item.targeting != profile.targeting)).Concat(new[] { profile.Clone() }).ToArray();
        }
    }

    /// <summary>
    /// Flat form of the settings: types and targeting hold one entry per profile, while indices,
    /// fields and numbers hold one entry per value, and each index points back to its profile.
    /// </summary>
    [Serializable]
    public sealed class SerializedUnitBehaviour
    {
        public int version = 1;
        public string[] types;
        public bool[] targeting;
        public int[] indices;
        public int[] fields;
        public float[] numbers;

        internal static SerializedUnitBehaviour From(UnitBehaviourSettings settings)
        {
            // Cloning first deduplicates and normalizes, and it gives every profile equal-length
            // fields and values, so the value lookup below stays in range.
            var profiles = settings.Clone().profiles;
            // Flattens every profile into parallel entries; "position" here is the index within
            // the profile's fields, used to read the matching value.
            var entries = profiles.SelectMany((profile, index) => profile.fields.Select((field, position) => new { index, field, value = profile.values[position] })).ToArray();
            return new SerializedUnitBehaviour
            {
                types = profiles.Select(profile => profile.type).ToArray(),
                targeting = profiles.Select(profile => profile.targeting).ToArray(),
                indices = entries.Select(entry => entry.index).ToArray(),
                fields = entries.Select(entry => entry.field).ToArray(),
                numbers = entries.Select(entry => entry.value).ToArray()
            };
        }

        internal UnitBehaviourSettings Restore()
        {
            var settings = new UnitBehaviourSettings();
            // Another version or any missing array yields empty settings rather than partial data.
            if (version != 1 || types == null || targeting == null || indices == null || fields == null || numbers == null)
                return settings;
            // At most 128 profiles and 4096 entries are read, and mismatched array lengths use the
            // shortest.
            var profileCount = Math.Min(128, Math.Min(types.Length, targeting.Length));
            var profiles = Enumerable.Range(0, profileCount).Select(index => new BehaviourProfile { type = types[index], targeting = targeting[index] }).ToArray();
            var fieldLists = Enumerable.Range(0, profileCount).Select(_ => new List<int>()).ToArray();
            var valueLists = Enumerable.Range(0, profileCount).Select(_ => new List<float>()).ToArray();
            var entryCount = Math.Min(4096, Math.Min(indices.Length, Math.Min(fields.Length, numbers.Length)));
            for (var entry = 0; entry < entryCount; entry++)
            {
                var profileIndex = indices[entry];
                // Entries that point outside the profile range or carry non-finite numbers are
                // skipped; with three types, an entry whose index is 5 is ignored.
                if (profileIndex < 0 || profileIndex >= profileCount || !FormationMember.Finite(numbers[entry]))
                    continue;
                fieldLists[profileIndex].Add(fields[entry]);
                valueLists[profileIndex].Add(numbers[entry]);
            }
            for (var index = 0; index < profileCount; index++)
            {
                profiles[index].fields = fieldLists[index].ToArray();
                profiles[index].values = valueLists[index].ToArray();
            }
            settings.profiles = profiles;
            // Clone runs the restored data through the same deduplication and catalog filtering as
            // settings built in memory.
            return settings.Clone();
        }
    }

    internal static class UnitBehaviourRuntime
    {
        /// <summary>
        /// Maps each entity to its bound targeting snapshot. Bind writes this map, and Constant and
        /// Score read it from the rewritten job code.
        /// </summary>
        private static readonly ConcurrentDictionary<Entity, BehaviourTargetSnapshot> Targets = new ConcurrentDictionary<Entity, BehaviourTargetSnapshot>();
        /// <summary>
        /// Describes one native targeting system to rewrite: each constant pairs a float literal in
        /// the job's IL with the catalog field that replaces it.
        /// </summary>
        internal sealed class TargetHook
        {
            internal readonly string System;
            internal readonly string Type;
            internal readonly (float Value, int Field)[] Constants;
            internal TargetHook(string system, string type, params (float Value, int Field)[] constants) { System = system; Type = type; Constants = constants; }
        }
        /// <summary>
        /// Every listed constant must occur exactly once in its job, or TargetTranspile throws.
        /// </summary>
        internal static readonly TargetHook[] TargetHooks =
        {
            new TargetHook("FindEnemyTargetSystem", "Landfall.TABS.AI.Components.Tags.EnemyLeastWeightTargeting", (0.05f, BehaviourCatalog.Crowding)),
            new TargetHook("FindFriendlyTargetSystem", "Landfall.TABS.AI.Components.Tags.FriendlyLeastHealthTargeting", (3, BehaviourCatalog.HealthUrgency), (2, BehaviourCatalog.Proximity)),
            new TargetHook("FindNearestFriendTargetSystem", "Landfall.TABS.AI.Components.Tags.FindNearestFriendTargeting", (2, BehaviourCatalog.Proximity), (0.5f, BehaviourCatalog.ReachBias), (100000, BehaviourCatalog.SameTypePenalty), (20, BehaviourCatalog.RiderPenalty)),
            new TargetHook("FindFriendlyHighestPriceTargetSystem", "Landfall.TABS.AI.Components.Tags.FriendlyHighestPriceTargeting", (2, BehaviourCatalog.Proximity), (100000, BehaviourCatalog.SameTypePenalty))
        };

            internal static void Bind(Unit unit)
            {
                if (unit == null) return;
                var conversion = unit.GetComponent<GameObjectEntity>();
                var api = unit.GetComponent<UnitAPI>();
                // The targeting profile is picked by the API's current targeting type, falling
                // back to the blueprint's targeting component when there is no API.
                var source = UnitBehaviourData.Get(unit.unitBlueprint)?.Find(BehaviourCatalog.Key(api?.CurrentTargetingType ?? unit.unitBlueprint?.TargetingComponent), true);
                var lease = unit.GetComponent<UnitBehaviourLease>();
                // When the entity no longer exists or no profile applies, any existing lease and
                // its map entry are removed.
                if (conversion == null || conversion.EntityManager == null || !conversion.EntityManager.IsCreated || !conversion.EntityManager.Exists(conversion.Entity) || source == null)
                {
                    if (lease != null) { Release(lease.Entity, lease.Snapshot); UnityEngine.Object.Destroy(lease); }
                    return;
                }
                // Skips the rebuild when the entity and source profile are unchanged and the map
                // still holds this lease's own snapshot.
                if (lease != null && lease.Entity == conversion.Entity && lease.Source == source && Targets.TryGetValue(conversion.Entity, out var current) && ReferenceEquals(current, lease.Snapshot)) return;
                if (lease == null) lease = unit.gameObject.AddComponent<UnitBehaviourLease>();
                // The old mapping is released before the lease is pointed at the current entity
                // and a new snapshot.
                Release(lease.Entity, lease.Snapshot);
                lease.Entity = conversion.Entity;
                lease.Source = source;
                lease.Snapshot = new BehaviourTargetSnapshot(source);
                Targets[conversion.Entity] = lease.Snapshot;
            }
            /// <summary>
            /// The key-value removal deletes the entry only if it still holds this snapshot, so a
            /// newer snapshot bound to the same entity survives.
            /// </summary>
            internal static void Release(Entity entity, BehaviourTargetSnapshot snapshot) { if (snapshot != null) ((ICollection<KeyValuePair<Entity, BehaviourTargetSnapshot>>)Targets).Remove(new KeyValuePair<Entity, BehaviourTargetSnapshot>(entity, snapshot)); }
            private static BehaviourProfile Target(Entity entity) => Targets.TryGetValue(entity, out var snapshot) ? snapshot.Profile : null;
            /// <summary>
            /// Returns the profile's value for the field, or the native constant when the entity
            /// has no snapshot or the field is absent.
            /// </summary>
            internal static float Constant(float original, Entity entity, int field) => Target(entity)?.Read(field, original) ?? original;
            internal static float Score(float original, Entity entity, float distance) => BehaviourRules.Score(original, distance, Target(entity));
        /// <summary>
        /// A unit is automated only when it is active and is neither possessed nor remotely
        /// controlled.
        /// </summary>
        private static bool Automated(UnitAPI api) => api != null && api.Active && !api.IsPossessed && !api.IsRemotelyControlled;
        /// <summary>
        /// The movement profile is the one named by activeMovement, stored with targeting set to
        /// false.
        /// </summary>
        private static BehaviourProfile Movement(UnitAPI api) { var unit = api?.GetComponent<Unit>(); var settings = UnitBehaviourData.Get(unit?.unitBlueprint); return settings?.Find(settings.activeMovement, false); }
        /// <summary>
        /// The multiplier defaults to 1, so units without a movement profile or Turn field keep the
        /// native value.
        /// </summary>
        internal static float Turn(float original, UnitAPI api) => Automated(api) ? original * (Movement(api)?.Read(BehaviourCatalog.Turn, 1) ?? 1) : original;
        internal static void Preferred(UnitAPI api, ref float range) => range = BehaviourRules.Preferred(range, Movement(api));
        internal static void Speed(UnitAPI api, ref float speed)
        {
            if (!Automated(api)) return;
            var conversion = api.GetComponent<GameObjectEntity>();
            // The radius check needs a live entity that has both target components; otherwise only
            // the movement scaling below applies.
            if (conversion != null && conversion.EntityManager != null && conversion.EntityManager.IsCreated && conversion.EntityManager.Exists(conversion.Entity)
                && conversion.EntityManager.HasComponent<TargetData>(conversion.Entity) && conversion.EntityManager.HasComponent<HasTargetTag>(conversion.Entity))
            {
                var unit = api.GetComponent<Unit>();
                var source = UnitBehaviourData.Get(unit?.unitBlueprint)?.Find(BehaviourCatalog.Key(api.CurrentTargetingType), true);
                var target = conversion.EntityManager.GetComponentData<HasTargetTag>(conversion.Entity);
                // A target outside the profile's radius is cleared from both components and speed
                // is set to zero, so the unit stops instead of chasing it and movement scaling is
                // skipped.
                if (source != null && target.Target != Entity.Null && !BehaviourRules.InRadius(conversion.EntityManager.GetComponentData<TargetData>(conversion.Entity).DistanceToTarget, source))
                {
                    conversion.EntityManager.SetComponentData(conversion.Entity, new HasTargetTag { Target = Entity.Null });
                    conversion.EntityManager.SetComponentData(conversion.Entity, TargetData.Null);
                    speed = 0;
                    return;
                }
            }
            speed = BehaviourRules.Speed(speed, Movement(api));
        }
        /// <summary>
        /// As a Harmony prefix, returning false skips SetAttackTarget; units that are not automated
        /// are always allowed.
        /// </summary>
        internal static bool Attack(UnitAPI api, TargetData target) { if (!Automated(api)) return true; var unit = api.GetComponent<Unit>(); return BehaviourRules.InRadius(target.DistanceToTarget, UnitBehaviourData.Get(unit?.unitBlueprint)?.Find(BehaviourCatalog.Key(api.CurrentTargetingType), true)); }
        internal static bool AllowsTargetDistance(Unit attacker, string targetingType, float distance) => BehaviourRules.InRadius(distance, UnitBehaviourData.Profile(attacker?.unitBlueprint, targetingType, true));
        /// <summary>
        /// Returns the local index used by a load or store instruction, or -1 for any other opcode.
        /// </summary>
        private static int Local(CodeInstruction instruction)
        {
            if (instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Stloc_0) return 0;
            if (instruction.opcode == OpCodes.Ldloc_1 || instruction.opcode == OpCodes.Stloc_1) return 1;
            if (instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Stloc_2) return 2;
            if (instruction.opcode == OpCodes.Ldloc_3 || instruction.opcode == OpCodes.Stloc_3) return 3;
            if (instruction.opcode != OpCodes.Ldloc && instruction.opcode != OpCodes.Ldloc_S && instruction.opcode != OpCodes.Stloc && instruction.opcode != OpCodes.Stloc_S) return -1;
            // The operand is either a LocalVariableInfo or a plain number, depending on how the
            // instruction was built.
            return instruction.operand is LocalVariableInfo info ? info.LocalIndex : Convert.ToInt32(instruction.operand);
        }
        /// <summary>
        /// Uses the shortest encoding: dedicated opcodes for indexes 0 to 3, the short form up to
        /// 255, and the long form above that.
        /// </summary>
        private static CodeInstruction LoadLocal(int index)
        {
            switch (index)
            {
                case 0: return new CodeInstruction(OpCodes.Ldloc_0);
                case 1: return new CodeInstruction(OpCodes.Ldloc_1);
                case 2: return new CodeInstruction(OpCodes.Ldloc_2);
                case 3: return new CodeInstruction(OpCodes.Ldloc_3);
                default: return index <= byte.MaxValue ? new CodeInstruction(OpCodes.Ldloc_S, (byte)index) : new CodeInstruction(OpCodes.Ldloc, (short)index);
            }
        }
        private static CodeInstruction StoreLocal(int index)
        {
            switch (index)
            {
                case 0: return new CodeInstruction(OpCodes.Stloc_0);
                case 1: return new CodeInstruction(OpCodes.Stloc_1);
                case 2: return new CodeInstruction(OpCodes.Stloc_2);
                case 3: return new CodeInstruction(OpCodes.Stloc_3);
                default: return index <= byte.MaxValue ? new CodeInstruction(OpCodes.Stloc_S, (byte)index) : new CodeInstruction(OpCodes.Stloc, (short)index);
            }
        }
        internal static IEnumerable<CodeInstruction> TargetTranspile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            // Picks the hook by the name of the type that encloses the patched Job, the same
            // system names that Install uses.
            var hook = TargetHooks.Single(item => __originalMethod.DeclaringType.DeclaringType.Name == item.System);
            var code = instructions.ToList();
            var locals = __originalMethod.GetMethodBody().LocalVariables;
            // The first local of type Entity is taken as the attacker passed to Constant and
            // Score.
            var attackerIndex = locals.First(local => local.LocalType == typeof(Entity)).LocalIndex;
            // The new local holds the result of math.length, passed to Score as the distance.
            var length = generator.DeclareLocal(typeof(float));
            var lengths = 0;
            var scoreAt = -1;
            var scoreIndex = -1;
            // Finds the first two consecutive float local loads followed by a conditional branch,
            // treated as the score comparison, and takes the first local as the candidate score.
            for (var index = 0; index < code.Count - 2; index++)
            {
                var first = Local(code[index]);
                var second = Local(code[index + 1]);
                if (first >= 0 && second >= 0 && code[index].opcode.Name.StartsWith("ldloc", StringComparison.Ordinal) && code[index + 1].opcode.Name.StartsWith("ldloc", StringComparison.Ordinal)
                    && locals[first].LocalType == typeof(float) && locals[second].LocalType == typeof(float) && code[index + 2].opcode.FlowControl == FlowControl.Cond_Branch)
                {
                    scoreAt = index;
                    scoreIndex = first;
                    break;
                }
            }
            if (scoreAt < 0) throw new InvalidOperationException("Native targeting score layout changed: " + hook.System);
            var constants = new int[hook.Constants.Length];
            var result = new List<CodeInstruction>();
            for (var index = 0; index < code.Count; index++)
            {
                var instruction = code[index];
                // Before the comparison, inserts score = Score(score, attacker, length). Labels
                // and exception blocks move onto the new first instruction, so jumps into the
                // comparison also run the adjustment.
                if (index == scoreAt)
                {
                    var load = LoadLocal(scoreIndex);
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    load.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    result.Add(load);
                    result.Add(LoadLocal(attackerIndex));
                    result.Add(new CodeInstruction(OpCodes.Ldloc, length));
                    result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnitBehaviourRuntime), nameof(Score))));
                    result.Add(StoreLocal(scoreIndex));
                }
                result.Add(instruction);
                // Dup stores a copy of the length while leaving the original on the stack for the
                // native code.
                if (instruction.operand is MethodInfo method && method.DeclaringType.FullName == "Unity.Mathematics.math" && method.Name == "length")
                {
                    lengths++;
                    result.Add(new CodeInstruction(OpCodes.Dup));
                    result.Add(new CodeInstruction(OpCodes.Stloc, length));
                }
                // After a matching ldc.r4, the literal stays on the stack and the attacker and
                // field id are pushed, so Constant receives them and its result replaces the
                // literal; for example, 0.05 in the enemy job becomes the profile's Crowding
                // value.
                if (instruction.opcode != OpCodes.Ldc_R4) continue;
                for (var constant = 0; constant < hook.Constants.Length; constant++)
                {
                    if ((float)instruction.operand != hook.Constants[constant].Value) continue;
                    constants[constant]++;
                    result.Add(LoadLocal(attackerIndex));
                    result.Add(new CodeInstruction(OpCodes.Ldc_I4, hook.Constants[constant].Field));
                    result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnitBehaviourRuntime), nameof(Constant))));
                }
            }
            // Exactly one length call and exactly one match for each constant are required; any
            // other layout throws instead of being patched.
            if (lengths != 1 || constants.Any(count => count != 1)) throw new InvalidOperationException("Native targeting priorities changed: " + hook.System);
            return result;
        }
            /// <summary>
            /// After each load of Unit.turnSpeedMultiplier, pushes the UnitAPI instance and calls
            /// Turn, which scales the loaded value; exactly one such load is required.
            /// </summary>
            internal static IEnumerable<CodeInstruction> TurnTranspile(IEnumerable<CodeInstruction> instructions)
            {
                var replacements = 0;
                var result = new List<CodeInstruction>();
                foreach (var instruction in instructions)
                {
                    result.Add(instruction);
                    if (instruction.opcode != OpCodes.Ldfld || !(instruction.operand is FieldInfo field) || field.DeclaringType != typeof(Unit) || field.Name != nameof(Unit.turnSpeedMultiplier))
                        continue;
                    replacements++;
                    result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnitBehaviourRuntime), nameof(Turn))));
                }
                if (replacements != 1) throw new InvalidOperationException("Native turning multiplier changed.");
                return result;
            }
            /// <summary>
            /// Patches Execute on each hook's nested Job type and throws when that type or method
            /// cannot be found.
            /// </summary>
            internal static void Install(Harmony harmony)
            {
                foreach (var hook in TargetHooks)
                {
                    var method = AccessTools.Method(AccessTools.TypeByName("Landfall.TABS.AI.Systems." + hook.System + "+Job"), "Execute");
                    if (method == null) throw new MissingMethodException(hook.System, "Job.Execute");
                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(UnitBehaviourRuntime), nameof(TargetTranspile)));
                }
            }
        }

        /// <summary>
        /// Bind runs after initialization, after ECS value updates and after targeting changes, so
        /// the snapshot follows the current entity and targeting type.
        /// </summary>
        [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.InitializeECSUnit))]
        internal static class BehaviourInitializePatch { private static void Postfix(UnitAPI __instance) => UnitBehaviourRuntime.Bind(__instance.GetComponent<Unit>()); }
        [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.UpdateECSValues))]
        internal static class BehaviourEcsPatch { private static void Postfix(UnitAPI __instance) => UnitBehaviourRuntime.Bind(__instance.GetComponent<Unit>()); }
        [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetTargetingType))]
        internal static class BehaviourTargetChangePatch { private static void Postfix(UnitAPI __instance) => UnitBehaviourRuntime.Bind(__instance.GetComponent<Unit>()); }

        /// <summary>
        /// Adjusts the range after the native method has computed it.
        /// </summary>
        [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.GetPrefferedRange))]
        internal static class BehaviourPreferredPatch { private static void Postfix(UnitAPI __instance, ref float __result) => UnitBehaviourRuntime.Preferred(__instance, ref __result); }
        /// <summary>
        /// Priority.Last makes this prefix run after other prefixes, so it sees the speed they set.
        /// </summary>
        [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetMovementSpeed), new[] { typeof(float), typeof(bool) })]
        internal static class BehaviourSpeedPatch { [HarmonyPriority(Priority.Last)] private static void Prefix(UnitAPI __instance, ref float movementSpeed) => UnitBehaviourRuntime.Speed(__instance, ref movementSpeed); }
        [HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
        internal static class BehaviourTurnPatch { private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => UnitBehaviourRuntime.TurnTranspile(instructions); }
        [HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetAttackTarget))]
        internal static class BehaviourAttackRadiusPatch { private static bool Prefix(UnitAPI __instance, TargetData targetData) => UnitBehaviourRuntime.Attack(__instance, targetData); }
    }
