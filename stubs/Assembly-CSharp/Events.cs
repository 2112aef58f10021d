// Stand-in for the game's event components (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Runs delayedEvent delay (plus up to randomDelay) seconds after it starts.</summary>
public class DelayEvent : MonoBehaviour
{
    public float delay = 1f;
    public float randomDelay;
    public UnityEvent delayedEvent = new UnityEvent();
    private float originalDelay;

    private void Awake()
    {
        originalDelay = delay;
    }

    private void Start()
    {
        Go();
    }

    public void Go()
    {
        if (isActiveAndEnabled) StartCoroutine(Delayed());
    }

    private IEnumerator Delayed()
    {
        float wait = delay + UnityEngine.Random.Range(0f, randomDelay);
        if (wait > 0f) yield return new WaitForSeconds(wait);
        delayedEvent?.Invoke();
    }
}

/// <summary>
/// Checks each of its events every frame; an event whose conditions all hold runs after its
/// delay and pauses the unit's weapons.
/// </summary>
public class ConditionalEvent : MonoBehaviour
{
    public bool controllableByPlayer = true;
    public bool isStunnable = true;
    public ConditionalEventInstance[] events = new ConditionalEventInstance[0];
    private Unit m_unit;

    private void Start()
    {
        m_unit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
        foreach (ConditionalEventInstance instance in events ?? new ConditionalEventInstance[0])
            foreach (EventCondition condition in instance?.conditions ?? new EventCondition[0])
                condition?.Begin();
    }

    private void Update()
    {
        if (m_unit != null && m_unit.data != null && m_unit.data.Dead) return;
        foreach (ConditionalEventInstance instance in events ?? new ConditionalEventInstance[0])
        {
            if (instance == null || instance.running) continue;
            bool ready = true;
            foreach (EventCondition condition in instance.conditions ?? new EventCondition[0])
                if (condition != null && !condition.Check(m_unit, Time.deltaTime)) ready = false;
            if (ready) StartCoroutine(Run(instance));
        }
    }

    private IEnumerator Run(ConditionalEventInstance instance)
    {
        instance.running = true;
        if (instance.delay > 0f) yield return new WaitForSeconds(instance.delay);
        instance.turnOnEvent?.Invoke();
        if (instance.stopWeaponAttacksFor > 0f && m_unit != null)
            foreach (Weapon weapon in m_unit.GetComponentsInChildren<Weapon>())
                weapon.internalCounter = Mathf.Min(weapon.internalCounter, -instance.stopWeaponAttacksFor);
        foreach (EventCondition condition in instance.conditions ?? new EventCondition[0]) condition?.Used();
        instance.running = false;
    }
}

/// <summary>One event of a ConditionalEvent with the conditions it waits for.</summary>
[Serializable]
public class ConditionalEventInstance
{
    public float delay;
    public float stopWeaponAttacksFor;
    public EventCondition[] conditions = new EventCondition[0];
    public UnityEvent turnOnEvent = new UnityEvent();
    [NonSerialized] public bool running;
}

/// <summary>One test a ConditionalEvent waits for, against value.</summary>
[Serializable]
public class EventCondition
{
    public enum ConditionType
    {
        AbilityCooldown,
        DistanceToTarget,
        AngleToTarget,
        TargetHealthAmountBelow,
        HealthOfAbilityUnitBelow,
        AmountOfDamageDealthBelow,
        Chance,
        ChancePerSecond
    }

    public enum ValueType
    {
        Percentage = 1
    }

    public enum RangeType
    {
        AddWeaponRange = 1
    }

    public ConditionType conditionType;
    public ValueType valueType;
    public RangeType rangeType;
    public float value;
    public float extraRandomCooldown;
    public bool startOnCD;
    [NonSerialized] private float m_counter;
    [NonSerialized] private float m_cooldown;

    /// <summary>Starts the cooldown, full or empty as startOnCD says.</summary>
    public void Begin()
    {
        m_cooldown = value + UnityEngine.Random.Range(0f, extraRandomCooldown);
        m_counter = startOnCD ? 0f : m_cooldown;
    }

    /// <summary>The event ran: cooldowns start over.</summary>
    public void Used()
    {
        m_counter = 0f;
        m_cooldown = value + UnityEngine.Random.Range(0f, extraRandomCooldown);
    }

    public bool Check(Unit unit, float deltaTime)
    {
        DataHandler own = unit != null ? unit.data : null;
        DataHandler target = own != null ? own.targetData : null;
        switch (conditionType)
        {
            case ConditionType.AbilityCooldown:
                m_counter += deltaTime;
                return m_counter >= m_cooldown;
            case ConditionType.DistanceToTarget:
                if (own?.mainRig == null || target?.mainRig == null) return false;
                float range = value;
                if (rangeType == RangeType.AddWeaponRange)
                {
                    Weapon weapon = unit.GetComponentInChildren<Weapon>();
                    if (weapon != null) range += weapon.maxRange;
                }
                return Vector3.Distance(own.mainRig.position, target.mainRig.position) <= range;
            case ConditionType.AngleToTarget:
                if (own?.mainRig == null || target?.mainRig == null) return false;
                Vector3 toward = target.mainRig.position - own.mainRig.position;
                if (toward.sqrMagnitude < 0.000001f) return true;
                return Quaternion.Angle(Quaternion.LookRotation(own.mainRig.transform.forward, Vector3.up), Quaternion.LookRotation(toward, Vector3.up)) <= value;
            case ConditionType.TargetHealthAmountBelow:
                return target != null && Below(target);
            case ConditionType.HealthOfAbilityUnitBelow:
                return own != null && own.maxHealth > 0f && own.health / own.maxHealth <= value;
            case ConditionType.AmountOfDamageDealthBelow:
                return true;
            case ConditionType.Chance:
                return UnityEngine.Random.value < value;
            case ConditionType.ChancePerSecond:
                return UnityEngine.Random.value < value * deltaTime;
            default:
                return false;
        }
    }

    private bool Below(DataHandler data) => valueType == ValueType.Percentage
        ? data.maxHealth > 0f && data.health / data.maxHealth < value
        : data.health < value;
}

/// <summary>Runs countEvent every seconds (or a random time between randomMin and randomMax), unless it fails.</summary>
public class CountEvent : MonoBehaviour
{
    public float seconds = 1f;
    public bool useRandom;
    public float randomMin = 1f;
    public float randomMax = 2f;
    public float failChance;
    public UnityEvent countEvent = new UnityEvent();
    private float m_counter;
    private float m_next;

    private void Start()
    {
        m_next = Next();
    }

    private float Next() => useRandom ? UnityEngine.Random.Range(randomMin, randomMax) : seconds;

    private void Update()
    {
        m_counter += Time.deltaTime;
        if (m_counter < m_next) return;
        m_counter = 0f;
        m_next = Next();
        if (UnityEngine.Random.value >= failChance) countEvent?.Invoke();
    }
}
