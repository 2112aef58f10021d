/*
 * Keeps a unit's ragdoll from passing through level geometry within one physics step. Initialize
 * collects the unit's own rigidbodies that carry a solid primitive collider. While the plugin is
 * enabled and the unit is locally controlled, each FixedUpdate sphere-casts the core bodies (main
 * rig, torso, head) from last step's centre to the current one. If any crossed an environment
 * surface, the whole unit is moved back along the earliest hit. Centres are recorded after every
 * step and cleared whenever tracking pauses, so each sweep covers one uninterrupted step.
 */
using Landfall.TABS;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Tabs.PersistentHealth.Mod {
    /// <summary>
    /// The high execution order runs this after scripts with default order, so the sweep sees the
    /// positions they have already set.
    /// </summary>
    [DefaultExecutionOrder(12000)]
    internal sealed class FastUnitCollisionGuard : MonoBehaviour {
        /// <summary>
        /// PreviousCenter and PreviousSpeed are only meaningful while HasPrevious is true; Core
        /// bodies are the only ones swept.
        /// </summary>
        private sealed class Body { internal Rigidbody Rig; internal Collider Collider; internal bool HasPrevious, Core; internal Vector3 PreviousCenter; internal float PreviousSpeed; }
        private readonly List<Body> _bodies = new List<Body>(); private readonly RaycastHit[] _hits = new RaycastHit[48]; private Unit _unit; private Rigidbody[] _rigs; private Vector3[] _positions;
        /// <summary>
        /// Rigidbodies of nested units and of anything under a Holdable are skipped, and so are
        /// rigs with no non-trigger sphere, capsule or box collider attached directly to them.
        /// _rigs still keeps every rigidbody, so a recovery moves the whole hierarchy, and
        /// _positions is sized to match it.
        /// </summary>
        internal void Initialize(Unit unit){ResetSweep();_unit=unit;_bodies.Clear();if(unit==null)return;_rigs=unit.GetComponentsInChildren<Rigidbody>(true);_positions=new Vector3[_rigs.Length];foreach(Rigidbody rig in _rigs){if(rig==null||rig.GetComponentInParent<Unit>()!=unit||rig.GetComponentInParent<Holdable>()!=null)continue;Collider core=null;foreach(Collider c in rig.GetComponentsInChildren<Collider>(true)){if(c.attachedRigidbody!=rig||c.isTrigger)continue;if(c is SphereCollider||c is CapsuleCollider||c is BoxCollider){core=c;break;}}if(core==null)continue;_bodies.Add(new Body{Rig=rig,Collider=core,Core=rig==unit.data?.mainRig||rig.transform==unit.data?.torso||rig.transform==unit.data?.head});}}
        private void FixedUpdate(){if(!BetterTracingPlugin.IsEnabled()||!TracingGeometry.IsLocallyControlled(_unit)){ResetSweep();return;}
            float shortest=1f;Vector3 correction=Vector3.zero,normal=Vector3.zero;
            // The radius is three quarters of the smallest extent, clamped to 0.035–0.75; extents
            // (0.2, 0.3, 0.1) give 0.075. A full 48-hit buffer may have dropped hits, so the cast
            // is repeated with SphereCastAll. A hit within 1 mm is treated as contact at the
            // start. t backs off 2 cm: a hit at 0.5 on a 1.0 move gives t 0.48.
            foreach(Body body in _bodies){Rigidbody rig=body.Rig;if(rig==null||body.Collider==null||!body.Collider.enabled||rig.isKinematic||!rig.detectCollisions){body.HasPrevious=false;continue;}Vector3 center=body.Collider.bounds.center,extents=body.Collider.bounds.extents;float radius=Mathf.Clamp(Mathf.Min(extents.x,Mathf.Min(extents.y,extents.z))*.75f,.035f,.75f),speed=rig.velocity.magnitude;if(body.Core&&body.HasPrevious&&IsPhysicalStep(body.PreviousCenter,center,body.PreviousSpeed,speed,Time.fixedDeltaTime,radius)){Vector3 motion=center-body.PreviousCenter;float distance=motion.magnitude;int count=Physics.SphereCastNonAlloc(body.PreviousCenter,radius,motion/distance,_hits,distance,~0,QueryTriggerInteraction.Ignore);RaycastHit[] found=count==_hits.Length?Physics.SphereCastAll(body.PreviousCenter,radius,motion/distance,distance,~0,QueryTriggerInteraction.Ignore):_hits;if(found!=_hits)count=found.Length;for(int h=0;h<count;h++){RaycastHit hit=found[h];if(!TracingGeometry.IsEnvironment(hit.collider,_unit,body.Collider)||hit.distance<=.001f||!CrossedSurface(body.PreviousCenter,center,hit.point,hit.normal))continue;float t=Mathf.Clamp01((hit.distance-.02f)/distance);if(t<shortest){shortest=t;correction=body.PreviousCenter+motion*t-center;normal=hit.normal;}}}}
            // Only the single earliest crossing across all bodies is corrected.
            if(shortest<1f&&TracingGeometry.IsFinite(correction))RecoverRagdoll(correction,normal);
            // Recorded after any recovery, so the next sweep starts from the corrected position.
            foreach(Body body in _bodies){body.HasPrevious=body.Rig!=null&&body.Collider!=null&&body.Collider.enabled&&!body.Rig.isKinematic&&body.Rig.detectCollisions;if(body.HasPrevious){body.PreviousCenter=body.Collider.bounds.center;body.PreviousSpeed=body.Rig.velocity.magnitude;}}
        }
        /// <summary>
        /// Rejects tiny moves and teleport-sized jumps. With speeds 5 and 8 and a step of 0.02,
        /// expected is 8·0.02·2+0.35 = 0.67; with radius 0.1 the minimum is 0.05, so a 0.5 move is
        /// swept and a 2.0 move is not.
        /// </summary>
        internal static bool IsPhysicalStep(Vector3 previous,Vector3 current,float previousSpeed,float currentSpeed,float deltaTime,float radius){if(!TracingGeometry.IsFinite(previous)||!TracingGeometry.IsFinite(current)||float.IsNaN(previousSpeed)||float.IsInfinity(previousSpeed)||float.IsNaN(currentSpeed)||float.IsInfinity(currentSpeed)||deltaTime<=0)return false;float distance=(current-previous).magnitude,expected=Mathf.Max(previousSpeed,currentSpeed)*deltaTime*2+.35f;return distance>Mathf.Max(.04f,radius*.5f)&&distance<=expected;}
        /// <summary>
        /// The normal must be roughly unit length, and the start must lie more than 1 cm in front
        /// of the hit plane and the end more than 1 cm behind it.
        /// </summary>
        internal static bool CrossedSurface(Vector3 previous,Vector3 current,Vector3 point,Vector3 normal){return normal.sqrMagnitude>.5f&&Vector3.Dot(previous-point,normal)>.01f&&Vector3.Dot(current-point,normal)<-.01f;}
        /// <summary>
        /// Only the component into the surface is removed: velocity (0,-3,2) against normal (0,1,0)
        /// becomes (0,0,2).
        /// </summary>
        internal static Vector3 RemoveInwardVelocity(Vector3 velocity,Vector3 normal){float inward=Vector3.Dot(velocity,normal);return inward<0?velocity-normal*inward:velocity;}
        private void RecoverRagdoll(Vector3 correction,Vector3 normal){
            // Positions are captured before the root moves, because moving the root transform also
            // moves the child rigidbodies and the correction would otherwise be applied twice.
            for(int i=0;i<_rigs.Length;i++)if(_rigs[i]!=null)_positions[i]=_rigs[i].position;
            _unit.transform.position+=correction;
            // SyncTransforms pushes the moved transforms into the physics scene before the next
            // query.
            for(int i=0;i<_rigs.Length;i++){Rigidbody rig=_rigs[i];if(rig==null||rig.GetComponentInParent<Unit>()!=_unit)continue;rig.position=_positions[i]+correction;if(!rig.isKinematic)rig.velocity=RemoveInwardVelocity(rig.velocity,normal);}Physics.SyncTransforms();
        }
        /// <summary>
        /// Clearing HasPrevious stops a sweep from spanning a gap in which the unit was not
        /// tracked.
        /// </summary>
        private void ResetSweep(){foreach(Body body in _bodies)body.HasPrevious=false;} private void OnDisable(){ResetSweep();} private void OnDestroy(){ResetSweep();}
    }
}
