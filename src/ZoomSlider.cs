using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The zoom control of the action bar: the slider sets the drawing's zoom (in percent) through the
/// pan script, and the percentage text and slider follow the current zoom.
/// </summary>
public class ZoomSlider : MonoBehaviour
{
    public Slider slider;
    public TextMeshProUGUI PercentageText;

    private PanScript panScript;

    private void Start()
    {
        panScript = GlobalRefs.IsReady && GlobalRefs.PanScript != null ? GlobalRefs.PanScript : FindFirstObjectByType<PanScript>();

        if (slider != null)
            slider.onValueChanged.AddListener(OnSliderChanged);

        Refresh();
    }

    private void LateUpdate()
    {
        Refresh();
    }

    private void OnSliderChanged(float value)
    {
        if (panScript == null) return;
        panScript.SetZoom(value);
        Refresh();
    }

    private void Refresh()
    {
        if (panScript == null) return;

        float zoom = panScript.CurrentZoom;

        if (slider != null && !Mathf.Approximately(slider.value, zoom))
            slider.SetValueWithoutNotify(zoom);

        if (PercentageText != null)
        {
            string text = Mathf.RoundToInt(zoom) + "%";
            if (PercentageText.text != text)
                PercentageText.text = text;
        }
    }
}
