/*
 * Applies saved unit base settings to spawned units. A postfix on SetTeamColors calls Spawn. Spawn
 * uses the editor's pending settings while a RespawnUnit preview is open for that manager's body
 * blueprint, and the stored blueprint settings otherwise. It passes values to UnitBaseRuntimeState
 * and colors to UnitBaseColors. The runtime state first undoes its earlier changes. It then clones
 * referenced effect assets into a hidden inactive holder, gives each clone its own values, and
 * writes the remaining values onto the scanned fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal sealed class UnitBaseTemplateMarker : MonoBehaviour
{
}

internal sealed class UnitBaseRuntimeState : MonoBehaviour
{
    /// <summary>
    /// References switched to clones; Restore points each one back at its original asset.
    /// </summary>
    private readonly List<UnitWeaponCatalog.AssetReference> _references = [];
    /// <summary>
    /// Hidden, inactive parent of every clone Prepare makes; created on first need and destroyed by
    /// Restore or OnDestroy.
    /// </summary>
    private GameObject _templates;
    private List<BaseParameter> _fields;
    /// <summary>
    /// Baseline values index-aligned with _fields, written back by Restore before each reapply.
    /// </summary>
    private List<WeaponSettingValue> _original;

    internal void Apply(UnitBaseSettings settings, GameObject prefab)
    {
        // Undoing the previous application first stops values from stacking across repeated Apply
        // calls on one instance.
        Restore();
        // Fields are scanned once. The baseline takes the prefab's value for a key and falls back
        // to the instance's current value when the prefab lacks that key.
        if (_fields is null)
        {
            _fields = UnitBaseStatCatalog.Scan(gameObject, "b");
            var authored = UnitBaseStatCatalog.Scan(prefab, "b").ToDictionary(parameter => parameter.Field.Key, parameter => parameter.Field.Value());
            _original = _fields.Select(parameter => authored.TryGetValue(parameter.Field.Key, out var value) ? value : parameter.Field.Value())
                .ToList();
        }

        // Only keys the prefab's catalog builds survive, with numbers inside Min..Max inclusive;
        // for example, 5 for a field bounded 0..2 is dropped.
        var allowed = UnitBaseStatCatalog.Build(prefab).ToDictionary(parameter => parameter.Field.Key, parameter => parameter.Field);
        var current = settings.Clone();
        current.values.RemoveAll(value => !allowed.TryGetValue(value.key, out var parameter)
                                          || value.number < parameter.Min
                                          || value.number > parameter.Max);
        // Recursion starts at depth 0 with the prefab already visited, so a reference back to the
        // prefab is never cloned.
        Prepare(gameObject, "b", current, 0, [prefab]);
        ApplyFields(_fields, current);
        foreach (var delay in GetComponentsInChildren<DelayEvent>(true)
                     .Where(component => UnitBaseStatCatalog.Owned(transform, component)))
        {
            // Syncs the private originalDelay to the delay just written, for each DelayEvent that
            // Owned assigns to this unit.
            AccessTools.Field(typeof(DelayEvent), "originalDelay").SetValue(delay, delay.delay);
        }

        foreach (var component in GetComponentsInChildren<Explosion>(true)
                     .Where(component => UnitBaseStatCatalog.Owned(transform, component)))
        {
            // Explosions already flagged inited have damage and force scaled by the parent Level's
            // multiplier after the field writes; for example, damage 100 at multiplier 2 becomes
            // 200.
            if ((bool)AccessTools.Field(typeof(Explosion), "inited").GetValue(component))
            {
                var level = component.GetComponentInParent<Level>();
                if (level != null)
                {
                    component.damage *= level.levelMultiplier;
                    component.force *= level.levelMultiplier;
                }
            }
        }
    }

    private static void ApplyFields(IEnumerable<BaseParameter> fields, UnitBaseSettings settings)
    {
        // ToDictionary would throw on a duplicate key, but both callers pass a Clone result, which
        // keeps one entry per key.
        var values = settings.values.ToDictionary(value => value.key, value => value);
        foreach (var parameter in fields)
            if (values.TryGetValue(parameter.Field.Key, out var value)) parameter.Field.Apply(value);
    }

    private void Prepare(GameObject root, string prefix, UnitBaseSettings settings, int depth, HashSet<GameObject> visited)
    {
        // Recursion stops after three levels of nested effect references.
        if (depth >= 3) return;
        foreach (var reference in UnitBaseStatCatalog.References(root, prefix).ToArray())
        {
            // An effect's settings are keys prefixed by its reference key and a colon; a reference
            // with no such keys keeps its asset untouched.
            var effects = settings.values.Where(value => value.key.StartsWith(reference.Key + ":", StringComparison.Ordinal)).ToArray();
            if (effects.Length == 0) continue;
            // When the reference already points at a clone, its recorded original is used instead,
            // so clones are not cloned again.
            var original = reference.Asset.GetComponent<UnitBaseEffectValues>()?.original ?? reference.Asset;
            // visited holds the originals on the current recursion path, so a reference cycle is
            // skipped; removing each one after its subtree lets sibling references reuse it.
            if (original == null || !visited.Add(original)) continue;
            if (_templates == null)
            {
                _templates = new GameObject("BetterTracingBaseEffects") { hideFlags = HideFlags.HideAndDontSave };
                _templates.SetActive(false);
                _templates.transform.SetParent(transform, false);
                _templates.AddComponent<UnitBaseTemplateMarker>();
            }

            // The clone sits under the inactive holder, so activating it here does not make it
            // active in the hierarchy.
            var replacement = Instantiate(original, _templates.transform);
            replacement.SetActive(true);
            var values = replacement.GetComponent<UnitBaseEffectValues>() ?? replacement.AddComponent<UnitBaseEffectValues>();
            values.original = original;
            // Keys are rebased onto the clone's own prefix; for example, x:y under reference key x
            // becomes b:y, the form UnitBaseEffectValues reapplies.
            values.keys = effects.Select(value => "b:" + value.key.Substring(reference.Key.Length + 1))
                .ToArray();
            values.numbers = effects.Select(value => value.number).ToArray();
            _references.Add(reference);
            reference.Replace(replacement);
            Prepare(replacement, reference.Key, settings, depth + 1, visited);
            ApplyFields(UnitBaseStatCatalog.Scan(replacement, reference.Key), settings);
            WeaponRuntimeState.TagEffectVariants(replacement, reference.Key, new WeaponSlotSettings
            {
                values = effects.ToList()
            });
            visited.Remove(original);
        }
    }

    private void Restore()
    {
        // Only references whose owner and original asset still exist are switched back.
        foreach (var reference in _references)
            if (reference.Owner != null && reference.Asset != null) reference.Replace(reference.Asset);
        _references.Clear();
        if (_templates != null)
        {
            _templates.SetActive(false);
            Destroy(_templates);
            _templates = null;
        }
        // Write may be null, and a field without one keeps its current value.
        if (_fields is not null)
            for (var index = 0; index < _fields.Count; ++index)
                _fields[index].Field.Write?.Invoke(_original[index].number);
    }

    private void OnDestroy()
    {
        if (_templates != null) Destroy(_templates);
    }
}

internal static class UnitBaseRuntime
{
    /// <summary>
    /// Per-thread stack of open preview scopes, linked through Previous.
    /// </summary>
    [ThreadStatic] private static PreviewScope s_preview;

    internal static PreviewScope BeginPreview(UnitEditorManager manager)
    {
        var scope = new PreviewScope { Previous = s_preview, Manager = manager };
        s_preview = scope;
        return scope;
    }

    internal static void EndPreview(PreviewScope scope)
    {
        // Pops only when the given scope is on top, so ending scopes out of order leaves the stack
        // unchanged.
        if (ReferenceEquals(s_preview, scope)) s_preview = scope?.Previous;
    }

    internal static void Spawn(UnitBlueprint blueprint, GameObject instance, Team team)
    {
        if (instance?.GetComponent<Unit>() == null || blueprint.UnitBase == null) return;
        // Nothing is applied unless the spawned object's database ID equals the ID of the
        // blueprint's base asset.
        if (UnitRiderCatalog.Id(instance) != UnitRiderCatalog.Id(blueprint.UnitBase)) return;
        var manager = s_preview?.Manager;
        // During a preview for this manager, the blueprint it edits takes the unsaved editor
        // settings; other spawns use the stored blueprint settings.
        var settings = manager != null && ReferenceEquals(UnitRiderRuntime.Body(manager), blueprint)
            ? UnitBaseData.ForEditor(manager)
            : UnitBaseData.Get(blueprint);
        // Settings saved for a different base, or with base ID 0, are ignored.
        if (settings?.HasValues != true || !settings.Matches(UnitRiderCatalog.Id(blueprint.UnitBase))) return;
        // Any failure is logged as a warning and spawning carries on.
        try
        {
            if (settings.values.Count > 0)
                (instance.GetComponent<UnitBaseRuntimeState>() ?? instance.AddComponent<UnitBaseRuntimeState>())
                    .Apply(settings, blueprint.UnitBase);
            if (settings.colors.Count > 0)
                (instance.GetComponent<UnitBaseColors>() ?? instance.AddComponent<UnitBaseColors>())
                    .Apply(blueprint.UnitBase, settings, team);
        }
        catch (Exception exception)
        {
            BetterTracingPlugin.LogPluginWarning("Could not apply custom base settings: " + exception);
        }
    }

    internal sealed class PreviewScope
    {
        internal PreviewScope Previous;
        internal UnitEditorManager Manager;
    }
}

[HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetTeamColors))]
internal static class UnitBaseSpawnSettingsPatch
{
    private static void Postfix(UnitBlueprint __instance, GameObject g, Team team) => UnitBaseRuntime.Spawn(__instance, g, team);
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.RespawnUnit))]
internal static class UnitBasePreviewSettingsPatch
{
    /// <summary>
    /// Prefix pushes a scope and Finalizer pops it even when RespawnUnit throws; returning
    /// __exception rethrows the same exception.
    /// </summary>
    private static void Prefix(UnitEditorManager __instance, out UnitBaseRuntime.PreviewScope __state)
    {
        __state = UnitBaseRuntime.BeginPreview(__instance);
    }

    private static Exception Finalizer(UnitBaseRuntime.PreviewScope __state, Exception __exception)
    {
        UnitBaseRuntime.EndPreview(__state);
        return __exception;
    }
}
