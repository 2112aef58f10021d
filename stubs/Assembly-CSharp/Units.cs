// Stand-in for the game's unit and handler classes (Assembly-CSharp), written from the mod's calls; not the game's code.
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitPlacement;
using Stitcher;
using UnityEngine;

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitAPI api;
        public GeneralInput Input;
        public WeaponHandler WeaponHandler;
        public UnitBlueprint unitBlueprint;
        public DatabaseEntity Entity;
        public RuntimeReference RuntimeReference;
        public Team Team;
        public TransformCatalog.RigType RigType;
        public bool dead;
        public bool isUnitCopy;
        public bool IsRider;
        public bool IsRemotelyControlled;
        internal bool IsFrozen;
        public float thickness;
        public float turnSpeedMultiplier = 1f;
        public float m_AttackDistance;
        public float m_PreferedDistance;
        public Vector3 unitConfusion;
        public GameObject[] spawnedObjects;
        private PlacementSquare m_placementSquare;

        public PlacementSquare PlacementSquare => m_placementSquare;

        public Transform Hip => data != null ? data.hip : null;

        private void Awake()
        {
            data = GetComponentInChildren<DataHandler>();
            api = GetComponent<UnitAPI>();
            Input = GetComponentInChildren<GeneralInput>();
            WeaponHandler = GetComponentInChildren<WeaponHandler>();
            if (data != null)
            {
                data.unit = this;
            }
        }

        /// <summary>Holds the body still (placement preview); movement forces stop until UnfreezeBody.</summary>
        public void FreezeBody()
        {
            IsFrozen = true;
            foreach (Rigidbody rig in Rigs())
            {
                rig.velocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
            }
        }

        public void UnfreezeBody()
        {
            IsFrozen = false;
        }

        private IEnumerable<Rigidbody> Rigs()
        {
            return data != null && data.allRigs != null ? data.allRigs.AllRigs : GetComponentsInChildren<Rigidbody>();
        }
    }
}

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public GeneralInput input;
    public Rigidbody mainRig;
    public RigidbodyHolder allRigs;
    public Transform head;
    public Transform torso;
    public Transform hip;
    public Transform leftHand;
    public Transform rightHand;
    public Transform footLeft;
    public Transform footRight;
    public Transform characterForwardObject;
    public DataHandler targetData;
    public Rigidbody targetMainRig;
    public bool Dead;
    public float health = 100f;
    public float maxHealth = 100f;
    public float muscleControl = 1f;
    public bool playingStaticAnim;
    public bool isGrounded;
    public float sinceGrounded;
    public float distanceToGround;
    public float baseHeight = 1f;
    public Vector3 groundPosition;
    public Vector3 groundMapPosition;
    public Vector3 groundNormal = Vector3.up;
    public Vector3 centerOfMass;
    public Vector3 centerOfMassWithoutY;
    public Vector3 lastPos;
    public Vector3 currentVelocity;
    public float distanceToTarget;
    public bool inRange;
    public bool CanSeeTarget;
    public float idleSpring = 10f;

    private void Awake()
    {
        unit = GetComponentInParent<Unit>();
        input = GetComponentInParent<GeneralInput>();
        allRigs = GetComponentInChildren<RigidbodyHolder>();
        if (mainRig == null)
        {
            mainRig = GetComponentInChildren<Rigidbody>();
        }
        if (mainRig != null)
        {
            lastPos = mainRig.position;
        }
    }

    private void Update()
    {
        BatchedUpdate();
    }

    /// <summary>
    /// Idle spring: while standing without input the main rig is pulled back toward the last
    /// position it was left at; while moving that position follows the rig.
    /// </summary>
    public void BatchedUpdate()
    {
        if (mainRig == null || Dead)
        {
            return;
        }
        Vector3 idleOffset = lastPos - mainRig.position;
        bool idle = input != null && input.inputDirection.sqrMagnitude < 0.001f && isGrounded;
        if (idle)
        {
            mainRig.AddForce(idleOffset * idleSpring, ForceMode.Acceleration);
        }
        else
        {
            lastPos = mainRig.position;
        }
        currentVelocity = mainRig.velocity;
        groundPosition = mainRig.position + Vector3.down * distanceToGround;
        sinceGrounded += Time.deltaTime;
        centerOfMass = mainRig.worldCenterOfMass;
        centerOfMassWithoutY = new Vector3(centerOfMass.x, 0f, centerOfMass.z);
        if (targetMainRig != null)
        {
            distanceToTarget = Vector3.Distance(mainRig.position, targetMainRig.position);
        }
    }

    /// <summary>Records a ground contact: the unit stands on the point, with the given surface normal.</summary>
    public void TouchGround(Vector3 point, Vector3 normal, Rigidbody groundRig)
    {
        isGrounded = true;
        sinceGrounded = 0f;
        groundPosition = point;
        groundMapPosition = point;
        groundNormal = normal;
        if (mainRig != null)
        {
            distanceToGround = mainRig.position.y - point.y;
        }
    }
}

public class GeneralInput : MonoBehaviour
{
    public DataHandler data;
    public Transform Direction;
    public Vector3 inputDirection;
    public bool hasControl;
    public bool AllowRotationChange = true;

    private void Awake()
    {
        data = GetComponentInChildren<DataHandler>();
        if (Direction == null)
        {
            Direction = transform;
        }
    }

    public void SetRotation(Quaternion rotation)
    {
        if (Direction != null && AllowRotationChange)
        {
            Direction.rotation = rotation;
        }
    }
}

public enum DamageType
{
}

public class Damagable : MonoBehaviour
{
    public virtual void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
    {
    }
}

public class HealthHandler : Damagable
{
    public DataHandler data;
    private bool m_invulnerable;

    private void Awake()
    {
        data = GetComponentInChildren<DataHandler>() ?? GetComponentInParent<DataHandler>();
    }

    public void SetInvulnerable(bool invulnerable)
    {
        m_invulnerable = invulnerable;
    }

    public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
    {
        if (data == null || data.Dead || m_invulnerable ||
            data.unit != null && data.unit.GetComponent<UnitDontTakeDamageForSeconds>() != null)
        {
            return;
        }
        data.health = Mathf.Min(data.maxHealth, data.health - damage);
        if (data.health <= 0f)
        {
            Die(damager);
        }
    }

    public void Die(Unit damager = null)
    {
        if (data == null || data.Dead)
        {
            return;
        }
        data.health = Mathf.Min(data.health, 0f);
        data.Dead = true;
        if (data.unit != null)
        {
            data.unit.dead = true;
        }
    }
}

public class MovementHandler : MonoBehaviour
{
    public DataHandler data;
    public float multiplier = 1f;
    public float lerpSpeed = 5f;
    public bool stopForTurns;
    public bool removeUpwardsHelp;
    private Vector3 force;

    private void Awake()
    {
        data = GetComponentInChildren<DataHandler>() ?? GetComponentInParent<DataHandler>();
    }

    private void FixedUpdate()
    {
        Move();
    }

    /// <summary>Eases the stored force toward the input direction and pushes the main rig with it.</summary>
    public void Move()
    {
        if (data == null || data.mainRig == null || data.Dead || data.input == null ||
            data.unit != null && data.unit.IsFrozen)
        {
            return;
        }
        Vector3 wanted = data.input.Direction != null
            ? data.input.Direction.TransformDirection(data.input.inputDirection)
            : data.input.inputDirection;
        if (removeUpwardsHelp)
        {
            wanted.y = 0f;
        }
        force = Vector3.Lerp(force, wanted * multiplier, Mathf.Clamp01(lerpSpeed * Time.fixedDeltaTime));
        data.mainRig.AddForce(force * data.muscleControl, ForceMode.Acceleration);
    }
}

public class RotationHandler : MonoBehaviour
{
    public DataHandler data;
    public float rotationForce = 100f;
    public float rotationMultiplier = 1f;

    private void Awake()
    {
        data = GetComponentInChildren<DataHandler>() ?? GetComponentInParent<DataHandler>();
    }

    private void FixedUpdate()
    {
        BatchedFixedUpdate();
    }

    /// <summary>Turns the main rig toward the input's facing.</summary>
    public void BatchedFixedUpdate()
    {
        if (data == null || data.mainRig == null || data.Dead || data.input == null || data.input.Direction == null)
        {
            return;
        }
        Vector3 facing = data.mainRig.transform.forward;
        Vector3 wanted = data.input.Direction.forward;
        facing.y = 0f;
        wanted.y = 0f;
        // Signed angle in radians about the up axis, positive turning right.
        float angle = -Mathf.Atan2(facing.x * wanted.z - facing.z * wanted.x, Vector3.Dot(facing, wanted));
        Vector3 spin = data.mainRig.angularVelocity;
        spin.y = angle * rotationForce * rotationMultiplier * data.muscleControl * 0.01f;
        data.mainRig.angularVelocity = spin;
    }
}

public class StandingHandler : MonoBehaviour
{
    public DataHandler data;
    public AnimationCurve muscleCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public AnimationCurve heightCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
    public float force = 20f;

    private void Awake()
    {
        data = GetComponentInChildren<DataHandler>() ?? GetComponentInParent<DataHandler>();
    }

    private void FixedUpdate()
    {
        BatchedFixedUpdate();
    }

    /// <summary>Lifts the main rig by the muscle curve times the height curve at the scale-normalised ground distance.</summary>
    public void BatchedFixedUpdate()
    {
        if (data == null || data.mainRig == null || data.Dead || !data.isGrounded)
        {
            return;
        }
        float muscle = muscleCurve.Evaluate(data.muscleControl);
        float height = data.distanceToGround / transform.root.localScale.x;
        float lift = heightCurve.Evaluate(height);
        data.mainRig.AddForce(Vector3.up * force * muscle * lift, ForceMode.Acceleration);
    }
}

public class AnimationHandler : MonoBehaviour
{
    public int currentState;
}

public class WheelMovementHandler : MonoBehaviour
{
    public DataHandler data;
    public float force = 1000f;
    public float torque = 1000f;
    public float multiplier = 1f;
}

public class WeaponHandler : MonoBehaviour
{
    public Weapon rightWeapon;
    public Weapon leftWeapon;
    private Unit unit;
    private UnitAPI m_unitAPI;

    private void Awake()
    {
        unit = GetComponentInParent<Unit>();
        m_unitAPI = GetComponentInParent<UnitAPI>();
    }

    /// <summary>Takes the weapons held in the hands as the unit's weapons.</summary>
    public void UseHands(Weapon right, Weapon left)
    {
        rightWeapon = right;
        leftWeapon = left;
    }
}

public class MultipleWeaponHandler : MonoBehaviour
{
    public GameObject[] rightWeapons;
    public GameObject[] leftWeapons;

    public void SetWeapon(GameObject weapon, HoldingHandler.HandType handType)
    {
        if (handType == HoldingHandler.HandType.Right)
        {
            rightWeapons = Append(rightWeapons, weapon);
        }
        else
        {
            leftWeapons = Append(leftWeapons, weapon);
        }
    }

    private static GameObject[] Append(GameObject[] items, GameObject item)
    {
        List<GameObject> list = new List<GameObject>(items ?? new GameObject[0]) { item };
        return list.ToArray();
    }
}

public class HoldingHandler : MonoBehaviour
{
    public enum HandType
    {
        Right,
        Left,
        RightHand = Right
    }

    public DataHandler data;
    public Rigidbody rightHand;
    public Rigidbody leftHand;
    public ConfigurableJoint rightHandJoint;
    public ConfigurableJoint leftHandJoint;
    public bool simpleAttach;
    public float reachForce = 50f;

    private void Awake()
    {
        data = GetComponentInChildren<DataHandler>() ?? GetComponentInParent<DataHandler>();
    }

    /// <summary>Pulls the hand toward the holdable's grip and joints it on once within 0.4 m.</summary>
    public void ReachForObject(Holdable holdable, HandType handType)
    {
        if (holdable == null || holdable.rig == null)
        {
            return;
        }
        bool right = handType == HandType.Right;
        Rigidbody hand = right ? rightHand : leftHand;
        if (hand == null)
        {
            return;
        }
        Transform handle = holdable.holdableData == null ? null : right ? holdable.holdableData.rightHand : holdable.holdableData.leftHand;
        Vector3 grip = handle != null ? handle.position : holdable.transform.position;
        Quaternion rotation = handle != null ? handle.rotation : holdable.transform.rotation;
        Vector3 toGrip = grip - hand.position;
        if (simpleAttach || toGrip.sqrMagnitude < 0.16f)
        {
            ConfigurableJoint joint = JointActions.AttachJoint(hand, holdable, grip, rotation, simpleAttach, 0f);
            if (right)
            {
                rightHandJoint = joint;
            }
            else
            {
                leftHandJoint = joint;
            }
            holdable.WasGrabbed(data, hand.transform);
            return;
        }
        hand.AddForce(toGrip.normalized * reachForce, ForceMode.Acceleration);
    }
}

[System.Serializable]
public class HoldableData
{
    public Transform rightHand;
    public Transform leftHand;
    public Vector3 relativePosition;
    public float lookAtTargetWhenWithin;
    public float extraGrabDistance;
    public Quaternion forwardRotation = Quaternion.identity;
    public Quaternion upRotation = Quaternion.identity;
}

public class Holdable : MonoBehaviour
{
    public Rigidbody rig;
    public HoldableData holdableData = new HoldableData();
    public bool ignoreDissarm;
    public DataHandler holderData;
    public Transform holderHand;

    private void Awake()
    {
        if (rig == null)
        {
            rig = GetComponent<Rigidbody>();
        }
    }

    public void WasGrabbed(DataHandler holder, Transform hand)
    {
        holderData = holder;
        holderHand = hand;
    }
}

public static class JointActions
{
    /// <summary>Places the holdable so its grip sits at the hand and joints it to the hand.</summary>
    public static ConfigurableJoint AttachJoint(Rigidbody hand, Holdable holdable, Vector3 grip, Quaternion rotation,
        bool simple, float breakForce)
    {
        if (hand == null || holdable == null || holdable.rig == null)
        {
            return null;
        }
        holdable.transform.position += hand.position - grip;
        return AttachJoint(holdable.rig, hand, 0f, 0f, true, !simple, breakForce);
    }

    /// <summary>Adds a joint on the first body's object connecting it to the second body.</summary>
    public static ConfigurableJoint AttachJoint(Rigidbody rig, Rigidbody connectedBody, float spring, float damper,
        bool lockPosition, bool lockRotation, float breakForce)
    {
        if (rig == null)
        {
            return null;
        }
        ConfigurableJoint joint = rig.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = connectedBody;
        if (lockPosition)
        {
            joint.xMotion = ConfigurableJointMotion.Locked;
            joint.yMotion = ConfigurableJointMotion.Locked;
            joint.zMotion = ConfigurableJointMotion.Locked;
        }
        return joint;
    }
}

public class Mount : MonoBehaviour
{
    public DataHandler OtherData;
    public MountPos mountPos;
    private ConfigurableJoint m_seatJoint;

    public bool IsMounted { get; private set; }

    /// <summary>Seats this unit at the mount position of the other unit; the seat joint follows once this has returned.</summary>
    public void EnterMount(DataHandler otherData, MountPos mountPos)
    {
        OtherData = otherData;
        this.mountPos = mountPos;
        DataHandler own = GetComponentInChildren<DataHandler>();
        if (own != null && own.mainRig != null && mountPos != null)
        {
            own.mainRig.position = mountPos.transform.position;
        }
        IsMounted = true;
        StartCoroutine(AttachSeat());
    }

    // Joints the seated unit to the seat's body (the other unit's main body without a mount position) on the next frame.
    private IEnumerator AttachSeat()
    {
        yield return null;
        DataHandler own = GetComponentInChildren<DataHandler>();
        Rigidbody seat = mountPos != null ? mountPos.GetComponentInParent<Rigidbody>() : OtherData != null ? OtherData.mainRig : null;
        if (IsMounted && m_seatJoint == null && own != null && own.mainRig != null && seat != null)
        {
            m_seatJoint = JointActions.AttachJoint(own.mainRig, seat, 0f, 0f, true, mountPos != null && mountPos.mountType != MountPos.MountType.Hold, 0f);
        }
    }

    /// <summary>Drops off the mount: the seat joint goes and the other unit's data is let go.</summary>
    public void Fall()
    {
        if (m_seatJoint != null)
        {
            Destroy(m_seatJoint);
        }
        m_seatJoint = null;
        IsMounted = false;
        OtherData = null;
        mountPos = null;
    }
}

public class CodeAnimation : MonoBehaviour
{
    private bool inited;
    private Vector3 defaultScale;

    private void Start()
    {
        defaultScale = transform.localScale;
        inited = true;
    }
}

public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 5f;
    private float m_counter;

    private void Update()
    {
        m_counter += Time.deltaTime;
        if (m_counter >= seconds)
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>While present on a unit, its HealthHandler ignores damage; it removes itself after the seconds.</summary>
public class UnitDontTakeDamageForSeconds : MonoBehaviour
{
    public float seconds = 1f;
    private float m_counter;

    private void Update()
    {
        m_counter += Time.deltaTime;
        if (m_counter >= seconds)
        {
            Destroy(this);
        }
    }
}
