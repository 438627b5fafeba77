// Stand-in for Unity's UnityEngine.UI.Image: a sprite drawn in the rect (simple, sliced, tiled or filled).
namespace UnityEngine.UI
{
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] private Sprite m_Sprite;
        [System.NonSerialized] private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1.0f;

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

        /// <summary>Reading gives the sprite shown (the override when set, else sprite).</summary>
        public Sprite overrideSprite
        {
            get { return activeSprite; }
            set
            {
                if (m_OverrideSprite == value) return;
                m_OverrideSprite = value;
                SetAllDirty();
            }
        }

        private Sprite activeSprite
        {
            get { return m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; }
        }

        public Type type
        {
            get { return m_Type; }
            set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); }
        }

        public bool preserveAspect
        {
            get { return m_PreserveAspect; }
            set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); }
        }

        public FillMethod fillMethod
        {
            get { return m_FillMethod; }
            set { if (m_FillMethod == value) return; m_FillMethod = value; SetVerticesDirty(); }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set
            {
                value = Mathf.Clamp01(value);
                if (m_FillAmount == value) return;
                m_FillAmount = value;
                SetVerticesDirty();
            }
        }

        /// <summary>Sprite pixels per canvas unit: the sprite's pixelsPerUnit over the canvas' reference value.</summary>
        private float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = 100;
                if (activeSprite != null) spritePixelsPerUnit = activeSprite.pixelsPerUnit;
                float referencePixelsPerUnit = 100;
                Canvas c = canvas;
                if (c != null) referencePixelsPerUnit = c.referencePixelsPerUnit;
                return spritePixelsPerUnit / referencePixelsPerUnit;
            }
        }

        /// <summary>Sizes the rect to the sprite's pixel size (anchors collapsed), as Unity does.</summary>
        public override void SetNativeSize()
        {
            if (activeSprite == null) return;
            float w = activeSprite.rect.width / pixelsPerUnit;
            float h = activeSprite.rect.height / pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
            SetAllDirty();
        }

        /// <summary>The drawn rect: the whole rect, or with preserveAspect the largest part with the sprite's aspect
        /// (placed by the pivot).</summary>
        private Rect GetDrawingRect()
        {
            Rect r = GetPixelAdjustedRect();
            Sprite s = activeSprite;
            if (s == null || !m_PreserveAspect || (m_Type != Type.Simple && m_Type != Type.Filled)) return r;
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

        /// <summary>One quad; a Filled image with a horizontal or vertical fill is cut to fillAmount from the left or
        /// bottom (radial fills are drawn whole, and nothing at fillAmount 0).</summary>
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
            Rect r = GetDrawingRect();
            if (m_Type == Type.Filled && m_FillAmount < 1f)
            {
                if (m_FillAmount <= 0.001f) return;
                if (m_FillMethod == FillMethod.Horizontal) r = new Rect(r.x, r.y, r.width * m_FillAmount, r.height);
                else if (m_FillMethod == FillMethod.Vertical) r = new Rect(r.x, r.y, r.width, r.height * m_FillAmount);
            }
            Color32 color32 = color;
            toFill.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            toFill.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            toFill.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            toFill.AddTriangle(0, 1, 2);
            toFill.AddTriangle(2, 3, 0);
        }
    }
}
