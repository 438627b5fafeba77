/*
 * Draws the site boundary as a line that follows its corner objects. Every frame, LateUpdate asks
 * LineDrawController whether any corner moved since the remembered positions, and redraws only
 * when one did. Redraw rebuilds the closed path, applies the sorting order and stores the new
 * positions. An edit is bracketed: BeginPointEdit snapshots the JSON, and EndPointEdit redraws and
 * records the before/after pair as one undo step.
 */
using System.Collections.Generic;
using SaveBuildManagerNamespace;
using UnityEngine;

/// <summary>
/// The site boundary: a closed LineRenderer through its corner point objects (made from the site
/// boundary point prefab). Holds its code and sorting order and records its edits.
/// </summary>
public class SiteBoundaryController : MonoBehaviour
{
    public string code;
    public LineRenderer lr;
    public List<GameObject> Points = new List<GameObject>();
    public int sortingOrder;

    /// <summary>Snapshot taken before an edit; RecordSiteBoundaryEditAction compares against it.</summary>
    public string prevBoundaryData;

    /// <summary>
    /// The corner positions from the last Redraw; moved corners are detected against these.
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
    /// Runs after every Update, so corners dragged earlier in the frame are redrawn before
    /// rendering.
    /// </summary>
    private void LateUpdate()
    {
        if (LineDrawController.PointsMoved(Points, lastPointPositions))
            Redraw();
    }

    public GameObject AddPoint(GameObject pointPrefab, Vector3 localPosition)
    {
        GameObject point = LineDrawController.CreatePoint(pointPrefab, transform, localPosition, false);
        Points.Add(point);
        return point;
    }

    public void Redraw()
    {
        if (lr != null)
        {
            // The per-point flags returned alongside the positions are not needed here and are
            // discarded.
            List<Vector3> corners = LineDrawController.WorldPositions(Points, out List<bool> _);
            LineDrawController.ApplyPath(lr, corners, true);
            lr.sortingOrder = sortingOrder;
        }
        // Positions are stored even without a LineRenderer, so the same movement is not reported
        // again next frame.
        LineDrawController.RememberPositions(Points, lastPointPositions);
    }

    public string SaveSiteBoundaryData()
    {
        // Returns null when no SaveBuildManager instance exists; that null is then passed to
        // RecordEdit as the new state.
        return SaveBuildManager.Instance != null ? SaveBuildManager.Instance.SaveSiteBoundaryToJson(this) : null;
    }

    public void BeginPointEdit()
    {
        prevBoundaryData = SaveSiteBoundaryData();
    }

    public void EndPointEdit(string actionName)
    {
        // Redraws first, so the line matches the final corner positions even if LateUpdate has not
        // run yet this frame.
        Redraw();
        RecordSiteBoundaryEditAction(actionName);
    }

    public void RecordSiteBoundaryEditAction(string actionName)
    {
        SaveBuildManager.RecordEdit(actionName, "SiteBoundary", prevBoundaryData, SaveSiteBoundaryData());
        prevBoundaryData = null;
    }
}
