using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The fill of a plot: draws the polygon inside the plot's outline in its colour (with optional
/// diagonal hatching), and takes clicks that land inside the polygon to select the plot and show
/// its point handles.
/// </summary>
[RequireComponent(typeof(LineGenerator))]
public class MeshClickHandler : MaskableGraphic, IPointerClickHandler
{
    public bool hatchEnabled;
    public float hatchSpacing = 8f;
    public float hatchWidth = 1f;

    private LineGenerator plot;
    private bool handlesShown;

    private LineGenerator Plot => plot != null ? plot : (plot = GetComponent<LineGenerator>());

    private List<Vector2> LocalPolygon()
    {
        var polygon = new List<Vector2>();
        if (Plot == null)
            return polygon;
        foreach (Vector3 p in Plot.GetWorldPath())
        {
            Vector3 local = transform.InverseTransformPoint(p);
            if (polygon.Count == 0 || (polygon[polygon.Count - 1] - (Vector2)local).sqrMagnitude > 1e-8f)
                polygon.Add(local);
        }
        if (polygon.Count > 1 && (polygon[0] - polygon[polygon.Count - 1]).sqrMagnitude <= 1e-8f)
            polygon.RemoveAt(polygon.Count - 1);
        return polygon;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        List<Vector2> polygon = LocalPolygon();
        if (polygon.Count < 3)
            return;

        Color32 fillColour = color;
        int start = vh.currentVertCount;
        foreach (Vector2 p in polygon)
            vh.AddVert(p, fillColour, Vector4.zero);
        foreach (int[] tri in Triangulate(polygon))
            vh.AddTriangle(start + tri[0], start + tri[1], start + tri[2]);

        if (hatchEnabled)
            AddHatching(vh, polygon);
    }

    /// <summary>Diagonal strokes clipped to the polygon, each a thin quad.</summary>
    private void AddHatching(VertexHelper vh, List<Vector2> polygon)
    {
        Color hatch = color;
        hatch.a = Mathf.Min(1f, hatch.a * 2f + 0.3f);
        Color32 hatchColour = hatch;

        // Lines x - y = c, scanned across the polygon's range of c.
        float minC = float.MaxValue, maxC = float.MinValue;
        foreach (Vector2 p in polygon)
        {
            minC = Mathf.Min(minC, p.x - p.y);
            maxC = Mathf.Max(maxC, p.x - p.y);
        }

        float spacing = Mathf.Max(1f, hatchSpacing);
        for (float c = minC + spacing * 0.5f; c < maxC; c += spacing)
        {
            var hits = new List<float>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i];
                Vector2 b = polygon[(i + 1) % polygon.Count];
                float fa = a.x - a.y - c;
                float fb = b.x - b.y - c;
                if ((fa < 0f) == (fb < 0f))
                    continue;
                float t = fa / (fa - fb);
                hits.Add(Mathf.Lerp(a.y, b.y, t));
            }
            hits.Sort();
            for (int i = 0; i + 1 < hits.Count; i += 2)
            {
                Vector2 from = new Vector2(hits[i] + c, hits[i]);
                Vector2 to = new Vector2(hits[i + 1] + c, hits[i + 1]);
                Vector2 n = new Vector2(-1f, 1f).normalized * (hatchWidth * 0.5f);
                int s = vh.currentVertCount;
                vh.AddVert(from - n, hatchColour, Vector4.zero);
                vh.AddVert(from + n, hatchColour, Vector4.zero);
                vh.AddVert(to + n, hatchColour, Vector4.zero);
                vh.AddVert(to - n, hatchColour, Vector4.zero);
                vh.AddTriangle(s, s + 1, s + 2);
                vh.AddTriangle(s, s + 2, s + 3);
            }
        }
    }

    /// <summary>Ear-clipping triangulation of a simple polygon, in either winding.</summary>
    private static List<int[]> Triangulate(List<Vector2> polygon)
    {
        var triangles = new List<int[]>();
        var indices = new List<int>();
        for (int i = 0; i < polygon.Count; i++)
            indices.Add(i);

        float area = 0f;
        for (int i = 0; i < polygon.Count; i++)
        {
            Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
            area += a.x * b.y - b.x * a.y;
        }
        float winding = area >= 0f ? 1f : -1f;

        int guard = polygon.Count * polygon.Count;
        while (indices.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int i = 0; i < indices.Count; i++)
            {
                int prev = indices[(i - 1 + indices.Count) % indices.Count];
                int cur = indices[i];
                int next = indices[(i + 1) % indices.Count];
                Vector2 a = polygon[prev], b = polygon[cur], c = polygon[next];

                if (Cross(a, b, c) * winding <= 0f)
                    continue;

                bool containsOther = false;
                foreach (int j in indices)
                {
                    if (j == prev || j == cur || j == next)
                        continue;
                    if (InTriangle(polygon[j], a, b, c))
                    {
                        containsOther = true;
                        break;
                    }
                }
                if (containsOther)
                    continue;

                triangles.Add(new[] { prev, cur, next });
                indices.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped)
                break;
        }
        if (indices.Count == 3)
            triangles.Add(new[] { indices[0], indices[1], indices[2] });
        return triangles;
    }

    private static float Cross(Vector2 a, Vector2 b, Vector2 c)
    {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
        bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
        bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(hasNeg && hasPos);
    }

    /// <summary>Whether a world point lies inside the plot's polygon (even-odd rule).</summary>
    public bool ContainsPoint(Vector3 worldPoint)
    {
        List<Vector2> polygon = LocalPolygon();
        Vector2 p = transform.InverseTransformPoint(worldPoint);
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            Vector2 a = polygon[i], b = polygon[j];
            if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        RectTransform rect = rectTransform;
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rect, eventData.position, eventData.pressEventCamera, out Vector3 world))
            return;
        if (!ContainsPoint(world))
            return;

        handlesShown = !handlesShown && !Plot.islocked;
        Plot.SetPointsVisible(handlesShown);

        if (GlobalRefs.App != null && GlobalRefs.App.objectSelectManager != null)
            GlobalRefs.App.objectSelectManager.Selected = handlesShown ? gameObject : null;
    }
}
