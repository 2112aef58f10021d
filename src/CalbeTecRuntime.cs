/*
 * Patches the unit pack at runtime with Harmony. Start postfixes record each range component's
 * native body scale. DoEffect transpilers send effect lookups through FindEffect, and a transpiler
 * on the hit-percentage effect routes its constant through a stored per-component value. Install
 * patches once, and only after the black hole type resolves from the expected assembly; otherwise
 * it returns without marking itself installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
namespace Tabs.PersistentHealth.Mod {
 internal static class CalbeTecRuntime {
  private static bool _installed;
  internal static void Install(Harmony harmony) {
   if(_installed) return;
   Type blackHoleType = AccessTools.TypeByName(CalbeTecScaling.BlackHole);
   if(blackHoleType == null || blackHoleType.Assembly.GetName().Name != "CalbeTec's Units-part3") return;
   MethodInfo blackHoleStart = AccessTools.DeclaredMethod(blackHoleType, "Start");
   if(blackHoleStart != null) harmony.Patch(blackHoleStart, postfix: new HarmonyMethod(typeof(CalbeTecRuntime), nameof(Started)));
   Type torsoType = AccessTools.TypeByName(CalbeTecScaling.TorsoForce);
   if(torsoType?.Assembly.GetName().Name == "CalbeTec's Units-part3") {
    MethodInfo torsoStart = AccessTools.DeclaredMethod(torsoType, "Start");
    harmony.Patch(torsoStart, postfix: new HarmonyMethod(typeof(CalbeTecRuntime), nameof(TorsoStarted)));
   }
   foreach(string typeName in new[] { "WeaponAddEffectPoss", "rwdseerfd.角色类.小兵类.毒液佣兵.MeleeWeaponAddEffect加强版" }) {
    Type attackType = AccessTools.TypeByName(typeName);
    if(attackType == null || !CalbeTecReferences.IsAssembly(attackType.Assembly.GetName().Name)) continue;
    MethodInfo doEffect = AccessTools.DeclaredMethod(attackType, "DoEffect");
    if(doEffect != null) harmony.Patch(doEffect, transpiler: new HarmonyMethod(typeof(CalbeTecRuntime), nameof(EffectLookup)));
   }
   Type takeDamageType = AccessTools.TypeByName("TakeDamagePercent");
   if(takeDamageType?.Assembly.GetName().Name == "DARK") {
    MethodInfo takeDamage = AccessTools.DeclaredMethod(takeDamageType, "DoEffect");
    harmony.Patch(takeDamage, transpiler: new HarmonyMethod(typeof(CalbeTecRuntime), nameof(Percentage)));
   }
   _installed = true;
  }
  private static void Started(Component __instance) {
   // The black hole uses its own world x scale as the native scale.
   CalbeTecScaling.Started(__instance, __instance.transform.lossyScale.x);
  }
  private static void TorsoStarted(Component __instance) {
   float compensation = (float)AccessTools.Field(__instance.GetType(), "缩放补偿").GetValue(__instance);
   // The torso force uses the root's local x scale multiplied by its own 缩放补偿 field.
   CalbeTecScaling.Started(__instance, __instance.transform.root.localScale.x * compensation);
  }
  private static Component FindEffect(Component target, Type type, Component attack) {
   UnitEffectBase prefab = AccessTools.Field(attack.GetType(), "EffectPrefab")?.GetValue(attack) as UnitEffectBase;
   // Without an EffectPrefab on the attack, this behaves like the original call and returns the
   // first effect of that type.
   if(prefab == null) return target.GetComponentInChildren(type);
   UnitEffectBase[] matching = target.GetComponentsInChildren<UnitEffectBase>().Where(effect => effect.GetType() == type).ToArray();
   // Id matching applies only when the prefab or an existing effect carries the variant marker;
   // otherwise the first match is kept.
   if(prefab.GetComponent<CalbeTecEffectVariant>() == null && !matching.Any(effect => effect.GetComponent<CalbeTecEffectVariant>() != null))
    return target.GetComponentInChildren(type);
   // Returns null when no existing effect of that exact type shares the prefab's effectID.
   return matching.FirstOrDefault(effect => effect.effectID == prefab.effectID);
  }
  private static IEnumerable<CodeInstruction> EffectLookup(IEnumerable<CodeInstruction> instructions) {
   foreach(CodeInstruction instruction in instructions) {
    MethodInfo method = instruction.operand as MethodInfo;
    if(method == null || method.Name != "GetComponentInChildren" || method.DeclaringType != typeof(Component)
      || !method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Type) })) {
     yield return instruction;
     continue;
    }
    // The original call already has target and type on the stack. Pushing this adds the attack as
    // FindEffect's third argument, and the static call takes the place of the dropped original
    // instruction.
    CodeInstruction attack = new CodeInstruction(OpCodes.Ldarg_0);
    // Labels move to the inserted load, so jumps that targeted the call now run that load as well.
    attack.labels.AddRange(instruction.labels);
    instruction.labels.Clear();
    yield return attack;
    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CalbeTecRuntime), nameof(FindEffect), new[] { typeof(Component), typeof(Type), typeof(Component) }));
   }
  }
  private static IEnumerable<CodeInstruction> Percentage(IEnumerable<CodeInstruction> instructions) {
   foreach(CodeInstruction instruction in instructions) {
    // Every 0.1 float constant becomes HitPercentage(this, 0.1), which yields the stored override,
    // or 0.1 when none exists.
    if(instruction.opcode == OpCodes.Ldc_R4 && Equals(instruction.operand, 0.1f)) {
     CodeInstruction comp = new CodeInstruction(OpCodes.Ldarg_0);
     comp.labels.AddRange(instruction.labels);
     instruction.labels.Clear();
     yield return comp;
     yield return instruction;
     yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CalbeTecScaling), nameof(CalbeTecScaling.HitPercentage)));
    } else yield return instruction;
   }
  }
 }
 /// <summary>
 /// Empty marker; when it is present, FindEffect switches to effectID matching.
 /// </summary>
 internal sealed class CalbeTecEffectVariant : MonoBehaviour {}
}
