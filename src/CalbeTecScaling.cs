/*
 * Keeps per-component data so distance and hit-percentage settings can be edited apart from unit
 * size. Started stores a native scale recorded by the runtime postfixes, and Wrap replaces a
 * parameter's read and write delegates. HitPercentage serves the value read by both the editor and
 * the patched damage code.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Landfall.TABS;
namespace Tabs.PersistentHealth.Mod {
 /// <summary>
 /// Holds an edited hit percentage for the component at position index among same-type components
 /// on this object.
 /// </summary>
 internal sealed class CalbeTecHitPercentage : MonoBehaviour {
  public int index;
  public float number;
 }
 internal static class CalbeTecScaling {
  /// <summary>
  /// Weak keys let a component be collected without this table keeping it alive.
  /// </summary>
  private static readonly ConditionalWeakTable<Component, NativeScale> Scales = new ConditionalWeakTable<Component, NativeScale>();
  private sealed class NativeScale {
   internal float Value;
  }
  internal const string BlackHole = "rwdseerfd.unity脚本存储文件夹.黑洞吸引.黑洞吸引类";
  internal const string TorsoForce = "rwdseerfd.unity脚本存储文件夹.雷电龙类.躯干力度.添加躯干力";
  internal static void Started(Component owner, float scale) {
   // Scales that fail FormationMember.Finite or are near zero are ignored, because Read divides by
   // them.
   if(!FormationMember.Finite(scale) || Math.Abs(scale) < 1e-20f) return;
   // Add throws on an existing key, so any earlier entry is removed first.
   Scales.Remove(owner);
   Scales.Add(owner, new NativeScale { Value = scale });
  }
  private static float Scale(Component owner) {
   NativeScale value;
   // Defaults to 1 until Start has recorded a scale.
   return Scales.TryGetValue(owner, out value) ? value.Value : 1f;
  }
  internal static void Wrap(Component owner, string member, WeaponParameter parameter) {
   if(owner.GetType().Assembly.GetName().Name == "DARK" && owner.GetType().Name == "TakeDamagePercent" && member == "percent") {
    Action<float> writePercentage = parameter.Write;
    parameter.Read = () => HitPercentage(owner, 0.1f);
    parameter.Write = number => {
     writePercentage(number);
     // The index tells apart several TakeDamagePercent components on one object; the second one
     // gets index 1.
     int index = Array.IndexOf(owner.gameObject.GetComponents(owner.GetType()), owner);
     CalbeTecHitPercentage data = null;
     foreach(CalbeTecHitPercentage item in owner.GetComponents<CalbeTecHitPercentage>()) if(item.index == index) { data = item; break; }
     if(data == null) data = owner.gameObject.AddComponent<CalbeTecHitPercentage>();
     data.index = index;
     data.number = number;
    };
    return;
   }
   string type = owner.GetType().FullName;
   bool calbeTecHitRange = type == BlackHole && (member == "杀死单位距离" || member == "最大影响距离" || member == "缩放最大影响距离")
    || type == TorsoForce && member == "最大生效距离";
   if(owner.GetType().Assembly.GetName().Name != "CalbeTec's Units-part3" || !calbeTecHitRange) return;
   Func<float> read = parameter.Read;
   Action<float> write = parameter.Write;
   // Editor values leave out native size: with scale 2, a stored 10 reads as 5, and writing 6
   // stores 12.
   parameter.Read = () => read() / Scale(owner);
   parameter.Write = value => write(value * Scale(owner));
   parameter.Hint = type == TorsoForce ? "Support range before native body-size scaling. Used when Automatic torso support distance is off."
    : "Distance before CalbeTec's native body-size multiplier. Larger units affect a wider area.";
  }
  internal static float HitPercentage(Component owner, float original) {
   int index = Array.IndexOf(owner.gameObject.GetComponents(owner.GetType()), owner);
   foreach(CalbeTecHitPercentage item in owner.GetComponents<CalbeTecHitPercentage>())
    if(item.index == index) return item.number;
   return original;
  }
 }
}
