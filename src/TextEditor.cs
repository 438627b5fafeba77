/*
 * Runs a floating style panel bound to one TMP input field at a time. SendInputField stores the
 * field, shows the panel, moves it beside the field and syncs the button highlights. The button
 * listeners registered in Start then act on that stored field until CloseEditor clears it. Each
 * style or size change goes through MarkEdited, which lets the enclosing chamber reference, pipe
 * reference or text box respond and marks the drawing unsaved. RefreshButtons then shows the new
 * state on the buttons.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The floating text-style editor. SendInputField opens it for a text field: the panel is placed
/// just above the field (below it when above would cover an excluded rect or leave the screen) and
/// its buttons then style that field (bold, italic, underline, font size). It ignores requests while
/// isEditorReady is false (a drawing is loading). The canvas is screen-space overlay, so world
/// positions are screen positions.
/// </summary>
public class TextEditor : MonoBehaviour
{
    [Header("Panel")]
    public RectTransform editorPanel;
    /// <summary>
    /// Distance in screen pixels between the field's edge and the panel's edge.
    /// </summary>
    public float gap = 10f;

    [Header("Buttons")]
    public Button boldButton;
    public Button italicButton;
    public Button underlineButton;
    public Button fontSizeUpButton;
    public Button fontSizeDownButton;
    public TextMeshProUGUI fontSizeText;
    public float fontSizeStep = 2f;
    /// <summary>
    /// Lower limit for ChangeFontSize; for example, size 5 with a step of 2 stepped down gives
    /// max(4, 3) = 4.
    /// </summary>
    public float minFontSize = 4f;

    [Header("Button Colours")]
    public Color normalColor = Color.white;
    public Color activeColor = new Color32(191, 219, 254, 255);

    public bool isEditorReady = true;

    /// <summary>
    /// While this is null, every button handler returns without doing anything.
    /// </summary>
    private TMP_InputField currentField;

    private void Start()
    {
        // The lambdas read fontSizeStep when clicked, so a later change to the step still takes
        // effect.
        if (boldButton != null) boldButton.onClick.AddListener(() => ToggleStyle(FontStyles.Bold));
        if (italicButton != null) italicButton.onClick.AddListener(() => ToggleStyle(FontStyles.Italic));
        if (underlineButton != null) underlineButton.onClick.AddListener(() => ToggleStyle(FontStyles.Underline));
        if (fontSizeUpButton != null) fontSizeUpButton.onClick.AddListener(() => ChangeFontSize(fontSizeStep));
        if (fontSizeDownButton != null) fontSizeDownButton.onClick.AddListener(() => ChangeFontSize(-fontSizeStep));
    }

    public void SendInputField(TMP_InputField field, RectTransform fieldRect, List<RectTransform> exclude = null)
    {
        if (!isEditorReady || field == null) return;

        currentField = field;

        if (editorPanel != null && !editorPanel.gameObject.activeSelf)
            editorPanel.gameObject.SetActive(true);

        // When no rect is given, the field's own RectTransform is used for placement.
        PositionEditor(fieldRect != null ? fieldRect : field.GetComponent<RectTransform>(), exclude);
        RefreshButtons();
    }

    public void CloseEditor()
    {
        // Clearing the field turns any later button clicks into no-ops.
        currentField = null;

        if (editorPanel != null && editorPanel.gameObject.activeSelf)
            editorPanel.gameObject.SetActive(false);
    }

    private void PositionEditor(RectTransform fieldRect, List<RectTransform> exclude)
    {
        if (editorPanel == null || fieldRect == null) return;

        Rect field = GetWorldRect(fieldRect);
        Rect panel = GetWorldRect(editorPanel);
        float width = panel.width;
        float height = panel.height;

        // Keeps the panel fully on screen horizontally. With a screen width of 800, a panel width
        // of 200 and a field centre at 50, x becomes 100. The Max stops the upper bound falling
        // below the lower one when the panel is wider than the screen.
        float x = Mathf.Clamp(field.center.x, width * 0.5f, Mathf.Max(width * 0.5f, Screen.width - width * 0.5f));

        Vector2 above = new Vector2(x, field.yMax + gap + height * 0.5f);
        Vector2 below = new Vector2(x, field.yMin - gap - height * 0.5f);

        Vector2 centre = above;
        // The panel goes below when placing it above would pass the top of the screen or cover an
        // excluded rect; the position below is not checked itself.
        if (above.y + height * 0.5f > Screen.height || Overlaps(above, width, height, exclude))
            centre = below;

        // The panel's pivot may be anywhere, so the move is made by the offset of its centre.
        Vector3 position = editorPanel.position;
        // Moving by the difference between centres works whatever the panel's pivot is.
        position.x += centre.x - panel.center.x;
        position.y += centre.y - panel.center.y;
        editorPanel.position = position;
    }

    private static bool Overlaps(Vector2 centre, float width, float height, List<RectTransform> exclude)
    {
        if (exclude == null) return false;

        // The panel's rectangle at the candidate position, tested against each excluded rect.
        Rect candidate = new Rect(centre.x - width * 0.5f, centre.y - height * 0.5f, width, height);
        foreach (RectTransform rect in exclude)
        {
            if (rect != null && candidate.Overlaps(GetWorldRect(rect)))
                return true;
        }
        return false;
    }

    private static Rect GetWorldRect(RectTransform rect)
    {
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);

        // Takes the minimum and maximum over all four corners, so a rotated rect still gives its
        // axis-aligned bounds.
        float xMin = corners[0].x, xMax = corners[0].x, yMin = corners[0].y, yMax = corners[0].y;
        for (int i = 1; i < 4; i++)
        {
            xMin = Mathf.Min(xMin, corners[i].x);
            xMax = Mathf.Max(xMax, corners[i].x);
            yMin = Mathf.Min(yMin, corners[i].y);
            yMax = Mathf.Max(yMax, corners[i].y);
        }
        return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }

    private void ToggleStyle(FontStyles style)
    {
        if (currentField == null || currentField.textComponent == null) return;

        TMP_Text text = currentField.textComponent;
        // Flips just this one flag; for example, Bold|Italic toggled with Bold gives Italic.
        text.fontStyle = (text.fontStyle & style) != 0 ? text.fontStyle & ~style : text.fontStyle | style;

        MarkEdited();
        RefreshButtons();
    }

    private void ChangeFontSize(float delta)
    {
        if (currentField == null || currentField.textComponent == null) return;

        TMP_Text text = currentField.textComponent;
        // Auto-sizing is switched off so the set size is not recalculated by TMP.
        text.enableAutoSizing = false;
        text.fontSize = Mathf.Max(minFontSize, text.fontSize + delta);

        MarkEdited();
        RefreshButtons();
    }

    /// <summary>
    /// The box holding the field is refitted to the restyled text (a chamber or pipe reference's
    /// restyle is one undo step), and the drawing is marked unsaved.
    /// </summary>
    private void MarkEdited()
    {
        // When a field sits under both kinds of reference, the chamber reference is handled and
        // the pipe reference is skipped.
        PropertiesScript chamberReference = currentField.GetComponentInParent<PropertiesScript>();
        ReferenceScript pipeReference = currentField.GetComponentInParent<ReferenceScript>();
        if (chamberReference != null)
        {
            chamberReference.ResizeRectTransform(true);
            chamberReference.recordChamberRefStyleAction(currentField);
        }
        else if (pipeReference != null)
        {
            pipeReference.recordLineRefStyleAction();
        }
        else
        {
            TextBoxScript textBox = currentField.GetComponentInParent<TextBoxScript>();
            if (textBox != null)
                textBox.UpdateSize();
        }

        // Falls back to a scene search when the global references are not ready yet.
        UIServiceHub app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        if (app != null && app.saveManager != null)
            app.saveManager.hasUnsavedChanges = true;
    }

    private void RefreshButtons()
    {
        TMP_Text text = currentField != null ? currentField.textComponent : null;
        FontStyles style = text != null ? text.fontStyle : FontStyles.Normal;

        SetButtonState(boldButton, (style & FontStyles.Bold) != 0);
        SetButtonState(italicButton, (style & FontStyles.Italic) != 0);
        SetButtonState(underlineButton, (style & FontStyles.Underline) != 0);

        if (fontSizeText != null)
            fontSizeText.text = text != null ? Mathf.RoundToInt(text.fontSize).ToString() : string.Empty;
    }

    private void SetButtonState(Button button, bool on)
    {
        if (button == null || button.targetGraphic == null) return;
        button.targetGraphic.color = on ? activeColor : normalColor;
    }
}
