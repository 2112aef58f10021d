/*
 * Saves weapon settings for the case where both hands hold the same weapon, and describes one
 * editable weapon value. TrySave checks that the editor is in Both mode with matching nonzero
 * weapon IDs and that the draft fits the selected asset and its resolved projectile. It then
 * equips a projectile on the other hand and writes separate clones of the draft to both hands.
 * WeaponParameter reads and writes one value through delegates and enforces its range and integer
 * rounding.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod {
  internal static class UnitWeaponBoth {
    static readonly System.Reflection.FieldInfo RightProjectile = AccessTools.Field(typeof(UnitEditorManager), "projectileMainHand");
    static readonly System.Reflection.FieldInfo LeftProjectile = AccessTools.Field(typeof(UnitEditorManager), "projectileOffhand");

    /// <summary>
    /// Requires Both mode and two equipped weapons with the same nonzero ID.
    /// </summary>
    internal static bool SameWeapons(UnitEditorManager manager) {
      if (manager == null || manager.WeaponHandMode != UnitEditorManager.WeaponMode.Both) return false;
      var right = manager?.GetEquipedWeapon(true)?.prop?.gameObject;
      var left = manager?.GetEquipedWeapon(false)?.prop?.gameObject;
      var id = UnitWeaponData.Id(right);
      return right != null && left != null && id.m_ID != 0 && id == UnitWeaponData.Id(left);
    }

    internal static bool TrySave(UnitEditorManager manager, bool right, GameObject asset, GameObject projectile, WeaponSlotSettings draft) {
      if (!SameWeapons(manager) || draft == null) return false;
      var selected = manager.GetEquipedWeapon(right);
      var opposite = manager.GetEquipedWeapon(!right);
      // Rejects the draft when the selected hand's prop differs from the asset or the draft
      // belongs to another weapon.
      if (selected.prop.gameObject != asset || !draft.Matches(UnitWeaponData.Id(asset))) return false;
      var selectedProjectile = manager.GetProjectile(selected);
      if (WeaponShotAssets.Resolve(asset, selectedProjectile?.gameObject) != projectile || !draft.MatchesProjectile(UnitWeaponData.Id(projectile))) return false;
      var field = right ? RightProjectile : LeftProjectile;
      if (field == null) return false;
      var projectileValue = field.GetValue(manager) as ProjectileEntity;
      // With no projectile stored for the selected hand, the selected weapon's projectile is
      // copied only if the opposite hand does not already fire the target projectile.
      if (projectileValue == null) {
        var oppositeProjectile = opposite.projectile?.gameObject;
        if (UnitWeaponData.Id(oppositeProjectile) != UnitWeaponData.Id(projectile)) projectileValue = selectedProjectile;
      }

      // Two clones keep the hands independent, so a later edit to one side does not change the
      // other.
      var rightDraft = draft.Clone();
      var leftDraft = draft.Clone();
      manager.EquipProjectile(projectileValue, !right);
      var data = UnitWeaponData.ForEditor(manager);
      data.right = rightDraft;
      data.left = leftDraft;
      return true;
    }
  }

  internal sealed class WeaponParameter {
    internal string Key, Label, Hint, Member;
    internal Component Owner;
    internal Explosion PercentageOwner;
    internal WeaponCategory Category;
    internal WeaponValueKind Kind;
    internal bool Integer;
    internal float Min = float.MinValue, Max = float.MaxValue, Step = 0.1f;
    internal string[] Choices, LinkedKeys;
    internal bool Sound, InlineSoundPitch, InlineSoundControl, UnitChoice;
    internal string SoundPitchKey, SoundVolumeKey;
    internal Func<float> Read;
    internal Action<float> Write;
    internal Func<string> ReadText;
    internal Action<string> WriteText;

    internal WeaponSettingValue Value() => new WeaponSettingValue { key = Key, number = Read?.Invoke() ?? 0f, text = ReadText?.Invoke() };
    /// <summary>
    /// Tries the invariant culture first, then the current one, and rejects non-finite values.
    /// Rounding happens before the range check, so with Integer set and Max 3, "2.6" gives 3 and
    /// passes while "3.6" gives 4 and fails.
    /// </summary>
    internal bool TryNumber(string text, out float number) {
      if (!float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) &&
          !float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out number)) return false;
      if (!FormationMember.Finite(number)) return false;
      if (Integer) number = (float)Math.Round(number);
      return number >= Min && number <= Max;
    }
    /// <summary>
    /// Text values write an empty string in place of null. Numbers that are out of range or not
    /// finite are dropped without any write.
    /// </summary>
    internal void Apply(WeaponSettingValue value) {
      if (Kind == WeaponValueKind.Text) WriteText?.Invoke(value.text ?? "");
      else if (FormationMember.Finite(value.number) && value.number >= Min && value.number <= Max) Write?.Invoke(Integer ? (float)Math.Round(value.number) : value.number);
    }
  }
}
