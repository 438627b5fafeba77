/*
 * Saves the open drawing to one file and rebuilds a drawing from such a file. Saving walks each
 * scene parent (chambers, pipe runs, shapes, text, assets, plots, boundaries, labels, images) and
 * turns each kept object into a data record. It adds drawing-wide settings, title blocks, legend
 * data and an optional overlay image as Base64 PNG, writes the lot as JSON, AES-encrypts it and
 * stores the result as Base64 text. Loading reverses this in a coroutine: it reads the file on a
 * worker task, decrypts it or falls back to plain JSON, clears the canvas, applies settings,
 * rebuilds the environment and title block, upgrades older drainage layouts into runs, and builds
 * chambers and pipes either at once or over several frames. Both drainageDone and environmentDone
 * must be set before CheckIfFullyLoaded places dimensions and labels and finishes the load.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DataModels;
using SFB;
using System.IO;
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.EventSystems;
using System.Threading.Tasks;

public class SaveManager : MonoBehaviour
{
    /// <summary>
    /// Hub through which every other manager is reached (drawing, grid, overlay, map, menus,
    /// prompts). It is assigned in Awake, and nearly every method here dereferences it without a
    /// null check.
    /// </summary>
    private UIServiceHub app;
    /// <summary>
    /// Save version string of the last loaded file. UsesLegacyCanvasPanning parses it as a
    /// System.Version, while the drainage upgrade in LoadDrawingAsync reads only its major number;
    /// an empty or unparseable value counts as legacy for both.
    /// </summary>
    public string loadedFileVersion;

    /// <summary>
    /// SaveDrawingAlgorithm iterates the parent Transforms in this component when it collects
    /// objects, and IsDrawingEmpty counts their children; loading parents chambers under DotParent
    /// and run containers under LineParent.
    /// </summary>
    [Header("Dimension Variables")] public Transform DimensionParent;
    public GameObject BracketPrefab;
    public GameObject TextPrefab_Dim;

    [Header("Shape Variables")] public GameObject SquarePrefab;
    public Transform SquareParent;
    public GameObject CirclePrefab;
    public Transform CircleParent;

    public GameObject LineBasePrefab;
    public GameObject LinePointPrefab;
    public Transform LineShapeParent;

    public GameObject SiteBoundaryBasePrefab;
    public GameObject SiteBoundaryPointPrefab;
    public Transform SiteBoundaryParent;

    public GameObject TextBoxPrefab;
    public Transform TextBoxParent;

    [Header("Inserted Images")] public GameObject InsertedImagePrefab;
    public Transform InsertedImageParent;

    [Header("PlotData")] public Transform PlotParent;
    public GameObject PlotBasePrefab;
    public GameObject PointPrefab;

    [Header("AssetData")] public Transform FoliageParent;
    public GameObject AssetPrefab;
    public Sprite BushSprite;
    public Sprite TreeSprite;

    [Header("RoadData")] public Transform RoadParent;

    [Header("Line Variables")] public GameObject LinePrefab;
    public Transform LineParent;
    public GameObject LabelPrefab;
    public GameObject refprefab;
    [Header("")] public Transform LabelParent;

    [Header("Dot Variables")] public GameObject DotPrefab;
    public Transform DotParent;

    [Header("Drains")] public GameObject AcoPrefab;

    //Encryption Key
    [Header("Encryption (32-char key, 16-char IV)")] [SerializeField]
    private string keyString = "0123456789ABCDEF0123456789ABCDEF"; // 32 chars

    /// <summary>
    /// EncryptString and DecryptString get the key and IV strings as UTF-8 bytes. AES accepts 16,
    /// 24 or 32 byte keys and needs a 16-byte IV, so the character counts only hold if every
    /// character is single-byte. A file written under one key and IV can be decrypted only with the
    /// same pair. With any other pair, loading falls back to parsing the stored Base64 text as
    /// JSON.
    /// </summary>
    [SerializeField] private string ivString = "ABCDEF0123456789"; // 16 chars

    [Header("Last Saved:")] public string lastSaved = "";

    //Modification
    public bool isLoading;
    /// <summary>
    /// Backing field for hasUnsavedChanges. Because it is public, writing it directly skips the
    /// setter and does not raise the autosave flag.
    /// </summary>
    public bool _hasUnsavedChanges;


    /// <summary>
    /// Raised each time hasUnsavedChanges is set to true. Only ClearAutoSaveFlag lowers it, so a
    /// normal save, which sets hasUnsavedChanges to false, leaves it raised.
    /// </summary>
    private bool _hasChangesSinceLastAutoSave;

    public bool HasChangesSinceLastAutoSave => _hasChangesSinceLastAutoSave;

    /// <summary>
    /// Lets the autosave side mark that its copy is current. Setting hasUnsavedChanges to true
    /// raises the flag again.
    /// </summary>
    public void ClearAutoSaveFlag()
    {
        _hasChangesSinceLastAutoSave = false;
    }

    /// <summary>
    /// The equality check only guards the store. The autosave flag is raised on every assignment of
    /// true, even when the value was already true, and an assignment of false never touches it.
    /// </summary>
    public bool hasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set
        {
            if (_hasUnsavedChanges != value)
            {
                _hasUnsavedChanges = value;
            }
            if (value)
            {
                _hasChangesSinceLastAutoSave = true;
            }
        }
    }

    public void Awake()
    {
        // Uses the shared GlobalRefs hub when it reports ready, otherwise searches the scene for
        // the first UIServiceHub.
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }

    public void Update()
    {
        // Control is checked with GetKey and S with GetKeyDown, so holding either Control key and
        // pressing S fires once per press. The call is a plain save, which still opens the dialog
        // when SaveDrawing's rules require it.
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.S))
        {
            SaveDrawing(false);
        }
    }

    private void OnApplicationQuit()
    {
        // The quit-time autosave runs only when unsaved changes exist; see AutoSaveDrawing.
        AutoSaveDrawing();
    }


    //Drawings Data
    [Header("Drawing Data")] public List<DrawingInfo> Drawing;

    //Drainage Data
    [Header("Drainage Data")]
    public List<DotInfo> Dots;

    /// <summary>
    /// These public lists hold what the latest SaveDrawingAlgorithm call wrote. Loading reads from
    /// the file's own lists and does not fill them.
    /// </summary>
    public List<LineInfo> Lines;

    //Environment Data
    [Header("Environment Data")]
    public List<EnvironmentInfo> Environment;

    public List<BlockData> Blocks;
    public List<GameObject> Copies = new List<GameObject>();
    public List<GameObject> Cores = new List<GameObject>();
    /// <summary>
    /// Path of the file being saved or loaded. SaveDrawing, SaveDrawingAlgorithm and
    /// LoadDrawingAsync set it, and FinaliseAfterOverlays checks it to warn when a loaded file lies
    /// in the autosave folder.
    /// </summary>
    private string filePath;

    //Load state
    private bool drainageDone;
    /// <summary>
    /// Completion flags for loading. LoadDrawingAsync resets both, the environment path and the
    /// drainage path each set one, and CheckIfFullyLoaded acts only when both are true, so
    /// whichever finishes last triggers finalisation.
    /// </summary>
    private bool environmentDone;
    /// <summary>
    /// Label records taken from the DrawingInfo in ProcessDrawing. They are instantiated only in
    /// CheckIfFullyLoaded, after every other object exists.
    /// </summary>
    private List<LabelInfo> labelDataTemp;
    /// <summary>
    /// Labels from the older defects field of DrawingInfo. CheckIfFullyLoaded gives them
    /// labelDataVersion 0 before creating them.
    /// </summary>
    private List<LabelInfo> legacyLabelDataTemp;
    /// <summary>
    /// Environment lists kept from the loaded file so that PopulateDimensionsWithData can build
    /// dimensions at the very end of the load.
    /// </summary>
    private List<EnvironmentInfo> environmentData_tempList;
    /// <summary>
    /// EventSystem object switched off at the start of a load, which stops UI input events, and
    /// switched back on in CheckIfFullyLoaded.
    /// </summary>
    private GameObject cachedEventSystemGO;

    /// <summary>
    /// Picks the target path, applies the new name to the UI and drawing manager, then hands off to
    /// SaveDrawingAlgorithm with prompts on. Cancelling the dialog, or getting a blank path or file
    /// name, returns without writing.
    /// </summary>
    public void SaveDrawing(bool isSaveAs, bool overrideSaveAs = false)
    {
        // An empty drawing is refused before any dialog opens, and the File menu is closed.
        if (IsDrawingEmpty())
        {
            UnityEngine.Debug.LogWarning("Drawing is empty. Save aborted.");
            app.prompt.SendPrompt("Drawing is empty! Nothing to Save.");

            if (app.menuScript != null)
                app.menuScript.CloseMenu(MenuScript.MenuType.File);

            return;
        }

        string enteredName = GetEnteredDrawingName();

        bool hasExistingSavePath = HasCurrentSavePath();
        bool nameChanged = HasDrawingNameChanged();
        bool currentIsAutoSave = IsCurrentPathAnAutoSave();

        string chosenPath;
        string enteredFilename;

        // A dialog is needed for Save As, for a drawing never saved, for an entered name that
        // differs from the current file name (ignoring case and outer spaces), or for an autosave
        // file unless overrideSaveAs is set. Example: a drawing opened from Plan.drainage with the
        // name field still "plan" saves straight back to that path. If the field is renamed to
        // "Plan B", the dialog opens.
        bool mustShowSaveDialog =
            isSaveAs ||
            !hasExistingSavePath ||
            nameChanged ||
            (currentIsAutoSave && !overrideSaveAs);

        if (mustShowSaveDialog)
        {
            string defaultDirectory = "";

            // The dialog starts in the current file's folder only when a real, non-autosave path
            // exists. GetDirectoryName throws on a malformed path, and the catch then leaves the
            // start folder to the file browser.
            if (hasExistingSavePath && !currentIsAutoSave)
            {
                try
                {
                    defaultDirectory = Path.GetDirectoryName(app.drawingManager.FilePath);
                }
                catch
                {
                    defaultDirectory = "";
                }
            }

            // Offers the entered name with the "drainage" extension. A null or blank result means
            // the user cancelled.
            chosenPath = StandaloneFileBrowser.SaveFilePanel(
                "Save Drawing",
                defaultDirectory,
                enteredName,
                "drainage"
            );

            if (string.IsNullOrWhiteSpace(chosenPath))
            {
                UnityEngine.Debug.Log("[SaveManager] Save cancelled.");
                return;
            }
        }
        else
        {
            // No dialog: the drawing overwrites its current file.
            chosenPath = app.drawingManager.FilePath;
        }

        if (string.IsNullOrWhiteSpace(chosenPath))
        {
            UnityEngine.Debug.LogWarning("[SaveManager] No valid save path.");
            return;
        }

        // The stored name comes from the chosen file name, not the text field, so a name typed in
        // the dialog wins over the field.
        enteredFilename = Path.GetFileNameWithoutExtension(chosenPath);

        if (string.IsNullOrWhiteSpace(enteredFilename))
        {
            UnityEngine.Debug.LogWarning("[SaveManager] Invalid filename.");
            app.prompt?.SendPrompt("Please enter a valid drawing name.");
            return;
        }

        // Recorded here too, although SaveDrawingAlgorithm assigns filePath again from its
        // argument.
        filePath = chosenPath;

        // Runs before the save because DrawingInfo takes its filename from
        // drawingManager.FileName. Without this step, a renamed file would carry the old name
        // inside it.
        ApplySavedFileName(chosenPath);

        // display true shows the success or error prompt, and IsAutosave left false lets a
        // successful write clear hasUnsavedChanges.
        SaveDrawingAlgorithm(
            enteredFilename,
            chosenPath,
            true
        );
    }

    /// <summary>
    /// Saves the drawing to the specified filename and file path.
    /// </summary>
    /// <param name="fileName">The name of the drawing.</param>
    /// <param name="_filepath">The file path where the drawing will be saved.</param>
    public void SaveDrawingAlgorithm(string fileName, string _filepath, bool display, bool IsAutosave = false)
    {
        //Set local path to the given path
        filePath = _filepath;

        //Create Data lists
        List<LineInfo> LineListData = new List<LineInfo>();
        // Each category below goes into its own list, built from the children of its parent.
        // Chambers, pipes, dimensions, plots, boundaries and labels pass through
        // SaveBuildManager's JSON serializers and are parsed back into records. Shapes, text boxes
        // and assets are built directly from their components.
        List<DotInfo> DotListData = new List<DotInfo>();
        List<EnvironmentInfo> enviroInfoList = new List<EnvironmentInfo>();
        List<DrawingInfo> DrawingInfoList = new List<DrawingInfo>();
        List<BlockData> TitleBlockData = new List<BlockData>();

        // First queues destruction of pipes that have no chambers (see CleanUpLines).
        CleanUpLines();

        //Loop through all the dots in the DotParent
        if (DotParent.childCount > 0)
        {
            // Each chamber under DotParent is serialized by SaveBuildManager. An empty string or a
            // null parse result is dropped, so a chamber that cannot be serialized is simply
            // missing from the file.
            foreach (Transform dot in DotParent)
            {
                if (dot == null)
                {
                    continue;
                }

                string serializedDot =
                    SaveBuildManagerNamespace.SaveBuildManager.Instance.SaveDotToJson(dot.gameObject, false);
                if (!string.IsNullOrEmpty(serializedDot))
                {
                    DotInfo dotInfo = JsonUtility.FromJson<DotInfo>(serializedDot);
                    if (dotInfo != null)
                    {
                        DotListData.Add(dotInfo);
                    }
                }
            }
        }

        //Loop through all the lines in the LineParent
        List<RunInfo> RunListData = new List<RunInfo>();

        if (LineParent.childCount > 0)
        {
            // Each child of LineParent is a run container, and its children are the pipes. The
            // RunInfo keeps the run name, its local position and its pipe codes in child order,
            // and the loader rebuilds pipes in that order. A run with no children is not written.
            // A run whose pipes all fail to serialize is written with an empty code list, which
            // the loader skips.
            foreach (Transform runTransform in LineParent)
            {
                // skip empty runs

                if (runTransform.childCount == 0) continue;

                // create RunInfo for this run
                RunInfo runInfo = new RunInfo(
                    runTransform.name,
                    runTransform.transform.localPosition,
                    new List<string>()
                );

                foreach (Transform line in runTransform)
                {
                    if (line == null)
                        continue;

                    // Children without a lineController are not pipes and are skipped.
                    lineController lc = line.GetComponent<lineController>();
                    if (lc == null)
                        continue;

                    string serializedLine =
                        SaveBuildManagerNamespace.SaveBuildManager.Instance.SaveLineToJson(lc);

                    if (!string.IsNullOrEmpty(serializedLine))
                    {
                        LineInfo lineInfo = JsonUtility.FromJson<LineInfo>(serializedLine);
                        if (lineInfo != null)
                        {
                            LineListData.Add(lineInfo);
                            // The pipe's code links it to its run. The loader finds each pipe
                            // through this code, so a pipe whose code is empty cannot be placed
                            // back into a run.
                            runInfo.lineCodes.Add(lineInfo.code);
                        }
                    }
                }

                RunListData.Add(runInfo);
            }
        }

        //Loop through all the foliage in the Foliage UI Parent
        List<AssetInfo> AssetListData = new List<AssetInfo>();

        // Each active foliage item is recorded by its sprite's name plus local position, size,
        // rotation, ShapeScript code and sorting order; the enclosure flag is always false for
        // foliage.
        foreach (Transform asset in FoliageParent.transform)
        {
            if (asset.gameObject.activeSelf)
            {
                ShapeScript sc = asset.gameObject.GetComponent<ShapeScript>();
                AssetInfo data = new AssetInfo(asset.GetComponent<Image>().sprite.name, asset.gameObject.transform.localPosition,
                asset.GetComponent<RectTransform>().sizeDelta, asset.transform.rotation.eulerAngles, false, sc.code, sc.sortingOrder);
                AssetListData.Add(data);
            }
        }

        // Each active road is recorded by object name, with transform values, its code and a fixed
        // sorting order of 1. The enclosure flag is true only when the road has an enclosure
        // parent and that parent is active.
        foreach (Transform item in RoadParent?.transform)
        {
            if (!item.gameObject.activeSelf)
                continue;

            RoadScript road = item.GetComponent<RoadScript>();
            if (road == null)
                continue;

            bool hasEnclosure = false;
            if (road.enclosureParent != null)
            {
                hasEnclosure = road.enclosureParent.gameObject.activeSelf;
            }

            AssetInfo data = new AssetInfo(
                item.gameObject.name,
                item.transform.localPosition,
                item.GetComponent<RectTransform>().sizeDelta,
                item.transform.rotation.eulerAngles,
                hasEnclosure,
                road.code,
                1
            );

            AssetListData.Add(data);
        }

        //Loop through all the dimensions in the UIManager.
        List<DimensionInfo> DimensionListData = new List<DimensionInfo>();

        // Only active dimensions with a DimensionScript are saved. LoadEnvironment does not
        // rebuild them; PopulateDimensionsWithData does, at the end of loading.
        foreach (Transform dimension in DimensionParent.transform)
        {
            if (dimension.gameObject.activeSelf)
            {
                DimensionScript DS = dimension.GetComponent<DimensionScript>();
                if (DS == null)
                {
                    continue;
                }

                string serializedDimension =
                    SaveBuildManagerNamespace.SaveBuildManager.Instance.SaveDimensionToJson(DS);
                if (!string.IsNullOrEmpty(serializedDimension))
                {
                    DimensionInfo dimensionInfo = JsonUtility.FromJson<DimensionInfo>(serializedDimension);
                    DimensionListData.Add(dimensionInfo);
                }
            }
        }

        //Loop through all plots in Plot parent 
        List<PlotInfo> PlotListData = new List<PlotInfo>();
        // A plot is written only when it is active and carries both a LineGenerator and a
        // MeshClickHandler, because the serializer takes both.
        foreach (Transform plot in PlotParent)
        {
            if (plot == null || !plot.gameObject.activeSelf)
            {
                continue;
            }

            LineGenerator lg = plot.GetComponent<LineGenerator>();
            MeshClickHandler md = plot.GetComponent<MeshClickHandler>();

            if (lg == null || md == null)
            {
                continue;
            }

            string serializedPlot = SaveBuildManagerNamespace.SaveBuildManager.Instance.SavePlotToJson(lg, md);
            if (!string.IsNullOrEmpty(serializedPlot))
            {
                PlotInfo plotInfo = JsonUtility.FromJson<PlotInfo>(serializedPlot);
                if (plotInfo != null)
                {
                    PlotListData.Add(plotInfo);
                }
            }
        }

        //Loop through all square shapes in square parent
        List<ShapeInfo> SquareListData = new List<ShapeInfo>();

        // Squares and circles share ShapeInfo: code, shape id, sorting order, name, local
        // position, size, rotation, outline on/off, outline colour, opacity and thickness, and
        // fill colour and opacity.
        foreach (Transform square in SquareParent.transform)
        {
            if (square.gameObject.activeSelf)
            {
                ShapeScript ss = square.GetComponent<ShapeScript>();

                ShapeInfo data = new ShapeInfo(ss.code, ss.getShapeID(), ss.sortingOrder, square.gameObject.name,
                square.gameObject.transform.localPosition,
                square.gameObject.GetComponent<RectTransform>().sizeDelta, square.gameObject.transform.rotation.eulerAngles,
                ss.IsOutLine(), ss.GetOutLineColourAsHex(), ss.GetOutLineOpacity(), ss.GetOutlineThickness(), ss.GetInfilColourAsHex(), ss.GetInfilOpacity());
                SquareListData.Add(data);
            }
        }

        //Loop through all circle shape in circle parent
        List<ShapeInfo> CircleListData = new List<ShapeInfo>();

        foreach (Transform circle in CircleParent.transform)
        {
            if (circle.gameObject.activeSelf)
            {
                ShapeScript cs = circle.GetComponent<ShapeScript>();
                ShapeInfo data = new ShapeInfo(cs.code, cs.getShapeID(), cs.sortingOrder, circle.gameObject.name,
                circle.gameObject.transform.localPosition,
                circle.gameObject.GetComponent<RectTransform>().sizeDelta, circle.gameObject.transform.rotation.eulerAngles,
                cs.IsOutLine(), cs.GetOutLineColourAsHex(), cs.GetOutLineOpacity(), cs.GetOutlineThickness(), cs.GetInfilColourAsHex(), cs.GetInfilOpacity());
                CircleListData.Add(data);
            }
        }

        //Loop through all lines in the linesShape 
        List<LineShapeInfo> LineShapeData = new List<LineShapeInfo>();

        // For each active line shape, every control point is stored with its local position and
        // curve flag, in the controller's Points order. The shape also stores its loop and spline
        // mode, its width (the LineRenderer's start width), its type, colour, opacity and sorting
        // order.
        foreach (Transform Line in LineShapeParent.transform)
        {
            if (Line.gameObject.activeSelf)
            {
                //Create a new List<PointData> item
                List<PointInfo> linePointList = new List<PointInfo>();
                foreach (GameObject LinePoint in Line.GetComponent<LineDrawController>().Points)
                {
                    //Create a new PointData Item
                    PointInfo pointInfo = new PointInfo(LinePoint.gameObject.transform.localPosition, LinePoint.GetComponent<LinePointScript>().IsCurvePoint);
                    linePointList.Add(pointInfo);
                }

                LineDrawController ldc = Line.GetComponent<LineDrawController>();
                LineShapeInfo data = new LineShapeInfo(Line.gameObject.name, ldc.code, ldc.islooped, ldc.splineMode, ldc.lr.startWidth, ldc.GetLineType(), ldc.GetColAsHex(), ldc.GetOpacity(), linePointList, ldc.sortingOrder);
                LineShapeData.Add(data);
            }
        }

        // Loop through all the site boundaries of the site boundary parent
        List<SiteBoundaryInfo> SiteBoundaryListData = new List<SiteBoundaryInfo>();
        // Only active boundaries with a SiteBoundaryController are kept; the controller's JSON is
        // parsed into a SiteBoundaryInfo.
        foreach (Transform boundary in SiteBoundaryParent)
        {
            if (!boundary.gameObject.activeSelf)
                continue;

            SiteBoundaryController controller = boundary.GetComponent<SiteBoundaryController>();
            if (controller == null)
            {
                continue;
            }

            string serializedBoundary =
                SaveBuildManagerNamespace.SaveBuildManager.Instance.SaveSiteBoundaryToJson(controller);
            if (!string.IsNullOrEmpty(serializedBoundary))
            {
                SiteBoundaryInfo siteBoundaryInfo = JsonUtility.FromJson<SiteBoundaryInfo>(serializedBoundary);
                if (siteBoundaryInfo != null)
                {
                    SiteBoundaryListData.Add(siteBoundaryInfo);
                }
            }
        }

        //Loop through all textboxes of the Textboxparent 
        List<TextBoxInfo> TextBoxListData = new List<TextBoxInfo>();

        // Text boxes store text, transform values, bold/italic/underline/highlight state,
        // highlight colour, the input field background's alpha, text colour and alpha, and font
        // size.
        foreach (Transform text in TextBoxParent.transform)
        {
            if (text.gameObject.activeSelf)
            {
                TextBoxScript textBox = text.GetComponent<TextBoxScript>();

                TextBoxInfo data = new TextBoxInfo(textBox.code, textBox.TextBoxField.text,
                text.gameObject.transform.localPosition,
                text.gameObject.GetComponent<RectTransform>().sizeDelta, text.gameObject.transform.rotation.eulerAngles,
                textBox.HasBold(), textBox.HasItalic(), textBox.HasUnderline(), textBox.HasHighlight(), textBox.GetHighlightColasHex(),
                textBox.TextBoxField.gameObject.GetComponent<Image>().color.a, textBox.GetHexColor(), textBox.GetTextAlpha(), textBox.GetFontSize());
                TextBoxListData.Add(data);
            }
        }

        // Serialize all labels in the LabelParent
        List<LabelInfo> LabelListData = new List<LabelInfo>();

        // Labels are saved from every child with a LabelController, active or not. They go into
        // DrawingInfo rather than EnvironmentInfo, which is why ProcessDrawing picks them up on
        // load.
        foreach (Transform label in LabelParent)
        {
            LabelController lc = label.GetComponent<LabelController>();

            if (lc == null)
            {
                continue;
            }

            string serializedLabel =
                SaveBuildManagerNamespace.SaveBuildManager.Instance.SaveLabelToJson(lc);

            if (!string.IsNullOrEmpty(serializedLabel))
            {
                LabelInfo labelInfo = JsonUtility.FromJson<LabelInfo>(serializedLabel);
                if (labelInfo != null)
                {
                    LabelListData.Add(labelInfo);
                }
            }
        }

        // Loop through all inserted images of the InsertedImageParent
        List<InsertedImageInfo> InsertedImageListData = new List<InsertedImageInfo>();
        // Inserted images are optional. A missing parent, a child without InsertedImageScript, or
        // a null GetSaveInfo result is skipped.
        if (InsertedImageParent != null)
        {
            foreach (Transform image in InsertedImageParent)
            {
                if (!image.gameObject.activeSelf)
                    continue;

                InsertedImageScript imageScript = image.GetComponent<InsertedImageScript>();
                if (imageScript == null)
                {
                    continue;
                }

                InsertedImageInfo imageInfo = imageScript.GetSaveInfo();
                if (imageInfo != null)
                {
                    InsertedImageListData.Add(imageInfo);
                }
            }
        }

        //save grid settings to drawing info
        string gridState = app.gridManager.GridState.ToString();
        string gridSnap = app.gridManager.GridSnap.ToString();
        string gridGuide = app.gridManager.GridLines.gameObject.activeSelf.ToString();

        // The sorting manager's current value (PeekSortingOrder) goes into DrawingInfo, and
        // ProcessDrawing restores it through SetSortingOrder.
        SortingManager sortingManager = FindFirstObjectByType<SortingManager>();

        // The overlay UV rect is split into an offset (UV_XY) and a size (UV_WH). On load, an
        // offset of (0,0) with a size of (1,1) is read as a baked-in image.
        Rect overlayUv = app.overlayManager.GetOverlayUvRectForSave();
        Vector2 savedUvXY = new Vector2(overlayUv.x, overlayUv.y);
        Vector2 savedUvWH = new Vector2(overlayUv.width, overlayUv.height);

        // PanScript runs in screen-space for new drawings; legacy drawings used reversed coordinates
        Vector3 drawingPosWorld = app.panScript != null
            ? app.panScript.GetViewPosition()
            : Vector3.zero;

        DrawingInfo drawingInfo = new DrawingInfo(app.drawingManager.FileName, app.drawingManager.GridSize, app.overlayManager.GridOpacity, app.overlayManager.gridType, gridState, gridSnap, gridGuide, app.overlayManager.ImageOpacity, drawingPosWorld, app.drawingManager.GetImageScale(), app.drawingManager.GetImageRotation(),
        app.drawingManager.GetBgRectSize(), savedUvXY, savedUvWH, drawingPosWorld, app.panScript.CurrentZoom, app.googleMapScript.IsEnabled(), app.googleMapScript.lat, app.googleMapScript.lon, app.googleMapScript.zoom,
        app.googleMapScript.mapType.ToString(), app.googleMapScript.Display.GetComponent<RawImage>().color.a, app.googleMapScript.Display.gameObject.GetComponent<RectTransform>().sizeDelta, LabelListData, sortingManager.PeekSortingOrder(),
        app.googleMapScript.showAllLabels, app.googleMapScript.showRoadLabels, app.googleMapScript.showPOILabels, app.googleMapScript.showTransitLabels);

        //Add drawing info to DrawingInfoList
        DrawingInfoList.Add(drawingInfo);

        // One EnvironmentInfo and one DrawingInfo are written, each wrapped in a one-element list;
        // the loader iterates whatever the lists hold.
        EnvironmentInfo environmentInfo = new EnvironmentInfo(DimensionListData, PlotListData, SquareListData, CircleListData, LineShapeData, SiteBoundaryListData, TextBoxListData, AssetListData, InsertedImageListData);
        enviroInfoList.Add(environmentInfo);

        //Loop through all blocks inside the titleblock parent
        foreach (Transform titleBlock in app.titleBlockScript.TitleblockParent.transform)
        {
            BlockScript script = titleBlock.GetComponent<BlockScript>();
            if (script == null)
            {
                UnityEngine.Debug.LogWarning("BlockScript not found");
                continue;
            }

            string headerText = string.IsNullOrWhiteSpace(script.HeaderText.text)
                ? script.HeaderText.placeholder.GetComponent<TextMeshProUGUI>().text
                : script.HeaderText.text;
            string contentText = string.IsNullOrWhiteSpace(script.ContentText.text)
                ? script.ContentText.placeholder.GetComponent<TextMeshProUGUI>().text
                : script.ContentText.text;
            
            TitleBlockData.Add(new BlockData(headerText, contentText));
        }

        if (LineListData.Count == 0 && enviroInfoList.Count == 0 && DotListData.Count == 0)
        {
            UnityEngine.Debug.Log("Nothing to save.");
            return;
        }

        //Compile the drawing data to be exported... 
        Dots = DotListData;
        Lines = LineListData;
        Environment = enviroInfoList;
        Drawing = DrawingInfoList;
        Blocks = TitleBlockData;

        string overlayImgString = "";
        // A custom map is rendered to PNG from the overlay RawImage. A geo map saves the current
        // map texture, which lets an offline load still show it. Otherwise the string stays empty,
        // and a load then resets the overlay viewer.
        if (app.overlayManager.isCustomMap)
        {
            overlayImgString = BakeOverlayToBase64();
        }
        else if (app.overlayManager.IsGeoMap && app.googleMapScript != null)
        {
            overlayImgString = SaveRawImageTextureAsBase64(app.googleMapScript.Display);
        }

        // Export Legend Data
        LegendScript.LegendSaveData legendSaveData = null;
        if (app.legendScript != null)
        {
            legendSaveData = app.legendScript.ExportLegendData();
        }

        // saveVersion is what the loader uses to choose upgrade paths (major below 2, or below
        // 2.0.8). lastSaved uses the invariant format "dd/MM/yy HH:mm", which
        // TryGetTimeSinceLastSave parses exactly, so the two must change together; precision is
        // one minute.
        Serializablelist serializableList = new Serializablelist
        {
            saveVersion = app.updateManager.GetCurrentVersion(),
            Dots = DotListData,
            Lines = LineListData,
            Environment = enviroInfoList,
            Drawinging = DrawingInfoList,
            OverlayIMG_String = overlayImgString,
            TitleBlocks = TitleBlockData,
            Runs = RunListData,
            Legend = legendSaveData,
            lastSaved = DateTime.Now.ToString("dd/MM/yy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        };

        if (IsDrawingEmpty())
        {
            UnityEngine.Debug.Log("Drawing is empty. Save aborted.");
            app.prompt.SendPrompt("Unable To Save, Drawing is empty!");
            return;
        }

        // Written as indented JSON; an empty result aborts before the file is touched.
        string serializedData = UnityEngine.JsonUtility.ToJson(serializableList, true);
        if (string.IsNullOrEmpty(serializedData))
        {
            UnityEngine.Debug.LogWarning("Serialized data is empty.");
            return;
        }

        try
        {
            // JSON text is AES-encrypted (Aes.Create defaults to CBC with PKCS7 padding) and
            // Base64-encoded, and the result overwrites any existing file. LoadDrawingAsync and
            // TryGetTimeSinceLastSave undo these steps in reverse order.
            string encryptedData = Convert.ToBase64String(
            EncryptString(serializedData,
            Encoding.UTF8.GetBytes(keyString),
            Encoding.UTF8.GetBytes(ivString)));
            File.WriteAllText(filePath, encryptedData);
            // The recent list gets the file once it is written.
            if (app.recentDrawingManager != null && !string.IsNullOrEmpty(filePath) && app.recentDrawingManager.LogParent != null)
                app.recentDrawingManager.AddRecentDrawing(fileName, filePath);
            // Only user-started saves prompt; with display false the save is silent except for log
            // output.
            if (display)
            {
                UnityEngine.Debug.Log("Save File Path: " + filePath);
                app.prompt.SendPrompt($"'{fileName}' Saved Successfully");
            }
            // An autosave leaves hasUnsavedChanges set, so the drawing still counts as unsaved
            // until a real save.
            if (!IsAutosave)
                hasUnsavedChanges = false;
        }
        catch (Exception e)
        {
            // Any failure in encryption or writing is logged and, with display on, shown with the
            // exception message; the unsaved flag is left unchanged.
            UnityEngine.Debug.LogError("Error saving file: " + e.Message);
            if (display)
                app.prompt.SendPrompt($"Unable To Save '{fileName}': {e.Message}");
        }
    }

    /// <summary>
    /// Process the drawing info...
    /// </summary>
    /// <param name="info">The information about the drawing.</param>
    /// <param name="loadPath">The file path of the drawing.</param>
    /// <param name="overlayImgString">The string representation of the overlay image.</param>
    private void ProcessDrawing(DrawingInfo info, string loadPath, string overlayImgString, bool posdata)
    {
        //Load Text Labels
        labelDataTemp = info.labels;
        // Applies one DrawingInfo in this order: names and file path, recent list, grid, pan and
        // zoom, then either the live map or the custom overlay, and finally the global sorting
        // order. Labels are only stored here and are created once the whole load completes.
        legacyLabelDataTemp = info.defects;

        //Load File + Grid Settings...
        app.menuManager.Filename.text = info.filename;
        app.menuManager.CurrentDrawing.gameObject.name = info.filename;
        app.menuManager.Drawingnametext.text = info.filename;

        app.drawingManager.FilePath = loadPath;
        app.drawingManager.FileName = info.filename;

        // Every load moves the file to the recent list; the null-conditional call skips it when
        // there is no recent manager.
        app.recentDrawingManager?.AddRecentDrawing(info.filename, loadPath);
        // The grid size is applied at once so that squares and grid points are rebuilt now;
        // opacity, type and the toggles follow 0.2 s later in setGridSettings.
        app.gridManager.SquaresY = info.gridsize;
        app.drawingManager.GridSize = info.gridsize;

        // set grid state...
        app.gridManager.SetGridSquares();
        app.gridManager.UpdateGrid();
        app.gridManager.AddGridPoints();

        // Null or empty values, as in files without these fields, turn grid display, snap and
        // guides on. An empty grid type becomes "Square".
        bool gridToggle = info.gridToggle != "False";
        bool gridSnap = info.gridSnap != "False";
        bool gridGuide = info.gridGuide != "False";
        string initGridType = string.IsNullOrEmpty(info.gridType) ? "Square" : info.gridType;
        
        StartCoroutine(setGridSettings(info.gridsize, info.imageopacity, info.gridopacity, initGridType, gridToggle, gridSnap, gridGuide));
        // With posdata false the current view is kept. A stored zoom of exactly 0 is treated as
        // absent, and the current zoom stays.
        if (posdata && app.panScript != null)
        {
            if (info.drawingZoom != 0f)
            {
                app.panScript.SetZoom(info.drawingZoom);
            }

            Vector3 panPosition = info.drawingpos;
            panPosition.z = 0f;

            // Backward compatibility for earlier PanScript implementation
            if (UsesLegacyCanvasPanning())
            {
                // For legacy files the stored view position is mirrored. Example: a stored (120,
                // -40, 5) becomes (-120, 40, 0); z is always zeroed first.
                panPosition.x = -panPosition.x;
                panPosition.y = -panPosition.y;
            }

            app.panScript.SetViewPosition(panPosition);
        }

        // Check if the map position is valid (not NaN and not zero)
        bool hasValidMapCoords = !float.IsNaN(info.lat) && !float.IsNaN(info.lon) &&
                                info.lat != 0f && info.lon != 0f && (!Mathf.Approximately(info.lat, 51.50128f) || !Mathf.Approximately(info.lon, -0.12951f));

        // The map path runs only when the drawing had the map switched on and its coordinates pass
        // the check above; otherwise the custom-overlay path runs.
        bool shouldUseMap = info.isGmapenabled && hasValidMapCoords;

        // If the overlay image is missing enable map
        if (shouldUseMap)
        {
            app.googleMapScript.lat = info.lat;
            app.googleMapScript.lon = info.lon;
            app.googleMapScript.zoom = info.GmapZoom;

            // Drawings saved before 2.0.8 carry no label flags, so all labels are shown for them.
            if (UsesLegacyCanvasPanning())
            {
                app.googleMapScript.showAllLabels = true;
                app.googleMapScript.showRoadLabels = true;
                app.googleMapScript.showPOILabels = true;
                app.googleMapScript.showTransitLabels = true;
            }
            else
            {
                app.googleMapScript.showAllLabels = info.showAllLabels;
                app.googleMapScript.showRoadLabels = info.showRoadLabels;
                app.googleMapScript.showPOILabels = info.showPOILabels;
                app.googleMapScript.showTransitLabels = info.showTransitLabels;
            }

            // Map types are matched exactly: "Roadmap" calls SetRoadMap, "Satellite" or "Hybrid"
            // calls SetHybrid, and any other value leaves the map type as it was.
            if (info.maptype == "Roadmap")
            {
                app.googleMapScript.SetRoadMap();
            }

            if (info.maptype == "Satellite" || info.maptype == "Hybrid")
            {
                app.googleMapScript.SetHybrid();
            }
            app.googleMapScript.Display.gameObject.SetActive(true);
            // A zero map size means none was stored. The display becomes 1440×1440 and zoom is
            // forced to 18, overriding the zoom set above.
            if (info.mapSize == Vector2.zero)
            {
                app.googleMapScript.Display.GetComponent<RectTransform>().sizeDelta = new Vector2(1440f, 1440f);
                app.googleMapScript.zoom = 18;
            }
            else
            {
                app.googleMapScript.Display.GetComponent<RectTransform>().sizeDelta = info.mapSize;
            }
            app.googleMapScript.SetMapOpacity(info.GmapOpacity);
            // SetValueWithoutNotify moves the slider without firing its change callback; the
            // opacity has already been applied on the line before.
            app.mapManager.OpacitySlider.SetValueWithoutNotify(info.GmapOpacity);

            // Offline, the saved map image stands in for the live map, and the reconnect button is
            // shown. Without a saved image, the overlay viewer is reset at the end of the frame.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                UnityEngine.Debug.LogWarning("No internet connection!, No access to google maps");
                // If the texture image isnt empty load it otherwise set the blank display up 
                if (!string.IsNullOrEmpty(overlayImgString))
                {
                    app.prompt.SendPrompt("No Internet Connection! Loading Google Map Data as image...", false);
                    app.prompt.SendPrompt("Please reconnect to internet to make changes to map!", false);

                    app.googleMapScript.Display.texture = LoadTextureFromBase64(overlayImgString);
                    app.overlayManager.SetOverlayViewer(app.googleMapScript.GetMapAsTexture());
                    app.mapManager.SetReconnectButton();
                }
                else
                {
                    StartCoroutine(HandleMissingOverlay());
                }
            }
            else
            {
                // Online, the saved image is shown at once, and the map tab's setup coroutine is
                // started on mapManager rather than on this component.
                app.googleMapScript.Display.texture = LoadTextureFromBase64(overlayImgString);
                app.mapManager.StartCoroutine(app.mapManager.InitGoogleMapsTab());
            }
        }
        else
        {
            // The map tab is switched off before any custom overlay is applied.
            app.geoMapController?.StartCoroutine(app.geoMapController.DisableGoogleMapsTab());
            //Set Overlay image settings...
            if (!string.IsNullOrEmpty(overlayImgString))
            {
                Vector3 ImageScale = info.ImageScale;
                Vector3 ImageRotation = info.ImageRotation;

                //Start the scale coroutine...
                StartCoroutine(SetImageSettings(ImageScale, ImageRotation));

                BuildSpriteFromBase64(overlayImgString);

                // Baked-in custom maps persist UV zoom in UV_XY. A legacy exported file is already
                // the final image, so full UV there must not re-enable overlay drag/zoom controls.
                Vector2 savedUvXY = info.UV_XY;
                Vector2 savedUvWH = info.UV_WH;
                // bakedIn is true only when the stored UV rect is the whole image. Example: UV_XY
                // (0,0) with UV_WH (1,1) is treated as baked-in; UV_XY (0.1,0.2) with UV_WH
                // (0.5,0.5) keeps overlay drag and zoom available and is reapplied through SetUV.
                bool bakedIn =
                    Mathf.Approximately(info.UV_XY.x, 0f)
                    && Mathf.Approximately(info.UV_XY.y, 0f)
                    && Mathf.Approximately(info.UV_WH.x, 1f)
                    && Mathf.Approximately(info.UV_WH.y, 1f);
                app.overlayManager.MarkLoadedOverlayAsImageOnly(bakedIn);

                app.geoMapController?.StartCoroutine(app.geoMapController.InitCustomMapTab());

                app.drawingManager.SetUV(savedUvXY, savedUvWH);

                app.drawingManager.SetBgRectSize(info.RectSize);
            }
            else
            {
                StartCoroutine(HandleMissingOverlay());
            }
        }

        // Set global sorting-order to this drawing value...
        SortingManager sorting = GlobalRefs.IsReady ? GlobalRefs.SortingManager : FindFirstObjectByType<SortingManager>();
        if (sorting != null)
        {
            sorting.SetSortingOrder(info.globalSortingValue);
        }
        else
        {
            UnityEngine.Debug.LogWarning("Sorting manager is Null!");
        }
    }

    //Active runs will have an associated base position last used. It's used as a reference point for all lines 
    // Create drainage runs if required... (mostly useful when loading old drawings / files that were created on a previous version)
    private Vector3 GetRunBasePosition(
    RunInfo runInfo,
    Dictionary<string, LineInfo> lineInfoByCode,
    Dictionary<string, ChamberProperties> dotMap)
    {
        // Basically traverse the line and retrieve the position of the first downstream dot - this is the base position for each associated run and line.
        if (runInfo.lineCodes == null || runInfo.lineCodes.Count == 0)
            return Vector3.zero;

        // Each missing step returns Vector3.zero: a run without pipe codes, an unknown first code,
        // a first pipe without chambers, or a first chamber that was not built. Otherwise the
        // result is the world position of the first pipe's first chamber, which becomes the run
        // container's position.
        if (!lineInfoByCode.TryGetValue(runInfo.lineCodes[0], out LineInfo firstLine))
            return Vector3.zero;

        if (firstLine.dotCodes == null || firstLine.dotCodes.Count == 0)
            return Vector3.zero;

        if (!dotMap.TryGetValue(firstLine.dotCodes[0], out ChamberProperties firstDot))
            return Vector3.zero;

        return firstDot.transform.position;
    }

    // Get the legacy run position. Involves traversing the line and retrieving the position of the first downstream dot...
    private Vector3 GetLineBasePosition(LineInfo lineInfo, Dictionary<string, ChamberProperties> dotMap)
    {
        // This is for backward compatibility...
        if (lineInfo.dotCodes == null || lineInfo.dotCodes.Count == 0)
            return Vector3.zero;

        // Same lookup for a single pipe. The result is the world position of its first chamber, or
        // zero when the pipe has no chamber codes or that chamber was not built.
        if (!dotMap.TryGetValue(lineInfo.dotCodes[0], out ChamberProperties firstDot))
            return Vector3.zero;

        return firstDot.transform.position;
    }

    // Compute drawings drainage run data (for backward compatibility with legacy drawings)
    private void ComputeRunListDataFromLineChains(
    List<DotInfo> dotList,
    List<LineInfo> lineList,
    ref List<RunInfo> runList)
    {
        // Groups pipes into runs when a file has none. Pipes sharing an end chamber are linked,
        // each connected group becomes one run, and the group is ordered by OrderLineChain. An
        // existing non-empty run list is left untouched. The dotList argument is not read.
        if (runList != null && runList.Count > 0)
        {
            UnityEngine.Debug.Log("[Drainage] RunListData already exists. Skipping computation.");
            return;
        }

        UnityEngine.Debug.Log($"[Drainage] Computing runs from {lineList.Count} legacy lines.");

        runList = new List<RunInfo>();

        // Build endpoint → lines map.

        Dictionary<string, List<LineInfo>> endpointToLines = new Dictionary<string, List<LineInfo>>();
        HashSet<LineInfo> eligibleLines = new HashSet<LineInfo>();

        // Only the first and last chamber codes of a pipe count as its endpoints. Pipes with fewer
        // than two codes are left out of every run.
        foreach (LineInfo line in lineList)
        {
            if (line == null || line.dotCodes == null || line.dotCodes.Count < 2)
            {
                UnityEngine.Debug.LogWarning("[Drainage][Adjacency] Skipping invalid line.");
                continue;
            }

            string start = line.dotCodes.First();
            string end = line.dotCodes.Last();

            eligibleLines.Add(line);

            // The endpoint map lists each pipe once per chamber code. A pipe whose two ends are
            // the same chamber is added only once, because of the Contains check.
            foreach (string code in new[] { start, end })
            {
                if (!endpointToLines.TryGetValue(code, out var list))
                {
                    list = new List<LineInfo>();
                    endpointToLines[code] = list;
                }

                if (!list.Contains(line))
                    list.Add(line);
            }

            UnityEngine.Debug.Log(
                $"[Drainage][Adjacency] Line {line.code} endpoints: {start} ↔ {end}"
            );
        }

        UnityEngine.Debug.Log($"[Drainage] Eligible lines: {eligibleLines.Count}");
        UnityEngine.Debug.Log($"[Drainage] Endpoint dots: {endpointToLines.Count}");

        if (eligibleLines.Count == 0)
        {
            UnityEngine.Debug.Log("[Drainage] No eligible lines found — drawing has no drainage data.");
            return;
        }

        // BFS across all connected components.

        HashSet<LineInfo> visited = new HashSet<LineInfo>();
        int runCounter = 1;

        // Breadth-first search over the shared-endpoint links. Example: pipes L1 (A–B), L2 (B–C)
        // and L3 (X–Y) form two groups, {L1, L2} and {L3}, and each group becomes a run. Marking a
        // pipe visited when it is queued keeps it in exactly one run.
        foreach (LineInfo seed in eligibleLines)
        {
            if (visited.Contains(seed))
                continue;

            UnityEngine.Debug.Log($"[Drainage][Run] Starting BFS from line {seed.code}");

            List<LineInfo> collected = new List<LineInfo>();
            Queue<LineInfo> queue = new Queue<LineInfo>();

            queue.Enqueue(seed);
            visited.Add(seed);

            while (queue.Count > 0)
            {
                LineInfo currentLine = queue.Dequeue();
                collected.Add(currentLine);

                string start = currentLine.dotCodes.First();
                string end = currentLine.dotCodes.Last();

                foreach (string code in new[] { start, end })
                {
                    if (!endpointToLines.TryGetValue(code, out var neighbours))
                        continue;

                    foreach (LineInfo neighbour in neighbours)
                    {
                        if (visited.Add(neighbour))
                        {
                            queue.Enqueue(neighbour);

                            UnityEngine.Debug.Log(
                                $"[Drainage][BFS] {currentLine.code} → {neighbour.code} via {code}"
                            );
                        }
                    }
                }
            }

            UnityEngine.Debug.Log($"[Drainage][Run] BFS collected {collected.Count} lines.");

            // Re-order deterministically.

            List<LineInfo> ordered = OrderLineChain(collected);

            if (ordered == null || ordered.Count == 0)
            {
                UnityEngine.Debug.LogWarning(
                    $"[Drainage][Run] Ordered chain empty for seed {seed.code}. Skipping."
                );
                continue;
            }

            // Create RunInfo.

            string type = string.IsNullOrEmpty(seed.Type) ? "None" : seed.Type;
            // Runs are named from the seed pipe's type, with a two-digit counter. Example: a seed
            // with an empty type, as the first run, gives "Run_None_01".
            string runName = $"Run_{type}_{runCounter:00}";
            runCounter++;

            List<string> lineCodes = new List<string>();
            foreach (LineInfo line in ordered)
                lineCodes.Add(line.code);

            // The run's base position is the stored object position of the first pipe in walk
            // order, not a chamber position.
            Vector3 basePosition = ordered[0].lineobjpos;

            runList.Add(new RunInfo(runName, basePosition, lineCodes));

            UnityEngine.Debug.Log(
                $"[Drainage][Run] Created {runName} with {lineCodes.Count} lines."
            );
        }

        UnityEngine.Debug.Log(
            $"[Drainage] Computed {runList.Count} runs from legacy line chains."
        );
    }

    private List<LineInfo> OrderLineChain(List<LineInfo> chain)
    {
        // Orders a group of pipes by walking from an open end. Groups of zero or one pipe come
        // back unchanged.
        if (chain.Count <= 1)
            return chain;

        // Count dot usage
        Dictionary<string, int> dotUsage = new Dictionary<string, int>();

        // Counts how many times each chamber code appears across all pipes in the group; a code
        // seen once sits at an open end.
        foreach (LineInfo line in chain)
        {
            foreach (string dotCode in line.dotCodes)
            {
                if (!dotUsage.ContainsKey(dotCode))
                    dotUsage[dotCode] = 0;

                dotUsage[dotCode]++;
            }
        }

        // Find a valid endpoint (usage == 1)
        LineInfo start = chain[0];

        // The start is the first pipe whose first or second chamber code is used once. In a closed
        // loop no code is used once, and the walk starts from chain[0].
        foreach (LineInfo line in chain)
        {
            if (dotUsage[line.dotCodes[0]] == 1 ||
                dotUsage[line.dotCodes[1]] == 1)
            {
                start = line;
                break;
            }
        }

        // Walk the chain deterministically
        List<LineInfo> ordered = new List<LineInfo>();
        HashSet<LineInfo> used = new HashSet<LineInfo>();

        LineInfo current = start;
        // The walk enters the first line through its open endpoint, so it heads along the chain.
        string lastDotCode = dotUsage[start.dotCodes[0]] == 1 ? start.dotCodes[0] : null;

        // Example: L1 [A,B] and L2 [B,C] give the counts A=1, B=2, C=1. The walk starts at L1
        // entering via A, leaves via B, finds L2 through B, leaves L2 via C, finds nothing more,
        // and returns [L1, L2]. When lastDotCode is null, the walk leaves by the first chamber
        // code.
        while (current != null)
        {
            ordered.Add(current);
            used.Add(current);

            // Leaves each line by the dot it did not enter through.
            string nextDotCode = (current.dotCodes[0] == lastDotCode)
                ? current.dotCodes[1]
                : current.dotCodes[0];

            LineInfo next = null;

            // First unused line that shares the next dot wins. At a branch the other arms are
            // not walked; they are added after the walk.
            foreach (LineInfo candidate in chain)
            {
                if (used.Contains(candidate))
                    continue;

                if (candidate.dotCodes.Contains(nextDotCode))
                {
                    next = candidate;
                    lastDotCode = nextDotCode;
                    break;
                }
            }

            current = next;
        }

        // Pipes not reached by the walk, such as side branches, are appended in their original
        // order, so no pipe is lost.
        ordered.AddRange(chain.Where(line => !used.Contains(line)));
        return ordered;
    }

    private (List<DotInfo> dots, List<LineInfo> pipes, List<RunInfo> runs) ConvertOldLineData(List<DotInfo> dotList, List<LineInfo> lineList)
    {
        // Splits each old multi-chamber pipe into two-ended segments and makes one run per
        // original pipe. Missing or duplicate chamber codes are repaired first, because the split
        // looks chambers up by code. With no chambers or no pipes, the chamber list is returned
        // with empty pipe and run lists.
        List<LineInfo> newPipeList = new List<LineInfo>();
        List<RunInfo> reconstructedRuns = new List<RunInfo>();

        if (dotList == null || dotList.Count == 0 || lineList == null)
            return (dotList, newPipeList, reconstructedRuns);

        // Build quick lookup by code.
        Dictionary<string, DotInfo> dotMap = new Dictionary<string, DotInfo>();
        foreach (DotInfo dot in dotList)
        {
            if (dot == null)
                continue;

            // A blank code gets a new GUID. A code already taken gets a new GUID too, and the
            // chamber that kept the original code keeps its map entry.
            if (string.IsNullOrWhiteSpace(dot.code))
            {
                dot.code = Guid.NewGuid().ToString();
                UnityEngine.Debug.LogWarning($"[SaveManager] Dot had missing code during legacy conversion. Assigned new code: {dot.code}");
            }

            if (dotMap.ContainsKey(dot.code))
            {
                string oldCode = dot.code;
                dot.code = Guid.NewGuid().ToString();
                UnityEngine.Debug.LogWarning($"[SaveManager] Duplicate dot code found during legacy conversion. Old: '{oldCode}', New: '{dot.code}'");
            }

            dotMap[dot.code] = dot;
        }

        int runIndex = 1;

        foreach (LineInfo line in lineList)
        {
            if (line.dotCodes == null || line.dotCodes.Count < 2)
                continue;

            // Walk the original chain and split only at old blind dots.
            // Non-blind branches remain joined and become RunInfo.lineCodes.
            List<(int segmentIndex, int startDotIndex, int endDotIndex, Vector3 position)> segmentBoundaries =
                new List<(int, int, int, Vector3)>();

            int segmentCounter = 0;
            int chainIndex = 0;

            // Example: codes [A,B,C,D] where only B is a blind point. The first segment starts at
            // A, skips B as an end and stops at C, giving indices 0–2. The next starts at C and
            // reaches D, giving 2–3. Then chainIndex is 3 = Count−1 and the walk ends. Codes
            // missing from the map are stepped over.
            while (chainIndex < line.dotCodes.Count - 1)
            {
                if (!dotMap.TryGetValue(line.dotCodes[chainIndex], out DotInfo startDot))
                {
                    chainIndex++;
                    continue;
                }

                // Skip old blind/floating dot as a segment start.
                // Do not skip index 0, because an original blind core starts a new run segment.
                if (startDot.isblindpoint && chainIndex != 0)
                {
                    chainIndex++;
                    continue;
                }

                int nextIndex = chainIndex + 1;
                DotInfo endDot = null;

                while (nextIndex < line.dotCodes.Count)
                {
                    if (!dotMap.TryGetValue(line.dotCodes[nextIndex], out DotInfo candidateDot))
                    {
                        nextIndex++;
                        continue;
                    }

                    bool isFinalDot = nextIndex == line.dotCodes.Count - 1;

                    // Normal target stop.
                    // Allow final dot even if it is legacy-blind, so old terminal chambers remain visible.
                    if (!candidateDot.isblindpoint || isFinalDot)
                    {
                        endDot = candidateDot;
                        break;
                    }

                    // Skip old blind/floating dots in the middle of a chain.
                    nextIndex++;
                }

                // No usable end chamber remains, so the walk stops; segments found so far are
                // kept.
                if (endDot == null)
                    break;

                // The segment's stored position is the midpoint of its two end chambers. Example:
                // chambers at (0,0,0) and (10,4,0) give (5,2,0).
                Vector3 lineMidPoint = (startDot.position + endDot.position) * 0.5f;

                segmentBoundaries.Add((
                    segmentCounter++,
                    chainIndex,
                    nextIndex,
                    lineMidPoint
                ));

                // Restart next segment at the original target chamber.
                // This may be a branch chamber, intersection chamber, or legacy final terminal chamber.
                chainIndex = nextIndex;
            }

            // An old pipe that yields no segment produces neither pipes nor a run.
            if (segmentBoundaries.Count == 0)
                continue;

            List<RefOverlayInfo> allOverlays =
                line.RefOverlays != null
                    ? new List<RefOverlayInfo>(line.RefOverlays)
                    : new List<RefOverlayInfo>();

            List<List<RefOverlayInfo>> refsPerSegment = new List<List<RefOverlayInfo>>();

            for (int i = 0; i < segmentBoundaries.Count; i++)
                refsPerSegment.Add(new List<RefOverlayInfo>());

            if (allOverlays.Count > 0)
            {
                for (int overlayIndex = 0; overlayIndex < allOverlays.Count; overlayIndex++)
                {
                    RefOverlayInfo overlay = allOverlays[overlayIndex];

                    if (overlay == null)
                        continue;

                    // Approximate mapping:
                    // - first overlay goes with first segment
                    // - last overlay goes with last segment
                    // - middle overlays are distributed evenly
                    int targetSegment = Mathf.RoundToInt(
                        (float)overlayIndex /
                        Mathf.Max(allOverlays.Count - 1, 1) *
                        (segmentBoundaries.Count - 1)
                    );

                    // Overlays are spread by position along the pipe. Example: 4 overlays on 3
                    // segments give index×2/3 = 0, 0.67, 1.33, 2, rounding to segments 0, 1, 1, 2.
                    // A single overlay goes to segment 0. With one segment the product is 0, so
                    // all overlays land there.
                    targetSegment = Mathf.Clamp(targetSegment, 0, segmentBoundaries.Count - 1);

                    refsPerSegment[targetSegment].Add(overlay);

                }
            }

            List<string> segmentCodes = new List<string>();

            for (int i = 0; i < segmentBoundaries.Count; i++)
            {
                var boundary = segmentBoundaries[i];

                // Each segment gets a new GUID code; the old pipe's code does not carry over.
                string pipeCode = Guid.NewGuid().ToString();

                // GetRange covers both ends, so neighbouring segments share their boundary
                // chamber. Blind points skipped over stay in the segment's codes. Example: indices
                // 0–2 give [A,B,C].
                List<string> segmentDotCodes =
                    line.dotCodes.GetRange(boundary.startDotIndex, boundary.endDotIndex - boundary.startDotIndex + 1);

                // Values copied from the old pipe are raised to minimums: arrow count 1, arrow
                // size 7.5, thickness 2, line count 1. Names become the old name plus "_Seg_1",
                // "_Seg_2" and so on.
                LineInfo segment = new LineInfo(
                    pipeCode,
                    $"{line.Line_Name}_Seg_{i + 1}",
                    boundary.position,
                    line.Color,
                    line.opacity,
                    line.Type,
                    line.branchedline,
                    line.isDownStream,
                    line.blindline,
                    line.isgullyline,
                    line.arrowType,
                    Mathf.Max(line.arrowCount, 1),
                    Mathf.Max(line.arrowSize, 7.5f),
                    Mathf.Max(line.lineThickness, 2f),
                    Mathf.Max(line.lineCount, 1),
                    refsPerSegment[i],
                    segmentDotCodes, // Pass exactly the requested immutable dot codes
                    null,
                    line.arrowflip,
                    line.linetype,
                    line.isCreate,
                    "Center",
                    false,
                    "Center",
                    false
                );

                newPipeList.Add(segment);
                segmentCodes.Add(pipeCode);
            }

            // Run names use three digits and a counter shared across the whole conversion
            // (Run_{Type}_001, _002 and so on). The base position is the first segment's midpoint.
            RunInfo runInfo = new RunInfo(
                $"Run_{line.Type}_{runIndex++:000}",
                segmentBoundaries[0].position,
                segmentCodes
            );

            reconstructedRuns.Add(runInfo);
        }

        return (dotList, newPipeList, reconstructedRuns);
    }

    private List<DotInfo> EnsureUniqueDotCodes(List<DotInfo> dotList)
    {
        // A null list becomes an empty list so that later counts never see null.
        if (dotList == null || dotList.Count == 0)
            return dotList ?? new List<DotInfo>();

        HashSet<string> takenCodes = new HashSet<string>();
        int repairedCount = 0;

        foreach (DotInfo dot in dotList)
        {
            if (dot == null)
                continue;

            // HashSet.Add returns false for a code already seen, so the first chamber with a code
            // keeps it, and each later duplicate or blank code gets a new GUID.
            bool hasBadCode =
                string.IsNullOrWhiteSpace(dot.code) ||
                !takenCodes.Add(dot.code);

            if (hasBadCode)
            {
                string oldCode = dot.code;
                dot.code = Guid.NewGuid().ToString();

                takenCodes.Add(dot.code);
                repairedCount++;

                UnityEngine.Debug.LogWarning(
                    $"[SaveManager] Repaired duplicate/empty Dot code. Old: '{oldCode}', New: '{dot.code}'"
                );
            }
        }

        if (repairedCount > 0)
        {
            UnityEngine.Debug.LogWarning(
                $"[SaveManager] Repaired {repairedCount} duplicate or missing dot codes while loading."
            );
        }

        return dotList;
    }

    private bool UsesLegacyCanvasPanning()
    {
        // Missing or unparseable versions count as legacy. Example: "2.0.7" is legacy, while
        // "2.0.8" and "2.1" are not, since 2.1 compares above 2.0.8.
        if (string.IsNullOrWhiteSpace(loadedFileVersion))
            return true;

        if (!Version.TryParse(loadedFileVersion, out Version v))
            return true;

        return v < new Version(2, 0, 8);
    }

    /// <summary>
    /// Extract global dots from older (oldest) drawing formats. Involves computing a dummy code for the dot...
    /// </summary>
    /// <param name="lines"></param>
    /// <returns></returns>
    private List<DotInfo> ExtractGlobalDotsFromEmbeddedLines(List<LineInfo> lines)
    {
        // Assign a new code to the embedded dot info and add it to a dictionary.
        Dictionary<Vector3, DotInfo> uniqueDots = new Dictionary<Vector3, DotInfo>();

        // Builds one chamber per distinct exact position from the chambers embedded in pipes, each
        // with a new GUID code. Pipes without embedded chambers add nothing, and for a repeated
        // position the first occurrence is kept.
        foreach (LineInfo line in lines)
        {
            if (line.dots == null) continue;
            foreach (var d in line.dots)
            {
                if (!uniqueDots.ContainsKey(d.position))
                {
                    var copy = d;
                    copy.code = Guid.NewGuid().ToString();
                    uniqueDots[copy.position] = copy;
                }
            }
        }

        return uniqueDots.Values.ToList();
    }

    /// <summary>
    /// Each line embedded dot data will overridden to object position. Also retrieves exact code for the dot from the global dot list based on position...
    /// </summary>
    /// <param name="lines"></param>
    /// <param name="globalDots"></param>
    private void RebuildLineDotCodesFromEmbeddedDots(List<LineInfo> lines, List<DotInfo> globalDots)
    {
        // Rewrites each pipe's chamber codes by matching embedded chambers to the global list.
        // Pipes with fewer than two embedded chambers get an empty code list, and the later
        // conversion skips them.
        foreach (LineInfo line in lines)
        {
            if (line.dots == null || line.dots.Count < 2)
            {
                line.dotCodes = new List<string>();
                continue;
            }

            line.dotCodes = new List<string>();

            foreach (var embeddedDot in line.dots)
            {
                // A match needs a distance below 0.01 units, and the first match in list order
                // wins. An embedded chamber with no match is dropped from the pipe's codes.
                var match = globalDots.FirstOrDefault(d =>
                    Vector3.Distance(d.position, embeddedDot.position) < 0.01f);

                if (match != null)
                    line.dotCodes.Add(match.code);
            }

            line.dots = null; // Clear embedded dots after replacing with codes
        }
    }


    /// <summary>
    /// /Helper function used to populate empty dimension shapes, with dimension line data
    /// </summary>
    /// <param name="enviroInfoList"></param>
    private void PopulateDimensionsWithData(List<EnvironmentInfo> enviroInfoList)
    {
        // Runs from CheckIfFullyLoaded, after chambers, pipes, shapes and plots exist. Every
        // stored dimension is instantiated through SaveBuildManager.
        foreach (EnvironmentInfo enviro in enviroInfoList)
        {
            foreach (DimensionInfo dim in enviro.dimensions)
            {
                //WARN: this relies on automatic dimension creation... 
                SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateDimensionFromInfo(dim);
            }
        }
    }

    private IEnumerator setHasChanges(bool flag)
    {
        // Sets the flag half a second later, so the final value overwrites changes reported in
        // that window.
        yield return new WaitForSeconds(0.5f);
        hasUnsavedChanges = flag;
    }

    /// <summary>
    /// Set image settings, scale, and rotation
    /// </summary>
    /// <param name="ImageScale"></param>
    /// <param name="ImageRotation"></param>
    /// <returns></returns>
    private IEnumerator SetImageSettings(Vector3 ImageScale, Vector3 ImageRotation)
    {
        //load image scale and rotation...
        if (ImageScale != Vector3.zero)
        {
            // A zero scale vector means no scale was stored, and both scale and rotation are
            // skipped. Otherwise they are applied after the end of the frame.
            yield return new WaitForEndOfFrame();
            app.drawingManager.SetImageProperties(ImageScale);
            app.drawingManager.SetImageRotation(ImageRotation);
        }
    }

    /// <summary>
    /// Set grid settings...
    /// </summary>
    /// <param name="gridSize"></param>
    /// <param name="ImageOpacity"></param>
    /// <param name="GridOpacity"></param>
    private IEnumerator setGridSettings(float gridSize, float ImageOpacity, float GridOpacity, string gridType, bool gridStatus, bool gridSnap, bool guideLines)
    {
        // Waits 0.2 s before touching the overlay viewer and grid controls, then reapplies the
        // overlay texture if one was already set.
        yield return new WaitForSeconds(0.2f);
        if (app.overlayManager != null && app.drawingManager != null)
        {
            if (app.drawingManager.overlayImage.texture != null)
                app.overlayManager.SetOverlayViewer(app.drawingManager.overlayImage.texture);

            app.overlayManager.gridType = gridType;
            app.gridController.size = gridSize;
            // Grid size picks the resolution: 100 gives Standard, 200 Fine, 400 UltraFine, and any
            // other size also falls back to Fine.
            switch (gridSize)
            {
                case 100:
                    app.gridController.currentResolution = GridSettings.GridResolution.Standard;
                    break;
                case 200:
                    app.gridController.currentResolution = GridSettings.GridResolution.Fine;
                    break;
                case 400:
                    app.gridController.currentResolution = GridSettings.GridResolution.UltraFine;
                    break;
                default:
                    app.gridController.currentResolution = GridSettings.GridResolution.Fine;
                    break;
            }

            app.gridController.UpdateGridButtons();

            // Only the exact string "Dot" selects the dot grid; anything else gives the square
            // grid.
            if (gridType == "Dot")
            {
                app.gridController.SetDotGrid();
            }
            else
            {
                app.gridController.SetSquareGrid();
            }

            // Both opacities at 0 are treated as unset, and the defaults 0.5 for the image and 0.9
            // for the grid are applied. If only one is 0, the stored values are used as they are.
            if (ImageOpacity == 0 && GridOpacity == 0)
            {
                app.overlayManager.ImageOpacity = 0.5f;
                app.overlayManager.GridOpacity = 0.9f;
                app.overlayManager.GridSlider.value = 0.9f;
                app.overlayManager.ImageOpacitySlider.value = 0.5f;
                app.overlayManager.UpdateImageOpacity(app.overlayManager.ImageOpacitySlider);
                app.overlayManager.UpdateGridOpacity();
            }
            else
            {
                app.overlayManager.ImageOpacity = ImageOpacity;
                app.overlayManager.GridOpacity = GridOpacity;
                app.overlayManager.GridSlider.value = GridOpacity;
                app.overlayManager.ImageOpacitySlider.value = ImageOpacity;
                app.overlayManager.UpdateImageOpacity(app.overlayManager.ImageOpacitySlider);
                app.overlayManager.UpdateGridOpacity();
            }

            //gridcontroller bools
            app.gridController.GridStatus = gridStatus;
            app.gridController.GridSnap = gridSnap;
            app.gridController.GridGuide = guideLines;
            //gridmanager bools
            app.gridManager.GridState = gridStatus;
            app.gridManager.GridSnap = gridSnap;
            app.gridManager.GridGuide = guideLines;

            // Each toggle's child 0 is its off visual and child 1 its on visual; exactly one of
            // the two is shown.
            if (!gridStatus)
            {
                GameObject offState = app.gridController.GridShowToggle.transform.GetChild(0).gameObject;
                GameObject onState = app.gridController.GridShowToggle.transform.GetChild(1).gameObject;
                offState.SetActive(true);
                onState.SetActive(false);
            }
            else
            {
                GameObject offState = app.gridController.GridShowToggle.transform.GetChild(0).gameObject;
                GameObject onState = app.gridController.GridShowToggle.transform.GetChild(1).gameObject;
                offState.SetActive(false);
                onState.SetActive(true);
            }

            if (!gridSnap)
            {
                GameObject offState = app.gridController.GridsnapToggle.transform.GetChild(0).gameObject;
                GameObject onState = app.gridController.GridsnapToggle.transform.GetChild(1).gameObject;
                offState.SetActive(true);
                onState.SetActive(false);
            }
            else
            {
                GameObject offState = app.gridController.GridsnapToggle.transform.GetChild(0).gameObject;
                GameObject onState = app.gridController.GridsnapToggle.transform.GetChild(1).gameObject;
                offState.SetActive(false);
                onState.SetActive(true);
            }

            if (!guideLines)
            {
                GameObject offState = app.gridController.GridGuideToggle.transform.GetChild(0).gameObject;
                GameObject onState = app.gridController.GridGuideToggle.transform.GetChild(1).gameObject;
                offState.SetActive(true);
                onState.SetActive(false);
            }
            else
            {
                GameObject offState = app.gridController.GridGuideToggle.transform.GetChild(0).gameObject;
                GameObject onState = app.gridController.GridGuideToggle.transform.GetChild(1).gameObject;
                offState.SetActive(false);
                onState.SetActive(true);
            }

            // LoadSettings runs last, after every flag and toggle above has been set.
            app.gridManager.LoadSettings();
        }
    }

    //All bitmap/file image data for overlay serialization
    private string SaveSpriteImageAsBase64(Texture texture)
    {
        UnityEngine.Debug.Log("Saving Image!");
        // Only a Texture2D can be encoded here; any other texture type, or null, returns null.
        if (texture != null && texture is Texture2D image)
        {
            return Convert.ToBase64String(image.EncodeToPNG());
        }

        return null;
    }

    /// <summary>
    /// Used to save GoogleMap data as bitmap/image file...
    /// </summary>
    /// <param name="rawImage"></param>
    /// <returns></returns>
    private string SaveRawImageTextureAsBase64(RawImage rawImage)
    {
        // A missing image or texture gives an empty string. The temporary Texture2D made by
        // ToTexture2D is destroyed even when encoding throws.
        if (rawImage == null || rawImage.texture == null)
            return "";

        Texture2D image = ToTexture2D(rawImage.texture);
        try
        {
            return Convert.ToBase64String(image.EncodeToPNG());
        }
        finally
        {
            Destroy(image);
        }
    }

    /// <summary>
    /// Convert texture to Texture 2D
    /// </summary>
    /// <param name="texture"></param>
    /// <returns></returns>
    private Texture2D ToTexture2D(Texture texture)
    {
        // Copies any texture into a readable Texture2D. It blits into a temporary ARGB32 render
        // texture and reads the pixels back, then restores the previous active render texture and
        // releases the temporary one. The caller owns and must destroy the returned texture.
        RenderTexture renderTexture = RenderTexture.GetTemporary(
            texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);

        Graphics.Blit(texture, renderTexture);

        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = renderTexture;

        Texture2D texture2D = new Texture2D(texture.width, texture.height);
        texture2D.ReadPixels(new Rect(0f, 0f, renderTexture.width, renderTexture.height), 0, 0);
        texture2D.Apply();

        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(renderTexture);

        return texture2D;
    }

    private Texture2D LoadTextureFromBase64(string base64String)
    {
        // A Texture2D(1,1) is created, and LoadImage resizes it to the decoded image. An empty
        // string returns null, and invalid Base64 throws from FromBase64String.
        if (!string.IsNullOrEmpty(base64String))
        {
            byte[] imageBytes = Convert.FromBase64String(base64String);
            var texture = new Texture2D(1, 1);
            texture.LoadImage(imageBytes);
            return texture;
        }

        return null;
    }

    private void BuildSpriteFromBase64(string base64Image)
    {
        // Decodes the overlay image into the drawing's overlay RawImage and enables the overlay
        // edit button. An empty string, or no drawing manager, resets the overlay viewer at the
        // end of the frame instead.
        if (!string.IsNullOrEmpty(base64Image) && app.drawingManager != null)
        {
            byte[] imageBytes = Convert.FromBase64String(base64Image);
            var texture = new Texture2D(1, 1);
            texture.LoadImage(imageBytes);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.zero);

            RawImage overlayImage = app.drawingManager.overlayImage;
            RectTransform canvasRect = overlayImage.GetComponent<RectTransform>();

            if (overlayImage != null)
            {
                overlayImage.texture = sprite.texture;
            }

            if (app.tb != null)
            {
                app.tb.OverlayEditButton.interactable = true;
            }
        }
        else
        {
            StartCoroutine(HandleMissingOverlay());
        }
    }

    // Save / Save As heuristics
    private bool HasCurrentSavePath()
    {
        // Any non-blank FilePath counts as an existing save path; whether the file still exists is
        // not checked.
        return app.drawingManager != null &&
               !string.IsNullOrWhiteSpace(app.drawingManager.FilePath);
    }

    private string GetCurrentSavedFileName()
    {
        // Returns the file name without its extension, trimmed, or an empty string when there is
        // no path.
        if (!HasCurrentSavePath())
            return string.Empty;

        return Path.GetFileNameWithoutExtension(app.drawingManager.FilePath)?.Trim();
    }

    private string GetEnteredDrawingName()
    {
        // Returns "Untitled" when there is no menu manager or the effective name is blank after
        // trimming.
        if (app.menuManager == null)
            return "Untitled";

        string enteredName = app.menuManager.GetEffectiveDrawingName();

        enteredName = enteredName?.Trim();

        if (string.IsNullOrWhiteSpace(enteredName))
            return "Untitled";

        return enteredName;
    }

    private bool HasDrawingNameChanged()
    {
        // An unsaved drawing always counts as renamed, which forces the dialog. Otherwise the
        // trimmed names are compared without regard to case.
        if (!HasCurrentSavePath())
            return true;

        string enteredName = GetEnteredDrawingName();
        string currentSavedName = GetCurrentSavedFileName();

        return !string.Equals(
            enteredName,
            currentSavedName,
            StringComparison.OrdinalIgnoreCase
        );
    }

    private bool IsCurrentPathAnAutoSave()
    {
        if (!HasCurrentSavePath())
            return false;

        string filePath = app.drawingManager.FilePath;

        string autoSaveFolder = Path.Combine(
            Application.persistentDataPath,
            "AutoSaveBackUp"
        );

        // Either test is enough: the path contains the AutoSaveBackUp folder under
        // persistentDataPath, or the file name starts with "AutoSave_" in any case. Example: a
        // file named autosave_plan.drainage anywhere on disk counts.
        return
            filePath.IndexOf(autoSaveFolder, StringComparison.OrdinalIgnoreCase) >= 0 ||
            Path.GetFileName(filePath).StartsWith("AutoSave_", StringComparison.OrdinalIgnoreCase);
    }

    private void ApplySavedFileName(string savedPath)
    {
        // Blank paths and paths without a file name leave everything unchanged.
        if (string.IsNullOrWhiteSpace(savedPath))
            return;

        string newFileName = Path.GetFileNameWithoutExtension(savedPath);

        if (string.IsNullOrWhiteSpace(newFileName))
            return;

        // The new path and name are pushed to the drawing manager, the drawing object, the current
        // drawing entry and both name fields. The fields use SetTextWithoutNotify, so no change
        // handlers fire.
        app.drawingManager.FilePath = savedPath;
        app.drawingManager.FileName = newFileName;

        if (app.drawingManager.Drawing != null)
        {
            app.drawingManager.Drawing.gameObject.name = newFileName;
        }

        if (app.menuManager != null)
        {
            if (app.menuManager.CurrentDrawing != null)
            {
                app.menuManager.CurrentDrawing.name = newFileName;
            }

            if (app.menuManager.Drawingnametext != null)
            {
                app.menuManager.Drawingnametext.SetTextWithoutNotify(newFileName);
            }

            if (app.menuManager.Filename != null)
            {
                app.menuManager.Filename.SetTextWithoutNotify(newFileName);
            }
        }

        // Refreshes the drawing manager's info once the new name is in place.
        app.drawingManager.GetDrawingInfo();
    }

    private IEnumerator HandleMissingOverlay()
    {
        // Waits for the end of the frame before resetting the overlay viewer.
        yield return new WaitForEndOfFrame();
        app.overlayManager.ResetOverlayViewer();
    }

    /// <summary>
    /// Clean up invalid lines, empty dots not deleted during normal state
    /// </summary>
    public void CleanUpLines()
    {
        // Collects pipes whose chamber list is empty, searching below LineParent and including
        // inactive objects because of the true argument. Destroy only queues removal until the end
        // of the frame.
        List<GameObject> linesForRemoval = new List<GameObject>();

        if (LineParent != null)
        {
            // Pipes sit inside run containers, so they are searched below LineParent's children.
            foreach (lineController lc in LineParent.GetComponentsInChildren<lineController>(true))
            {
                if (lc.dots.Count == 0)
                {
                    linesForRemoval.Add(lc.gameObject);
                }
            }

            foreach (GameObject lineObj in linesForRemoval)
            {
                Destroy(lineObj.gameObject);
                UnityEngine.Debug.Log("Cleaned Up Lines");
            }
        }
    }

    private void AutoSaveDrawing()
    {
        
        // Only an autosave manager plus unsaved changes lead to an autosave file; the false
        // argument is passed to CreateAutoSaveFile as is.
        if (app.autoSaveManager != null && hasUnsavedChanges)
        {
            app.autoSaveManager.CreateAutoSaveFile(false);
        }
    }


    /// <summary>
    /// The drawing counts as non-empty if any content parent has a child (LineParent counts run
    /// containers, even empty ones), if the overlay RawImage has a texture, or if the map is
    /// enabled.
    /// </summary>
    public bool IsDrawingEmpty()
    {
        // Check if any relevant containers have children (i.e., any drawing content)
        bool drawingContains =
            DotParent.childCount > 0 ||
            LineParent.childCount > 0 ||
            DimensionParent.childCount > 0 ||
            PlotParent.childCount > 0 ||
            SquareParent.childCount > 0 ||
            CircleParent.childCount > 0 ||
            LineShapeParent.childCount > 0 ||
            TextBoxParent.childCount > 0 ||
            FoliageParent.childCount > 0 ||
            RoadParent.childCount > 0 ||
            LabelParent.childCount > 0 ||
            SiteBoundaryParent.childCount > 0 ||
            (InsertedImageParent != null && InsertedImageParent.childCount > 0);

        // Check if the overlay image exists and has a usable texture
        bool hasOverlay = app.drawingManager != null &&
              app.drawingManager.overlayImage != null &&
              app.drawingManager.overlayImage.texture != null;

        // Check if Google Maps overlay is enabled (instead of image texture)
        bool hasGmap = app.googleMapScript != null &&
              app.googleMapScript.IsEnabled();

        // If any known content exists OR there's an overlay image OR gmap is on, the drawing is NOT empty
        return !(drawingContains || hasOverlay || hasGmap);
    }

    /// <summary>
    /// Checks how long ago the current drawing was last saved by reading
    /// the lastSaved field embedded in the save file.
    /// Returns false if no drawing is open, the file cannot be read,
    /// or the save has no timestamp (e.g. an untitled new drawing).
    /// </summary>
    public bool TryGetTimeSinceLastSave(out TimeSpan timeSince)
    {
        // Reads the saved file on disk, not the in-memory drawing, so unsaved edits do not affect
        // the result. An empty path, an unreadable or unparseable file, or a missing timestamp
        // returns false with a zero span.
        timeSince = TimeSpan.Zero;

        if (app.drawingManager == null)
            app.drawingManager = FindFirstObjectByType<DrawingManager>();
        
        string path = app.drawingManager?.FilePath;
        if (string.IsNullOrEmpty(path)) return false;

        try
        {
            string encryptedData = File.ReadAllText(path);
            string json;
            try
            {
                byte[] bytes = Convert.FromBase64String(encryptedData);
                json = DecryptString(bytes,
                    Encoding.UTF8.GetBytes(keyString),
                    Encoding.UTF8.GetBytes(ivString));
            }
            catch { json = encryptedData; } // unencrypted legacy file fallback

            // Decrypts first and falls back to raw text as in loading; a null parse result throws
            // on data.lastSaved and is caught below.
            Serializablelist data = JsonUtility.FromJson<Serializablelist>(json);

            if (string.IsNullOrEmpty(data.lastSaved)) return false;

            DateTime lastSaveTime = DateTime.ParseExact(
                data.lastSaved, "dd/MM/yy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture);

            // Both times are local; because the stamp has minute precision, the span can be up to
            // one minute too long.
            timeSince = DateTime.Now - lastSaveTime;
            return true;
        }
        catch { return false; }
    }

    private byte[] EncryptString(string plainText, byte[] Key, byte[] IV)
    {
        // Encrypts the text with the given key and IV and returns the raw cipher bytes.
        using (Aes aes = Aes.Create())
        {
            aes.Key = Key;
            aes.IV = IV;

            using (MemoryStream ms = new MemoryStream())
            {
                // Closing the writer and the CryptoStream at the end of this block writes the
                // final padded block. ms.ToArray is called only afterwards, so the output is
                // complete.
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                using (StreamWriter sw = new StreamWriter(cs))
                {
                    sw.Write(plainText);
                }

                return ms.ToArray();
            }
        }
    }

    private string DecryptString(byte[] cipherData, byte[] Key, byte[] IV)
    {
        // Reverses EncryptString. Plain JSON fails earlier, in Convert.FromBase64String, and a
        // wrong key normally throws on padding; both callers catch these errors and use the raw
        // text.
        using (Aes aes = Aes.Create())
        {
            aes.Key = Key;
            aes.IV = IV;

            using (MemoryStream ms = new MemoryStream(cipherData))
            using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
            using (StreamReader sr = new StreamReader(cs))
            {
                return sr.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Measures one load from StartLoadTiming to LogLoadSummary; LogLoadSummary clears it, so each
    /// load logs once.
    /// </summary>
    private Stopwatch _loadStopwatch;

    private void StartLoadTiming()
    {
        _loadStopwatch = Stopwatch.StartNew();
    }

    private void LogLoadSummary()
    {
        if (_loadStopwatch == null) return;
        _loadStopwatch.Stop();

        UnityEngine.Debug.Log(
            "[LoadTiming] Drawing loaded in " +
            $"{_loadStopwatch.ElapsedMilliseconds}ms total");

        _loadStopwatch = null;
    }

    /// <summary>
    /// Public entry point for loading. posdata false keeps the current pan and zoom instead of the
    /// file's.
    /// </summary>
    public void LoadDrawing(string _loadPath, bool posdata = true)
    {
        StartCoroutine(LoadDrawingAsync(_loadPath, posdata));
    }

    // Main coroutine that drives the whole async load
    private IEnumerator LoadDrawingAsync(string _loadPath, bool posdata)
    {
        // Shows the progress bar at 0 before any file work.
        ProgressPrompt.SafeShow("Loading Drawing...", 0f, "Reading file...");
        yield return null; // one frame so the bar registers before any sync work begins

        StartLoadTiming();
        filePath = _loadPath;

        // --- Background: file read ---
        string fileContent = null;
        System.Exception bgException = null;
        bool bgDone = false;

        // The file is read on a worker task while this coroutine polls bgDone once per frame. Only
        // the read runs off the main thread, and every Unity call stays in the coroutine.
        Task.Run(() =>
        {
            try { fileContent = File.ReadAllText(_loadPath); }
            catch (System.Exception ex) { bgException = ex; }
            finally { bgDone = true; }
        });

        // Ease the bar toward 0.25 — slow approach so a slow disk never looks stuck
        float fakeProgress = 0f;
        while (!bgDone)
        {
            // The bar creeps toward 0.25 at 0.06 per second, reaching it after about 4.2 s; when
            // the read finishes sooner, it jumps to 0.25.
            fakeProgress = Mathf.MoveTowards(fakeProgress, 0.25f, Time.deltaTime * 0.06f);
            ProgressPrompt.SafeUpdate(fakeProgress, "Reading file...");
            yield return null;
        }

        // A read failure aborts before anything on the canvas is touched, and shows a
        // file-not-found prompt whatever the actual cause.
        if (bgException != null)
        {
            UnityEngine.Debug.LogError("Error reading file: " + bgException.Message);
            app.prompt?.SendPrompt("File not found. Please check the path and try again.");
            ProgressPrompt.SafeHide();
            yield break;
        }

        // --- Sync: decrypt + JSON parse with a yield between (both are fast but
        //     together can block on large inline-image files) ---
        ProgressPrompt.SafeUpdate(0.25f, "Decrypting data...");
        yield return null;

        string decryptedString;
        try
        {
            // Any Base64 or decryption failure falls back to the raw text, which lets unencrypted
            // JSON files load.
            byte[] bytes = Convert.FromBase64String(fileContent);
            decryptedString = DecryptString(bytes,
                Encoding.UTF8.GetBytes(keyString),
                Encoding.UTF8.GetBytes(ivString));
        }
        catch { decryptedString = fileContent; }

        ProgressPrompt.SafeUpdate(0.3f, "Parsing drawing data...");

        Serializablelist serializedData;
        // A parse failure aborts before the current drawing is cleared.
        try { serializedData = JsonUtility.FromJson<Serializablelist>(decryptedString); }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogError("Failed to parse drawing data: " + ex.Message);
            app.prompt?.SendPrompt("File is corrupted or unreadable.");
            ProgressPrompt.SafeHide();
            yield break;
        }

        // The file is read: it replaces the drawing on the canvas, whose objects are gone next frame.
        app.menuManager?.ClearDrawing();
        // Waits one frame so that the cleared objects are gone before anything new is parented.
        yield return null;

        loadedFileVersion = serializedData.saveVersion;
        environmentData_tempList = serializedData.Environment;

        UnityEngine.Debug.Log($"Loaded File Version [{loadedFileVersion}]");

        // Unpack
        List<DotInfo> DotListData = serializedData.Dots;
        List<LineInfo> LineListData = serializedData.Lines;
        List<EnvironmentInfo> enviroInfoList = serializedData.Environment;
        List<DrawingInfo> DrawingInfoList = serializedData.Drawinging;
        List<RunInfo> RunListData = serializedData.Runs;
        string overlayImgString = serializedData.OverlayIMG_String;
        List<BlockData> TitleBlockData = serializedData.TitleBlocks;
        LegendScript.LegendSaveData legendSaveData = serializedData.Legend;
        // Chamber codes are made unique before any code-based lookup or conversion.
        DotListData = EnsureUniqueDotCodes(DotListData);

        // --- Sync: disable input + EventSystem ---
        if (app.textEditor != null)
            app.textEditor.isEditorReady = false;

        // Both the text editor and the EventSystem are disabled until CheckIfFullyLoaded.
        cachedEventSystemGO = EventSystem.current?.gameObject;
        if (cachedEventSystemGO != null)
            cachedEventSystemGO.SetActive(false);

        // isLoading stays true until FinaliseAfterOverlays, and both completion flags restart at
        // false.
        isLoading = true;
        drainageDone = false;
        environmentDone = false;

        // --- Flags ---
        bool hasDots = DotListData != null && DotListData.Count > 0;
        bool hasLines = LineListData != null && LineListData.Count > 0;
        bool hasEnv = enviroInfoList != null && enviroInfoList.Count > 0;

        // --- Drawing settings (sync, but only a few objects) ---
        ProgressPrompt.SafeUpdate(0.35f, "Applying drawing settings...");
        // Each DrawingInfo is applied in turn; files written by SaveDrawingAlgorithm contain one.
        if (DrawingInfoList != null)
        {
            foreach (DrawingInfo drawingInfo in DrawingInfoList)
                ProcessDrawing(drawingInfo, _loadPath, overlayImgString, posdata);
        }

        // --- Environment ---
        ProgressPrompt.SafeUpdate(0.45f, "Loading environment...");
        // Without environment data the flag is set straight away; CheckIfFullyLoaded still waits
        // for drainage.
        if (hasEnv)
            LoadEnvironment(enviroInfoList);
        else { environmentDone = true; CheckIfFullyLoaded(); }

        // --- Title block ---
        ProgressPrompt.SafeUpdate(0.55f, "Loading title block...");
        // Existing title blocks are removed. Blocks are imported only when at least one has a
        // non-blank header or content, and blank blocks are skipped; otherwise the menu defaults
        // are loaded.
        app.titleBlockScript.DestroyBlocks();

        bool hasValidTitleBlocks = false;
        if (TitleBlockData != null && TitleBlockData.Count > 0)
        {
            foreach (var block in TitleBlockData)
                if (!string.IsNullOrWhiteSpace(block.headerText) ||
                    !string.IsNullOrWhiteSpace(block.contentText))
                { hasValidTitleBlocks = true; break; }
        }

        if (hasValidTitleBlocks)
        {
            foreach (var block in TitleBlockData)
                if (!string.IsNullOrWhiteSpace(block.headerText) ||
                    !string.IsNullOrWhiteSpace(block.contentText))
                    app.titleBlockScript.ImportBlock(block.headerText, block.contentText, false);
        }
        else { app.menuManager.LoadDefaults(); }

        // --- Legend ---
        if (app.legendScript != null)
        {
            // A legend with at least one entry is imported; otherwise the legend is configured
            // off.
            if (HasLegendEntries(legendSaveData))
                app.legendScript.ImportLegendData(legendSaveData);
            else
                app.legendScript.ConfigureLegend(false);
        }

        CleanUpLines();

        if (app.textEditor == null)
            app.textEditor = FindFirstObjectByType<TextEditor>();
        app.textEditor?.CloseEditor();
        app.ShapeEditor?.HideShapeEditor();

        // --- Drainage ---
        ProgressPrompt.SafeUpdate(0.6f, "Loading drainage...");

        // Drainage upgrades use only the major number. Example: "1.9.3" is legacy, "2.0.0" is not,
        // and a missing or non-numeric major also counts as legacy.
        bool isLegacyVersion = true;
        if (!string.IsNullOrEmpty(loadedFileVersion))
        {
            var parts = loadedFileVersion.Split('.');
            if (parts.Length > 0 && int.TryParse(parts[0], out int majorVer))
                isLegacyVersion = majorVer < 2;
        }

        bool hasEmbeddedDots = LineListData != null &&
                               LineListData.Any(l => l.dots != null && l.dots.Count > 0);

        // The oldest layout stores chambers inside each pipe. They are lifted into a global list
        // with new codes, and the pipes are rewired to those codes before the run conversion
        // below.
        if (isLegacyVersion && hasEmbeddedDots)
        {
            UnityEngine.Debug.Log("[LoadDrawing] Tier-0 legacy detected. Extracting global dots.");
            DotListData = ExtractGlobalDotsFromEmbeddedLines(LineListData);
            RebuildLineDotCodesFromEmbeddedDots(LineListData, DotListData);
            hasDots = DotListData != null && DotListData.Count > 0;
            hasLines = LineListData != null && LineListData.Count > 0;
        }

        // A legacy file without runs has its pipes split into segments and runs by
        // ConvertOldLineData, which replaces all three lists.
        if (isLegacyVersion)
        {
            if (RunListData == null || RunListData.Count == 0)
            {
                UnityEngine.Debug.Log("[LoadDrawing] Converting legacy line format.");
                var converted = ConvertOldLineData(DotListData, LineListData);
                DotListData = converted.dots; LineListData = converted.pipes; RunListData = converted.runs;
            }
        }

        // Any file still without runs, but with pipes, gets runs grouped from connected pipes.
        if ((RunListData == null || RunListData.Count == 0) && hasLines)
        {
            UnityEngine.Debug.Log("[LoadDrawing] No runs found. Attempting fallback run computation.");
            ComputeRunListDataFromLineChains(DotListData, LineListData, ref RunListData);
        }

        // BeginBatchLoad is paired with FinaliseBatchLoad in FinaliseAfterOverlays, which runs
        // only when CheckIfFullyLoaded sees both flags. Every path below sets drainageDone for
        // that reason.
        SaveBuildManagerNamespace.SaveBuildManager.Instance.BeginBatchLoad();

        // With no pipes, chambers alone are built in the same frame; with neither, drainage is
        // marked done at once.
        if (!hasLines)
        {
            if (hasDots)
            {
                UnityEngine.Debug.Log("[LoadDrawing] Dot-only drawing detected. Loading dots only.");
                LoadDrainageImmediate(DotListData, new List<LineInfo>(), new List<RunInfo>());
            }
            else
            {
                drainageDone = true;
                CheckIfFullyLoaded();
            }
            yield break;
        }

        if (RunListData == null || RunListData.Count == 0)
        {
            UnityEngine.Debug.LogWarning("[LoadDrawing] No runs available. Skipping drainage reconstruction.");
            drainageDone = true;
            CheckIfFullyLoaded();
            yield break;
        }

        // Small drawings load synchronously — no coroutine overhead, no yields
        int totalItems = (DotListData?.Count ?? 0) + (LineListData?.Count ?? 0);
        // Fewer than 80 chambers plus pipes load in the same frame. Example: 30 chambers and 40
        // pipes (70) load at once, while 60 and 30 (90) go through the coroutine that yields every
        // 50 items.
        if (totalItems < 80)
            LoadDrainageImmediate(DotListData, LineListData, RunListData);
        else
            StartCoroutine(LoadDrainage(DotListData, LineListData, RunListData));
    }

    private void LoadEnvironment(List<EnvironmentInfo> environmentDataList)
    {
        // An empty list marks the environment done at once.
        if (environmentDataList == null || environmentDataList.Count == 0)
        {
            environmentDone = true;
            CheckIfFullyLoaded();
            return;
        }

        // Plots, squares, circles, line shapes, boundaries, text boxes, assets and images are
        // created in that order. Only the boundary and image lists are null-checked, so the other
        // lists must be present.
        foreach (EnvironmentInfo environment in environmentDataList)
        {
            foreach (PlotInfo plot in environment.plots)
                SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiatePlotFromInfo(plot);

            foreach (ShapeInfo square in environment.squares)
                SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateShapeFromInfo(square, "Square");

            foreach (ShapeInfo circle in environment.circles)
                SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateShapeFromInfo(circle, "Circle");

            foreach (LineShapeInfo line in environment.lines)
                SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateLineShapeFromInfo(line);

            if (environment.siteBoundaries != null)
            {
                foreach (var boundaryInfo in environment.siteBoundaries)
                {
                    SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateSiteBoundaryFromInfo(boundaryInfo);
                }
            }

            foreach (TextBoxInfo textbox in environment.textboxes)
                SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateTextBoxFromInfo(textbox);

            foreach (AssetInfo item in environment.assets)
                SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateAssetFromInfo(item);

            if (environment.insertedImages != null)
            {
                foreach (InsertedImageInfo imageInfo in environment.insertedImages)
                    SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateInsertedImageFromInfo(imageInfo);
            }
        }

        ProgressPrompt.SafeUpdate(0.4f, "Environment loaded...");
        // Environment objects are built in a single call, so the flag is set as soon as the loops
        // finish.
        environmentDone = true;
        CheckIfFullyLoaded();
    }

    /// <summary>
    /// Create Drains from loaded data...
    /// </summary>
    /// <param name="DotListData"></param>
    /// <param name="LineListData"></param>
    /// <param name="RunListData"></param>
    /// <returns></returns>

    // Used for big, deep, complicated drawings - introduce coroutines and yield to prevent lag...
    private IEnumerator LoadDrainage(
    List<DotInfo> DotListData,
    List<LineInfo> LineListData,
    List<RunInfo> RunListData)
    {
        // Coroutine version of LoadDrainageImmediate for large drawings. It builds chambers, then
        // runs and pipes, with a progress update every 10 items and a frame yield every 50.
        app.layerscript.ResetDrainageToggle();

        int processed = 0;
        int totalDots = DotListData?.Count ?? 0;
        int totalLines = LineListData?.Count ?? 0;
        int totalItems = totalDots + totalLines;

        ProgressPrompt.SafeUpdate(0.4f, "Loading chambers...");
        // dotMap links each chamber code to its ChamberProperties. For a chamber with an AcoScript
        // the component sits on its Point object instead of the root.
        Dictionary<string, ChamberProperties> dotMap = new Dictionary<string, ChamberProperties>(totalDots);

        if (DotListData != null)
        {
            foreach (DotInfo dotInfo in DotListData)
            {
                if (dotInfo == null)
                    continue;

                GameObject dot = SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateDotFromInfo(dotInfo, true, false);
                if (dot == null)
                    continue;

                dot.transform.SetParent(DotParent, false);
                dot.SetActive(true);

                AcoScript aco = dot.GetComponent<AcoScript>();
                ChamberProperties cp = aco != null ? aco.Point.GetComponent<ChamberProperties>() : dot.GetComponent<ChamberProperties>();

                if (cp != null && !string.IsNullOrEmpty(dotInfo.code))
                    dotMap[dotInfo.code] = cp;

                processed++;

                // Progress here is items done over the total of chambers and pipes; this path is
                // only taken for 80 or more items, so the divisor is never zero.
                if (processed % 10 == 0 || processed == totalDots)
                    ProgressPrompt.SafeUpdate((float)processed / totalItems, $"Loading chambers... {processed}/{totalDots}");

                if (processed % 50 == 0)
                    yield return null;
            }
        }

        // Repeats the earlier run check inside the coroutine; it ends the load without building
        // pipes.
        if (RunListData == null || RunListData.Count == 0)
        {
            UnityEngine.Debug.LogError("[LoadDrainage] RunListData is empty. Skipping drainage.");
            ProgressPrompt.SafeHide();
            drainageDone = true;
            CheckIfFullyLoaded();
            yield break;
        }

        // Pipes are found by code. A duplicate code keeps the last entry, and pipes with an empty
        // code cannot be reached from any run.
        Dictionary<string, LineInfo> lineInfoByCode = new Dictionary<string, LineInfo>(LineListData.Count);
        foreach (LineInfo lineInfo in LineListData)
        {
            if (!string.IsNullOrEmpty(lineInfo.code))
                lineInfoByCode[lineInfo.code] = lineInfo;
        }

        List<lineController> linesNeedingVisualRebuild = new List<lineController>(LineListData.Count);
        int lineProcessed = 0;

        ProgressPrompt.SafeUpdate((float)totalDots / totalItems, "Loading pipes...");
        foreach (RunInfo runInfo in RunListData)
        {
            if (runInfo.lineCodes == null || runInfo.lineCodes.Count == 0)
                continue;

            // Each run becomes an empty GameObject under LineParent, placed at its first chamber's
            // world position.
            GameObject runGO = new GameObject(runInfo.runName);
            runGO.transform.SetParent(LineParent, false);
            runGO.transform.position = GetRunBasePosition(runInfo, lineInfoByCode, dotMap);
            runGO.SetActive(true);

            foreach (string lineCode in runInfo.lineCodes)
            {
                if (!lineInfoByCode.TryGetValue(lineCode, out LineInfo lineInfo))
                    continue;

                GameObject lineGO = SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateLineFromInfo(lineInfo, true, true, false);
                if (lineGO == null)
                    continue;

                // The pipe keeps its world position when parented and is then moved to its own
                // first chamber.
                lineGO.transform.SetParent(runGO.transform, true);
                lineGO.transform.position = GetLineBasePosition(lineInfo, dotMap);
                lineGO.SetActive(true);

                lineController lc = lineGO.GetComponent<lineController>();
                if (lc == null)
                    continue;

                // The pipe's chamber list is rebuilt from its codes, in stored order. Codes with
                // no built chamber are skipped, and each remaining chamber is bound back to the
                // pipe.
                lc.dots.Clear();

                if (lineInfo.dotCodes != null)
                {
                    foreach (string dotCode in lineInfo.dotCodes)
                    {
                        if (dotMap.TryGetValue(dotCode, out ChamberProperties cp))
                        {
                            lc.dots.Add(cp);
                            BindDotToLoadedLine(cp, lc);
                        }
                    }
                }

                linesNeedingVisualRebuild.Add(lc);

                lineProcessed++;
                processed++;

                if (lineProcessed % 10 == 0 || lineProcessed == totalLines)
                    ProgressPrompt.SafeUpdate((float)processed / totalItems, $"Loading pipes... {lineProcessed}/{totalLines}");

                if (lineProcessed % 50 == 0)
                    yield return null;
            }
        }

        ProgressPrompt.SafeUpdate(0.95f, "Finalising...");
        // Renderer positions are set only after every pipe is bound, because a blind chamber's
        // drawn position depends on which pipe it ends up bound to, and a later pipe can change
        // that.
        foreach (lineController lc in linesNeedingVisualRebuild)
        {
            if (lc == null)
                continue;

            lc.lineRenderer.positionCount = lc.dots.Count;

            for (int i = 0; i < lc.dots.Count; i++)
            {
                lc.lineRenderer.SetPosition(i, GetLoadedLineDotPosition(lc.dots[i], lc));
            }
        }

        ProgressPrompt.SafeUpdate(1f, "Done");
        drainageDone = true;
        CheckIfFullyLoaded();
    }

    /// <summary>
    /// small sheets load on the same frame - therefore small sheets dont lag as much as big ones...
    /// </summary>
    /// <param name="DotListData"></param>
    /// <param name="LineListData"></param>
    /// <param name="RunListData"></param>
    private void LoadDrainageImmediate(List<DotInfo> DotListData, List<LineInfo> LineListData, List<RunInfo> RunListData)
    {
        // Same-frame version of LoadDrainage. It builds every chamber, then hands runs and pipes
        // to BuildRunsAndLines. Unlike LoadDrainage, it does not null-check DotListData or
        // individual records.
        app.layerscript.ResetDrainageToggle();

        int totalDots = DotListData?.Count ?? 0;
        int totalLines = LineListData?.Count ?? 0;
        // totalItems is at least 1 so that the progress fraction cannot divide by zero.
        int totalItems = Mathf.Max(totalDots + totalLines, 1);

        ProgressPrompt.SafeShow("Loading Drawing...", 0.4f, "Loading chambers...");

        // --- Dots ---
        Dictionary<string, ChamberProperties> dotMap = new Dictionary<string, ChamberProperties>();
        int dotProcessed = 0;
        foreach (DotInfo dotInfo in DotListData)
        {
            GameObject dot = SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateDotFromInfo(dotInfo, true, false);
            if (dot == null) continue;

            dot.transform.SetParent(DotParent, false);
            dot.SetActive(true);

            AcoScript aco = dot.GetComponent<AcoScript>();
            ChamberProperties cp = aco != null
                ? aco.Point.GetComponent<ChamberProperties>()
                : dot.GetComponent<ChamberProperties>();

            if (cp != null && !string.IsNullOrEmpty(dotInfo.code))
                dotMap[dotInfo.code] = cp;

            dotProcessed++;
            // Chamber progress fills the band from 0.4 to 0.75. Example: with 10 chambers and 20
            // pipes, after 5 chambers the bar shows 0.4 + 5/30 × 0.35 ≈ 0.46.
            ProgressPrompt.SafeUpdate(0.4f + ((float)dotProcessed / totalItems) * 0.35f,
                $"Loading chambers... {dotProcessed}/{totalDots}");
        }

        ProgressPrompt.SafeUpdate(0.75f, "Loading pipes...");

        // --- Lines ---
        BuildRunsAndLines(LineListData, RunListData, dotMap);

        ProgressPrompt.SafeUpdate(0.95f, "Finalising...");
        // Same-frame loading finishes here and calls CheckIfFullyLoaded directly.
        drainageDone = true;
        CheckIfFullyLoaded();
    }

    /// <summary>
    /// Used to build runs and lines from drainage data, can be used immediately or in a coroutine.
    /// </summary>
    /// <param name="lineListData"></param>
    /// <param name="runListData"></param>
    /// <param name="dotMap"></param>
    private void BuildRunsAndLines(List<LineInfo> lineListData, List<RunInfo> runListData, Dictionary<string, ChamberProperties> dotMap)
    {
        // Builds run containers and pipes from already-built chambers in a single pass, then sets
        // line renderer positions. Without runs nothing is built, even when pipes exist.
        if (runListData == null || runListData.Count == 0) return;

        // Code lookup as in LoadDrainage: the last pipe with a given code wins, and pipes with an
        // empty code are unreachable.
        Dictionary<string, LineInfo> lineInfoByCode = new Dictionary<string, LineInfo>(lineListData.Count);
        foreach (LineInfo li in lineListData)
            if (!string.IsNullOrEmpty(li.code)) lineInfoByCode[li.code] = li;

        List<lineController> linesNeedingVisualRebuild = new List<lineController>(lineListData.Count);

        foreach (RunInfo runInfo in runListData)
        {
            if (runInfo.lineCodes == null || runInfo.lineCodes.Count == 0) continue;

            GameObject runGO = new GameObject(runInfo.runName);
            runGO.transform.SetParent(LineParent, false);
            runGO.transform.position = GetRunBasePosition(runInfo, lineInfoByCode, dotMap);
            runGO.SetActive(true);

            foreach (string lineCode in runInfo.lineCodes)
            {
                if (!lineInfoByCode.TryGetValue(lineCode, out LineInfo lineInfo)) continue;

                GameObject lineGO = SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateLineFromInfo(lineInfo, true, true, false);
                if (lineGO == null) continue;

                lineGO.transform.SetParent(runGO.transform, true);
                lineGO.transform.position = GetLineBasePosition(lineInfo, dotMap);
                lineGO.SetActive(true);

                lineController lc = lineGO.GetComponent<lineController>();
                if (lc == null) continue;

                lc.dots.Clear();
                if (lineInfo.dotCodes != null)
                {
                    foreach (string dotCode in lineInfo.dotCodes)
                    {
                        if (dotMap.TryGetValue(dotCode, out ChamberProperties cp))
                        {
                            lc.dots.Add(cp);
                            BindDotToLoadedLine(cp, lc);
                        }
                    }
                }

                linesNeedingVisualRebuild.Add(lc);
            }
        }

        // Rebuild renderers after ALL dots are bound
        foreach (lineController lc in linesNeedingVisualRebuild)
        {
            if (lc == null) continue;
            // Each renderer gets one position per bound chamber, in stored order, taken from
            // GetLoadedLineDotPosition.
            lc.lineRenderer.positionCount = lc.dots.Count;
            for (int i = 0; i < lc.dots.Count; i++)
            {
                lc.lineRenderer.SetPosition(i, GetLoadedLineDotPosition(lc.dots[i], lc));
            }
        }
    }

    /// <summary>
    /// Calculated the position of the line object relative to the location of the first chamber. Used to build line objects.
    /// </summary>
    /// <param name="dot"></param>
    /// <param name="line"></param>
    /// <returns></returns>
    private Vector3 GetLoadedLineDotPosition(ChamberProperties dot, lineController line)
    {
        // Returns the point where a pipe is drawn at a chamber, with z forced to 0; a null chamber
        // gives the origin.
        if (dot == null)
            return Vector3.zero;

        // A blind chamber bound to this non-blind pipe, through its line, its line code or its
        // blind target code, is drawn at its logical blind position instead of its own transform.
        if (dot.ChamberBlind && !line.blindline &&
            (dot.line == line || dot.linecode == line.code || dot.blindTargetCoreLineCode == line.code))
        {
            Vector3 p = dot.blindLogicalPosition;
            p.z = 0;
            return p;
        }

        // Otherwise the chamber's node is used when it has one, else the chamber's own transform.
        Vector3 pos = dot.node != null
            ? dot.node.transform.position
            : dot.transform.position;

        pos.z = 0;
        return pos;
    }

    private void FinaliseDrawingLoad()
    {
        // Runs the final steps as a coroutine so that they can wait for SaveBuildManager's batch
        // finalisation.
        StartCoroutine(FinaliseAfterOverlays());
    }

    private IEnumerator FinaliseAfterOverlays()
    {
        // Waits for FinaliseBatchLoad to finish before hiding progress and reporting the file as
        // opened.
        yield return StartCoroutine(SaveBuildManagerNamespace.SaveBuildManager.Instance.FinaliseBatchLoad());

        ProgressPrompt.SafeHide();
        app.prompt.SendPrompt("Loading Progress: 100%");
        app.prompt.SendPrompt("Opened '" + app.drawingManager.FileName + "'");

        if (app.textEditor != null)
            app.textEditor.isEditorReady = true;

        isLoading = false;
        // isLoading is cleared at once; the unsaved flag is cleared half a second later,
        // overwriting changes reported as the loaded objects settle.
        StartCoroutine(setHasChanges(false));

        string autoSaveFolder = Path.Combine(
            Application.persistentDataPath,
            "AutoSaveBackUp"
        );

        // A file inside the autosave folder gets an extra prompt. Unlike IsCurrentPathAnAutoSave,
        // the "AutoSave_" file name prefix alone does not trigger it.
        if (!string.IsNullOrEmpty(filePath) &&
            filePath.IndexOf(autoSaveFolder, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            app.prompt.SendPrompt(
                "This drawing is a temporary auto-save. Please save your drawing."
            );
        }

        // Chamber counts are rebuilt once every chamber exists.
        app.chambersManager.RebuildChamberCounts();

        LogLoadSummary();
    }

    /// <summary>
    /// Checks if the drawing is loaded...
    /// </summary>
    private void CheckIfFullyLoaded()
    {
        // Acts only when both the environment and drainage paths have finished, in whichever order
        // they complete.
        if (drainageDone && environmentDone)
        {
            // Input comes back before dimensions and labels are created.
            if (cachedEventSystemGO != null)
                cachedEventSystemGO.SetActive(true);

            // Dimensions are built here, after the other objects, from the environment list kept
            // at load time; road enclosures are then refreshed.
            PopulateDimensionsWithData(environmentData_tempList);
            RoadScript.RefreshAllEnclosures();

            if (labelDataTemp != null)
            {
                foreach (LabelInfo info in labelDataTemp)
                    SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateLabelFromInfo(info);
            }

            if (legacyLabelDataTemp != null)
            {
                // Legacy labels are marked labelDataVersion 0 before creation; null entries are
                // skipped.
                foreach (LabelInfo info in legacyLabelDataTemp)
                {
                    if (info == null) continue;
                    info.labelDataVersion = 0;
                    SaveBuildManagerNamespace.SaveBuildManager.Instance.InstantiateLabelFromInfo(info);
                }
            }


            FinaliseDrawingLoad();
        }
    }

    private string BakeOverlayToBase64()
    {
        // Returns an empty string when the drawing has no overlay texture; otherwise the overlay
        // as Base64 PNG.
        RawImage rawImage = app.drawingManager?.overlayImage;
        
        if (rawImage == null || rawImage.texture == null)
            return "";
        
        // Render the overlay RawImage into a temp RenderTexture and read it back as PNG
        return SaveTextureToBase64(rawImage.texture);
    }

    private string SaveTextureToBase64(Texture texture)
    {
        // Renders the texture into a temporary ARGB32 render texture and reads it into an RGBA32
        // Texture2D without mipmaps. The previous active render texture is restored, the temporary
        // texture is released, and the readback copy is destroyed after PNG encoding.
        RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(texture, rt);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        
        Texture2D tex2 = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
        tex2.ReadPixels(new Rect(0,0, rt.width, rt.height), 0, 0);
        tex2.Apply();
        
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        
        byte[] bytes = tex2.EncodeToPNG();
        Destroy(tex2);
        
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Set/bind dots to their topmost line:
    /// </summary>
    private void BindDotToLoadedLine(ChamberProperties cp, lineController loadedLine)
    {
        // Records that a pipe uses this chamber and decides whether the chamber's main line is
        // this pipe.
        if (cp == null || loadedLine == null)
            return;

        if (cp.LineControllers == null)
            cp.LineControllers = new List<lineController>();

        // Each pipe appears at most once in the chamber's LineControllers.
        if (!cp.LineControllers.Contains(loadedLine))
            cp.LineControllers.Add(loadedLine);

        // A non-blind chamber keeps the first pipe bound to it; a later pipe takes over only when
        // its code equals the stored line code.
        if (!cp.ChamberBlind)
        {
            if (cp.line == null || cp.linecode == loadedLine.code)
            {
                cp.line = loadedLine;
                cp.linecode = loadedLine.code;
            }
            return;
        }

        // A blind chamber is bound through its blind target code, or through its line code when
        // that target is empty.
        string boundCode = !string.IsNullOrEmpty(cp.blindTargetCoreLineCode)
            ? cp.blindTargetCoreLineCode
            : cp.linecode;

        // Only a non-blind pipe can claim a blind chamber. It must match the bound code, or claim
        // the chamber when no code is stored. A claim sets line, linecode and blind target
        // together, so later pipes must match that code.
        if (!loadedLine.blindline &&
            (string.IsNullOrEmpty(boundCode) || loadedLine.code == boundCode))
        {
            cp.line = loadedLine;
            cp.linecode = loadedLine.code;
            cp.blindTargetCoreLineCode = loadedLine.code;
        }
    }

    /// <summary>
    /// True only for legend data that has a non-empty entries list; null data or a null list both
    /// give false.
    /// </summary>
    internal static bool HasLegendEntries(LegendScript.LegendSaveData data)
    {
        return data != null && data.entries != null && data.entries.Count > 0;
    }

}
