using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The open drawing: its file name and path, its grid size and the overlay image laid under it
/// (texture, scale, rotation, UV window and rect).
/// </summary>
public class DrawingManager : MonoBehaviour
{
    [Header("Drawing")]
    public RectTransform Drawing;           // the drawing canvas; renamed after the file on save
    public RawImage overlayImage;           // the reference picture under the drawing

    [Header("Drawing Info")]
    [SerializeField] private TextMeshProUGUI drawingInfoText;

    [Header("File")]
    public string FileName = "";
    public string FilePath = "";

    [Header("Grid")]
    public float GridSize = 100f;

    private RectTransform OverlayRect
    {
        get { return overlayImage != null ? overlayImage.GetComponent<RectTransform>() : null; }
    }

    /// <summary>
    /// Shows the drawing's name, path and grid in the info text and returns the same text.
    /// </summary>
    public string GetDrawingInfo()
    {
        string name = string.IsNullOrEmpty(FileName) ? "Untitled" : FileName;
        string path = string.IsNullOrEmpty(FilePath) ? "Not saved" : FilePath;
        string info = $"Name: {name}\nPath: {path}\nGrid: {GridSize:0}";

        if (drawingInfoText != null)
            drawingInfoText.text = info;

        return info;
    }

    // ---------------------------------------------------------------- overlay image

    public Vector3 GetImageScale()
    {
        RectTransform rect = OverlayRect;
        return rect != null ? rect.localScale : Vector3.one;
    }

    /// <summary>Scale of the overlay image, as saved with the drawing.</summary>
    public void SetImageProperties(Vector3 scale)
    {
        RectTransform rect = OverlayRect;
        if (rect == null || scale == Vector3.zero)
            return;

        rect.localScale = scale;
    }

    public Vector3 GetImageRotation()
    {
        RectTransform rect = OverlayRect;
        return rect != null ? rect.localEulerAngles : Vector3.zero;
    }

    public void SetImageRotation(Vector3 rotation)
    {
        RectTransform rect = OverlayRect;
        if (rect == null)
            return;

        rect.localEulerAngles = rotation;
    }

    /// <summary>
    /// The overlay image's rect as (x, y, width, height): its anchored position and size.
    /// </summary>
    public Vector4 GetBgRectSize()
    {
        RectTransform rect = OverlayRect;
        if (rect == null)
            return Vector4.zero;

        return new Vector4(rect.anchoredPosition.x, rect.anchoredPosition.y, rect.sizeDelta.x, rect.sizeDelta.y);
    }

    /// <summary>
    /// Applies a rect saved by GetBgRectSize. Files without one store zeros; the rect is then left
    /// as it is.
    /// </summary>
    public void SetBgRectSize(Vector4 rectSize)
    {
        RectTransform rect = OverlayRect;
        if (rect == null || rectSize.z <= 0f || rectSize.w <= 0f)
            return;

        rect.anchoredPosition = new Vector2(rectSize.x, rectSize.y);
        rect.sizeDelta = new Vector2(rectSize.z, rectSize.w);
    }

    /// <summary>The part of the overlay texture shown: origin and size in UV units.</summary>
    public void SetUV(Vector2 uvXY, Vector2 uvWH)
    {
        if (overlayImage == null)
            return;

        // Files without a UV window store zeros; the whole texture is shown then.
        if (uvWH.x <= 0f || uvWH.y <= 0f)
        {
            overlayImage.uvRect = new Rect(0f, 0f, 1f, 1f);
            return;
        }

        overlayImage.uvRect = new Rect(uvXY.x, uvXY.y, uvWH.x, uvWH.y);
    }
}
