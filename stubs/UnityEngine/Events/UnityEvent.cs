// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T...>): the listeners a scene saved (persistent calls, which the engine
// stand-in adds from the scene data and RemoveAllListeners leaves), then the callbacks added at run time, called in the order added.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> engineListeners = new List<Delegate>();

        [SerializeField] internal List<PersistentCall> persistentCalls = new List<PersistentCall>();

        protected void AddDelegate(Delegate call)
        {
            if (call != null)
                engineListeners.Add(call);
        }

        protected void RemoveDelegate(Delegate call)
        {
            int index = engineListeners.LastIndexOf(call);
            if (index >= 0)
                engineListeners.RemoveAt(index);
        }

        public void RemoveAllListeners()
        {
            engineListeners.Clear();
        }

        // Each listener is called; one that throws is logged and the others still run, as in Unity.
        protected void InvokeAll(object[] args)
        {
            foreach (PersistentCall call in persistentCalls.ToArray())
                call.Invoke(args ?? new object[0]);
            foreach (Delegate call in engineListeners.ToArray())
            {
                try
                {
                    call.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }
    }

    // A listener a scene saved (Unity's PersistentCall): a public method of the scene's object of a type (found by the type's name when first called,
    // in the hierarchy of the event's owner first), given the argument saved with it (JSON; for a method that takes a scene object, the path of
    // names of that object under the one whose data saved the call) if there is one, else the event's own arguments, or none for a method that
    // takes none.
    [Serializable]
    internal class PersistentCall
    {
        [SerializeField] internal Object target;
        [SerializeField] internal string targetType;
        [SerializeField] internal string methodName;
        [SerializeField] internal string argument;
        [NonSerialized] internal GameObject owner;
        [NonSerialized] internal GameObject scope;

        internal void Invoke(object[] args)
        {
            if (target == null)
                foreach (Object o in EngineLoop.FindAll(typeof(Object), true))
                    if (o.GetType().Name == targetType)
                    {
                        if (target == null)
                            target = o;
                        if (owner != null && o is Component c && c.transform.root == owner.transform.root)
                        {
                            target = o;
                            break;
                        }
                    }
            if (target == null)
            {
                Debug.LogWarning("No " + targetType + " for a listener calling " + methodName);
                return;
            }
            // The method that takes the event's arguments comes before one of the same name that takes none.
            foreach (MethodInfo method in System.Linq.Enumerable.OrderByDescending(target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public), m => m.GetParameters().Length))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name != methodName || parameters.Length != (argument != null ? 1 : Math.Min(args.Length, parameters.Length))
                    || argument == null && parameters.Length > 0 && !parameters[0].ParameterType.IsInstanceOfType(args[0]))
                    continue;
                try
                {
                    Type type = parameters.Length > 0 ? parameters[0].ParameterType : null;
                    method.Invoke(target, argument == null ? parameters.Length > 0 ? args : null
                        : new[] { typeof(Object).IsAssignableFrom(type) ? SerializedData.Named(scope, JsonSerializer.Deserialize<string>(argument), type)
                            : JsonSerializer.Deserialize(argument, type) });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
                return;
            }
            Debug.LogWarning(target.GetType().Name + " has no public method " + methodName + " for a listener");
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddDelegate(call); }
        public void RemoveListener(UnityAction call) { RemoveDelegate(call); }
        public void Invoke() { InvokeAll(null); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }
        public void Invoke(T0 arg0) { InvokeAll(new object[] { arg0 }); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { RemoveDelegate(call); }
        public void Invoke(T0 arg0, T1 arg1) { InvokeAll(new object[] { arg0, arg1 }); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) { RemoveDelegate(call); }
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { InvokeAll(new object[] { arg0, arg1, arg2 }); }
    }
}
