using TMPro;
using UnityEngine;

/// <summary>
/// One block of the title block: a header field and a content field, each with a placeholder that
/// shows the default wording while the field is empty.
/// </summary>
public class BlockScript : MonoBehaviour
{
    public TMP_InputField HeaderText;
    public TMP_InputField ContentText;

    public void SetTexts(string header, string content)
    {
        if (HeaderText != null)
            HeaderText.SetTextWithoutNotify(header ?? "");
        if (ContentText != null)
            ContentText.SetTextWithoutNotify(content ?? "");
    }
}
