/*
 * Keeps rider settings for each unit editor and feeds them into the game's load, respawn, spawn
 * and rider-choice calls through Harmony patches. State lives in a ConditionalWeakTable keyed by
 * the UnitEditorManager and holds three things: settings for each body asset, their defaults, and
 * the wrapper copies that replace shared base blueprints. BeginLoad and EndLoad count nested loads
 * and seed settings from the loaded blueprint. A respawn pushes a thread-static scope, so rider
 * setters and Spawn calls on the current body reapply the stored settings. Clear undoes the
 * wrapper swaps and drops the state on ClearUnit and OnDestroy.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod {
  internal static class UnitRiderRuntime {
    /// <summary>
    /// Innermost active respawn scope on this thread; scopes chain through Previous, so leaving a
    /// nested respawn restores the outer one.
    /// </summary>
    [ThreadStatic] static Scope _scope;
    /// <summary>
    /// Weakly keyed, so an entry goes away with its manager even if Clear never runs.
    /// </summary>
    static readonly ConditionalWeakTable<UnitEditorManager, Editor> Editors = new ConditionalWeakTable<UnitEditorManager, Editor>();
    /// <summary>
    /// Private editor fields reached by reflection: the index of the selected base here, and below
    /// the single-rider flag and ID that SyncChoice keeps in step.
    /// </summary>
    static readonly FieldInfo BaseIndex = AccessTools.Field(typeof(UnitEditorManager), "currentUnitBase");
    static readonly FieldInfo HasRider = AccessTools.Field(typeof(UnitEditorManager), "m_hasRider");
    static readonly FieldInfo Rider = AccessTools.Field(typeof(UnitEditorManager), "m_currentRider");

    /// <summary>
    /// Returns null when the manager is null, when the stored index falls outside UnitBases, or
    /// when that entry or its blueprint is missing. Once OwnBody has run, this is the cloned
    /// blueprint rather than the shared one.
    /// </summary>
    internal static UnitBlueprint Body(UnitEditorManager manager) {
      if (manager == null) return null;
      var index = (int)BaseIndex.GetValue(manager);
      if (index < 0 || index >= (manager.UnitBases?.Length ?? 0)) return null;
      return manager.UnitBases[index]?.UnitBaseBlueprint;
    }

    internal static UnitRiderSettings ForEditor(UnitEditorManager manager) {
      var body = Body(manager);
      if (body?.UnitBase == null) return null;
      var editor = Editors.GetValue(manager, _ => new Editor());
      // Profiles are keyed by the body's UnitBase object, so each base keeps its own settings
      // while the user switches between bases.
      if (!editor.Profiles.TryGetValue(body.UnitBase, out var data)) {
        // While a load for this body is pending, the settings read from the loaded blueprint win
        // over what the body holds. They are cloned so that edits to the profile do not reach
        // Pending.
        data = editor.PendingBody == body.UnitBase && editor.Pending != null ? editor.Pending.Clone() : UnitRiderData.From(body);
        if (data == null) return null;
        editor.Profiles.Add(body.UnitBase, data);
        // A separate clone becomes the baseline, so edits made in place on the returned profile
        // leave the default untouched.
        editor.Defaults[body.UnitBase] = data.Clone();
      }
      return data;
    }

    /// <summary>
    /// Calls ForEditor first so the default exists. Returns a clone, so callers cannot change the
    /// stored default, and returns null when there is no body.
    /// </summary>
    internal static UnitRiderSettings Baseline(UnitEditorManager manager) {
      ForEditor(manager);
      var body = Body(manager);
      return body?.UnitBase != null && Editors.TryGetValue(manager, out var editor) && editor.Defaults.TryGetValue(body.UnitBase, out var data) ? data.Clone() : null;
    }

    /// <summary>
    /// Mixes the base and every rider slot with the factor 397. With baseMod 1, baseId 2 and no
    /// riders the hash is (1*397)^2 = 399, and it is 0 when there are no settings.
    /// </summary>
    internal static int RevisionHash(UnitEditorManager manager) {
      var data = ForEditor(manager);
      if (data == null) return 0;
      var hash = data.baseMod * 397 ^ data.baseId;
      for (var i = 0; i < data.riderIds.Length; i++) hash = ((hash * 397 ^ data.riderMods[i]) * 397 ^ data.riderIds[i]) * 397 ^ data.CopyHash(i);
      return hash;
    }

    internal static Scope BeginLoad(UnitEditorManager manager, UnitBlueprint source) {
      var editor = Editors.GetValue(manager, _ => new Editor());
      // Only the outermost load wipes profiles and defaults, so a nested LoadUnit keeps what the
      // outer one seeded.
      if (editor.Loading == 0) { editor.Profiles.Clear(); editor.Defaults.Clear(); }
      editor.PendingBody = source?.UnitBase;
      // Pending is read from the source now; ForEditor uses it later, when the selected body
      // equals PendingBody.
      editor.Pending = UnitRiderData.From(source);
      editor.Loading++;
      return new Scope { Manager = manager };
    }

    /// <summary>
    /// The load patch calls this from both its Postfix and its Finalizer, so Ended turns the second
    /// call into a no-op. The counter is clamped at zero.
    /// </summary>
    internal static void EndLoad(Scope scope) {
      if (scope == null || scope.Ended) return;
      scope.Ended = true;
      if (Editors.TryGetValue(scope.Manager, out var editor)) editor.Loading = Math.Max(0, editor.Loading - 1);
    }

    internal static void Clear(UnitEditorManager manager) {
      // Skipped while a load is running, so a ClearUnit during a load keeps the state being
      // seeded.
      if (manager == null || !Editors.TryGetValue(manager, out var editor) || editor.Loading > 0) return;
      foreach (var (original, copy) in editor.Bodies) {
        // The original wrapper goes back only if the copy is still in the array; the cloned
        // blueprint is destroyed either way.
        var i = Array.IndexOf(manager.UnitBases ?? Array.Empty<UnitEditorManager.UnitBaseWrapper>(), copy);
        if (i >= 0) manager.UnitBases[i] = original;
        if (copy.UnitBaseBlueprint != null) UnityEngine.Object.Destroy(copy.UnitBaseBlueprint);
      }
      Editors.Remove(manager);
    }

    /// <summary>
    /// Swaps the selected base's wrapper for one that holds a cloned blueprint, so rider changes
    /// applied to the body land on the clone and not on the shared base blueprint.
    /// </summary>
    static void OwnBody(UnitEditorManager manager) {
      var body = Body(manager);
      if (body?.UnitBase == null) return;
      var editor = Editors.GetValue(manager, _ => new Editor());
      // During a load only the pending body may be cloned.
      if (editor.Loading > 0 && editor.PendingBody != body.UnitBase) return;
      var index = (int)BaseIndex.GetValue(manager);
      var original = manager.UnitBases[index];
      // If the current wrapper is already one of the recorded copies, the body is already owned
      // and nothing is cloned again.
      if (editor.Bodies.Any(pair => pair.Item2 == original)) return;
      var copy = new UnitEditorManager.UnitBaseWrapper {
        UnitBaseBlueprint = CloneBody(body),
        BaseIcon = original.BaseIcon,
        BaseDisplayName = original.BaseDisplayName,
        UnitBaseRestriction = original.UnitBaseRestriction
      };
      if (body.Entity != null) copy.UnitBaseBlueprint.Entity.GUID = body.Entity.GUID;
      // ToArray makes a fresh array before the write, so the previous array object is not changed
      // in place.
      manager.UnitBases = manager.UnitBases.ToArray();
      manager.UnitBases[index] = copy;
      // Recorded so that Clear can restore the original wrapper and destroy the clone.
      editor.Bodies.Add((original, copy));
    }

    /// <summary>
    /// Instantiate duplicates the blueprint, and then references and mod data are copied across
    /// from the source. m_props gets its own array, which is empty when the source has none.
    /// </summary>
    static UnitBlueprint CloneBody(UnitBlueprint source) {
      var clone = UnityEngine.Object.Instantiate(source);
      clone.name = source.name;
      clone.UnitBase = source.UnitBase;
      clone.RightWeapon = source.RightWeapon;
      clone.LeftWeapon = source.LeftWeapon;
      clone.fistRef = source.fistRef;
      clone.m_props = (source.m_props ?? Array.Empty<GameObject>()).ToArray();
      clone.rightProjectile = source.rightProjectile;
      clone.leftProjectile = source.leftProjectile;
      UnitFormationData.Set(clone, UnitFormationData.Get(source));
      UnitDefaultsData.Inherit(clone, source);
      UnitWeaponData.Copy(clone, source);
      UnitAbilityData.Copy(clone, source); FleeDistanceData.Copy(clone, source); UnitBehaviourData.Copy(clone, source); UnitBaseData.Copy(clone, source); UnitRiderData.Copy(clone, source);
      return clone;
    }

    /// <summary>
    /// Settings are created before the body is cloned, so they come from the blueprint as it was.
    /// Then the scope is pushed and the settings are applied to the body before the game respawns
    /// it.
    /// </summary>
    internal static Scope BeginRespawn(UnitEditorManager manager) {
      ForEditor(manager);
      OwnBody(manager);
      var scope = new Scope { Previous = _scope, Manager = manager };
      _scope = scope;
      ApplyBody(manager);
      return scope;
    }

    internal static void EndRespawn(Scope scope) {
      // Pops only when this scope is the innermost one; the null scope from a skipped respawn
      // changes nothing.
      if (scope != null && _scope == scope) _scope = scope.Previous;
    }

    /// <summary>
    /// Runs after the game's own rider setters. When they touch the body being respawned, the
    /// stored settings are applied again on top of them.
    /// </summary>
    internal static void NativeRiderSet(UnitBlueprint blueprint) {
      var manager = _scope?.Manager;
      if (manager != null && blueprint == Body(manager)) ApplyBody(manager);
    }

    /// <summary>
    /// The body being respawned gets the editor's settings. Any other blueprint gets its attached
    /// settings only when they fit the rider capacity of its base.
    /// </summary>
    internal static void BeforeSpawn(UnitBlueprint blueprint) {
      var manager = _scope?.Manager;
      if (manager != null && blueprint == Body(manager)) { ApplyBody(manager); return; }
      var data = UnitRiderData.Get(blueprint);
      if (UnitRiderData.Matches(data, UnitRiderCatalog.For(blueprint?.UnitBase))) UnitRiderData.Apply(blueprint, data);
    }

    static void ApplyBody(UnitEditorManager manager) {
      var body = Body(manager);
      if (body?.UnitBase == null) return;
      // During a load, bodies other than the pending one are left as they are.
      if (Editors.TryGetValue(manager, out var editor) && editor.Loading > 0 && editor.PendingBody != body.UnitBase) return;
      var data = ForEditor(manager);
      if (data != null) { UnitRiderData.Apply(body, data); SyncChoice(manager, data); }
    }

    /// <summary>
    /// Mirrors slot 0 into the game's single-rider fields and UI, and an empty slot becomes no
    /// rider with a default DatabaseID. It returns early when both fields already match, so
    /// UpdateRider runs only on a change.
    /// </summary>
    static void SyncChoice(UnitEditorManager manager, UnitRiderSettings data) {
      var rider = data.Resolve(0);
      var id = rider?.Entity?.GUID ?? new DatabaseID();
      if (HasRider.GetValue(manager) is bool has && has == (rider != null) && Rider.GetValue(manager) is DatabaseID current && current == id) return;
      HasRider.SetValue(manager, rider != null); Rider.SetValue(manager, id); manager.UIManager?.UpdateRider(rider);
    }

    /// <summary>
    /// Attaches the editor's settings to the blueprint returned by GetBlueprint, but only when they
    /// fit that blueprint's base.
    /// </summary>
    internal static void Blueprint(UnitEditorManager manager, UnitBlueprint unit) {
      var data = ForEditor(manager);
      if (UnitRiderData.Matches(data, UnitRiderCatalog.For(unit?.UnitBase))) UnitRiderData.Set(unit, data);
    }

    /// <summary>
    /// Routes the game's single-rider picker into slot 0. It is ignored during a load and when the
    /// base has no slots, and a null rider empties the slot.
    /// </summary>
    internal static void SingleChoice(UnitEditorManager manager, UnitBlueprint rider) {
      if (Editors.TryGetValue(manager, out var editor) && editor.Loading > 0) return;
      var data = ForEditor(manager);
      if (data == null || data.slots.Length == 0) return;
      data.Put(0, rider?.Entity?.GUID ?? new DatabaseID());
    }

    /// <summary>
    /// Returns false and changes nothing if the live settings no longer equal the opening snapshot,
    /// if the draft does not fit the base's capacity, or if a filled slot holds a unit that cannot
    /// ride there or would form a formation cycle with the edited unit. On success it stores a
    /// clone of the draft, syncs the single-rider fields, clears the cost cache and respawns.
    /// </summary>
    internal static bool Save(UnitEditorManager manager, UnitRiderSettings opening, UnitRiderSettings draft) {
      var data = ForEditor(manager);
      var capacity = UnitRiderCatalog.For(Body(manager)?.UnitBase);
      if (data == null || !data.Same(opening) || !UnitRiderData.Matches(draft, capacity)) return false;
      // Only slots with a nonzero ID are checked; empty slots pass.
      for (var i = 0; i < capacity.Slots.Length; i++) if (draft.At(i).m_ID != 0) {
        var occupant = draft.Resolve(i);
        if (!UnitRiderCatalog.CanRide(occupant, capacity.Slots[i]) || UnitFormationData.WouldCreateCycle(occupant, manager.GetCurrentID())) return false;
      }
      Editors.GetValue(manager, _ => new Editor()).Profiles[capacity.Asset] = draft.Clone();
      SyncChoice(manager, draft);
      UnitCreatorCostCache.Clear(manager);
      AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit").Invoke(manager, null);
      return true;
    }

    sealed class Editor {
      internal GameObject PendingBody;
      internal UnitRiderSettings Pending;
      /// <summary>
      /// Counts nested loads. While it is above zero, Clear and SingleChoice do nothing, and work
      /// on bodies other than the pending one is skipped.
      /// </summary>
      internal int Loading;
      internal readonly Dictionary<GameObject, UnitRiderSettings> Profiles = new Dictionary<GameObject, UnitRiderSettings>();
      internal readonly Dictionary<GameObject, UnitRiderSettings> Defaults = new Dictionary<GameObject, UnitRiderSettings>();
      /// <summary>
      /// Pairs of original and copied wrapper, in the order they were swapped.
      /// </summary>
      internal readonly List<(UnitEditorManager.UnitBaseWrapper, UnitEditorManager.UnitBaseWrapper)> Bodies = new List<(UnitEditorManager.UnitBaseWrapper, UnitEditorManager.UnitBaseWrapper)>();
    }

    internal sealed class Scope { internal Scope Previous; internal UnitEditorManager Manager; internal bool Ended; }
  }

  [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit", new[] { typeof(UnitBlueprint) })]
  static class RiderEditorLoadPatch {
    // Priority.Last runs this prefix after other prefixes on LoadUnit, so the load counter is
    // raised only after they have run.
    [HarmonyPriority(Priority.Last)]
    static void Prefix(UnitEditorManager __instance, UnitBlueprint blueprint, out UnitRiderRuntime.Scope __state) => __state = UnitRiderRuntime.BeginLoad(__instance, blueprint);
    static void Postfix(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndLoad(__state);
    static void Finalizer(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndLoad(__state);
  }

  [HarmonyPatch(typeof(UnitEditorManager), "ClearUnit")]
  static class RiderEditorClearPatch { static void Prefix(UnitEditorManager __instance) => UnitRiderRuntime.Clear(__instance); }

  [HarmonyPatch(typeof(UnitEditorManager), "OnDestroy")]
  static class RiderEditorDestroyPatch { static void Prefix(UnitEditorManager __instance) => UnitRiderRuntime.Clear(__instance); }

  [HarmonyPatch(typeof(UnitEditorManager), "RespawnUnit")]
  static class RiderEditorRespawnPatch {
    /// <summary>
    /// When isTestingUnit is set, returning false skips the game's respawn and leaves __state null,
    /// so the postfix and finalizer do nothing.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(UnitEditorManager __instance, out UnitRiderRuntime.Scope __state) {
      __state = null;
      if (UnitEditorManager.isTestingUnit) return false;
      __state = UnitRiderRuntime.BeginRespawn(__instance);
      return true;
    }
    static void Postfix(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndRespawn(__state);
    /// <summary>
    /// The Finalizer pops the scope even when RespawnUnit throws; EndRespawn ignores a scope that
    /// is no longer innermost.
    /// </summary>
    static void Finalizer(UnitRiderRuntime.Scope __state) => UnitRiderRuntime.EndRespawn(__state);
  }

  [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetCustomRider))]
  static class RiderNativeCustomPatch { static void Postfix(UnitBlueprint __instance) => UnitRiderRuntime.NativeRiderSet(__instance); }
  [HarmonyPatch(typeof(UnitBlueprint), nameof(UnitBlueprint.SetNoCustomRider))]
  static class RiderNativeDefaultPatch { static void Postfix(UnitBlueprint __instance) => UnitRiderRuntime.NativeRiderSet(__instance); }

  [HarmonyPatch]
  static class RiderEditorSpawnPatch {
    /// <summary>
    /// Picks the Spawn overload that has a parameter named spawnRiders; First throws if there is
    /// none.
    /// </summary>
    static MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).First(method => method.Name == nameof(UnitBlueprint.Spawn) && method.GetParameters().Any(parameter => parameter.Name == "spawnRiders"));
    [HarmonyPriority(Priority.Last)]
    static void Prefix(UnitBlueprint __instance) => UnitRiderRuntime.BeforeSpawn(__instance);
  }

  [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SetRider))]
  static class RiderSingleChoicePatch { static void Prefix(UnitEditorManager __instance, UnitBlueprint m_unit) => UnitRiderRuntime.SingleChoice(__instance, m_unit); }

  [HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.GetBlueprint))]
  static class RiderEditorBlueprintPatch {
    [HarmonyPriority(Priority.Last)]
    static void Postfix(UnitEditorManager __instance, UnitBlueprint __result) => UnitRiderRuntime.Blueprint(__instance, __result);
  }
}
