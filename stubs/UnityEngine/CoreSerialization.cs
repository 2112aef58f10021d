// Stand-in for the engine's serialization rules and the copying Instantiate does, written from the mod's calls;
// not the engine's code. A field is serialized when it is an instance field, public or marked [SerializeField],
// not [NonSerialized] or readonly, of a serializable type: a primitive, enum, string, engine object reference, a
// [Serializable] class or struct, an engine struct (Vector3, Color...), or an array / List<T> of those.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class SerializationRules
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> s_Copied = new Dictionary<Type, FieldInfo[]>();

        internal static bool IsEngineType(Type type) => type.Assembly == typeof(Object).Assembly;

        static bool IsCoreBase(Type type) =>
            type == typeof(object) || type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour) ||
            type == typeof(MonoBehaviour) || type == typeof(ScriptableObject) || type == typeof(ValueType);

        internal static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        internal static Type ElementType(Type type) =>
            type.IsArray ? type.GetElementType() : IsList(type) ? type.GetGenericArguments()[0] : null;

        internal static bool IsSerializableType(Type type) => IsSerializableType(type, true);

        static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return type != typeof(IntPtr) && type != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray || IsList(type))
                return allowCollection && (!type.IsArray || type.GetArrayRank() == 1) && IsSerializableType(ElementType(type), false);
            if (type.IsAbstract || type.IsInterface || type.IsPointer || type.IsGenericTypeDefinition) return false;
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.Assembly == typeof(object).Assembly || Nullable.GetUnderlyingType(type) != null) return false;
            if (type.IsValueType && IsEngineType(type)) return true;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>The serialized fields of the type, base class fields first, as the engine's serializer sees them.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && !IsCoreBase(t); t = t.BaseType) chain.Insert(0, t);
                var names = new HashSet<string>();
                var fields = new List<FieldInfo>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(Declared))
                        if (IsSerializedField(f) && names.Add(f.Name)) fields.Add(f);
                return s_Fields[type] = fields.ToArray();
            }
        }

        static bool IsSerializedField(FieldInfo f) =>
            !f.IsStatic && !f.IsNotSerialized && !f.IsInitOnly && !f.IsLiteral &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializableType(f.FieldType);

        /// <summary>Fields Instantiate copies: every non-[NonSerialized] field declared by an engine type, the serialized ones of others.</summary>
        internal static FieldInfo[] CopiedFields(Type type)
        {
            lock (s_Copied)
            {
                if (s_Copied.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var fields = new List<FieldInfo>();
                for (Type t = type; t != null && !IsCoreBase(t); t = t.BaseType)
                {
                    bool engine = IsEngineType(t);
                    foreach (FieldInfo f in t.GetFields(Declared))
                    {
                        if (f.IsStatic || f.IsNotSerialized || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (engine || IsSerializedField(f)) fields.Add(f);
                    }
                }
                return s_Copied[type] = fields.ToArray();
            }
        }

        internal static object NewInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(type);
        }
    }

    /// <summary>The copying behind Object.Instantiate.</summary>
    internal static class Cloner
    {
        sealed class ByReference : IEqualityComparer<Object>
        {
            public bool Equals(Object x, Object y) => ReferenceEquals(x, y);

            public int GetHashCode(Object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        static readonly object Skip = new object();

        /// <summary>
        /// Copies the GameObject of the original (or the original GameObject) with its children and components; references
        /// between objects inside the copied hierarchy point at the copies. The copies get Awake/OnEnable once complete.
        /// </summary>
        internal static Object CloneHierarchy(Object original, Transform parent, Vector3 position, Quaternion rotation, bool world)
        {
            GameObject source = original as GameObject ?? ((Component)original).m_GameObject;
            var map = new Dictionary<Object, Object>(new ByReference());
            GameObject root = CloneObjects(source, map);
            root.m_Name = source.m_Name + "(Clone)";
            Lifecycle.Reparent(root.m_Transform, Object.IsNull(parent) ? null : parent, -1);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            if (world)
            {
                root.m_Transform.position = position;
                root.m_Transform.rotation = rotation;
            }
            else
            {
                root.m_Transform.localPosition = position;
                root.m_Transform.localRotation = rotation;
            }
            Lifecycle.Refresh(root);
            return map[original];
        }

        static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.m_Name, false)
            {
                m_ActiveSelf = source.m_ActiveSelf,
                layer = source.layer,
                hideFlags = source.hideFlags
            };
            map[source] = copy;
            foreach (Component c in source.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                var component = (Component)SerializationRules.NewInstance(c.GetType());
                component.hideFlags = c.hideFlags;
                if (component is Behaviour b) b.m_Enabled = ((Behaviour)c).m_Enabled;
                Lifecycle.Attach(copy, component);
                map[c] = component;
            }
            foreach (Transform child in source.m_Transform.m_Children.ToArray())
            {
                GameObject childCopy = CloneObjects(child.m_GameObject, map);
                Lifecycle.Reparent(childCopy.m_Transform, copy.m_Transform, -1);
            }
            return copy;
        }

        /// <summary>A copy of a non-hierarchy object (a ScriptableObject, mesh, material...): its fields are copied.</summary>
        internal static Object CloneAsset(Object original)
        {
            var copy = (Object)SerializationRules.NewInstance(original.GetType());
            copy.m_Name = original.m_Name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            CopyFields(original, copy, new Dictionary<Object, Object>(new ByReference()));
            if (copy is ScriptableObject)
            {
                Lifecycle.Invoke(copy, "Awake");
                Lifecycle.Invoke(copy, "OnEnable");
            }
            return copy;
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in SerializationRules.CopiedFields(source.GetType()))
            {
                object value = CopyValue(f.GetValue(source), map, SerializationRules.IsEngineType(f.DeclaringType), depth);
                if (!ReferenceEquals(value, Skip)) f.SetValue(target, value);
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, bool engine, int depth)
        {
            // A null field stays null in the copy here, unlike Unity's serializer, which has no
            // null for custom serializable classes and gives such a field a new default instance.
            if (value == null) return null;
            Type type = value.GetType();
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (value is Delegate) return Skip;
            if (depth > 10) return Skip;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                if (array.Rank != 1) return engine ? value : Skip;
                for (int i = 0; i < array.Length; i++)
                {
                    object item = CopyValue(array.GetValue(i), map, engine, depth + 1);
                    if (!ReferenceEquals(item, Skip)) copy.SetValue(item, i);
                }
                return copy;
            }
            if (SerializationRules.IsList(type))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value)
                {
                    // Listeners (delegates) are not data: they are left out of the copy.
                    object item = CopyValue(element, map, engine, depth + 1);
                    if (!ReferenceEquals(item, Skip)) copy.Add(item);
                }
                return copy;
            }
            if (value is IDictionary dictionary)
            {
                if (!engine) return Skip;
                var copy = (IDictionary)SerializationRules.NewInstance(type);
                foreach (DictionaryEntry entry in dictionary)
                {
                    object key = CopyValue(entry.Key, map, true, depth + 1), item = CopyValue(entry.Value, map, true, depth + 1);
                    if (!ReferenceEquals(key, Skip) && key != null) copy[key] = ReferenceEquals(item, Skip) ? null : item;
                }
                return copy;
            }
            if (type.Assembly == typeof(object).Assembly)
            {
                if (!engine) return Skip;
                if (!type.IsValueType) return value;
                // A pair or tuple held by an engine type: its parts are copied (and remapped) like any field.
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object part = CopyValue(f.GetValue(value), map, true, depth + 1);
                    if (!ReferenceEquals(part, Skip)) f.SetValue(value, part);
                }
                return value;
            }
            if (!engine && !SerializationRules.IsSerializableType(type)) return Skip;
            object result = type.IsValueType ? value : SerializationRules.NewInstance(type);
            CopyFields(value, result, map, depth + 1);
            return result;
        }
    }
}
