using System.Collections.Generic;
using DataModels;
using DrainPlan;
using SaveBuildManagerNamespace;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The drainage tool's state and its work on chambers and pipes. placementType says what the tool
/// is placing (None while it is off). Chambers report the node under the pointer (currentNode,
/// NodeHovering); a run remembers the chamber it continues from (previousNode) and the pipe last
/// drawn (CurrentLine); connect-pipe mode remembers the chamber a pipe starts from (connectFrom).
/// Attaching to a chamber through a port connects a pipe from the run's or connect-pipe's start to
/// that chamber, on the chosen ports, as one undo step. The hotkeys (Space, L, Shift, Enter/Escape)
/// work while a placement mode is on, from the keyboard or from the hotkey legend's buttons.
/// </summary>
public class DrainageTool : MonoBehaviour
{
    private UIServiceHub app;

    [Header("Styles")]
    [SerializeField] private StyleLibrary styleLibrary;

    [Header("Placement")]
    public PlacementType placementType = PlacementType.None;
    public RunPreset activePreset;
    public SewerType currentSewerType = SewerType.None;
    public DrainStyle currentDrainStyle = DrainStyle.None;
    public LineType currentLineType = LineType.Default;
    public Direction currentDirection = Direction.Forward;

    [Header("Nodes")]
    public ChamberProperties currentNode;
    public ChamberProperties previousNode;
    public ChamberProperties connectFrom;
    /// <summary>
    /// True when connectFrom was placed by this tool for the pipe being connected, rather than
    /// picked from the existing chambers.
    /// </summary>
    public bool connectFromWasPlaced;
    public lineController CurrentLine;
    public GameObject dotparent;

    [Header("State")]
    public bool ChamberIsSelect;
    public bool ChamberMoving;
    public bool NodeHovering;
    public bool isoverlayhover;

    [Header("Attach Ports")]
    public bool hasPreviewAttachTarget;
    public ChamberBranchPort previewAttachTargetPort = ChamberBranchPort.Center;

    private ChamberBranchPort connectFromPort = ChamberBranchPort.Center;
    private ChamberBranchPort previousNodePort = ChamberBranchPort.Center;
    private PlacementType placementBeforeCombine = PlacementType.None;

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }

    private void Start()
    {
        if (app == null)
            app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();

        if (dotparent == null && app != null && app.saveManager != null && app.saveManager.DotParent != null)
            dotparent = app.saveManager.DotParent.gameObject;
    }

    private void Update()
    {
        if (placementType == PlacementType.None) return;
        if (IsTypingInInputField()) return;

        if (Input.GetMouseButtonDown(0)) HandleLeftClick();
        if (Input.GetKeyDown(KeyCode.Space)) HandleHotkey(KeyCode.Space);
        if (Input.GetKeyDown(KeyCode.L)) HandleHotkey(KeyCode.L);
        if (Input.GetKeyDown(KeyCode.LeftShift)) HandleHotkey(KeyCode.LeftShift);
        if (Input.GetKeyDown(KeyCode.RightShift)) HandleHotkey(KeyCode.RightShift);
        if (Input.GetKeyDown(KeyCode.Return)) HandleHotkey(KeyCode.Return);
        if (Input.GetKeyDown(KeyCode.KeypadEnter)) HandleHotkey(KeyCode.KeypadEnter);
        if (Input.GetKeyDown(KeyCode.Escape)) HandleHotkey(KeyCode.Escape);
    }

    #region Chambers

    /// <summary>
    /// Moves a chamber to the snapped mouse position; its blind neighbours follow.
    /// </summary>
    public void MoveDot(ChamberProperties chamber)
    {
        if (chamber == null) return;

        Vector3 position = GetMouseWorldPosition();
        position.z = 0f;
        chamber.transform.position = position;

        Vector3 local = chamber.transform.localPosition;
        local.z = 0f;
        chamber.transform.localPosition = local;

        MoveInternalBlindNeighbours(chamber);
    }

    /// <summary>
    /// Re-spaces the blind nodes next to a chamber along its pipes after the chamber moved.
    /// </summary>
    public void MoveInternalBlindNeighbours(ChamberProperties chamber)
    {
        if (chamber == null) return;

        ChamberLineCoordinator coordinator = chamber.lineCoordinator != null
            ? chamber.lineCoordinator
            : chamber.GetComponent<ChamberLineCoordinator>();

        if (coordinator != null)
            coordinator.AdjustNeighbourBlindPoints();
    }

    /// <summary>
    /// How pipes attach to a style: from the style library, Default for a style it does not hold.
    /// </summary>
    public ChamberRoutingMode GetRoutingMode(DrainStyle style)
    {
        DrainConfig config = styleLibrary != null ? styleLibrary.GetStyle(style) : null;
        return config != null ? config.routingMode : ChamberRoutingMode.Default;
    }

    /// <summary>
    /// While placing, the tool cursor follows the grid when the grid snaps, else the raw mouse.
    /// </summary>
    public void ApplyPlacementSnapMode()
    {
        if (placementType == PlacementType.None || app == null || app.cursor == null) return;

        bool snap = app.gridManager == null || app.gridManager.GridSnap;
        app.cursor.followMode = snap ? CursorManager.FollowMode.Snapped : CursorManager.FollowMode.Unsnapped;
    }

    /// <summary>
    /// A left click while placing: on the empty drawing it places a chamber; on a hovered chamber it
    /// attaches there through the centre, unless the chamber shows its A / Centre / B buttons for the
    /// click to choose one. In Combine mode a click on a chamber that is not a combine node places a
    /// combine node inside it. A run started on an existing chamber clears its selection visuals.
    /// </summary>
    private void HandleLeftClick()
    {
        if (app != null && app.penCanvas != null && app.penCanvas.ishovering)
            PlaceChamber();
        else if (NodeHovering && currentNode != null && placementType == PlacementType.Combine && !currentNode.isCombineNode)
            PlaceChamber(true);
        else if (NodeHovering && currentNode != null && !(currentNode.AttachPointA != null && currentNode.AttachPointA.GetComponent<Image>().enabled))
        {
            if (previousNode == null && JoinMode == PlacementType.Line)
                currentNode.PrepareForBranchStart();
            AttachToNodeFromPort(currentNode, ChamberBranchPort.Center);
        }
    }

    /// <summary>
    /// The mode a chamber is joined in: Combine mode joins as the mode that Shift left.
    /// </summary>
    private PlacementType JoinMode => placementType == PlacementType.Combine ? placementBeforeCombine : placementType;

    /// <summary>
    /// Places a chamber of the current style at the snapped cursor, built as a saved one is, with the
    /// style library's size and colour, as one "Place Chamber" Create step. A run joins it to its
    /// previous chamber by a pipe, connect-pipe takes it as the pipe's start or end, single nodes and
    /// tanks stay alone. Combine mode places only a combine node: a plain Node at the unsnapped
    /// pointer, inside the hovered chamber, joined as the mode that Shift left joins a chamber.
    /// </summary>
    private void PlaceChamber(bool combineNode = false)
    {
        DrainStyle style = combineNode ? DrainStyle.Node : currentDrainStyle;
        DrainConfig config = styleLibrary != null ? styleLibrary.GetStyle(style) : null;
        Transform dots = app.saveManager != null ? app.saveManager.DotParent : null;
        if (config == null || dots == null || (placementType == PlacementType.Combine) != combineNode || SaveBuildManager.Instance == null) return;

        var info = new DotInfo
        {
            code = SaveBuildManager.NewCode(),
            objectName = "Chamber " + (dots.childCount + 1),
            objTag = "Chamber",
            colorHex = SaveBuildManager.ToHex(config.styleColor),
            colorOpacity = config.styleColor.a,
            DrainSize = config.styleSizeMM,
            Sewertype = currentSewerType.ToString(),
            chambertype = style.ToString(),
            isCombineNode = combineNode,
            position = dots.InverseTransformPoint(GetMouseWorldPosition(combineNode))
        };
        GameObject root = SaveBuildManager.Instance.InstantiateDotFromInfo(info, false, false);
        ChamberProperties chamber = root.GetComponent<ChamberProperties>();
        // The info holds no port positions: the ports stay at the chamber's ends, as in the prefab.
        foreach (GameObject port in new[] { chamber.AttachPointA, chamber.AttachPointB })
            if (port != null) ((RectTransform)port.transform).anchoredPosition = Vector2.zero;

        var payload = new ActionManager.RunAwareDotPayload { dotJson = SaveBuildManager.Instance.SaveDotToJson(root) };
        ActionManager.Instance?.AddAction("Place Chamber", ActionManager.ActionType.Create, JsonUtility.ToJson(payload), "Chamber");
        app.saveManager.hasUnsavedChanges = true;

        if (JoinMode == PlacementType.Line || JoinMode == PlacementType.ConnectPipe)
            AttachToNodeFromPort(chamber, ChamberBranchPort.Center);
        if (connectFrom == chamber)
            connectFromWasPlaced = true;
    }

    #endregion

    #region Ports and pipes

    public void SetPreviewAttachTargetPort(ChamberBranchPort port)
    {
        hasPreviewAttachTarget = true;
        previewAttachTargetPort = port;
    }

    public void ClearPreviewAttachTargetPort()
    {
        hasPreviewAttachTarget = false;
        previewAttachTargetPort = ChamberBranchPort.Center;
    }

    /// <summary>
    /// Attaches to a chamber through one of its ports. In connect-pipe mode the first chamber
    /// becomes the pipe's start and the next one gets a pipe from it; in a run the chamber gets a
    /// pipe from the run's previous chamber and the run continues from it.
    /// </summary>
    public void AttachToNodeFromPort(ChamberProperties chamber, ChamberBranchPort port)
    {
        if (chamber == null || placementType == PlacementType.None) return;

        ClearPreviewAttachTargetPort();

        if (JoinMode == PlacementType.ConnectPipe)
        {
            if (connectFrom == null)
            {
                connectFrom = chamber;
                connectFromPort = port;
                connectFromWasPlaced = false;
                app?.interfaceManager?.UpdateConnectPipeBar(connectFrom, null);
                app?.drainToolbar?.ConnectPipeHelpPrompts(true, false);
                return;
            }

            if (connectFrom == chamber) return;

            ConnectPipe(connectFrom, connectFromPort, chamber, port, ResolveConnectPipeSewerType(connectFrom, chamber), null);

            connectFrom = null;
            connectFromPort = ChamberBranchPort.Center;
            connectFromWasPlaced = false;
            app?.interfaceManager?.UpdateConnectPipeBar(null, null);
            app?.drainToolbar?.ConnectPipeHelpPrompts(false, false);
            return;
        }

        if (JoinMode == PlacementType.InsertNode)
            return;

        if (previousNode != null && previousNode != chamber)
        {
            Transform run = CurrentLine != null ? CurrentLine.transform.parent : null;
            ConnectPipe(previousNode, previousNodePort, chamber, port, ResolveRunSewerType(previousNode, chamber), run);
        }

        previousNode = chamber;
        previousNodePort = port;
        app?.drainToolbar?.DrainageHelpPrompts(true);
    }

    /// <summary>
    /// Builds a pipe from one chamber to another from the scene's pipe prefab, in the given run
    /// container or a new one, makes it CurrentLine and records it as one "Line" Create step.
    /// Direction Reverse makes the pipe flow from the second chamber to the first.
    /// </summary>
    private lineController ConnectPipe(ChamberProperties from, ChamberBranchPort fromPort,
        ChamberProperties to, ChamberBranchPort toPort, SewerType sewer, Transform run)
    {
        SaveManager saveManager = app != null ? app.saveManager : null;
        if (saveManager == null || saveManager.LinePrefab == null || saveManager.LineParent == null)
        {
            Debug.LogWarning("[DrainageTool] No pipe prefab or pipe parent to connect with.");
            return null;
        }

        if (currentDirection == Direction.Reverse)
        {
            ChamberProperties swapNode = from; from = to; to = swapNode;
            ChamberBranchPort swapPort = fromPort; fromPort = toPort; toPort = swapPort;
        }

        if (run == null)
        {
            GameObject runObject = new GameObject("Run_" + SaveBuildManager.NewCode());
            runObject.transform.SetParent(saveManager.LineParent, false);
            runObject.transform.position = from.transform.position;
            run = runObject.transform;
        }

        GameObject pipeObject = Instantiate(saveManager.LinePrefab, run, false);
        pipeObject.name = "Pipe";
        pipeObject.SetActive(true);

        lineController pipe = pipeObject.GetComponent<lineController>();
        if (pipe == null)
        {
            Debug.LogWarning("[DrainageTool] The pipe prefab has no lineController.");
            Destroy(pipeObject);
            return null;
        }

        pipe.code = SaveBuildManager.NewCode();
        pipe.sewerType = sewer;
        pipe.lineType = currentLineType;

        if (activePreset != null && activePreset.lineConfig != null)
        {
            LineConfig config = activePreset.lineConfig;
            pipe.lineColor = config.lineColor;
            if (config.lineThickness > 0f) pipe.lineThickness = config.lineThickness;
            if (config.numberOfPipes > 0) pipe.lineCount = config.numberOfPipes;
        }

        pipe.dots.Clear();
        pipe.InsertDot(0, from);
        pipe.InsertDot(1, to);

        pipe.branchStartPort = fromPort;
        pipe.hasExplicitBranchStartPort = fromPort != ChamberBranchPort.Center;
        pipe.branchEndPort = toPort;
        pipe.hasExplicitBranchEndPort = toPort != ChamberBranchPort.Center;

        from.SetPrimaryLine();
        to.SetPrimaryLine();

        // The pipe being drawn reports its run's length to the run bar as it is built.
        CurrentLine = pipe;
        pipe.RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true, refreshNewLine: true);

        RecordPipeCreate(pipe, run);
        saveManager.hasUnsavedChanges = true;
        return pipe;
    }

    private void RecordPipeCreate(lineController pipe, Transform run)
    {
        if (ActionManager.Instance == null || SaveBuildManager.Instance == null) return;

        var payload = new ActionManager.LineDeletePayload
        {
            lineJson = SaveBuildManager.Instance.SaveLineToJson(pipe),
            runContainerName = run.name,
            runContainerLocalPosition = run.localPosition,
            runType = pipe.sewerType
        };

        foreach (ChamberProperties dot in pipe.dots)
        {
            if (dot == null) continue;
            payload.dotCodes.Add(dot.code);
            payload.dotWasMain.Add(dot.line == pipe);
        }

        ActionManager.Instance.AddAction("Connect Pipe", ActionManager.ActionType.Create, JsonUtility.ToJson(payload), "Line");
    }

    /// <summary>
    /// The toolbar's sewer type wins; under Auto the pipe takes the start's type, then the end's,
    /// then the tool's own (None counts as unset).
    /// </summary>
    private SewerType ResolveConnectPipeSewerType(ChamberProperties from, ChamberProperties to)
    {
        if (app != null && app.drainToolbar != null && app.drainToolbar.CurrentFeatureSewerType != SewerType.Auto)
            return app.drainToolbar.CurrentFeatureSewerType;

        if (from != null && from.sewerType != SewerType.None) return from.sewerType;
        if (to != null && to.sewerType != SewerType.None) return to.sewerType;
        return currentSewerType;
    }

    /// <summary>
    /// A run's pipes take the run's sewer type; without one, the connected chambers decide.
    /// </summary>
    private SewerType ResolveRunSewerType(ChamberProperties from, ChamberProperties to)
    {
        if (currentSewerType != SewerType.None && currentSewerType != SewerType.Auto)
            return currentSewerType;

        return ResolveConnectPipeSewerType(from, to);
    }

    #endregion

    #region Runs and hotkeys

    /// <summary>
    /// Ends the run or connect-pipe in progress and turns placement off. With exitEditMode the
    /// interface also leaves edit mode.
    /// </summary>
    public void EndCurrentRun(bool exitEditMode)
    {
        // A hovered chamber's port buttons belong to the placement that is ending.
        if (currentNode != null)
            currentNode.HideAttachPointButtonsForExternalModeChange();

        previousNode = null;
        previousNodePort = ChamberBranchPort.Center;
        CurrentLine = null;
        connectFrom = null;
        connectFromPort = ChamberBranchPort.Center;
        connectFromWasPlaced = false;
        currentNode = null;
        NodeHovering = false;
        ClearPreviewAttachTargetPort();

        placementType = PlacementType.None;
        placementBeforeCombine = PlacementType.None;

        if (app == null) return;

        app.cursor?.Default();

        if (app.helpText != null)
        {
            app.helpText.active = true;
            app.helpText.ClearHelpTexts(true);
        }

        if (exitEditMode && app.interfaceManager != null && app.interfaceManager.IsEditing)
            app.interfaceManager.ExitEditMode();
    }

    /// <summary>
    /// A click on a hotkey legend button acts as pressing that key.
    /// </summary>
    public void HandleHotkeyFromUI(KeyCode key)
    {
        HandleHotkey(key);
    }

    private void HandleHotkey(KeyCode key)
    {
        if (placementType == PlacementType.None) return;

        InterfaceManager ui = app != null ? app.interfaceManager : null;

        switch (key)
        {
            case KeyCode.Space:
                currentDirection = currentDirection == Direction.Forward ? Direction.Reverse : Direction.Forward;
                ui?.HighlightHotkey("SPACE");
                RefreshBar();
                break;

            case KeyCode.L:
                currentLineType = NextLineType(currentLineType);
                ui?.HighlightLineType(currentLineType);
                RefreshBar();
                break;

            case KeyCode.LeftShift:
            case KeyCode.RightShift:
                if (placementType == PlacementType.Combine)
                {
                    placementType = placementBeforeCombine != PlacementType.None ? placementBeforeCombine : PlacementType.Line;
                    placementBeforeCombine = PlacementType.None;
                }
                else
                {
                    placementBeforeCombine = placementType;
                    placementType = PlacementType.Combine;
                }
                ui?.HighlightHotkey("LEFTSHIFT");
                break;

            case KeyCode.Return:
            case KeyCode.KeypadEnter:
            case KeyCode.Escape:
                EndCurrentRun(true);
                break;
        }
    }

    private static LineType NextLineType(LineType type)
    {
        switch (type)
        {
            case LineType.Default: return LineType.Dashed;
            case LineType.Dashed: return LineType.Dotted;
            case LineType.Dotted: return LineType.Hybrid;
            default: return LineType.Default;
        }
    }

    private void RefreshBar()
    {
        if (app == null || app.interfaceManager == null) return;

        if (placementType == PlacementType.ConnectPipe)
            app.interfaceManager.UpdateConnectPipeBar(connectFrom, currentNode != connectFrom ? currentNode : null);
        else
            app.interfaceManager.UpdateEditModeDrainageBar();
    }

    #endregion

    #region Helpers

    private Vector3 GetMouseWorldPosition(bool unsnapped = false)
    {
        GridManager grid = app != null && app.gridManager != null ? app.gridManager : FindFirstObjectByType<GridManager>();
        if (grid != null)
            return grid.GetMouseWorldPos(unsnapped, true);

        return Input.mousePosition;
    }

    private static bool IsTypingInInputField()
    {
        EventSystem system = EventSystem.current;
        if (system == null || system.currentSelectedGameObject == null) return false;

        TMP_InputField field = system.currentSelectedGameObject.GetComponent<TMP_InputField>();
        return field != null && field.isFocused;
    }

    #endregion
}
