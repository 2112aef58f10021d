using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitEditorSpawnPlacement
    {
        /// <summary>
        /// Only two base-game assets with mod id -1 qualify.
        /// </summary>
        internal static bool Supports(GameObject asset) { DatabaseID id=UnitRiderCatalog.Id(asset); return id.m_modID==-1 && (id.m_ID==1932460658 || id.m_ID==802005042); }
        internal static void Place(Unit unit,GameObject[] objects)
        {
            // Acts only on locally controlled units during an editor test in a UnitCreator scene.
            if (!UnitEditorManager.isTestingUnit || unit==null || unit.IsRemotelyControlled || unit.api?.IsRemotelyControlled==true || !Supports(unit.unitBlueprint?.UnitBase) || !SceneManager.GetActiveScene().name.StartsWith("UnitCreator",StringComparison.Ordinal)) return;
            // Bounds must reflect the transforms set during spawn. Lift starts at zero, so a unit
            // is raised and never lowered.
            Physics.SyncTransforms(); float lift=0;
            foreach (Collider collider in unit.GetComponentsInChildren<Collider>(true))
            {
                // Only enabled, solid colliders with a rigidbody that belong to this unit itself
                // count, not those of nested units or held items.
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger || collider.attachedRigidbody==null ||
                    collider.GetComponentInParent<Unit>()!=unit || collider.GetComponentInParent<Holdable>()!=null) continue;
                Bounds bounds=collider.bounds; if (!TracingGeometry.IsFinite(bounds.center) || !TracingGeometry.IsFinite(bounds.extents)) continue;
                // The ray runs from half a unit above the collider top to 1.5 below its bottom.
                foreach (RaycastHit hit in Physics.RaycastAll(bounds.center+Vector3.up*(bounds.extents.y+.5f),Vector3.down,bounds.size.y+2,~0,QueryTriggerInteraction.Ignore))
                {
                    // Surfaces steeper than about 60 degrees and non-environment hits are ignored.
                    if (hit.normal.y<.5f || !TracingGeometry.IsEnvironment(hit.collider,unit,collider)) continue;
                    // This puts the collider bottom contactOffset plus 1 cm above the hit. With
                    // hit 0, offset 0.01 and bottom -0.3, it gives 0.32.
                    float candidate=hit.point.y+collider.contactOffset+.01f-bounds.min.y;
                    if (FormationMember.Finite(candidate)) lift=Mathf.Max(lift,candidate);
                }
            }
            if (lift>0) { Translate(unit,objects,Vector3.up*lift); Physics.SyncTransforms(); }
        }
        internal static void Translate(Unit unit,GameObject[] objects,Vector3 delta)
        {
            if (unit==null || !TracingGeometry.IsFinite(delta)) return;
            HashSet<Transform> roots=new HashSet<Transform>{unit.transform};
            foreach (GameObject root in objects ?? Array.Empty<GameObject>()) if (root!=null && root.GetComponent<Unit>()!=null) roots.Add(root.transform);
            Rigidbody[] bodies=roots.SelectMany(root=>root.GetComponentsInChildren<Rigidbody>(true)).Distinct().ToArray();
            // Positions are read before the roots move, because moving a root drags its children's
            // bodies along. Each body then gets its old position plus delta exactly once.
            Vector3[] positions=bodies.Select(body=>body.transform.position).ToArray();
            // Preserve the spawned placement exactly, including the unparented
            // multi-unit editor's offset roots.
            foreach (Transform root in roots)
            {
                bool parented=false;
                // A root under another root moves with it, so only the topmost roots are shifted.
                for (Transform parent=root.parent;parent!=null;parent=parent.parent) if (roots.Contains(parent)) { parented=true; break; }
                if (!parented) root.position+=delta;
            }
            // Setting both keeps the body and its transform in step without waiting for a physics
            // sync.
            for (int i=0;i<bodies.Length;i++) { Vector3 position=positions[i]+delta; bodies[i].position=position; bodies[i].transform.position=position; }
        }
    }

    /// <summary>Lifts supported cannon units onto the ground only for the editor test unit.</summary>
    [HarmonyPatch]
    internal static class EditorCannonPlacementPatch
    {
        /// <summary>
        /// Single fails the patch if no Spawn overload, or several, take spawnRiders.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        { return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Where(method=>method.Name=="Spawn" && method.GetParameters().Any(parameter=>parameter.Name=="spawnRiders")).Single(); }
        /// <summary>
        /// This runs before other Spawn postfixes, so they see the lifted unit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Unit unitToSpawn,GameObject[] __result)
        { try { UnitEditorSpawnPlacement.Place(unitToSpawn,__result); } catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not adjust cannon test placement: "+error.Message); } }
    }

    /// <summary>Owns a Unit Editor test's spawned actors.</summary>
    internal sealed class UnitEditorTestEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Nested spawns stack through Previous. Ended makes a second EndSpawn a no-op.
        /// </summary>
        internal sealed class SpawnScope { internal SpawnScope Previous; internal readonly HashSet<GameObject> Actors=new HashSet<GameObject>(); internal bool Ended; }
        private static UnitEditorTestEnvironment _active;
        [ThreadStatic] private static SpawnScope _spawn;
        /// <summary>
        /// Outside UnitCreator scenes no scope opens, and EndSpawn ignores the null.
        /// </summary>
        internal static SpawnScope BeginSpawn() { if (!SceneManager.GetActiveScene().name.StartsWith("UnitCreator",StringComparison.Ordinal)) return null; SpawnScope scope=new SpawnScope{Previous=_spawn}; _spawn=scope; return scope; }
        internal static void AwakeUnit(Unit actor){ if (_spawn==null || actor==null) return; _spawn.Actors.Add(actor.gameObject); if (_active!=null && UnitEditorManager.isTestingUnit) _active._actors.Add(actor.gameObject); }
        internal static void EndSpawn(SpawnScope scope,Exception error)
        {
            if (scope==null || scope.Ended) return; scope.Ended=true;
            // On failure, everything awakened in this scope is removed, including actors merged
            // from nested scopes. Each is deactivated first because Destroy waits until the frame
            // ends.
            if (error!=null) foreach (GameObject actor in scope.Actors) if (actor!=null) { actor.SetActive(false); Destroy(actor); }
            // On success, actors pass to the outer scope, so a failure there removes them too.
            if (scope.Previous!=null) scope.Previous.Actors.UnionWith(scope.Actors);
            if (_spawn==scope) _spawn=scope.Previous;
        }
        private readonly EditorTestCycle _cycle=new EditorTestCycle();
        private readonly HashSet<GameObject> _actors=new HashSet<GameObject>();
        /// <summary>
        /// A refused start makes the prefix skip TestUnit. Actors left from the earlier test are
        /// cleared before this one runs.
        /// </summary>
        internal static bool Begin(UnitEditorManager manager) { UnitEditorTestEnvironment test=Of(manager); if (!test._cycle.Start(UnitEditorManager.isTestingUnit,Time.frameCount)) return false; test.Clear(); _active=test; return true; }
        internal static bool End(UnitEditorManager manager) { UnitEditorTestEnvironment test=Of(manager); if (!test._cycle.Stop(UnitEditorManager.isTestingUnit,Time.frameCount)) return false; if (_active==test) _active=null; test.Clear(); return true; }
        internal static void Spawned(GameObject[] objects) { if (_active==null || !UnitEditorManager.isTestingUnit) return; foreach (GameObject root in objects ?? Array.Empty<GameObject>()) if (root!=null) _active._actors.Add(root); }
        private static UnitEditorTestEnvironment Of(UnitEditorManager manager) { return manager.GetComponent<UnitEditorTestEnvironment>() ?? manager.gameObject.AddComponent<UnitEditorTestEnvironment>(); }
        private void Clear() { foreach (GameObject actor in _actors) if (actor!=null) { actor.SetActive(false); Destroy(actor); } _actors.Clear(); }
        private void OnDestroy() { if (_active==this) _active=null; Clear(); }
    }

    [HarmonyPatch(typeof(UnitEditorManager),"TestUnit")]
    internal static class EditorEnvironmentStartPatch { [HarmonyPriority(Priority.First)] private static bool Prefix(UnitEditorManager __instance) { return UnitEditorTestEnvironment.Begin(__instance); } }
    [HarmonyPatch(typeof(UnitEditorManager),"StopTestingUnit")]
    internal static class EditorEnvironmentStopPatch { [HarmonyPriority(Priority.First)] private static bool Prefix(UnitEditorManager __instance) { return UnitEditorTestEnvironment.End(__instance); } }

    /// <summary>Follows the exact outer Unit.Awake calls made while an editor test spawn is active.</summary>
    [HarmonyPatch]
    internal static class EditorEnvironmentSpawnPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        { return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).First(method=>method.Name=="Spawn" && method.GetParameters().Any(parameter=>parameter.Name=="spawnRiders")); }
        [HarmonyPriority(Priority.First)] private static void Prefix(out UnitEditorTestEnvironment.SpawnScope __state) { __state=UnitEditorTestEnvironment.BeginSpawn(); }
        private static void Postfix(GameObject[] __result) { UnitEditorTestEnvironment.Spawned(__result); }
        /// <summary>
        /// Finalizers run whether Spawn returns or throws, so every scope closes. Because it is
        /// void, the exception continues.
        /// </summary>
        private static void Finalizer(UnitEditorTestEnvironment.SpawnScope __state, Exception __exception) { UnitEditorTestEnvironment.EndSpawn(__state,__exception); }
    }
    /// <summary>
    /// Every Unit.Awake passes through here, but only those inside an open spawn scope are
    /// recorded.
    /// </summary>
    [HarmonyPatch(typeof(Unit),"Awake")] internal static class EditorEnvironmentUnitAwakePatch { private static void Postfix(Unit __instance) { UnitEditorTestEnvironment.AwakeUnit(__instance); } }
}
