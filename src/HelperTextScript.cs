using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The help bar: a row per prompt, each a key sprite and a short text, made from a row template
/// under a container. While active is false the prompts are locked: AddHelpText and a plain
/// ClearHelpTexts leave them as they are (a forced clear and highlighting still work). The theme
/// follows the action bar: dark text on the light bar, white text in edit mode.
/// </summary>
public class HelperTextScript : MonoBehaviour
{
    public enum HelpTextTheme { Default, Edit }

    [Header("Key Sprites")]
    public Sprite DeleteKey;
    public Sprite EnterKey;
    public Sprite LeftMouseButton;
    public Sprite RightMouseButton;
    public Sprite Shift;
    public Sprite SpaceBar;
    public Sprite tabKey;

    [Header("State")]
    public bool active = true;

    [Header("Rows")]
    public Transform container;
    [Tooltip("Inactive template: an Image child named Icon and a TextMeshProUGUI child named Text.")]
    public GameObject rowTemplate;

    [Tooltip("Gap between rows; rows are laid out left to right from the container's origin.")]
    public float rowSpacing = 12f;

    [Header("Theme")]
    public Color defaultTextColor = new Color32(99, 99, 99, 255);
    public Color editTextColor = Color.white;
    public Color highlightColor = new Color32(59, 130, 246, 255);

    private class Row
    {
        public GameObject gameObject;
        public Sprite key;
        public string text;
        public Image icon;
        public TMP_Text label;
        public bool highlighted;
    }

    private readonly List<Row> rows = new List<Row>();
    private HelpTextTheme currentTheme = HelpTextTheme.Default;

    /// <summary>
    /// Adds a row for each prompt that is not already shown (same key and text). Does nothing while
    /// the prompts are locked.
    /// </summary>
    public void AddHelpText(params KeyValuePair<Sprite, string>[] prompts)
    {
        if (!active || prompts == null) return;

        foreach (KeyValuePair<Sprite, string> prompt in prompts)
        {
            if (FindRow(prompt.Key, prompt.Value) != null) continue;
            CreateRow(prompt.Key, prompt.Value);
        }
    }

    /// <summary>
    /// Removes every row. While the prompts are locked only a forced clear removes them.
    /// </summary>
    public void ClearHelpTexts(bool force = false)
    {
        if (!active && !force) return;

        foreach (Row row in rows)
        {
            if (row.gameObject == null) continue;
            row.gameObject.SetActive(false);
            Destroy(row.gameObject);
        }
        rows.Clear();
    }

    /// <summary>
    /// Highlights (or, with highlight false, unhighlights) the rows of one key.
    /// </summary>
    public void HighlightPrompt(Sprite key, bool highlight = true)
    {
        foreach (Row row in rows)
        {
            if (row.key != key) continue;
            row.highlighted = highlight;
            ApplyRowStyle(row);
        }
    }

    public void UnHighlightAll()
    {
        foreach (Row row in rows)
        {
            if (!row.highlighted) continue;
            row.highlighted = false;
            ApplyRowStyle(row);
        }
    }

    public void SetTheme(HelpTextTheme theme)
    {
        currentTheme = theme;
        foreach (Row row in rows)
            ApplyRowStyle(row);
    }

    private Row FindRow(Sprite key, string text)
    {
        foreach (Row row in rows)
        {
            if (row.key == key && row.text == text)
                return row;
        }
        return null;
    }

    private void CreateRow(Sprite key, string text)
    {
        if (rowTemplate == null || container == null) return;

        GameObject go = Instantiate(rowTemplate, container);
        go.name = "HelpRow_" + text;
        go.SetActive(true);

        Transform iconTransform = go.transform.Find("Icon");
        Transform textTransform = go.transform.Find("Text");

        Row row = new Row
        {
            gameObject = go,
            key = key,
            text = text,
            icon = iconTransform != null ? iconTransform.GetComponent<Image>() : go.GetComponentInChildren<Image>(true),
            label = textTransform != null ? textTransform.GetComponent<TMP_Text>() : go.GetComponentInChildren<TMP_Text>(true)
        };

        if (row.icon != null)
        {
            row.icon.sprite = key;
            row.icon.enabled = key != null;
        }

        if (row.label != null)
            row.label.text = text;

        rows.Add(row);
        ApplyRowStyle(row);
        LayoutRows();
    }

    private void LayoutRows()
    {
        float x = 0f;
        foreach (Row row in rows)
        {
            RectTransform rect = row.gameObject.GetComponent<RectTransform>();
            if (rect == null) continue;

            rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
            x += rect.sizeDelta.x + rowSpacing;
        }
    }

    private void ApplyRowStyle(Row row)
    {
        Color themeColor = currentTheme == HelpTextTheme.Edit ? editTextColor : defaultTextColor;

        if (row.label != null)
        {
            row.label.color = row.highlighted ? highlightColor : themeColor;
            row.label.fontStyle = row.highlighted ? FontStyles.Bold : FontStyles.Normal;
        }

        if (row.icon != null)
            row.icon.color = row.highlighted ? highlightColor : themeColor;
    }
}
