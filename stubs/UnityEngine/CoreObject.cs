// Stand-in for the engine's object base (UnityEngine.Object, ScriptableObject, HideFlags and the serialization
// attributes), written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideInHierarchy = 1,
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    public class Object
    {
        static int s_NextInstanceID;
        // Every object that exists and is not destroyed, in creation order (by instance id).
        internal static readonly SortedDictionary<int, Object> s_Live = new SortedDictionary<int, Object>();

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyPending;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        [NonSerialized] HideFlags m_HideFlags;

        public Object()
        {
            // Instance ids count up from one here, so objects created at runtime get positive ids,
            // unlike Unity, which gives runtime-created objects negative instance ids.
            m_InstanceID = ++s_NextInstanceID;
            s_Live[m_InstanceID] = this;
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.m_GameObject, null) ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && !ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other) => other is Object o ? this == o : ReferenceEquals(other, null) && IsNull(this);

        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        internal static Object FindLive(int instanceID) =>
            s_Live.TryGetValue(instanceID, out Object o) && !o.m_Destroyed ? o : null;

        // ----- Destroy -----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so every object is destroyed at once,
        /// whereas Unity refuses to destroy an asset through DestroyImmediate unless the flag is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (ReferenceEquals(go, null))
            {
                target.m_DontDestroyOnLoad = true;
                return;
            }
            Transform root = go.transform.root;
            root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ----- Find -----

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object FindObjectOfType(Type type) => Found(type).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => Found(typeof(T)).Cast<T>().ToArray();

        // Live objects of the type; components and GameObjects only when active in the hierarchy.
        static IEnumerable<Object> Found(Type type)
        {
            foreach (Object o in s_Live.Values.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                if (o is Component c)
                {
                    if (ReferenceEquals(c.m_GameObject, null)) continue;
                    if (!c.m_GameObject.activeInHierarchy) continue;
                }
                else if (o is GameObject go && !go.activeInHierarchy) continue;
                yield return o;
            }
        }

        // ----- Instantiate -----

        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                Transform source = (original as GameObject)?.transform ?? ((Component)(Object)original).transform;
                return (T)Cloner.CloneHierarchy(original, null, source.position, source.rotation, true);
            }
            return (T)Cloner.CloneAsset(original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component)) return (T)Cloner.CloneAsset(original);
            Transform source = (original as GameObject)?.transform ?? ((Component)(Object)original).transform;
            if (!worldPositionStays || IsNull(parent))
                return (T)Cloner.CloneHierarchy(original, parent, source.localPosition, source.localRotation, false);
            return (T)Cloner.CloneHierarchy(original, parent, source.position, source.rotation, true);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component)) return (T)Cloner.CloneAsset(original);
            return (T)Cloner.CloneHierarchy(original, parent, position, rotation, true);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.m_Name = "";
            Lifecycle.Invoke(instance, "Awake");
            Lifecycle.Invoke(instance, "OnEnable");
            return instance;
        }
    }
}
