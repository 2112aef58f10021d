// Stand-in for the engine's component life cycle (Awake, OnEnable, OnDisable, OnDestroy and the hierarchy
// bookkeeping behind them), written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        // The most derived parameterless instance method of that name, public or not, as the engine finds messages.
        internal static MethodInfo Message(Type type, string name)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                s_Messages[(type, name)] = found;
                return found;
            }
        }

        /// <summary>Calls the message if the object has it; an exception is logged, not thrown.</summary>
        internal static object Invoke(Object target, string name)
        {
            MethodInfo method = Message(target.GetType(), name);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return null;
        }

        internal static void Attach(GameObject go, Component component)
        {
            component.m_GameObject = go;
            if (component is Transform t)
            {
                go.m_Transform = t;
                go.m_Components.Insert(0, t);
            }
            else go.m_Components.Add(component);
            if (component is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        internal static Transform ReplaceTransform(GameObject go, Transform replacement)
        {
            Transform old = go.m_Transform;
            replacement.m_GameObject = go;
            if (!ReferenceEquals(old, null))
            {
                replacement.localPosition = old.localPosition;
                replacement.localRotation = old.localRotation;
                replacement.localScale = old.localScale;
                replacement.m_Parent = old.m_Parent;
                if (!ReferenceEquals(old.m_Parent, null))
                {
                    List<Transform> siblings = old.m_Parent.m_Children;
                    siblings[siblings.IndexOf(old)] = replacement;
                }
                foreach (Transform child in old.m_Children)
                {
                    child.m_Parent = replacement;
                    replacement.m_Children.Add(child);
                }
                old.m_Children.Clear();
                old.m_Parent = null;
                go.m_Components.Remove(old);
                old.m_Destroyed = true;
                Object.s_Live.Remove(old.m_InstanceID);
            }
            go.m_Transform = replacement;
            go.m_Components.Insert(0, replacement);
            return replacement;
        }

        /// <summary>Moves the transform under a new parent (or to the root) without changing its local values.</summary>
        internal static void Reparent(Transform t, Transform parent, int index)
        {
            Transform old = t.m_Parent;
            old?.m_Children.Remove(t);
            // Only OnTransformChildrenChanged is sent on a parent change in this stub; Unity also
            // sends OnTransformParentChanged to the moved object's behaviours.
            t.m_Parent = parent;
            ChildrenChanged(old);
            if (ReferenceEquals(parent, null)) return;
            if (index < 0 || index > parent.m_Children.Count) parent.m_Children.Add(t);
            else parent.m_Children.Insert(index, t);
            ChildrenChanged(parent);
        }

        /// <summary>Sends OnTransformChildrenChanged to the enabled behaviours of a parent whose children were added, removed or reordered.</summary>
        internal static void ChildrenChanged(Transform parent)
        {
            if (ReferenceEquals(parent, null) || ReferenceEquals(parent.m_GameObject, null)) return;
            List<Component> components = parent.m_GameObject.m_Components;
            for (int i = 0; i < components.Count; i++)
                if (components[i] is MonoBehaviour mb && mb.m_OnEnableCalled && !mb.m_Destroyed) Invoke(mb, "OnTransformChildrenChanged");
        }

        /// <summary>
        /// Brings every behaviour under the object (or just the one given) to the state its active and enabled flags ask
        /// for: Awake once when its object is first active, OnEnable/OnDisable as it turns on and off. Coroutines of
        /// behaviours whose object became inactive stop.
        /// </summary>
        internal static void Refresh(GameObject go, Component only = null)
        {
            if (ReferenceEquals(go, null)) return;
            if (only != null)
            {
                Sync(only, go.activeInHierarchy);
                return;
            }
            var objects = new List<GameObject>();
            CollectObjects(go, objects);
            foreach (GameObject o in objects)
            {
                if (o.m_Destroyed) continue;
                bool active = o.activeInHierarchy;
                foreach (Component c in o.m_Components.ToArray()) Sync(c, active);
            }
        }

        static void CollectObjects(GameObject go, List<GameObject> result)
        {
            result.Add(go);
            if (ReferenceEquals(go.m_Transform, null)) return;
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) CollectObjects(child.gameObject, result);
        }

        static void Sync(Component c, bool objectActive)
        {
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed || mb.m_DestroyedCallbacksRun) return;
            // Re-check on every step: a message may change the hierarchy.
            if (!objectActive) EngineLoop.StopAll(mb);
            if (objectActive && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Invoke(mb, "Awake");
                if (mb.m_Destroyed || ReferenceEquals(mb.m_GameObject, null)) return;
                objectActive = mb.m_GameObject.activeInHierarchy;
            }
            bool shouldBeEnabled = objectActive && mb.m_Enabled && !mb.m_Destroyed;
            if (shouldBeEnabled && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                Invoke(mb, "OnEnable");
            }
            else if (!shouldBeEnabled && mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Invoke(mb, "OnDisable");
            }
        }

        // ----- Destroy -----

        internal static void Destroy(Object obj)
        {
            if (Object.IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t when !ReferenceEquals(t.m_GameObject, null):
                    Debug.LogWarning("Destroying the Transform of '" + t.name + "' is not allowed; destroy its GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c, true);
                    break;
                default:
                    if (obj is ScriptableObject)
                    {
                        Invoke(obj, "OnDisable");
                        Invoke(obj, "OnDestroy");
                    }
                    MarkDestroyed(obj);
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            // Everything under it turns off first, then is destroyed, children before parents.
            var objects = new List<GameObject>();
            CollectObjects(go, objects);
            foreach (GameObject o in objects)
                foreach (Component c in o.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_OnEnableCalled && !mb.m_Destroyed)
                    {
                        mb.m_OnEnableCalled = false;
                        Invoke(mb, "OnDisable");
                    }
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                GameObject o = objects[i];
                if (o.m_Destroyed) continue;
                foreach (Component c in o.m_Components.ToArray())
                    if (!(c is Transform)) DestroyComponent(c, false);
                Transform t = o.m_Transform;
                if (!ReferenceEquals(t, null))
                {
                    Reparent(t, null, -1);
                    MarkDestroyed(t);
                }
                MarkDestroyed(o);
            }
        }

        static void DestroyComponent(Component c, bool detach)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                EngineLoop.StopAll(mb);
                if (mb.m_OnEnableCalled)
                {
                    mb.m_OnEnableCalled = false;
                    Invoke(mb, "OnDisable");
                }
                mb.m_DestroyedCallbacksRun = true;
                if (mb.m_Awoken) Invoke(mb, "OnDestroy");
                EngineLoop.Unregister(mb);
            }
            if (detach) c.m_GameObject?.m_Components.Remove(c);
            MarkDestroyed(c);
        }

        static void MarkDestroyed(Object obj)
        {
            obj.m_Destroyed = true;
            Object.s_Live.Remove(obj.m_InstanceID);
        }
    }
}
