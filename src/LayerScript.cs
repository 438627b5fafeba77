using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The view layers panel's drainage layer: its toggle shows or hides the chambers, pipes and
/// labels (SaveManager's DotParent, LineParent and LabelParent).
/// </summary>
public class LayerScript : MonoBehaviour
{
    private UIServiceHub app;

    [SerializeField] private Toggle drainageToggle;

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
        if (drainageToggle != null)
            drainageToggle.onValueChanged.AddListener(SetDrainageVisible);
    }

    /// <summary>The drainage layer is switched back on, toggle included.</summary>
    public void ResetDrainageToggle()
    {
        if (drainageToggle != null)
            drainageToggle.SetIsOnWithoutNotify(true);

        SetDrainageVisible(true);
    }

    void SetDrainageVisible(bool visible)
    {
        foreach (Transform parent in DrainageParents())
        {
            if (parent != null && parent.gameObject.activeSelf != visible)
                parent.gameObject.SetActive(visible);
        }
    }

    IEnumerable<Transform> DrainageParents()
    {
        SaveManager saveManager = App != null ? App.saveManager : null;
        if (saveManager == null)
            yield break;

        yield return saveManager.DotParent;
        yield return saveManager.LineParent;
        yield return saveManager.LabelParent;
    }
}
