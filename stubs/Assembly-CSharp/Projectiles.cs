// Stand-in for the game's projectile classes (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS
{
    /// <summary>A part of a projectile that acts when the projectile hits something.</summary>
    public abstract class ProjectileHitEffect : MonoBehaviour
    {
        public abstract void DoEffect(RaycastHit hit);
    }

    /// <summary>Spawns its object where the projectile hits.</summary>
    public class ProjectileHitSpawn : ProjectileHitEffect
    {
        public ObjectToSpawn objectToSpawn = new ObjectToSpawn();

        public override void DoEffect(RaycastHit hit)
        {
            objectToSpawn?.Spawn(hit.point, transform.rotation);
        }
    }

    /// <summary>Adds EffectPrefab to the unit the projectile hits.</summary>
    public class ProjectileHitAddEffect : ProjectileHitEffect
    {
        public UnitEffectBase EffectPrefab;

        public override void DoEffect(RaycastHit hit)
        {
            UnitEffectBase.AddEffect(hit.transform != null ? hit.transform.GetComponentInParent<Unit>() : null, EffectPrefab);
        }
    }

    public class ProjectileBounce : MonoBehaviour
    {
        public float minBounce = 0.5f;
        public float maxBounce = 0.8f;
        public float minVel = 1f;
    }

    public class ProjectileStickDamage : MonoBehaviour
    {
        public float damage;
    }

    /// <summary>The database entry of a projectile asset.</summary>
    public class ProjectileEntity : MonoBehaviour
    {
        [SerializeField] private DatabaseEntity m_entity;

        public DatabaseEntity Entity
        {
            get => m_entity;
            set => m_entity = value;
        }

        public string DisplayName => m_entity?.Name ?? name;
    }

    /// <summary>Spawns shots for weapons and abilities.</summary>
    public class ProjectilesSpawnManager : MonoBehaviour
    {
        public GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, Unit ownUnit, byte team,
            Vector3 inheritedVelocity, Vector3 targetPosition, Rigidbody targetRigidbody, Vector3 forward,
            ref TFBGames.Projectile projectile, bool fromPool, byte? projectileIndex)
        {
            projectile = null;
            if (prefab == null) return null;
            GameObject spawned = Object.Instantiate(prefab, position, rotation);
            projectile = spawned.GetComponent<TFBGames.Projectile>();
            foreach (ProjectileHit hit in spawned.GetComponentsInChildren<ProjectileHit>(true)) hit.ownUnit = ownUnit;
            return spawned;
        }
    }

    /// <summary>Marks a shot that comes from the pool.</summary>
    public class PooledProjectile : MonoBehaviour
    {
    }

    /// <summary>
    /// Shows the weapon's projectile held on the weapon before it fires: a still copy under this
    /// transform.
    /// </summary>
    public class ShowProjectile : MonoBehaviour
    {
        private RangeWeapon spawner;
        private GameObject spawned;

        private void Start()
        {
            spawner = GetComponentInParent<RangeWeapon>();
            if (spawner == null || spawner.ObjectToSpawn == null) return;
            spawned = Object.Instantiate(spawner.ObjectToSpawn, transform.position, transform.rotation, transform);
            // Only the look is kept: the copy never flies or hits.
            foreach (MonoBehaviour behaviour in spawned.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
        }
    }

    /// <summary>Steers a moving shot toward its owner's target.</summary>
    public class MoveTransformMissile : MonoBehaviour
    {
        [SerializeField] private float force = 50f;
        [SerializeField] private float drag = 1f;
        public Transform target;
        private MoveTransform m_move;

        private void Start()
        {
            m_move = GetComponent<MoveTransform>();
            if (target == null)
            {
                DataHandler data = GetComponentInParent<ProjectileHit>()?.ownUnit?.data;
                if (data?.targetData?.mainRig != null) target = data.targetData.mainRig.transform;
            }
        }

        private void Update()
        {
            if (m_move == null || target == null) return;
            Vector3 toward = (target.position - transform.position).normalized;
            m_move.velocity += toward * force * Time.deltaTime;
            m_move.velocity *= Mathf.Clamp01(1f - drag * Time.deltaTime);
        }
    }
}

namespace TFBGames
{
    /// <summary>Marks a networked shot.</summary>
    public class Projectile : MonoBehaviour
    {
    }

    /// <summary>Marks an effect that follows a networked shot.</summary>
    public class SyncProjectileEffect : MonoBehaviour
    {
    }
}

/// <summary>One object a projectile spawns on a hit.</summary>
[Serializable]
public class ObjectToSpawn
{
    public GameObject objectToSpawn;

    public GameObject Spawn(Vector3 position, Quaternion rotation)
    {
        return objectToSpawn != null ? Object.Instantiate(objectToSpawn, position, rotation) : null;
    }
}

/// <summary>
/// The impact of a projectile: damage and knockback to what it hits, then its hit effects and
/// spawned objects.
/// </summary>
public class ProjectileHit : MonoBehaviour
{
    public float damage = 50f;
    public float force;
    public int allowedHits = 1;
    public bool allowRepeat = true;
    public bool destroyOnHit = true;
    public bool stopOnMapHit = true;
    public bool stopAditionalHitsOnArmor;
    public float blockPoweredNeeded;
    public bool ignoreTeamMates;
    public bool alwaysHitTeamMates;
    public bool canHitOrgUnit;
    public bool destroyOnRefect;
    public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];
    public string SoundRef = "";
    public DamageType damageType;
    public Unit ownUnit;
    public bool done;
    private int m_hits;
    private ProjectileHitEffect[] hitEffects;

    private void Start()
    {
        hitEffects = GetComponents<ProjectileHitEffect>();
    }

    /// <summary>Hits what the ray found; false when the hit is skipped.</summary>
    public bool Hit(RaycastHit sentHit)
    {
        if (done) return false;
        Unit unit = sentHit.transform != null ? sentHit.transform.GetComponentInParent<Unit>() : null;
        if (unit != null && ownUnit != null)
        {
            if (unit == ownUnit && !canHitOrgUnit) return false;
            if (unit != ownUnit && unit.Team == ownUnit.Team && ignoreTeamMates) return false;
        }
        DoGameplayEffects(sentHit, unit);
        m_hits++;
        bool armor = sentHit.transform != null && sentHit.transform.GetComponentInParent<Armor>() != null;
        if (m_hits >= allowedHits || unit == null && stopOnMapHit || armor && stopAditionalHitsOnArmor)
        {
            done = true;
            foreach (MoveTransform move in GetComponents<MoveTransform>()) move.enabled = false;
            if (destroyOnHit) Object.Destroy(gameObject);
        }
        return true;
    }

    private void DoGameplayEffects(RaycastHit hit, Unit unit)
    {
        Damagable target = hit.transform != null ? hit.transform.GetComponentInParent<Damagable>() : null;
        Vector3 direction = transform.forward;
        bool friendly = unit != null && ownUnit != null && unit.Team == ownUnit.Team && unit != ownUnit;
        if (target != null && (!friendly || alwaysHitTeamMates))
            target.TakeDamage(damage, direction, ownUnit, damageType);
        Rigidbody body = hit.collider != null ? hit.collider.attachedRigidbody : null;
        if (body != null && force != 0f)
        {
            Armor armor = body.GetComponentInParent<Armor>();
            body.AddForce(direction * force * (armor != null ? armor.projectileHitForceMultiplier : 1f), ForceMode.Acceleration);
        }
        if (hitEffects == null) hitEffects = GetComponents<ProjectileHitEffect>();
        foreach (ProjectileHitEffect effect in hitEffects)
            if (effect != null) effect.DoEffect(hit);
        if (objectsToSpawn != null)
            foreach (ObjectToSpawn spawn in objectsToSpawn)
                spawn?.Spawn(hit.point, transform.rotation);
    }
}

/// <summary>Flies its transform with a start impulse, gravity and drag.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 selfImpulse = new Vector3(0f, 0f, 50f);
    public Vector3 worldImpulse;
    public float gravity = 9.81f;
    public float drag;
    public float randomVelocitySpread;
    public bool rotationFollowVelocity = true;
    public Vector3 velocity;

    private void Start()
    {
        float spread = 1f + UnityEngine.Random.Range(-randomVelocitySpread, randomVelocitySpread);
        velocity += (transform.rotation * selfImpulse + worldImpulse) * spread;
    }

    private void Update()
    {
        float delta = Time.deltaTime;
        velocity += Vector3.down * gravity * delta;
        velocity *= Mathf.Clamp01(1f - drag * delta);
        transform.position += velocity * delta;
        if (rotationFollowVelocity && velocity.sqrMagnitude > 0.000001f) transform.rotation = Quaternion.LookRotation(velocity, Vector3.up);
    }
}

/// <summary>
/// Finds what a moving shot passed through since the last frame and hands it to ProjectileHit.
/// </summary>
public class RaycastTrail : MonoBehaviour
{
    public float radius = 0.1f;
    public bool useSphereCastOnUnits;
    private Vector3 m_last;

    private void Start()
    {
        m_last = transform.position;
    }

    private void Update()
    {
        Vector3 motion = transform.position - m_last;
        float distance = motion.magnitude;
        Vector3 from = m_last;
        m_last = transform.position;
        if (distance <= 0f) return;
        RaycastHit[] hits = useSphereCastOnUnits
            ? Physics.SphereCastAll(from, radius, motion / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            : Physics.RaycastAll(from, motion / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        ProjectileHit projectile = GetComponent<ProjectileHit>();
        if (projectile == null) return;
        foreach (RaycastHit hit in hits)
            if (hit.transform != null && !hit.transform.IsChildOf(transform)) projectile.Hit(hit);
    }
}

/// <summary>How a shot leads and lifts its aim toward a distant or moving target.</summary>
public class Compensation : MonoBehaviour
{
    public float forwardCompensation;
    public float clampDistance = 100f;
    public float velocityPrediction;
    public float positionPredictionAmount = 1f;
    public bool upwardsRangeCompensation;
}

/// <summary>Launches a physical shot: a local force and a world force, once.</summary>
public class AddForce : MonoBehaviour
{
    public Vector3 force;
    public Vector3 worldForce;

    private void Start()
    {
        Rigidbody body = GetComponentInChildren<Rigidbody>();
        if (body != null) body.velocity += transform.rotation * force + worldForce;
    }
}
