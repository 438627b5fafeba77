/*
 * Keeps a LineRenderer in step with a list of point objects. Each frame, LateUpdate compares the
 * live points' world positions with those saved at the last Redraw, and redraws only on a change.
 * Redraw flattens the points to world positions with curve flags, turns them into a straight,
 * quadratic-curved or Catmull-Rom path, and writes that into the renderer. The point, path and
 * change-tracking helpers are public statics, which LineGenerator also uses for plots. For undo,
 * BeginPointEdit takes a JSON snapshot, and EndPointEdit redraws and then passes that snapshot and
 * the new state to SaveBuildManager.RecordEdit.
 */
using System;
using System.Collections.Generic;
using DataModels;
using DrainPlan;
using SaveBuildManagerNamespace;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A drawn line shape: a LineRenderer through its point objects (children made from the line point
/// prefab), open or looped, straight, curved at curve points, or a smooth spline through them all.
/// </summary>
public class LineDrawController : MonoBehaviour
{
    /// <summary>
    /// Given a new code in Awake only when empty, so a code set beforehand is kept.
    /// </summary>
    public string code;
    public LineRenderer lr;
    public List<GameObject> Points = new List<GameObject>();
    public bool islooped;
    public bool splineMode;
    public LineType lineType = LineType.Default;
    /// <summary>
    /// Copied onto the renderer on every Redraw.
    /// </summary>
    public int sortingOrder;

    /// <summary>Snapshot taken before an edit; RecordLineEditAction compares against it.</summary>
    public string prevLineData;

    /// <summary>
    /// Samples per spline segment or quadratic curve; an open spline through 4 points gives 3
    /// segments of 12 plus the final point, 37 vertices.
    /// </summary>
    private const int CurveSamples = 12;
    /// <summary>
    /// World positions of the non-null points at the last Redraw, in list order; PointsMoved
    /// compares against it.
    /// </summary>
    private readonly List<Vector3> lastPointPositions = new List<Vector3>();

    private void Awake()
    {
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
        if (lr == null)
            lr = GetComponent<LineRenderer>();
    }

    /// <summary>
    /// Catches points moved, added or removed by any code, so callers such as AddPoint need not
    /// call Redraw themselves.
    /// </summary>
    private void LateUpdate()
    {
        if (PointsMoved(Points, lastPointPositions))
            Redraw();
    }

    #region Style

    /// <summary>
    /// Colour and opacity come from startColor alone; SetColour and SetWeight always set start and
    /// end alike.
    /// </summary>
    public string GetColAsHex() => SaveBuildManager.ToHex(lr != null ? lr.startColor : Color.black);
    public float GetOpacity() => lr != null ? lr.startColor.a : 1f;
    public string GetLineType() => lineType.ToString();

    public void SetColour(string hex, float opacity)
    {
        if (lr == null)
            return;
        Color c = SaveBuildManager.FromHex(hex, opacity, lr.startColor);
        lr.startColor = c;
        lr.endColor = c;
    }

    public void SetWeight(float weight)
    {
        if (lr == null)
            return;
        lr.startWidth = weight;
        lr.endWidth = weight;
    }

    public void SetLineType(string type)
    {
        // An unknown type name leaves lineType as it was, but the texture mode below is still
        // reapplied from it.
        if (Enum.TryParse(type, out LineType parsed))
            lineType = parsed;
        if (lr != null)
            lr.textureMode = lineType == LineType.Default ? LineTextureMode.Stretch : LineTextureMode.Tile;
    }

    #endregion

    #region Points and drawing

    /// <summary>Adds a point object at a local position (z dropped) as the line's last point.</summary>
    public GameObject AddPoint(GameObject pointPrefab, Vector3 localPosition, bool isCurvePoint)
    {
        // No redraw here; the extra point shows up through LateUpdate.
        GameObject point = CreatePoint(pointPrefab, transform, localPosition, isCurvePoint);
        if (point != null)
            Points.Add(point);
        return point;
    }

    public static GameObject CreatePoint(GameObject pointPrefab, Transform parent, Vector3 localPosition, bool isCurvePoint)
    {
        // Instantiating with worldPositionStays false puts the position in the parent's local
        // space.
        GameObject point = pointPrefab != null
            ? Instantiate(pointPrefab, parent, false)
            : new GameObject("Point", typeof(RectTransform));
        // Needed for the new GameObject branch, which is created without a parent.
        point.transform.SetParent(parent, false);
        point.name = "Point";
        // A prefab saved inactive would otherwise give a hidden point.
        point.SetActive(true);
        point.transform.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);

        LinePointScript lp = point.GetComponent<LinePointScript>();
        if (lp == null)
            lp = point.AddComponent<LinePointScript>();
        lp.SetCurvePoint(isCurvePoint);

        // Handles stay hidden until the shape is being edited.
        Image image = point.GetComponent<Image>();
        if (image != null)
            image.enabled = false;
        return point;
    }

    public static void SetHandlesVisible(List<GameObject> points, bool visible)
    {
        foreach (GameObject point in points)
        {
            Image image = point != null ? point.GetComponent<Image>() : null;
            if (image != null)
                image.enabled = visible;
        }
    }

    public void Redraw()
    {
        if (lr == null)
            return;

        // Null points are skipped in both lists, so positions and curve flags stay index-aligned.
        List<Vector3> path = BuildPath(WorldPositions(Points, out List<bool> curves), curves, islooped, splineMode);
        ApplyPath(lr, path, islooped);
        lr.sortingOrder = sortingOrder;
        // Saving positions here stops LateUpdate from redrawing the same state again.
        RememberPositions(Points, lastPointPositions);
    }

    public static List<Vector3> WorldPositions(List<GameObject> points, out List<bool> curves)
    {
        var positions = new List<Vector3>();
        curves = new List<bool>();
        foreach (GameObject point in points)
        {
            if (point == null)
                continue;
            Vector3 p = point.transform.position;
            // z is dropped, so all points are drawn on one plane.
            positions.Add(new Vector3(p.x, p.y, 0f));
            LinePointScript lp = point.GetComponent<LinePointScript>();
            curves.Add(lp != null && lp.IsCurvePoint);
        }
        return positions;
    }

    /// <summary>Writes a world-space path into a LineRenderer, in its own space.</summary>
    public static void ApplyPath(LineRenderer renderer, List<Vector3> path, bool loop)
    {
        renderer.loop = loop;
        renderer.positionCount = path.Count;
        for (int i = 0; i < path.Count; i++)
        {
            // For a local-space renderer, world points are converted into its own space.
            Vector3 p = renderer.useWorldSpace ? path[i] : renderer.transform.InverseTransformPoint(path[i]);
            renderer.SetPosition(i, p);
        }
    }

    public static bool PointsMoved(List<GameObject> points, List<Vector3> last)
    {
        int live = 0;
        foreach (GameObject point in points)
        {
            if (point == null)
                continue;
            // Matches by count of live points, so a null entry does not shift the comparison; a
            // live point beyond the saved count is a change.
            if (live >= last.Count || point.transform.position != last[live])
                return true;
            live++;
        }
        // Fewer live points than saved also counts as a change, e.g. 2 matching points against 3
        // saved gives true.
        return live != last.Count;
    }

    public static void RememberPositions(List<GameObject> points, List<Vector3> last)
    {
        last.Clear();
        foreach (GameObject point in points)
        {
            if (point != null)
                last.Add(point.transform.position);
        }
    }

    /// <summary>
    /// The drawn path through the points. A spline passes smoothly through every point
    /// (Catmull-Rom). Otherwise corners stay sharp and each curve point pulls a quadratic curve
    /// from the previous point to the next one (or to the midpoint of two curve points in a row).
    /// </summary>
    public static List<Vector3> BuildPath(List<Vector3> points, List<bool> curves, bool closed, bool spline)
    {
        var path = new List<Vector3>();
        int n = points.Count;
        // Two points or fewer are copied as they are, and curve flags are ignored.
        if (n < 3)
        {
            path.AddRange(points);
            return path;
        }

        if (spline)
        {
            int segments = closed ? n : n - 1;
            for (int i = 0; i < segments; i++)
            {
                // Open ends clamp their outer neighbour to the end point, e.g. i = 0 uses
                // points[0] as p0.
                Vector3 p0 = points[closed ? (i - 1 + n) % n : Mathf.Max(i - 1, 0)];
                Vector3 p1 = points[i];
                Vector3 p2 = points[(i + 1) % n];
                Vector3 p3 = points[closed ? (i + 2) % n : Mathf.Min(i + 2, n - 1)];
                // t runs 0 to 11/12, so a segment's end comes from the next segment's start; an
                // open path then adds the last point explicitly.
                for (int s = 0; s < CurveSamples; s++)
                    path.Add(CatmullRom(p0, p1, p2, p3, (float)s / CurveSamples));
            }
            if (!closed)
                path.Add(points[n - 1]);
            return path;
        }

        path.Add(points[0]);
        for (int i = 1; i < n; i++)
        {
            // A curve point at the end of an open path has nothing to curve towards, so it stays a
            // corner.
            bool hasNext = i + 1 < n || closed;
            if (!curves[i] || !hasNext)
            {
                path.Add(points[i]);
                continue;
            }

            int next = (i + 1) % n;
            // The curve starts at the last path vertex, which may be the midpoint left by a
            // previous curve point.
            Vector3 start = path[path.Count - 1];
            // Two curve points in a row meet at their midpoint for a smooth join; wrapping to
            // point 0 always ends at point 0 itself.
            Vector3 end = curves[next] && next != 0 ? (points[i] + points[next]) * 0.5f : points[next];
            for (int s = 1; s <= CurveSamples; s++)
            {
                float t = (float)s / CurveSamples;
                // Quadratic Bezier with the curve point as control: for A(0,0), B(1,1), C(2,0) at
                // t = 0.5 this gives 0.25A + 0.5B + 0.25C = (1, 0.5).
                path.Add((1 - t) * (1 - t) * start + 2 * (1 - t) * t * points[i] + t * t * end);
            }

            // The next point was reached by the curve; it is not added again.
            if (end == points[next] && next != 0)
                i++;
        }
        return path;
    }

    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;
        // Uniform Catmull-Rom; it returns p1 at t = 0 and passes through every point.
        return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
    }

    #endregion

    #region Undo

    public LineShapeInfo GetInfo()
    {
        var points = new List<PointInfo>();
        foreach (GameObject point in Points)
        {
            if (point == null)
                continue;
            LinePointScript lp = point.GetComponent<LinePointScript>();
            // Saves local positions, unlike the world positions used for drawing.
            points.Add(new PointInfo(point.transform.localPosition, lp != null && lp.IsCurvePoint));
        }
        // Width is 0 when there is no renderer.
        return new LineShapeInfo(gameObject.name, code, islooped, splineMode, lr != null ? lr.startWidth : 0f,
            GetLineType(), GetColAsHex(), GetOpacity(), points, sortingOrder);
    }

    public string SaveLineData()
    {
        return JsonUtility.ToJson(GetInfo());
    }

    public void BeginPointEdit()
    {
        // Call before the change starts, so the snapshot holds the state before the edit.
        prevLineData = SaveLineData();
    }

    public void EndPointEdit(string actionName)
    {
        Redraw();
        RecordLineEditAction(actionName);
    }

    public void RecordLineEditAction(string actionName)
    {
        SaveBuildManager.RecordEdit(actionName, "LineShape", prevLineData, SaveLineData());
        // Cleared so that each snapshot is used for only one recorded edit.
        prevLineData = null;
    }

    #endregion
}
