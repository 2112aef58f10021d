/*
 * Runs a private editing session inside the unit editor for one rider slot or one added companion
 * unit of the unit being edited, then hands the result back to that parent. Opening snapshots the
 * editor's unit as the parent, records the manager's loaded and sub-unit fields, points the
 * sub-unit field at the parent and loads a duplicate draft. Save validates the draft and writes it
 * into rider settings, a caller's draft session or the companion. Return reloads the parent and
 * restores the recorded fields. Harmony prefixes route the editor's sub-unit, main-unit and save
 * calls here, and any other load or clear drops the session.
 */
namespace Tabs.PersistentHealth.Mod;

using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

internal static class RiderUnitEditor
{
    /// <summary>
    /// Per-manager session state. Parent is the snapshot reloaded on return, Loaded and SubUnit
    /// hold the manager's field values from before opening, and CleanKey and CleanIcon describe the
    /// last opened or saved draft state.
    /// </summary>
    private sealed class Session
    {
        internal UnitBlueprint Parent;
        internal UnitBlueprint Loaded;
        internal UnitBlueprint SubUnit;
        internal UnitRiderSettings Riders;
        /// <summary>
        /// TargetOpening is the settings the caller's draft is expected to still hold when Save
        /// commits to it, and it is refreshed after each commit.
        /// </summary>
        internal RiderDraftSession Target;
        internal UnitRiderSettings TargetOpening;
        /// <summary>
        /// Set only for companion sessions, which use Slot -1 and validate and save through it
        /// instead of the rider catalog.
        /// </summary>
        internal CompanionUnitSession Companion;
        internal int Slot;
        internal Action<bool> Returned;
        /// <summary>
        /// True while this class itself calls LoadUnit, so the LoadUnit prefix does not treat that
        /// load as external and end the session.
        /// </summary>
        internal bool Switching;
        internal bool Saved;
        internal string CleanKey;
        internal Texture2D CleanIcon;
    }

    /// <summary>
    /// The weak table keeps no discarded manager alive, and each opener refuses when Active is
    /// already true, so a manager has at most one session.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UnitEditorManager, Session> Sessions = new();
    /// <summary>
    /// Private editor members reached by reflection: the loaded blueprint, the parent a sub-unit
    /// belongs to, the current icon, and the method that builds a fresh blueprint from the editor's
    /// state.
    /// </summary>
    private static readonly FieldInfo Loaded = AccessTools.Field(typeof(UnitEditorManager), "loadedUnit");
    private static readonly FieldInfo SubUnit = AccessTools.Field(typeof(UnitEditorManager), "isSubUnitTo");
    private static readonly FieldInfo Icon = AccessTools.Field(typeof(UnitEditorManager), "currentIcon");
    private static readonly MethodInfo Blueprint = AccessTools.Method(typeof(UnitEditorManager), "GetBlueprint");

    internal static bool Active(UnitEditorManager manager) =>
        manager != null && Sessions.TryGetValue(manager, out _);

    /// <summary>
    /// Returns the session as an opaque object, or null, so callers can check by reference whether
    /// the same session is still open.
    /// </summary>
    internal static object Token(UnitEditorManager manager) =>
        manager != null && Sessions.TryGetValue(manager, out Session session)
            ? session
            : null;

    /// <summary>
    /// True only when the open session was started for this exact draft session instance.
    /// </summary>
    internal static bool OwnsDraft(UnitEditorManager manager, RiderDraftSession draft) =>
        manager != null && draft != null && Sessions.TryGetValue(manager, out Session session) &&
        ReferenceEquals(session.Target, draft);

    /// <summary>
    /// Without a session nothing is restricted. A companion session defers to its companion. A
    /// rider session needs the parent's rider entry, an in-range slot, a unit that can ride that
    /// slot, and no formation cycle back to the parent's GUID.
    /// </summary>
    internal static bool AllowsDefaults(UnitEditorManager manager, UnitBlueprint source)
    {
        if (manager == null || !Sessions.TryGetValue(manager, out Session session))
        {
            return true;
        }
        if (session.Companion != null)
        {
            return session.Companion.Allows(source);
        }
        RiderBase rider = UnitRiderCatalog.For(session.Parent.UnitBase);
        return rider != null && session.Slot >= 0 && session.Slot < rider.Slots.Length &&
            UnitRiderCatalog.CanRide(source, rider.Slots[session.Slot]) &&
            !UnitFormationData.WouldCreateCycle(source, session.Parent.Entity.GUID);
    }

    /// <summary>
    /// Returns false without a session so the caller can fall back, and throws on a non-copy or a
    /// unit AllowsDefaults rejects.
    /// </summary>
    internal static bool LoadDefaults(UnitEditorManager manager, UnitBlueprint copy)
    {
        if (!Sessions.TryGetValue(manager, out Session session))
        {
            return false;
        }
        if (!UnitDefaultsData.IsCopy(copy) || !AllowsDefaults(manager, copy))
        {
            throw new InvalidOperationException(
                "This rider requires a compatible private unit copy.");
        }
        // The earlier Switching value is restored instead of cleared, so a call made while an open
        // or return is already switching does not end that outer guard early.
        bool switching = session.Switching;
        session.Switching = true;
        try
        {
            // Set both before and after the load, even if it throws, so the draft stays tied to
            // the parent whatever LoadUnit leaves in that field.
            SubUnit.SetValue(manager, session.Parent);
            manager.LoadUnit(copy);
        }
        finally
        {
            SubUnit.SetValue(manager, session.Parent);
            session.Switching = switching;
        }
        return true;
    }

    /// <summary>
    /// The blueprint from GetBlueprint is duplicated and then destroyed even if duplication fails.
    /// The copy takes the name and description from the UI and the current icon when that icon is a
    /// texture.
    /// </summary>
    private static UnitBlueprint Snapshot(UnitEditorManager manager)
    {
        UnitBlueprint live = (UnitBlueprint)Blueprint.Invoke(manager, null);
        UnitBlueprint snapshot;
        try
        {
            snapshot = UnitDefaultsData.Duplicate(live);
        }
        finally
        {
            UnityEngine.Object.Destroy(live);
        }
        snapshot.Entity.Name = manager.UIManager.GetUnitName();
        snapshot.UnitDescription = manager.UIManager.GetUnitDescrption();
        if (Icon.GetValue(manager) is Texture2D icon)
        {
            snapshot.SetIconTexture(icon);
        }
        return snapshot;
    }

    /// <summary>
    /// Serves the editor's own sub-unit button: rider slot 0 of the current settings, with no
    /// caller draft and no callback.
    /// </summary>
    internal static void Open(UnitEditorManager manager) =>
        OpenCore(manager, 0, null, null);

    internal static bool OpenSlot(UnitEditorManager manager, RiderDraftSession target, int slot,
        Action<bool> returned) => target != null && OpenCore(manager, slot, target, returned);

    /// <summary>
    /// Opens a draft of the companion at index in the parent's formation data, refusing while a
    /// session exists or a unit is under test. A failure after the session exists is rolled back by
    /// Return without saving.
    /// </summary>
    internal static bool OpenCompanion(UnitEditorManager manager, int index,
        Action<bool> returned)
    {
        if (manager == null || Active(manager) || UnitEditorManager.isTestingUnit)
        {
            return false;
        }
        Session session = null;
        try
        {
            UnitBlueprint parent = Snapshot(manager);
            // A non-default editor ID replaces the snapshot's GUID, so cycle checks and companion
            // saves compare against the unit being edited.
            if (manager.GetCurrentID() != default)
            {
                parent.Entity.GUID = manager.GetCurrentID();
            }
            CompanionUnitSession companion =
                new(UnitFormationData.Get(parent), index, parent.Entity.GUID);
            UnitBlueprint draft = UnitDefaultsData.Duplicate(companion.Source);
            session = new()
            {
                Parent = parent, Loaded = Loaded.GetValue(manager) as UnitBlueprint,
                SubUnit = SubUnit.GetValue(manager) as UnitBlueprint,
                Companion = companion, Slot = -1, Switching = true, Returned = returned
            };
            // Registered before LoadUnit with Switching already true, so the LoadUnit prefix
            // leaves the session in place.
            Sessions.Add(manager, session);
            SubUnit.SetValue(manager, parent);
            manager.LoadUnit(draft);
            // Read after loading, so HasChanges compares later edits with the state the editor
            // actually shows.
            session.CleanKey = EditorKey(manager);
            session.CleanIcon = Icon.GetValue(manager) as Texture2D;
            return true;
        }
        catch (Exception ex)
        {
            BetterTracingPlugin.LogPluginWarning(
                "Could not open a private added-unit draft: " + ex);
            if (session != null)
            {
                Return(manager, false);
            }
            return false;
        }
        finally
        {
            // Switching is cleared on every exit once a session exists.
            if (session != null)
            {
                session.Switching = false;
            }
        }
    }

    /// <summary>
    /// clean is the editor's current rider settings and desired is the caller's draft or, without
    /// one, clean. A caller draft is refused when it was started from other settings than the
    /// editor now holds or no longer fits the current body's rider layout. Example: with three
    /// slots, slot 3 is rejected and slot 2 goes to Resolve.
    /// </summary>
    private static bool OpenCore(UnitEditorManager manager, int slot,
        RiderDraftSession target, Action<bool> returned)
    {
        if (manager == null || Active(manager) || UnitEditorManager.isTestingUnit)
        {
            return false;
        }
        UnitRiderSettings clean = UnitRiderRuntime.ForEditor(manager)?.Clone();
        UnitRiderSettings desired = target != null ? target.Draft.Clone() : null;
        if (desired == null)
        {
            desired = clean;
        }
        if (clean == null ||
            slot < 0 || slot >= desired.slots.Length ||
            (target != null &&
             (!clean.Same(target.Opening) ||
              !UnitRiderData.Matches(desired, UnitRiderCatalog.For(Body(manager))))))
        {
            return false;
        }
        UnitBlueprint draft = desired.Resolve(slot);
        if (draft == null)
        {
            return false;
        }
        Session session = null;
        try
        {
            UnitBlueprint parent = Snapshot(manager);
            if (manager.GetCurrentID() != default)
            {
                parent.Entity.GUID = manager.GetCurrentID();
            }
            // The parent keeps the editor's clean settings, not the caller's draft, so returning
            // without saving restores what the editor had. Caller-draft edits reach the caller
            // only through CommitEdit.
            UnitRiderData.Set(parent, clean);
            UnitBlueprint edit = UnitDefaultsData.Duplicate(draft);
            session = new()
            {
                Parent = parent,
                Loaded = Loaded.GetValue(manager) as UnitBlueprint,
                SubUnit = SubUnit.GetValue(manager) as UnitBlueprint,
                Riders = clean,
                Switching = true,
                Target = target,
                TargetOpening = desired,
                Slot = slot,
                Returned = returned
            };
            Sessions.Add(manager, session);
            SubUnit.SetValue(manager, parent);
            manager.LoadUnit(edit);
            session.CleanKey = EditorKey(manager);
            session.CleanIcon = Icon.GetValue(manager) as Texture2D;
            return true;
        }
        catch (Exception ex)
        {
            BetterTracingPlugin.LogPluginWarning("Could not open a private rider draft: " + ex);
            if (session != null)
            {
                Return(manager, false);
            }
            return false;
        }
        finally
        {
            if (session != null)
            {
                session.Switching = false;
            }
        }
    }

    private static GameObject Body(UnitEditorManager manager) =>
        UnitRiderRuntime.Body(manager)?.UnitBase;

    /// <summary>
    /// Serializes the editor's blueprint with the UI name and description, then resets its id and
    /// empties its icon path so neither counts as a change. A newline and the formation fingerprint
    /// follow. The icon is compared separately by reference, and the temporary blueprint is
    /// destroyed.
    /// </summary>
    private static string EditorKey(UnitEditorManager manager)
    {
        UnitBlueprint live = (UnitBlueprint)Blueprint.Invoke(manager, null);
        try
        {
            live.Entity.Name = manager.UIManager.GetUnitName();
            live.UnitDescription = manager.UIManager.GetUnitDescrption();
            SerializedUnitBlueprint serialized = live.SerializedUnit(default);
            serialized.m_id = default;
            serialized.m_icon = "";
            return JsonUtility.ToJson(serialized) + "\n" +
                UnitFormationCatalog.Fingerprint(live);
        }
        finally
        {
            UnityEngine.Object.Destroy(live);
        }
    }

    /// <summary>
    /// A missing clean key, a different icon object or a different key counts as a change, and so
    /// does a failed comparison.
    /// </summary>
    internal static bool HasChanges(UnitEditorManager manager)
    {
        if (!Sessions.TryGetValue(manager, out Session session))
        {
            return false;
        }
        try
        {
            return session.CleanKey == null ||
                !ReferenceEquals(session.CleanIcon, Icon.GetValue(manager)) ||
                session.CleanKey != EditorKey(manager);
        }
        catch (Exception ex)
        {
            BetterTracingPlugin.LogPluginWarning(
                "Could not compare the private unit draft: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Commits without leaving the draft, and is refused without a session, while switching or
    /// while testing. Each validation failure throws and is then logged and returned as false,
    /// which leaves the clean state unchanged.
    /// </summary>
    internal static bool Save(UnitEditorManager manager)
    {
        if (!Sessions.TryGetValue(manager, out Session session) || session.Switching ||
            UnitEditorManager.isTestingUnit)
        {
            return false;
        }
        UnitBlueprint live = null;
        try
        {
            live = Snapshot(manager);
            // Taken before committing but stored only after success, so HasChanges turns false
            // just for the state that was saved.
            string key = EditorKey(manager);
            if (session.Companion != null)
            {
                if (!session.Companion.Save(UnitFormationData.Get(session.Parent), live))
                {
                    throw new InvalidOperationException(
                        "The added unit changed or would create a formation cycle. " +
                        "Reopen its editor.");
                }
            }
            else
            {
                // Slot is not negative here, because only companion sessions use -1 and OpenCore
                // rejects negative slots.
                RiderBase rider = UnitRiderCatalog.For(session.Parent.UnitBase);
                if (rider == null || session.Slot >= rider.Slots.Length ||
                    !UnitRiderCatalog.CanRide(live, rider.Slots[session.Slot]) ||
                    UnitFormationData.WouldCreateCycle(live, session.Parent.Entity.GUID))
                {
                    throw new InvalidOperationException(
                        "This rider cannot use the parent's attachment.");
                }
                if (session.Target != null)
                {
                    // A false result means the caller's draft moved away from the expected opening
                    // state. After success the new draft becomes the expected state for the next
                    // save.
                    if (!session.Target.CommitEdit(session.Slot,
                        session.TargetOpening, live))
                        throw new InvalidOperationException(
                            "The rider draft changed. Discard this edit and reopen the slot.");
                    session.TargetOpening = session.Target.Draft.Clone();
                }
                else
                {
                    // The clone with the draft put in becomes both the parent's stored settings
                    // and the session's new baseline.
                    UnitRiderSettings clean = session.Riders.Clone();
                    clean.PutCopy(session.Slot, live);
                    UnitRiderData.Set(session.Parent, clean);
                    session.Riders = clean;
                }
            }
            session.CleanKey = key;
            session.CleanIcon = Icon.GetValue(manager) as Texture2D;
            // Passed to the Returned callback, so a later return without saving still reports an
            // earlier save.
            session.Saved = true;
            UnitCreatorCostCache.Clear(manager);
            return true;
        }
        catch (Exception ex)
        {
            BetterTracingPlugin.LogPluginWarning(
                "Could not save the private unit draft: " + ex);
            return false;
        }
        finally
        {
            if (live != null)
            {
                UnityEngine.Object.Destroy(live);
            }
        }
    }

    /// <summary>
    /// A failed save keeps the session and shows the unit page again. Switching guards the parent
    /// load, and the recorded loaded-unit value is written after LoadUnit, so it replaces whatever
    /// the load stored there. The session is removed only after that load.
    /// </summary>
    internal static void Return(UnitEditorManager manager, bool save)
    {
        if (!Sessions.TryGetValue(manager, out Session session) ||
            UnitEditorManager.isTestingUnit)
        {
            return;
        }
        bool restored = false;
        try
        {
            if (save && !Save(manager))
            {
                manager.UIManager.OpenUIComponent(manager.UIManager.UnitPage, false);
                return;
            }
            session.Switching = true;
            SubUnit.SetValue(manager, session.SubUnit);
            manager.LoadUnit(session.Parent);
            Loaded.SetValue(manager, session.Loaded);
            manager.UIManager.OpenUIComponent(manager.UIManager.UnitPage, false);
            Sessions.Remove(manager);
            RiderEditActions.End(manager);
            UnitCreatorCostCache.Clear(manager);
            restored = true;
        }
        catch (Exception ex)
        {
            // The session stays registered and the sub-unit field points at the parent again, so
            // the draft remains the current private edit.
            SubUnit.SetValue(manager, session.Parent);
            manager.UIManager.OpenUIComponent(manager.UIManager.UnitPage, false);
            BetterTracingPlugin.LogPluginWarning(
                "Could not return from the private unit draft: " + ex);
        }
        finally
        {
            session.Switching = false;
        }
        // Runs only after a full restore and outside the restore's try, so its exceptions are
        // logged separately and do not undo the return.
        if (restored)
        {
            try
            {
                session.Returned?.Invoke(session.Saved);
            }
            catch (Exception ex)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not reopen the rider list: " + ex);
            }
        }
    }

    /// <summary>
    /// Runs before any LoadUnit or ClearUnit this class did not start. It drops the session,
    /// restores the earlier sub-unit field and ends edit actions, without reloading the parent or
    /// invoking the callback.
    /// </summary>
    internal static void ExternalLoad(UnitEditorManager manager)
    {
        if (!Sessions.TryGetValue(manager, out Session session) || session.Switching)
        {
            return;
        }
        Sessions.Remove(manager);
        SubUnit.SetValue(manager, session.SubUnit);
        RiderEditActions.End(manager);
    }
}

/// <summary>
/// The original sub-unit load never runs.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadRiderSubUnit))]
internal static class RiderPrivateOpenPatch
{
    private static bool Prefix(UnitEditorManager __instance)
    {
        RiderUnitEditor.Open(__instance);
        return false;
    }
}

/// <summary>
/// With a session open, going back to the main unit becomes Return, saving when the editor asks to
/// save the sub-unit. Otherwise the original runs.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadMainUnit))]
internal static class RiderPrivateReturnPatch
{
    private static bool Prefix(UnitEditorManager __instance, bool saveSubUnit)
    {
        if (!RiderUnitEditor.Active(__instance))
        {
            return true;
        }
        RiderUnitEditor.Return(__instance, saveSubUnit);
        return false;
    }
}

/// <summary>
/// Saving with a session open commits into the parent and returns, instead of saving the draft as a
/// unit of its own.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.SaveUnit),
    new[] { typeof(bool) })]
internal static class RiderPrivateSavePatch
{
    private static bool Prefix(UnitEditorManager __instance)
    {
        if (!RiderUnitEditor.Active(__instance))
        {
            return true;
        }
        RiderUnitEditor.Return(__instance, true);
        return false;
    }
}

/// <summary>
/// Runs first, so an outside load ends the session before other prefixes react.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.LoadUnit),
    new[] { typeof(UnitBlueprint) })]
internal static class RiderPrivateExternalLoadPatch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(UnitEditorManager __instance) =>
        RiderUnitEditor.ExternalLoad(__instance);
}

/// <summary>
/// Clearing the editor ends the session the same way as an outside load.
/// </summary>
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.ClearUnit))]
internal static class RiderPrivateClearPatch
{
    private static void Prefix(UnitEditorManager __instance) =>
        RiderUnitEditor.ExternalLoad(__instance);
}
