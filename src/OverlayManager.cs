using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The overlay settings: grid and image opacity (with their sliders), the grid type ("Square" or
/// "Dot"), whether the overlay is a custom map picture or the geo map, and the viewer that
/// previews the overlay in the reference map tab.
/// </summary>
public class OverlayManager : MonoBehaviour
{
    private UIServiceHub app;

    [Header("Opacity")]
    public float GridOpacity = 0.9f;
    public float ImageOpacity = 0.5f;
    public Slider GridSlider;
    public Slider ImageOpacitySlider;

    [Header("Grid")]
    public string gridType = "Square";

    [Header("Overlay")]
    public bool isCustomMap;
    [SerializeField] private RawImage overlayViewer;

    /// <summary>The overlay is the geo map (the map display is on).</summary>
    public bool IsGeoMap => App != null && App.googleMapScript != null && App.googleMapScript.IsEnabled();

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Start()
    {
        if (GridSlider != null)
        {
            GridSlider.SetValueWithoutNotify(GridOpacity);
            GridSlider.onValueChanged.AddListener(_ => UpdateGridOpacity());
        }

        if (ImageOpacitySlider != null)
        {
            ImageOpacitySlider.SetValueWithoutNotify(ImageOpacity);
            ImageOpacitySlider.onValueChanged.AddListener(_ => UpdateImageOpacity(ImageOpacitySlider));
        }

        UpdateGridOpacity();
        if (ImageOpacitySlider != null)
            UpdateImageOpacity(ImageOpacitySlider);
    }

    /// <summary>Takes the grid opacity from its slider and applies it to the grid.</summary>
    public void UpdateGridOpacity()
    {
        if (GridSlider != null)
            GridOpacity = GridSlider.value;

        if (App != null && App.gridManager != null)
            App.gridManager.UpdateGrid();
    }

    /// <summary>Takes the image opacity from the slider and applies it to the overlay image.</summary>
    public void UpdateImageOpacity(Slider slider)
    {
        if (slider != null)
            ImageOpacity = slider.value;

        RawImage overlay = App != null && App.drawingManager != null ? App.drawingManager.overlayImage : null;
        if (overlay != null)
        {
            Color colour = overlay.color;
            colour.a = ImageOpacity;
            overlay.color = colour;
        }
    }

    /// <summary>Shows the texture in the overlay viewer.</summary>
    public void SetOverlayViewer(Texture texture)
    {
        if (overlayViewer == null)
            return;

        overlayViewer.texture = texture;
        overlayViewer.gameObject.SetActive(texture != null);
    }

    /// <summary>No overlay: the viewer is emptied and overlay editing is off.</summary>
    public void ResetOverlayViewer()
    {
        isCustomMap = false;
        SetOverlayViewer(null);

        if (App != null && App.tb != null && App.tb.OverlayEditButton != null)
            App.tb.OverlayEditButton.interactable = false;
    }

    /// <summary>
    /// A baked-in overlay (imageOnly) loads as a fixed picture: the overlay edit button, which opens
    /// the drag and zoom controls, is turned off; otherwise it stays on.
    /// </summary>
    public void MarkLoadedOverlayAsImageOnly(bool imageOnly)
    {
        if (App != null && App.tb != null && App.tb.OverlayEditButton != null)
            App.tb.OverlayEditButton.interactable = !imageOnly;
    }

    /// <summary>The part of the overlay texture on show, saved as UV_XY and UV_WH.</summary>
    public Rect GetOverlayUvRectForSave()
    {
        RawImage overlay = App != null && App.drawingManager != null ? App.drawingManager.overlayImage : null;
        if (overlay == null || overlay.texture == null)
            return new Rect(0f, 0f, 1f, 1f);

        return overlay.uvRect;
    }
}
