// Stand-in for Unity's RectTransform: anchors, pivot, anchoredPosition, sizeDelta, rect and corners (localPosition derived from them).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal float m_PosZ;

        internal RectTransform() { }

        // ---- geometry ----
        private Rect ParentRect() => m_Parent is RectTransform pr ? pr.rect : new Rect(0f, 0f, 0f, 0f);

        internal Vector2 Size() => SizeIn(ParentRect().size);

        // The rect's size inside a parent rect of size ps.
        private Vector2 SizeIn(Vector2 ps) => new Vector2(ps.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x, ps.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);

        // The point in the parent's space that anchoredPosition is measured from.
        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            return new Vector2(
                pr.xMin + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                pr.yMin + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 r = AnchorReference();
            return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_PosZ);
        }

        internal override void SetLocalPositionRaw(Vector3 v)
        {
            Vector2 r = AnchorReference();
            m_AnchoredPosition = new Vector2(v.x - r.x, v.y - r.y);
            m_PosZ = v.z;
        }

        public Rect rect
        {
            get
            {
                Vector2 s = Size();
                return new Rect(-m_Pivot.x * s.x, -m_Pivot.y * s.y, s.x, s.y);
            }
        }

        // ---- properties ----
        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set { Vector2 before = Size(); m_AnchorMin = value; AfterSizeChange(before); }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set { Vector2 before = Size(); m_AnchorMax = value; AfterSizeChange(before); }
        }

        // Like Unity, anchoredPosition stays, so the rect moves around the new pivot.
        public Vector2 pivot
        {
            get => m_Pivot;
            set { m_Pivot = value; }
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set { m_AnchoredPosition = value; }
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set { Vector2 before = Size(); m_SizeDelta = value; AfterSizeChange(before); }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 change = value - offsetMin;
                Vector2 before = Size();
                m_SizeDelta -= change;
                m_AnchoredPosition += Vector2.Scale(change, Vector2.one - m_Pivot);
                AfterSizeChange(before);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 change = value - offsetMax;
                Vector2 before = Size();
                m_SizeDelta += change;
                m_AnchoredPosition += Vector2.Scale(change, m_Pivot);
                AfterSizeChange(before);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        // ---- OnRectTransformDimensionsChange ----
        internal void AfterSizeChange(Vector2 before)
        {
            Vector2 after = Size();
            if (after.x != before.x || after.y != before.y) NotifyDimensions(this, before);
        }

        private static void NotifyDimensions(RectTransform rt, Vector2 oldSize)
        {
            if (rt.m_GameObject.activeInHierarchy) Engine.SendToObject(rt.m_GameObject, "OnRectTransformDimensionsChange");
            foreach (Transform t in new List<Transform>(rt.m_Children))
            {
                if (!(t is RectTransform c)) continue;
                Vector2 span = c.m_AnchorMax - c.m_AnchorMin;
                if (span.x == 0f && span.y == 0f) continue;
                Vector2 oldC = c.SizeIn(oldSize);
                Vector2 newC = c.Size();
                if (oldC.x != newC.x || oldC.y != newC.y) NotifyDimensions(c, oldC);
            }
        }
    }
}
