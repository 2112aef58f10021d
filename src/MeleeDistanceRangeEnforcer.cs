/*
 * A per-unit component keeps a melee-distance unit's attack and preferred distances forced, and
 * once ECS is ready it copies them into the unit's ECS range data. Initialize forces the values
 * immediately. Start waits one frame before enabling the ECS sync. LateUpdate reapplies at most
 * every 0.1 s of unscaled time, and weapon range is re-read at most once per second. The component
 * destroys itself when its unit is gone or its blueprint no longer carries the marker.
 */
using System.Collections;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class MeleeDistanceRangeEnforcer : MonoBehaviour
    {
        private Unit _unit;
        private WeaponHandler _weaponHandler;
        /// <summary>
        /// Starts at the 0.1 floor that AttackRange clamps to, until the first refresh reads the
        /// weapons.
        /// </summary>
        private float _combinedAttackDistance = .1f;
        private float _nextWeaponRangeRefreshAt;
        private float _nextApplyAt;
        private bool _ecsReady;

        internal void Initialize(Unit unit)
        {
            _unit = unit;
            _nextApplyAt = 0;
            RefreshWeaponRange();
            MeleeDistanceRuntime.Force(_unit, _combinedAttackDistance);
        }

        private IEnumerator Start()
        {
            // Yielding one frame means SyncRange is skipped in Initialize and in any Apply that
            // runs before the frame after Start begins.
            yield return null;
            _ecsReady = true;
            RefreshWeaponRange();
            Apply();
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the 0.1 s throttle running when the game's time scale is slowed
            // or set to zero.
            if (Time.unscaledTime < _nextApplyAt)
                return;
            _nextApplyAt = Time.unscaledTime + .1f;
            Apply();
        }

        internal void Apply()
        {
            if (_unit == null || !MeleeDistanceRuntime.Uses(_unit.unitBlueprint))
            {
                Destroy(this);
                return;
            }
            if (Time.unscaledTime >= _nextWeaponRangeRefreshAt)
                RefreshWeaponRange();

            MeleeDistanceRuntime.Force(_unit, _combinedAttackDistance);
            if (!_ecsReady)
                return;
            // Any exception from the ECS sync is swallowed, so a failed sync still leaves this
            // call's Force in place.
            try { MeleeDistanceRuntime.SyncRange(_unit); } catch { }
        }

        private void RefreshWeaponRange()
        {
            // The next refresh time is set before the null check, so a missing unit still waits a
            // second before the next attempt. The weapon handler is looked up once, including
            // inactive children, and is then cached.
            _nextWeaponRangeRefreshAt = Time.unscaledTime + 1;
            if (_unit == null)
                return;
            if (_weaponHandler == null)
                _weaponHandler = _unit.GetComponentInChildren<WeaponHandler>(true);
            _combinedAttackDistance = MeleeDistanceRuntime.CombinedAttackRange(_unit, _weaponHandler);
        }
    }
}
