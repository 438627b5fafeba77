using DataModels;
using SaveBuildManagerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A free text box on the drawing: an input field whose own image is the highlight. Reports its
/// style for saving, fits its height to its text, and records its text and transform edits.
/// </summary>
public class TextBoxScript : MonoBehaviour
{
    public string code;
    public TMP_InputField TextBoxField;

    /// <summary>The text before the current edit; a finished edit records prev/new as one step.</summary>
    public string previousText;
    /// <summary>Snapshot taken before a transform edit; RecordEditAction compares against it.</summary>
    public string prevStateData;

    [SerializeField] private float padding = 4f;
    [SerializeField] private float minFontSize = 1f;

    private void Awake()
    {
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
    }

    private void Start()
    {
        if (TextBoxField == null)
            return;

        previousText = TextBoxField.text;
        TextBoxField.onEndEdit.AddListener(OnTextEndEdit);
        TextBoxField.onSelect.AddListener(_ => SaveBuildManager.SelectElement(gameObject));
    }

    private void OnTextEndEdit(string text)
    {
        if (text == previousText)
            return;

        if (ActionManager.Instance != null)
        {
            var payload = new ActionManager.TextPayload
            {
                objectCode = code,
                prevText = previousText,
                newText = text,
                fieldType = "TextBox"
            };
            ActionManager.Instance.AddAction("[TextBox] Text", ActionManager.ActionType.Reference, JsonUtility.ToJson(payload), "TextBox");
        }

        previousText = text;
        UpdateSize();
        SaveBuildManager.MarkUnsaved();
    }

    private TMP_Text Text => TextBoxField != null ? TextBoxField.textComponent : null;
    private Image Highlight => TextBoxField != null ? TextBoxField.GetComponent<Image>() : null;

    #region Style getters

    public float GetFontSize() => Text != null ? Text.fontSize : 0f;
    public string GetHexColor() => SaveBuildManager.ToHex(Text != null ? Text.color : Color.black);
    public float GetTextAlpha() => Text != null ? Text.color.a : 1f;
    public bool HasBold() => Text != null && Text.fontStyle.HasFlag(FontStyles.Bold);
    public bool HasItalic() => Text != null && Text.fontStyle.HasFlag(FontStyles.Italic);
    public bool HasUnderline() => Text != null && Text.fontStyle.HasFlag(FontStyles.Underline);
    public bool HasHighlight() => Highlight != null && Highlight.enabled;
    public string GetHighlightColasHex() => SaveBuildManager.ToHex(Highlight != null ? Highlight.color : Color.yellow);

    #endregion

    public TextBoxInfo GetInfo()
    {
        RectTransform rect = GetComponent<RectTransform>();
        return new TextBoxInfo(code, TextBoxField != null ? TextBoxField.text : "", transform.localPosition,
            rect.sizeDelta, transform.rotation.eulerAngles, HasBold(), HasItalic(), HasUnderline(),
            HasHighlight(), GetHighlightColasHex(), Highlight != null ? Highlight.color.a : 0f,
            GetHexColor(), GetTextAlpha(), GetFontSize());
    }

    /// <summary>Applies every field of a saved text box but its transform, which the builder sets.</summary>
    public void ApplyInfo(TextBoxInfo info)
    {
        code = string.IsNullOrEmpty(info.code) ? code : info.code;
        if (TextBoxField == null)
            return;

        TextBoxField.SetTextWithoutNotify(info.text ?? "");
        previousText = TextBoxField.text;

        if (Text != null)
        {
            if (info.fontsize > 0f)
                Text.fontSize = info.fontsize;
            Text.fontStyle = SaveBuildManager.MakeFontStyle(info.isbold, info.isitalic, info.isunderline);
            Text.color = SaveBuildManager.FromHex(info.hexcolour, info.textalpha > 0f ? info.textalpha : 1f, Text.color);
        }

        if (Highlight != null)
        {
            Highlight.color = SaveBuildManager.FromHex(info.highlightcol, info.highlightopacity, Highlight.color);
            Highlight.enabled = info.ishighlight;
        }
    }

    public string saveTextBoxData()
    {
        return JsonUtility.ToJson(GetInfo());
    }

    public void RecordEditAction(string actionName)
    {
        SaveBuildManager.RecordEdit(actionName, "TextBox", prevStateData, saveTextBoxData());
        prevStateData = null;
    }

    /// <summary>
    /// After a resize the font follows the box: the size at the start of the drag scaled by how
    /// much the box's height changed.
    /// </summary>
    public void SetTextFontsize()
    {
        if (Text == null || string.IsNullOrEmpty(prevStateData))
            return;

        TextBoxInfo before = JsonUtility.FromJson<TextBoxInfo>(prevStateData);
        RectTransform rect = GetComponent<RectTransform>();
        if (before == null || before.size.y <= 0f || before.fontsize <= 0f || rect == null)
            return;

        float scale = rect.sizeDelta.y / before.size.y;
        Text.fontSize = Mathf.Max(minFontSize, Mathf.Round(before.fontsize * scale * 10f) / 10f);
    }

    /// <summary>Grows or shrinks the box's height to hold its text at the current width.</summary>
    public void UpdateSize()
    {
        RectTransform rect = GetComponent<RectTransform>();
        if (Text == null || rect == null)
            return;

        float width = Mathf.Max(1f, rect.sizeDelta.x - padding * 2f);
        Vector2 preferred = Text.GetPreferredValues(TextBoxField.text, width, float.PositiveInfinity);
        float height = Mathf.Max(preferred.y, Text.fontSize) + padding * 2f;
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
    }

    /// <summary>Hands this box to the floating text editor.</summary>
    public void SendToEditor()
    {
        TextEditor editor = GlobalRefs.TextEditor;
        if (editor != null && TextBoxField != null)
            editor.SendInputField(TextBoxField, TextBoxField.GetComponent<RectTransform>());
    }
}
