/*
 * A static registry filled from a UIServiceHub, so any script can reach the shared managers and
 * tools without a scene lookup. Fields stay null until Initialise runs, and after that they hold
 * whatever the hub holds, nulls included. IsReady becomes true only once Initialise has assigned
 * every field.
 */
using UnityEngine;

public static class GlobalRefs
{
    public static UIServiceHub App;
    /// <summary>
    /// Inside this class the name Cursor refers to this field, not to UnityEngine.Cursor.
    /// </summary>
    public static CursorManager Cursor;
    public static TextEditor TextEditor;
    public static DrainageTool DrainageTool;
    public static PanScript PanScript;
    public static PenCanvas PenCanvas;
    public static ChamberPropertiesManager ChamberPropertiesManager;
    public static HelperTextScript HelperTextScript;
    public static PlotTool PlotTool;
    public static SelectionManager SelectionManager;
    public static ChamberStyleManager ChamberStyleManager;
    public static RoadTool RoadTool;
    public static ActionManager ActionManager;
    public static SortingManager SortingManager;
    public static InterfaceManager InterfaceManager;

    public static bool IsReady { get; private set; }

    public static void Initialise(UIServiceHub app)
    {
        App = app;
        Cursor = app.cursor;
        TextEditor = app.textEditor;
        DrainageTool = app.drainageTool;
        PanScript = app.panScript;
        PenCanvas = app.penCanvas;
        ChamberPropertiesManager = app.chamberPropertiesManager;
        HelperTextScript = app.helpText;
        PlotTool = app.plotTool;
        SelectionManager = app.selectionManager;
        ChamberStyleManager = app.chamberStyleManager;
        // RoadTool is not taken from the hub; it is searched for in the scene, and only when the
        // hub has a drainage tool, otherwise it stays null.
        RoadTool = app.drainageTool != null ? FindInScene<RoadTool>() : null;
        ActionManager = app.actionManager;
        SortingManager = app.sortingManager;
        InterfaceManager = app.interfaceManager;

        // Set last, so a reader that checks IsReady finds every field already assigned; calling
        // Initialise again replaces all of them.
        IsReady = true;
    }

    static T FindInScene<T>() where T : Object
    {
        return Object.FindFirstObjectByType<T>();
    }
}
