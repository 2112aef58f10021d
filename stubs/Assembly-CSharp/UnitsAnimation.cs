// Stand-in for the game's unit balance, standing and gait animation classes (Assembly-CSharp), written from the
// mod's calls; not the game's code.
using UnityEngine;

namespace Landfall.TABS
{
    public class Balance : MonoBehaviour
    {
        public DataHandler data;
        public float forceMultiplier = 1f;
        public float allowedLegAngle = 45f;
        public float allowedTorsoAngle = 45f;
        public float allowedFootDistance = 0.3f;

        private void Awake()
        {
            data = GetComponentInChildren<DataHandler>() ?? GetComponentInParent<DataHandler>();
        }

        private void FixedUpdate()
        {
            DoBalance();
        }

        /// <summary>
        /// The foot nearer the centre of mass without height (the data's centerOfMassWithoutY) is the
        /// standing foot; when the centre has drifted further than allowedFootDistance from it, the rig
        /// is pushed back over it.
        /// </summary>
        public void DoBalance()
        {
            if (data == null || data.mainRig == null || data.Dead || data.footLeft == null || data.footRight == null)
            {
                return;
            }
            Vector3 center = data.centerOfMassWithoutY;
            float left = Vector3.Distance(data.footLeft.position, center);
            float right = Vector3.Distance(data.footRight.position, center);
            Transform foot = left <= right ? data.footLeft : data.footRight;
            Vector3 offset = foot.position - center;
            offset.y = 0f;
            if (offset.magnitude > allowedFootDistance)
            {
                data.mainRig.AddForce(offset * forceMultiplier * data.muscleControl, ForceMode.Acceleration);
            }
        }
    }

    [System.Serializable]
    public class StandinBodyPartData
    {
        public Rigidbody rig;
        public float force = 10f;
    }

    public class StandingBodyPart : MonoBehaviour
    {
        public DataHandler data;
        public StandinBodyPartData[] parts;
        public AnimationCurve heightCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        public float offset;

        private void Awake()
        {
            data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>();
        }

        /// <summary>Lifts each part by the height curve at this part's height above ground plus offset.</summary>
        private void FixedUpdate()
        {
            if (data == null || data.Dead || parts == null || !data.isGrounded)
            {
                return;
            }
            float height = transform.position.y - data.groundPosition.y + offset;
            float lift = heightCurve.Evaluate(height) * data.muscleControl;
            foreach (StandinBodyPartData part in parts)
            {
                if (part != null && part.rig != null)
                {
                    part.rig.AddForce(Vector3.up * part.force * lift, ForceMode.Acceleration);
                }
            }
        }
    }

    public class SetAnimationByInput : MonoBehaviour
    {
        public DataHandler data;
        public AnimationHandler anim;

        private void Awake()
        {
            data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>();
            anim = GetComponentInParent<AnimationHandler>() ?? GetComponentInChildren<AnimationHandler>();
        }

        private void Update()
        {
            BatchedUpdate();
        }

        /// <summary>State 0 stands still, 1 walks forward, 2 walks backward, 3 is airborne.</summary>
        public void BatchedUpdate()
        {
            if (data == null || anim == null || data.input == null)
            {
                return;
            }
            Vector3 input = data.input.inputDirection;
            anim.currentState = !data.isGrounded ? 3 : input.sqrMagnitude < 0.001f ? 0 : input.z >= 0f ? 1 : 2;
        }
    }

    [System.Serializable]
    public class AnimationForceInstance
    {
        public enum ForceType
        {
            ForceAtPosition = 1
        }

        public string name;
        public int ID;
        public ForceType forceType;
        public float switchDelay;
        public float smoothing;
        public float forwardForce;
        public float backwardForce;
        public Vector3 direction = Vector3.forward;
    }

    public class AnimationForce : MonoBehaviour
    {
        public DataHandler data;
        public AnimationHandler anim;
        public Rigidbody rig;
        public AnimationForceInstance[] animations;

        private void Awake()
        {
            data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>();
            anim = GetComponentInParent<AnimationHandler>() ?? GetComponentInChildren<AnimationHandler>();
            if (rig == null)
            {
                rig = GetComponent<Rigidbody>();
            }
        }

        private void FixedUpdate()
        {
            if (anim == null || animations == null)
            {
                return;
            }
            foreach (AnimationForceInstance animation in animations)
            {
                if (animation != null && animation.ID == anim.currentState)
                {
                    Animate(animation);
                }
            }
        }

        /// <summary>Pushes the rig along the facing by the forward or backward force for the input.</summary>
        public void Animate(AnimationForceInstance currentAnimation)
        {
            if (currentAnimation == null || rig == null || data == null || data.input == null)
            {
                return;
            }
            float input = data.input.inputDirection.z;
            float amount = input >= 0f ? currentAnimation.forwardForce * input : currentAnimation.backwardForce * -input;
            Transform facing = data.input.Direction != null ? data.input.Direction : transform;
            Vector3 force = facing.TransformDirection(currentAnimation.direction) * amount;
            if (currentAnimation.forceType == AnimationForceInstance.ForceType.ForceAtPosition)
            {
                rig.AddForceAtPosition(force, transform.position, ForceMode.Acceleration);
            }
            else
            {
                rig.AddForce(force, ForceMode.Acceleration);
            }
        }
    }

    [System.Serializable]
    public class AnimationTorqueInstance
    {
        public enum ForceType
        {
            Local
        }

        public string name;
        public int ID;
        public ForceType forceType;
        public float switchDelay;
        public float smoothing;
        public float forwardTorque;
        public float backwardTorque;
        public Vector3 axis = Vector3.right;
    }

    public class AnimationTorque : MonoBehaviour
    {
        public DataHandler data;
        public AnimationHandler anim;
        public Rigidbody rig;
        public AnimationTorqueInstance[] animations;

        private void Awake()
        {
            data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>();
            anim = GetComponentInParent<AnimationHandler>() ?? GetComponentInChildren<AnimationHandler>();
            if (rig == null)
            {
                rig = GetComponent<Rigidbody>();
            }
        }

        private void FixedUpdate()
        {
            if (anim == null || animations == null)
            {
                return;
            }
            foreach (AnimationTorqueInstance animation in animations)
            {
                if (animation != null && animation.ID == anim.currentState)
                {
                    Animate(animation);
                }
            }
        }

        /// <summary>Spins the rig about its axis by the forward or backward torque for the input.</summary>
        public void Animate(AnimationTorqueInstance currentAnimation)
        {
            if (currentAnimation == null || rig == null || data == null || data.input == null)
            {
                return;
            }
            float input = data.input.inputDirection.z;
            float amount = input >= 0f ? currentAnimation.forwardTorque * input : currentAnimation.backwardTorque * -input;
            Vector3 axis = currentAnimation.forceType == AnimationTorqueInstance.ForceType.Local
                ? transform.TransformDirection(currentAnimation.axis)
                : currentAnimation.axis;
            rig.angularVelocity += axis * amount * Time.fixedDeltaTime;
        }
    }

    [System.Serializable]
    public class CurveAnimationInstance
    {
        public int ID;
        public AnimationCurve curve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public float force = 1f;
        public float speed = 1f;
        public bool atPosition;
        public Vector3 direction = Vector3.forward;
    }

    public class CurveAnimation : MonoBehaviour
    {
        public DataHandler data;
        public AnimationHandler anim;
        public Rigidbody rig;
        public CurveAnimationInstance[] animations;
        public float multiplier = 1f;
        private float m_time;

        private void Awake()
        {
            data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>();
            anim = GetComponentInParent<AnimationHandler>() ?? GetComponentInChildren<AnimationHandler>();
            if (rig == null)
            {
                rig = GetComponent<Rigidbody>();
            }
        }

        private void FixedUpdate()
        {
            if (anim == null || animations == null)
            {
                return;
            }
            foreach (CurveAnimationInstance animation in animations)
            {
                if (animation != null && animation.ID == anim.currentState)
                {
                    Animate(animation);
                }
            }
        }

        /// <summary>Pushes the rig along the facing by the animation's curve over a looping one-second cycle.</summary>
        public void Animate(CurveAnimationInstance currentAnimation)
        {
            if (currentAnimation == null || rig == null || data == null)
            {
                return;
            }
            m_time = (m_time + Time.fixedDeltaTime * currentAnimation.speed) % 1f;
            float amount = currentAnimation.curve.Evaluate(m_time) * currentAnimation.force * multiplier;
            Transform facing = data.input != null && data.input.Direction != null ? data.input.Direction : transform;
            Vector3 force = facing.TransformDirection(currentAnimation.direction) * amount;
            if (currentAnimation.atPosition)
            {
                rig.AddForceAtPosition(force, transform.position, ForceMode.Acceleration);
            }
            else
            {
                rig.AddForce(force, ForceMode.Acceleration);
            }
        }
    }
}
