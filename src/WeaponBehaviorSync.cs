/*
 * Applies stored per-hand weapon settings to a spawned weapon object and to the projectiles it
 * fires. ApplyWeapon reads the left or right slot, from the unit editor manager while editing and
 * from the blueprint otherwise. It acts only when that slot has values matching the instance's id
 * and the instance has no WeaponRuntimeState holding values yet. WeaponRuntimeState clones
 * referenced assets into hidden inactive holders, points the weapon at the clones and applies
 * values to those copies, so the original assets are not changed by these steps.
 * RestoreReferences, also run from OnDestroy, points the weapon back at the originals and destroys
 * the holders, while ApplyProjectile passes the matching settings on to each spawned projectile
 * through WeaponProjectileState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    static class UnitWeaponRuntime
    {
        /// <summary>
        /// A null weapon does nothing; otherwise the call goes to the GameObject overload with the
        /// weapon's object.
        /// </summary>
        internal static void ApplyWeapon(UnitBlueprint blueprint, Weapon weapon, HoldingHandler.HandType hand, bool editor)
        {
            if (weapon == null) return;
            ApplyWeapon(blueprint, weapon.gameObject, hand, editor);
        }

        internal static void ApplyWeapon(UnitBlueprint blueprint, GameObject instance, HoldingHandler.HandType hand, bool editor)
        {
            if (instance == null) return;
            bool right = hand == HoldingHandler.HandType.Right;
            // In editor mode, when no UnitEditorManager is found in the scene, manager stays null
            // and the next line falls back to the blueprint's data.
            var manager = editor ? UnityEngine.Object.FindObjectOfType<UnitEditorManager>() : null;
            var data = manager != null ? UnitWeaponData.ForEditor(manager) : UnitWeaponData.Get(blueprint);
            var settings = right ? data?.right : data?.left;
            // Stops when the slot is empty or its stored id does not match this instance, so one
            // weapon's values are never applied to a different held item.
            if (settings?.HasValues != true || !settings.Matches(UnitWeaponData.Id(instance))) return;
            var runtime = instance.GetComponent<WeaponRuntimeState>();
            // A state that already has values means the weapon was set up, and applying again
            // would stack changes; for example, the rotation below would be multiplied in a second
            // time.
            if (runtime?.Settings?.HasValues == true) return;
            if (runtime == null) runtime = instance.AddComponent<WeaponRuntimeState>();
            runtime.Settings = settings.Clone();
            runtime.ApplyWeapon();
            foreach (var weapon in instance.GetComponents<Weapon>())
            {
                // Drag defaults are read after ApplyWeapon, so they include any rigidbody drag
                // changed by the applied values.
                if (weapon.rigidbody != null)
                {
                    weapon.defaultDrag = weapon.rigidbody.drag;
                    weapon.defaultAngularDrag = weapon.rigidbody.angularDrag;
                }
                // Only when a startOnCooldown key is stored, the counter is reset from the flag as
                // it stands after the values were applied.
                if (settings.values.Any(value => value.key.EndsWith("/startOnCooldown", StringComparison.Ordinal)))
                    weapon.internalCounter = weapon.startOnCooldown ? 0 : 10000;
            }
        }

        /// <summary>
        /// Settings are dropped when the weapon's current ObjectToSpawn does not match the stored
        /// projectile id. A projectile that already has a state still gets Apply, with null
        /// settings in that case, while a new projectile without values gets no component.
        /// </summary>
        internal static void ApplyProjectile(RangeWeapon weapon, GameObject projectile)
        {
            if (projectile == null) return;
            var settings = weapon.GetComponent<WeaponRuntimeState>()?.Settings;
            if (settings != null && !settings.MatchesProjectile(UnitWeaponData.Id(weapon.ObjectToSpawn))) settings = null;
            var state = projectile.GetComponent<WeaponProjectileState>();
            if (state == null && settings?.HasValues != true) return;
            if (state == null) state = projectile.AddComponent<WeaponProjectileState>();
            state.Apply(settings, weapon.ObjectToSpawn);
        }

        /// <summary>
        /// Each parameter whose Key has a stored value receives it, and parameters without a stored
        /// key are left unchanged.
        /// </summary>
        internal static void ApplyValues(IEnumerable<WeaponParameter> parameters, WeaponSlotSettings settings)
        {
            if (settings?.values == null) return;
            var values = settings.values.ToDictionary(value => value.key, value => value);
            foreach (var parameter in parameters) if (values.TryGetValue(parameter.Key, out var value)) parameter.Apply(value);
        }
    }

    /// <summary>
    /// Per-instance owner of the applied settings, of the cloned assets and of the records needed
    /// to undo the swaps.
    /// </summary>
    internal sealed class WeaponRuntimeState : MonoBehaviour
    {
        internal WeaponSlotSettings Settings;
        /// <summary>
        /// Each entry pairs an original asset with the Replace callback that put a clone in its
        /// place, so RestoreReferences can reverse every swap.
        /// </summary>
        readonly List<UnitWeaponCatalog.AssetReference> _originalReferences = new List<UnitWeaponCatalog.AssetReference>();
        GameObject _owned;
        GameObject _castSounds;

        /// <summary>
        /// Fixed order: cast-sound clones, reference clones, values on the weapon itself, then
        /// burst stepping and rotation. Missing rotation keys count as 0; for example, only
        /// w:rotation.y = 90 yields a 90 degree turn about Y that is premultiplied onto both the
        /// forward and up rotations.
        /// </summary>
        internal void ApplyWeapon()
        {
            PrepareCastSounds();
            PrepareReferences(gameObject, "w", Settings);
            UnitWeaponRuntime.ApplyValues(UnitWeaponCatalog.Build(gameObject, null, false), Settings);
            StepBursts();
            var holdable = GetComponent<Holdable>();
            if (holdable?.holdableData != null)
            {
                var additional = Quaternion.Euler(new Vector3(Number("w:rotation.x"), Number("w:rotation.y"), Number("w:rotation.z")));
                holdable.holdableData.forwardRotation = additional * holdable.holdableData.forwardRotation;
                holdable.holdableData.upRotation = additional * holdable.holdableData.upRotation;
            }
        }

        /// <summary>
        /// For each ranged weapon, inactive ones included, whose keys call for stepping, the
        /// per-frame cap comes from projectilesPerShot. The last stored entry wins, the value is 1
        /// when the key is absent, and Math.Round rounds halves to even, so 2.6 gives 3 and 2.5
        /// gives 2.
        /// </summary>
        void StepBursts()
        {
            foreach (var weapon in GetComponentsInChildren<RangeWeapon>(true))
            {
                string path = UnitWeaponCatalog.ComponentPath(transform, weapon);
                string prefix = "w:" + path + "/";
                // The lambda only reports whether a key exists in the settings, and NeedsStepping
                // decides from that and the weapon's current counts.
                if (WeaponBurstRules.NeedsStepping(key => Settings.values.Any(value => value.key == key), prefix, weapon.maxProjectilesPerFrane, weapon.numberOfObjects))
                {
                    var volley = Settings.values.LastOrDefault(value => value.key == prefix + "projectilesPerShot");
                    weapon.maxProjectilesPerFrane = WeaponVolleyRules.SteppedPerFrame(volley == null ? 1 :
                        (int)Math.Round(volley.number));
                }
            }
        }

        /// <summary>
        /// A private copy of the projectile is made only for ranged weapons that have a sound key
        /// and a non-null fallback sound. Other weapons keep sharing their original ObjectToSpawn.
        /// </summary>
        void PrepareCastSounds()
        {
            foreach (var weapon in GetComponentsInChildren<RangeWeapon>(true))
            {
                string prefix = "w:" + UnitWeaponCatalog.ComponentPath(transform, weapon) + "/";
                if (Settings?.values?.Any(value => value.key == prefix + "SoundRef"
                    || value.key == prefix + "soundPitch" || value.key == prefix + "soundVolume") != true
                    || WeaponCastSound.Fallback(weapon) == null) continue;
                // The holder is inactive and hidden, so clones parented to it do not run in the
                // scene; unlike _owned, it is not parented to the weapon.
                if (_castSounds == null)
                {
                    _castSounds = new GameObject("BetterTracingCastSounds") { hideFlags = HideFlags.HideAndDontSave };
                    _castSounds.SetActive(false);
                }
                var projectile = weapon.ObjectToSpawn;
                var clone = UnityEngine.Object.Instantiate(projectile, _castSounds.transform);
                clone.SetActive(true);
                // The Replace callback checks weapon for null because the weapon may already be
                // destroyed when references are restored.
                _originalReferences.Add(new UnitWeaponCatalog.AssetReference { Asset = projectile, Owner = weapon, Replace = asset => { if (weapon != null) weapon.ObjectToSpawn = asset; } });
                weapon.ObjectToSpawn = clone;
            }
        }

        /// <summary>
        /// Returns the first value stored under key, or 0 when the key, the values or Settings are
        /// missing.
        /// </summary>
        internal float Number(string key) => Settings?.values?.FirstOrDefault(value => value.key == key)?.number ?? 0;

        /// <summary>
        /// Recursion stops after depth 2, so references are followed at most three levels deep,
        /// with each nested level prefixed by its parent reference's key. An asset is cloned only
        /// when its explosion friendly damage needs scaling or some stored key starts with the
        /// reference key plus ":".
        /// </summary>
        internal void PrepareReferences(GameObject root, string prefix, WeaponSlotSettings settings, int depth = 0)
        {
            if (depth > 2 || settings?.HasValues != true) return;
            var references = UnitWeaponCatalog.References(root, prefix).ToArray();
            foreach (var reference in references)
            {
                float friendlyDamageScale = 1;
                // Friendly-damage scaling is considered only for MeleeWeaponSpawn owners with a
                // CollisionWeapon on themselves or a parent, and only when the asset contains an
                // Explosion; the multiplier key uses the collision weapon's path.
                var collision = reference.Owner is MeleeWeaponSpawn ? reference.Owner.GetComponent<CollisionWeapon>()
                    ?? reference.Owner.GetComponentInParent<CollisionWeapon>() : null;
                bool scaleFriendlyDamage = collision != null
                    && reference.Asset.GetComponentInChildren<Explosion>(true) != null
                    && WeaponFriendlyDamageRules.TryMultiplier(settings,
                        prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, collision),
                        out friendlyDamageScale);
                bool tagEffects = settings.values.Any(value => value.key.StartsWith(reference.Key + ":", StringComparison.Ordinal));
                if (!scaleFriendlyDamage && !tagEffects) continue;
                // The effects holder sits under this weapon, stays inactive and hidden, and is
                // destroyed in RestoreReferences.
                if (_owned == null)
                {
                    _owned = new GameObject("BetterTracingWeaponEffects") { hideFlags = HideFlags.HideAndDontSave };
                    _owned.SetActive(false);
                    _owned.transform.SetParent(transform, false);
                }
                var clone = UnityEngine.Object.Instantiate(reference.Asset, _owned.transform);
                clone.SetActive(true);
                _originalReferences.Add(reference);
                // The clone replaces the reference before the recursion, so nested references and
                // values are found and applied inside the clone rather than in the shared asset.
                reference.Replace(clone);
                PrepareReferences(clone, reference.Key, settings, depth + 1);
                EffectRadiusVisuals.Configure(clone, settings, reference.Key);
                UnitWeaponRuntime.ApplyValues(UnitWeaponCatalog.Scan(clone, reference.Key, 0), settings);
                if (scaleFriendlyDamage)
                {
                    WeaponExplosionDamage.Configure(clone, friendlyDamageScale);
                }
                if (tagEffects)
                {
                    TagEffectVariants(clone, reference.Key, settings);
                }
            }
        }

        /// <summary>
        /// Gives each effect in the clone an id built from its type, its old id, its path and all
        /// values under prefix. The values are sorted by ordinal key, so the order of the settings
        /// list does not change the result, and identical configurations get identical ids.
        /// </summary>
        internal static void TagEffectVariants(GameObject clone, string prefix, WeaponSlotSettings settings)
        {
            var values = settings.values
                .Where(value => value.key.StartsWith(prefix + ":", StringComparison.Ordinal))
                .OrderBy(value => value.key, StringComparer.Ordinal)
                .ToArray();
            foreach (var effect in clone.GetComponentsInChildren<UnitEffectBase>(true))
            {
                unchecked
                {
                    uint hash = 2166136261;
                    void Add(string text)
                    {
                        foreach (char c in text) { hash ^= c; hash *= 16777619; }
                        // The extra multiply after each string separates the fields, so "ab"
                        // followed by "c" hashes differently from "a" followed by "bc".
                        hash ^= 0; hash *= 16777619;
                    }
                    Add(effect.GetType().FullName);
                    Add(effect.effectID.ToString(CultureInfo.InvariantCulture));
                    Add(UnitWeaponCatalog.ComponentPath(clone.transform, effect));
                    foreach (var value in values)
                    {
                        // The prefix is stripped so only the relative key counts, and "R"
                        // formatting gives distinct text for distinct floats.
                        Add(value.key.Substring(prefix.Length));
                        Add(value.number.ToString("R", CultureInfo.InvariantCulture));
                        Add(value.text ?? "");
                    }
                    // Setting the sign bit makes every tagged id negative; for example, a hash of
                    // 5 becomes int.MinValue | 5 = -2147483643.
                    effect.effectID = unchecked((int)hash) | int.MinValue;
                }
            }
        }

        internal void RestoreReferences()
        {
            foreach (var reference in _originalReferences) reference.Replace(reference.Asset);
            _originalReferences.Clear();
            // Holders are deactivated before Destroy, which Unity defers to the end of the frame,
            // so the clones stop at once; the originals were already put back by the loop above.
            if (_owned != null) { _owned.SetActive(false); UnityEngine.Object.Destroy(_owned); }
            _owned = null;
            if (_castSounds != null) { _castSounds.SetActive(false); UnityEngine.Object.Destroy(_castSounds); }
            _castSounds = null;
        }

        void OnDestroy() => RestoreReferences();
    }
}
