using System.Collections.Generic;
using DrainPlan;
using UnityEngine;

/// <summary>
/// Draws the flow arrows of a pipe: chevrons placed evenly along each segment of the pipe's centre
/// line, pointing the way the pipe flows. Lives on a child of the pipe, so the pipe can hide the
/// arrows by deactivating this object. Each chevron is a small world-space LineRenderer child,
/// kept in a pool and reused.
/// </summary>
public class ArrowLineRenderer : MonoBehaviour
{
    [Header("Owner")]
    public lineController line;

    [Header("Arrows")]
    public ArrowType arrowType = ArrowType.Single;
    /// <summary>
    /// Arrows per segment, spread evenly: 1 sits at the middle, 2 at a third and two thirds.
    /// </summary>
    public int arrowCount = 1;
    /// <summary>
    /// Length of a chevron's wing in drawing units.
    /// </summary>
    public float arrowSize = 2f;
    /// <summary>
    /// Reverse flips the arrows against the order of the pipe's chambers.
    /// </summary>
    public Direction direction = Direction.Forward;

    private readonly List<LineRenderer> arrows = new List<LineRenderer>();
    private int usedArrows;

    /// <summary>
    /// Half-angle of a chevron, in degrees.
    /// </summary>
    private const float WingAngle = 30f;

    private void Awake()
    {
        if (line == null)
            line = GetComponentInParent<lineController>();
    }

    /// <summary>
    /// Arrows cleared while the pipe was hidden come back when it is shown again.
    /// </summary>
    private void OnEnable()
    {
        if (line != null && line.lineRenderer != null)
            UpdateArrows();
    }

    /// <summary>
    /// Hides every chevron. The pool is kept for the next UpdateArrows.
    /// </summary>
    public void ClearArrows()
    {
        for (int i = 0; i < arrows.Count; i++)
        {
            if (arrows[i] == null) continue;

            arrows[i].positionCount = 0;
            arrows[i].gameObject.SetActive(false);
        }

        usedArrows = 0;
    }

    /// <summary>
    /// Redraws the chevrons along the pipe's current centre line. A branched pipe flows towards
    /// its first chamber, so its arrows point backwards; Direction.Reverse flips them again.
    /// ArrowType.Double draws each arrow as two chevrons one wing-length apart.
    /// </summary>
    public void UpdateArrows()
    {
        ClearArrows();

        if (line == null || arrowType == ArrowType.None || arrowCount <= 0)
            return;

        List<Vector3> points = line.GetPathPoints();
        if (points.Count < 2)
            return;

        bool reversed = line.isbranched != (direction == Direction.Reverse);
        float scale = Mathf.Abs(transform.lossyScale.x);
        if (Mathf.Approximately(scale, 0f)) scale = 1f;
        float size = arrowSize * scale;

        for (int i = 0; i < points.Count - 1; i++)
        {
            Vector3 from = reversed ? points[i + 1] : points[i];
            Vector3 to = reversed ? points[i] : points[i + 1];

            Vector3 segment = to - from;
            segment.z = 0f;
            float length = segment.magnitude;
            if (length <= 0.0001f) continue;

            Vector3 dir = segment / length;

            for (int k = 0; k < arrowCount; k++)
            {
                float t = (k + 1f) / (arrowCount + 1f);
                Vector3 tip = from + dir * (length * t);

                if (arrowType == ArrowType.Double)
                {
                    // The pair is centred on the spot: one chevron half a wing ahead, one behind.
                    DrawChevron(tip + dir * (size * 0.5f), dir, size);
                    DrawChevron(tip - dir * (size * 0.5f), dir, size);
                }
                else
                {
                    DrawChevron(tip, dir, size);
                }
            }
        }
    }

    private void DrawChevron(Vector3 tip, Vector3 dir, float size)
    {
        LineRenderer chevron = GetArrowRenderer();

        Vector3 back = -dir * size;
        Vector3 wingA = Quaternion.Euler(0f, 0f, WingAngle) * back;
        Vector3 wingB = Quaternion.Euler(0f, 0f, -WingAngle) * back;

        tip.z = 0f;
        chevron.positionCount = 3;
        chevron.SetPosition(0, tip + wingA);
        chevron.SetPosition(1, tip);
        chevron.SetPosition(2, tip + wingB);
    }

    private LineRenderer GetArrowRenderer()
    {
        LineRenderer chevron;

        if (usedArrows < arrows.Count && arrows[usedArrows] != null)
        {
            chevron = arrows[usedArrows];
        }
        else
        {
            GameObject arrowObject = new GameObject("Arrow_" + usedArrows, typeof(RectTransform));
            arrowObject.transform.SetParent(transform, false);
            chevron = arrowObject.AddComponent<LineRenderer>();
            chevron.useWorldSpace = true;

            if (usedArrows < arrows.Count)
                arrows[usedArrows] = chevron;
            else
                arrows.Add(chevron);
        }

        usedArrows++;

        line.CopyRendererStyle(chevron);
        chevron.gameObject.SetActive(true);

        return chevron;
    }
}
