/*
 * Routes an optional spell pack's spawn calls through a shared spawn context, keeps custom units
 * pointed at their saved versions, and scales gait forces for shrunken units. Prefixes save the
 * current spawn context, replace it for one spawn call, and finalizers put it back, so the
 * transpiled instantiation can read it. Blueprint lookups, faction rosters and the placement brush
 * all pass through one selection rule that swaps in the user database copy, and extra settings are
 * read back from unit files when a unit becomes custom. Grounding helpers are pure float rules,
 * and the gait transpiler redirects exactly two force calls through them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Hooks the spell pack only when its types are loaded from the expected assembly; when the
    /// pack is absent, nothing is patched.
    /// </summary>
    internal static class RunicSpellsSpawns
    {
        internal const string Assembly = "RunicSpells";
        internal const string HeadDrop = "RunicSpellsScripts.SpawnObjectOnHead";
        internal const string Barrage = "RunicSpellsScripts.SynchronizedProjectileBarrageBehaviour";
        static bool s_installed;

        /// <summary>
        /// The flag is set only after at least one target is found, so a call made before the pack
        /// loads leaves installation open for a later call. Calls after a successful install do
        /// nothing, which keeps the same methods from being patched twice.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            if (s_installed) return;
            MethodBase head = Method(HeadDrop, "SpawnOnTargetHead");
            MethodBase barrage = Method(Barrage, "SpawnActualObject");
            if (head == null && barrage == null) return;
            s_installed = true;
            // Both targets share one transpiler, and each gets its own prefix and finalizer that
            // set the context that transpiler relies on.
            HarmonyMethod patch = new HarmonyMethod(typeof(UnitAbilityRuntime), "ReplaceInstantiate");
            if (head != null)
                harmony.Patch(
                    head,
                    prefix: new HarmonyMethod(typeof(RunicHeadDropSpawnPatch), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(RunicHeadDropSpawnPatch), "Finalizer"),
                    transpiler: patch);
            if (barrage != null)
                harmony.Patch(
                    barrage,
                    prefix: new HarmonyMethod(typeof(RunicBarrageSpawnPatch), "Prefix"),
                    finalizer: new HarmonyMethod(typeof(RunicBarrageSpawnPatch), "Finalizer"),
                    transpiler: patch);
            BetterTracingPlugin.LogPluginInfo("Runic Spells spawn hooks enabled.");
        }

        /// <summary>
        /// Returns null when the type is missing or comes from another assembly. A missing type
        /// gives null, which never equals the assembly name, so a type with the same name from
        /// elsewhere is never patched.
        /// </summary>
        internal static MethodBase Method(string type, string method)
        {
            Type owner = AccessTools.TypeByName(type);
            return owner?.Assembly.GetName().Name == Assembly
                ? AccessTools.Method(owner, method)
                : null;
        }
    }

    internal static class RunicHeadDropSpawnPatch
    {
        /// <summary>
        /// Saves the outer context in state before replacing it, so nested spawns unwind in order.
        /// </summary>
        static void Prefix(Component __instance, out UnitAbilityRuntime.SpawnContext __state)
        {
            __state = UnitAbilityRuntime.CurrentSpawn;
            UnitAbilityRuntime.CurrentSpawn = UnitAbilityRuntime.Context(__instance, "objectToSpawn");
        }

        /// <summary>
        /// Runs whether or not the spawn threw, so the context never stays set past the call.
        /// Returning the exception unchanged lets it propagate as before.
        /// </summary>
        static Exception Finalizer(Exception __exception, UnitAbilityRuntime.SpawnContext __state)
        {
            UnitAbilityRuntime.CurrentSpawn = __state;
            return __exception;
        }
    }

    internal static class RunicBarrageSpawnPatch
    {
        /// <summary>
        /// Looked up once, from the first instance's runtime type, and reused for every later
        /// instance.
        /// </summary>
        static FieldInfo s_source;

        static void Prefix(Component __instance, out UnitAbilityRuntime.SpawnContext __state)
        {
            __state = UnitAbilityRuntime.CurrentSpawn;
            if (s_source == null) s_source = AccessTools.Field(__instance.GetType(), "spawnSource");
            object source = s_source?.GetValue(__instance);
            // When the source is missing or of another type, the context becomes null for this
            // call, so an outer context is not applied to this spawn.
            UnitAbilityRuntime.CurrentSpawn = source is SpawnObject spawnSource
                ? UnitAbilityRuntime.Context(spawnSource, "objectToSpawn")
                : null;
        }

        static Exception Finalizer(Exception __exception, UnitAbilityRuntime.SpawnContext __state)
        {
            UnitAbilityRuntime.CurrentSpawn = __state;
            return __exception;
        }
    }
}
namespace Tabs.PersistentHealth.Mod
{
    internal static class SavedUnitSelection
    {
        /// <summary>
        /// Keeps the given blueprint unless it is a custom unit with an entity and a lookup exists.
        /// A saved copy is accepted only when its GUID matches and it has a unit base. If the
        /// lookup returns a copy with a different GUID, or one without a base, the original is
        /// kept.
        /// </summary>
        internal static UnitBlueprint Current(UnitBlueprint unit, Func<DatabaseID, UnitBlueprint> saved)
        {
            if (unit?.Entity == null || saved == null) return unit;
            DatabaseID id = unit.Entity.GUID;
            if (!unit.IsCustomUnit) return unit;
            UnitBlueprint current = saved(id);
            return current != null && current.Entity?.GUID == id && current.UnitBase != null
                ? current
                : unit;
        }

        /// <summary>
        /// Writes the replacements back into the faction's own array, so the change is seen through
        /// the faction everywhere. Null slots pass through unchanged.
        /// </summary>
        internal static void RefreshFaction(Faction faction, Func<DatabaseID, UnitBlueprint> saved)
        {
            UnitBlueprint[] roster = faction?.Units;
            if (roster == null) return;
            for (int i = 0; i < roster.Length; i++)
                roster[i] = Current(roster[i], saved);
        }

        /// <summary>
        /// Touches only slots whose GUID equals the given id, leaving other units as they are.
        /// </summary>
        internal static void RefreshFaction(Faction faction, DatabaseID id, Func<DatabaseID, UnitBlueprint> saved)
        {
            UnitBlueprint[] roster = faction?.Units;
            if (roster == null) return;
            for (int i = 0; i < roster.Length; i++)
                if (roster[i]?.Entity != null && roster[i].Entity.GUID == id)
                    roster[i] = Current(roster[i], saved);
        }

        /// <summary>
        /// A plain ordinal substring search for the quoted key, so a match only means the key text
        /// appears somewhere in the file.
        /// </summary>
        static bool Has(string json, string key) => json.IndexOf("\"" + key + "\"", StringComparison.Ordinal) >= 0;

        /// <summary>
        /// Cheap pre-check before any restore work. Null or empty text always gives false.
        /// </summary>
        internal static bool MayContainPayload(string json) => !string.IsNullOrEmpty(json) && (
            Has(json, "betterTracingWeapons") || Has(json, "betterTracingAbilities") ||
            Has(json, "betterTracingFleeDistance") || Has(json, "betterTracingBehaviourStats") ||
            Has(json, "betterTracingBase") || StandaloneUnitData.MayContain(json));

        /// <summary>
        /// Files already found without payload keys, keyed by path without regard to case, with the
        /// size and UTC write time seen then. A file that is still 2048 bytes with the same time is
        /// skipped without a read; any change to either value causes a fresh read.
        /// </summary>
        static readonly Dictionary<string, (long Length, DateTime Time)> WithoutPayload =
            new Dictionary<string, (long, DateTime)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns early when a hook has already read the unit or every kind of data is already
        /// present. Flee data is required only when the unit has flee.
        /// </summary>
        internal static void RestoreFromUnitFile(UnitBlueprint unit)
        {
            if (unit?.IsCustomUnit != true || JsonHookTracking.ReadByHooks(unit) ||
                (UnitWeaponData.Get(unit)?.HasValues == true &&
                 UnitAbilityData.Get(unit)?.HasValues == true &&
                 (!FleeDistanceData.HasFlee(unit) || FleeDistanceData.Get(unit) != null) &&
                 UnitBehaviourData.Get(unit) != null &&
                 UnitBaseData.Get(unit) != null) ||
                string.IsNullOrEmpty(unit.FilePath)) return;
            try
            {
                FileInfo file = new FileInfo(unit.FilePath);
                if (!file.Exists) return;
                var stamp = (Length: file.Length, Time: file.LastWriteTimeUtc);
                // Both the size and the time must match before the cached negative result is
                // trusted.
                if (WithoutPayload.TryGetValue(unit.FilePath, out var seen) &&
                    seen.Length == stamp.Length && seen.Time == stamp.Time) return;
                string json = File.ReadAllText(unit.FilePath);
                if (!MayContainPayload(json))
                {
                    WithoutPayload[unit.FilePath] = stamp;
                    return;
                }
                // Clears any stale negative entry before the restorers run, so a failure in them
                // cannot leave the file marked as empty.
                WithoutPayload.Remove(unit.FilePath);
                UnitWeaponData.RestoreFileJson(unit, json);
                UnitAbilityData.RestoreFileJson(unit, json);
                FleeDistanceData.RestoreFileJson(unit, json);
                UnitBehaviourData.RestoreFileJson(unit, json);
                UnitBaseData.RestoreFileJson(unit, json);
                StandaloneUnitData.RestoreFile(unit, json);
            }
            catch (Exception exception)
            {
                BetterTracingPlugin.LogPluginWarning("Could not restore saved equipment settings: " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ContentDatabase), nameof(ContentDatabase.GetUnitBlueprint), typeof(DatabaseID))]
    internal static class SavedUnitLookupPatch
    {
        /// <summary>
        /// Runs after other postfixes, so the saved-version swap applies to whatever they returned.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ContentDatabase __instance, ref UnitBlueprint __result)
            => __result = SavedUnitSelection.Current(__result, __instance.UserContentDatabase.GetUnitBlueprint);
    }

    [HarmonyPatch(typeof(ContentDatabase), nameof(ContentDatabase.AddUserUnitBlueprint), typeof(UnitBlueprint))]
    internal static class SavedFactionUnitsPatch
    {
        /// <summary>
        /// When the added unit has an entity, only its slots are refreshed. Otherwise every slot in
        /// every user faction is checked again.
        /// </summary>
        static void Postfix(ContentDatabase __instance, UnitBlueprint __0)
        {
            Func<DatabaseID, UnitBlueprint> saved = __instance.UserContentDatabase.GetUnitBlueprint;
            foreach (Faction faction in __instance.GetUserFactions())
                if (__0?.Entity != null) SavedUnitSelection.RefreshFaction(faction, __0.Entity.GUID, saved);
                else SavedUnitSelection.RefreshFaction(faction, saved);
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), nameof(Landfall.TABS.UnitPlacement.UnitPlacementBrush.UnitToSpawn), MethodType.Getter)]
    internal static class SavedPlacementUnitPatch
    {
        static void Postfix(ref UnitBlueprint __result)
        {
            // Results that are null or have no entity are returned unchanged.
            if (__result?.Entity == null) return;
            __result = SavedUnitSelection.Current(__result, ContentDatabase.Instance().UserContentDatabase.GetUnitBlueprint);
        }
    }

    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetCustomUnit), typeof(int), typeof(string))]
    internal static class SavedWeaponLoadPatch
    {
        /// <summary>
        /// Runs after the unit is marked custom, because restoring requires the custom flag and the
        /// file path.
        /// </summary>
        static void Postfix(UnitBlueprint __instance) => SavedUnitSelection.RestoreFromUnitFile(__instance);
    }
}
namespace Tabs.PersistentHealth.Mod
{
    internal static class ScaledGroundingRules
    {
        /// <summary>
        /// Rejects NaN, infinities, and anything at or below one millionth, so later divisions
        /// never hit zero.
        /// </summary>
        static bool Positive(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > 0.000001f;

        // Upscaling never increases the baked clearance.
        internal static float Ratio(float currentHeightScale, float authoredHeightScale)
        {
            // Signs are dropped, so a mirrored scale of -0.5 counts as 0.5. With 0.5 over 1 the
            // ratio is 0.5; invalid input gives the neutral 1.
            currentHeightScale = Math.Abs(currentHeightScale);
            authoredHeightScale = Math.Abs(authoredHeightScale);
            if (!Positive(currentHeightScale) || !Positive(authoredHeightScale)) return 1f;
            float raw = currentHeightScale / authoredHeightScale;
            return Positive(raw) ? Math.Min(1f, raw) : 1f;
        }

        /// <summary>
        /// Only the part above the offset is unscaled. Height 1.5, offset 0.5 and ratio 0.5 give
        /// 1.0 / 0.5 + 0.5 = 2.5.
        /// </summary>
        internal static float BodyHeight(float heightWithOffset, float offset, float ratio)
            => ratio >= 1f || !Positive(ratio)
                ? heightWithOffset
                : (heightWithOffset - offset) / ratio + offset;

        internal static float StandingHeight(
            float normalizedHeight, float groundDistance, float runtimeDivisor,
            float authoredDivisor, float ratio)
        {
            // With a ratio of 1 or above, or any invalid input, the height is returned unchanged.
            if (ratio >= 1f || !Positive(ratio) || !Positive(runtimeDivisor) || !Positive(authoredDivisor))
                return normalizedHeight;
            // Example: height 1, runtime divisor 2, ground distance 1, ratio 0.5 and authored
            // divisor 2 give (2 + 1 × 1) / 2 = 1.5.
            return (normalizedHeight * runtimeDivisor + groundDistance * (1f / ratio - 1f))
                / authoredDivisor;
        }

        internal static float ContactOffset(float authoredOffset, float ratio)
        {
            if (!Positive(authoredOffset) || !Positive(ratio) || ratio >= 1f) return authoredOffset;
            // The offset shrinks with the ratio but never falls below 0.0001 or rises above the
            // authored value; 0.02 at ratio 0.5 gives 0.01.
            return Math.Min(authoredOffset, Math.Max(0.0001f, authoredOffset * ratio));
        }

        /// <summary>
        /// Adds lift only while the body is rising. Height 1, speed 2, time step 0.02 and ratio 0.5
        /// give 1 + 2 × 0.02 × 2 × 0.5 / 0.5 = 1.08.
        /// </summary>
        internal static float RisingHeight(float height, float verticalSpeed, float ratio, float fixedDeltaTime)
            => ratio >= 1f || !Positive(ratio) || !Positive(verticalSpeed) || !Positive(fixedDeltaTime)
                ? height
                : height + verticalSpeed * fixedDeltaTime * 2f * (1f - ratio) / ratio;
    }

    internal static class ScaledTurnGrounding
    {
        internal static void Force(Rigidbody body, Vector3 force, ForceMode mode, DataHandler data, int state)
            => body.AddForce(ScaledUnitGrounding.TurnForce(force, data, state), mode);

        internal static void ForceAtPosition(Rigidbody body, Vector3 force, Vector3 point,
            ForceMode mode, DataHandler data, int state)
            => body.AddForceAtPosition(ScaledUnitGrounding.TurnForce(force, data, state), point, mode);

        // Rewrite only the native gait's two linear AddForce calls; all torque calls remain outside.
        internal static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> source, Type owner, Type animation)
        {
            MethodInfo addForce = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForce),
                new[] { typeof(Vector3), typeof(ForceMode) });
            MethodInfo addAtPosition = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForceAtPosition),
                new[] { typeof(Vector3), typeof(Vector3), typeof(ForceMode) });
            FieldInfo data = AccessTools.Field(owner, "data");
            FieldInfo state = AccessTools.Field(animation, "ID");
            int replaced = 0;
            List<CodeInstruction> output = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in source)
            {
                bool atPosition = instruction.Calls(addAtPosition);
                if (atPosition || instruction.Calls(addForce))
                {
                    // The inserted loads go before the call, so they must take over its labels and
                    // exception blocks. Otherwise a branch to the call would skip pushing the data
                    // and state arguments.
                    CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
                    self.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    self.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    output.Add(self);
                    output.Add(new CodeInstruction(OpCodes.Ldfld, data));
                    // The first method argument is the animation instance whose ID field holds the
                    // state.
                    output.Add(new CodeInstruction(OpCodes.Ldarg_1));
                    output.Add(new CodeInstruction(OpCodes.Ldfld, state));
                    // The instance call is turned into a static call whose signature takes the
                    // receiver as its first parameter.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ScaledTurnGrounding),
                        atPosition ? nameof(ForceAtPosition) : nameof(Force));
                    replaced++;
                }
                output.Add(instruction);
            }
            // Throwing here makes the patch fail as a whole rather than leave one force path
            // scaled and the other not.
            if (replaced != 2)
                throw new InvalidOperationException("The native " + owner.Name + " linear gait force paths changed.");
            return output;
        }
    }

    [HarmonyPatch(typeof(CurveAnimation), nameof(CurveAnimation.Animate))]
    internal static class ScaledCurveTurnGroundingPatch
    {
        /// <summary>
        /// Rewrites the curve animator's gait forces, using the curve instance's state ID.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => ScaledTurnGrounding.Rewrite(instructions, typeof(CurveAnimation), typeof(CurveAnimationInstance));
    }

    [HarmonyPatch(typeof(AnimationForce), nameof(AnimationForce.Animate))]
    internal static class ScaledLinearTurnGroundingPatch
    {
        /// <summary>
        /// Does the same for the plain force animator and its instance type.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => ScaledTurnGrounding.Rewrite(instructions, typeof(AnimationForce), typeof(AnimationForceInstance));
    }
}
