// Stand-in for the engine's GameObject, Component, Behaviour and MonoBehaviour, written from the mod's calls;
// not the engine's code. Components live on a GameObject; the frame loop (EngineLoop) calls their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] int m_Layer;

        public GameObject(string name) : this(name, true)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            if (components == null) return;
            foreach (Type type in components) AddComponent(type);
        }

        internal GameObject(string name, bool withTransform)
        {
            m_Name = name ?? "";
            if (withTransform) Lifecycle.Attach(this, new Transform());
        }

        public Transform transform => m_Transform;

        public int layer
        {
            get => m_Layer;
            // Any int is stored in this stub; Unity accepts only layers 0 to 31 and logs an error
            // for any other value, leaving the layer unchanged.
            set => m_Layer = value;
        }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform parent = m_Transform?.m_Parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object is silently ignored in this stub, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Lifecycle.Refresh(this);
        }

        // ----- Components -----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The GameObject has been destroyed.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: '" + componentType + "' is not a component type that can be added.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (m_Transform != null && m_Transform.GetType() == componentType) return m_Transform;
                return Lifecycle.ReplaceTransform(this, (Transform)Activator.CreateInstance(componentType, true));
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            Lifecycle.Attach(this, component);
            Lifecycle.Refresh(this, component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().FirstOrDefault();

        public Component GetComponentInChildren(Type type) => InChildren(false).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => InParents(includeInactive).OfType<T>().FirstOrDefault();

        public Component GetComponentInParent(Type type) => InParents(false).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInParent<T>(bool includeInactive) => InParents(includeInactive).OfType<T>().ToArray();

        // Depth first, this object first; inactive objects are skipped unless asked for.
        IEnumerable<Component> InChildren(bool includeInactive)
        {
            var result = new List<Component>();
            Collect(this, includeInactive, result);
            return result;
        }

        static void Collect(GameObject go, bool includeInactive, List<Component> result)
        {
            // Only the searched object and those below it count: a hierarchy that is being built
            // under an inactive parent still finds its own active parts.
            if (go.m_Destroyed || !includeInactive && !go.activeSelf) return;
            result.AddRange(go.m_Components.Where(c => !c.m_Destroyed));
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }

        IEnumerable<Component> InParents(bool includeInactive)
        {
            for (Transform t = m_Transform; !ReferenceEquals(t, null); t = t.m_Parent)
            {
                GameObject go = t.gameObject;
                // As for children, an object counts by its own active state: a list that is filled
                // under a hidden page still finds its own active scroll view.
                if (!includeInactive && !go.activeSelf) continue;
                foreach (Component c in go.m_Components.ToArray()) if (!c.m_Destroyed) yield return c;
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t);

        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!ReferenceEquals(m_GameObject, null)) Lifecycle.Refresh(m_GameObject, this);
            }
        }

        public bool isActiveAndEnabled =>
            m_Enabled && !m_Destroyed && !ReferenceEquals(m_GameObject, null) && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_OnEnableCalled;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal bool m_DestroyedCallbacksRun;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || ReferenceEquals(m_GameObject, null) || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.Start(this, routine, null);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) EngineLoop.Stop(routine);
        }

        public void StopAllCoroutines() => EngineLoop.StopAll(this);
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }
}
