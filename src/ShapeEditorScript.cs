using TMPro;
using UnityEngine;

/// <summary>
/// The floating style editor panel for shapes and roads. Its tab text names what is being edited;
/// the shape options (fill and outline) are shown only for shapes. ResetUI closes the pop-ups
/// (colour pickers, dropdowns) left open in the panel.
/// </summary>
public class ShapeEditorScript : MonoBehaviour
{
    public GameObject ShapeEditorUI;
    public TextMeshProUGUI Tab_Text;
    public GameObject shapeOptions;
    public GameObject[] popups;

    public void ShowShapeEditor(bool showShapeOptions)
    {
        if (ShapeEditorUI != null && !ShapeEditorUI.activeSelf)
            ShapeEditorUI.SetActive(true);

        if (shapeOptions != null && shapeOptions.activeSelf != showShapeOptions)
            shapeOptions.SetActive(showShapeOptions);
    }

    public void HideShapeEditor()
    {
        if (ShapeEditorUI != null && ShapeEditorUI.activeSelf)
            ShapeEditorUI.SetActive(false);
    }

    public void ResetUI()
    {
        if (popups == null) return;

        foreach (GameObject popup in popups)
        {
            if (popup != null && popup.activeSelf)
                popup.SetActive(false);
        }
    }
}
