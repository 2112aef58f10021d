// Stand-in for the engine's entity, maths, job and collection packages (Unity.Entities, Unity.Mathematics,
// Unity.Jobs, Unity.Collections), written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Jobs;
using UnityEngine;

namespace Unity.Entities
{
    public interface IComponentData
    {
    }

    public interface IBufferElementData
    {
    }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default(Entity);

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;

        public override bool Equals(object obj) => obj is Entity other && Equals(other);

        public override int GetHashCode() => Index * 397 ^ Version;

        public override string ToString() => "Entity(" + Index + ":" + Version + ")";

        public static bool operator ==(Entity a, Entity b) => a.Equals(b);

        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
    }

    /// <summary>A view on an entity's element list; writes go straight to the entity.</summary>
    public struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> m_items;

        internal DynamicBuffer(List<T> items)
        {
            m_items = items;
        }

        public int Length => m_items.Count;

        public T this[int index]
        {
            get => m_items[index];
            set => m_items[index] = value;
        }

        public void Add(T item) => m_items.Add(item);

        public void Clear() => m_items.Clear();
    }

    /// <summary>Keeps each entity's components and buffers, keyed by type.</summary>
    public class EntityManager
    {
        private readonly Dictionary<Entity, Dictionary<Type, object>> m_entities = new Dictionary<Entity, Dictionary<Type, object>>();
        private int m_nextIndex = 1;

        public bool IsCreated { get; private set; } = true;

        public Entity CreateEntity()
        {
            Entity entity = new Entity { Index = m_nextIndex++, Version = 1 };
            m_entities.Add(entity, new Dictionary<Type, object>());
            return entity;
        }

        /// <summary>
        /// The entity is only dropped from the table and its index is never handed out again. Unity
        /// recycles the index with a higher Version.
        /// </summary>
        public void DestroyEntity(Entity entity) => m_entities.Remove(entity);

        public bool Exists(Entity entity) => m_entities.ContainsKey(entity);

        public bool HasComponent<T>(Entity entity) => m_entities.TryGetValue(entity, out var components) && components.ContainsKey(typeof(T));

        public void AddComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Components(entity)[typeof(T)] = componentData;
        }

        public void RemoveComponent<T>(Entity entity) => Components(entity).Remove(typeof(T));

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData
        {
            if (!Components(entity).TryGetValue(typeof(T), out object value))
            {
                throw new ArgumentException(entity + " has no " + typeof(T).Name);
            }
            return (T)value;
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Dictionary<Type, object> components = Components(entity);
            if (!components.ContainsKey(typeof(T)))
            {
                throw new ArgumentException(entity + " has no " + typeof(T).Name);
            }
            components[typeof(T)] = componentData;
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            List<T> items = new List<T>();
            Components(entity)[typeof(T)] = items;
            return new DynamicBuffer<T>(items);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            if (!Components(entity).TryGetValue(typeof(T), out object value) || !(value is List<T> items))
            {
                throw new ArgumentException(entity + " has no buffer of " + typeof(T).Name);
            }
            return new DynamicBuffer<T>(items);
        }

        internal void Dispose()
        {
            m_entities.Clear();
            IsCreated = false;
        }

        private Dictionary<Type, object> Components(Entity entity)
        {
            if (!m_entities.TryGetValue(entity, out var components))
            {
                throw new ArgumentException(entity + " does not exist");
            }
            return components;
        }
    }

    /// <summary>A set of managers (the entity manager and the systems); Update runs the systems in creation order.</summary>
    public class World : IDisposable
    {
        private readonly List<object> m_managers = new List<object>();

        public World(string name)
        {
            Name = name;
            m_managers.Add(new EntityManager());
        }

        public static World Active { get; set; }

        public string Name { get; }

        public bool IsCreated { get; private set; } = true;

        public EntityManager EntityManager => GetExistingManager<EntityManager>();

        public T GetExistingManager<T>() where T : class => m_managers.OfType<T>().FirstOrDefault();

        public T GetOrCreateManager<T>() where T : class, new()
        {
            T existing = GetExistingManager<T>();
            if (existing != null)
            {
                return existing;
            }
            T created = new T();
            m_managers.Add(created);
            (created as ComponentSystemBase)?.Create(this);
            return created;
        }

        public void Update()
        {
            foreach (ComponentSystemBase system in m_managers.OfType<ComponentSystemBase>().ToArray())
            {
                system.Update();
            }
        }

        public void Dispose()
        {
            foreach (ComponentSystemBase system in m_managers.OfType<ComponentSystemBase>().ToArray())
            {
                system.Destroy();
            }
            EntityManager?.Dispose();
            m_managers.Clear();
            IsCreated = false;
            if (Active == this)
            {
                Active = null;
            }
        }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; private set; }

        public EntityManager EntityManager => World?.EntityManager;

        public bool Enabled { get; set; } = true;

        public abstract void Update();

        protected virtual void OnCreateManager()
        {
        }

        protected virtual void OnDestroyManager()
        {
        }

        internal void Create(World world)
        {
            World = world;
            OnCreateManager();
        }

        internal void Destroy()
        {
            OnDestroyManager();
        }
    }

    public abstract class ComponentSystem : ComponentSystemBase
    {
        public override void Update()
        {
            // The stub runs OnUpdate whenever the system is enabled. Unity's ComponentSystem also
            // skips the update when none of the system's entity queries match anything.
            if (Enabled)
            {
                OnUpdate();
            }
        }

        protected abstract void OnUpdate();
    }

    /// <summary>Jobs run on the calling thread, so the handle each update returns is already complete.</summary>
    public abstract class JobComponentSystem : ComponentSystemBase
    {
        public override void Update()
        {
            if (Enabled)
            {
                OnUpdate(default(JobHandle)).Complete();
            }
        }

        protected abstract JobHandle OnUpdate(JobHandle inputDeps);
    }

    /// <summary>
    /// Ties a GameObject to an entity of the active world; the entity is created the first time it is
    /// asked for and destroyed when the component is disabled.
    /// </summary>
    public class GameObjectEntity : MonoBehaviour
    {
        private EntityManager m_entityManager;
        private Entity m_entity;

        public EntityManager EntityManager
        {
            get
            {
                Attach();
                return m_entityManager;
            }
        }

        public Entity Entity
        {
            get
            {
                Attach();
                return m_entity;
            }
        }

        private void OnEnable()
        {
            Attach();
        }

        private void OnDisable()
        {
            if (m_entityManager != null && m_entityManager.IsCreated)
            {
                m_entityManager.DestroyEntity(m_entity);
            }
            m_entityManager = null;
            m_entity = Entity.Null;
        }

        private void Attach()
        {
            if (m_entityManager != null && m_entityManager.IsCreated || !isActiveAndEnabled)
            {
                return;
            }
            World world = World.Active;
            if (world == null || !world.IsCreated)
            {
                return;
            }
            m_entityManager = world.EntityManager;
            // The entity made here carries no components. Unity's GameObjectEntity adds the
            // GameObject's components to the entity it creates.
            m_entity = m_entityManager.CreateEntity();
        }
    }
}

namespace Unity.Mathematics
{
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;

        public override bool Equals(object obj) => obj is float3 other && Equals(other);

        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;

        public override string ToString() => "float3(" + x + "f, " + y + "f, " + z + "f)";

        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static implicit operator Vector3(float3 value) => new Vector3(value.x, value.y, value.z);

        public static implicit operator float3(Vector3 value) => new float3(value.x, value.y, value.z);
    }

    public static class math
    {
        public static float length(float3 value) => (float)Math.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z);
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        /// <summary>Jobs here run on the scheduling thread, so there is nothing left to wait for.</summary>
        public void Complete()
        {
        }
    }
}

namespace Unity.Collections
{
    // The mod imports this namespace without naming a type from it; a namespace exists only through its types.
    public static class CollectionsNamespace { }
}
