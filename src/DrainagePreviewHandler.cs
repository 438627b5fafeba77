using DrainPlan;
using UnityEngine;

/// <summary>
/// The chamber preview of the drainage tool: a ghost of the chamber about to be placed that
/// follows the snapped cursor while a placement mode is on. Hovering an existing chamber hides it
/// (the click would attach to that chamber instead) and leaving shows it again.
/// </summary>
public class DrainagePreviewHandler : MonoBehaviour
{
    UIServiceHub app;

    [Header("Preview")]
    public RectTransform chamberPreview;

    /// <summary>
    /// Whether the ghost may show; it shows only while the drainage tool is placing.
    /// </summary>
    [Header("State")]
    public bool chamberPreviewEnabled = true;

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }

    private void LateUpdate()
    {
        UpdatePreview();
    }

    public void ToggleChamberPreview(bool show)
    {
        chamberPreviewEnabled = show;
        UpdatePreview();
    }

    /// <summary>
    /// Puts the preview back to its starting state: allowed to show, unrotated and unscaled.
    /// </summary>
    public void ResetPreviewState()
    {
        chamberPreviewEnabled = true;

        if (chamberPreview != null)
        {
            chamberPreview.localRotation = Quaternion.identity;
            chamberPreview.localScale = Vector3.one;
        }

        UpdatePreview();
    }

    private void UpdatePreview()
    {
        if (chamberPreview == null) return;

        if (app == null)
            app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();

        bool placing = app != null && app.drainageTool != null && app.drainageTool.placementType != PlacementType.None;
        bool show = placing && chamberPreviewEnabled;

        if (chamberPreview.gameObject.activeSelf != show)
            chamberPreview.gameObject.SetActive(show);

        if (!show) return;

        Vector3 position = app.gridManager != null
            ? app.gridManager.GetMouseWorldPos(false, true)
            : Camera.main.ScreenToWorldPoint(Input.mousePosition);

        position.z = 0f;
        chamberPreview.position = position;

        Vector3 local = chamberPreview.localPosition;
        local.z = 0f;
        chamberPreview.localPosition = local;
    }
}
