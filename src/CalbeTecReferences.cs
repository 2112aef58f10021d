/*
 * Finds every serialized field on the pack's own components under a unit's root that points at an
 * effect or prefab outside that unit, and yields a reference for each one. The caller can later
 * swap the field to a clone through that reference. Collect is a lazy iterator, so nothing is
 * scanned until the result is enumerated. Template and External decide which assets count, and
 * each Replace writes back through reflection when it is invoked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
namespace Tabs.PersistentHealth.Mod {
 internal static class CalbeTecReferences {
  internal static bool IsAssembly(string name) {
   return name == "CalbeTec的兵种" || name == "DARK" || name == "CalbeTec's Units-part3";
  }
  /// <summary>
  /// Walks parents from node up to root, stopping before root; an ancestor with either template
  /// marker or named BetterTracingWeaponEffects makes the node part of a template.
  /// </summary>
  private static bool Template(Transform node, Transform root) {
   for(; node != null && node != root; node = node.parent)
    if(node.GetComponent<AbilityTemplateMarker>() != null || node.GetComponent<UnitBaseTemplateMarker>() != null || node.name == "BetterTracingWeaponEffects") return true;
   return false;
  }
  private static bool External(GameObject asset, GameObject root) {
   return asset != null && asset.GetComponent<Unit>() == null && (!asset.transform.IsChildOf(root.transform) || Template(asset.transform, root.transform));
  }
  internal static IEnumerable<UnitWeaponCatalog.AssetReference> Collect(GameObject root, string prefix) {
   foreach(Component component in root.GetComponentsInChildren<Component>(true)) {
    if(component == null || !IsAssembly(component.GetType().Assembly.GetName().Name)) continue;
    if(Template(component.transform, root.transform)) continue;
    foreach(FieldInfo field in component.GetType().GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)) {
     if(field.IsStatic || field.IsDefined(typeof(NonSerializedAttribute), false) || field.Name == "EffectPrefab") continue;
     // Follows Unity's serialization rule: only public fields or fields marked SerializeField are
     // considered.
     if(!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) continue;
     if(component.GetType().FullName == "rwdseerfd.半血附魔" && field.Name == "effect") continue;
     string key = prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, component) + "/" + field.Name;
     object value = field.GetValue(component);
     GameObject single = (value as GameObject) ?? (value as UnitEffectBase)?.gameObject;
     if(External(single, root)) {
      Component source = value as Component;
      yield return new UnitWeaponCatalog.AssetReference {
       Key = key,
       Asset = single,
       Owner = component,
       Replace = clone => {
        // The field gets the clone itself, or the clone's component of the original value's type
        // when the field held an effect component.
        if(component != null) field.SetValue(component, source == null ? (object)clone : clone.GetComponent(source.GetType()));
       }
      };
      continue;
     }
     // Only arrays and List<GameObject> are taken, since Replace knows how to rebuild just those
     // two.
     if(!(value is IList<GameObject> assets) || !(value is GameObject[] || value is List<GameObject>)) continue;
     for(int i = 0; i < assets.Count; i++) {
      // A for loop shares one variable across iterations, so each closure gets its own copy of the
      // index.
      int index = i;
      if(!External(assets[index], root)) continue;
      yield return new UnitWeaponCatalog.AssetReference {
       Key = key + "[" + index + "]",
       Asset = assets[index],
       Owner = component,
       Replace = clone => {
        // The field is read again at call time and the index rechecked, because the collection may
        // have changed since enumeration.
        if(component == null || !(field.GetValue(component) is IList<GameObject> previous) || index >= previous.Count) return;
        GameObject[] array = previous as GameObject[];
        if(array != null) {
         // A copy with the one slot replaced is written back, so the existing collection is never
         // edited in place.
         array = (GameObject[])array.Clone();
         array[index] = clone;
         field.SetValue(component, array);
        } else {
         List<GameObject> list = new List<GameObject>(previous);
         list[index] = clone;
         field.SetValue(component, list);
        }
       }
      };
     }
    }
   }
  }
 }
}
