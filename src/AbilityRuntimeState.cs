/*
 * Carries per-unit ability tuning values onto spawned objects. Values arrive either through Apply,
 * which filters them against the parameters UnitAbilityCatalog builds for the prefab and passes
 * the result to an AbilityRuntimeState on the instance, or through an AbilityValueSource whose
 * keys and numbers Number reads for any component below it. ReplaceInstantiate redirects
 * GameObject instantiation in patched methods to InstantiateObject, which runs ApplySpawn.
 * ApplySpawn takes values for the new object from the thread-static CurrentSpawn, so it finds them
 * only when that context has been set on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class AbilityTemplateMarker : MonoBehaviour { }

    /// <summary>
    /// Holds keys and numbers as parallel arrays: numbers[i] is the value for keys[i], and keys are
    /// kept without the prefix that Configure strips.
    /// </summary>
    internal sealed class AbilityValueSource : MonoBehaviour
    {
        public string[] keys;
        public float[] numbers;

        void OnEnable()
        {
            // An empty source adds no state component.
            if (keys == null || keys.Length == 0) return;
            var state = GetComponent<AbilityRuntimeState>() ?? gameObject.AddComponent<AbilityRuntimeState>();
            // ApplyPreset is skipped once the state reports Ready.
            if (!state.Ready) state.ApplyPreset(this);
        }

        internal void Configure(WeaponSlotSettings settings, string prefix)
        {
            // Keeps only values whose key starts with the prefix and a colon, compared ordinally,
            // then strips both: with prefix "p", key "p:Arm/x" becomes "Arm/x". Null settings or a
            // null values list give empty arrays.
            var values = (settings?.values ?? new List<WeaponSettingValue>()).Where(value =>
                value.key.StartsWith(prefix + ":", StringComparison.Ordinal)).ToArray();
            keys = values.Select(value => value.key.Substring(prefix.Length + 1)).ToArray();
            numbers = values.Select(value => value.number).ToArray();
        }

        /// <summary>
        /// Rebuilds slot settings with each key prefixed "a:". A key with no matching number gets
        /// 0.
        /// </summary>
        internal WeaponSlotSettings Settings() => new WeaponSlotSettings
        {
            values = (keys ?? new string[0]).Select((key, index) => new WeaponSettingValue
            {
                key = "a:" + key, number = numbers != null && index < numbers.Length ? numbers[index] : 0f
            }).ToList()
        };
    }

    internal static class UnitAbilityRuntime
    {
        /// <summary>
        /// Reads the editor's private equipedAbilities list by reflection.
        /// </summary>
        static readonly System.Reflection.FieldInfo EquippedField = AccessTools.Field(typeof(UnitEditorManager), "equipedAbilities");
        /// <summary>
        /// Thread-static, so a context set for a spawn on one thread is not seen by other threads.
        /// ApplySpawn reads it.
        /// </summary>
        [ThreadStatic] internal static SpawnContext CurrentSpawn;

        /// <summary>
        /// If the field holds null, a new empty list is returned. That list is not stored on the
        /// manager.
        /// </summary>
        internal static List<UnitEditorManager.EquipedSpecialAbility> Equipped(UnitEditorManager manager) =>
            EquippedField.GetValue(manager) as List<UnitEditorManager.EquipedSpecialAbility> ?? new List<UnitEditorManager.EquipedSpecialAbility>();

        static AbilityValueSource Source(Component component)
        {
            // Walks from the component's own transform up through its parents and returns the
            // nearest AbilityValueSource. Returns null for a null component or when no source is
            // found.
            for (var transform = component != null ? component.transform : null; transform != null; transform = transform.parent)
            {
                var source = transform.GetComponent<AbilityValueSource>();
                if (source != null) return source;
            }
            return null;
        }

        internal static SpawnContext Context(Component component, string reference)
        {
            var source = Source(component);
            // The prefix is the component's path below the source plus "/" and the reference.
            // ApplySpawn later matches source keys against this prefix followed by ":".
            return source == null ? null : new SpawnContext
            {
                Source = source,
                Prefix = UnitWeaponCatalog.ComponentPath(source.transform, component) + "/" + reference
            };
        }

        internal static float Number(Component component, string member, float original)
        {
            var source = Source(component);
            if (source?.keys == null) return original;
            // Looks up path/member in the source keys. The stored number is used only when it
            // exists and FormationMember.Finite accepts it; otherwise the caller's original value
            // is returned.
            var key = UnitWeaponCatalog.ComponentPath(source.transform, component) + "/" + member;
            var index = Array.IndexOf(source.keys, key);
            return index >= 0 && source.numbers != null && index < source.numbers.Length && FormationMember.Finite(source.numbers[index]) ?
                source.numbers[index] : original;
        }

        internal static void Apply(GameObject instance, WeaponSlotSettings settings, GameObject prefab)
        {
            // Instances carrying SpawnerAbilityBehaviour are left untouched.
            if (instance == null || settings?.HasValues != true || instance.GetComponent<SpawnerAbilityBehaviour>()) return;
            // Maps every key a parameter answers to (its linked keys, or else its own key) back to
            // that parameter.
            var allowed = UnitAbilityCatalog.Build(prefab)
                .SelectMany(parameter => (parameter.LinkedKeys ?? new[] { parameter.Key })
                    .Select(key => new { key, parameter }))
                .ToDictionary(entry => entry.key, entry => entry.parameter);
            // Works on a copy so the caller's settings stay unchanged.
            settings = settings.Clone();
            // Drops unknown keys and numbers outside [Min, Max]. Each accepted value is written to
            // all of its linked keys, rounded for integer parameters, and the last value per key
            // wins. For example, 2.6 on an integer parameter linked to keys x and y gives x = 3
            // and y = 3; Math.Round turns 2.5 into 2.
            settings.values = settings.values.Where(value => allowed.TryGetValue(value.key, out var parameter) &&
                value.number >= parameter.Min && value.number <= parameter.Max)
                .SelectMany(value => (allowed[value.key].LinkedKeys ?? new[] { value.key })
                    .Select(key => new WeaponSettingValue { key = key, number = allowed[value.key].Integer ?
                        (float)Math.Round(value.number) : value.number }))
                .GroupBy(value => value.key).Select(group => group.Last()).ToList();
            // If nothing is left after filtering, no AbilityRuntimeState is added.
            if (!settings.HasValues) return;
            (instance.GetComponent<AbilityRuntimeState>() ?? instance.AddComponent<AbilityRuntimeState>()).Apply(settings, prefab);
        }

        internal static GameObject InstantiateObject(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            // A prefab carrying an AbilityValueSource is not passed to ApplySpawn here.
            if (prefab.GetComponent<AbilityValueSource>() == null) ApplySpawn(instance, prefab);
            return instance;
        }

        internal static void ApplySpawn(GameObject instance, GameObject prefab)
        {
            if (instance == null) return;
            var state = instance.GetComponent<AbilityRuntimeState>();
            // These two calls run on every spawn, before any context values below are applied.
            state?.Restore(false);
            var projectile = instance.GetComponent<WeaponProjectileState>();
            projectile?.Apply(null, prefab);
            var context = CurrentSpawn;
            // Collects source entries under Prefix plus ":" and re-keys them with "a:": with
            // Prefix "Arm/r", the key "Arm/r:speed" becomes "a:speed". No context or no keys gives
            // null.
            var values = context?.Source?.keys == null ? null : context.Source.keys.Select((key, index) => new { key, index })
                .Where(entry => entry.key.StartsWith(context.Prefix + ":", StringComparison.Ordinal))
                .Select(entry => new WeaponSettingValue { key = "a:" + entry.key.Substring(context.Prefix.Length + 1),
                    number = context.Source.numbers[entry.index] }).ToList();
            // Without matching values, an existing state gets only its start multipliers; with no
            // state, the projectile gets AfterNativeStats.
            if (values?.Count > 0) Apply(instance, new WeaponSlotSettings { values = values }, prefab);
            else if (state != null) state.ApplyStartMultipliers();
            else projectile?.AfterNativeStats();
        }

        internal sealed class SpawnContext { internal AbilityValueSource Source; internal string Prefix; }

        /// <summary>
        /// Harmony transpiler: each call to the generic Object.Instantiate taking GameObject,
        /// Vector3 and Quaternion becomes a call to InstantiateObject, which has the same
        /// parameters. All other instructions pass through unchanged.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> ReplaceInstantiate(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var replacement = AccessTools.Method(typeof(UnitAbilityRuntime), nameof(InstantiateObject));
            foreach (var instruction in instructions)
            {
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object) &&
                    method.Name == nameof(UnityEngine.Object.Instantiate) && method.IsGenericMethod &&
                    method.GetGenericArguments()[0] == typeof(GameObject) && method.GetParameters().Select(p => p.ParameterType)
                        .SequenceEqual(new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }))
                {
                    // Call fits because the replacement is static.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }
    }
}
