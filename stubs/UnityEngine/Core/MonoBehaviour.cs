// Stand-in for Unity's MonoBehaviour: coroutines, Invoke/InvokeRepeating and print.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => StartCoroutineNamed(routine, null);

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Engine.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            IEnumerator routine = m.Invoke(this, value == null ? null : new[] { value }) as IEnumerator;
            return StartCoroutineNamed(routine, methodName);
        }

        private Coroutine StartCoroutineNamed(IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine, methodName);
            Engine.s_Coroutines.Add(co);
            Engine.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) routine.m_Done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in Engine.s_Coroutines)
                if (co.m_Owner == this && co.m_Root == routine) co.m_Done = true;
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine co in Engine.s_Coroutines)
                if (co.m_Owner == this && co.m_MethodName == methodName) co.m_Done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Engine.s_Coroutines)
                if (co.m_Owner == this) co.m_Done = true;
        }

        public void Invoke(string methodName, float time) => Engine.s_Invokes.Add(new Engine.PendingInvoke { owner = this, method = methodName, at = Time.time + time, rate = -1f, frame = Time.frameCount });

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.s_Invokes.Add(new Engine.PendingInvoke { owner = this, method = methodName, at = Time.time + time, rate = repeatRate, frame = Time.frameCount });

        public void CancelInvoke() => Engine.s_Invokes.RemoveAll(i => i.owner == this);

        public void CancelInvoke(string methodName) => Engine.s_Invokes.RemoveAll(i => i.owner == this && i.method == methodName);

        public bool IsInvoking() => Engine.s_Invokes.Exists(i => i.owner == this);

        public bool IsInvoking(string methodName) => Engine.s_Invokes.Exists(i => i.owner == this && i.method == methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
