using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The interaction mode of the drawing. drag is the ordinary select-and-move mode; editConnections
/// moves pipe nodes inside the chamber open in the properties panel; input3d hands the pointer to
/// the 3D view. The selection panel holds the mode's buttons on the action bar.
/// </summary>
public class SelectionManager : MonoBehaviour
{
    public enum Mode { drag, editConnections, input3d }

    public Mode currentMode = Mode.drag;

    [Header("UI")]
    public GameObject selectionPanel;
    [Tooltip("The select tool's button; it shows as chosen (not interactable) while the select tool is on.")]
    public Button selectButton;

    /// <summary>
    /// Switches to the select tool (drag mode), turning the dimension tool off, and resets the
    /// tool cursor. With showSelected the select button is shown as the chosen tool.
    /// </summary>
    public void SelectTool(bool showSelected)
    {
        currentMode = Mode.drag;

        UIServiceHub app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        if (app != null && app.cursor != null)
            app.cursor.Default();
        if (app != null && app.dimTool != null)
            app.dimTool.isDimensionTool = false;

        if (selectButton != null)
            selectButton.interactable = !showSelected;
    }
}
