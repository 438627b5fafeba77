// Stand-in for Unity's UnityEngine.Events.UnityEvent family (UnityEventBase, UnityEvent, UnityEvent<T0>).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Holds the listeners. Listeners added with AddListener are kept in a plain list field so that
    /// Instantiate's deep copy carries them over to the copy (the stand-in's way of keeping the
    /// listeners a scene would have wired in the inspector).
    /// </summary>
    [Serializable]
    public abstract partial class UnityEventBase
    {
        [SerializeField] private List<Delegate> m_Listeners = new List<Delegate>();

        private List<Delegate> Listeners
        {
            get
            {
                if (m_Listeners == null) m_Listeners = new List<Delegate>();
                return m_Listeners;
            }
        }

        protected void AddDelegate(Delegate listener)
        {
            if (listener == null) return;
            Listeners.Add(listener);
        }

        protected void RemoveDelegate(Delegate listener)
        {
            if (listener == null) return;
            List<Delegate> list = Listeners;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (Equals(list[i], listener))
                {
                    list.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>A snapshot, so listeners added or removed during Invoke take effect next time.</summary>
        protected Delegate[] GetListenersSnapshot()
        {
            return Listeners.ToArray();
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }

        public void AddListener(UnityAction call) { AddDelegate(call); }
        public void RemoveListener(UnityAction call) { RemoveDelegate(call); }

        public void Invoke()
        {
            foreach (Delegate d in GetListenersSnapshot())
                ((UnityAction)d)();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }

        public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in GetListenersSnapshot())
                ((UnityAction<T0>)d)(arg0);
        }
    }
}
