using System.Collections.Generic;
using DataModels;
using SaveBuildManagerNamespace;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A road piece named "&lt;Shape&gt;_&lt;T|B|D&gt;" (Tarmac, Brick, Default). Holds its code, style and
/// enclosure (the kerb outline child shown when the road is enclosed), and records its edits.
/// </summary>
public class RoadScript : MonoBehaviour, IPointerClickHandler
{
    public enum roadStyle { Default, Tarmac, Brick }

    public string code;
    public roadStyle style;

    /// <summary>The enclosure drawn around the piece; active when the road is enclosed.</summary>
    public Transform enclosureParent;

    /// <summary>Snapshot taken before a transform edit; recordRoadEditAction compares against it.</summary>
    public string prevRoadState;

    private static readonly List<RoadScript> liveRoads = new List<RoadScript>();

    private void Awake()
    {
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
    }

    private void OnEnable()
    {
        if (!liveRoads.Contains(this))
            liveRoads.Add(this);
    }

    private void OnDisable()
    {
        liveRoads.Remove(this);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        SaveBuildManager.SelectElement(gameObject);
    }

    public bool IsEnclosed => enclosureParent != null && enclosureParent.gameObject.activeSelf;

    /// <summary>The piece's shape name without its style suffix: "Road_bend_90_T" gives "Road_bend_90".</summary>
    public static string ShapeName(string name)
    {
        name = (name ?? "").Replace("(Clone)", "").Trim();
        if (name.EndsWith("_T") || name.EndsWith("_B") || name.EndsWith("_D"))
            return name.Substring(0, name.Length - 2);
        return name;
    }

    public static roadStyle StyleFromName(string name)
    {
        name = (name ?? "").Replace("(Clone)", "").Trim();
        if (name.EndsWith("_T")) return roadStyle.Tarmac;
        if (name.EndsWith("_B")) return roadStyle.Brick;
        return roadStyle.Default;
    }

    /// <summary>Shows or hides the enclosure; a user change is one undo step.</summary>
    public void SetEnclosed(bool enclosed, bool record = true)
    {
        if (enclosureParent == null)
            return;

        string before = record ? saveRoadData() : null;
        enclosureParent.gameObject.SetActive(enclosed);
        RefreshEnclosure();

        if (record)
            SaveBuildManager.RecordEdit(enclosed ? "[Road] Enclose" : "[Road] Open", "Road", before, saveRoadData());
    }

    /// <summary>Fits the enclosure to the piece's current size.</summary>
    public void RefreshEnclosure()
    {
        if (enclosureParent == null)
            return;

        RectTransform road = GetComponent<RectTransform>();
        RectTransform enclosure = enclosureParent as RectTransform;
        if (road != null && enclosure != null)
        {
            enclosure.localPosition = Vector3.zero;
            enclosure.localRotation = Quaternion.identity;
            enclosure.sizeDelta = road.sizeDelta;
        }
    }

    public static void RefreshAllEnclosures()
    {
        foreach (RoadScript road in liveRoads.ToArray())
        {
            if (road != null)
                road.RefreshEnclosure();
        }
    }

    public AssetInfo GetAssetInfo()
    {
        RectTransform rect = GetComponent<RectTransform>();
        return new AssetInfo(gameObject.name, transform.localPosition, rect.sizeDelta, transform.rotation.eulerAngles,
            IsEnclosed, code, 1);
    }

    public string saveRoadData()
    {
        return JsonUtility.ToJson(GetAssetInfo());
    }

    public void recordRoadEditAction(string actionName)
    {
        RefreshEnclosure();
        SaveBuildManager.RecordEdit(actionName, "Road", prevRoadState, saveRoadData());
        prevRoadState = null;
    }
}
