/*
 * Loading progress is shown through static calls that find the single registered instance: Awake
 * registers the newest one and Find falls back to a scene search when none is registered. SafeShow
 * sets the title and opens the panel, SafeUpdate only refreshes the status, percentage and bar,
 * and SafeHide closes the panel. Every text and bar reference is optional and is skipped when
 * unassigned.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// The progress panel shown while a drawing loads: a title, a status line, a bar and a percentage.
/// The static Safe* calls do nothing when the scene has no progress panel.
/// </summary>
public class ProgressPrompt : MonoBehaviour
{
    public static ProgressPrompt Instance { get; private set; }

    [SerializeField] private GameObject panel;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI statusText;
    [SerializeField] private TextMeshProUGUI percentText;
    [SerializeField] private RectTransform fillBar;    // left-pivoted; its parent is the full bar

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        // Cleared only while this is still the registered instance, so destroying an older panel
        // does not unregister a newer one that Awake has since registered.
        if (Instance == this)
            Instance = null;
    }

    static ProgressPrompt Find()
    {
        if (Instance == null)
            Instance = FindFirstObjectByType<ProgressPrompt>();
        return Instance;
    }

    public static void SafeShow(string title, float progress, string status)
    {
        ProgressPrompt prompt = Find();
        if (prompt == null)
            return;

        if (prompt.titleText != null)
            prompt.titleText.text = title;
        if (prompt.panel != null)
            prompt.panel.SetActive(true);

        prompt.SetProgress(progress, status);
    }

    public static void SafeUpdate(float progress, string status)
    {
        ProgressPrompt prompt = Find();
        if (prompt == null)
            return;

        prompt.SetProgress(progress, status);
    }

    public static void SafeHide()
    {
        ProgressPrompt prompt = Find();
        if (prompt == null || prompt.panel == null)
            return;

        prompt.panel.SetActive(false);
    }

    void SetProgress(float progress, string status)
    {
        // Out-of-range values show as 0% or 100% and never overfill the bar; 0.456 shows as "46%"
        // because RoundToInt(45.6) is 46.
        progress = Mathf.Clamp01(progress);

        if (statusText != null)
            statusText.text = status;
        if (percentText != null)
            percentText.text = Mathf.RoundToInt(progress * 100f) + "%";

        if (fillBar != null)
        {
            RectTransform track = fillBar.parent as RectTransform;
            // The bar's width is a share of its parent's width: a 400-wide track at progress 0.25
            // gives a bar 100 wide. Without a RectTransform parent, the bar's own current width is
            // used instead.
            float fullWidth = track != null ? track.rect.width : fillBar.sizeDelta.x;
            fillBar.sizeDelta = new Vector2(fullWidth * progress, fillBar.sizeDelta.y);
        }
    }
}
