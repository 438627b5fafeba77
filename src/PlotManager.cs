using UnityEngine;

/// <summary>
/// Holds the plots' lock option. The option shows only while a plot is the selected element.
/// </summary>
public class PlotManager : MonoBehaviour
{
    public GameObject LockPlotOption;

    public void SetLockPlotOptionVisibility()
    {
        if (LockPlotOption == null) return;

        GameObject selected = GlobalRefs.App != null && GlobalRefs.App.objectSelectManager != null
            ? GlobalRefs.App.objectSelectManager.Selected
            : null;
        LockPlotOption.SetActive(selected != null && selected.GetComponent<LineGenerator>() != null);
    }
}
