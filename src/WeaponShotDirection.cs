using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Keeps a ranged weapon's shot direction mode and turns each shot it fires to that mode.
    /// </summary>
    internal static class WeaponShotDirection
    {
        internal static float Mode(RangeWeapon weapon) => State(weapon, false)?.mode ?? 0;

        /// <summary>
        /// Modes outside the row's choices are ignored.
        /// </summary>
        internal static void Set(RangeWeapon weapon, int mode)
        {
            if (weapon == null || mode < 0 || mode >= WeaponShotDirectionRules.Names.Length) return;
            var state = State(weapon, mode != 0);
            if (state != null) state.mode = mode;
        }

        internal static void Turn(RangeWeapon weapon, GameObject shot)
        {
            int mode = (int)Mode(weapon);
            if (mode == 0 || shot == null) return;
            Unit unit = weapon.connectedData?.unit ?? weapon.GetComponentInParent<Unit>();
            Vector3 aim = shot.transform.forward;
            Vector3 toTarget = unit?.data?.targetMainRig != null ? unit.data.targetMainRig.position - shot.transform.position : aim;
            Vector3 facing = unit?.data?.characterForwardObject != null ? unit.data.characterForwardObject.forward : aim;
            Vector3? direction = WeaponShotDirectionRules.Direction(mode, toTarget, facing);
            if (direction.HasValue) shot.transform.rotation = Quaternion.FromToRotation(aim, direction.Value) * shot.transform.rotation;
        }

        private static WeaponShotDirectionState State(RangeWeapon weapon, bool create)
        {
            if (weapon == null) return null;
            var state = weapon.GetComponents<WeaponShotDirectionState>().FirstOrDefault(item => item.weapon == weapon);
            if (state == null && create) { state = weapon.gameObject.AddComponent<WeaponShotDirectionState>(); state.weapon = weapon; }
            return state;
        }
    }

    /// <summary>
    /// Sits beside the weapon, so copies of the weapon keep its mode.
    /// </summary>
    internal sealed class WeaponShotDirectionState : MonoBehaviour
    {
        public RangeWeapon weapon;
        public int mode;
    }

    [HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
    internal static class WeaponShotDirectionPatch
    {
        /// <summary>
        /// Turns the shot before the game sets its stats, so they follow the new direction.
        /// </summary>
        private static void Prefix(RangeWeapon __instance, GameObject spawnedObject) => WeaponShotDirection.Turn(__instance, spawnedObject);
    }
}
