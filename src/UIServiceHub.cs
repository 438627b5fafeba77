/*
 * Holds one Inspector-assigned reference per shared component and hands the whole set to
 * GlobalRefs when the object wakes. Other scripts then read a component from that one place
 * instead of each searching the scene. Scripts in this document that may run earlier, such as the
 * zoom slider and the pipe controller, check GlobalRefs.IsReady and otherwise fall back to
 * FindFirstObjectByType.
 */
using UnityEngine;

/// <summary>
/// The scene's service hub: one reference to every shared tool, panel and manager. Awake publishes
/// it through GlobalRefs, so scripts that wake after it can use GlobalRefs instead of searching.
/// </summary>
public class UIServiceHub : MonoBehaviour
{
    /// <summary>
    /// Each field is a serialized public reference set in the Inspector; an unassigned one stays
    /// null, which is why callers such as lineController test app.saveManager or app.drainageTool
    /// for null before using them.
    /// </summary>
    public ActionManager actionManager;
    public AssetTool assetTool;
    public AutoSaveManager autoSaveManager;
    public ChamberPropertiesManager chamberPropertiesManager;
    public ChambersManager chambersManager;
    public ChamberStyleManager chamberStyleManager;
    public CursorManager cursor;
    public DimensionTool dimTool;
    public DrainageLibraryManager drainageLibraryManager;
    public DrainagePreviewHandler drainagePreviewHandler;
    public DrainageTool drainageTool;
    public DrainToolbar drainToolbar;
    public DrawingManager drawingManager;
    public ExportManager exportManager;
    public GeoMapController geoMapController;
    public GlobalTextSettings globalTextEditor;
    public GoogleMapScript googleMapScript;
    public GridSettings gridController;
    public GridManager gridManager;
    public HelperTextScript helpText;
    public ImageProperties imageProperties;
    public InterfaceManager interfaceManager;
    public LabelProperties labelProperties;
    public LayerScript layerscript;
    public LegendScript legendScript;
    public LinePropertiesManager linePropertiesManager;
    public MapManager mapManager;
    public MenuManager menuManager;
    public MenuScript menuScript;
    public ObjectSelectManager objectSelectManager;
    public OverlayManager overlayManager;
    public PanScript panScript;
    public PenCanvas penCanvas;
    public PlotManager plotManager;
    public PlotTool plotTool;
    public PreviewWindowManager previewWindowManager;
    public PromptScript prompt;
    public QuickPromptScript quickPromptScript;
    public RecentDrawingManager recentDrawingManager;
    public SaveManager saveManager;
    public SelectionManager selectionManager;
    public ShapeEditorScript ShapeEditor;
    public ShapeTool shapeTool;
    public SortingManager sortingManager;
    public TabsHandler tabsHandler;
    public Toolbar tb;
    public TextEditor textEditor;
    public TitleBlockScript titleBlockScript;
    public UpdateManager updateManager;
    public ZoomSlider zoomSlider;

    private void Awake()
    {
        // For objects loaded with the scene, Unity runs every Awake before any Start, so readers
        // in Start, like ZoomSlider, find the hub published; a reader in its own Awake may not,
        // hence lineController's fallback.
        GlobalRefs.Initialise(this);
    }
}
