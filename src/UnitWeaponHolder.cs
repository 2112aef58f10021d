/*
 * Harmony patches apply per-slot weapon settings to weapons and projectiles as the game spawns
 * them. When a blueprint sets a weapon, the postfix sends the weapon, each gun spawned by a
 * multi-weapon handler, or the last spawned object to UnitWeaponRuntime.ApplyWeapon. When a ranged
 * weapon sets projectile stats, the prefix applies settings before the game's own stat code, and
 * the postfix then scales hit force. WeaponProjectileState resets a projectile to a cached
 * baseline before each application, and WeaponProjectileFlight removes projectiles that pass a
 * lifetime or distance limit.
 */
using Landfall.TABS;
using Landfall.TABS.GameWorld.Building;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class WeaponProjectileState : MonoBehaviour
    {
        /// <summary>
        /// Scanned "p" parameters; _original holds each one's baseline value at the same index.
        /// </summary>
        List<WeaponParameter> _parameters;
        List<WeaponSettingValue> _original;
        Vector3 _scale;
        WeaponRuntimeState _effects;

        internal void Apply(WeaponSlotSettings settings, GameObject prefab)
        {
            // Earlier settings may have swapped references, so they are restored before the reset
            // below.
            _effects?.RestoreReferences();
            // Only the first call caches the baseline: the prefab's authored value by key, or the
            // object's current value when the prefab has no such key.
            if (_parameters == null) {
                _scale = prefab != null ? prefab.transform.localScale : transform.localScale;
                _parameters = UnitWeaponCatalog.Scan(gameObject, "p", 0, false);
                Dictionary<string, WeaponSettingValue> authored = UnitWeaponCatalog.Scan(prefab, "p", 0, false).ToDictionary(parameter => parameter.Key, parameter => parameter.Value());
                _original = _parameters.Select(parameter => authored.TryGetValue(parameter.Key, out WeaponSettingValue value) ? value : parameter.Value()).ToList();
            }
            // Scale and parameters return to the baseline on every call, so settings never
            // compound; without this, a 2× scale applied twice would give 4×.
            transform.localScale = _scale;
            for (int i = 0; i < _parameters.Count; i++) {
                WeaponParameter parameter = _parameters[i];
                WeaponSettingValue value = _original[i];
                if (parameter.Kind == WeaponValueKind.Text) parameter.WriteText?.Invoke(value.text ?? "");
                else parameter.Write?.Invoke(value.number);
            }
            UnitWeaponRuntime.ApplyValues(_parameters, settings);
            if (settings?.HasValues == true) {
                // Scale is applied after the reset, so it always starts from the cached scale.
                transform.localScale = WeaponScaleRules.Apply(transform.localScale, settings, "p:scale");
                if (_effects == null) _effects = gameObject.AddComponent<WeaponRuntimeState>();
                _effects.PrepareReferences(gameObject, "p", settings);
            }
            WeaponProjectileDamage.Begin(gameObject, settings?.HasValues == true);
            WeaponProjectileFlight flight = GetComponent<WeaponProjectileFlight>();
            // A missing key gives 0, which means no limit of that kind.
            float lifetime = settings?.values?.FirstOrDefault(value => value.key == "p:lifetime")?.number ?? 0f, distance = settings?.values?.FirstOrDefault(value => value.key == "p:distance")?.number ?? 0f;
            // A flight component is added only when a limit is positive; an existing one still
            // gets Begin, which disables it when both limits are 0.
            if (flight == null && (lifetime > 0f || distance > 0f)) flight = gameObject.AddComponent<WeaponProjectileFlight>();
            flight?.Begin(lifetime, distance);
        }

        internal void AfterNativeStats()
        {
            // Only hits whose private hitEffects field is set are changed: force × 3 × level², so
            // level 2 gives 12×, and 3× when no Level is found.
            foreach (ProjectileHit hit in GetComponentsInChildren<ProjectileHit>(true)) if (HarmonyLib.AccessTools.Field(typeof(ProjectileHit), "hitEffects").GetValue(hit) != null) { Level level = hit.GetComponentInParent<Level>(); hit.force *= 3f * (level != null ? Mathf.Pow(level.level, 2f) : 1f); }
        }
    }

    internal sealed class WeaponProjectileFlight : MonoBehaviour
    {
        float _lifetime, _distance, _elapsed, _travelled;
        Vector3 _previous;

        /// <summary>
        /// Negative limits clamp to 0, and with both at 0 the component is disabled and Update
        /// stops.
        /// </summary>
        internal void Begin(float lifetime, float distance) { _lifetime = Math.Max(0f, lifetime); _distance = Math.Max(0f, distance); _elapsed = _travelled = 0f; _previous = transform.position; enabled = _lifetime > 0f || _distance > 0f; }

        void Update()
        {
            _elapsed += Time.deltaTime; _travelled += Vector3.Distance(_previous, transform.position); _previous = transform.position;
            // Keeps flying only while every positive limit is unmet; with lifetime 2 and distance
            // 0, it ends once 2 seconds have passed.
            if (_lifetime <= 0f || _elapsed < _lifetime) if (_distance <= 0f || _travelled < _distance) return;
            enabled = false;
            // A pool-managed projectile goes back to its pool, and any other is destroyed.
            GameObjectPooling.IPoolable pooled = GetComponents<GameObjectPooling.IPoolable>().FirstOrDefault(component => component.IsManagedByPool && component.ReleaseSelf != null);
            if (pooled != null) pooled.ReleaseSelf(); else Destroy(gameObject);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), "SetWeapon")]
    static class WeaponSpawnSettingsPatch
    {
        static void Postfix(UnitBlueprint __instance, Weapon __result, Unit unit, GameObject weaponObject, List<GameObject> objects, HoldingHandler.HandType handType, bool isUnitEditor)
        {
            // Nothing is spawned, so there is nothing to configure.
            if (weaponObject == null) return;
            if (__result != null) UnitWeaponRuntime.ApplyWeapon(__instance, __result, handType, isUnitEditor);
            else if (unit?.GetComponentInChildren<MultipleWeaponHandler>() is MultipleWeaponHandler parent) {
                foreach (GameObject slot in (handType == HoldingHandler.HandType.Right ? parent.rightWeapons : parent.leftWeapons) ?? Array.Empty<GameObject>()) {
                    GameObject gun = slot?.GetComponent<SpawnAndConnectRigidbody>()?.spawnedObject;
                    UnitWeaponRuntime.ApplyWeapon(__instance, gun, handType, isUnitEditor);
                    // Each gun can raise the unit's attack distance to its max range plus the
                    // unit's thickness, and never lowers it.
                    if (gun?.GetComponent<Weapon>() is Weapon gunWeapon) unit.m_AttackDistance = Math.Max(unit.m_AttackDistance, gunWeapon.maxRange + unit.thickness);
                }
            } else UnitWeaponRuntime.ApplyWeapon(__instance, objects?.LastOrDefault(), handType, isUnitEditor);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
    static class WeaponProjectileSettingsPatch
    {
        /// <summary>
        /// Runs first, so settings are in place before other prefixes and the native projectile
        /// stat code.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        static void Prefix(RangeWeapon __instance, GameObject spawnedObject) => UnitWeaponRuntime.ApplyProjectile(__instance, spawnedObject);
        static void Postfix(GameObject spawnedObject) => spawnedObject?.GetComponent<WeaponProjectileState>()?.AfterNativeStats();
    }

    internal sealed class WeaponSoundChoice : CharacterItem
    {
        internal string Path;
        internal string Category;
        internal UnitWeaponSoundPicker Owner;
        internal CharacterItem Source;

        /// <summary>
        /// The empty override means the base CharacterItem Awake does not run for these sound
        /// entries.
        /// </summary>
        protected override void Awake() { }
    }
}
