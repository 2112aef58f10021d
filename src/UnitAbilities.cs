/*
 * Lets ability props carry edited settings by writing slot values into an ability's scanned
 * parameters and swapping its referenced assets for hidden, configured clones. Before each
 * reapplication, AbilityRuntimeState puts the authored values back. Harmony patches drive it when
 * a blueprint spawns its additional objects and when the unit editor respawns props, keep the
 * editor's slot list aligned when an ability is removed, and open the stats tab for abilities.
 * Other patches set UnitAbilityRuntime.CurrentSpawn around unit and sword spawning, rewrite
 * Instantiate calls, and swap hard-coded constants in ability behaviours for per-instance numbers
 * that default to those constants. UnitBaseCatalog filters unit bases by stock or mod origin and
 * finds the ones not yet listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using GamepadUI.StateManager.Core;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TFBGames;
namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Per-prop state: the parameters found under prefix "a", their authored values, and the asset
    /// references redirected to clones, so Restore can undo what Apply or ApplyPreset changed.
    /// </summary>
    internal sealed class AbilityRuntimeState : MonoBehaviour
    {
        /// <summary>
        /// Hidden, inactive container made on first need that parents every template clone, so
        /// destroying it removes all clones at once.
        /// </summary>
        private GameObject _owned;
        /// <summary>
        /// References currently pointing at clones; Restore points each back at its Asset and
        /// empties the list.
        /// </summary>
        private readonly List<UnitWeaponCatalog.AssetReference> _references = new List<UnitWeaponCatalog.AssetReference>();
        private List<WeaponParameter> _parameters;
        /// <summary>
        /// Authored numbers, index-aligned with _parameters and filled only on the first Apply, so
        /// every later Restore returns to the same baseline.
        /// </summary>
        private List<WeaponSettingValue> _original;
        private AbilityValueSource _source;
        internal bool Ready;

        /// <summary>
        /// Sets up clones from an existing source's settings without scanning or writing this
        /// object's own parameters, so a later Restore only reverts references and clears the
        /// source.
        /// </summary>
        internal void ApplyPreset(AbilityValueSource source)
        {
            Ready = true;
            _source = source;
            PrepareReferences(gameObject, "a", source.Settings(), 0);
        }

        internal void Apply(WeaponSlotSettings settings, GameObject prefab)
        {
            Ready = true;
            // Undoing the previous application first keeps values from stacking across repeated
            // Applys; start multipliers are skipped here because they run once at the end.
            Restore(false);
            if (_parameters == null)
            {
                // Scanned once; each baseline is taken from the prefab by key, and a parameter
                // whose key the prefab lacks keeps its current live number as its baseline.
                _parameters = UnitAbilityCatalog.Scan(gameObject, "a");
                var authored = UnitAbilityCatalog.Scan(prefab, "a").ToDictionary(parameter => parameter.Key, parameter => parameter.Value());
                _original = _parameters.Select(parameter => authored.TryGetValue(parameter.Key, out var value) ? value : parameter.Value()).ToList();
            }
            // Reuses a source from an earlier ApplyPreset or one already on the object before
            // adding a new component.
            if (_source is null) _source = GetComponent<AbilityValueSource>() ?? gameObject.AddComponent<AbilityValueSource>();
            _source.Configure(settings, "a");
            PrepareReferences(gameObject, "a", settings, 0);
            UnitWeaponRuntime.ApplyValues(_parameters, settings);
            ApplyStartMultipliers();
        }

        /// <summary>
        /// Scales level-dependent values on every child, including inactive ones, in place; each
        /// call multiplies the current values again.
        /// </summary>
        internal void ApplyStartMultipliers()
        {
            foreach (DelayEvent delay in GetComponentsInChildren<DelayEvent>(true))
            {
                // Copies the delay just written into the private originalDelay field so the
                // DelayEvent's stored baseline matches it.
                AccessTools.Field(typeof(DelayEvent), "originalDelay").SetValue(delay, delay.delay);
            }
            foreach (ProjectileHit hit in GetComponentsInChildren<ProjectileHit>(true))
            {
                object effectValue = AccessTools.Field(typeof(ProjectileHit), "hitEffects").GetValue(hit);
                if (effectValue == null) continue;
                // Force scales by 3 times the square of the parent Level's level: level 2 gives 3
                // × 4 = 12, and with no Level the factor is 3. Hits with a null hitEffects field
                // are left alone.
                var level = hit.GetComponentInParent<Level>();
                hit.force *= 3f * (level != null ? Mathf.Pow(level.level, 2f) : 1f);
            }
            foreach (Explosion explosion in GetComponentsInChildren<Explosion>(true))
            {
                // Only explosions whose private inited flag is set and that sit under a Level are
                // scaled; a levelMultiplier of 1.5 turns damage 100 into 150.
                if (!(bool)AccessTools.Field(typeof(Explosion), "inited").GetValue(explosion)) continue;
                var level = explosion.GetComponentInParent<Level>();
                if (level == null) continue;
                explosion.damage *= level.levelMultiplier;
                explosion.force *= level.levelMultiplier;
            }
        }

        /// <summary>
        /// Redirects each asset reference under root that has settings addressed to it to a
        /// configured clone, then repeats inside that clone.
        /// </summary>
        private void PrepareReferences(GameObject root, string prefix, WeaponSlotSettings settings, int depth)
        {
            // Depths 0, 1 and 2 are processed, so a chain of references is cloned at most three
            // levels deep.
            if (depth >= 3) return;
            // Materialised into an array so the list stays fixed while references are being
            // replaced.
            UnitWeaponCatalog.AssetReference[] references = UnitAbilityCatalog.References(root, prefix).ToArray();
            for (int index = 0; index < references.Length; index++)
            {
                var reference = references[index];
                // A reference is cloned only when at least one setting key starts with its own key
                // followed by ':'.
                if (!settings.values.Any(value => value.key.StartsWith(reference.Key + ":", StringComparison.Ordinal))) continue;
                // Assets carrying a Projectile or PooledProjectile are never cloned here.
                if (reference.Asset.GetComponent<TFBGames.Projectile>() != null || reference.Asset.GetComponent<PooledProjectile>() != null) continue;
                if (_owned == null)
                {
                    // Hidden and inactive, so clones parented here stay out of the scene and none
                    // of their scripts run while they serve as templates.
                    _owned = new GameObject("BetterTracingAbilityTemplates") { hideFlags = HideFlags.HideAndDontSave };
                    _owned.SetActive(false);
                    _owned.transform.SetParent(transform, false);
                    _owned.AddComponent<AbilityTemplateMarker>();
                }
                GameObject clone = Instantiate(reference.Asset, _owned.transform);
                // Sets the clone's own active flag, so copies later instantiated from it start
                // active even though the clone stays inactive under the container.
                clone.SetActive(true);
                // Recorded before Replace; Restore hands Asset back to Replace, so Asset is used
                // as the original after the swap.
                _references.Add(reference);
                reference.Replace(clone);
                (clone.GetComponent<AbilityValueSource>() ?? clone.AddComponent<AbilityValueSource>()).Configure(settings, reference.Key);
                // Nested references are looked up under this reference's key, so their keys build
                // on it.
                PrepareReferences(clone, reference.Key, settings, depth + 1);
                // Values are written straight into the clone only when the original asset has no
                // AbilityValueSource of its own.
                if (reference.Asset.GetComponent<AbilityValueSource>() == null)
                {
                    UnitWeaponRuntime.ApplyValues(UnitAbilityCatalog.Scan(clone, reference.Key), settings);
                    WeaponRuntimeState.TagEffectVariants(clone, reference.Key, settings);
                }
            }
        }

        /// <summary>
        /// Reverses in order: references back to their assets, clones destroyed, source values
        /// cleared, then the baseline numbers written back.
        /// </summary>
        internal void Restore(bool startMultipliers = true)
        {
            foreach (var reference in _references)
            {
                if (reference.Asset != null) reference.Replace(reference.Asset);
            }
            _references.Clear();
            if (_owned != null)
            {
                _owned.SetActive(false);
                Destroy(_owned);
                _owned = null;
            }
            if (_source != null)
            {
                // Clearing both arrays drops the values configured by Apply or ApplyPreset.
                _source.keys = null;
                _source.numbers = null;
            }
            if (_parameters != null)
            {
                for (int index = 0; index < _parameters.Count; index++)
                {
                    // Index-matched with _original; parameters without a Write delegate are
                    // skipped.
                    _parameters[index].Write?.Invoke(_original[index].number);
                }
            }
            // Apply passes false because it applies multipliers itself after writing new values.
            if (_parameters != null && startMultipliers) ApplyStartMultipliers();
        }

        private void OnDestroy()
        {
            // Covers destruction without a Restore, so the clones do not outlive the prop.
            if (_owned != null) Destroy(_owned);
        }
    }

    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.TrySpawnAdditionalObjects))]
    internal static class AbilityBlueprintSpawnPatch
    {
        /// <summary>
        /// Records the child count before spawning so the postfix can tell which children this call
        /// added.
        /// </summary>
        private static void Prefix(Unit unitToSpawn, out int __state) => __state = unitToSpawn.transform.childCount;

        private static void Postfix(UnitBlueprint __instance, Unit unitToSpawn, int __state)
        {
            UnitAbilitySettings settings = UnitAbilityData.Get(__instance);
            if (settings?.HasValues != true) return;
            int child = __state;
            GameObject[] props = __instance.objectsToSpawnAsChildren ?? Array.Empty<GameObject>();
            // Walks props and new children in step from the recorded count; a null prop uses no
            // child. With 5 children before and props [A, null, B], A takes child 5 with At(0, …)
            // and B takes child 6 with At(2, …).
            for (int index = 0; index < props.Length && child < unitToSpawn.transform.childCount; index++)
            {
                if (props[index] == null) continue;
                GameObject spawned = unitToSpawn.transform.GetChild(child++).gameObject;
                WeaponSlotSettings slotSettings = settings.At(index, UnitAbilityData.Id(props[index]));
                // Applies only when the child's id matches the prop's, so a child out of step is
                // skipped rather than given the wrong slot.
                if (UnitAbilityData.Id(spawned) == UnitAbilityData.Id(props[index])) UnitAbilityRuntime.Apply(spawned, slotSettings, props[index]);
            }
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "RespawnProps")]
    internal static class AbilityEditorRespawnPatch
    {
        private static void Postfix(UnitEditorManager __instance)
        {
            // After the editor rebuilds props, each equipped ability gets the slot at its own
            // index, looked up with its prop's id.
            var abilities = UnitAbilityRuntime.Equipped(__instance);
            UnitAbilitySettings settings = UnitAbilityData.ForEditor(__instance);
            for (int index = 0; index < abilities.Count; index++)
            {
                UnitAbilityRuntime.Apply(abilities[index].spawnedProp?.gameObject, settings.At(index, UnitAbilityData.Id(abilities[index].prop.gameObject)), abilities[index].prop.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "RemoveAbility")]
    internal static class AbilityEditorRemovePatch
    {
        /// <summary>
        /// Runs before removal, while the ability is still listed, and drops the slot at the same
        /// index so later slots stay aligned; an index not found or past the slot count leaves
        /// slots unchanged.
        /// </summary>
        private static void Prefix(UnitEditorManager __instance, UnitEditorManager.EquipedSpecialAbility equipedSpecialAbility)
        {
            int index = UnitAbilityRuntime.Equipped(__instance).IndexOf(equipedSpecialAbility);
            UnitAbilitySettings settings = UnitAbilityData.ForEditor(__instance);
            if (index >= 0 && index < settings.slots.Count) settings.slots.RemoveAt(index);
        }
    }

    [HarmonyPatch(typeof(UnitEditorEquipedClothing), nameof(UnitEditorEquipedClothing.IsTabValid))]
    internal static class AbilityStatsTabPatch
    {
        private static void Postfix(UnitEditorEquipedClothing __instance, int index, ref bool __result)
        {
            // Only tab 1 is changed, and only made valid for a special-ability wrapper.
            if (index != 1) return;
            var wrapper = AccessTools.Field(typeof(UnitEditorEquipedClothing), "wrapper").GetValue(__instance);
            if (wrapper is UnitEditorManager.EquipedSpecialAbility) __result = true;
        }
    }

    [HarmonyPatch(typeof(TabbedUIComponent), "Start")]
    internal static class AbilityStatsInitialTabPatch
    {
        private static void Postfix(TabbedUIComponent __instance)
        {
            var clothing = __instance as UnitEditorEquipedClothing;
            // An ability's panel opens on tab 1 as soon as it starts.
            if (clothing != null && AccessTools.Field(typeof(UnitEditorEquipedClothing), "wrapper").GetValue(clothing) is UnitEditorManager.EquipedSpecialAbility) clothing.SwitchTab(1, true, true);
        }
    }

    [HarmonyPatch]
    internal static class AbilitySpawnContextPatch
    {
        /// <summary>
        /// Targets MoveNext of the nested non-public type whose name begins with
        /// "&lt;SpawnUnit&gt;"; First throws if there is none.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() => typeof(SpawnObject).GetNestedTypes(System.Reflection.BindingFlags.NonPublic).Where(type => type.Name.StartsWith("<SpawnUnit>", StringComparison.Ordinal)).Select(type => AccessTools.Method(type, "MoveNext")).First();

        private static void Prefix(object __instance, out UnitAbilityRuntime.SpawnContext __state)
        {
            __state = UnitAbilityRuntime.CurrentSpawn;
            // Saves the current context and installs one for this SpawnObject's objectToSpawn,
            // read through the "<>4__this" field; since MoveNext runs per step, this happens on
            // every resume.
            UnitAbilityRuntime.CurrentSpawn = UnitAbilityRuntime.Context(AccessTools.Field(__instance.GetType(), "<>4__this").GetValue(__instance) as SpawnObject, nameof(SpawnObject.objectToSpawn));
        }

        /// <summary>
        /// Postfix and Finalizer both put the saved context back; the finalizer also covers a
        /// throwing step and returns the exception unchanged so it still propagates.
        /// </summary>
        private static void Postfix(UnitAbilityRuntime.SpawnContext __state) => UnitAbilityRuntime.CurrentSpawn = __state;
        private static Exception Finalizer(Exception __exception, UnitAbilityRuntime.SpawnContext __state) { UnitAbilityRuntime.CurrentSpawn = __state; return __exception; }
        /// <summary>
        /// Instantiate calls in the step are rewritten by ReplaceInstantiate and run while
        /// CurrentSpawn is set.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => UnitAbilityRuntime.ReplaceInstantiate(instructions);
    }

    [HarmonyPatch(typeof(SpookySwords), "CreateNewSword")]
    internal static class AbilitySwordSpawnPatch
    {
        private static void Prefix(SpookySwords __instance, out UnitAbilityRuntime.SpawnContext __state)
        {
            __state = UnitAbilityRuntime.CurrentSpawn;
            // Same save, set and restore pattern as the unit-spawn patch, with sourceSword as the
            // spawned object.
            UnitAbilityRuntime.CurrentSpawn = UnitAbilityRuntime.Context(__instance, nameof(SpookySwords.sourceSword));
        }

        private static void Postfix(UnitAbilityRuntime.SpawnContext __state) => UnitAbilityRuntime.CurrentSpawn = __state;
        private static Exception Finalizer(Exception __exception, UnitAbilityRuntime.SpawnContext __state) { UnitAbilityRuntime.CurrentSpawn = __state; return __exception; }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => UnitAbilityRuntime.ReplaceInstantiate(instructions);
    }

    /// <summary>
    /// Selects the 12-parameter overload whose Projectile argument is passed by ref.
    /// </summary>
    [HarmonyPatch(typeof(ProjectilesSpawnManager), nameof(ProjectilesSpawnManager.SpawnProjectile), new[]
    {
        typeof(UnityEngine.GameObject), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion),
        typeof(Unit), typeof(byte), typeof(UnityEngine.Vector3), typeof(UnityEngine.Vector3),
        typeof(UnityEngine.Rigidbody), typeof(UnityEngine.Vector3), typeof(TFBGames.Projectile), typeof(bool), typeof(byte?)
    }, new[]
    {
        HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Normal,
        HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Normal,
        HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Normal,
        HarmonyLib.ArgumentType.Ref, HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Normal
    })]
    internal static class AbilityProjectileSpawnPatch
    {
        // The spawned projectile receives the settings matched to the prefab it was made from.
        private static void Postfix(GameObject prefab, GameObject __result) => UnitAbilityRuntime.ApplySpawn(__result, prefab);
    }

    [HarmonyPatch(typeof(AddMeleeCopy), nameof(AddMeleeCopy.AddCopyAbilityToWeapon))]
    internal static class AbilityCopySettingsPatch
    {
        /// <summary>
        /// Overrides the two copy values with per-instance numbers looked up on the AddMeleeCopy,
        /// falling back to what the component already holds.
        /// </summary>
        private static void Postfix(AddMeleeCopy __instance, Weapon weapon)
        {
            var copy = weapon.GetComponent<MeleeWeaponCopySelf>();
            if (copy == null) return;
            copy.copyDuration = UnitAbilityRuntime.Number(__instance, nameof(copy.copyDuration), copy.copyDuration);
            copy.copyTriggerChance = UnitAbilityRuntime.Number(__instance, nameof(copy.copyTriggerChance), copy.copyTriggerChance);
        }
    }

    [HarmonyPatch(typeof(AssassinPoofEffect), "Update")]
    internal static class AbilityNativePoofTimingPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                // Each 1f constant becomes Number(this, "activationDelay", 1f): this and the name
                // are pushed before the constant so the arguments are in call order, and the
                // labels move to the first new instruction so jumps to the constant run the whole
                // sequence. Every 1f in Update is replaced.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && Equals(instruction.operand, 1f))
                {
                    var supplied = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    supplied.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return supplied;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldstr, "activationDelay");
                    yield return instruction;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(UnitAbilityRuntime), nameof(UnitAbilityRuntime.Number)));
                }
                else yield return instruction;
            }
        }
    }

    [HarmonyPatch]
    internal static class AbilityReaperControlsPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Both methods share one transpiler, which branches on __originalMethod.
            yield return AccessTools.Method(typeof(ReaperWings), nameof(ReaperWings.CheckAttack));
            yield return AccessTools.Method(typeof(ReaperWings), nameof(ReaperWings.Hold));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                // In Hold only 1000f maps to grabDamage; in CheckAttack 5f, 250f and 10f map to
                // grabRange, targetHealthLimit and armCooldown. Any other instruction passes
                // through, and a mapped constant becomes Number's default.
                string member = instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4
                    ? __originalMethod.Name == nameof(ReaperWings.Hold) ? Equals(instruction.operand, 1000f) ? "grabDamage" : null
                    : Equals(instruction.operand, 5f) ? "grabRange" : Equals(instruction.operand, 250f) ? "targetHealthLimit" : Equals(instruction.operand, 10f) ? "armCooldown" : null
                    : null;
                if (member == null) { yield return instruction; continue; }
                var supplied = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                supplied.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return supplied;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldstr, member);
                yield return instruction;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(UnitAbilityRuntime), nameof(UnitAbilityRuntime.Number)));
            }
        }
    }

    [HarmonyPatch(typeof(FearEffect), "Update")]
    internal static class AbilityFearDurationPatch
    {
        /// <summary>
        /// The default 3.5 doubled is 7, the constant replaced, so a unit without fearDuration
        /// behaves as before; a fearDuration of 5 yields 10.
        /// </summary>
        internal static float Duration(FearEffect effect) => UnitAbilityRuntime.Number(effect, "fearDuration", 3.5f) * 2f;

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                // The 7f load is dropped for this plus a call to Duration, with its labels copied
                // to the new first instruction.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && Equals(instruction.operand, 7f))
                {
                    var supplied = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    supplied.labels.AddRange(instruction.labels);
                    yield return supplied;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(AbilityFearDurationPatch), nameof(Duration)));
                }
                else yield return instruction;
            }
        }
    }

    /// <summary>
    /// Extension helpers that choose which unit bases are listed, by stock or mod origin.
    /// </summary>
    internal static class UnitBaseCatalog
    {
        /// <summary>
        /// The bases of units that come from mods (neither stock nor made by the player).
        /// </summary>
        internal static IEnumerable<GameObject> UsedByModUnits(this IEnumerable<UnitBlueprint> units)
        {
            return (units ?? Enumerable.Empty<UnitBlueprint>())
                .Where(unit => unit != null && !unit.IsCustomUnit && unit.Entity != null && unit.Entity.GUID.m_modID != -1 && unit.UnitBase != null)
                .Select(unit => unit.UnitBase).Distinct();
        }

        /// <summary>
        /// Keeps the stock bases and the mod bases that a mod unit uses, once each. Without
        /// reserved, the bases of every mod unit in the database are used.
        /// </summary>
        internal static IEnumerable<GameObject> Offered(this IEnumerable<GameObject> candidates, IEnumerable<GameObject> reserved = null)
        {
            // By default, the reserved set is built from every blueprint in the content database.
            var kept = new HashSet<GameObject>(reserved ?? DM.ContentDatabase.Instance().GetAllUnitBlueprints().UsedByModUnits());
            return (candidates ?? Enumerable.Empty<GameObject>())
                .Where(item => item != null && (UnitRiderCatalog.Id(item).m_modID == -1 || kept.Contains(item))).Distinct();
        }

        /// <summary>
        /// Returns offered items not already present in existing by object or by nonzero id, in
        /// offered order; items with id 0 are never returned and duplicates within offered appear
        /// once.
        /// </summary>
        internal static GameObject[] Missing(this IEnumerable<GameObject> existing, IEnumerable<GameObject> offered)
        {
            var seenObjects = new HashSet<GameObject>();
            var assetIds = new HashSet<DatabaseID>();
            foreach (GameObject item in existing ?? Enumerable.Empty<GameObject>())
            {
                if (item == null) continue;
                seenObjects.Add(item);
                var id = UnitRiderCatalog.Id(item);
                if (id.m_ID != 0) assetIds.Add(id);
            }
            var missing = new List<GameObject>();
            foreach (GameObject item in offered ?? Enumerable.Empty<GameObject>())
            {
                var id = UnitRiderCatalog.Id(item);
                // Because of short-circuiting, an item that is new as an object but has an id
                // already seen is still recorded as seen without being returned.
                if (item != null && id.m_ID != 0 && seenObjects.Add(item) && assetIds.Add(id)) missing.Add(item);
            }
            return missing.ToArray();
        }
    }
}
