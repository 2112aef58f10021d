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
    internal sealed class WeaponHorizontalScroll : ScrollRect
    {
        int _pages = 1;
        bool _dragging, _moving;
        float _target, _speed, _idle, _width;
        internal int CurrentPage => _pages > 1 ? Mathf.Clamp(Mathf.RoundToInt(horizontalNormalizedPosition * (_pages - 1)), 0, _pages - 1) : 0;

        internal void SetPages(int pages)
        {
            _pages = pages; _moving = false; _width = _speed = _target = 0f; velocity = Vector2.zero; horizontalNormalizedPosition = 0f;
        }

        internal void JumpTo(int page)
        {
            ResizePages(); _dragging = _moving = false; _speed = _idle = 0f; velocity = Vector2.zero;
            _target = _pages <= 1 ? 0f : (float)Mathf.Clamp(page, 0, _pages - 1) / (_pages - 1); horizontalNormalizedPosition = _target;
        }

        internal void Move(int direction)
        {
            // While animating, the page is taken from the target rather than the position, so
            // repeated presses advance one page each.
            int current = _moving ? Mathf.RoundToInt(_target * (_pages - 1)) : CurrentPage;
            _target = _pages <= 1 ? 0f : (float)Mathf.Clamp(current + direction, 0, _pages - 1) / (_pages - 1);
            _moving = true; _idle = 0f;
        }

        internal void ResizePages()
        {
            // Resizes only when the viewport width changed by at least half a pixel, keeping the
            // current page visible.
            if (viewport == null || Mathf.Abs(viewport.rect.width - _width) < 0.5f) return;
            int page = CurrentPage; _width = viewport.rect.width;
            // Content is one viewport width per extra page, so normalized position step
            // 1/(pages-1) equals one page; with 3 pages it moves 0, 0.5, 1.
            content.sizeDelta = new Vector2((_pages - 1) * Mathf.Max(1f, _width), 0f);
            horizontalNormalizedPosition = _pages <= 1 ? 0f : (float)page / (_pages - 1);
        }

        public override void OnBeginDrag(PointerEventData eventData) { _dragging = true; _moving = false; _idle = 0f; base.OnBeginDrag(eventData); }
        public override void OnEndDrag(PointerEventData eventData) { _dragging = false; _idle = 0f; base.OnEndDrag(eventData); }
        public override void OnScroll(PointerEventData eventData)
        {
            if (_pages <= 1) return;
            // The larger axis wins; vertical wheel input is inverted so scrolling down moves to
            // the next page.
            float delta = Mathf.Abs(eventData.scrollDelta.x) > Mathf.Abs(eventData.scrollDelta.y) ? eventData.scrollDelta.x : -eventData.scrollDelta.y;
            _target = Mathf.Clamp01((_moving ? _target : horizontalNormalizedPosition) + delta / (_pages - 1));
            _moving = true; _idle = 0f;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (_dragging || _pages <= 1) return;
            if (_moving) {
                velocity = Vector2.zero;
                // Unscaled time keeps paging smooth while the game is paused or slowed.
                horizontalNormalizedPosition = Mathf.SmoothDamp(horizontalNormalizedPosition, _target, ref _speed, 0.14f, float.PositiveInfinity, Time.unscaledDeltaTime);
                if (Mathf.Abs(horizontalNormalizedPosition - _target) < 0.0005f) { horizontalNormalizedPosition = _target; _moving = false; }
            } else if (velocity.magnitude < 20f) {
                _idle += Time.unscaledDeltaTime;
                if (_idle > 0.22f) { _target = (float)CurrentPage / (_pages - 1); _moving = true; _idle = 0f; }
            }
        }
    }

    internal sealed class WeaponStatFocus : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        Image _background; ColorBlock _colors; TMPro.TMP_InputField _input; bool _hovered, _focused;

        internal void Setup(FormationUI ui, Selectable native, TMPro.TMP_InputField input)
        {
            _input = input; Image prototype = native?.targetGraphic as Image;
            _background = ui.Panel("FocusBackground", transform, prototype != null ? prototype.color : Color.white); _background.transform.SetAsFirstSibling(); FormationUI.Stretch(_background.rectTransform); _background.raycastTarget = false;
            if (prototype != null) { _background.sprite = prototype.sprite; _background.type = prototype.type; _background.material = prototype.material; }
            _colors = native != null ? native.colors : ColorBlock.defaultColorBlock;
            // With no native control to copy, the background is invisible at rest and faintly
            // white when hovered or selected.
            if (native == null) { _colors.normalColor = new Color(1f, 1f, 1f, 0f); _colors.highlightedColor = _colors.selectedColor = new Color(1f, 1f, 1f, 0.18f); _colors.fadeDuration = 0.1f; }
            input.onSelect.AddListener(_ => { _focused = true; Fade(); }); input.onDeselect.AddListener(_ => { _focused = false; Fade(); }); Fade(true);
        }

        void Fade(bool immediate = false)
        {
            if (_background == null) return;
            Color color = _focused ? _colors.selectedColor : _hovered ? _colors.highlightedColor : _colors.normalColor;
            _background.CrossFadeColor(color * _colors.colorMultiplier, immediate ? 0f : _colors.fadeDuration, true, true);
        }

        public void OnPointerEnter(PointerEventData e) { _hovered = true; Fade(); }
        public void OnPointerExit(PointerEventData e) { _hovered = false; Fade(); }
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && _input != null) { _input.Select(); _input.ActivateInputField(); } }
        /// <summary>
        /// Clears hover and focus so the highlight is not stuck on when the field is shown again.
        /// </summary>
        void OnDisable() { _hovered = _focused = false; Fade(true); }
    }

    internal sealed class WeaponPageScroll : ScrollRect
    {
        internal WeaponHorizontalScroll Horizontal;
        bool _horizontalDrag;

        public override void OnInitializePotentialDrag(PointerEventData e) { base.OnInitializePotentialDrag(e); Horizontal?.OnInitializePotentialDrag(e); }
        /// <summary>
        /// The drag's dominant axis decides: mostly horizontal drags page sideways, others scroll
        /// this view vertically.
        /// </summary>
        public override void OnBeginDrag(PointerEventData e) { Vector2 delta = e.position - e.pressPosition; _horizontalDrag = Mathf.Abs(delta.x) >= Mathf.Abs(delta.y); if (_horizontalDrag) Horizontal?.OnBeginDrag(e); else base.OnBeginDrag(e); }
        public override void OnDrag(PointerEventData e) { if (_horizontalDrag) Horizontal?.OnDrag(e); else base.OnDrag(e); }
        public override void OnEndDrag(PointerEventData e) { if (_horizontalDrag) Horizontal?.OnEndDrag(e); else base.OnEndDrag(e); }
        public override void OnScroll(PointerEventData e)
        {
            // Shift routes the wheel to vertical scrolling; otherwise the wheel turns pages.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) base.OnScroll(e); else Horizontal?.OnScroll(e);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorEquipedClothing), "Setup")]
    static class WeaponStatsSetupPatch
    {
        static void Postfix(UnitEditorEquipedClothing __instance, UnitEditorManager.EquipedWrapper equiped) => UnitWeaponEditor.Setup(__instance, equiped);
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitEditorManager), "RespawnUnit")]
    static class WeaponPreviewBindingPatch
    {
        /// <summary>
        /// High priority runs this prefix before others and the zero-priority postfix runs last,
        /// bracketing the respawn as tightly as possible.
        /// </summary>
        [HarmonyLib.HarmonyPriority(800)]
        static void Prefix(UnitEditorManager __instance) => UnitWeaponEditor.PreviewBinding(__instance, true);
        [HarmonyLib.HarmonyPriority(0)]
        static void Postfix(UnitEditorManager __instance) => UnitWeaponEditor.PreviewBinding(__instance, false);
    }

    static class UnitWeaponRuntime
    {
        internal static void ApplyWeapon(UnitBlueprint blueprint, Weapon weapon, HoldingHandler.HandType hand, bool editor)
        {
            if (weapon != null) ApplyWeapon(blueprint, weapon.gameObject, hand, editor);
        }

        internal static void ApplyWeapon(UnitBlueprint blueprint, GameObject instance, HoldingHandler.HandType hand, bool editor)
        {
            if (instance == null) return;
            bool right = hand == HoldingHandler.HandType.Right;
            UnitWeaponSettings all = editor && UnityEngine.Object.FindObjectOfType<UnitEditorManager>() is UnitEditorManager manager ? UnitWeaponData.ForEditor(manager) : UnitWeaponData.Get(blueprint);
            WeaponSlotSettings settings = right ? all?.right : all?.left;
            if (settings?.HasValues != true || !settings.Matches(UnitWeaponData.Id(instance))) return;
            var existing = instance.GetComponent<WeaponRuntimeState>();
            // A weapon already carrying applied settings is skipped, so the same overrides are
            // never applied twice.
            if (existing?.Settings?.HasValues == true) return;
            if (existing == null) existing = instance.AddComponent<WeaponRuntimeState>();
            // A clone is stored so later edits to the blueprint's settings do not change a spawned
            // weapon.
            existing.Settings = settings.Clone();
            existing.ApplyWeapon();
            foreach (Weapon weapon in instance.GetComponents<Weapon>()) {
                // The current drag is stored as the default, presumably so values written by the
                // overrides persist when the weapon resets its rigidbody.
                if (weapon.rigidbody != null) { weapon.defaultDrag = weapon.rigidbody.drag; weapon.defaultAngularDrag = weapon.rigidbody.angularDrag; }
                // The cooldown counter is set only when startOnCooldown was overridden: 0 makes
                // the first attack wait, 10000 lets it fire at once.
                if (settings.values.Any(value => value.key.EndsWith("/startOnCooldown", StringComparison.Ordinal))) weapon.internalCounter = weapon.startOnCooldown ? 0 : 10000;
            }
        }

        internal static void ApplyProjectile(RangeWeapon weapon, GameObject projectile)
        {
            if (projectile == null) return;
            WeaponSlotSettings settings = weapon.GetComponent<WeaponRuntimeState>()?.Settings;
            // Overrides made for one projectile are dropped if the weapon now spawns a different
            // projectile.
            if (settings != null && !settings.MatchesProjectile(UnitWeaponData.Id(weapon.ObjectToSpawn))) settings = null;
            var marker = projectile.GetComponent<WeaponProjectileState>();
            // With no marker and no overrides, nothing is attached; an existing marker still runs
            // so a reused projectile loses stale overrides.
            if (marker == null && settings?.HasValues != true) return;
            if (marker == null) marker = projectile.AddComponent<WeaponProjectileState>();
            marker.Apply(settings, weapon.ObjectToSpawn);
        }

        internal static void ApplyValues(IEnumerable<WeaponParameter> parameters, WeaponSlotSettings settings)
        {
            if (settings?.values == null) return;
            // ToDictionary throws on a duplicate key, so each settings key has to appear only
            // once.
            Dictionary<string, WeaponSettingValue> values = settings.values.ToDictionary(value => value.key, value => value);
            foreach (var parameter in parameters) if (values.TryGetValue(parameter.Key, out WeaponSettingValue value)) parameter.Apply(value);
        }
    }

    internal sealed class WeaponRuntimeState : MonoBehaviour
    {
        internal WeaponSlotSettings Settings;
        readonly List<UnitWeaponCatalog.AssetReference> _originalReferences = new List<UnitWeaponCatalog.AssetReference>();
        GameObject _owned;

        internal void ApplyWeapon()
        {
            PrepareReferences(gameObject, "w", Settings);
            UnitWeaponRuntime.ApplyValues(UnitWeaponCatalog.Build(gameObject), Settings);
            var holdable = GetComponent<Holdable>();
            if (holdable?.holdableData != null) {
                Quaternion offset = Quaternion.Euler(new Vector3(Number("w:rotation.x"), Number("w:rotation.y"), Number("w:rotation.z")));
                holdable.holdableData.forwardRotation = offset * holdable.holdableData.forwardRotation;
                holdable.holdableData.upRotation = offset * holdable.holdableData.upRotation;
            }
        }

        internal float Number(string key) => Settings?.values?.FirstOrDefault(value => value.key == key)?.number ?? 0f;

        internal void PrepareReferences(GameObject root, string prefix, WeaponSlotSettings settings, int depth = 0)
        {
            // Depth stops at 2 so nested references cannot clone without end.
            if (depth > 2 || settings?.HasValues != true) return;
            foreach (var reference in UnitWeaponCatalog.References(root, prefix).ToArray()) {
                float multiplier = 1f;
                CollisionWeapon collision = reference.Owner is MeleeWeaponSpawn ? reference.Owner.GetComponent<CollisionWeapon>() ?? reference.Owner.GetComponentInParent<CollisionWeapon>() : null;
                // Explosions spawned by a melee spawn get their friendly damage multiplier only
                // when a rule exists for the owning collision weapon's path.
                bool friendlyDamage = collision != null && reference.Asset.GetComponentInChildren<Explosion>(true) != null && WeaponFriendlyDamageRules.TryMultiplier(settings, prefix + ":" + UnitWeaponCatalog.ComponentPath(root.transform, collision), out multiplier);
                bool changedEffects = settings.values.Any(value => value.key.StartsWith(reference.Key + ":", StringComparison.Ordinal));
                // An asset is cloned only when it needs a change, leaving shared prefabs untouched
                // otherwise.
                if (!friendlyDamage && !changedEffects) continue;
                // Clones live under an inactive, hidden holder so they do not run or show up in
                // the scene, and are destroyed with this component.
                if (_owned == null) { _owned = new GameObject("BetterTracingWeaponEffects") { hideFlags = HideFlags.HideAndDontSave }; _owned.SetActive(false); _owned.transform.SetParent(transform, false); }
                GameObject clone = UnityEngine.Object.Instantiate(reference.Asset, _owned.transform);
                // The original reference is recorded before it is replaced, so RestoreReferences
                // can point it back at the shared asset.
                clone.SetActive(true); _originalReferences.Add(reference); reference.Replace(clone);
                PrepareReferences(clone, reference.Key, settings, depth + 1); UnitWeaponRuntime.ApplyValues(UnitWeaponCatalog.Scan(clone, reference.Key), settings);
                if (friendlyDamage) WeaponExplosionDamage.Configure(clone, multiplier);
                if (changedEffects) TagEffectVariants(clone, reference.Key, settings);
            }
        }

        internal static void TagEffectVariants(GameObject clone, string prefix, WeaponSlotSettings settings)
        {
            // Ordinal sort keeps the hash independent of the order values were stored in, so equal
            // settings always produce the same effect ID.
            WeaponSettingValue[] changed = settings.values.Where(value => value.key.StartsWith(prefix + ":", StringComparison.Ordinal)).OrderBy(value => value.key, StringComparer.Ordinal).ToArray();
            foreach (UnitEffectBase effect in clone.GetComponentsInChildren<UnitEffectBase>(true)) {
                unchecked
                {
                    // Seeds the FNV-1a 32-bit hash; each string is followed by a zero char so
                    // adjacent strings cannot merge into the same input, e.g. "ab"+"c" and
                    // "a"+"bc" hash differently.
                    uint hash = 2166136261;
                    void Add(string text) { foreach (char letter in text) hash = (hash ^ letter) * 16777619; hash = (hash ^ 0u) * 16777619; }
                    Add(effect.GetType().FullName); Add(effect.effectID.ToString(System.Globalization.CultureInfo.InvariantCulture)); Add(UnitWeaponCatalog.ComponentPath(clone.transform, effect));
                    foreach (WeaponSettingValue value in changed) { Add(value.key.Substring(prefix.Length)); Add(value.number.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); Add(value.text ?? ""); }
                    // Forcing the sign bit on makes every tagged ID negative, so a variant ID
                    // cannot equal a non-negative authored effectID, and effects with different
                    // overrides get different IDs.
                    effect.effectID = unchecked((int)hash | int.MinValue);
                }
            }
        }

        internal void RestoreReferences()
        {
            foreach (var reference in _originalReferences) reference.Replace(reference.Asset);
            _originalReferences.Clear();
            if (_owned != null) { _owned.SetActive(false); UnityEngine.Object.Destroy(_owned); }
            _owned = null;
        }

        void OnDestroy() => RestoreReferences();
    }

    internal sealed class WeaponProjectileState : MonoBehaviour
    {
        List<WeaponParameter> _parameters;
        List<WeaponSettingValue> _original;
        Vector3 _scale;
        WeaponRuntimeState _effects;

        internal void Apply(WeaponSlotSettings settings, GameObject prefab)
        {
            // Projectiles may be reused, so effect clones from the previous shot are released
            // before this one is configured.
            _effects?.RestoreReferences();
            // Scanning and capturing the authored values happens once per object; later calls
            // reset to those values before overriding, so overrides never stack across reuse.
            if (_parameters == null) {
                _scale = prefab != null ? prefab.transform.localScale : transform.localScale;
                _parameters = UnitWeaponCatalog.Scan(gameObject, "p");
                Dictionary<string, WeaponSettingValue> authored = UnitWeaponCatalog.Scan(prefab, "p").ToDictionary(parameter => parameter.Key, parameter => parameter.Value());
                // Prefers values read from the prefab, since the live object may already hold
                // overrides from an earlier shot.
                _original = _parameters.Select(parameter => authored.TryGetValue(parameter.Key, out WeaponSettingValue value) ? value : parameter.Value()).ToList();
            }
            // Scale is reset to the prefab scale before the scale rule multiplies it, so repeated
            // shots do not compound.
            transform.localScale = _scale;
            for (int i = 0; i < _parameters.Count; i++) {
                WeaponParameter parameter = _parameters[i];
                WeaponSettingValue value = _original[i];
                if (parameter.Kind == WeaponValueKind.Text) parameter.WriteText?.Invoke(value.text ?? "");
                else parameter.Write?.Invoke(value.number);
            }
            UnitWeaponRuntime.ApplyValues(_parameters, settings);
            if (settings?.HasValues == true) {
                transform.localScale = WeaponScaleRules.Apply(transform.localScale, settings, "p:scale");
                if (_effects == null) _effects = gameObject.AddComponent<WeaponRuntimeState>();
                _effects.PrepareReferences(gameObject, "p", settings);
            }
            WeaponProjectileDamage.Begin(gameObject, settings?.HasValues == true);
            WeaponProjectileFlight flight = GetComponent<WeaponProjectileFlight>();
            float lifetime = settings?.values?.FirstOrDefault(value => value.key == "p:lifetime")?.number ?? 0f, distance = settings?.values?.FirstOrDefault(value => value.key == "p:distance")?.number ?? 0f;
            if (flight == null && (lifetime > 0f || distance > 0f)) flight = gameObject.AddComponent<WeaponProjectileFlight>();
            flight?.Begin(lifetime, distance);
        }

        internal void AfterNativeStats()
        {
            // Runs after the game has written its own projectile stats, so this scaling sees the
            // final force; with a Level of 2 the force becomes 3 * 4 = 12 times its value.
            foreach (ProjectileHit hit in GetComponentsInChildren<ProjectileHit>(true)) if (HarmonyLib.AccessTools.Field(typeof(ProjectileHit), "hitEffects").GetValue(hit) != null) { Level level = hit.GetComponentInParent<Level>(); hit.force *= 3f * (level != null ? Mathf.Pow(level.level, 2f) : 1f); }
        }
    }

    internal sealed class WeaponProjectileFlight : MonoBehaviour
    {
        float _lifetime, _distance, _elapsed, _travelled;
        Vector3 _previous;

        /// <summary>
        /// Disables Update when both limits are off, so a reused projectile with no limits costs
        /// nothing per frame.
        /// </summary>
        internal void Begin(float lifetime, float distance) { _lifetime = Math.Max(0f, lifetime); _distance = Math.Max(0f, distance); _elapsed = _travelled = 0f; _previous = transform.position; enabled = _lifetime > 0f || _distance > 0f; }

        void Update()
        {
            _elapsed += Time.deltaTime; _travelled += Vector3.Distance(_previous, transform.position); _previous = transform.position;
            // Returns only while every enabled limit is still unmet; a limit of zero or less is
            // treated as off, and the projectile ends as soon as either enabled limit is reached.
            if (_lifetime <= 0f || _elapsed < _lifetime) if (_distance <= 0f || _travelled < _distance) return;
            enabled = false;
            // Pooled projectiles are handed back to their pool rather than destroyed, so the pool
            // does not keep a reference to a destroyed object.
            GameObjectPooling.IPoolable pooled = GetComponents<GameObjectPooling.IPoolable>().FirstOrDefault(component => component.IsManagedByPool && component.ReleaseSelf != null);
            if (pooled != null) pooled.ReleaseSelf(); else Destroy(gameObject);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(UnitBlueprint), "SetWeapon")]
    static class WeaponSpawnSettingsPatch
    {
        static void Postfix(UnitBlueprint __instance, Weapon __result, Unit unit, GameObject weaponObject, List<GameObject> objects, HoldingHandler.HandType handType, bool isUnitEditor)
        {
            if (weaponObject == null) return;
            if (__result != null) UnitWeaponRuntime.ApplyWeapon(__instance, __result, handType, isUnitEditor);
            else if (unit?.GetComponentInChildren<MultipleWeaponHandler>() is MultipleWeaponHandler parent) {
                foreach (GameObject slot in (handType == HoldingHandler.HandType.Right ? parent.rightWeapons : parent.leftWeapons) ?? Array.Empty<GameObject>()) {
                    GameObject gun = slot?.GetComponent<SpawnAndConnectRigidbody>()?.spawnedObject;
                    UnitWeaponRuntime.ApplyWeapon(__instance, gun, handType, isUnitEditor);
                    // Attack distance only grows, so the longest-ranged gun in the hand sets it.
                    if (gun?.GetComponent<Weapon>() is Weapon gunWeapon) unit.m_AttackDistance = Math.Max(unit.m_AttackDistance, gunWeapon.maxRange + unit.thickness);
                }
            } else UnitWeaponRuntime.ApplyWeapon(__instance, objects?.LastOrDefault(), handType, isUnitEditor);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
    static class WeaponProjectileSettingsPatch
    {
        /// <summary>
        /// Projectile overrides are written before the game's own stat code runs on the new
        /// projectile.
        /// </summary>
        [HarmonyLib.HarmonyPriority(800)]
        static void Prefix(RangeWeapon __instance, GameObject spawnedObject) => UnitWeaponRuntime.ApplyProjectile(__instance, spawnedObject);
        static void Postfix(GameObject spawnedObject) => spawnedObject?.GetComponent<WeaponProjectileState>()?.AfterNativeStats();
    }

    internal sealed class WeaponSoundChoice : CharacterItem
    {
        internal string Path;
        internal string Category;
        internal UnitWeaponSoundPicker Owner;
        internal CharacterItem Source;

        protected override void Awake() { }
    }
}
