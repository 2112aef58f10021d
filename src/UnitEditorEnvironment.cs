/*
 * Tracks units created while the unit editor tests a blueprint so they can be removed, and puts
 * the editor UI back where the user was once the test ends. UnitEditorTestEnvironment sits on the
 * manager's GameObject: prefixes on TestUnit and StopTestingUnit drive its EditorTestCycle, while
 * patches on UnitBlueprint.Spawn and Unit.Awake feed it spawned objects, which it destroys when a
 * test starts or stops. A thread-static stack of SpawnScope objects ties each awakened unit to the
 * Spawn call that made it, so a failed spawn destroys its partial units. UnitEditorTestReturn
 * captures a Bookmark of the open page before TestUnit and replays it over several frames once
 * Restore is called.
 */
using System;
using Landfall.TABS.UnitEditor;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine.SceneManagement;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal sealed class UnitEditorTestEnvironment:MonoBehaviour
    {
        /// <summary>
        /// One scope per running Spawn call; Previous links to the enclosing call, so nested spawns
        /// form a stack.
        /// </summary>
        internal sealed class SpawnScope
        {
            internal SpawnScope Previous;
            internal bool Ended;
            internal readonly HashSet<GameObject> Actors=new();
        }
        private readonly EditorTestCycle _cycle=new();
        private readonly HashSet<GameObject> _actors=new();
        /// <summary>
        /// Top of the scope stack for this thread; null when no tracked Spawn is running on it.
        /// </summary>
        [ThreadStatic]private static SpawnScope _spawn;
        /// <summary>
        /// Environment of the current test; Spawned and AwakeUnit add to it only while this is set
        /// and isTestingUnit is true.
        /// </summary>
        private static UnitEditorTestEnvironment _active;
        internal static SpawnScope BeginSpawn()
        {
            // Only scenes whose name starts with UnitCreator, compared ordinally, are tracked;
            // elsewhere null is returned and EndSpawn ignores it.
            if (!SceneManager.GetActiveScene().name.StartsWith(
                "UnitCreator",StringComparison.Ordinal))
            {
                return null;
            }
            var scope=new SpawnScope{Previous=_spawn};
            _spawn=scope;
            return scope;
        }
        internal static void AwakeUnit(Unit actor)
        {
            // Units awakened outside any tracked Spawn are ignored.
            if (_spawn==null||actor==null)
            {
                return;
            }
            _spawn.Actors.Add(actor.gameObject);
            if (_active!=null&&UnitEditorManager.isTestingUnit)
            {
                _active._actors.Add(actor.gameObject);
            }
        }
        internal static void EndSpawn(SpawnScope scope,Exception error)
        {
            // A null or already ended scope is skipped, so ending the same scope twice does
            // nothing.
            if (scope==null||scope.Ended)
            {
                return;
            }
            scope.Ended=true;
            // On failure every unit awakened in this scope, including those merged in from nested
            // spawns, is deactivated and destroyed.
            if (error!=null)
            {
                foreach (var actor in scope.Actors)
                {
                    if (actor!=null)
                    {
                        actor.SetActive(false);
                        Destroy(actor);
                    }
                }
            }
            // Merging into the parent lets a failure of the outer Spawn also remove units from
            // inner calls that succeeded.
            if (scope.Previous!=null)
            {
                scope.Previous.Actors.UnionWith(scope.Actors);
            }
            // Pops only when this scope is on top; a scope ended out of order leaves the stack
            // unchanged.
            if (ReferenceEquals(_spawn,scope))
            {
                _spawn=scope.Previous;
            }
        }
        private static UnitEditorTestEnvironment Of(
            UnitEditorManager manager)
        {
            return manager.GetComponent<UnitEditorTestEnvironment>()
                ?? manager.gameObject
                    .AddComponent<UnitEditorTestEnvironment>();
        }
        internal static bool Begin(UnitEditorManager manager)
        {
            var component=Of(manager);
            // EditorTestCycle.Start decides from the testing flag and frame count whether this
            // call starts a test; when it returns false, the prefix skips TestUnit.
            if (!component._cycle.Start(
                    UnitEditorManager.isTestingUnit,Time.frameCount))
            {
                return false;
            }
            // Actors left from an earlier test are destroyed before this component becomes active.
            component.Clear();
            _active=component;
            return true;
        }
        internal static bool End(UnitEditorManager manager)
        {
            var component=Of(manager);
            if (!component._cycle.Stop(
                    UnitEditorManager.isTestingUnit,Time.frameCount))
            {
                return false;
            }
            // Only the active environment clears the static slot, so another manager's test stays
            // tracked.
            if (_active==component)
            {
                _active=null;
            }
            component.Clear();
            return true;
        }
        internal static void Spawned(GameObject[] objects)
        {
            if (_active==null||!UnitEditorManager.isTestingUnit)
            {
                return;
            }
            // A null result array counts as empty.
            foreach (var actor in objects
                ?? Array.Empty<GameObject>())
            {
                if (actor!=null)
                {
                    _active._actors.Add(actor);
                }
            }
        }
        private void Clear()
        {
            foreach (var actor in _actors)
            {
                if (actor!=null)
                {
                    // Deactivating first stops the object at once, because Destroy takes effect
                    // only at the end of the frame.
                    actor.SetActive(false);
                    Destroy(actor);
                }
            }
            _actors.Clear();
        }
        private void OnDestroy()
        {
            // Releases the static reference so a destroyed component gets no more actors, then
            // removes what it tracked.
            if (_active==this)
            {
                _active=null;
            }
            Clear();
        }
    }
    [HarmonyPatch(typeof(UnitEditorManager),nameof(UnitEditorManager.TestUnit))]
    internal static class EditorEnvironmentStartPatch
    {
        /// <summary>
        /// VeryHigh runs this before default-priority prefixes such as EditorTestBookmarkPatch;
        /// returning false skips the original TestUnit.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(UnitEditorManager __instance)
        {
            return UnitEditorTestEnvironment.Begin(__instance);
        }
    }
    [HarmonyPatch(typeof(UnitEditorManager),nameof(UnitEditorManager.StopTestingUnit))]
    internal static class EditorEnvironmentStopPatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(UnitEditorManager __instance)
        {
            // False from End skips the original StopTestingUnit.
            return UnitEditorTestEnvironment.End(__instance);
        }
    }
    [HarmonyPatch]
    internal static class EditorEnvironmentSpawnPatch
    {
        private static MethodBase TargetMethod()
        {
            // Picks the first declared Spawn with a parameter named spawnRiders; First throws when
            // none exists, so the patch fails to apply.
            return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint))
                .First(method=>method.Name=="Spawn"
                    &&method.GetParameters().Any(parameter
                        =>parameter.Name=="spawnRiders"));
        }
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(out UnitEditorTestEnvironment.SpawnScope __state)
        {
            __state=UnitEditorTestEnvironment.BeginSpawn();
        }
        private static void Postfix(GameObject[] __result)
        {
            UnitEditorTestEnvironment.Spawned(__result);
        }
        /// <summary>
        /// The finalizer runs whether Spawn returned or threw, so the scope from the prefix is
        /// closed; with a void return it lets any exception propagate.
        /// </summary>
        private static void Finalizer(
            UnitEditorTestEnvironment.SpawnScope __state,
            Exception __exception)
        {
            UnitEditorTestEnvironment.EndSpawn(__state,__exception);
        }
    }
    [HarmonyPatch(typeof(Unit),"Awake")]
    internal static class EditorEnvironmentUnitAwakePatch
    {
        private static void Postfix(Unit __instance)
        {
            UnitEditorTestEnvironment.AwakeUnit(__instance);
        }
    }
    internal sealed class UnitEditorTestReturn:MonoBehaviour
    {
        private UnitEditorManager _manager;
        private Bookmark _bookmark;
        internal static void Capture(UnitEditorManager manager)
        {
            // Nothing is captured while a test runs or without a UI manager, so any earlier
            // bookmark stays.
            if (UnitEditorManager.isTestingUnit
                ||manager.UIManager==null)
            {
                return;
            }
            UnitWeaponSoundPicker.ReturnForTest(manager);
            var controller=manager.GetComponent<UnitEditorTestReturn>()
                ?? manager.gameObject.AddComponent<UnitEditorTestReturn>();
            controller._manager=manager;
            // The old bookmark is dropped before the UI checks, so nothing stale is restored when
            // no page is open.
            controller._bookmark=null;
            var state=AccessTools.Field(
                typeof(UIStateManager.InterfaceStateManager),
                "currentState").GetValue(manager.UIManager)
                as GamepadUI.StateManager.Core.UIComponentContainer;
            if (state==null||state.Component
                ==null||state.Component.State
                !=GamepadUI.StateManager.Core.UIState.Opened)
            {
                return;
            }
            var target=state.Component;
            var flee=FleeDistanceEditor.Of(manager)?.Page;
            var behaviour=UnitBehaviourEditor.Of(manager)?.Page;
            var baseSettings=UnitBaseEditor.Of(manager)?.Dialog;
            // Data keeps the editor's current weapon settings object so Valid can tell later
            // whether the editor switched to another; Tabs holds each active tab's current page
            // and Scrolls each scroll position.
            var bookmark=new Bookmark
            {
                Data=UnitWeaponData.ForEditor(manager),
                Page=target,
                Tabs=target.GetComponentsInChildren<
                        GamepadUI.StateManager.Core.TabbedUIComponent>(true)
                    .Where(tab=>tab.gameObject.activeInHierarchy)
                    .Select(tab=>(tab,(int)AccessTools.Field(
                            typeof(GamepadUI.StateManager.Core.TabbedUIComponent),
                            "currentPage").GetValue(tab)))
                    .ToArray(),
                Scrolls=target.GetComponentsInChildren<UnityEngine.UI.ScrollRect>()
                    .Select(scroll=>(scroll,scroll.normalizedPosition))
                    .ToArray(),
                Selected=UnityEngine.EventSystems.EventSystem.current
                    ?.currentSelectedGameObject,
                Weapon=target.GetComponent<UnitWeaponEditor>(),
                Flee=flee,
                Behaviour=behaviour,
                Base=baseSettings
            };
            // On the equipped-clothing page the hand and prop object are saved; the restore
            // reopens that slot only if the same prop is still there.
            if (target is Landfall.TABS.UnitEditor
                .UnitEditorEquipedClothing)
            {
                var wrapper=AccessTools.Field(
                        typeof(Landfall.TABS.UnitEditor
                            .UnitEditorEquipedClothing),
                        "wrapper")
                    .GetValue(target)
                    as Landfall.TABS.UnitEditor
                        .UnitEditorManager.EquipedWeaponWrapper;
                if (wrapper!=null)
                {
                    bookmark.WeaponHand=wrapper.isRightHanded;
                    bookmark.WeaponAsset=wrapper.prop?.gameObject;
                }
            }
            bookmark.Input=bookmark.Selected
                ?.GetComponent<TMPro.TMP_InputField>();
            // Caret and selection are kept only for a focused input field; otherwise Input is
            // cleared so the restore does not refocus it.
            if (bookmark.Input!=null&&bookmark.Input.isFocused)
            {
                bookmark.Anchor=bookmark.Input
                    .selectionStringAnchorPosition;
                bookmark.Focus=bookmark.Input
                    .selectionStringFocusPosition;
            }
            else
            {
                bookmark.Input=null;
            }
            // Each page editor captures its own state; a missing page leaves a null state, which
            // the restore skips.
            bookmark.WeaponState=bookmark.Weapon?.CaptureForTest();
            bookmark.FleeState=flee?.CaptureForTest();
            bookmark.BehaviourState=behaviour?.CaptureForTest();
            bookmark.BaseState=baseSettings?.CaptureForTest();
            // Focused input fields under the page are closed before the test starts.
            foreach (var input in target
                .GetComponentsInChildren<TMPro.TMP_InputField>())
            {
                if (input.isFocused)
                {
                    input.DeactivateInputField();
                }
            }
            controller._bookmark=bookmark;
        }
        internal static void ApplyDraft(
            UnitEditorManager manager,UnitBlueprint blueprint)
        {
            // Drafts are written only into a blueprint under test; outside a test, or with no
            // blueprint, nothing changes.
            if (!UnitEditorManager.isTestingUnit || blueprint==null)
            {
                return;
            }
            var bookmark=manager.GetComponent<UnitEditorTestReturn>()
                ?._bookmark;
            bookmark?.Flee?.ApplyTest(
                bookmark.FleeState,blueprint);
            bookmark?.Behaviour?.ApplyTest(
                bookmark.BehaviourState,blueprint);
            bookmark?.Base?.ApplyTest(
                bookmark.BaseState,blueprint);
            // A weapon draft is applied only when CanResume accepts the saved state.
            if (bookmark?.WeaponState==null
                ||bookmark.Weapon==null
                ||!bookmark.Weapon.CanResume(
                    bookmark.WeaponState))
            {
                return;
            }
            // An ability draft is put at the saved index in a clone of the blueprint's ability
            // settings, or in new settings when it has none.
            if (bookmark.WeaponState.Ability)
            {
                var source=UnitAbilityData.Get(blueprint);
                var copy=source?.Clone()??new UnitAbilitySettings();
                copy.Put(bookmark.WeaponState.AbilityIndex,
                    bookmark.WeaponState.Draft);
                UnitAbilityData.Set(blueprint,copy);
                return;
            }
            // A weapon draft replaces only the saved hand in a clone of the weapon settings; the
            // other hand keeps its value.
            var weapons=UnitWeaponData.Get(blueprint)?.Clone()
                ?? new UnitWeaponSettings();
            if (bookmark.WeaponState.Right)
            {
                weapons.right=bookmark.WeaponState.Draft.Clone();
            }
            else
            {
                weapons.left=bookmark.WeaponState.Draft.Clone();
            }
            UnitWeaponData.Set(blueprint,weapons);
        }
        internal static void Restore(
            UnitEditorManager manager)
        {
            var controller=manager.GetComponent<
                UnitEditorTestReturn>();
            if (controller?._bookmark!=null
                &&!UnitEditorManager.isTestingUnit)
            {
                // The coroutine runs on the controller, so it stops if the controller is
                // destroyed.
                controller.StartCoroutine(
                    controller.RestoreAfterPreview(
                        controller._bookmark));
            }
        }
        private bool Valid(Bookmark bookmark)
        {
            // A bookmark holds only while the manager exists, no test runs, no newer Capture
            // replaced it, and the editor still uses the same weapon settings object.
            return _manager!=null&&!UnitEditorManager.isTestingUnit
                &&ReferenceEquals(_bookmark,bookmark)
                &&ReferenceEquals(bookmark.Data,
                    UnitWeaponData.ForEditor(_manager));
        }
        private System.Collections.IEnumerator
            RestoreAfterPreview(Bookmark bookmark)
        {
            // Two frames pass before the UI is touched; Valid is rechecked after later waits
            // because the editor can change in between.
            yield return null;
            yield return null;
            if (!Valid(bookmark)||bookmark.Page==null)
            {
                yield break;
            }
            var weapon=bookmark.WeaponState!=null
                &&bookmark.Weapon!=null;
            // A weapon page restores itself through ResumeAfterTest; any other page is reopened
            // here and its tabs switched back.
            if (weapon)
            {
                if (!bookmark.Weapon.ResumeAfterTest(
                        bookmark.WeaponState))
                {
                    _bookmark=null;
                    yield break;
                }
            }
            else
            {
                if (bookmark.WeaponHand!=null)
                {
                    var current=_manager.GetEquipedWeapon(
                            bookmark.WeaponHand.Value)?.prop?.gameObject;
                    if (current!=bookmark.WeaponAsset)
                    {
                        _bookmark=null;
                        yield break;
                    }
                    _manager.UIManager.ClickedUnitEditorWeaponSlot(
                        bookmark.WeaponHand.Value);
                }
                else
                {
                    _manager.UIManager.OpenUIComponent(
                        bookmark.Page,false);
                }
                foreach (var saved in bookmark.Tabs)
                {
                    // Tabs destroyed since capture, or saved with a negative page, are skipped.
                    if (saved.Item1!=null&&saved.Item2>=0)
                    {
                        saved.Item1.SwitchTab(saved.Item2,true,true);
                    }
                }
            }
            yield return null;
            if (!Valid(bookmark))
            {
                yield break;
            }
            // Each saved page state must resume; a missing page or a refused resume drops the
            // bookmark and ends the restore.
            if (bookmark.FleeState!=null
                &&(bookmark.Flee==null
                    ||!bookmark.Flee.Resume(bookmark.FleeState)))
            {
                _bookmark=null;
                yield break;
            }
            if (bookmark.BehaviourState!=null
                &&(bookmark.Behaviour==null
                    ||!bookmark.Behaviour.Resume(
                        bookmark.BehaviourState)))
            {
                _bookmark=null;
                yield break;
            }
            if (bookmark.BaseState!=null
                &&(bookmark.Base==null
                    ||!bookmark.Base.Resume(bookmark.BaseState)))
            {
                _bookmark=null;
                yield break;
            }
            // Layout is rebuilt first so scroll positions apply to current content sizes;
            // StopMovement clears leftover scroll velocity.
            Canvas.ForceUpdateCanvases();
            if (!weapon)
            {
                foreach (var saved in bookmark.Scrolls)
                {
                    if (saved.Item1!=null)
                    {
                        saved.Item1.StopMovement();
                        saved.Item1.normalizedPosition=saved.Item2;
                    }
                }
            }
            // The field to refocus comes from the behaviour page first, then flee, then the weapon
            // editor, then the field saved by Capture.
            var input=bookmark.BehaviourState!=null
                    ?bookmark.Behaviour.ResumeInput(
                        bookmark.BehaviourState)
                    :bookmark.FleeState!=null
                    ?bookmark.Flee.ResumeInput(
                        bookmark.FleeState)
                    :weapon
                        ?bookmark.Weapon.ResumeInput(
                            bookmark.WeaponState)
                        :bookmark.Input;
            if (input!=null
                &&input.gameObject.activeInHierarchy)
            {
                input.Select();
                input.ActivateInputField();
                yield return null;
                if (!Valid(bookmark)||input==null)
                {
                    yield break;
                }
                // Saved positions are clamped to the current text, e.g. an anchor of 12 in a
                // 7-character field becomes 7.
                input.selectionStringAnchorPosition
                    =Mathf.Clamp(bookmark.BehaviourState!=null
                            ?bookmark.BehaviourState.Anchor
                            :bookmark.FleeState!=null
                            ?bookmark.FleeState.Anchor
                            :weapon
                                ?bookmark.WeaponState.Anchor
                            :bookmark.Anchor,0,input.text.Length);
                input.selectionStringFocusPosition
                    =Mathf.Clamp(bookmark.BehaviourState!=null
                            ?bookmark.BehaviourState.Focus
                            :bookmark.FleeState!=null
                            ?bookmark.FleeState.Focus
                            :weapon
                                ?bookmark.WeaponState.Focus
                            :bookmark.Focus,0,input.text.Length);
                input.ForceLabelUpdate();
            }
            else if (!weapon&&bookmark.Selected!=null
                &&bookmark.Selected.activeInHierarchy)
            {
                // Without a field to focus, the object selected at capture is selected again if
                // still active.
                UnityEngine.EventSystems.EventSystem.current
                    ?.SetSelectedGameObject(bookmark.Selected);
            }
            // A finished restore clears the bookmark, so it runs only once.
            _bookmark=null;
        }
        private sealed class Bookmark
        {
            internal UnitWeaponSettings Data;
            internal GamepadUI.StateManager.Core.UIComponent Page;
            internal (GamepadUI.StateManager.Core.TabbedUIComponent,int)[] Tabs;
            internal (UnityEngine.UI.ScrollRect,Vector2)[] Scrolls;
            internal GameObject Selected;
            internal TMPro.TMP_InputField Input;
            internal int Anchor;
            internal int Focus;
            internal UnitWeaponEditor Weapon;
            internal UnitWeaponEditor.TestBookmark WeaponState;
            internal bool? WeaponHand;
            internal GameObject WeaponAsset;
            internal FleeDistanceStatsPage Flee;
            internal FleeDistanceStatsPage.TestBookmark FleeState;
            internal UnitBehaviourStatsPage Behaviour;
            internal UnitBehaviourStatsPage.TestBookmark BehaviourState;
            internal UnitBaseSettingsPage Base;
            internal UnitBaseSettingsPage.TestBookmark BaseState;
        }
    }
    [HarmonyPatch(typeof(UnitEditorManager),nameof(UnitEditorManager.TestUnit))]
    internal static class EditorTestBookmarkPatch
    {
        private static void Prefix(UnitEditorManager __instance)
        {
            // Capture failures are logged and swallowed, so the test still starts without a
            // bookmark.
            try { UnitEditorTestReturn.Capture(__instance); }
            catch (Exception error)
            {
                BetterTracingPlugin.LogPluginWarning(
                    "Could not remember the editor position: "
                    +error.Message);
            }
        }
    }
}
