using DataModels;
using SaveBuildManagerNamespace;
using UnityEngine;

/// <summary>
/// The road tool's work on placed roads. A road piece is named "&lt;Shape&gt;_&lt;T|B|D&gt;" (Tarmac,
/// Brick, Default). ChangeRoadStyle swaps a road for the same shape in another style, keeping its
/// place, size, rotation, enclosure and code, and records the swap as one road edit.
/// </summary>
public class RoadTool : MonoBehaviour
{
    public GameObject ChangeRoadStyle(GameObject road, RoadToolSelector.RoadStyle style)
    {
        if (road == null) return null;

        RoadScript oldRoad = road.GetComponent<RoadScript>();
        string newName = RoadScript.ShapeName(road.name) + GetStyleSuffix(style);

        // The road already has this style: there is nothing to replace.
        if (road.name.Replace("(Clone)", string.Empty).Trim() == newName)
            return road;

        if (SaveBuildManager.Instance == null)
        {
            Debug.LogWarning("[RoadTool] No SaveBuildManager to build the styled road with.");
            return road;
        }

        RectTransform rect = road.GetComponent<RectTransform>();
        bool enclosed = oldRoad != null && oldRoad.enclosureParent != null && oldRoad.enclosureParent.gameObject.activeSelf;

        AssetInfo info = new AssetInfo(
            newName,
            road.transform.localPosition,
            rect != null ? (Vector3)rect.sizeDelta : Vector3.zero,
            road.transform.rotation.eulerAngles,
            enclosed,
            oldRoad != null ? oldRoad.code : string.Empty,
            1);

        GameObject replacement = SaveBuildManager.Instance.InstantiateAssetFromInfo(info);
        if (replacement == null) return road;

        if (replacement.transform.parent == road.transform.parent)
            replacement.transform.SetSiblingIndex(road.transform.GetSiblingIndex());

        RoadScript newRoad = replacement.GetComponent<RoadScript>();
        if (oldRoad != null && newRoad != null)
        {
            newRoad.prevRoadState = oldRoad.saveRoadData();
            newRoad.recordRoadEditAction("[Road] Change Style");
        }

        RepointSelection(road, replacement);

        road.SetActive(false);
        Destroy(road);

        return replacement;
    }

    private static string GetStyleSuffix(RoadToolSelector.RoadStyle style)
    {
        switch (style)
        {
            case RoadToolSelector.RoadStyle.Tarmac: return "_T";
            case RoadToolSelector.RoadStyle.Brick: return "_B";
            default: return "_D";
        }
    }

    /// <summary>
    /// The style editor and the selection follow the road to its replacement.
    /// </summary>
    private static void RepointSelection(GameObject oldRoad, GameObject newRoad)
    {
        StyleEditor styleEditor = FindFirstObjectByType<StyleEditor>();
        if (styleEditor != null && styleEditor.target == oldRoad)
            styleEditor.target = newRoad;

        UIServiceHub app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        if (app != null && app.objectSelectManager != null && app.objectSelectManager.Selected == oldRoad)
            app.objectSelectManager.Selected = newRoad;
    }
}
