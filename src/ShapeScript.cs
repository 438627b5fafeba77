/*
 * Handles a drawn square, circle or foliage asset: selecting it on click, saving and restoring its
 * colours, taking undo snapshots and highlighting its scale handles. Clicks pass the object to
 * SaveBuildManager's selection. Colour getters and setters convert through its hex and float
 * helpers. SaveShapeData picks the asset or shape record by shapeIdentifier, and
 * RecordShapeEditAction pairs that JSON with prevShapeData, which a caller must fill before the
 * edit. Hover and selection are tracked in separate fields so that each highlight can be undone
 * without disturbing the other.
 */
using DataModels;
using SaveBuildManagerNamespace;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A square or circle shape (infill image plus an outline graphic), or a foliage asset (an image
/// with a bush or tree sprite). Holds its code and sorting order, reports its colours for saving
/// and records its own edits for undo.
/// </summary>
public class ShapeScript : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// When shapeIdentifier equals this value, the AssetInfo record and the "Asset" undo category
    /// are used instead of the shape ones.
    /// </summary>
    public const string AssetIdentifier = "asset";

    /// <summary>
    /// Only filled in Awake when empty, so a code already serialized on the object is kept.
    /// </summary>
    public string code;
    /// <summary>"square", "circle", or "asset" for foliage.</summary>
    public string shapeIdentifier = "square";
    /// <summary>
    /// Written into both the ShapeInfo and AssetInfo snapshots.
    /// </summary>
    public int sortingOrder;

    [Header("Visuals")]
    /// <summary>The fill: an Image for squares and foliage, a closed ShapeOutline for circles.</summary>
    public Graphic infill;
    public ShapeOutline outline;

    [Header("Scale points")]
    public Color pointColour = Color.white;
    public Color pointHoverColour = new Color(0.3f, 0.6f, 1f, 1f);
    public Color pointSelectedColour = new Color(0.1f, 0.4f, 1f, 1f);

    /// <summary>Snapshot taken before a transform edit; RecordShapeEditAction compares against it.</summary>
    public string prevShapeData;

    /// <summary>
    /// Kept apart from hoveredPoint so that leaving the selected handle with the pointer does not
    /// wipe its selection colour.
    /// </summary>
    private GameObject selectedPoint;
    private GameObject hoveredPoint;

    private bool IsAsset => shapeIdentifier == AssetIdentifier;

    private void Awake()
    {
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
        // Falls back to a Graphic on this same object when no infill is assigned.
        if (infill == null)
            infill = GetComponent<Graphic>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        SaveBuildManager.SelectElement(gameObject);
    }

    public string getShapeID()
    {
        return shapeIdentifier;
    }

    #region Colours

    public bool IsOutLine()
    {
        // An outline that exists but is inactive counts as no outline.
        return outline != null && outline.gameObject.activeSelf;
    }

    public string GetOutLineColourAsHex()
    {
        // With no outline assigned, black is reported so the saved record still has a colour.
        return SaveBuildManager.ToHex(outline != null ? outline.color : Color.black);
    }

    public string GetOutLineOpacity()
    {
        return SaveBuildManager.FloatToString(outline != null ? outline.color.a : 1f);
    }

    public float GetOutlineThickness()
    {
        return outline != null ? outline.OutlineThickness : 0f;
    }

    public string GetInfilColourAsHex()
    {
        return SaveBuildManager.ToHex(infill != null ? infill.color : Color.white);
    }

    public string GetInfilOpacity()
    {
        return SaveBuildManager.FloatToString(infill != null ? infill.color.a : 1f);
    }

    public void SetInfil(string hex, float opacity)
    {
        if (infill != null)
            infill.color = SaveBuildManager.FromHex(hex, opacity, infill.color);
    }

    public void SetOutline(bool visible, string hex, float opacity, float thickness)
    {
        if (outline == null)
            return;
        // Visibility is set first, but the colour is still applied when the outline is hidden, so
        // it is kept for later.
        outline.gameObject.SetActive(visible);
        outline.color = SaveBuildManager.FromHex(hex, opacity, outline.color);
        // A thickness of zero or less keeps the current thickness; this matches the 0 that
        // GetOutlineThickness reports for a missing outline.
        if (thickness > 0f)
            outline.OutlineThickness = thickness;
    }

    #endregion

    #region Undo snapshots

    public ShapeInfo GetShapeInfo()
    {
        RectTransform rect = GetComponent<RectTransform>();
        // Position is local, but rotation comes from the world rotation's Euler angles.
        return new ShapeInfo(code, getShapeID(), sortingOrder, gameObject.name, transform.localPosition,
            rect.sizeDelta, transform.rotation.eulerAngles, IsOutLine(), GetOutLineColourAsHex(),
            GetOutLineOpacity(), GetOutlineThickness(), GetInfilColourAsHex(), GetInfilOpacity());
    }

    public AssetInfo GetAssetInfo()
    {
        RectTransform rect = GetComponent<RectTransform>();
        Image image = infill as Image;
        // Uses the object's name when the infill is not an Image or has no sprite.
        string spriteName = image != null && image.sprite != null ? image.sprite.name : gameObject.name;
        return new AssetInfo(spriteName, transform.localPosition, rect.sizeDelta, transform.rotation.eulerAngles,
            false, code, sortingOrder);
    }

    /// <summary>The shape (or foliage asset) as the JSON its undo handler reads.</summary>
    public string SaveShapeData()
    {
        return IsAsset ? JsonUtility.ToJson(GetAssetInfo()) : JsonUtility.ToJson(GetShapeInfo());
    }

    public void RecordShapeEditAction(string actionName)
    {
        // The snapshot is cleared after recording, so each snapshot feeds exactly one undo step
        // and must be taken again before the next edit.
        SaveBuildManager.RecordEdit(actionName, IsAsset ? "Asset" : "Shape", prevShapeData, SaveShapeData());
        prevShapeData = null;
    }

    #endregion

    #region Scale points

    public void SelectPoint(GameObject point)
    {
        // Only a different, previously selected handle is reset; selecting the same handle again
        // just reapplies the selected colour.
        if (selectedPoint != null && selectedPoint != point)
            SetPointColour(selectedPoint, pointColour);

        selectedPoint = point;
        SetPointColour(point, pointSelectedColour);
    }

    /// <summary>Highlights the hovered handle and shows the shape's size in metres.</summary>
    public void pointHover(GameObject point)
    {
        hoveredPoint = point;
        // A hovered handle that is already selected keeps its selected colour.
        if (point != selectedPoint)
            SetPointColour(point, pointHoverColour);

        RectTransform rect = GetComponent<RectTransform>();
        if (GlobalRefs.App != null && GlobalRefs.App.prompt != null && rect != null)
        {
            // Size in drawing units divided by units per metre; for example, 250 units at 100
            // units per metre shows as 2.50m.
            float w = rect.sizeDelta.x / SaveBuildManager.UnitsPerMeter;
            float h = rect.sizeDelta.y / SaveBuildManager.UnitsPerMeter;
            GlobalRefs.App.prompt.SendPrompt($"{w:0.00}m x {h:0.00}m");
        }
    }

    public void pointHoverExit()
    {
        // The selected handle keeps its selection colour when the pointer leaves it.
        if (hoveredPoint != null && hoveredPoint != selectedPoint)
            SetPointColour(hoveredPoint, pointColour);
        hoveredPoint = null;
    }

    private static void SetPointColour(GameObject point, Color colour)
    {
        // Handles without an Image are silently skipped.
        Image image = point != null ? point.GetComponent<Image>() : null;
        if (image != null)
            image.color = colour;
    }

    #endregion
}
