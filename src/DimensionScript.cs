using System.Collections.Generic;
using System.Linq;
using DataModels;
using SaveBuildManagerNamespace;
using TMPro;
using UnityEngine;

/// <summary>
/// A dimension between two brackets (children made from the bracket prefab), with a measurement
/// text child (from the dimension text prefab, its name holding "Text"). A bracket anchored to a
/// chamber follows it; the text shows the distance between the brackets in metres, at their
/// midpoint.
/// </summary>
public class DimensionScript : MonoBehaviour
{
    public string code;
    public float fontsize = 12f;
    public List<Transform> Brackets = new List<Transform>();
    /// <summary>Per bracket, the code of the chamber it is snapped to, or empty.</summary>
    public List<string> AnchorCodes = new List<string>();
    public GameObject TextObject;

    private const char AnchorSeparator = ';';

    private void Awake()
    {
        if (string.IsNullOrEmpty(code))
            code = SaveBuildManager.NewCode();
    }

    private void LateUpdate()
    {
        if (AnchorCodes.Count > 0)
            Refresh();
    }

    /// <summary>The anchors as "codeA;codeB", in bracket order.</summary>
    public string GetAnchorData()
    {
        return string.Join(AnchorSeparator.ToString(), AnchorCodes.Select(c => c ?? ""));
    }

    public void SetAnchorData(string anchorData)
    {
        AnchorCodes = string.IsNullOrEmpty(anchorData)
            ? new List<string>()
            : anchorData.Split(AnchorSeparator).ToList();
    }

    public void SetText(GameObject textObject, string text)
    {
        TextObject = textObject;
        TMP_InputField input = textObject.GetComponentInChildren<TMP_InputField>(true);
        TMP_Text label = input != null ? input.textComponent : textObject.GetComponentInChildren<TMP_Text>(true);

        if (input != null)
            input.SetTextWithoutNotify(text ?? "");
        else if (label != null)
            label.text = text ?? "";

        if (label != null && fontsize > 0f)
            label.fontSize = fontsize;
    }

    /// <summary>
    /// Moves anchored brackets onto their chambers; when one moved, the text shows the new distance
    /// in metres at the brackets' midpoint.
    /// </summary>
    public void Refresh()
    {
        bool moved = false;
        for (int i = 0; i < Brackets.Count && i < AnchorCodes.Count; i++)
        {
            if (Brackets[i] == null || string.IsNullOrEmpty(AnchorCodes[i]) || SaveBuildManager.Instance == null)
                continue;
            ChamberProperties chamber = SaveBuildManager.Instance.FindChamber(AnchorCodes[i]);
            if (chamber == null || Brackets[i].position == chamber.transform.position)
                continue;
            Brackets[i].position = chamber.transform.position;
            moved = true;
        }

        if (moved)
            UpdateMeasurement();
    }

    public void UpdateMeasurement()
    {
        List<Transform> brackets = Brackets.Where(b => b != null).ToList();
        if (brackets.Count < 2 || TextObject == null)
            return;

        Vector3 a = brackets[0].localPosition;
        Vector3 b = brackets[brackets.Count - 1].localPosition;
        float metres = Vector2.Distance(a, b) / SaveBuildManager.UnitsPerMeter;
        SetText(TextObject, metres.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "m");
        TextObject.transform.localPosition = (a + b) * 0.5f;
    }
}
