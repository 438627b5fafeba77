using UnityEngine;

/// <summary>
/// Points the style editor at the element being styled. For a road the road style panel is shown and
/// initialised from the road; for anything else it is hidden. The ShapeEditorScript on the same
/// object is the panel RoadStyleEditor opens.
/// </summary>
public class StyleEditor : MonoBehaviour
{
    public GameObject target;
    public RoadStyleEditor roadStyleEditor;

    public void SetTarget(GameObject newTarget)
    {
        target = newTarget;

        bool isRoad = target != null && target.GetComponent<RoadScript>() != null;

        if (roadStyleEditor == null) return;

        if (roadStyleEditor.gameObject.activeSelf != isRoad)
            roadStyleEditor.gameObject.SetActive(isRoad);

        if (isRoad)
            roadStyleEditor.Init();
    }
}
