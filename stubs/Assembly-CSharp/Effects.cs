// Stand-in for the game's effect classes (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS
{
    /// <summary>
    /// An effect that sits on a unit. Adding a second effect of the same type pings the first one
    /// instead.
    /// </summary>
    public class UnitEffectBase : MonoBehaviour
    {
        public int effectID;

        /// <summary>Starts the effect on the unit it was added to.</summary>
        public virtual void DoEffect()
        {
        }

        /// <summary>The same effect was applied again.</summary>
        public virtual void Ping()
        {
        }

        protected Unit TargetUnit => GetComponentInParent<Unit>();

        /// <summary>Adds a copy of prefab under the unit, or pings the one it already has.</summary>
        public static UnitEffectBase AddEffect(Unit target, UnitEffectBase prefab)
        {
            if (target == null || prefab == null) return null;
            if (target.GetComponentInChildren(prefab.GetType()) is UnitEffectBase existing)
            {
                existing.Ping();
                return existing;
            }
            UnitEffectBase effect = Object.Instantiate(prefab, target.transform);
            effect.DoEffect();
            return effect;
        }
    }

    /// <summary>Stuns after stunDelay seconds: damage and a push, for stunTime seconds.</summary>
    public class StunEffect : UnitEffectBase
    {
        public float stunTime = 1f;
        public float stunDelay;
        public float damage;
        public float force;
        public float forceUp;
        public bool isStunned;

        public override void DoEffect()
        {
            if (isActiveAndEnabled) StartCoroutine(Stun());
        }

        public override void Ping() => DoEffect();

        private IEnumerator Stun()
        {
            if (stunDelay > 0f) yield return new WaitForSeconds(stunDelay);
            Unit unit = TargetUnit;
            if (unit != null)
            {
                Damagable damagable = unit.GetComponentInChildren<Damagable>();
                if (damagable != null && damage != 0f) damagable.TakeDamage(damage, transform.forward, null, default);
                Rigidbody body = unit.data != null ? unit.data.mainRig : null;
                if (body != null) body.AddForce(transform.forward * force + Vector3.up * forceUp, ForceMode.Acceleration);
            }
            isStunned = true;
            yield return new WaitForSeconds(stunTime);
            isStunned = false;
        }
    }

    /// <summary>Slows the unit's bodies with drag that builds up per hit and wears off.</summary>
    public class Effect_IceArrow : UnitEffectBase
    {
        public float effectAmount = 1f;
        public float dragPerAmount = 1f;
        public float removeDragSpeed = 1f;
        public float currentAmount;
        private readonly Dictionary<Rigidbody, float> m_drag = new Dictionary<Rigidbody, float>();

        public override void DoEffect() => currentAmount += effectAmount;

        public override void Ping() => currentAmount += effectAmount;

        private void Update()
        {
            Unit unit = TargetUnit;
            if (unit == null) return;
            currentAmount = Mathf.Max(0f, currentAmount - removeDragSpeed * Time.deltaTime);
            foreach (Rigidbody body in unit.GetComponentsInChildren<Rigidbody>())
            {
                if (!m_drag.TryGetValue(body, out float authored)) m_drag[body] = authored = body.drag;
                body.drag = authored + currentAmount * dragPerAmount;
            }
        }
    }

    /// <summary>Adds EffectPrefab to the unit it sits under.</summary>
    public class AddObjectEffect : MonoBehaviour
    {
        public UnitEffectBase EffectPrefab;

        private void Start()
        {
            UnitEffectBase.AddEffect(GetComponentInParent<Unit>(), EffectPrefab);
        }
    }

    /// <summary>Grows the Explosion on its object along radiusCurve over its lifetime.</summary>
    public class ExplosionRadiusCurve : MonoBehaviour
    {
        public AnimationCurve radiusCurve;
        private float originalRadius;
        private Explosion m_explosion;
        private float m_time;

        private void Start()
        {
            m_explosion = GetComponent<Explosion>();
            if (m_explosion != null) originalRadius = m_explosion.radius;
        }

        private void Update()
        {
            if (m_explosion == null || radiusCurve == null) return;
            m_time += Time.deltaTime;
            m_explosion.radius = originalRadius * radiusCurve.Evaluate(m_time);
        }
    }

    /// <summary>A cloud above the battle; every interval a strike lands somewhere inside cloudRadius.</summary>
    public class StormCloud : MonoBehaviour
    {
        public float radius = 1f;
        public float interval = 1f;
        public float cloudRadius = 5f;
        public float stormHeight = 10f;
        public Vector3 lastStrike;
        private float m_counter;

        private void Update()
        {
            m_counter += Time.deltaTime;
            if (m_counter < interval) return;
            m_counter = 0f;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * cloudRadius;
            lastStrike = transform.position + new Vector3(offset.x, -stormHeight, offset.y);
            foreach (Collider collider in Physics.OverlapSphere(lastStrike, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody body = collider.attachedRigidbody;
                if (body != null) body.AddForce(Vector3.up, ForceMode.Acceleration);
            }
        }
    }
}

/// <summary>
/// A blast: damage and knockback to everything inside radius, once, when it starts.
/// </summary>
public class Explosion : MonoBehaviour
{
    public enum ForceDirection
    {
        Outward,
        Forward
    }

    public float radius = 2f;
    public float damage = 50f;
    public float percentDamage;
    public float force;
    public ForceDirection forceDirection;
    public float stopAttacksFor;
    public bool ignoreTeamMates;
    public bool onlyTeamMates;
    public DamageType damageType;
    private bool inited;

    private void Start()
    {
        inited = true;
        Explode();
    }

    public void Explode()
    {
        Unit own = GetComponentInParent<ProjectileHit>()?.ownUnit ?? GetComponentInParent<Unit>();
        HashSet<Damagable> done = new HashSet<Damagable>();
        foreach (Collider collider in Physics.OverlapSphere(transform.position, radius, ~0, QueryTriggerInteraction.Ignore))
        {
            Unit unit = collider.GetComponentInParent<Unit>();
            bool friendly = unit != null && own != null && unit.Team == own.Team;
            if (friendly && ignoreTeamMates || !friendly && onlyTeamMates) continue;
            Vector3 direction = forceDirection == ForceDirection.Forward ? transform.forward : (collider.transform.position - transform.position).normalized;
            Damagable target = collider.GetComponentInParent<Damagable>();
            if (target != null && done.Add(target))
            {
                if (damage != 0f) target.TakeDamage(damage, direction, own, damageType);
                if (percentDamage > 0f) target.TakeDamage((unit != null && unit.data != null ? unit.data.maxHealth : 0f) * percentDamage, direction, own, damageType);
                if (stopAttacksFor > 0f && unit != null)
                    foreach (Weapon weapon in unit.GetComponentsInChildren<Weapon>()) weapon.internalCounter = Mathf.Min(weapon.internalCounter, -stopAttacksFor);
            }
            Rigidbody body = collider.attachedRigidbody;
            if (body != null && force != 0f) body.AddForce(direction * force, ForceMode.Acceleration);
        }
    }
}

/// <summary>Damage over time: every effectTime seconds, for effectDuration cycles, per stack.</summary>
public class DamageOverTimeEffect : UnitEffectBase
{
    public float damagePerStack = 10f;
    public float effectTime = 1f;
    public float effectDuration = 5f;
    public float forcePerStack;
    public int stacks;
    private float m_cycles;

    public override void DoEffect()
    {
        stacks = 1;
        m_cycles = 0f;
        if (isActiveAndEnabled) StartCoroutine(Run());
    }

    public override void Ping()
    {
        stacks++;
        m_cycles = 0f;
    }

    private IEnumerator Run()
    {
        while (m_cycles < effectDuration)
        {
            yield return new WaitForSeconds(effectTime);
            m_cycles++;
            Unit unit = TargetUnit;
            if (unit == null) yield break;
            Damagable damagable = unit.GetComponentInChildren<Damagable>();
            if (damagable != null && damagePerStack != 0f) damagable.TakeDamage(damagePerStack * stacks, Vector3.up, null, default);
            Rigidbody body = unit.data != null ? unit.data.mainRig : null;
            if (body != null && forcePerStack != 0f) body.AddForce(Vector3.up * forcePerStack * stacks, ForceMode.Acceleration);
        }
    }
}

/// <summary>Makes the unit run from its target for seven seconds.</summary>
public class FearEffect : UnitEffectBase
{
    public float multiplier = 1f;
    public float force = 100f;
    private float m_counter;

    public override void Ping() => m_counter = 0f;

    private void Update()
    {
        m_counter += Time.deltaTime;
        if (m_counter > 7f)
        {
            enabled = false;
            return;
        }
        DataHandler data = TargetUnit?.data;
        Rigidbody body = data?.mainRig;
        Rigidbody threat = data?.targetData?.mainRig;
        if (body == null || threat == null) return;
        Vector3 away = body.position - threat.position;
        away.y = 0f;
        body.AddForce(away.normalized * force * multiplier, ForceMode.Acceleration);
    }
}

/// <summary>Marks a shot that acts on its target directly, such as a beam.</summary>
public class TargetableEffect : MonoBehaviour
{
}

/// <summary>Animates a LineRenderer: its width and, for a circle, its radius.</summary>
public class LineEffects : MonoBehaviour
{
    public enum LineType
    {
        Circle = 1
    }

    public LineType lineType;
    public float radius = 1f;
    public float inheritScaleFactor;
    public LineEffectInstance[] effects = new LineEffectInstance[0];
    private bool inited;
    private float startWidth;
    private float scaleMultiplier = 1f;
    private float m_time;
    private LineRenderer m_line;

    private void Start()
    {
        m_line = GetComponent<LineRenderer>();
        if (m_line == null) return;
        startWidth = m_line.widthMultiplier;
        scaleMultiplier = 1f - inheritScaleFactor + transform.lossyScale.x * inheritScaleFactor;
        inited = true;
    }

    private void Update()
    {
        if (!inited || m_line == null) return;
        m_time += Time.deltaTime;
        float width = startWidth * scaleMultiplier;
        float circle = radius * scaleMultiplier;
        foreach (LineEffectInstance effect in effects ?? new LineEffectInstance[0])
        {
            if (effect == null) continue;
            if (effect.curveType == LineEffectInstance.CurveType.Width) width *= effect.Evaluate(m_time);
            else if (effect.curveType == LineEffectInstance.CurveType.Radius) circle *= effect.Evaluate(m_time);
        }
        m_line.widthMultiplier = width;
        if (lineType != LineType.Circle || m_line.positionCount == 0) return;
        Vector3[] points = new Vector3[m_line.positionCount];
        for (int index = 0; index < points.Length; index++)
        {
            points[index] = Quaternion.Euler(0f, index * 360f / points.Length, 0f) * Vector3.forward * circle;
        }
        m_line.SetPositions(points);
    }
}

/// <summary>One curve of a LineEffects over time.</summary>
[Serializable]
public class LineEffectInstance
{
    public enum CurveType
    {
        Width,
        Radius
    }

    public CurveType curveType;
    public AnimationCurve curve;
    public float mainCurveMultiplier = 1f;

    public float Evaluate(float time) => (curve != null ? curve.Evaluate(time) : 1f) * mainCurveMultiplier;
}
