// Stand-in for Unity's Canvas, RenderMode and CanvasRenderer (UnityEngine
// namespace, as in Unity). A root ScreenSpaceOverlay canvas keeps its RectTransform sized to the screen.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed partial class Canvas : Behaviour
    {
        internal static readonly List<Canvas> s_Canvases = new List<Canvas>();
        private static readonly Action s_FrameUpdate = ForceUpdateCanvases;

        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_WorldCamera;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private float m_ScaleFactor = 1f;

        static Canvas()
        {
            Engine.ScreenResized += OnScreenResized;
        }

        public RenderMode renderMode
        {
            get { return m_RenderMode; }
            set { m_RenderMode = value; UpdateRootRect(); }
        }

        public Camera worldCamera
        {
            get { return m_WorldCamera; }
            set { m_WorldCamera = value; }
        }

        public int sortingOrder
        {
            get { return m_SortingOrder; }
            set { m_SortingOrder = value; }
        }

        public bool overrideSorting
        {
            get { return m_OverrideSorting; }
            set { m_OverrideSorting = value; }
        }

        /// <summary>The root canvas' scale; a nested canvas reports its root's.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                return root == this || root == null ? m_ScaleFactor : root.scaleFactor;
            }
            set
            {
                if (value <= 0f) value = 0.0001f;
                m_ScaleFactor = value;
                UpdateRootRect();
            }
        }

        public bool isRootCanvas
        {
            get { return ParentCanvas() == null; }
        }

        /// <summary>The topmost Canvas above (or this one).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Canvas parent = ParentCanvas();
                while (parent != null)
                {
                    root = parent;
                    parent = parent.ParentCanvas();
                }
                return root;
            }
        }

        private Canvas ParentCanvas()
        {
            Transform t = transform != null ? transform.parent : null;
            while (t != null)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null) return c;
                t = t.parent;
            }
            return null;
        }

        private void Awake()
        {
            if (!s_Canvases.Contains(this)) s_Canvases.Add(this);
        }

        private void OnEnable()
        {
            if (!s_Canvases.Contains(this)) s_Canvases.Add(this);
            // Engine.Reset clears the processors, so the first canvas of a scene registers again.
            if (!Engine.InputProcessors.Contains(s_FrameUpdate)) Engine.InputProcessors.Insert(0, s_FrameUpdate);
            UpdateRootRect();
        }

        private void OnTransformParentChanged()
        {
            UpdateRootRect();
        }

        private void OnDestroy()
        {
            s_Canvases.Remove(this);
        }

        private static void OnScreenResized()
        {
            foreach (Canvas c in s_Canvases.ToArray())
            {
                if (c == null) continue;
                CanvasScaler scaler = c.GetComponent<CanvasScaler>();
                if (scaler != null && scaler.isActiveAndEnabled) scaler.Refresh();
                c.UpdateRootRect();
            }
        }

        /// <summary>An overlay root canvas covers the screen: centred, sized screen / scaleFactor, scaled by scaleFactor.</summary>
        internal void UpdateRootRect()
        {
            if (this == null || gameObject == null) return;
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas) return;
            RectTransform rt = transform as RectTransform;
            if (rt == null) return;
            float s = m_ScaleFactor;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = new Vector3(s, s, s);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        /// <summary>Rebuilds every graphic marked dirty (their meshes). The stand-in runs it once at the start of each frame.</summary>
        public static void ForceUpdateCanvases()
        {
            // Only the graphic rebuild queue is drained here. Unity's ForceUpdateCanvases also
            // runs the layout rebuild queue, through willRenderCanvases, before the graphics.
            CanvasUpdateRegistry.PerformUpdate();
        }
    }

    /// <summary>The per-graphic render state the Selectable tint and CrossFade* write (not the Graphic's own color).</summary>
    public sealed partial class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private float m_Alpha = 1f;

        public void SetColor(Color color) { m_Color = color; }
        public Color GetColor() { return m_Color; }
        /// <summary>
        /// The alpha is kept apart from the colour, and nothing here reads it back. Unity's
        /// CanvasRenderer exposes it through GetAlpha and multiplies it into what is drawn.
        /// </summary>
        public void SetAlpha(float alpha) { m_Alpha = alpha; }
    }
}
