using System.Collections.Generic;
using DataModels;
using SaveBuildManagerNamespace;
using UnityEngine;

/// <summary>
/// The dimension tool. While isDimensionTool is on, a click on a chamber places the first bracket
/// on it and a click on another chamber places the second one: a dimension is built between the two
/// (brackets anchored to the two chambers and a text with the distance in metres) and recorded as
/// one "Dimension" Create step.
/// Between the clicks the second bracket's preview follows the snapped mouse, or sits on the
/// hovered chamber it is snapped to. The toolbar's Dimension button toggles the tool; Escape and the
/// select tool turn it off, which drops a half-made dimension.
/// </summary>
public class DimensionTool : MonoBehaviour
{
    public bool isDimensionTool;

    [Header("Preview")]
    public RectTransform firstBracketPreview;
    public RectTransform secondBracketPreview;

    [Header("Dimension")]
    public float fontSize = 20f;

    private bool hasFirstPoint;
    private GameObject firstTarget;
    private Vector3 firstPoint;

    private bool secondSnapped;
    private Vector3 secondSnapPoint;

    private UIServiceHub app;

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }

    /// <summary>
    /// The toolbar's Dimension button: turns the tool on (the selection is dropped, so its box does
    /// not cover the chamber, and the select button no longer shows as the chosen tool), or, when it
    /// is on, goes back to the select tool.
    /// </summary>
    public void ToggleDimensionTool()
    {
        if (isDimensionTool)
        {
            app.selectionManager.SelectTool(true);
            return;
        }

        isDimensionTool = true;
        app.menuManager.DeselectObjectsExcept(null);
        if (app.selectionManager.selectButton != null)
            app.selectionManager.selectButton.interactable = true;
    }

    private void Update()
    {
        if (isDimensionTool && Input.GetKeyDown(KeyCode.Escape))
            app.selectionManager.SelectTool(true);

        if (!isDimensionTool)
        {
            if (hasFirstPoint) CancelDimension();
            return;
        }

        if (hasFirstPoint && secondBracketPreview != null)
        {
            Vector3 position = secondSnapped ? secondSnapPoint : GetSnappedMousePosition();
            position.z = 0f;
            secondBracketPreview.position = position;
        }
    }

    /// <summary>
    /// A click on a drawing element with the tool on: the first click sets the start, the second
    /// (on another element) builds the dimension.
    /// </summary>
    public void AddDimension(GameObject target, string targetTag)
    {
        if (!isDimensionTool || target == null) return;

        Vector3 point = target.transform.position;
        point.z = 0f;

        if (!hasFirstPoint)
        {
            hasFirstPoint = true;
            firstTarget = target;
            firstPoint = point;
            secondSnapped = false;
            ShowPreview(firstBracketPreview, firstPoint);
            ShowPreview(secondBracketPreview, GetSnappedMousePosition());
            return;
        }

        if (target == firstTarget) return;

        CreateDimension(firstPoint, point, AnchorCode(firstTarget), AnchorCode(target));
        CancelDimension();
    }

    public void SnapSecondBracket(Vector3 position)
    {
        if (!hasFirstPoint) return;

        secondSnapped = true;
        secondSnapPoint = position;
        secondSnapPoint.z = 0f;

        if (secondBracketPreview != null)
            secondBracketPreview.position = secondSnapPoint;
    }

    public void ClearSecondBracketSnap()
    {
        secondSnapped = false;
    }

    private void CancelDimension()
    {
        hasFirstPoint = false;
        firstTarget = null;
        secondSnapped = false;
        HidePreview(firstBracketPreview);
        HidePreview(secondBracketPreview);
    }

    /// <summary>
    /// Builds the dimension under the dimension parent: a bracket at each end, turned to the
    /// measured line, and the measurement text at the middle.
    /// </summary>
    private GameObject CreateDimension(Vector3 worldStart, Vector3 worldEnd, string startAnchor, string endAnchor)
    {
        SaveManager saveManager = app != null ? app.saveManager : FindFirstObjectByType<SaveManager>();
        if (saveManager == null || saveManager.DimensionParent == null || SaveBuildManager.Instance == null)
        {
            Debug.LogWarning("[DimensionTool] No dimension parent or builder to add a dimension with.");
            return null;
        }

        Transform parent = saveManager.DimensionParent;
        Vector3 start = parent.InverseTransformPoint(worldStart);
        Vector3 end = parent.InverseTransformPoint(worldEnd);
        start.z = 0f;
        end.z = 0f;

        Vector3 middle = (start + end) * 0.5f;
        Vector3 delta = end - start;
        float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
        Vector3 rotation = new Vector3(0f, 0f, angle);

        var parts = new List<PosSizeinfo>
        {
            new PosSizeinfo("Bracket_Start", string.Empty, start - middle, Vector3.zero, rotation),
            new PosSizeinfo("Bracket_End", string.Empty, end - middle, Vector3.zero, rotation),
            new PosSizeinfo("Text", string.Empty, Vector3.zero, Vector3.zero, rotation),
        };

        // The brackets are anchored to the chambers they were placed on ("codeA;codeB"), so they
        // follow them.
        string anchors = startAnchor + ";" + endAnchor;
        DimensionInfo info = new DimensionInfo("Dimension", middle, parts, fontSize, anchors, SaveBuildManager.NewCode());
        GameObject dimension = SaveBuildManager.Instance.InstantiateDimensionFromInfo(info);
        if (dimension == null) return null;

        DimensionScript script = dimension.GetComponent<DimensionScript>();
        if (script != null)
            script.UpdateMeasurement();

        if (script != null && ActionManager.Instance != null)
        {
            ActionManager.Instance.AddAction("Add Dimension", ActionManager.ActionType.Create,
                SaveBuildManager.Instance.SaveDimensionToJson(script), "Dimension");
        }

        saveManager.hasUnsavedChanges = true;
        return dimension;
    }

    private static string AnchorCode(GameObject target)
    {
        ChamberProperties chamber = target != null ? target.GetComponent<ChamberProperties>() : null;
        return chamber != null ? chamber.code : string.Empty;
    }

    private Vector3 GetSnappedMousePosition()
    {
        GridManager grid = app != null && app.gridManager != null ? app.gridManager : FindFirstObjectByType<GridManager>();
        return grid != null ? grid.GetMouseWorldPos(false, true) : Input.mousePosition;
    }

    private static void ShowPreview(RectTransform preview, Vector3 position)
    {
        if (preview == null) return;
        position.z = 0f;
        preview.position = position;
        if (!preview.gameObject.activeSelf)
            preview.gameObject.SetActive(true);
    }

    private static void HidePreview(RectTransform preview)
    {
        if (preview != null && preview.gameObject.activeSelf)
            preview.gameObject.SetActive(false);
    }
}
