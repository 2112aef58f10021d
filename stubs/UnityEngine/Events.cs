// Stand-in for the engine's UnityEngine.Events (UnityEvent, UnityAction), written from the mod's calls; not the engine's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added in code, plus the persistent (serialized) calls a scene would carry.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<KeyValuePair<Object, string>> _persistent = new List<KeyValuePair<Object, string>>();

        public int GetPersistentEventCount()
        {
            return _persistent.Count;
        }

        public Object GetPersistentTarget(int index)
        {
            return _persistent[index].Key;
        }

        public string GetPersistentMethodName(int index)
        {
            return _persistent[index].Value;
        }

        /// <summary>Stands in for a call set up in the inspector: the named method of the target, found by reflection.</summary>
        public void AddPersistentListener(Object target, string methodName)
        {
            _persistent.Add(new KeyValuePair<Object, string>(target, methodName));
        }

        protected void InvokePersistent(object[] args)
        {
            foreach (var call in _persistent)
            {
                if (call.Key == null) continue;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo method = null;
                foreach (var candidate in call.Key.GetType().GetMethods(flags))
                {
                    if (candidate.Name != call.Value) continue;
                    int count = candidate.GetParameters().Length;
                    // The first method with the given name is chosen if it takes as many arguments
                    // as the event or none, and argument types are not checked. Unity binds each
                    // persistent call to one exact signature.
                    if (count == args.Length || count == 0) { method = candidate; break; }
                }
                if (method == null) continue;
                method.Invoke(call.Key, method.GetParameters().Length == 0 ? new object[0] : args);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { _calls.Add(call); }

        public void RemoveListener(UnityAction call) { _calls.Remove(call); }

        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (var call in _calls.ToArray()) call?.Invoke();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { _calls.Add(call); }

        public void RemoveListener(UnityAction<T0> call) { _calls.Remove(call); }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (var call in _calls.ToArray()) call?.Invoke(arg0);
        }
    }
}
