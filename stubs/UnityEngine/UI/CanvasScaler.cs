// Stand-in for Unity's UnityEngine.UI.CanvasScaler: sets its root Canvas' scaleFactor from the screen size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] private ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get { return m_UiScaleMode; } set { m_UiScaleMode = value; Refresh(); } }
        public float referencePixelsPerUnit { get { return m_ReferencePixelsPerUnit; } set { m_ReferencePixelsPerUnit = value; Refresh(); } }
        public float scaleFactor { get { return m_ScaleFactor; } set { m_ScaleFactor = Mathf.Max(0.01f, value); Refresh(); } }
        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; Refresh(); } }
        public ScreenMatchMode screenMatchMode { get { return m_ScreenMatchMode; } set { m_ScreenMatchMode = value; Refresh(); } }
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; Refresh(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            Refresh();
        }

        protected override void OnDisable()
        {
            Canvas c = GetComponent<Canvas>();
            if (c != null && c.isRootCanvas) c.scaleFactor = 1f;
            base.OnDisable();
        }

        /// <summary>Recomputes the canvas' scaleFactor (also run when the screen is resized).</summary>
        internal void Refresh()
        {
            if (!isActiveAndEnabled) return;
            Canvas c = GetComponent<Canvas>();
            if (c == null || !c.isRootCanvas) return;
            float scale = m_ScaleFactor;
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize && m_ReferenceResolution.x > 0f && m_ReferenceResolution.y > 0f)
            {
                Vector2 screenSize = new Vector2(Screen.width, Screen.height);
                switch (m_ScreenMatchMode)
                {
                    case ScreenMatchMode.Expand:
                        scale = Mathf.Min(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                        break;
                    case ScreenMatchMode.Shrink:
                        scale = Mathf.Max(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                        break;
                    default:
                        float logWidth = Mathf.Log(screenSize.x / m_ReferenceResolution.x, 2f);
                        float logHeight = Mathf.Log(screenSize.y / m_ReferenceResolution.y, 2f);
                        float logWeighted = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                        scale = Mathf.Pow(2f, logWeighted);
                        break;
                }
            }
            c.scaleFactor = scale;
            c.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }
    }
}
