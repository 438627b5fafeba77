// Stand-in for Unity's UnityEngine.UI.GraphicRaycaster. The stand-in raycasts every active Canvas (whether or
// not it carries a GraphicRaycaster): Graphics with raycastTarget whose rotated rect contains the point, in
// draw order, topmost first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera
        {
            get
            {
                Canvas c = GetComponent<Canvas>();
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                // A Screen Space Camera canvas with no worldCamera gets Camera.main here, unlike
                // Unity, which returns null for it.
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        private sealed partial class DrawBatch
        {
            public Canvas canvas;
            public int sortingOrder;
            public int order;
            public readonly List<Graphic> graphics = new List<Graphic>();
        }

        /// <summary>Every raycast-target Graphic under an active canvas that contains screenPos, topmost first.</summary>
        internal static void RaycastAllGraphics(Vector2 screenPos, List<RaycastResult> results)
        {
            List<DrawBatch> batches = CollectDrawOrder();
            Vector3[] corners = new Vector3[4];
            for (int b = batches.Count - 1; b >= 0; b--)
            {
                DrawBatch batch = batches[b];
                GraphicRaycaster module = batch.canvas.rootCanvas.GetComponent<GraphicRaycaster>();
                if (module == null) module = batch.canvas.GetComponent<GraphicRaycaster>();
                for (int i = batch.graphics.Count - 1; i >= 0; i--)
                {
                    Graphic g = batch.graphics[i];
                    if (g == null || !g.raycastTarget || !g.isActiveAndEnabled) continue;
                    RectTransform rt = g.rectTransform;
                    if (rt == null) continue;
                    // The world corners are compared directly with the screen point, and
                    // Graphic.Raycast is given a null camera, so no camera projection is applied;
                    // Unity instead tests the point against the rect through the canvas's event
                    // camera.
                    rt.GetWorldCorners(corners);
                    if (!QuadContains(corners, screenPos)) continue;
                    if (!g.Raycast(screenPos, null)) continue;
                    results.Add(new RaycastResult
                    {
                        gameObject = g.gameObject,
                        module = module
                    });
                }
            }
        }

        /// <summary>Draw batches in draw order: each root canvas, and each nested canvas with overrideSorting,
        /// holds its graphics in hierarchy order (depth first, later siblings drawn over earlier ones);
        /// batches are ordered by sortingOrder, ties keeping hierarchy order.</summary>
        private static List<DrawBatch> CollectDrawOrder()
        {
            List<DrawBatch> batches = new List<DrawBatch>();
            foreach (Canvas c in Canvas.s_Canvases.ToArray())
            {
                if (c == null || !c.isActiveAndEnabled || !c.isRootCanvas) continue;
                DrawBatch root = new DrawBatch { canvas = c, sortingOrder = c.sortingOrder };
                batches.Add(root);
                Collect(c.transform, root, batches, true);
            }
            for (int i = 0; i < batches.Count; i++) batches[i].order = i;
            batches.Sort((a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : a.order.CompareTo(b.order));
            return batches;
        }

        private static void Collect(Transform t, DrawBatch current, List<DrawBatch> batches, bool isBatchRoot)
        {
            if (t == null || !t.gameObject.activeSelf) return;
            if (!isBatchRoot)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null)
                {
                    if (!c.enabled) return;
                    if (c.overrideSorting)
                    {
                        DrawBatch nested = new DrawBatch { canvas = c, sortingOrder = c.sortingOrder };
                        batches.Add(nested);
                        current = nested;
                    }
                }
            }
            foreach (Graphic g in t.GetComponents<Graphic>())
                current.graphics.Add(g);
            for (int i = 0; i < t.childCount; i++)
                Collect(t.GetChild(i), current, batches, false);
        }

        private static float Cross(Vector2 a, Vector2 b, Vector2 p)
        {
            return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        }

        /// <summary>Point-in-quad for the rect's (possibly rotated or mirrored) world corners; a flat quad contains nothing.</summary>
        internal static bool QuadContains(Vector3[] c, Vector2 p)
        {
            Vector2 c0 = c[0], c1 = c[1], c2 = c[2], c3 = c[3];
            float area = Mathf.Abs(Cross(c0, c2, c1)) + Mathf.Abs(Cross(c0, c2, c3));
            if (area < 1e-6f) return false;
            float d0 = Cross(c0, c1, p);
            float d1 = Cross(c1, c2, p);
            float d2 = Cross(c2, c3, p);
            float d3 = Cross(c3, c0, p);
            bool allNonNeg = d0 >= 0f && d1 >= 0f && d2 >= 0f && d3 >= 0f;
            bool allNonPos = d0 <= 0f && d1 <= 0f && d2 <= 0f && d3 <= 0f;
            return allNonNeg || allNonPos;
        }
    }
}
