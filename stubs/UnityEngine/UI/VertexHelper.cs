// Stand-in for Unity's UnityEngine.UI.VertexHelper and UnityEngine.UIVertex (the mesh a Graphic builds in OnPopulateMesh).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public partial struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;
    }
}

namespace UnityEngine.UI
{
    public partial class VertexHelper : IDisposable
    {
        /// <summary>
        /// Here each vertex is one UIVertex in one list. Unity keeps a separate pooled list for
        /// each attribute.
        /// </summary>
        private readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public void Clear()
        {
            m_Vertices.Clear();
            m_Indices.Clear();
        }

        public int currentVertCount
        {
            get { return m_Vertices.Count; }
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
        {
            m_Vertices.Add(new UIVertex
            {
                position = position,
                color = color,
                uv0 = uv0,
                uv1 = uv1,
                uv2 = uv2,
                uv3 = uv3,
                normal = normal,
                tangent = tangent
            });
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
        {
            AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            AddVert(position, color, uv0, Vector4.zero, Vector3.back, new Vector4(1.0f, 0.0f, 0.0f, -1.0f));
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void Dispose()
        {
            // This only empties the lists, and the helper keeps them. Unity's Dispose gives its
            // pooled lists back.
            Clear();
        }
    }
}
