// Stand-in for Unity's Transform: parent chain, local/world TRS, children, siblings, point and direction conversions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        // RectTransform keeps its position as anchoredPosition and overrides these two.
        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPositionRaw(Vector3 v) => m_LocalPosition = v;

        // ---- local ----
        public Vector3 localPosition
        {
            get => GetLocalPosition();
            // A NaN or infinite value is stored as given. Unity logs an error and refuses such a
            // position assignment.
            set { SetLocalPositionRaw(value); }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = value; }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // ---- world ----
        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.WorldPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.LocalPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        // ---- conversions ----
        public Vector3 TransformPoint(Vector3 p) => WorldPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => LocalPoint(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformVector(Vector3 v) => LocalVector(v);

        // ---- hierarchy ----
        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p != null && p.m_Destroyed) p = null;
            if (ReferenceEquals(p, m_Parent)) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of '" + name + "' to one of its own children.");
                return;
            }
            GameObject go = m_GameObject;
            bool wasActive = go.activeInHierarchy;
            RectTransform rt = this as RectTransform;
            Vector2 oldSize = rt != null ? rt.Size() : default;
            Vector3 wpos = position;
            Quaternion wrot = rotation;
            Vector3 wscale = lossyScale;
            Transform oldParent = m_Parent;

            SetParentRaw(p);

            if (worldPositionStays)
            {
                rotation = wrot;
                position = wpos;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(wscale.x, ps.x, m_LocalScale.x), Div(wscale.y, ps.y, m_LocalScale.y), Div(wscale.z, ps.z, m_LocalScale.z));
            }

            if (oldParent != null && oldParent.m_GameObject.activeInHierarchy) Engine.SendToObject(oldParent.m_GameObject, "OnTransformChildrenChanged");
            if (p != null && p.m_GameObject.activeInHierarchy) Engine.SendToObject(p.m_GameObject, "OnTransformChildrenChanged");
            if (go.activeInHierarchy) SendParentChanged(this);

            bool nowActive = go.activeInHierarchy;
            if (!wasActive && nowActive) Engine.Activate(go);
            else if (wasActive && !nowActive) Engine.Deactivate(go);
            rt?.AfterSizeChange(oldSize);
        }

        private static float Div(float a, float b, float fallback) => b == 0f ? fallback : a / b;

        private static void SendParentChanged(Transform t)
        {
            if (!t.m_GameObject.m_ActiveSelf) return;
            Engine.SendToObject(t.m_GameObject, "OnTransformParentChanged");
            foreach (Transform c in t.m_Children.ToArray()) SendParentChanged(c);
        }

        // Moves this transform under p (or to the scene roots) with no messages and no position change.
        internal void SetParentRaw(Transform p)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else Engine.s_Roots.Remove(m_GameObject);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            else Engine.s_Roots.Add(m_GameObject);
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.m_Children)
                    if (c.m_GameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public bool IsChildOf(Transform p)
        {
            if ((object)p == null) return false;
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        private List<Transform> SiblingList() => m_Parent != null ? m_Parent.m_Children : null;

        public int GetSiblingIndex()
        {
            List<Transform> list = SiblingList();
            return list != null ? list.IndexOf(this) : Engine.s_Roots.IndexOf(m_GameObject);
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> list = SiblingList();
            if (list != null)
            {
                list.Remove(this);
                list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
            }
            else
            {
                Engine.s_Roots.Remove(m_GameObject);
                Engine.s_Roots.Insert(Math.Max(0, Math.Min(index, Engine.s_Roots.Count)), m_GameObject);
            }
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // ---- point chains (one level at a time, as Unity does; a zero scale axis maps to zero on the way back) ----
        private Vector3 LocalToParentPoint(Vector3 p) => m_LocalRotation * Vector3.Scale(m_LocalScale, p) + localPosition;
        private Vector3 ParentToLocalPoint(Vector3 p) => Vector3.Scale(InvSafe(m_LocalScale), Quaternion.Inverse(m_LocalRotation) * (p - localPosition));
        private static Vector3 InvSafe(Vector3 s) => new Vector3(Mathf.Abs(s.x) < 1e-15f ? 0f : 1f / s.x, Mathf.Abs(s.y) < 1e-15f ? 0f : 1f / s.y, Mathf.Abs(s.z) < 1e-15f ? 0f : 1f / s.z);

        private Vector3 WorldPoint(Vector3 p)
        {
            for (Transform t = this; t != null; t = t.m_Parent) p = t.LocalToParentPoint(p);
            return p;
        }

        private Vector3 LocalPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.LocalPoint(p);
            return ParentToLocalPoint(p);
        }

        private Vector3 LocalVector(Vector3 v)
        {
            if (m_Parent != null) v = m_Parent.LocalVector(v);
            return Vector3.Scale(InvSafe(m_LocalScale), Quaternion.Inverse(m_LocalRotation) * v);
        }
    }
}
