using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponExplosionDamageState : MonoBehaviour
    {
        /// <summary>
        /// 1 leaves allied damage unchanged.
        /// </summary>
        public float friendlyMultiplier = 1f;
    }

    internal static class WeaponExplosionDamage
    {
        internal static void Configure(GameObject effect, float multiplier)
        {
            // Inactive children are included, and an existing state is reused.
            foreach (var explosion in effect.GetComponentsInChildren<Explosion>(true))
            {
                var state = explosion.GetComponent<WeaponExplosionDamageState>() ?? explosion.gameObject.AddComponent<WeaponExplosionDamageState>();
                state.friendlyMultiplier = multiplier;
            }
        }

        internal static void TakeDamage(
            Damagable target,
            float damage,
            Vector3 direction,
            Unit source,
            DamageType damageType,
            Explosion explosion,
            bool percentageDamage)
        {
            // Explosions without a state pass their damage through unchanged.
            var state = explosion.GetComponent<WeaponExplosionDamageState>();
            if (state != null)
            {
                var victim = target.GetComponentInParent<Unit>();
                var teams = explosion.GetComponentInParent<TeamHolder>();
                var origin = source != null ? source : explosion.GetComponentInParent<Unit>();
                // The nearest TeamHolder above the explosion decides the team first. Without one,
                // the source unit does, or the unit above the explosion. A target without a Unit
                // is never friendly.
                bool friendly = victim != null
                    && (teams != null ? victim.Team == teams.team : origin != null && victim.Team == origin.Team);
                damage = WeaponFriendlyDamageRules.Scale(damage, friendly, state.friendlyMultiplier);
                // A zero multiplier skips the damage call for allies entirely.
                if (friendly && state.friendlyMultiplier == 0f)
                    return;
            }
            WeaponProjectileDamage.ExplosionDamage(target, damage, direction, source, damageType, explosion, percentageDamage);
        }
    }
}
