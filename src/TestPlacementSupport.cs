/*
 * After a unit blueprint spawns, nudges supported units upward so their solid colliders rest on
 * the ground instead of sinking into it. This only happens for the unit editor's test unit in a
 * scene named "UnitCreator…". The Harmony postfix hands the spawned unit and the spawned objects
 * to Place. Place measures the largest lift any collider needs, and Translate moves every spawned
 * unit root and rigidbody by that amount. Physics.SyncTransforms runs before the raycasts and
 * again after the move, so physics queries see current positions.
 */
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
        /// Only base IDs with mod ID -1 and one of these two ID values qualify.
        /// </summary>
        internal static bool Supports(GameObject asset) { DatabaseID id=UnitRiderCatalog.Id(asset); return id.m_modID==-1 && (id.m_ID==1932460658 || id.m_ID==802005042); }
        internal static void Place(Unit unit,GameObject[] objects)
        {
            // Units that are remotely controlled, in any other scene, or spawned outside editor
            // testing are left where they spawned.
            if (!UnitEditorManager.isTestingUnit || unit==null || unit.IsRemotelyControlled || unit.api?.IsRemotelyControlled==true || !Supports(unit.unitBlueprint?.UnitBase) || !SceneManager.GetActiveScene().name.StartsWith("UnitCreator",StringComparison.Ordinal)) return;
            // Lift starts at 0, so the unit is only ever raised, never lowered.
            Physics.SyncTransforms(); float lift=0;
            foreach (Collider collider in unit.GetComponentsInChildren<Collider>(true))
            {
                // Skips disabled, inactive, trigger and body-less colliders, colliders of another
                // nested Unit, and colliders under a Holdable.
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger || collider.attachedRigidbody==null ||
                    collider.GetComponentInParent<Unit>()!=unit || collider.GetComponentInParent<Holdable>()!=null) continue;
                Bounds bounds=collider.bounds; if (!TracingGeometry.IsFinite(bounds.center) || !TracingGeometry.IsFinite(bounds.extents)) continue;
                // The ray starts 0.5 above the top of the bounds and ends 1.5 below the bottom.
                // For example, with centre y 1 and extents y 0.5, it starts at 2.0, travels 3, and
                // stops at -1.
                foreach (RaycastHit hit in Physics.RaycastAll(bounds.center+Vector3.up*(bounds.extents.y+.5f),Vector3.down,bounds.size.y+2,~0,QueryTriggerInteraction.Ignore))
                {
                    // Surfaces with normal.y below 0.5 (steeper than about 60 degrees) and hits
                    // rejected by IsEnvironment don't count as ground.
                    if (hit.normal.y<.5f || !TracingGeometry.IsEnvironment(hit.collider,unit,collider)) continue;
                    // With ground at 0.2, contactOffset 0.01 and bounds.min.y 0.1, the lift is
                    // 0.2+0.01+0.01-0.1 = 0.12. A negative result never beats 0.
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
            // Distinct stops a body under two nested roots from being moved twice.
            Rigidbody[] bodies=roots.SelectMany(root=>root.GetComponentsInChildren<Rigidbody>(true)).Distinct().ToArray();
            // Positions are captured before any root moves, because moving a parent also carries
            // its child bodies. Each body is then set from its captured position, so it ends
            // exactly delta away rather than twice as far.
            Vector3[] positions=bodies.Select(body=>body.transform.position).ToArray();
            // Preserve the spawned placement exactly, including the unparented
            // multi-unit editor's offset roots.
            foreach (Transform root in roots)
            {
                bool parented=false;
                // A root nested under another root already moves with it, so only outermost roots
                // are shifted.
                for (Transform parent=root.parent;parent!=null;parent=parent.parent) if (roots.Contains(parent)) { parented=true; break; }
                if (!parented) root.position+=delta;
            }
            // Both the Rigidbody and its transform are set, so physics and rendering agree
            // immediately.
            for (int i=0;i<bodies.Length;i++) { Vector3 position=positions[i]+delta; bodies[i].position=position; bodies[i].transform.position=position; }
        }
    }

    /// <summary>Lifts supported cannon units onto the ground only for the editor test unit.</summary>
    [HarmonyPatch]
    internal static class EditorCannonPlacementPatch
    {
        /// <summary>
        /// Picks the declared Spawn overload that has a spawnRiders parameter. Single throws if
        /// there are none or several.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        { return AccessTools.GetDeclaredMethods(typeof(UnitBlueprint)).Where(method=>method.Name=="Spawn" && method.GetParameters().Any(parameter=>parameter.Name=="spawnRiders")).Single(); }
        /// <summary>
        /// Any failure is only logged as a warning, so spawning itself carries on.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Unit unitToSpawn,GameObject[] __result)
        { try { UnitEditorSpawnPlacement.Place(unitToSpawn,__result); } catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not adjust cannon test placement: "+error.Message); } }
    }

}
