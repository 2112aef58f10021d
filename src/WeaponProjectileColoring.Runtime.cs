/*
 * Limits how often one projectile can damage the same target. Projectiles with a ProjectileHit
 * whose allowRepeat is off get a WeaponProjectileDamageState, which records hit targets in a
 * ledger. The Hit prefix drops contacts with a target already hit. The DoGameplayEffects
 * transpiler sends the native TakeDamage call through ImpactDamage, so the ledger decides whether
 * damage lands. ExplosionDamage does the same for blasts and lets the ledger set the amount. Until
 * Begin adds the state, every contact and damage passes unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Per projectile: the instance ids of its limited ProjectileHit parts and the damage ledger keyed
/// by target.
/// </summary>
internal sealed class WeaponProjectileDamageState : MonoBehaviour
{
    private readonly ProjectileDamageLedger _hits = new ProjectileDamageLedger();
    private readonly HashSet<int> _limitedComponents = new HashSet<int>();

    /// <summary>
    /// Resets the ledger and the limited set on each call, so each Begin starts with no hits
    /// recorded; with configured false nothing is limited.
    /// </summary>
    internal void Begin(bool configured)
    {
        _hits.Begin();
        _limitedComponents.Clear();
        if (!configured) return;
        foreach (var hit in GetComponentsInChildren<ProjectileHit>(true))
            if (!hit.allowRepeat) _limitedComponents.Add(hit.GetInstanceID());
    }

    internal bool Limited(ProjectileHit hit)
    {
        return hit != null && _limitedComponents.Contains(hit.GetInstanceID());
    }

    /// <summary>
    /// An explosion with no ProjectileHit above it counts as limited whenever any part of this
    /// projectile is limited.
    /// </summary>
    internal bool Limited(Explosion explosion)
    {
        var hit = explosion.GetComponentInParent<ProjectileHit>();
        return hit != null ? Limited(hit) : _limitedComponents.Count > 0;
    }

    /// <summary>
    /// Hits are keyed by the owning unit when there is one, so several colliders of one unit count
    /// as one target.
    /// </summary>
    private static int TargetId(Damagable target)
    {
        var unit = target.GetComponentInParent<Landfall.TABS.Unit>();
        return unit != null ? unit.GetInstanceID() : target.GetInstanceID();
    }
    internal bool AlreadyHit(Damagable target) { return target != null && _hits.Contains(TargetId(target)); }
    internal bool TryDamage(Damagable target, float damage) { return target == null || _hits.TryDamage(TargetId(target), damage); }
    internal void BlastDamage(Damagable target, float damage, Vector3 direction, Landfall.TABS.Unit source,
        DamageType damageType, Explosion explosion, bool percentageDamage)
    {
        float actual;
        // Keyed by explosion and target; the ledger may hand back a changed amount in actual, and
        // is told whether the explosion has a percentDamage above zero.
        if (_hits.TryBlastDamage(explosion.GetInstanceID(), TargetId(target), damage,
            percentageDamage, explosion.percentDamage > 0.0f, out actual))
            target.TakeDamage(actual, direction, source, damageType);
    }
}

internal static class WeaponProjectileDamage
{
    internal static void Begin(GameObject projectile, bool configured)
    {
        var state = projectile.GetComponent<WeaponProjectileDamageState>();
        // The state is added only when configured and some ProjectileHit, inactive children
        // included, has allowRepeat off; an existing state is reset either way.
        if (state == null && configured &&
            projectile.GetComponentsInChildren<ProjectileHit>(true).Any(hit => !hit.allowRepeat))
            state = projectile.AddComponent<WeaponProjectileDamageState>();
        state?.Begin(configured);
    }

    internal static bool AllowContact(ProjectileHit projectile, RaycastHit hit)
    {
        var state = projectile.GetComponentInParent<WeaponProjectileDamageState>();
        // A contact is blocked only when this ProjectileHit is limited and the Damagable above the
        // struck collider was already hit; a collider with no Damagable passes.
        if (state == null || !state.Limited(projectile)) return true;
        var target = hit.transform != null ? hit.transform.GetComponentInParent<Damagable>() : null;
        return !state.AlreadyHit(target);
    }

    internal static void ImpactDamage(Damagable target, float damage, Vector3 direction,
        Landfall.TABS.Unit source, DamageType damageType, ProjectileHit projectile)
    {
        var state = projectile.GetComponentInParent<WeaponProjectileDamageState>();
        // A limited hit that the ledger refuses returns before TakeDamage, so that damage never
        // lands.
        if (state != null && state.Limited(projectile) && !state.TryDamage(target, damage)) return;
        target.TakeDamage(damage, direction, source, damageType);
    }

    internal static void ExplosionDamage(Damagable target, float damage, Vector3 direction,
        Landfall.TABS.Unit source, DamageType damageType, Explosion explosion, bool percentageDamage)
    {
        var state = explosion.GetComponentInParent<WeaponProjectileDamageState>();
        if (state != null && state.Limited(explosion))
            state.BlastDamage(target, damage, direction, source, damageType, explosion, percentageDamage);
        else target.TakeDamage(damage, direction, source, damageType);
    }
}

[HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "Hit")]
internal static class WeaponRepeatedContactPatch
{
    private static bool Prefix(ProjectileHit __instance, RaycastHit sentHit) { return WeaponProjectileDamage.AllowContact(__instance, sentHit); }
}

[HarmonyLib.HarmonyPatch(typeof(ProjectileHit), "DoGameplayEffects")]
internal static class WeaponRepeatedImpactPatch
{
    /// <summary>
    /// Turns the single TakeDamage call into a static call to ImpactDamage. The original arguments
    /// stay on the stack, and an inserted ldarg_0 adds this ProjectileHit as the last one. Any
    /// count other than one throws, so a changed native method stops the patch.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var source = AccessTools.Method(typeof(Damagable), nameof(Damagable.TakeDamage),
            new[] { typeof(float), typeof(Vector3), typeof(Landfall.TABS.Unit), typeof(DamageType) });
        var replacement = AccessTools.Method(typeof(WeaponProjectileDamage), nameof(WeaponProjectileDamage.ImpactDamage));
        var code = instructions.Select(instruction => new CodeInstruction(instruction)).ToList();
        var replacements = 0;
        for (var index = 0; index < code.Count; index++)
        {
            var instruction = code[index];
            if (!instruction.Calls(source)) continue;
            // Labels and blocks move onto the inserted load, so branches to the call also run it.
            code.Insert(index++, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0)
                .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction));
            instruction.opcode = System.Reflection.Emit.OpCodes.Call;
            instruction.operand = replacement;
            replacements++;
        }
        if (replacements != 1)
            throw new InvalidOperationException("Native projectile impact damage call changed (expected one call).");
        return code;
    }
}
