using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tools toolbar: the tools group (hidden in context views such as export) and the overlay edit
/// button. isUsingEnvironmentTools tells whether a canvas tool that places or draws environment
/// features (assets such as foliage, canvas shapes) is in use; chambers ignore selection, hover and
/// drag while one is.
/// </summary>
public class Toolbar : MonoBehaviour
{
    public GameObject ToolsUI;
    public Button OverlayEditButton;

    public bool isUsingEnvironmentTools()
    {
        UIServiceHub app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        if (app == null) return false;

        if (app.assetTool != null && app.assetTool.isInCreateMode) return true;
        if (app.shapeTool != null && app.shapeTool.IsCanvasDrawingTool) return true;

        return false;
    }
}
