// Stand-in for Unity's Coroutine and yield instructions (WaitForSeconds, WaitForEndOfFrame, CustomYieldInstruction, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, EndOfFrame, Seconds, Async, Routine }

        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_Frame;          // frame the wait began on
        internal float m_Until;        // Seconds: Time.time to resume at
        internal AsyncOperation m_Async;
        internal Coroutine m_Other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }

        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        protected internal bool m_IsDone;
        /// <summary>
        /// Only completion is modelled; Unity's progress, priority and allowSceneActivation are
        /// absent here.
        /// </summary>
        public virtual bool isDone => m_IsDone;
        /// <summary>
        /// A handler added after SetDone has run is never called in this stub, unlike Unity, which
        /// calls a handler added after completion at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        // Marks the operation finished and calls the completed handlers.
        protected internal void SetDone()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            completed?.Invoke(this);
        }
    }
}
