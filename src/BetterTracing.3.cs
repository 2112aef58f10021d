/*
 * Adds a scroll view to the unit editor's stats page when it has none, stores extra per-unit
 * settings (a balance multiplier and a spawner list) next to serialized unit blueprints, and lets
 * per-slot ability settings shape GameObjects as they are instantiated. A Harmony postfix on
 * SpawnStats schedules a coroutine that waits a frame and then moves the page's list into a
 * masked, scrollable viewport. StandaloneUnitData keeps settings in a weak table keyed by the
 * serialized record: Capture fills it, Extend appends it to JSON under its own key, Read parses
 * modern or legacy JSON back into it, and Restore applies it to a blueprint. The patches on spawn
 * methods push a thread-static Scope onto a stack and pop it afterwards. Inside a scope, rewritten
 * Instantiate calls look up settings by a running slot index and build each instance from an
 * inactive template, with activation optionally delayed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using InControl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Added to a stats page at most once through Ensure; it wraps the page's list in a scroll
    /// view, and _building holds the pending coroutine so that only one build runs at a time.
    /// </summary>
    internal sealed class StandaloneStatsScroll : MonoBehaviour
    {
        Landfall.TABS.UnitEditor.UnitEditorStatsPageUI _page; ScrollRect _scroll; Coroutine _building;
        /// <summary>
        /// Returns early when no scroll is needed; otherwise it reuses or adds the component, binds
        /// it to the page and asks for a build.
        /// </summary>
        internal static void Ensure(Landfall.TABS.UnitEditor.UnitEditorStatsPageUI page)
        {
            if (!NeedsScroll(page)) return;
            var component = page.GetComponent<StandaloneStatsScroll>() ?? page.gameObject.AddComponent<StandaloneStatsScroll>();
            component._page = page; component.Schedule();
        }
        /// <summary>
        /// Subclasses are excluded by the exact type comparison. The ancestor search includes
        /// inactive ScrollRects, so once Build has inserted its viewport this turns false and later
        /// calls do nothing. It also stays false while one specific other plugin id is loaded in
        /// the chainloader.
        /// </summary>
        static bool NeedsScroll(Landfall.TABS.UnitEditor.UnitEditorStatsPageUI page) => page != null && page.GetType() == typeof(Landfall.TABS.UnitEditor.UnitEditorStatsPageUI)
            && page.contentParent != null && page.contentParent.GetComponentsInParent<ScrollRect>(true).Length == 0
            && !Chainloader.PluginInfos.ContainsKey("examplemodder.staycombatfix");
        void OnEnable() { Schedule(); }
        /// <summary>
        /// Deactivating the object stops its coroutines, so the handle is cleared here to let the
        /// next OnEnable start a new build.
        /// </summary>
        void OnDisable() { _building = null; }
        /// <summary>
        /// StartCoroutine needs an active and enabled behaviour, which is why isActiveAndEnabled is
        /// part of the guard.
        /// </summary>
        void Schedule() { if (NeedsScroll(_page) && isActiveAndEnabled && _scroll == null && _building == null) _building = StartCoroutine(Build()); }
        IEnumerator Build()
        {
            // Waits one frame after SpawnStats so the page layout exists, then checks everything
            // again, because the page may have changed in between.
            yield return null;
            if (_scroll != null || !NeedsScroll(_page)) { _building = null; yield break; }
            // The viewport is inserted between frame (the grandparent of the content) and list
            // (the content's parent).
            var list = _page.contentParent?.parent as RectTransform;
            if (list == null || list.parent == null) { _building = null; yield break; }
            // Brings world corners up to date before they are measured.
            Canvas.ForceUpdateCanvases();
            var frame = list.parent as RectTransform;
            if (frame == null) { _building = null; yield break; }
            var corners = new Vector3[4]; list.GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left, top-left, top-right and bottom-right, so
            // corners[1] is top-left and corners[2] is top-right. Only the x of the latter is
            // used.
            var topLeft = frame.InverseTransformPoint(corners[1]); var bottomRight = frame.InverseTransformPoint(corners[2]);
            var viewport = FormationUI.Rect("BetterTracingStatsViewport", list.parent);
            // Offsets are measured from the frame's edges. The sides extend 12 units past the list
            // and the top lines up with the list's top. For example, with topLeft.x = -300 and
            // frame.rect.xMin = -400, the first value is -300 + 400 - 12 = 88.
            FormationUI.Stretch(viewport, new Vector2(topLeft.x - frame.rect.xMin - 12f, 112f), new Vector2(bottomRight.x - frame.rect.xMax + 12f, topLeft.y - frame.rect.yMax));
            // The transparent Image gives the viewport a raycast target, so drags and wheel events
            // reach it. RectMask2D clips rows outside the viewport.
            viewport.gameObject.AddComponent<Image>().color = Color.clear; viewport.gameObject.AddComponent<RectMask2D>();
            // Anchors the list to the top edge and stretches it across the width, with the pivot
            // at the top so it grows downward from a zero position.
            list.SetParent(viewport, false); list.anchorMin = new Vector2(0, 1); list.anchorMax = Vector2.one; list.pivot = new Vector2(.5f, 1);
            // Makes the list 24 units narrower than the viewport, which offsets the 12-unit
            // margins added on each side.
            list.anchoredPosition = Vector2.zero; list.sizeDelta = new Vector2(-24f, list.sizeDelta.y);
            var fit = list.GetComponent<ContentSizeFitter>() ?? list.gameObject.AddComponent<ContentSizeFitter>();
            // A preferred-size vertical fit makes the list's height follow its rows, and the
            // ScrollRect needs that height to know how far it can scroll.
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained; fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _scroll = viewport.gameObject.AddComponent<ScrollRect>(); _scroll.viewport = viewport; _scroll.content = list; _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped; _scroll.scrollSensitivity = 42f; _scroll.decelerationRate = .08f;
            viewport.gameObject.AddComponent<FormationScrollFocus>().Scroll = _scroll;
            // The track is anchored to the right edge, 5 units wide, and inset 2 units at the top
            // and bottom.
            var track = FormationUI.Rect("Scrollbar", viewport); track.anchorMin = new Vector2(1, 0); track.anchorMax = Vector2.one; track.offsetMin = new Vector2(-5, 2); track.offsetMax = new Vector2(0, -2);
            var handle = FormationUI.Rect("Thumb", track); FormationUI.Stretch(handle, default, default);
            var thumb = handle.gameObject.AddComponent<Image>(); thumb.color = new Color(.67f, .69f, .82f, .65f);
            // With BottomToTop, a value of 1 is the top, which matches verticalNormalizedPosition.
            var bar = track.gameObject.AddComponent<Scrollbar>(); bar.direction = Scrollbar.Direction.BottomToTop; bar.handleRect = handle; bar.targetGraphic = thumb;
            _scroll.verticalScrollbar = bar; _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // The layout is rebuilt at once so the content height is known before scrolling to the
            // top. Clearing _building marks the build as finished.
            LayoutRebuilder.ForceRebuildLayoutImmediate(list); _scroll.verticalNormalizedPosition = 1f; _building = null;
        }
    }
    /// <summary>
    /// Runs after every SpawnStats call; Ensure decides whether anything is needed.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorStatsPageUI), "SpawnStats")]
    internal static class StandaloneStatsScrollPatch
    {
        static void Postfix(UnitEditorStatsPageUI __instance) => StandaloneStatsScroll.Ensure(__instance);
    }
    /// <summary>
    /// JsonUtility writes only the public fields. Modern is internal and never serialized; it only
    /// marks settings made by Capture or read from a version 1 payload.
    /// </summary>
    [System.Serializable]
    public sealed class StandaloneUnitSettings
    {
        public int version = 1; public bool hasBalance; public float balance = 1f;
        public string[] spawners = Array.Empty<string>();
        internal bool Modern;
    }
    /// <summary>
    /// Parallel name and value arrays read from the whole blueprint JSON when no modern payload is
    /// found.
    /// </summary>
    [System.Serializable]
    internal sealed class LegacyUnitFields
    {
        public string[] extraFieldNames, extraFieldValues;
    }
    internal static class StandaloneUnitData
    {
        internal const string JsonKey = "betterTracingUnitStats";
        /// <summary>
        /// Cheap pre-check: the key, or a legacy field name that Read converts, appears in the text.
        /// </summary>
        internal static bool MayContain(string json) => !string.IsNullOrEmpty(json) && (json.IndexOf("\"" + JsonKey + "\"", StringComparison.Ordinal) >= 0 ||
            json.IndexOf(".BalanceMultiplier", StringComparison.Ordinal) >= 0 || json.IndexOf("MoreStats.Spawner.", StringComparison.Ordinal) >= 0);
        // Preserve exactly one normalized save/spawn round trip, including a file being loaded before its spawn.
        // Different asynchronous serialized objects must not share this temporary value.
        [ThreadStatic] static StandaloneUnitSettings _snapshot;
        /// <summary>
        /// The record id paired with _snapshot, so Extend can use the snapshot for a record
        /// instance that is not in Records but carries the same id.
        /// </summary>
        [ThreadStatic] static DatabaseID _snapshotId;
        /// <summary>
        /// Entries live only as long as their record instance. Add throws on an existing key, so
        /// every writer removes the old entry first.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SerializedUnitBlueprint, StandaloneUnitSettings> Records = new System.Runtime.CompilerServices.ConditionalWeakTable<SerializedUnitBlueprint, StandaloneUnitSettings>();
        /// <summary>
        /// Clears the snapshot first, so an early return leaves no stale value behind for Extend.
        /// </summary>
        internal static void Capture(UnitBlueprint unit, SerializedUnitBlueprint record)
        {
            _snapshot = null;
            if (unit == null || record == null) return;
            var settings = new StandaloneUnitSettings { hasBalance = true, Modern = true, balance = Normalize(unit.balanceMultiplier), spawners = SpawnerAbilityData.ExportLegacy(unit) };
            Records.Remove(record); Records.Add(record, settings);
            _snapshot = settings; _snapshotId = record.m_id;
        }
        /// <summary>
        /// Values rejected by FormationMember.Finite, and values of 0 or less, give 1; anything
        /// else is clamped to 0.1–100. For example, 250 gives 100, 0.05 gives 0.1 and -3 gives 1.
        /// </summary>
        internal static float Normalize(float balance) => FormationMember.Finite(balance) && balance > 0f ? Math.Max(0.1f, Math.Min(100f, balance)) : 1f;
        /// <summary>
        /// Once a record with non-empty JSON reaches the snapshot line, the snapshot is used up
        /// whether it matched or not. The settings are spliced in before the last '}', so {"a":1}
        /// becomes {"a":1,\n"betterTracingUnitStats":{...}\n}.
        /// </summary>
        internal static void Extend(object value, ref string json)
        {
            var record = value as SerializedUnitBlueprint;
            if (record == null || string.IsNullOrEmpty(json)) return;
            if (!Records.TryGetValue(record, out var settings) && record.m_id == _snapshotId) settings = _snapshot;
            _snapshot = null;
            var end = json.LastIndexOf('}');
            if (settings != null && end >= 0) json = json.Substring(0, end).TrimEnd() + ",\n\"" + JsonKey + "\":" + JsonUtility.ToJson(settings) + "\n}";
        }
        /// <summary>
        /// The old entry is removed before anything else, so empty or unreadable JSON leaves the
        /// record with no settings instead of stale ones.
        /// </summary>
        internal static void Read(string json, object value)
        {
            var record = value as SerializedUnitBlueprint;
            if (record == null) return;
            Records.Remove(record);
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                // A legacy payload is converted into the bounded modern shape before use.
                var payload = UnitFormationData.ExtractPayload(json, JsonKey);
                var settings = payload == null ? null : JsonUtility.FromJson<StandaloneUnitSettings>(payload);
                // Only version 1 payloads count as modern; any other version falls through to the
                // legacy scan.
                if (settings != null && settings.version == 1)
                {
                    settings.Modern = true;
                    Records.Add(record, settings);
                    return;
                }
                var old = JsonUtility.FromJson<LegacyUnitFields>(json);
                if (old?.extraFieldNames == null || old.extraFieldValues == null) return;
                settings = new StandaloneUnitSettings();
                var spawners = new SortedDictionary<int, string>();
                // Iterates over the shorter of the two arrays, so unmatched names or values are
                // ignored.
                for (var i = 0; i < Math.Min(old.extraFieldNames.Length, old.extraFieldValues.Length); i++)
                {
                    var name = old.extraFieldNames[i]; var text = old.extraFieldValues[i];
                    // Parses with the invariant culture, so "1.5" reads as 1.5 under any locale.
                    if (name?.EndsWith(".BalanceMultiplier", StringComparison.Ordinal) == true && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var balance))
                    { settings.balance = Normalize(balance); settings.hasBalance = true; }
                    // Substring(18) removes the 18-character prefix "MoreStats.Spawner.". Only
                    // indices 0–4 are kept, and a repeated index keeps its last value.
                    if (name?.StartsWith("MoreStats.Spawner.", StringComparison.Ordinal) == true && int.TryParse(name.Substring(18), out var index) && index >= 0 && index < 5) spawners[index] = text;
                }
                // The sorted keys order the spawners but gaps collapse, so indices 3 and 0 give
                // [value0, value3]. hasBalance stays false if no balance field was seen.
                settings.spawners = spawners.Values.ToArray();
                Records.Add(record, settings);
            }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read extra unit stats: " + error.Message); }
        }
        /// <summary>
        /// Does nothing without a table entry. The balance is normalized again, and spawners are
        /// imported even when the list is empty.
        /// </summary>
        internal static void Restore(SerializedUnitBlueprint record, UnitBlueprint unit)
        {
            if (record == null || unit == null || !Records.TryGetValue(record, out var settings)) return;
            if (settings.hasBalance) unit.balanceMultiplier = Normalize(settings.balance);
            SpawnerAbilityData.ImportLegacy(unit, settings.spawners);
        }
        /// <summary>
        /// False for settings converted from legacy fields.
        /// </summary>
        internal static bool HasModern(SerializedUnitBlueprint record) => record != null && Records.TryGetValue(record, out var settings) && settings.Modern;
        internal static void RestoreFile(UnitBlueprint unit, string json)
        {
            // Attach the extension data by the serializer's own GUID, not by copier destination order.
            var record = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            // A record whose id differs from the blueprint's GUID is not applied.
            if (record?.m_id != unit.Entity.GUID) return;
            Read(json, record);
            Restore(record, unit);
        }
    }
    internal static class TechnicalAbilityInstantiation
    {
        /// <summary>
        /// A node in a per-thread stack. Index counts Instantiate calls made in the scope, and
        /// Assets lets that count skip null asset entries.
        /// </summary>
        internal sealed class Scope { public Scope Previous; public UnitAbilitySettings Data; public UnitEditorManager Editor; public GameObject[] Assets; public int Index; public bool Ended; }
        [ThreadStatic] static Scope _current;
        internal static Scope Begin(UnitAbilitySettings data, UnitEditorManager editor = null, int index = 0, GameObject[] assets = null) => _current = new Scope { Previous = _current, Data = data, Editor = editor, Index = index, Assets = assets };
        /// <summary>
        /// Returns null without pushing when the current scope already belongs to this editor, so
        /// that scope's index keeps counting. Otherwise the index starts at the number of equipped
        /// abilities.
        /// </summary>
        internal static Scope BeginEditor(UnitEditorManager manager) => _current?.Editor == manager ? null : Begin(UnitAbilityData.ForEditor(manager), manager, UnitAbilityRuntime.Equipped(manager).Count);
        /// <summary>
        /// Pops only the topmost, unended scope. The Ended flag turns the second call (Postfix and
        /// then Finalizer) into a no-op, and a null scope from BeginEditor is ignored.
        /// </summary>
        internal static void End(Scope scope) { if (scope == null || scope.Ended || !ReferenceEquals(_current, scope)) return; scope.Ended = true; _current = scope.Previous; }
        /// <summary>
        /// The index advances on every call, whether or not settings are found. For example, with
        /// Assets [null, A, B] the first call skips index 0, uses slot 1 and leaves the index at 2.
        /// </summary>
        internal static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            var scope = _current; if (scope?.Assets != null) while (scope.Index < scope.Assets.Length && scope.Assets[scope.Index] == null) scope.Index++;
            var settings = scope?.Data?.At(scope.Index, UnitAbilityData.Id(prefab)); if (scope != null) scope.Index++;
            // Without values for the slot, or for a prefab that is not an ability, this behaves
            // like a plain Instantiate.
            if (!(settings?.HasValues ?? false) || !TechnicalAbilityStats.IsAbility(prefab)) return UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
            return Configured(prefab, settings, position, rotation, parent);
        }
        internal static GameObject Configured(GameObject prefab, WeaponSlotSettings settings, Vector3 position, Quaternion rotation, Transform parent)
        {
            // Prepare an inactive template so new Awake methods see the requested state on the first instance.
            var template = new GameObject("BetterTracingTechnicalAbilityTemplate") { hideFlags = HideFlags.HideAndDontSave };
            // A clone parented under an inactive object stays inactive, so settings can be applied
            // before any Awake runs on the real instance.
            template.SetActive(false);
            try
            {
                var copy = UnityEngine.Object.Instantiate(prefab, template.transform);
                UnitAbilityRuntime.Apply(copy, settings, prefab);
                var source = copy.GetComponent<AbilityValueSource>()?.Settings();
                var enabled = Number(source, "a:ti/enabled", 1) != 0f;
                var delay = Number(source, "a:ti/activationDelay", 0f);
                // When the ability is disabled, the technical destroy-model and destroy-particles
                // behaviours are removed from the copy before it is cloned.
                if (!enabled) foreach (var component in copy.GetComponentsInChildren<Component>(true).Where(c => TechnicalAbilityStats.IsTechnical(c) && (c.GetType().Name == "DestroyAbilitiesModelBehaviour" || c.GetType().Name == "DestroyAbilitiesParticlesBehaviour")).ToArray()) UnityEngine.Object.DestroyImmediate(component);
                // The instance copies this active state: it is active only when enabled with no
                // delay.
                copy.SetActive(enabled && delay <= 0f);
                var instance = UnityEngine.Object.Instantiate(copy, position, rotation, parent);
                // A delayed instance is activated later by a component on the parent.
                if (enabled && delay > 0f && parent != null) parent.gameObject.AddComponent<TechnicalAbilityActivation>().Configure(instance, delay);
                return instance;
            }
            finally { UnityEngine.Object.Destroy(template); }
        }
        /// <summary>
        /// The last entry with the key wins, and a missing or non-finite number gives the fallback.
        /// For example, delays of 1 and then 2 yield 2.
        /// </summary>
        static float Number(WeaponSlotSettings slot, string key, float fallback) { var value = slot?.values?.LastOrDefault(v => v?.key == key); return value != null && FormationMember.Finite(value.number) ? value.number : fallback; }
        /// <summary>
        /// Rewrites only calls to the generic Object.Instantiate for GameObject with the
        /// (GameObject, Vector3, Quaternion, Transform) signature. The replacement is a static
        /// method with the same parameters, so the stack layout is unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ReplaceInstantiate(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate" && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GameObject)
                    && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Transform) }))
                { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(TechnicalAbilityInstantiation), nameof(Instantiate)); }
                yield return instruction;
            }
        }
    }
    /// <summary>
    /// Turns a delayed ability on after its delay and then removes itself. It also removes itself
    /// early if the ability is gone or the unit is dead.
    /// </summary>
    internal sealed class TechnicalAbilityActivation : MonoBehaviour
    {
        GameObject _ability; Unit _unit; float _delay, _elapsed;
        /// <summary>
        /// The unit is taken from the same object this component is on, which Configured makes the
        /// spawn parent.
        /// </summary>
        internal void Configure(GameObject ability, float delay) { _ability = ability; _delay = delay; _unit = GetComponent<Unit>(); }
        void Update()
        {
            if (_ability == null || _unit == null || _unit.dead || (_unit.data?.Dead ?? false)) { UnityEngine.Object.Destroy(this); return; }
            // Time counts only while the game state is Gameplay.
            var game = ServiceLocator.GetService<GameStateManager>(); if (game is null || game.GameState != GameState.Gameplay) return;
            _elapsed += Time.deltaTime; if (_elapsed < _delay) return;
            _ability.SetActive(true); UnityEngine.Object.Destroy(this);
        }
    }
    [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.TrySpawnAdditionalObjects))]
    internal static class TechnicalAbilityBlueprintInstantiatePatch
    {
        /// <summary>
        /// Passing the child assets lets the slot index skip null entries in
        /// objectsToSpawnAsChildren.
        /// </summary>
        static void Prefix(UnitBlueprint __instance, out TechnicalAbilityInstantiation.Scope __state) => __state = TechnicalAbilityInstantiation.Begin(UnitAbilityData.Get(__instance), assets: __instance.objectsToSpawnAsChildren);
        static void Postfix(TechnicalAbilityInstantiation.Scope __state) => TechnicalAbilityInstantiation.End(__state);
        /// <summary>
        /// Finalizer pops the scope even if the method throws.
        /// </summary>
        static void Finalizer(TechnicalAbilityInstantiation.Scope __state) => TechnicalAbilityInstantiation.End(__state);
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => TechnicalAbilityInstantiation.ReplaceInstantiate(instructions);
    }
    [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.RespawnProps))]
    internal static class TechnicalAbilityEditorRespawnScopePatch
    {
        /// <summary>
        /// No transpiler is used here. If SpawnAbility runs while this scope is current,
        /// BeginEditor reuses the scope.
        /// </summary>
        static void Prefix(UnitEditorManager __instance, out TechnicalAbilityInstantiation.Scope __state) => __state = TechnicalAbilityInstantiation.Begin(UnitAbilityData.ForEditor(__instance), __instance);
        static void Postfix(TechnicalAbilityInstantiation.Scope __state) => TechnicalAbilityInstantiation.End(__state);
        static void Finalizer(TechnicalAbilityInstantiation.Scope __state) => TechnicalAbilityInstantiation.End(__state);
    }
    [HarmonyPatch(typeof(UnitEditorManager), "SpawnAbility")]
    internal static class TechnicalAbilityEditorInstantiatePatch
    {
        /// <summary>
        /// Can produce a null scope, which both End calls ignore.
        /// </summary>
        static void Prefix(UnitEditorManager __instance, out TechnicalAbilityInstantiation.Scope __state) => __state = TechnicalAbilityInstantiation.BeginEditor(__instance);
        static void Postfix(TechnicalAbilityInstantiation.Scope __state) => TechnicalAbilityInstantiation.End(__state);
        static void Finalizer(TechnicalAbilityInstantiation.Scope __state) => TechnicalAbilityInstantiation.End(__state);
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => TechnicalAbilityInstantiation.ReplaceInstantiate(instructions);
    }
}
