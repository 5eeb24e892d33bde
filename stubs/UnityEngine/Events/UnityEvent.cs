// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T...>): callbacks added at run time, called in the order added.
using System;
using System.Collections.Generic;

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
