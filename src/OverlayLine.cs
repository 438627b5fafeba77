using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The overlay of a pipe: a rect laid over the middle of the pipe (along the segment there, as long
/// as it and hitThickness wide) that the pointer can hover, holding the pipe's reference label
/// (BindedRef) upright at the middle. Hovering it tells the drainage tool that the pointer is over
/// a pipe.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class OverlayLine : MonoBehaviour
{
    UIServiceHub app;

    [Header("Pipe")]
    public lineController line;

    [Header("Reference")]
    public GameObject BindedRef;

    /// <summary>
    /// Width of the hover area across the pipe, in drawing units.
    /// </summary>
    [Header("Hit Area")]
    public float hitThickness = 4f;
    public PointerDetect pointerDetect;

    private RectTransform rectTransform;
    private bool hovered;

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        rectTransform = GetComponent<RectTransform>();

        if (BindedRef == null)
        {
            ReferenceScript reference = GetComponentInChildren<ReferenceScript>(true);
            if (reference != null)
                BindedRef = reference.gameObject;
        }

        if (pointerDetect == null)
            pointerDetect = GetComponent<PointerDetect>();

        if (pointerDetect != null)
        {
            pointerDetect.onPointerEnter.AddListener(OnHoverEnter);
            pointerDetect.onPointerExit.AddListener(OnHoverExit);
        }
    }

    private void OnDisable()
    {
        // A hidden overlay can no longer be under the pointer.
        if (hovered)
            OnHoverExit();
    }

    /// <summary>
    /// Lays the overlay over the pipe drawn through points (world space): centred on the point
    /// halfway along the pipe's length, along the segment holding that point and as long as it.
    /// The reference label stays upright at the centre.
    /// </summary>
    public void Place(lineController owner, List<Vector3> points)
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();

        line = owner;

        float total = 0f;
        for (int i = 0; i < points.Count - 1; i++)
            total += Vector3.Distance(points[i], points[i + 1]);

        // Walks the segments until half the length is used up: with segments of 10 and 30, the
        // middle (20) lies 10 into the second one.
        float remaining = total * 0.5f;
        Vector3 start = points[0];
        Vector3 end = points[points.Count - 1];
        Vector3 middle = (start + end) * 0.5f;

        for (int i = 0; i < points.Count - 1; i++)
        {
            float length = Vector3.Distance(points[i], points[i + 1]);
            if (length <= 0.0001f) continue;

            start = points[i];
            end = points[i + 1];
            middle = Vector3.Lerp(start, end, Mathf.Clamp01(remaining / length));

            if (remaining <= length) break;
            remaining -= length;
        }

        start.z = 0f;
        end.z = 0f;
        middle.z = 0f;
        Vector3 segment = end - start;
        float angle = Mathf.Atan2(segment.y, segment.x) * Mathf.Rad2Deg;

        Transform parent = transform.parent;
        float parentScale = parent != null ? Mathf.Abs(parent.lossyScale.x) : 1f;
        if (Mathf.Approximately(parentScale, 0f)) parentScale = 1f;

        rectTransform.position = middle;
        rectTransform.rotation = Quaternion.Euler(0f, 0f, angle);
        rectTransform.sizeDelta = new Vector2(segment.magnitude / parentScale, hitThickness);

        Vector3 local = rectTransform.localPosition;
        local.z = 0f;
        rectTransform.localPosition = local;

        if (BindedRef != null)
        {
            // The label reads upright whatever the direction of the pipe.
            BindedRef.transform.position = middle;
            BindedRef.transform.rotation = Quaternion.identity;

            ReferenceScript reference = BindedRef.GetComponent<ReferenceScript>();
            if (reference != null)
            {
                reference.line = owner;
                reference.overlay = this;
            }
        }
    }

    private void OnHoverEnter()
    {
        hovered = true;
        if (app != null && app.drainageTool != null)
            app.drainageTool.isoverlayhover = true;
    }

    private void OnHoverExit()
    {
        hovered = false;
        if (app != null && app.drainageTool != null)
            app.drainageTool.isoverlayhover = false;
    }
}
