/*
 * Records which targets the current projectile has damaged so each is hit once, and joins a
 * blast's flat damage with its later percentage part. Begin clears both records.
 */
using System.Collections.Generic;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class ProjectileDamageLedger
    {
        private readonly HashSet<int> _damaged = new HashSet<int>();
        private readonly Dictionary<int, (int Target, float Damage)> _pending =
            new Dictionary<int, (int Target, float Damage)>();

        internal void Begin()
        {
            _damaged.Clear();
            _pending.Clear();
        }

        internal bool Contains(int target)
        {
            return _damaged.Contains(target);
        }

        internal bool TryDamage(int target, float damage)
        {
            if (_damaged.Contains(target))
                return false;
            // Only positive damage that FormationMember.Finite accepts marks the target. A zero or
            // rejected hit returns true but leaves the target open to a later hit.
            if (FormationMember.Finite(damage) && damage > 0)
                _damaged.Add(target);
            return true;
        }

        internal bool TryBlastDamage(int blast, int target, float damage,
            bool percentageDamage, bool hasPercentage, out float combined)
        {
            combined = damage;
            // A flat part with a percentage still to come is held per blast and reported as not
            // applied. Example: flat 10 is held for target 4, then percentage 5 on target 4 gives
            // combined 15. If the percentage hits a different target, the held 10 is dropped.
            if (!percentageDamage && hasPercentage)
            {
                _pending[blast] = (target, damage);
                return false;
            }
            if (percentageDamage && _pending.TryGetValue(blast, out var heldFlat))
            {
                _pending.Remove(blast);
                if (heldFlat.Target == target)
                    combined += heldFlat.Damage;
            }
            return TryDamage(target, combined);
        }
    }
}
