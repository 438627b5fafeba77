using System.Collections.Generic;
using SaveBuildManagerNamespace;
using UnityEngine;

/// <summary>
/// A plot: a closed outline (LineRenderer) through its point objects, filled by the MeshClickHandler
/// on the same object. Holds the plot's code, lock, outline style and sorting order, and records its
/// edits.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class LineGenerator : MonoBehaviour
{
    public string code;
    public LineRenderer lr;
    public List<GameObject> Points = new List<GameObject>();

    public bool islocked;
    public bool isOutline = true;
    public float outlineThickness = 1f;
    public List<string> outlineType = new List<string>();
    public int sortingOrder;

    /// <summary>Snapshot taken before an edit; RecordPlotEditAction compares against it.</summary>
    public string prevPlotData;

    private readonly List<Vector3> lastPointPositions = new List<Vector3>();
    private MeshClickHandler fill;

    private void Awake()
    {
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
        if (lr == null)
            lr = GetComponent<LineRenderer>();
        fill = GetComponent<MeshClickHandler>();
    }

    private void LateUpdate()
    {
        if (LineDrawController.PointsMoved(Points, lastPointPositions))
            Redraw();
    }

    public Color OutlineColour => lr != null ? lr.startColor : Color.black;

    public void SetOutline(bool visible, string hex, float opacity, float thickness)
    {
        isOutline = visible;
        if (thickness > 0f)
            outlineThickness = thickness;
        if (lr == null)
            return;

        Color c = SaveBuildManager.FromHex(hex, opacity, lr.startColor);
        lr.startColor = c;
        lr.endColor = c;
        lr.startWidth = outlineThickness;
        lr.endWidth = outlineThickness;
        lr.enabled = visible;
    }

    public GameObject AddPoint(GameObject pointPrefab, Vector3 localPosition, bool isCurvePoint)
    {
        GameObject point = LineDrawController.CreatePoint(pointPrefab, transform, localPosition, isCurvePoint);
        Points.Add(point);
        return point;
    }

    public void SetPointsVisible(bool visible)
    {
        LineDrawController.SetHandlesVisible(Points, visible);
    }

    /// <summary>The closed path through the points, in world space.</summary>
    public List<Vector3> GetWorldPath()
    {
        List<Vector3> world = LineDrawController.WorldPositions(Points, out List<bool> curves);
        return LineDrawController.BuildPath(world, curves, true, false);
    }

    /// <summary>Redraws the outline and the fill, and fits the plot's rect around its points.</summary>
    public void Redraw()
    {
        List<Vector3> path = GetWorldPath();
        if (lr != null)
        {
            LineDrawController.ApplyPath(lr, path, true);
            lr.enabled = isOutline;
            lr.sortingOrder = sortingOrder;
        }

        // The rect covers every point symmetrically about the pivot, so the fill can be clicked
        // anywhere inside the outline.
        RectTransform rect = GetComponent<RectTransform>();
        float maxX = 0f, maxY = 0f;
        foreach (Vector3 p in path)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            maxX = Mathf.Max(maxX, Mathf.Abs(local.x));
            maxY = Mathf.Max(maxY, Mathf.Abs(local.y));
        }
        rect.sizeDelta = new Vector2(maxX * 2f, maxY * 2f);

        if (fill == null)
            fill = GetComponent<MeshClickHandler>();
        if (fill != null)
            fill.SetVerticesDirty();

        LineDrawController.RememberPositions(Points, lastPointPositions);
    }

    public string SavePlotData()
    {
        return SaveBuildManager.Instance != null
            ? SaveBuildManager.Instance.SavePlotToJson(this, GetComponent<MeshClickHandler>())
            : null;
    }

    public void BeginPointEdit()
    {
        prevPlotData = SavePlotData();
    }

    public void EndPointEdit(string actionName)
    {
        Redraw();
        RecordPlotEditAction(actionName);
    }

    public void RecordPlotEditAction(string actionName)
    {
        SaveBuildManager.RecordEdit(actionName, "Plot", prevPlotData, SavePlotData());
        prevPlotData = null;
    }
}
