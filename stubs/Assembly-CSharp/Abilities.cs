// Stand-in for the game's special-ability classes (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS
{
    /// <summary>A special ability (combat move) item; its entry, name and tags are the item's.</summary>
    public class SpecialAbility : CharacterItem
    {
    }

    /// <summary>
    /// Summons units beside its root unit: unitBlueprint, or rangedUnitBlueprint when the root
    /// fights at range and switchIfRanged is set.
    /// </summary>
    public class UnitSpawner : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public UnitBlueprint rangedUnitBlueprint;
        public bool switchIfRanged;
        public bool useRootWeapon;
        public bool spawnWithRootScaleAndMass;
        public GameObject poofEffect;
        public int amountToSpawn = 1;
        public float spawnDelay;
        public float unitInvincibleFor;
        public bool addRemoveAfterSecons;
        public float time = 10f;
        private Unit rootUnit;
        private bool isHumanoid;

        private void Start()
        {
            FindRoot();
        }

        private void FindRoot()
        {
            if (rootUnit == null) rootUnit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
            isHumanoid = rootUnit != null && rootUnit.GetComponentInChildren<HoldingHandler>() != null;
        }

        /// <summary>Spawns amountToSpawn units now, on the root unit's team.</summary>
        public void Spawn()
        {
            FindRoot();
            bool ranged = rootUnit != null && rootUnit.GetComponentInChildren<RangeWeapon>() != null;
            UnitBlueprint blueprint = switchIfRanged && ranged && rangedUnitBlueprint != null ? rangedUnitBlueprint : unitBlueprint;
            if (blueprint == null) return;
            Team team = rootUnit != null ? rootUnit.Team : default;
            for (int index = 0; index < Math.Max(1, amountToSpawn); index++)
            {
                Vector3 position = transform.position + transform.right * index;
                blueprint.Spawn(position, transform.rotation, team, out Unit unit);
                if (poofEffect != null) Object.Instantiate(poofEffect, position, Quaternion.identity);
                if (unit == null) continue;
                if (spawnWithRootScaleAndMass && rootUnit != null) unit.transform.localScale = rootUnit.transform.localScale;
                if (unitInvincibleFor > 0f) unit.gameObject.AddComponent<UnitDontTakeDamageForSeconds>().seconds = unitInvincibleFor;
                if (addRemoveAfterSecons) Object.Destroy(unit.gameObject, time);
            }
        }
    }

    /// <summary>Whether the unit can act at all: false once it is dead.</summary>
    public class CanDoUnitEvents : MonoBehaviour
    {
        public bool canDoStuff = true;
        private Unit m_unit;

        private void Start()
        {
            m_unit = GetComponentInParent<Unit>() ?? transform.root.GetComponent<Unit>();
        }

        private void Update()
        {
            if (m_unit != null) canDoStuff = m_unit.data == null || !m_unit.data.Dead;
        }
    }
}

/// <summary>
/// Teleports its unit next to an enemy: one second after it starts (when automatic), the poof
/// plays and, moveDelay seconds later, the unit moves.
/// </summary>
public class AssassinPoofEffect : MonoBehaviour
{
    public enum UnitTarget
    {
        Closest,
        Furthest
    }

    public bool automatic = true;
    public UnityEngine.Events.UnityEvent poofEvent = new UnityEngine.Events.UnityEvent();
    public float moveDelay = 0.1f;
    public float distanceFromUnit = 2f;
    public float distanceAboveUnit;
    public UnitTarget unitTarget = UnitTarget.Furthest;
    public bool useRandom;
    private float m_counter;
    private bool m_done;
    private Unit m_unit;

    private void Start()
    {
        m_unit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
    }

    private void Update()
    {
        if (!automatic || m_done) return;
        m_counter += Time.deltaTime;
        if (m_counter > 1f) DoThePoof();
    }

    public void DoThePoof()
    {
        m_done = true;
        poofEvent?.Invoke();
        if (isActiveAndEnabled) StartCoroutine(Move());
    }

    private IEnumerator Move()
    {
        yield return new WaitForSeconds(moveDelay);
        if (m_unit == null) yield break;
        Unit target = PickTarget();
        if (target == null) yield break;
        Vector3 away = target.transform.position - m_unit.transform.position;
        away.y = 0f;
        Vector3 destination = target.transform.position + away.normalized * distanceFromUnit + Vector3.up * distanceAboveUnit;
        Vector3 delta = destination - m_unit.transform.position;
        m_unit.transform.position += delta;
    }

    private Unit PickTarget()
    {
        List<Unit> enemies = new List<Unit>();
        foreach (Unit unit in Object.FindObjectsOfType<Unit>())
            if (unit != m_unit && unit.Team != m_unit.Team && (unit.data == null || !unit.data.Dead)) enemies.Add(unit);
        if (enemies.Count == 0) return null;
        enemies.Sort((a, b) => Vector3.Distance(a.transform.position, m_unit.transform.position)
            .CompareTo(Vector3.Distance(b.transform.position, m_unit.transform.position)));
        if (unitTarget == UnitTarget.Furthest) enemies.Reverse();
        int pool = Math.Min(3, enemies.Count);
        return useRandom ? enemies[Math.Min(pool - 1, (int)(UnityEngine.Random.value * pool))] : enemies[0];
    }
}

/// <summary>
/// Two arms that grab weak enemies in reach and damage them every physics tick while held.
/// </summary>
public class ReaperWings : MonoBehaviour
{
    private readonly float[] m_armCounters = new float[2];
    private readonly Unit[] m_held = new Unit[2];
    private Unit m_unit;

    private void Start()
    {
        m_unit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
    }

    private void Update()
    {
        for (int arm = 0; arm < m_armCounters.Length; arm++) m_armCounters[arm] += Time.deltaTime;
        CheckAttack();
    }

    private void FixedUpdate()
    {
        Hold();
    }

    /// <summary>An idle arm whose recharge is over grabs an enemy in reach whose health is low enough.</summary>
    public void CheckAttack()
    {
        if (m_unit == null) return;
        for (int arm = 0; arm < m_held.Length; arm++)
        {
            if (m_held[arm] != null || m_armCounters[arm] < 10f) continue;
            foreach (Unit unit in Object.FindObjectsOfType<Unit>())
            {
                if (unit == m_unit || unit.Team == m_unit.Team || unit.data == null || unit.data.Dead) continue;
                if (Array.IndexOf(m_held, unit) >= 0) continue;
                if (Vector3.Distance(unit.transform.position, transform.position) > 5f || unit.data.maxHealth > 250f) continue;
                m_held[arm] = unit;
                m_armCounters[arm] = 0f;
                break;
            }
        }
    }

    /// <summary>Each arm damages the living unit it holds and lets go of dead ones.</summary>
    public void Hold()
    {
        for (int arm = 0; arm < m_held.Length; arm++)
        {
            Unit held = m_held[arm];
            if (held == null) continue;
            if (held.data == null || held.data.Dead)
            {
                m_held[arm] = null;
                continue;
            }
            Damagable damagable = held.GetComponentInChildren<Damagable>();
            if (damagable != null) damagable.TakeDamage(1000f, Vector3.up, m_unit, default);
        }
    }
}

/// <summary>Lifts the unit's main body into the air along flightCurve.</summary>
public class Wings : MonoBehaviour
{
    public float flightForce = 100f;
    public float heightVariance;
    public float variationSpeed = 1f;
    public float rotationTorque;
    public AnimationCurve flightCurve;
    private float m_offset;
    private Unit m_unit;

    private void Start()
    {
        m_unit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
        m_offset = UnityEngine.Random.Range(-heightVariance, heightVariance);
    }

    private void FixedUpdate()
    {
        Rigidbody body = m_unit != null && m_unit.data != null ? m_unit.data.mainRig : null;
        if (body == null) return;
        float lift = flightCurve != null && flightCurve.length > 0 ? flightCurve.Evaluate(Time.time * variationSpeed) + m_offset : 1f;
        body.AddForce(Vector3.up * flightForce * lift, ForceMode.Acceleration);
    }
}

/// <summary>
/// Hovering copies of sourceSword that follow the unit and are thrown at its target every
/// attackRate seconds; each thrown sword is replaced.
/// </summary>
public class SpookySwords : MonoBehaviour
{
    private const int SwordCount = 3;

    public GameObject sourceSword;
    public float followSpeed = 5f;
    public float throwSpeed = 20f;
    public float attackRate = 2f;
    private readonly List<GameObject> m_swords = new List<GameObject>();
    private float m_counter;
    private Unit m_unit;

    private void Start()
    {
        m_unit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
        for (int index = 0; index < SwordCount; index++) CreateNewSword();
    }

    private void CreateNewSword()
    {
        if (sourceSword == null) return;
        GameObject sword = Object.Instantiate<GameObject>(sourceSword, transform.position, transform.rotation);
        sword.SetActive(true);
        m_swords.Add(sword);
    }

    private void Update()
    {
        m_swords.RemoveAll(sword => sword == null);
        for (int index = 0; index < m_swords.Count; index++)
        {
            Vector3 place = transform.position + Quaternion.Euler(0f, index * 360f / SwordCount, 0f) * Vector3.forward + Vector3.up;
            m_swords[index].transform.position = Vector3.Lerp(m_swords[index].transform.position, place, Mathf.Clamp01(followSpeed * Time.deltaTime));
        }
        m_counter += Time.deltaTime;
        Rigidbody target = m_unit != null && m_unit.data != null && m_unit.data.targetData != null ? m_unit.data.targetData.mainRig : null;
        if (m_counter < attackRate || target == null || m_swords.Count == 0) return;
        m_counter = 0f;
        GameObject thrown = m_swords[0];
        m_swords.RemoveAt(0);
        Vector3 direction = (target.position - thrown.transform.position).normalized;
        thrown.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        Rigidbody body = thrown.GetComponent<Rigidbody>();
        if (body != null) body.velocity = direction * throwSpeed;
        CreateNewSword();
    }
}

/// <summary>Gives the unit's melee weapons a chance to copy themselves when they hit.</summary>
public class AddMeleeCopy : MonoBehaviour
{
    public float triggerChance = 0.2f;

    private void Start()
    {
        Unit unit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
        if (unit == null) return;
        foreach (MeleeWeapon weapon in unit.GetComponentsInChildren<MeleeWeapon>()) AddCopyAbilityToWeapon(weapon);
    }

    public void AddCopyAbilityToWeapon(Weapon weapon)
    {
        if (weapon == null) return;
        MeleeWeaponCopySelf copy = weapon.gameObject.AddComponent<MeleeWeaponCopySelf>();
        copy.triggerChance = triggerChance;
    }
}

/// <summary>
/// Spawns numberToSpawn copies of objectToSpawn, timeBetweenSpawns apart, around itself or at
/// enemies within maxRange.
/// </summary>
public class SpawnObject : MonoBehaviour
{
    public GameObject objectToSpawn;
    public int numberToSpawn = 1;
    public float spread;
    public float timeBetweenSpawns;
    public bool waitBeforeFirstSpawn;
    public bool spawnIfUnitDead;
    public float maxRange;

    public void Spawn()
    {
        if (isActiveAndEnabled) StartCoroutine(SpawnUnit());
    }

    private IEnumerator SpawnUnit()
    {
        Unit unit = transform.root.GetComponent<Unit>() ?? GetComponentInParent<Unit>();
        for (int index = 0; index < numberToSpawn; index++)
        {
            if (index > 0 || waitBeforeFirstSpawn) yield return new WaitForSeconds(timeBetweenSpawns);
            if (objectToSpawn == null) yield break;
            if (!spawnIfUnitDead && unit != null && unit.data != null && unit.data.Dead) yield break;
            Vector3 position = Target(unit, index) ?? transform.position;
            Vector2 offset = UnityEngine.Random.insideUnitCircle * spread;
            GameObject spawned = Object.Instantiate<GameObject>(objectToSpawn, position + new Vector3(offset.x, 0f, offset.y), transform.rotation);
            spawned.SetActive(true);
        }
    }

    private Vector3? Target(Unit unit, int index)
    {
        if (maxRange <= 0f || unit == null) return null;
        List<Unit> inRange = new List<Unit>();
        foreach (Unit other in Object.FindObjectsOfType<Unit>())
            if (other.Team != unit.Team && (other.data == null || !other.data.Dead) && Vector3.Distance(other.transform.position, transform.position) <= maxRange)
                inRange.Add(other);
        return inRange.Count > 0 ? inRange[index % inRange.Count].transform.position : (Vector3?)null;
    }
}
