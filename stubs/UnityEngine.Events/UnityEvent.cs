// Stand-in for Unity's UnityEngine.Events UnityAction and UnityEvent types (not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    // Keeps the listeners added in code, in the order they were added.
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        protected void AddCall(Delegate call)
        {
            if (call != null)
                listeners.Add(call);
        }

        protected void RemoveCall(Delegate call)
        {
            // Every entry with the same target and method goes.
            listeners.RemoveAll(o => o.Equals(call));
        }

        // Calls each listener present when Invoke starts. A listener that throws is logged and the
        // rest still run.
        protected void InvokeCalls(Action<Delegate> call)
        {
            Delegate[] snapshot = listeners.ToArray();
            foreach (Delegate listener in snapshot)
            {
                try
                {
                    call(listener);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddCall(call); }
        public void RemoveListener(UnityAction call) { RemoveCall(call); }

        public void Invoke()
        {
            InvokeCalls(d => ((UnityAction)d)());
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }

        public void Invoke(T0 arg0)
        {
            InvokeCalls(d => ((UnityAction<T0>)d)(arg0));
        }
    }

    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) { AddCall(call); }

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            InvokeCalls(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
        }
    }
}
