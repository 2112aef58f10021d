/*
 * Tracks the live unit editor manager through Awake and OnDestroy patches and counts RespawnUnit
 * calls. Find prefers the cached manager while it is active and otherwise searches the scene. A
 * creator search triggers a rescan of deferred icons, and EditorTestCycle gates the start and stop
 * of test runs to once per frame each.
 */
using System;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS.UnitEditor;

namespace Tabs.PersistentHealth.Mod
{
    [HarmonyPatch(typeof(UnitEditorListSelectScreen), "Search")]
    internal static class CreatorUnitIconSearchPatch
    {
        /// <summary>
        /// A search changes which buttons are shown, so queued icons need a new visibility check.
        /// </summary>
        private static void Postfix() { DeferredUnitIcons.RefreshVisibility(); }
    }

    internal static class EditorManagerLookup
    {
        private static UnitEditorManager s_current;
        internal static int Respawns;

        internal static UnitEditorManager Find()
        {
            UnitEditorManager current = s_current;
            if (current != null && current.gameObject.activeInHierarchy) return current;
            return UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
        }
        internal static void Created(UnitEditorManager manager)
        {
            if (manager != null) s_current = manager;
        }
        internal static void Destroyed(UnitEditorManager manager)
        {
            // Compared by reference, so destroying an older manager does not clear a newer one
            // that Awake has already registered.
            if (ReferenceEquals(s_current, manager)) s_current = null;
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "Awake")]
    internal static class EditorManagerCreatedPatch
    {
        private static void Postfix(UnitEditorManager __instance) { EditorManagerLookup.Created(__instance); }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "RespawnUnit")]
    internal static class EditorManagerRespawnCountPatch
    {
        /// <summary>
        /// Runs ahead of any other prefix on RespawnUnit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix() { EditorManagerLookup.Respawns++; }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "OnDestroy")]
    internal static class EditorManagerDestroyedPatch
    {
        private static void Prefix(UnitEditorManager __instance)
        {
            EditorManagerLookup.Destroyed(__instance);
        }
    }

    internal sealed class EditorTestCycle
    {
        private int _start = -10, _stop = -10;
        internal bool Start(bool testing, int frame)
        {
            // A start is refused while testing, twice in one frame, or on the frame right after a
            // stop. After a stop at frame 100, frame 101 is refused and frame 102 is accepted. The
            // initial value of -10 lets frame 0 pass.
            if (testing || frame == _start || frame <= _stop + 1) return false;
            _start = frame;
            return true;
        }
        internal bool Stop(bool testing, int frame)
        {
            if (!testing || frame == _stop) return false;
            _stop = frame;
            return true;
        }
    }
}
