using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The fill of a plot: the polygon inside the plot's outline in its colour (hatched or not), which
/// takes clicks that land inside the polygon to select the plot and show its point handles.
/// </summary>
[RequireComponent(typeof(LineGenerator))]
public class MeshClickHandler : MaskableGraphic, IPointerClickHandler
{
    public bool hatchEnabled;

    private LineGenerator plot;
    private bool handlesShown;

    private LineGenerator Plot => plot != null ? plot : (plot = GetComponent<LineGenerator>());

    private List<Vector2> LocalPolygon()
    {
        var polygon = new List<Vector2>();
        if (Plot == null)
            return polygon;
        foreach (Vector3 p in Plot.GetWorldPath())
        {
            Vector3 local = transform.InverseTransformPoint(p);
            if (polygon.Count == 0 || (polygon[polygon.Count - 1] - (Vector2)local).sqrMagnitude > 1e-8f)
                polygon.Add(local);
        }
        if (polygon.Count > 1 && (polygon[0] - polygon[polygon.Count - 1]).sqrMagnitude <= 1e-8f)
            polygon.RemoveAt(polygon.Count - 1);
        return polygon;
    }

    /// <summary>Whether a world point lies inside the plot's polygon (even-odd rule).</summary>
    public bool ContainsPoint(Vector3 worldPoint)
    {
        List<Vector2> polygon = LocalPolygon();
        Vector2 p = transform.InverseTransformPoint(worldPoint);
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            Vector2 a = polygon[i], b = polygon[j];
            if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out Vector3 world))
            return;
        if (!ContainsPoint(world))
            return;

        handlesShown = !handlesShown && !Plot.islocked;
        Plot.SetPointsVisible(handlesShown);

        if (GlobalRefs.App != null && GlobalRefs.App.objectSelectManager != null)
            GlobalRefs.App.objectSelectManager.Selected = handlesShown ? gameObject : null;
    }
}
