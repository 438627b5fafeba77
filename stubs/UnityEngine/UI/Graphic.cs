// Stand-in for Unity's UnityEngine.UI.Graphic, MaskableGraphic, CanvasUpdate, ICanvasElement and CanvasUpdateRegistry.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        bool IsDestroyed();
    }

    /// <summary>Graphics marked dirty wait here until the frame's canvas update rebuilds them.</summary>
    public static partial class CanvasUpdateRegistry
    {
        private static readonly List<ICanvasElement> s_GraphicRebuildQueue = new List<ICanvasElement>();

        public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            if (element != null && !s_GraphicRebuildQueue.Contains(element)) s_GraphicRebuildQueue.Add(element);
        }

        public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
        {
            s_GraphicRebuildQueue.Remove(element);
        }

        internal static void PerformUpdate()
        {
            ICanvasElement[] queue = s_GraphicRebuildQueue.ToArray();
            s_GraphicRebuildQueue.Clear();
            foreach (ICanvasElement element in queue)
            {
                if (element == null || element.IsDestroyed()) continue;
                try
                {
                    // Each element gets a single PreRender call. Unity rebuilds graphics for
                    // PreRender and then LatePreRender, and calls GraphicUpdateComplete
                    // afterwards.
                    element.Rebuild(CanvasUpdate.PreRender);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour, ICanvasElement
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        [NonSerialized] private bool m_VertsDirty;
        [NonSerialized] private readonly VertexHelper m_Mesh = new VertexHelper();

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        /// <summary>The nearest enabled Canvas this graphic sits under.</summary>
        public Canvas canvas
        {
            get
            {
                Transform t = transform;
                while (t != null)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                    t = t.parent;
                }
                return null;
            }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer cr = GetComponent<CanvasRenderer>();
                if (cr == null && gameObject != null) cr = gameObject.AddComponent<CanvasRenderer>();
                return cr;
            }
        }

        public virtual void SetAllDirty()
        {
            // Only the vertices are marked dirty. Unity's SetAllDirty also marks the layout and
            // the material dirty.
            SetVerticesDirty();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_VertsDirty = true;
            CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this);
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty)
            {
                UpdateGeometry();
                m_VertsDirty = false;
            }
        }

        /// <summary>Builds the mesh through OnPopulateMesh.</summary>
        protected virtual void UpdateGeometry()
        {
            // The mesh built here stays in m_Mesh and never reaches the CanvasRenderer. Unity's
            // Graphic passes it on with SetMesh after running any mesh modifiers.
            m_Mesh.Clear();
            RectTransform rt = rectTransform;
            if (rt != null && rt.rect.width >= 0 && rt.rect.height >= 0)
                OnPopulateMesh(m_Mesh);
        }

        /// <summary>Default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Vector4 v = new Vector4(r.x, r.y, r.x + r.width, r.y + r.height);
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(v.x, v.y), color32, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(v.x, v.w), color32, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(v.z, v.w), color32, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(v.z, v.y), color32, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public Rect GetPixelAdjustedRect()
        {
            RectTransform rt = rectTransform;
            // The rect comes back unchanged, with no pixel snapping. Unity snaps it when the
            // canvas is pixel-perfect and not in world space.
            return rt != null ? rt.rect : new Rect();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            if (gameObject.activeInHierarchy)
                SetVerticesDirty();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            SetAllDirty();
        }

        /// <summary>The tint a Selectable applies, set at once on the CanvasRenderer (the Graphic's color is left alone).</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            CanvasRenderer cr = canvasRenderer;
            if (cr == null || (!useRGB && !useAlpha)) return;
            Color current = cr.GetColor();
            Color target = targetColor;
            if (!useRGB) target = new Color(current.r, current.g, current.b, targetColor.a);
            if (!useAlpha) target = new Color(targetColor.r, targetColor.g, targetColor.b, current.a);
            cr.SetColor(target);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CanvasRenderer cr = canvasRenderer;
            // The alpha is applied at once, and duration and ignoreTimeScale are ignored. Unity
            // tweens the alpha over the duration.
            if (cr != null) cr.SetAlpha(alpha);
        }

        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            return isActiveAndEnabled;
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }
}
