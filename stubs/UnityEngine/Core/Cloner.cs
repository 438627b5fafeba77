// Stand-in for Unity's Object.Instantiate: deep copy of a GameObject hierarchy (or a ScriptableObject or asset) with references into the copy remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Fields declared by the stand-in's own classes are all copied (they are the engine's native state). Fields declared
    // by the program's classes follow Unity's serialization: public or [SerializeField], not readonly or [NonSerialized],
    // of a serializable type; the others keep the values the new instance's constructor and initialisers gave them.
    // A reference to an Object inside the copied hierarchy points at its copy; lists, arrays, [Serializable] classes,
    // UnityEvents and the listeners (delegates) they hold are copied the same way.
    internal static class Cloner
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace)
        {
            if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if ((object)parent != null && parent.m_Destroyed) parent = null;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

            if (!(original is GameObject) && !(original is Component))
            {
                Object copy = original is ScriptableObject
                    ? (Object)Activator.CreateInstance(original.GetType(), true)
                    : (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                copy.m_InstanceID = Object.NextId();
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.m_Name = original.m_Name + "(Clone)";
                if (copy is ScriptableObject so) ScriptableObject.Register(so);
                return copy;
            }

            GameObject srcGo = original as GameObject ?? ((Component)original).m_GameObject;
            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneStructure(srcGo, null, map, pairs);
            root.m_Name = srcGo.m_Name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs) CopyFields(p.Key, p.Value, map);

            Transform rt = root.m_Transform, st = srcGo.m_Transform;
            if (parent != null) rt.SetParentRaw(parent);
            if (parent == null || worldSpace)
            {
                rt.rotation = st.rotation;
                rt.position = st.position;
            }
            if (root.activeInHierarchy) Engine.Activate(root);
            return (Object)map[original];
        }

        private static GameObject CloneStructure(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            bool isRect = src.m_Transform is RectTransform;
            GameObject dst = new GameObject(src.m_Name, isRect ? new[] { typeof(RectTransform) } : new Type[0]);
            dst.tag = src.tag;
            dst.layer = src.layer;
            dst.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = dst;
            if (parent != null) dst.m_Transform.SetParentRaw(parent);

            Transform s = src.m_Transform, d = dst.m_Transform;
            map[s] = d;
            d.m_LocalPosition = s.m_LocalPosition;
            d.m_LocalRotation = s.m_LocalRotation;
            d.m_LocalScale = s.m_LocalScale;
            if (s is RectTransform sr && d is RectTransform dr)
            {
                dr.m_AnchorMin = sr.m_AnchorMin;
                dr.m_AnchorMax = sr.m_AnchorMax;
                dr.m_Pivot = sr.m_Pivot;
                dr.m_AnchoredPosition = sr.m_AnchoredPosition;
                dr.m_SizeDelta = sr.m_SizeDelta;
                dr.m_PosZ = sr.m_PosZ;
            }

            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = dst;
                dst.m_Components.Add(nc);
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (Transform child in s.m_Children.ToArray())
                if (!child.m_GameObject.m_Destroyed) CloneStructure(child.m_GameObject, d, map, pairs);
            return dst;
        }

        private static bool IsEngine(Type t) => t.Assembly == s_Engine;

        // Copies the instance fields of src into dst, from the concrete type down to (not including) the engine's base classes.
        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type k = src.GetType(); k != null && k != typeof(object); k = k.BaseType)
            {
                if (k == typeof(Object) || k == typeof(Component) || k == typeof(Behaviour) || k == typeof(MonoBehaviour) || k == typeof(ScriptableObject)) break;
                bool engine = IsEngine(k);
                foreach (FieldInfo f in k.GetFields(InstanceFields))
                {
                    if (!engine && !IsSerialized(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, engine));
                }
            }
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.IsDefined(typeof(SerializeReference), false)) return true;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType, true);
        }

        private static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(YieldInstruction).IsAssignableFrom(t)) return false;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (IsEngine(t)) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.ContainsGenericParameters;
        }

        // engine: the value sits in a field of a stand-in class, so plain collections are copied too.
        private static object CopyValue(object v, Dictionary<object, object> map, bool engine)
        {
            // A null value stays null in the copy. Unity instead gives a null field of a
            // [Serializable] class type a new default instance in the clone.
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            object done;
            if (!t.IsValueType && map.TryGetValue(v, out done)) return done;
            if (v is Object) return v;
            // This copies every listener in the invocation list, including ones added at run time.
            // Unity's Instantiate carries only persistent UnityEvent calls, so listeners added
            // through AddListener are not on the clone.
            if (v is Delegate d) return CopyDelegate(d, map);
            if (v is YieldInstruction || v is Type || v is MemberInfo) return v;
            if (v is Array arr)
            {
                if (arr.Rank != 1) return arr.Clone();
                Array na = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map, engine), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)v;
                IList nl = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = nl;
                foreach (object item in src) nl.Add(CopyValue(item, map, engine));
                return nl;
            }
            if (t.IsValueType)
            {
                // Every field of a non-engine struct is carried over, private and [NonSerialized]
                // ones included. Unity keeps only a struct's serialized fields and leaves the
                // others at their defaults.
                if (IsEngine(t) || t.IsPrimitive) return v;
                // v is already a fresh box: copy its fields in place.
                for (Type k = t; k != null && k != typeof(ValueType); k = k.BaseType)
                    foreach (FieldInfo f in k.GetFields(InstanceFields))
                        f.SetValue(v, CopyValue(f.GetValue(v), map, engine));
                return v;
            }
            if (IsEngine(t))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t);
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System"))
            {
                if (engine && t.IsGenericType && t.Namespace == "System.Collections.Generic")
                {
                    try { object c = Activator.CreateInstance(t, v); map[v] = c; return c; }
                    catch (MissingMethodException) { }
                }
                return v;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true)
                    : RuntimeHelpers.GetUninitializedObject(t);
                // Putting the copy in the map lets two fields that held the same object share one
                // copy in the clone, and lets cycles close. Unity serializes such classes inline,
                // so each field would get its own instance, and nesting stops at a fixed depth.
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }

        // Each listener keeps its method; a target inside the copy (or a closure holding such targets) is swapped for its copy.
        private static Delegate CopyDelegate(Delegate d, Dictionary<object, object> map)
        {
            Delegate result = null;
            foreach (Delegate part in d.GetInvocationList())
            {
                object target = part.Target;
                object nt = target is Object ? CopyValue(target, map, false) : CopyClosure(target, map);
                Delegate np = ReferenceEquals(nt, target) ? part : Delegate.CreateDelegate(part.GetType(), nt, part.Method);
                result = Delegate.Combine(result, np);
            }
            return result;
        }

        private static object CopyClosure(object target, Dictionary<object, object> map)
        {
            if (target == null || !target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false)) return target;
            object done;
            if (map.TryGetValue(target, out done)) return done;
            Type t = target.GetType();
            FieldInfo[] fields = t.GetFields(InstanceFields);
            bool refersInside = false;
            foreach (FieldInfo f in fields)
            {
                object v = f.GetValue(target);
                if (v != null && (map.ContainsKey(v) || !ReferenceEquals(CopyClosure(v, map), v))) { refersInside = true; break; }
            }
            if (!refersInside) return target;
            object copy = RuntimeHelpers.GetUninitializedObject(t);
            map[target] = copy;
            foreach (FieldInfo f in fields)
            {
                object v = f.GetValue(target);
                object nv;
                if (v != null && map.TryGetValue(v, out nv)) f.SetValue(copy, nv);
                else f.SetValue(copy, CopyClosure(v, map));
            }
            return copy;
        }
    }
}
