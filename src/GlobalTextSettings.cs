/*
 * Holds the text preset in public fields that other code reads. At Start each optional control is
 * set to the field's current value without raising its change event, then given a listener, so
 * later user changes write straight back to the field. The two colours have no control here and
 * keep their serialized values.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The global text preset (the Text Preset tab): the style new chamber reference labels take. The
/// font size is in preset units; a label's font size is ten times it.
/// </summary>
public class GlobalTextSettings : MonoBehaviour
{
    [Header("Preset")]
    public bool GlobalIsBold;
    public bool GlobalIsItalic;
    public bool GlobalIsUnderline;
    public bool GlobalIsHighlight;
    public Color GlobalTextColor = Color.black;
    public Color GlobalHighlightColor = new Color(1f, 0.92f, 0.016f, 1f);
    [SerializeField] private float globalFontSize = 2f;

    [Header("Preset UI (optional)")]
    public Toggle boldToggle;
    public Toggle italicToggle;
    public Toggle underlineToggle;
    public Toggle highlightToggle;
    public Slider fontSizeSlider;

    private void Start()
    {
        if (boldToggle != null)
        {
            // The field is the source of the starting value: the control is moved to match it, not
            // the other way round.
            boldToggle.SetIsOnWithoutNotify(GlobalIsBold);
            boldToggle.onValueChanged.AddListener(v => GlobalIsBold = v);
        }
        if (italicToggle != null)
        {
            italicToggle.SetIsOnWithoutNotify(GlobalIsItalic);
            italicToggle.onValueChanged.AddListener(v => GlobalIsItalic = v);
        }
        if (underlineToggle != null)
        {
            underlineToggle.SetIsOnWithoutNotify(GlobalIsUnderline);
            underlineToggle.onValueChanged.AddListener(v => GlobalIsUnderline = v);
        }
        if (highlightToggle != null)
        {
            highlightToggle.SetIsOnWithoutNotify(GlobalIsHighlight);
            highlightToggle.onValueChanged.AddListener(v => GlobalIsHighlight = v);
        }
        if (fontSizeSlider != null)
        {
            fontSizeSlider.SetValueWithoutNotify(globalFontSize);
            // The value is not clamped or rounded here; it is whatever the slider's own range
            // allows.
            fontSizeSlider.onValueChanged.AddListener(v => globalFontSize = v);
        }
    }

    /// <summary>
    /// Returns the stored preset value, which follows the slider after Start.
    /// </summary>
    public float GetGlobalFontSize()
    {
        return globalFontSize;
    }
}
