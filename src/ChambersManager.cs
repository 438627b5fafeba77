using System.Collections.Generic;
using DrainPlan;
using UnityEngine;

/// <summary>
/// Keeps the list of selected chambers (only one stays selected at a time) and the number of
/// chambers of each style in the drawing.
/// </summary>
public class ChambersManager : MonoBehaviour
{
    UIServiceHub app;

    [Header("Selection")]
    public List<GameObject> SelectedChambers = new List<GameObject>();

    /// <summary>
    /// Styled chambers in the drawing by style, from the last RebuildChamberCounts. Blind nodes,
    /// combine nodes and plain nodes (DrainStyle.None) are not counted.
    /// </summary>
    public Dictionary<DrainStyle, int> ChamberCounts = new Dictionary<DrainStyle, int>();

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }

    /// <summary>
    /// Deselects every selected chamber except keep and leaves keep as the only entry. Entries for
    /// destroyed chambers are dropped.
    /// </summary>
    public void RemoveOtherSelected(GameObject keep)
    {
        foreach (GameObject selected in new List<GameObject>(SelectedChambers))
        {
            if (selected == null || selected == keep) continue;

            ChamberProperties chamber = selected.GetComponent<ChamberProperties>();
            if (chamber != null && chamber.isSelected)
                chamber.Deselect();
        }

        SelectedChambers.RemoveAll(c => c == null || c != keep);
    }

    /// <summary>
    /// Counts the chambers under the drawing's chamber parent again, by style.
    /// </summary>
    public void RebuildChamberCounts()
    {
        ChamberCounts.Clear();

        if (app == null)
            app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();

        if (app == null || app.saveManager == null || app.saveManager.DotParent == null)
            return;

        foreach (ChamberProperties chamber in app.saveManager.DotParent.GetComponentsInChildren<ChamberProperties>())
        {
            if (chamber.ChamberBlind || chamber.isCombineNode || chamber.drainStyle == DrainStyle.None)
                continue;

            ChamberCounts.TryGetValue(chamber.drainStyle, out int count);
            ChamberCounts[chamber.drainStyle] = count + 1;
        }
    }
}
