// Stands in for UnityEngine.Events: UnityAction delegates and UnityEvent / UnityEvent<T0> with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    // Runtime listeners are not serialized, so a cloned event starts with none (as in Unity).
    [Serializable]
    public abstract partial class UnityEventBase
    {
        [NonSerialized] private protected List<Delegate> listeners = new List<Delegate>();
        private protected void Add(Delegate d) { if (d != null) listeners.Add(d); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) { foreach (Delegate d in listeners.ToArray()) ((UnityAction<T0>)d)(arg0); }
    }
}
