// Stand-in for the game's weapon classes (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS
{
    /// <summary>
    /// A held weapon: range, cooldown and damage level. The counter runs up every frame and an
    /// attack resets it.
    /// </summary>
    public class Weapon : MonoBehaviour
    {
        public enum WeaponTargetType
        {
            Enemies,
            EnemiesAndAllies
        }

        public float maxRange = 2f;
        public float internalCooldown = 1f;
        public bool randomCooldown;
        public bool startOnCooldown;
        public WeaponTargetType m_weaponTargetType;
        public bool auto = true;
        public float levelMultiplier = 1f;
        public float internalCounter;
        public DataHandler connectedData;
        public Rigidbody rigidbody;
        public float defaultDrag;
        public float defaultAngularDrag;

        protected virtual void Awake()
        {
            if (rigidbody == null) rigidbody = GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                defaultDrag = rigidbody.drag;
                defaultAngularDrag = rigidbody.angularDrag;
            }
        }

        protected virtual void Start()
        {
            if (connectedData == null) connectedData = GetComponentInParent<DataHandler>();
            internalCounter = startOnCooldown ? 0f : 10000f;
        }

        protected virtual void Update()
        {
            internalCounter += Time.deltaTime;
        }

        /// <summary>The unit holding this weapon, if any.</summary>
        public Unit OwnUnit => connectedData != null && connectedData.unit != null ? connectedData.unit : GetComponentInParent<Unit>();

        /// <summary>Starts an attack at a world position; the counter restarts.</summary>
        public virtual void Attack(Vector3 position, Rigidbody targetRig)
        {
            internalCounter = 0f;
        }
    }

    /// <summary>
    /// A swung weapon: the attack pushes its body toward the aim point along forceCurve.
    /// </summary>
    public class MeleeWeapon : Weapon
    {
        public float maxAngle = 90f;
        public float curveForce = 1f;
        public float yTargetOffset;
        public float requiredPowerToParry;
        public bool canDealDamageOutSideOfSwing;
        public bool setDirectionContinious;
        public bool setDirectionContiniousDuringWindup;
        public float directionContiniousLerp = 1f;
        public AnimationCurve forceCurve;
        public string SoundRef = "";
        public float soundDelay;
        public Transform forcePoint;
        public bool isSwinging;

        public override void Attack(Vector3 position, Rigidbody targetRig)
        {
            base.Attack(position, targetRig);
            if (isActiveAndEnabled) StartCoroutine(Swing(position + Vector3.up * yTargetOffset, targetRig));
        }

        private IEnumerator Swing(Vector3 position, Rigidbody targetRig)
        {
            float duration = forceCurve != null && forceCurve.length > 0 ? forceCurve[forceCurve.length - 1].time : 0f;
            Vector3 origin = forcePoint != null ? forcePoint.position : transform.position;
            Vector3 direction = (position - origin).normalized;
            isSwinging = true;
            for (float time = 0f; time <= duration; time += Time.fixedDeltaTime)
            {
                if (setDirectionContinious && targetRig != null)
                    direction = Vector3.Lerp(direction, (targetRig.position - origin).normalized, directionContiniousLerp * Time.fixedDeltaTime).normalized;
                if (rigidbody != null) rigidbody.AddForce(direction * curveForce * forceCurve.Evaluate(time), ForceMode.Acceleration);
                yield return new WaitForFixedUpdate();
            }
            isSwinging = false;
        }
    }

    /// <summary>
    /// A part of a melee weapon that acts when its CollisionWeapon deals damage.
    /// </summary>
    public abstract class CollisionWeaponEffect : MonoBehaviour
    {
        public abstract void DoEffect(Transform hitTransform, Collision collision);

        protected static Unit UnitOf(Transform hitTransform) => hitTransform != null ? hitTransform.GetComponentInParent<Unit>() : null;
    }

    public class MeleeWeaponSpawn : CollisionWeaponEffect
    {
        public GameObject objectToSpawn;

        public override void DoEffect(Transform hitTransform, Collision collision)
        {
            if (objectToSpawn == null) return;
            Vector3 position = hitTransform != null ? hitTransform.position : transform.position;
            GameObject spawned = Object.Instantiate(objectToSpawn, position, transform.rotation);
            // The spawned object carries its wielder's team.
            Unit own = GetComponentInParent<Weapon>() is Weapon weapon ? weapon.OwnUnit : GetComponentInParent<Unit>();
            if (own != null) (spawned.GetComponent<TeamHolder>() ?? spawned.AddComponent<TeamHolder>()).team = own.Team;
        }
    }

    /// <summary>
    /// Holds on to the body it hits for time seconds, pulling it down meanwhile.
    /// </summary>
    public class MeleeWeaponStick : CollisionWeaponEffect
    {
        public float time = 5f;
        public float breakForce = 50000f;
        public float downwardsForceOnStuckRig;
        public bool walkBackwardsWhenStuck;
        public Rigidbody stuckRig;
        private float m_counter;

        public override void DoEffect(Transform hitTransform, Collision collision)
        {
            if (stuckRig != null) return;
            stuckRig = collision != null ? collision.rigidbody : hitTransform?.GetComponentInParent<Rigidbody>();
            m_counter = 0f;
        }

        private void FixedUpdate()
        {
            if (stuckRig == null) return;
            m_counter += Time.fixedDeltaTime;
            if (m_counter > time)
            {
                stuckRig = null;
                return;
            }
            stuckRig.AddForce(Vector3.down * downwardsForceOnStuckRig, ForceMode.Acceleration);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // A hard enough knock tears the weapon free.
            if (stuckRig != null && collision != null && collision.impulse.magnitude > breakForce) stuckRig = null;
        }
    }

    /// <summary>
    /// Knocks the hit unit's weapons out of its hands, except those that ignore disarming.
    /// </summary>
    public class MeleeWeaponDissarm : CollisionWeaponEffect
    {
        public override void DoEffect(Transform hitTransform, Collision collision)
        {
            Unit unit = UnitOf(hitTransform);
            if (unit == null) return;
            foreach (Holdable holdable in unit.transform.root.GetComponentsInChildren<Holdable>())
                if (!holdable.ignoreDissarm) holdable.transform.SetParent(null, true);
        }
    }

    /// <summary>
    /// On a hit, with triggerChance, makes a copy of the weapon that lasts copyDuration seconds;
    /// the copy triggers with copyTriggerChance.
    /// </summary>
    public class MeleeWeaponCopySelf : CollisionWeaponEffect
    {
        public float triggerChance = 1f;
        public float copyDuration = 3f;
        public float copyTriggerChance;

        public override void DoEffect(Transform hitTransform, Collision collision)
        {
            if (UnityEngine.Random.value >= triggerChance) return;
            GameObject copy = Object.Instantiate(gameObject, transform.position, transform.rotation);
            foreach (MeleeWeaponCopySelf self in copy.GetComponents<MeleeWeaponCopySelf>()) self.triggerChance = copyTriggerChance;
            Object.Destroy(copy, copyDuration);
        }
    }

    /// <summary>Adds EffectPrefab to the unit it hits.</summary>
    public class MeleeWeaponAddEffect : CollisionWeaponEffect
    {
        public UnitEffectBase EffectPrefab;

        public override void DoEffect(Transform hitTransform, Collision collision)
        {
            UnitEffectBase.AddEffect(UnitOf(hitTransform), EffectPrefab);
        }
    }

    /// <summary>Moves its wielder to the far side of the unit it hits.</summary>
    public class BlinkDagger : CollisionWeaponEffect
    {
        public override void DoEffect(Transform hitTransform, Collision collision)
        {
            Unit target = UnitOf(hitTransform);
            Unit own = GetComponentInParent<Unit>();
            if (target == null || own == null || target == own) return;
            Vector3 through = target.transform.position - own.transform.position;
            through.y = 0f;
            own.transform.position = target.transform.position + through.normalized;
        }
    }

    /// <summary>
    /// Deals damage when its body collides: a fixed value, or the value times the impact.
    /// </summary>
    public class CollisionWeapon : MonoBehaviour
    {
        public float damage = 50f;
        public bool staticDamageValue;
        public float impactMultiplier = 1f;
        public float onImpactForce;
        public float minVelocity;
        public float cooldown;
        public bool ignoreTeamMates;
        public float teamDamage = 1f;
        public bool onlyOncePerData;
        public float selfDamageMultiplier = 1f;
        public DamageType damageType;
        private float m_lastHit = float.NegativeInfinity;
        private readonly HashSet<Damagable> m_hitTargets = new HashSet<Damagable>();
        private Action<Collision, float> m_collisionActions;
        private Action<Collision, float, Vector3> m_dealDamageActions;

        public void AddCollisionAction(Action<Collision, float> action) => m_collisionActions += action;

        public void AddDealDamageAction(Action<Collision, float, Vector3> action) => m_dealDamageActions += action;

        /// <summary>Copies the settings of another collision weapon.</summary>
        public void CopyFrom(CollisionWeapon source)
        {
            if (source == null) return;
            damage = source.damage;
            staticDamageValue = source.staticDamageValue;
            impactMultiplier = source.impactMultiplier;
            onImpactForce = source.onImpactForce;
            minVelocity = source.minVelocity;
            cooldown = source.cooldown;
            ignoreTeamMates = source.ignoreTeamMates;
            teamDamage = source.teamDamage;
            onlyOncePerData = source.onlyOncePerData;
            selfDamageMultiplier = source.selfDamageMultiplier;
            damageType = source.damageType;
        }

        private Unit OwnUnit()
        {
            Weapon weapon = GetComponentInParent<Weapon>();
            return weapon != null ? weapon.OwnUnit : GetComponentInParent<Unit>();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null || collision.collider == null) return;
            float impulse = collision.impulse.magnitude;
            m_collisionActions?.Invoke(collision, impulse);
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null && body.velocity.magnitude < minVelocity) return;
            if (Time.time < m_lastHit + cooldown) return;
            Damagable target = collision.collider.GetComponentInParent<Damagable>();
            if (target == null || onlyOncePerData && m_hitTargets.Contains(target)) return;
            Unit own = OwnUnit();
            Unit victim = collision.collider.GetComponentInParent<Unit>();
            float amount = staticDamageValue ? damage : damage * impulse * impactMultiplier;
            if (victim != null && own != null)
            {
                if (victim == own) amount *= selfDamageMultiplier;
                else if (victim.Team == own.Team)
                {
                    if (ignoreTeamMates) return;
                    amount *= teamDamage;
                }
            }
            Vector3 direction = collision.rigidbody != null ? (collision.rigidbody.position - transform.position).normalized : transform.forward;
            m_lastHit = Time.time;
            m_hitTargets.Add(target);
            target.TakeDamage(amount, direction, own, damageType);
            m_dealDamageActions?.Invoke(collision, amount, direction);
            if (collision.rigidbody != null && onImpactForce != 0f) collision.rigidbody.AddForce(direction * onImpactForce, ForceMode.Acceleration);
            foreach (CollisionWeaponEffect effect in GetComponents<CollisionWeaponEffect>()) effect.DoEffect(collision.collider.transform, collision);
        }
    }

    /// <summary>
    /// Moves a collision weapon onto a body part of its unit at Start; with BodyTarget.False the
    /// new weapon sits on the nearest body above it instead.
    /// </summary>
    public class MoveCollisionWeapon : MonoBehaviour
    {
        public enum BodyTarget
        {
            False,
            Head,
            Torso,
            MainRig
        }

        public BodyTarget bodyTarget;
        private CollisionWeapon newWeapon;

        private void Start()
        {
            CollisionWeapon template = GetComponent<CollisionWeapon>();
            DataHandler data = transform.root.GetComponentInChildren<DataHandler>();
            Transform target = bodyTarget == BodyTarget.Head && data != null ? data.head
                : bodyTarget == BodyTarget.Torso && data != null ? data.torso
                : bodyTarget == BodyTarget.MainRig && data != null && data.mainRig != null ? data.mainRig.transform
                : null;
            if (target == null)
            {
                Rigidbody body = GetComponentInParent<Rigidbody>();
                target = body != null ? body.transform : transform;
            }
            newWeapon = target == transform && template != null ? template : target.gameObject.AddComponent<CollisionWeapon>();
            if (newWeapon != template)
            {
                newWeapon.CopyFrom(template);
                if (template != null) template.enabled = false;
            }
        }
    }

    /// <summary>Blocking settings of a shield or parry move.</summary>
    public class BlockMove : MonoBehaviour
    {
        public float blockPower = 100f;
        public float blockAngle = 90f;
        public int projectilesPerBlock = 1;
        public float blockMoveImpulse;
        public bool reflect;
        public bool destoryProjectile;
        public float goodReflectChance;
        public bool switchTeam;
        public float timeBetweenMeleeBlocks;
        public bool blockFriendlyProjectiles;
    }

    public class Armor : MonoBehaviour
    {
        public float projectileHitForceMultiplier = 1f;
    }

    /// <summary>One push of a DodgeMove: a force over a curve in a chosen direction.</summary>
    [Serializable]
    public class CombatMoveDataInstance
    {
        public enum ForceDirection
        {
            Self,
            Target,
            EnemyCenterOfMass,
            up
        }

        public enum RigidBodyToMove
        {
            MainRigidbody,
            AllRigidbodies,
            SpecificRigidbody
        }

        public float force;
        public float torque;
        public AnimationCurve forceCurve;
        public RigidBodyToMove rigidbodyToMove;
        public Rigidbody specificRig;
        public ForceDirection forceDirection;
        public bool setDirectionContiniouiouss;
        public bool includeWeapons;
        public bool ignoreY;
        public float predictionAmount;
        public bool randomizeDirection;
        public bool normalize = true;
        public bool useAlternateForceProjectMarsClient;
        public float alternateClientForce;
        public float randomMultiplier;
        public AnimationCurve randomCurve;
    }

    public class TeslaCannon : MonoBehaviour
    {
        public GameObject hitEffect;
    }

    public class Tesla_MaxTargets : MonoBehaviour
    {
        public int maxAllowedTargets = 3;
    }
}

/// <summary>
/// A shooting weapon: each attack spawns numberOfObjects copies of ObjectToSpawn toward the aim
/// point and hands each one the weapon's stats.
/// </summary>
public class RangeWeapon : Weapon
{
    public enum PossessionAimingMode
    {
        Camera,
        Weapon
    }

    public enum SpawnPosition
    {
        Muzzle,
        Target,
        Ground,
        OwnTorso
    }

    public enum SpawnRotation
    {
        Weapon,
        TowardsTarget,
        Up
    }

    public enum RandomType
    {
        OnSphere,
        InsideSphere
    }

    public enum SoundTiming
    {
        OnAttack,
        OnShot
    }

    public GameObject ObjectToSpawn;
    public UnitBlueprint unitToSpawn;
    public PossessionAimingMode possessionAimingMode;
    public float spread;
    public float projectileSpeedSpread;
    public float extraSpreadInMelee;
    public float extraCDInMelee;
    public float spawnDelay;
    public bool useSpawnDelayForEveryShot;
    public int numberOfObjects = 1;
    public float delayPerSpawn;
    public int magSize = 1;
    public float reloadTime;
    public bool reTargetPerShot;
    public bool useRandomDelay;
    public float minRandom = 1f;
    public float maxRandom = 1f;
    public int maxProjectilesPerFrane;
    public float force;
    public float charge;
    public float shootRecoil;
    public float torsoRecoil;
    public SpawnPosition spawnPosition;
    public SpawnRotation spawnRotation;
    public float characterForwardOffset;
    public float clampRange;
    public float fallTime;
    public RandomType randomType;
    public float randomX = 1f;
    public float randomY = 1f;
    public float randomZ = 1f;
    public Vector3 positionOffset;
    public float randomPosition;
    public bool parentToMe;
    public string SoundRef = "";
    public float soundDelay;
    public SoundTiming soundTiming;
    public AnimationCurve shootHelpAngleCurve;
    public Transform shootPosition;

    public override void Attack(Vector3 position, Rigidbody targetRig)
    {
        base.Attack(position, targetRig);
        if (isActiveAndEnabled) StartCoroutine(Shoot(position, targetRig));
    }

    private IEnumerator Shoot(Vector3 position, Rigidbody targetRig)
    {
        if (spawnDelay > 0f) yield return new WaitForSeconds(spawnDelay);
        int perFrame = maxProjectilesPerFrane > 0 ? maxProjectilesPerFrane : Math.Max(1, numberOfObjects);
        for (int index = 0; index < numberOfObjects; index++)
        {
            if (index > 0 && delayPerSpawn > 0f)
                yield return new WaitForSeconds(delayPerSpawn * (useRandomDelay ? UnityEngine.Random.Range(minRandom, maxRandom) : 1f));
            else if (index > 0 && index % perFrame == 0)
                yield return null;
            if (reTargetPerShot && targetRig != null) position = targetRig.position;
            SpawnProjectile(position);
        }
    }

    /// <summary>Spawns one shot toward a world position and gives it the weapon's stats.</summary>
    public GameObject SpawnProjectile(Vector3 target)
    {
        if (ObjectToSpawn == null) return null;
        Vector3 origin = ShotOrigin(target);
        Quaternion rotation = ShotRotation(origin, target);
        Unit unit = OwnUnit;
        ProjectilesSpawnManager manager = Object.FindObjectOfType<ProjectilesSpawnManager>();
        GameObject spawned;
        if (manager != null)
        {
            TFBGames.Projectile projectile = null;
            spawned = manager.SpawnProjectile(ObjectToSpawn, origin, rotation, unit, unit != null ? (byte)unit.Team : (byte)0,
                Vector3.zero, target, null, transform.forward, ref projectile, false, null);
        }
        else spawned = Object.Instantiate(ObjectToSpawn, origin, rotation);
        SetProjectileStats(spawned);
        return spawned;
    }

    private Vector3 ShotOrigin(Vector3 target)
    {
        DataHandler data = connectedData;
        Vector3 origin = spawnPosition == SpawnPosition.Target ? target
            : spawnPosition == SpawnPosition.Ground ? new Vector3(target.x, 0f, target.z)
            : spawnPosition == SpawnPosition.OwnTorso && data != null && data.mainRig != null ? data.mainRig.position
            : shootPosition != null ? shootPosition.position : transform.position;
        origin += transform.rotation * positionOffset;
        if (data != null && data.mainRig != null) origin += data.mainRig.transform.forward * characterForwardOffset;
        if (randomPosition > 0f)
        {
            Vector3 offset = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
            if (randomType == RandomType.OnSphere) offset = offset.normalized;
            origin += Vector3.Scale(offset, new Vector3(randomX, randomY, randomZ)) * randomPosition;
        }
        return origin;
    }

    private Quaternion ShotRotation(Vector3 origin, Vector3 target)
    {
        Vector3 direction = spawnRotation == SpawnRotation.Up ? Vector3.up
            : spawnRotation == SpawnRotation.TowardsTarget ? target - origin
            : transform.forward;
        if (direction.sqrMagnitude < 0.000001f) direction = transform.forward;
        Quaternion rotation = Quaternion.LookRotation(direction, Vector3.up);
        if (spread > 0f) rotation = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * rotation;
        return rotation;
    }

    /// <summary>
    /// Hands the weapon's stats to a spawned shot: its owner, damage level and shot power, speed
    /// variation, launch force, and the parent when the shot stays attached.
    /// </summary>
    public void SetProjectileStats(GameObject spawnedObject)
    {
        if (spawnedObject == null) return;
        Unit unit = OwnUnit;
        float power = charge > 0f ? charge : 1f;
        foreach (ProjectileHit hit in spawnedObject.GetComponentsInChildren<ProjectileHit>(true))
        {
            hit.ownUnit = unit;
            hit.damage *= levelMultiplier * power;
        }
        foreach (MoveTransform move in spawnedObject.GetComponentsInChildren<MoveTransform>(true))
            move.selfImpulse *= power * (1f + UnityEngine.Random.Range(-projectileSpeedSpread, projectileSpeedSpread));
        if (force != 0f)
            foreach (Rigidbody body in spawnedObject.GetComponentsInChildren<Rigidbody>(true))
                body.velocity += spawnedObject.transform.forward * force;
        if (parentToMe) spawnedObject.transform.SetParent(transform, true);
    }
}

/// <summary>
/// An ability that pushes the unit's bodies through a list of moves, each along its force curve.
/// </summary>
public class DodgeMove : MonoBehaviour
{
    public CombatMoveDataInstance[] moves = new CombatMoveDataInstance[0];
    public float forceMultiplier = 1f;
    public float animationSpeed = 1f;
    public float animationSpeedWhenPositiveCurve = 1f;
    public bool divideForceByMass;

    /// <summary>True when another client drives this move; always false offline.</summary>
    public bool IsRemotelyControlled { get; set; }

    /// <summary>Starts every move against the given target.</summary>
    public void DoMove(Rigidbody ownRigidbody, Rigidbody enemyTorso, DataHandler targetData)
    {
        if (moves == null || !isActiveAndEnabled) return;
        DataHandler own = transform.root.GetComponentInChildren<DataHandler>();
        if (ownRigidbody == null && own != null) ownRigidbody = own.mainRig;
        foreach (CombatMoveDataInstance move in moves)
            if (move != null) StartCoroutine(DoMoveSequence(move, ownRigidbody, enemyTorso, own));
    }

    /// <summary>Applies one move frame by frame along its force curve.</summary>
    public IEnumerator DoMoveSequence(CombatMoveDataInstance move, Rigidbody ownRig, Rigidbody enemyTorso, DataHandler ownData)
    {
        float duration = move.forceCurve != null && move.forceCurve.length > 0 ? move.forceCurve[move.forceCurve.length - 1].time : 0f;
        Vector3 direction = GetDirection(move, enemyTorso, ownRig);
        float random = 1f + UnityEngine.Random.Range(-move.randomMultiplier, move.randomMultiplier);
        for (float time = 0f; time <= duration;)
        {
            if (move.setDirectionContiniouiouss) direction = GetDirection(move, enemyTorso, ownRig);
            float curve = move.forceCurve.Evaluate(time);
            foreach (Rigidbody body in Bodies(move, ownRig, ownData))
            {
                float strength = move.force * forceMultiplier * random * curve;
                if (divideForceByMass && body.mass > 0f) strength /= body.mass;
                body.AddForce(direction * strength, ForceMode.Acceleration);
            }
            time += Time.fixedDeltaTime * Math.Max(0.01f, animationSpeed) * (curve > 0f ? Math.Max(0.01f, animationSpeedWhenPositiveCurve) : 1f);
            yield return new WaitForFixedUpdate();
        }
    }

    private IEnumerable<Rigidbody> Bodies(CombatMoveDataInstance move, Rigidbody ownRig, DataHandler ownData)
    {
        if (move.rigidbodyToMove == CombatMoveDataInstance.RigidBodyToMove.SpecificRigidbody)
        {
            if (move.specificRig != null) yield return move.specificRig;
        }
        else if (move.rigidbodyToMove == CombatMoveDataInstance.RigidBodyToMove.AllRigidbodies && ownData != null)
        {
            foreach (Rigidbody body in ownData.GetComponentsInChildren<Rigidbody>())
                if (move.includeWeapons || body.GetComponentInParent<Weapon>() == null) yield return body;
        }
        else if (ownRig != null) yield return ownRig;
    }

    /// <summary>The push direction of a move: toward the target, the unit's own facing, or up.</summary>
    public Vector3 GetDirection(CombatMoveDataInstance move, Rigidbody enemyTorso, Rigidbody ownRig)
    {
        Vector3 direction;
        if ((move.forceDirection == CombatMoveDataInstance.ForceDirection.Target || move.forceDirection == CombatMoveDataInstance.ForceDirection.EnemyCenterOfMass)
            && enemyTorso != null && ownRig != null)
            direction = enemyTorso.position + enemyTorso.velocity * move.predictionAmount - ownRig.position;
        else if (move.forceDirection == CombatMoveDataInstance.ForceDirection.up) direction = Vector3.up;
        else direction = ownRig != null ? ownRig.transform.forward : transform.forward;
        if (move.ignoreY) direction.y = 0f;
        if (move.randomizeDirection) direction += new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
        return move.normalize ? direction.normalized : direction;
    }
}
