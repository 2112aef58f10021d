// Stand-in for the game's unit AI: the unit's entity bridge, its components and the systems that read them
// (Assembly-CSharp), written from the mod's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Pathfinding;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Landfall.TABS.AI
{
    /// <summary>
    /// The unit's side of the AI: it puts the unit's data on an entity of the active world and turns
    /// the systems' movement and attack decisions into input on the unit.
    /// </summary>
    public class UnitAPI : MonoBehaviour
    {
        public bool IsPossessed;
        public bool IsRemotelyControlled;
        private Unit m_unit;
        private float m_turnSpeed = 100f;
        private GameObjectEntity m_entity;
        private float m_movementSpeed;
        private TargetData m_attackTarget;
        private bool m_attacking;

        public bool Active { get; private set; }

        public ITargetingComponent CurrentTargetingType { get; private set; }

        public bool IsRangedUnit => Hands().Exists(weapon => weapon is RangeWeapon);

        private Unit Unit => m_unit != null ? m_unit : m_unit = GetComponent<Unit>();

        /// <summary>Creates the unit's entity with its target, range, movement, targeting and path data.</summary>
        public void InitializeECSUnit()
        {
            Unit unit = Unit;
            if (unit == null)
            {
                return;
            }
            World world = World.Active;
            if (world == null || !world.IsCreated)
            {
                world = World.Active = new World("Default World");
            }
            m_entity = GetComponent<GameObjectEntity>() ?? gameObject.AddComponent<GameObjectEntity>();
            EntityManager manager = m_entity.EntityManager;
            Entity entity = m_entity.Entity;
            if (manager == null || !manager.Exists(entity))
            {
                return;
            }
            if (unit.unitBlueprint != null)
            {
                m_turnSpeed = unit.unitBlueprint.turnSpeed;
            }
            manager.AddComponentData(entity, TargetData.Null);
            manager.AddComponentData(entity, new HasTargetTag { Target = Entity.Null });
            manager.AddComponentData(entity, new Range { AttackRange = GetAttackRange(), PreferredRange = GetPrefferedRange() });
            if (unit.unitBlueprint != null && unit.unitBlueprint.MovementComponents != null)
            {
                foreach (IMovementComponent movement in unit.unitBlueprint.MovementComponents)
                {
                    AddBoxed(manager, entity, movement);
                }
            }
            CurrentTargetingType = unit.unitBlueprint != null && unit.unitBlueprint.TargetingComponent != null
                ? unit.unitBlueprint.TargetingComponent
                : new EnemyLeastWeightTargeting();
            AddBoxed(manager, entity, CurrentTargetingType);
            manager.AddBuffer<PathPoint>(entity);
            manager.AddComponentData(entity, new CurrentWaypoint());
            manager.AddComponentData(entity, new PathDistance());
            world.GetOrCreateManager<TeamSystem>().AddUnit(entity, unit);
            Active = true;
        }

        /// <summary>Copies the unit's attack and preferred distances into the entity's Range.</summary>
        public void UpdateECSValues()
        {
            if (m_entity == null || m_entity.EntityManager == null || !m_entity.EntityManager.Exists(m_entity.Entity))
            {
                return;
            }
            m_entity.EntityManager.SetComponentData(m_entity.Entity,
                new Range { AttackRange = GetAttackRange(), PreferredRange = GetPrefferedRange() });
        }

        public void SetTargetingType(ITargetingComponent targetingComponent)
        {
            if (targetingComponent == null)
            {
                return;
            }
            if (m_entity != null && m_entity.EntityManager != null && m_entity.EntityManager.Exists(m_entity.Entity))
            {
                if (CurrentTargetingType != null)
                {
                    RemoveBoxed(m_entity.EntityManager, m_entity.Entity, CurrentTargetingType);
                }
                AddBoxed(m_entity.EntityManager, m_entity.Entity, targetingComponent);
            }
            CurrentTargetingType = targetingComponent;
        }

        public float GetAttackRange() => Unit != null ? Unit.m_AttackDistance : 0f;

        public float GetPrefferedRange() => Unit != null ? Unit.m_PreferedDistance : 0f;

        public Vector3 GetGroundPosition()
        {
            DataHandler data = Unit != null ? Unit.data : null;
            return data != null && data.mainRig != null
                ? data.mainRig.position + Vector3.down * data.distanceToGround
                : transform.position;
        }

        /// <summary>Where the unit will stand one physics step from now at its current velocity.</summary>
        public Vector3 GetPredictedPosition()
        {
            DataHandler data = Unit != null ? Unit.data : null;
            return GetGroundPosition() + (data != null ? data.currentVelocity * Time.fixedDeltaTime : Vector3.zero);
        }

        public Vector3 GetRightWeaponPosition()
        {
            Unit unit = Unit;
            if (unit != null && unit.WeaponHandler != null && unit.WeaponHandler.rightWeapon != null)
            {
                return unit.WeaponHandler.rightWeapon.transform.position;
            }
            if (unit != null && unit.data != null && unit.data.rightHand != null)
            {
                return unit.data.rightHand.position;
            }
            return transform.position;
        }

        /// <summary>Moves the unit forward along its facing at the given speed (negative backs away).</summary>
        public void SetMovementSpeed(float movementSpeed, bool forceSet = false)
        {
            m_movementSpeed = movementSpeed;
            if (Unit != null && Unit.Input != null)
            {
                Unit.Input.inputDirection = new Vector3(0f, 0f, movementSpeed);
            }
        }

        /// <summary>
        /// Turns the unit's facing toward the direction, by the blueprint's turn speed times the unit's
        /// turn multiplier in degrees per second, or at once when forced.
        /// </summary>
        public void SetLookDirection(Vector3 localDirection, bool forceSet = false)
        {
            Unit unit = Unit;
            if (unit == null || unit.Input == null || unit.Input.Direction == null)
            {
                return;
            }
            localDirection.y = 0f;
            if (localDirection.sqrMagnitude < 0.0001f)
            {
                return;
            }
            Quaternion wanted = Quaternion.LookRotation(localDirection, Vector3.up);
            if (forceSet)
            {
                unit.Input.SetRotation(wanted);
                return;
            }
            float maxDegrees = m_turnSpeed * unit.turnSpeedMultiplier * Time.deltaTime;
            unit.Input.SetRotation(Quaternion.RotateTowards(unit.Input.Direction.rotation, wanted, maxDegrees));
        }

        /// <summary>Takes the systems' target data into the unit's data and starts or stops attacking.</summary>
        public void SetAttackTarget(TargetData targetData, bool startAttack)
        {
            m_attackTarget = targetData;
            m_attacking = startAttack;
            DataHandler data = Unit != null ? Unit.data : null;
            if (data != null)
            {
                data.distanceToTarget = targetData.DistanceToTarget;
                data.inRange = targetData.TargetInAttackRange == 1;
            }
        }

        private List<Weapon> Hands()
        {
            List<Weapon> hands = new List<Weapon>();
            WeaponHandler handler = Unit != null ? Unit.WeaponHandler : null;
            if (handler != null)
            {
                if (handler.rightWeapon != null)
                {
                    hands.Add(handler.rightWeapon);
                }
                if (handler.leftWeapon != null)
                {
                    hands.Add(handler.leftWeapon);
                }
            }
            return hands;
        }

        private static void AddBoxed(EntityManager manager, Entity entity, object component)
        {
            if (component == null || !component.GetType().IsValueType)
            {
                return;
            }
            MethodInfo add = typeof(EntityManager).GetMethod(nameof(EntityManager.AddComponentData)).MakeGenericMethod(component.GetType());
            add.Invoke(manager, new[] { entity, component });
        }

        private static void RemoveBoxed(EntityManager manager, Entity entity, object component)
        {
            MethodInfo remove = typeof(EntityManager).GetMethod(nameof(EntityManager.RemoveComponent)).MakeGenericMethod(component.GetType());
            remove.Invoke(manager, new object[] { entity });
        }
    }
}

namespace Landfall.TABS.AI.Components
{
    public struct TargetData : IComponentData
    {
        public float DistanceToTarget;
        public int TargetInAttackRange;
        public int TargetInPreferredRange;

        /// <summary>No target: infinitely far and out of every range.</summary>
        public static TargetData Null => new TargetData { DistanceToTarget = float.PositiveInfinity };
    }

    public struct Range : IComponentData
    {
        public float AttackRange;
        public float PreferredRange;
    }
}

namespace Landfall.TABS.AI.Components.Tags
{
    public struct HasTargetTag : IComponentData
    {
        public Entity Target;
    }

    public interface ITargetingComponent : IComponentData
    {
    }

    public struct EnemyLeastWeightTargeting : ITargetingComponent
    {
    }

    public struct FriendlyLeastHealthTargeting : ITargetingComponent
    {
    }

    public struct FindNearestFriendTargeting : ITargetingComponent
    {
        public bool PrioritizeMount;
    }

    public struct FriendlyHighestPriceTargeting : ITargetingComponent
    {
    }
}

namespace Landfall.TABS.AI.Components.Modifiers
{
    public interface IMovementComponent : IComponentData
    {
    }

    public struct KeepPreferredDistance : IMovementComponent
    {
    }

    public struct KeepRangedDistance : IMovementComponent
    {
        public float WaitingDistance;
    }

    public struct FleeDistance : IMovementComponent
    {
        public float Value;
    }

    public struct NeverStopRunning : IMovementComponent
    {
    }
}

namespace Landfall.TABS.AI.Components.Pathfinding
{
    public struct PathPoint : IBufferElementData
    {
        public float3 Value;
    }

    public struct CurrentWaypoint : IComponentData
    {
        public int Value;
    }

    public struct PathDistance : IComponentData
    {
        public float Distance;
    }
}
