/*
 * Scales explosion damage dealt to units on the explosion's own team. Configure puts a multiplier
 * component on every Explosion under an effect. The transpiler redirects both damage calls in
 * Explosion.Explode to TakeDamage, which adjusts damage only where that component exists. It then
 * hands the call on to WeaponProjectileDamage.ExplosionDamage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponExplosionDamageState : MonoBehaviour
    {
        /// <summary>
        /// Default of 1 leaves friendly damage unscaled.
        /// </summary>
        public float friendlyMultiplier = 1f;
    }

    internal static class WeaponExplosionDamage
    {
        internal static void Configure(GameObject effect, float multiplier)
        {
            foreach (var explosion in effect.GetComponentsInChildren<Explosion>(true))
            {
                // Reuses an existing component, so a repeated Configure overwrites the multiplier
                // instead of stacking.
                var state = explosion.GetComponent<WeaponExplosionDamageState>() ?? explosion.gameObject.AddComponent<WeaponExplosionDamageState>();
                state.friendlyMultiplier = multiplier;
            }
        }

        /// <summary>
        /// The parameter order matches the stack at the rewritten call site: the former instance
        /// target, the four original arguments, then the two values the transpiler pushes.
        /// </summary>
        internal static void TakeDamage(
            Damagable target,
            float damage,
            Vector3 direction,
            Unit source,
            DamageType damageType,
            Explosion explosion,
            bool percentageDamage)
        {
            var state = explosion.GetComponent<WeaponExplosionDamageState>();
            if (state != null)
            {
                // The team comes from a TeamHolder above the explosion if present, otherwise from
                // the source unit or the unit holding the explosion; a target with no Unit is
                // never friendly.
                var victim = target.GetComponentInParent<Unit>();
                var teams = explosion.GetComponentInParent<TeamHolder>();
                var origin = source != null ? source : explosion.GetComponentInParent<Unit>();
                bool friendly = victim != null
                    && (teams != null ? victim.Team == teams.team : origin != null && victim.Team == origin.Team);
                damage = WeaponFriendlyDamageRules.Scale(damage, friendly, state.friendlyMultiplier);
                // A zero multiplier on a friendly target skips the damage call entirely.
                if (friendly && state.friendlyMultiplier == 0f)
                    return;
            }
            // Explosions without the state component pass their damage through unchanged.
            WeaponProjectileDamage.ExplosionDamage(target, damage, direction, source, damageType, explosion, percentageDamage);
        }
    }

    [HarmonyPatch(typeof(Explosion), "Explode")]
    internal static class WeaponExplosionDamagePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var takeDamage = AccessTools.Method(typeof(Damagable), nameof(Damagable.TakeDamage), new[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) });
            // Edits copies of the instructions, so the call references collected next point into
            // this list and can be found with IndexOf.
            var code = instructions.Select(instruction => new CodeInstruction(instruction)).ToList();
            var calls = code.Where(instruction => instruction.Calls(takeDamage)).ToList();
            // The flat damage call, then the percentage-of-max-health call; any other count means the
            // game method changed and the patch refuses to guess.
            if (calls.Count != 2)
                throw new InvalidOperationException("Native explosion damage calls changed (expected two calls).");
            // The index is looked up again on each pass because the first insertion shifts every
            // later position. Labels and blocks move onto the first inserted load, so jumps that
            // reached the call now run the loads first.
            for (var part = 0; part < 2; part++)
            {
                // Loads the Explosion and the percentageDamage flag as the extra last arguments.
                code.InsertRange(code.IndexOf(calls[part]), new[] { new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(calls[part]).MoveBlocksFrom(calls[part]), new CodeInstruction(part == 0 ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1) });
                // Changed to a plain call because the replacement is static and takes the former
                // instance as its first argument.
                calls[part].opcode = OpCodes.Call;
                calls[part].operand = AccessTools.Method(typeof(WeaponExplosionDamage), nameof(WeaponExplosionDamage.TakeDamage));
            }
            return code;
        }
    }
}
