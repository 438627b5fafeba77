using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the pipe's overlay (an OverlayLine holding the pipe's reference label) laid over the
/// middle of the pipe, and shows or hides it with the pipe's other visuals. A pipe without an
/// overlay gets one from overlayPrefab. Lives on a child of the pipe.
/// </summary>
public class AddOverlaysScript : MonoBehaviour
{
    [Header("Owner")]
    public lineController line;

    [Header("Overlay")]
    public OverlayLine overlay;
    public GameObject overlayPrefab;

    private bool overlaysActive = true;

    private void Awake()
    {
        if (line == null)
            line = GetComponentInParent<lineController>();
        if (overlay == null)
            overlay = GetComponentInChildren<OverlayLine>(true);
    }

    /// <summary>
    /// Lays the overlay over the middle of the pipe's current centre line. A pipe with fewer than
    /// two points has no segment, so its overlay is hidden until it has one.
    /// </summary>
    public void UpdateLineOverlays()
    {
        if (line == null) return;

        if (overlay == null && overlayPrefab != null)
        {
            GameObject overlayObject = Instantiate(overlayPrefab, transform);
            overlayObject.name = "OverlayLine";
            overlay = overlayObject.GetComponent<OverlayLine>();
        }

        if (overlay == null) return;

        List<Vector3> points = line.GetPathPoints();
        bool hasSegment = points.Count >= 2;

        if (hasSegment)
            overlay.Place(line, points);

        bool show = overlaysActive && hasSegment;
        if (overlay.gameObject.activeSelf != show)
            overlay.gameObject.SetActive(show);
    }

    /// <summary>
    /// Shows or hides the pipe's overlay. Showing also lays it over the current centre line, since
    /// the pipe may have moved while it was hidden.
    /// </summary>
    public void SetOverlaysActive(bool active)
    {
        overlaysActive = active;

        if (active)
        {
            UpdateLineOverlays();
            return;
        }

        if (overlay != null)
            overlay.gameObject.SetActive(false);
    }
}
