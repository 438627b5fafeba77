// Stand-in for Unity's Object: name, instance id, "fake null" after destruction, Destroy, Instantiate, Find*.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        private static int s_NextId;
        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_BeingDestroyed;
        internal string m_Name = "";

        public Object() { m_InstanceID = NextId(); }

        internal static int NextId() => System.Threading.Interlocked.Decrement(ref s_NextId);

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => m_InstanceID;

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_Destroyed;
            bool bNull = (object)b == null || b.m_Destroyed;
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => (object)exists != null && !exists.m_Destroyed;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            Engine.QueueDestroy(obj, t);
        }

        // ---- instantiation ----
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);

        // ---- finding ----
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            List<Object> result = new List<Object>();
            if (type == typeof(GameObject))
            {
                foreach (GameObject go in Engine.AllGameObjects(includeInactive)) result.Add(go);
                return result;
            }
            foreach (GameObject go in Engine.AllGameObjects(includeInactive))
                foreach (Component c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) result.Add(c);
            foreach (ScriptableObject so in Engine.s_ScriptableObjects)
                if (!so.m_Destroyed && type.IsInstanceOfType(so)) result.Add(so);
            return result;
        }

        private static Object First(Type type, bool includeInactive)
        {
            List<Object> all = FindAll(type, includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        public static T FindFirstObjectByType<T>() where T : Object => (T)First(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)First(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
    }
}
