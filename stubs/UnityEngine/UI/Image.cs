// Stand-in for Unity's UnityEngine.UI.Image: a sprite drawn in the rect.
namespace UnityEngine.UI
{
    public partial class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public bool preserveAspect
        {
            get { return m_PreserveAspect; }
            set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); }
        }

        /// <summary>The drawn rect: the whole rect, or with preserveAspect the largest part with the sprite's aspect
        /// (placed by the pivot).</summary>
        private Rect GetDrawingRect()
        {
            Rect r = GetPixelAdjustedRect();
            Sprite s = m_Sprite;
            if (s == null || !m_PreserveAspect) return r;
            Vector2 size = s.rect.size;
            if (size.y <= 0f || r.height <= 0f) return r;
            float spriteRatio = size.x / size.y;
            float rectRatio = r.width / r.height;
            Vector2 pivot = rectTransform.pivot;
            if (spriteRatio > rectRatio)
            {
                float oldHeight = r.height;
                float h = r.width * (1.0f / spriteRatio);
                r = new Rect(r.x, r.y + (oldHeight - h) * pivot.y, r.width, h);
            }
            else
            {
                float oldWidth = r.width;
                float w = r.height * spriteRatio;
                r = new Rect(r.x + (oldWidth - w) * pivot.x, r.y, w, r.height);
            }
            return r;
        }

        /// <summary>One quad.</summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
            Rect r = GetDrawingRect();
            Color32 color32 = color;
            // The UVs always span 0 to 1, whatever part of its texture the sprite covers, and
            // there is no Sliced, Tiled or Filled drawing. Unity's Image takes the sprite's own
            // UVs and honours its image type.
            toFill.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            toFill.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            toFill.AddTriangle(0, 1, 2);
            toFill.AddTriangle(2, 3, 0);
        }
    }
}
