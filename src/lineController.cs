using System.Collections;
using System.Collections.Generic;
using DrainPlan;
using SaveBuildManagerNamespace;
using UnityEngine;

/// <summary>
/// A pipe between chambers. The pipe is drawn through its chambers (dots) in order: each dot gives
/// the point the pipe uses on it (its connection node, an attach port at a branch end, or, for a
/// blind node on a multi-lane pipe, its logical centre-line position). The LineRenderer works in
/// world space. A pipe with lineCount above 1 is drawn as parallel lanes around that centre line.
/// Arrows and the reference overlays live on child objects and follow the geometry.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class lineController : MonoBehaviour
{
    UIServiceHub app;

    [Header("")]
    public string code;

    [Header("Chambers")]
    public List<ChamberProperties> dots = new List<ChamberProperties>();

    [Header("Pipe")]
    public SewerType sewerType;
    public bool blindline;
    /// <summary>
    /// A branched pipe flows towards its first dot, so its arrows point the other way and its dot 0
    /// is its final chamber.
    /// </summary>
    public bool isbranched;
    public bool isDownStream;
    public bool isgullyline;
    public int lineCount = 1;

    [Header("Style")]
    [SerializeField] private LineType _lineType = LineType.Default;

    /// <summary>
    /// Distance in drawing units between neighbouring lanes of a multi-lane pipe.
    /// </summary>
    [Header("Parallel Lanes")]
    public float laneSpacing = 2f;

    [Header("Branch Ports")]
    public ChamberBranchPort branchStartPort = ChamberBranchPort.Center;
    public ChamberBranchPort branchEndPort = ChamberBranchPort.Center;
    public bool hasExplicitBranchStartPort;
    public bool hasExplicitBranchEndPort;

    [Header("Renderers")]
    public LineRenderer lineRenderer;
    public ArrowLineRenderer arrowlinerenderer;
    public AddOverlaysScript AddOverlaysScript;

    [Header("Labels")]
    public List<LabelController> labels = new List<LabelController>();

    private readonly List<LineRenderer> laneRenderers = new List<LineRenderer>();
    private readonly List<Vector3> pathPoints = new List<Vector3>();

    private bool rebuildPending;
    private bool pendingRebuildPoints;
    private bool pendingRefreshNewLine;

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();

        if (lineRenderer == null)
            lineRenderer = GetComponent<LineRenderer>();
        if (arrowlinerenderer == null)
            arrowlinerenderer = GetComponentInChildren<ArrowLineRenderer>(true);
        if (AddOverlaysScript == null)
            AddOverlaysScript = GetComponentInChildren<AddOverlaysScript>(true);

        lineRenderer.useWorldSpace = true;
    }

    private void Start()
    {
        RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true, refreshNewLine: true);
    }

    /// <summary>
    /// Chambers can move without telling their pipes (the drawing is panned or zoomed, a chamber is
    /// placed by code). When the drawn points no longer match the chambers, the pipe is rebuilt.
    /// </summary>
    private void LateUpdate()
    {
        if (rebuildPending) return;

        CollectPathPoints(pathPoints);
        if (pathPoints.Count != lineRenderer.positionCount)
        {
            RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true);
            return;
        }

        for (int i = 0; i < pathPoints.Count; i++)
        {
            if (pathPoints[i] != lineRenderer.GetPosition(i))
            {
                RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true);
                return;
            }
        }
    }

    private void OnDisable()
    {
        // A coroutine stops with its object, so a queued rebuild would otherwise stay pending.
        rebuildPending = false;
    }

    #region Geometry

    /// <summary>
    /// Rebuilds the drawn line from the chambers at once. rebuildPoints also lays the overlay (the
    /// reference label) over the new line, rebuildArrows redraws the arrows, and refreshNewLine
    /// re-applies the pipe's style to its renderers (and redraws the arrows with it).
    /// </summary>
    public void RebuildGeometryNow(bool rebuildPoints = false, bool rebuildArrows = false, bool refreshNewLine = false)
    {
        if (refreshNewLine)
            ApplyLineStyle();

        CollectPathPoints(pathPoints);

        lineRenderer.positionCount = pathPoints.Count;
        for (int i = 0; i < pathPoints.Count; i++)
            lineRenderer.SetPosition(i, pathPoints[i]);

        UpdateLaneRenderers(pathPoints);

        if (rebuildPoints)
            RefreshOverlaysAfterGeometry();

        if (rebuildArrows || refreshNewLine)
            RefreshArrowsAfterGeometry();

        ReportRunLength();
    }

    /// <summary>
    /// Queues one rebuild for the end of the frame. Requests made in the same frame are merged, so a
    /// chamber dragged across many updates rebuilds its pipes once per frame, after every move.
    /// </summary>
    public void RequestGeometryRebuild(bool rebuildPoints = false, bool refreshNewLine = false)
    {
        pendingRebuildPoints |= rebuildPoints;
        pendingRefreshNewLine |= refreshNewLine;

        if (!isActiveAndEnabled)
        {
            // An inactive object cannot run the end-of-frame routine, so it rebuilds now.
            FlushPendingRebuild();
            return;
        }

        if (rebuildPending) return;

        rebuildPending = true;
        StartCoroutine(RebuildAtEndOfFrame());
    }

    private IEnumerator RebuildAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();
        FlushPendingRebuild();
    }

    private void FlushPendingRebuild()
    {
        bool points = pendingRebuildPoints;
        bool newLine = pendingRefreshNewLine;

        rebuildPending = false;
        pendingRebuildPoints = false;
        pendingRefreshNewLine = false;

        RebuildGeometryNow(rebuildPoints: points, refreshNewLine: newLine);
    }

    /// <summary>
    /// The centre-line points of the pipe in world space, one for each chamber that still exists.
    /// </summary>
    public List<Vector3> GetPathPoints()
    {
        List<Vector3> points = new List<Vector3>();
        CollectPathPoints(points);
        return points;
    }

    private void CollectPathPoints(List<Vector3> points)
    {
        points.Clear();

        for (int i = 0; i < dots.Count; i++)
        {
            ChamberProperties dot = dots[i];
            if (dot == null) continue;

            points.Add(GetDotPosition(dot, i));
        }
    }

    /// <summary>
    /// The point this pipe uses on a chamber. A blind node sitting on one lane of a multi-lane pipe
    /// that owns it is drawn at its logical centre-line position; a branch end attached to a port
    /// uses that port; any other chamber uses its connection node, or its own position without one.
    /// </summary>
    private Vector3 GetDotPosition(ChamberProperties dot, int index)
    {
        Vector3 position;

        if (UsesBlindLogicalPosition(dot))
        {
            position = dot.blindLogicalPosition;
        }
        else if (index == 0 && hasExplicitBranchStartPort)
        {
            position = GetPortPosition(dot, branchStartPort);
        }
        else if (index == dots.Count - 1 && hasExplicitBranchEndPort)
        {
            position = GetPortPosition(dot, branchEndPort);
        }
        else
        {
            position = GetNodePosition(dot);
        }

        position.z = 0f;
        return position;
    }

    private bool UsesBlindLogicalPosition(ChamberProperties dot)
    {
        if (blindline || lineCount <= 1 || !dot.ChamberBlind || dot.blindTargetLane < 0)
            return false;

        return dot.line == this ||
               dot.blindTargetCoreLineCode == code ||
               (dot.LineControllers != null && dot.LineControllers.Contains(this));
    }

    private static Vector3 GetNodePosition(ChamberProperties dot)
    {
        return dot.node != null ? dot.node.transform.position : dot.transform.position;
    }

    private static Vector3 GetPortPosition(ChamberProperties dot, ChamberBranchPort port)
    {
        if (port == ChamberBranchPort.AttachPointA && dot.AttachPointA != null)
            return dot.AttachPointA.transform.position;

        if (port == ChamberBranchPort.AttachPointB && dot.AttachPointB != null)
            return dot.AttachPointB.transform.position;

        return GetNodePosition(dot);
    }

    #endregion

    #region Parallel Lanes

    /// <summary>
    /// The world position of a point of the centre line moved sideways onto one lane. Lanes are
    /// spaced laneSpacing apart and centred on the centre line: with lineCount 3, lane 0 is one
    /// spacing to the right of the direction of flow, lane 1 the centre and lane 2 one spacing to
    /// the left. The side is taken from the segment nearest the point.
    /// </summary>
    public Vector3 GetParallelLaneWorldPosition(Vector3 logicalPosition, int lane)
    {
        logicalPosition.z = 0f;

        int safeLineCount = Mathf.Max(1, lineCount);
        if (safeLineCount <= 1)
            return logicalPosition;

        lane = Mathf.Clamp(lane, 0, safeLineCount - 1);

        CollectPathPoints(pathPoints);
        Vector3 normal = GetNearestSegmentNormal(pathPoints, logicalPosition);

        return logicalPosition + normal * GetLaneOffset(lane) * GetWorldScale();
    }

    private float GetLaneOffset(int lane)
    {
        int safeLineCount = Mathf.Max(1, lineCount);
        return (lane - (safeLineCount - 1) * 0.5f) * laneSpacing;
    }

    private float GetWorldScale()
    {
        float scale = transform.lossyScale.x;
        return Mathf.Approximately(scale, 0f) ? 1f : scale;
    }

    private static Vector3 GetNearestSegmentNormal(List<Vector3> points, Vector3 position)
    {
        Vector3 normal = Vector3.zero;
        float best = float.MaxValue;

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 a = points[i];
            Vector3 b = points[i + 1];
            Vector3 segment = b - a;
            float length = segment.magnitude;
            if (length <= 0.0001f) continue;

            Vector3 dir = segment / length;
            float t = Mathf.Clamp(Vector3.Dot(position - a, dir), 0f, length);
            float distance = (a + dir * t - position).sqrMagnitude;

            if (distance < best)
            {
                best = distance;
                normal = new Vector3(-dir.y, dir.x, 0f);
            }
        }

        return normal;
    }

    private static Vector3 GetSegmentNormal(Vector3 a, Vector3 b)
    {
        Vector3 segment = b - a;
        segment.z = 0f;
        if (segment.sqrMagnitude <= 0.00000001f)
            return Vector3.zero;

        segment.Normalize();
        return new Vector3(-segment.y, segment.x, 0f);
    }

    /// <summary>
    /// Draws one renderer per lane when the pipe has more than one. Each lane keeps a constant
    /// distance from the centre line, with mitred corners. A single-lane pipe uses the main renderer
    /// only.
    /// </summary>
    private void UpdateLaneRenderers(List<Vector3> centre)
    {
        int safeLineCount = Mathf.Max(1, lineCount);

        if (safeLineCount <= 1)
        {
            ClearLaneRenderers();
            lineRenderer.enabled = true;
            return;
        }

        lineRenderer.enabled = false;

        while (laneRenderers.Count > safeLineCount)
        {
            LineRenderer extra = laneRenderers[laneRenderers.Count - 1];
            laneRenderers.RemoveAt(laneRenderers.Count - 1);
            if (extra != null) Destroy(extra.gameObject);
        }

        while (laneRenderers.Count < safeLineCount)
        {
            GameObject laneObject = new GameObject("Lane_" + laneRenderers.Count, typeof(RectTransform));
            laneObject.transform.SetParent(transform, false);
            LineRenderer laneRenderer = laneObject.AddComponent<LineRenderer>();
            laneRenderer.useWorldSpace = true;
            CopyRendererStyle(laneRenderer);
            laneRenderers.Add(laneRenderer);
        }

        float worldScale = GetWorldScale();

        for (int lane = 0; lane < laneRenderers.Count; lane++)
        {
            LineRenderer laneRenderer = laneRenderers[lane];
            float offset = GetLaneOffset(lane) * worldScale;

            laneRenderer.positionCount = centre.Count;

            for (int i = 0; i < centre.Count; i++)
            {
                Vector3 previousNormal = i > 0 ? GetSegmentNormal(centre[i - 1], centre[i]) : Vector3.zero;
                Vector3 nextNormal = i < centre.Count - 1 ? GetSegmentNormal(centre[i], centre[i + 1]) : Vector3.zero;

                Vector3 miter = previousNormal + nextNormal;
                Vector3 point = centre[i];

                if (miter.sqrMagnitude > 0.00000001f)
                {
                    miter.Normalize();
                    Vector3 reference = previousNormal != Vector3.zero ? previousNormal : nextNormal;
                    // The miter is lengthened so both lane segments stay at the full offset; very
                    // sharp corners are limited to twice the offset.
                    float cos = Mathf.Max(Vector3.Dot(miter, reference), 0.5f);
                    point += miter * (offset / cos);
                }

                point.z = 0f;
                laneRenderer.SetPosition(i, point);
            }
        }
    }

    private void ClearLaneRenderers()
    {
        for (int i = 0; i < laneRenderers.Count; i++)
        {
            if (laneRenderers[i] != null)
                Destroy(laneRenderers[i].gameObject);
        }
        laneRenderers.Clear();
    }

    /// <summary>
    /// Places every blind node that sits on a lane of this pipe back onto that lane, from the
    /// logical position and lane stored on the node. Single-lane pipes keep their blind nodes at
    /// their own positions, which are already the logical ones.
    /// </summary>
    public void RestoreBlindPointVisualPositions()
    {
        if (blindline || lineCount <= 1) return;

        for (int i = 0; i < dots.Count; i++)
        {
            ChamberProperties dot = dots[i];
            if (dot == null || !UsesBlindLogicalPosition(dot)) continue;

            Vector3 lanePosition = GetParallelLaneWorldPosition(dot.blindLogicalPosition, dot.blindTargetLane);
            lanePosition.z = 0f;
            dot.transform.position = lanePosition;

            Vector3 local = dot.transform.localPosition;
            local.z = 0f;
            dot.transform.localPosition = local;
        }
    }

    #endregion

    #region Style

    /// <summary>
    /// The pipe's colour is the main renderer's colour; lanes and arrows copy it.
    /// </summary>
    public Color lineColor
    {
        get => lineRenderer.startColor;
        set
        {
            lineRenderer.startColor = value;
            lineRenderer.endColor = value;
            ApplyLineStyle();
        }
    }

    /// <summary>
    /// The pipe's thickness is the main renderer's width.
    /// </summary>
    public float lineThickness
    {
        get => lineRenderer.startWidth;
        set
        {
            lineRenderer.startWidth = value;
            lineRenderer.endWidth = value;
            ApplyLineStyle();
        }
    }

    /// <summary>
    /// Setting the line type swaps the renderer's material for that type, when one is supplied.
    /// </summary>
    public LineType lineType
    {
        get => _lineType;
        set
        {
            _lineType = value;
            ApplyLineStyle();
        }
    }

    /// <summary>
    /// Copies the pipe's style to every lane.
    /// </summary>
    private void ApplyLineStyle()
    {
        for (int i = 0; i < laneRenderers.Count; i++)
        {
            if (laneRenderers[i] != null)
                CopyRendererStyle(laneRenderers[i]);
        }
    }

    /// <summary>Gives another renderer (a lane, an arrow) the pipe's colour, width and order.</summary>
    public void CopyRendererStyle(LineRenderer target)
    {
        target.startColor = lineRenderer.startColor;
        target.endColor = lineRenderer.endColor;
        target.startWidth = lineRenderer.startWidth;
        target.endWidth = lineRenderer.endWidth;
        target.sortingOrder = lineRenderer.sortingOrder;
    }

    #endregion

    #region Dots

    /// <summary>
    /// Takes a chamber off this pipe, in both directions: it leaves dots and the pipe leaves the
    /// chamber's LineControllers (and its primary line when it was this one). The pipe is redrawn.
    /// </summary>
    public void RemoveDot(ChamberProperties dot)
    {
        if (dot == null) return;

        dots.Remove(dot);

        if (dot.LineControllers != null)
            dot.LineControllers.Remove(this);

        if (dot.line == this)
            dot.line = null;

        ReindexDots();
        RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true);
    }

    /// <summary>
    /// Puts a chamber into the pipe at the given index (clamped into range) and links the pipe to
    /// the chamber. A chamber with no primary line takes one.
    /// </summary>
    public void InsertDot(int index, ChamberProperties dot)
    {
        if (dot == null) return;

        index = Mathf.Clamp(index, 0, dots.Count);
        dots.Insert(index, dot);

        if (dot.LineControllers == null)
            dot.LineControllers = new List<lineController>();

        if (!dot.LineControllers.Contains(this))
            dot.LineControllers.Add(this);

        if (dot.line == null && !dot.ChamberBlind)
            dot.SetPrimaryLine();

        ReindexDots();
    }

    private void ReindexDots()
    {
        for (int i = 0; i < dots.Count; i++)
        {
            if (dots[i] != null)
                dots[i].index = i;
        }
    }

    /// <summary>
    /// Removes this pipe. With a chamber given, only that chamber's segments go: the chamber leaves
    /// the pipe and the pipe stays while two chambers remain. When the whole pipe goes and
    /// recordAction is true, one "Line" Delete record is added (joining any open action group) that
    /// restores the pipe, its run and each chamber's primary line. The run container is removed
    /// with its last pipe.
    /// </summary>
    public void RemoveLineSegment(ChamberProperties removedDot, bool recordAction)
    {
        if (removedDot != null && dots.Contains(removedDot))
        {
            RemoveDot(removedDot);
            removedDot.SetPrimaryLine();

            if (CountLiveDots() >= 2)
                return;
        }

        if (recordAction && ActionManager.Instance != null && SaveBuildManager.Instance != null)
        {
            Transform run = transform.parent;
            var payload = new ActionManager.LineDeletePayload
            {
                lineJson = SaveBuildManager.Instance.SaveLineToJson(this),
                runContainerName = run != null ? run.name : string.Empty,
                runContainerLocalPosition = run != null ? run.localPosition : Vector3.zero,
                runType = sewerType
            };

            for (int i = 0; i < dots.Count; i++)
            {
                ChamberProperties dot = dots[i];
                if (dot == null) continue;

                payload.dotCodes.Add(dot.code);
                payload.dotWasMain.Add(dot.line == this);
            }

            ActionManager.Instance.AddAction("Delete Pipe", ActionManager.ActionType.Delete, JsonUtility.ToJson(payload), "Line", null);
        }

        foreach (ChamberProperties dot in new List<ChamberProperties>(dots))
        {
            if (dot == null) continue;

            dot.LineControllers?.Remove(this);

            if (dot.line == this)
            {
                dot.line = null;
                // A blind node keeps its primary line through linecode, so only other chambers
                // pick a new one here.
                if (!dot.ChamberBlind)
                    dot.SetPrimaryLine();
            }
        }

        Transform parentBefore = transform.parent;

        // Detached first: Destroy only completes at the end of the frame, and the run check below
        // must no longer count this pipe.
        transform.SetParent(null, false);
        Destroy(gameObject);

        if (parentBefore != null && parentBefore.GetComponentsInChildren<lineController>(true).Length == 0)
            Destroy(parentBefore.gameObject);

        if (app != null && app.saveManager != null)
            app.saveManager.hasUnsavedChanges = true;
    }

    private int CountLiveDots()
    {
        int count = 0;
        for (int i = 0; i < dots.Count; i++)
        {
            if (dots[i] != null) count++;
        }
        return count;
    }

    #endregion

    #region Arrows, Overlays, Length

    public void RefreshArrowsAfterGeometry()
    {
        if (arrowlinerenderer == null) return;

        // UpdateArrows clears the previous chevrons itself.
        arrowlinerenderer.UpdateArrows();
    }

    public void RefreshOverlaysAfterGeometry()
    {
        if (AddOverlaysScript == null) return;

        AddOverlaysScript.UpdateLineOverlays();
    }

    /// <summary>
    /// Length of the centre line in metres, at 14.4 drawing units per metre. World distances are
    /// divided by the pipe's world scale so the drawing's zoom does not change the result.
    /// </summary>
    private float GetLengthMeters()
    {
        CollectPathPoints(pathPoints);

        float length = 0f;
        for (int i = 0; i < pathPoints.Count - 1; i++)
            length += Vector3.Distance(pathPoints[i], pathPoints[i + 1]);

        return length / GetWorldScale() / SaveBuildManager.UnitsPerMeter;
    }

    /// <summary>
    /// While this pipe is the one being drawn, the edit-mode bar shows the length of its run: every
    /// pipe in the same run container.
    /// </summary>
    private void ReportRunLength()
    {
        if (app == null || app.drainageTool == null || app.interfaceManager == null) return;
        if (app.drainageTool.CurrentLine != this) return;

        float runLength = 0f;
        if (transform.parent != null)
        {
            foreach (lineController runLine in transform.parent.GetComponentsInChildren<lineController>())
                runLength += runLine.GetLengthMeters();
        }
        else
        {
            runLength = GetLengthMeters();
        }

        app.interfaceManager.SetCurrentRunLength(runLength);
    }

    #endregion
}
