// Stand-in for UnityEngine.Events (UnityEvent, UnityEvent<T0>, UnityAction) (Unity engine; not available here): runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Listeners can only be cleared all at once here; Unity's UnityEvent also has RemoveListener
    /// for removing a single one.
    /// </summary>
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners() { listeners.Clear(); }

        protected void Raise(Action<Delegate> call)
        {
            foreach (var l in listeners.ToArray()) call(l);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { listeners.Add(call); }

        public void Invoke() { Raise(l => ((UnityAction)l)()); }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }

        public void Invoke(T0 arg0) { Raise(l => ((UnityAction<T0>)l)(arg0)); }
    }
}
