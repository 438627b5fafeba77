// Stand-in for Unity's ScriptableObject: CreateInstance runs Awake and OnEnable; Destroy runs OnDisable and OnDestroy.
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        internal bool m_EnableCalled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Register(so);
            return so;
        }

        internal static void Register(ScriptableObject so)
        {
            Engine.s_ScriptableObjects.Add(so);
            Engine.Send(so, "Awake");
            if (so.m_Destroyed) return;
            so.m_EnableCalled = true;
            Engine.Send(so, "OnEnable");
        }
    }
}
