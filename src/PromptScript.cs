using TMPro;
using UnityEngine;

/// <summary>
/// The message prompt: SendPrompt shows a message on the prompt panel and logs it. autoHide hides
/// it after displayTime seconds (otherwise it stays until the next message); atCursor shows it
/// next to the mouse instead of in its place.
/// </summary>
public class PromptScript : MonoBehaviour
{
    [SerializeField] private GameObject promptPanel;
    [SerializeField] private TextMeshProUGUI promptText;
    [SerializeField] private float displayTime = 3f;
    [SerializeField] private Vector2 cursorOffset = new Vector2(24f, 24f);
    [SerializeField] private float padding = 40f;
    [SerializeField] private float minWidth = 120f;

    private float hideTimer = -1f;
    private bool homeStored;
    private Vector2 homePosition;

    public void SendPrompt(string message, bool autoHide = true, bool atCursor = false)
    {
        Debug.Log("[Prompt] " + message);

        if (promptPanel == null || promptText == null)
            return;

        promptText.text = message;

        RectTransform rect = promptPanel.GetComponent<RectTransform>();
        if (rect != null)
        {
            if (!homeStored)
            {
                homePosition = rect.anchoredPosition;
                homeStored = true;
            }

            float width = Mathf.Max(minWidth, promptText.preferredWidth + padding);
            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
            promptText.rectTransform.sizeDelta = new Vector2(width - padding, promptText.rectTransform.sizeDelta.y);

            if (atCursor)
                rect.position = Input.mousePosition + (Vector3)cursorOffset;
            else
                rect.anchoredPosition = homePosition;
        }

        promptPanel.SetActive(true);
        hideTimer = autoHide ? displayTime : -1f;
    }

    void Update()
    {
        if (hideTimer < 0f)
            return;

        hideTimer -= Time.unscaledDeltaTime;
        if (hideTimer <= 0f)
        {
            hideTimer = -1f;
            if (promptPanel != null)
                promptPanel.SetActive(false);
        }
    }
}
