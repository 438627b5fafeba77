using System.Collections;
using UnityEngine;

/// <summary>
/// Switches the reference map between the geo map tab and the custom map (picture) tab.
/// </summary>
public class GeoMapController : MonoBehaviour
{
    private UIServiceHub app;

    [Header("Tabs")]
    [SerializeField] private GameObject googleMapsTab;
    [SerializeField] private GameObject customMapTab;

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    /// <summary>Turns the geo map off: its tab and its display are hidden.</summary>
    public IEnumerator DisableGoogleMapsTab()
    {
        if (googleMapsTab != null)
            googleMapsTab.SetActive(false);

        if (App != null && App.googleMapScript != null && App.googleMapScript.Display != null)
            App.googleMapScript.Display.gameObject.SetActive(false);

        yield break;
    }

    /// <summary>The overlay is a custom map picture: its tab is shown.</summary>
    public IEnumerator InitCustomMapTab()
    {
        if (customMapTab != null)
            customMapTab.SetActive(true);

        if (App != null && App.overlayManager != null)
            App.overlayManager.isCustomMap = true;

        yield break;
    }
}
