using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.EventSystems;
using SaveBuildManagerNamespace;
using System.Linq;
using DataModels;
using DrainPlan;
using static ActionManager;

/// <summary>
/// One component per node GameObject. Its code is the key used for the Drag/Drop position
/// snapshots, the Move undo payload and the reference grouping on delete, so each node needs a
/// distinct, non-blank code.
/// </summary>
public class ChamberProperties : MonoBehaviour
{
    //Services
    UIServiceHub app;

    #region "Header Sections"

    [Header("")]
    public string code;
    /// <summary>
    /// Code of the primary line. SetPrimaryLine writes it for non-blind nodes and, for blind nodes,
    /// reads it to pick the matching line back out of LineControllers.
    /// </summary>
    public string linecode;
    public string blindlinecode;
    [Header("Essentials")]
    public Button chamberButton;
    public EventTrigger eventTrigger;
    [Header("Renderers")]
    public Image ChamberImage;
    public ShapeOutline shapeRenderer;

    [Header("")]
    public lineController line;


    [Header("Linecontrollers")]
    public List<lineController> LineControllers = new List<lineController>();



    [Header("Node")]
    public Image node;

    [Header("Line Coordination")]
    public ChamberLineCoordinator lineCoordinator;

    [Header("")]
    public int index;
    /// <summary>
    /// Length of the codes made by GenerateRandomString; 25 unless set otherwise in the Inspector.
    /// </summary>
    public int codelength = 25;
    [HideInInspector]
    public Action<ChamberProperties> OnDragEvent;

    [Header("")]
    public bool isSelected;
    public bool ChamberHovering;
    public bool isdragging;

    /// <summary>
    /// Combine nodes found inside this chamber's rect by GetAllDotsWithin, each with its offset
    /// from this chamber, so MoveChambersWithin can carry them along while the chamber moves.
    /// </summary>
    private List<ChamberData> ChambersWithinData = new List<ChamberData>();



    [Header("Chamber Properties")]
    public SewerType sewerType;
    public DrainStyle drainStyle;
    public Color chamberColor;
    public Vector2 chamberSize;
    public DrainPlan.ScaleMode scaleMode;

    [Header("")]
    public bool ChamberBlind; //To Visualize if it is blind MH
    public bool Branchpoint; //To Visualize if it branches off
    public bool isBend; //To determine if it is a bending point
    public bool IslastbfBlind; //Flags for Prompts
    /// <summary>
    /// Recomputed on every active frame by UpdateLastMHState.
    /// </summary>
    public bool isLastMH;
    /// <summary>
    /// Set by SetDrainHighlight. While true, ChamberSelect and most of
    /// ChamberHover/ChamberHoverExit return early, and Return does not deselect.
    /// </summary>
    public bool isSetHighlight;
    public bool isCombineNode;
    /// <summary>
    /// True while the pointer is over one of the attach-point buttons; a hover exit from the
    /// chamber then keeps the hover instead of clearing it.
    /// </summary>
    private bool hoveringAttachChoice;
    /// <summary>
    /// True while the A/B attach buttons are offered for the current placement; hover exits then go
    /// through the delayed check in DelayedLinearPortChamberExit.
    /// </summary>
    private bool attachPointChoiceActive;



    [Header("")]
    public GameObject TextSelected;

    [Header("")]
    public Color ChamberSelectedColor;

    [Header("SelectedBox")]
    public RectTransform selectedBox;




    [Header("")]
    public GameObject ReferenceText;

    [Header("")]
    public GameObject Borders;



    [Header("")]
    public PropertiesScript textProperties;
    public TMP_InputField ReferenceInputField;
    public TMP_InputField ILInputField;




    [Header("AttachPoints")]
    public GameObject AttachPointA;
    public GameObject AttachPointB;
    public bool isPointA;
    public bool isPointB;





    [Header("Blind Parallel Lane")]
    public int blindTargetLane = -1;
    public string blindTargetCoreLineCode = string.Empty;

	    [Header("")]
	    public Sprite DrainSprite;
	    public ColorBlock ButtonColors;
	    public RendererMode currentRendererMode;
	    public Action OnLeftClickEvent;
	    public Action OnRightClickEvent;
	    public DrainPlan.ScaleMode ChamberScaleMode => scaleMode;
	    /// <summary>
	    /// Stored in Move undo payloads next to the transform position, but only for nodes that
	    /// used a blind lane when the drag began.
	    /// </summary>
	    public Vector3 blindLogicalPosition;

    /// <summary>
    /// Chamber position minus mouse position in editAreaRect local space, taken once at drag start
    /// so the node keeps its distance from the cursor instead of jumping onto it.
    /// </summary>
    private Vector2 editOffsetLocal;
    /// <summary>
    /// Filled by Drag and set back to null at the end of Drop: the dragged node, the blind nodes
    /// reached from it along lines, and the combine nodes it contains with their own blind
    /// neighbours.
    /// </summary>
    private HashSet<ChamberProperties> affectedChambers;
    private bool isEditingConnectionDrag;
    private ChamberProperties targetChamberArea;
    private RectTransform editAreaRect;

    /// <summary>
    /// The three dictionaries below are keyed by node code and filled together in Drag; Drop reads
    /// them to build the Move payload and then clears them.
    /// </summary>
    private Dictionary<string, Vector3> initialPositions = new Dictionary<string, Vector3>();
    private Dictionary<string, Vector3> initialBlindLogicalPositions = new Dictionary<string, Vector3>();
    private Dictionary<string, bool> initiallyUsedBlindLogicalPosition = new Dictionary<string, bool>();

    public enum RendererMode { Image, Outline }

    /// <summary>
    /// True when either renderer reference is set, whichever mode is active.
    /// </summary>
    public bool HasVisual => ChamberImage != null || shapeRenderer != null;

    /// <summary>
    /// Graphic of the active renderer mode, or null when that mode's renderer is missing; it never
    /// falls back to the other renderer.
    /// </summary>
    public Graphic VisualGraphic
    {
        get
        {
            if (currentRendererMode == RendererMode.Image && ChamberImage != null)
                return ChamberImage;

            if (currentRendererMode == RendererMode.Outline && shapeRenderer != null)
                return shapeRenderer;

            return null;
        }
    }

    /// <summary>
    /// A contained node and its world-space offset from the containing chamber, as measured when a
    /// drag starts.
    /// </summary>
    public class ChamberData
    {
        public GameObject chamberObject;
        public Vector3 relativePosition;

        public ChamberData(GameObject chamberObject, Vector3 relativePosition)
        {
            this.chamberObject = chamberObject;
            this.relativePosition = relativePosition;
        }
    }

    #endregion


    public void Awake()
    {
        // Only an empty code is replaced, so a code already loaded from a save or set in the
        // Inspector is kept.
        if(code == string.Empty)
        {
         code = GenerateRandomString();
        }

        // GlobalRefs supplies the hub when it is ready; otherwise the first UIServiceHub in the
        // scene is searched for.
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        if (lineCoordinator == null)
        {
            lineCoordinator = GetComponent<ChamberLineCoordinator>();
        }
        if (lineCoordinator == null)
        {
            lineCoordinator = gameObject.AddComponent<ChamberLineCoordinator>();
        }
        // The coordinator is bound here, before Start, so position notifications work from the
        // first frame.
        lineCoordinator.Bind(this);


    }

    public void Start()
    {
        // Resolution is retried here in case the hub could not be found during Awake.
        if (app == null)
        {
            app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        }

        // Makes sure the Inspector-assigned primary line is also in LineControllers, since merge,
        // drag and delete only look at that list.
        if (line != null)
        {
            if (!LineControllers.Contains(line))
            {
                LineControllers.Add(line);
            }
        }
        // A left click on empty pen canvas deselects this node; OnDestroy removes the handler.
        if (app != null && app.penCanvas != null)
        {
            app.penCanvas.OnPenCanvasLeftClickEvent += HandlePenCanvasLeftClick;
        }
        // Placeholders start hidden; ShowRefs turns the reference placeholder on again only while
        // the node is selected and its text is blank.
        if (ILInputField != null && ILInputField.placeholder != null) ILInputField.placeholder.gameObject.SetActive(false);
        if (ReferenceInputField != null && ReferenceInputField.placeholder != null) ReferenceInputField.placeholder.gameObject.SetActive(false);
        // Both flags are true when the field is missing or its text is empty, so the reference
        // label is shown only when at least one field holds text.
        bool hasReference = ReferenceInputField == null || string.IsNullOrEmpty(ReferenceInputField.text);
        bool hasIL = ILInputField == null || string.IsNullOrEmpty(ILInputField.text);

        if (hasReference && hasIL)
        {
            if (ReferenceText != null) ReferenceText.gameObject.SetActive(false);
        }
        else
        {
            if (ReferenceText != null) ReferenceText.SetActive(true);
        }

        if (selectedBox != null) selectedBox.gameObject.SetActive(false);

        // Keeps the reference label upright whatever rotation the node has.
        ReferenceText.transform.rotation = Quaternion.identity;
    }

    private void Update()
    {
        // Idle nodes return at once, so per-frame work only happens for nodes that are being
        // dragged, are selected, or are moved inside an edit area.
        if (!isdragging && !isSelected && !isEditingConnectionDrag)
        {
            return;
        }


        if (isdragging)
        {
            HandleDraggingUpdate();
        }

        // Runs for any active node, not only while dragging, so prompts that depend on isLastMH
        // stay current as lines change.
        UpdateLastMHState();


        if (isSelected)
        {
            HandleSelectionInput();
        }

        if (isEditingConnectionDrag)
        {
            HandleEditConnectionDrag();
        }

    }

    private void OnDestroy()
    {
        if (app != null && app.penCanvas != null)
            app.penCanvas.OnPenCanvasLeftClickEvent -= HandlePenCanvasLeftClick;
        Deselect();


    }

    /// <summary>
    /// Contained combine nodes are moved in every mode; handing the node to drainageTool.MoveDot,
    /// dropping selection and notifying lines happen only in drag mode.
    /// </summary>
    private void HandleDraggingUpdate()
    {
        MoveChambersWithin();

        // In editConnections mode the node itself is moved by HandleEditConnectionDrag, so only
        // its contained nodes are carried here.
        if (app.selectionManager.currentMode != SelectionManager.Mode.drag) return;
        {
            isSelected = false;
            app.drainageTool.MoveDot(this);
            NotifyConnectedLineGeometry();

        }

    }

    /// <summary>
    /// Decides whether this node is the downstream end of the system: true with no primary line,
    /// false for outfalls, Aco nodes or an empty line list, and otherwise true only when every
    /// attached line ends here.
    /// </summary>
    private void UpdateLastMHState()
    {
        //Not attached to lines
        if (line == null)
        {
            isLastMH = true;
            return;
        }

        //Is an Outfall
        if (drainStyle == DrainStyle.Outfall || LineControllers == null || LineControllers.Count == 0 || gameObject.tag == "Aco")
        {
            // Outfalls, Aco nodes and nodes without line entries are never the last manhole.
            isLastMH = false;
            return;
        }

        int linesAsFinalDotCount = 0;

        foreach (var controller in LineControllers)
        {
            if (controller == null || controller.dots == null || controller.dots.Count == 0)
                continue;

            //Check the last dot of the line
            int index = controller.isbranched ? 0 : controller.dots.Count - 1;
            // Branched lines count their first dot as their end, other lines their last. Example:
            // a plain line with dots [X, Y, this] checks index 2 and counts; a branched line with
            // the same dots checks index 0 and does not.
            if (this == controller.dots[index])
            {
                linesAsFinalDotCount++;
            }
        }

        // Null or empty controllers were skipped above but still count in LineControllers.Count,
        // so with such an entry present isLastMH comes out false. Being the last manhole also
        // clears IslastbfBlind.
        isLastMH = linesAsFinalDotCount == LineControllers.Count;
        if (isLastMH)
        {
            IslastbfBlind = false;
        }
    }

    private void HandleSelectionInput()
    {
        // Delete only applies to objects tagged Chamber; focused text fields are deactivated
        // first, then the node is deleted and recorded as an undo action.
        if (Input.GetKeyDown(KeyCode.Delete) && this.gameObject.tag == "Chamber")
        {

            if (ReferenceInputField.isFocused) ReferenceInputField.DeactivateInputField();
            if (ILInputField.isFocused) ILInputField.DeactivateInputField();

            DeleteChamber(recordAction: true);
            isSelected = false;
            return;
        }

        // Return deselects and hides the properties panel, but not while the highlight lock is on.
        if (Input.GetKeyDown(KeyCode.Return) && !isSetHighlight)
        {
            Deselect();
            app.chamberPropertiesManager.ChamberPropertiesUI.SetActive(false);
        }
    }

    /// <summary>
    /// Moves the node inside the area chosen by BeginEditConnectionDrag: the stored offset is added
    /// to the current mouse point and the result is clamped to the area rect. Example: area x from
    /// -50 to 50, mouse local x 45 and offset 10 gives 55, clamped to 50, so the node stops at the
    /// right edge.
    /// </summary>
    private void HandleEditConnectionDrag()
    {
        if (!isEditingConnectionDrag || targetChamberArea == null) return;


        // The area the offset was taken in: an Aco's point area or the chamber's own rect.
        RectTransform areaRect = editAreaRect;

        if (areaRect == null)
        {
            return;
        }

        Vector2 mouseLocal;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(areaRect, Input.mousePosition, GetEventCamera(areaRect), out mouseLocal);


        Vector2 unclamped = mouseLocal + editOffsetLocal;
        Rect bounds = areaRect.rect;
        unclamped.x = Mathf.Clamp(unclamped.x, bounds.xMin, bounds.xMax);
        unclamped.y = Mathf.Clamp(unclamped.y, bounds.yMin, bounds.yMax);



        // Converts the clamped local point back to world space for the node's position.
        transform.position = areaRect.TransformPoint(unclamped);

        NotifyConnectedLineGeometry();


    }


    /// <summary>
    /// Selects the node when clicked. Guards run in order: environment tools, active placement,
    /// highlight lock and reference-text interaction each return before any state changes.
    /// </summary>
    public void ChamberSelect()
    {
        if (app == null) return;

        if (app.tb.isUsingEnvironmentTools()) return;

        if (app.drainageTool.placementType != PlacementType.None)
            return;

        if (isSetHighlight) return;


        if (textProperties != null && textProperties.IsPointerInteractingWithReference())
            return;


        if (textProperties != null)
            textProperties.BoxDeselect();

        if (app.textEditor != null) app.textEditor.CloseEditor();

        // These two are set before the dimension and mode checks, so they change even when the
        // click then returns without selecting.
        app.panScript.InteractingObj = gameObject;
        app.objectSelectManager.Selected = gameObject;


        // With the dimension tool active, a click adds this node as a dimension anchor instead of
        // selecting it.
        if (app.dimTool.isDimensionTool)
        {
            app.dimTool.AddDimension(gameObject, tag);
            return;
        }

        if (app.selectionManager.currentMode != SelectionManager.Mode.drag) return;

        // Aco points leave other selected objects alone; other nodes deselect everything else
        // first.
        if (app.menuManager != null && !gameObject.CompareTag("Aco"))
        {
            app.menuManager.DeselectObjectsExcept(gameObject);
        }
        if (app.drainageTool.placementType != PlacementType.None)
            return;

        // The node is added to the shared selection list once, then every other entry is removed,
        // leaving a single selected chamber.
        isSelected = true;
        if (!app.chambersManager.SelectedChambers.Contains(gameObject))
        {
            app.chambersManager.SelectedChambers.Add(gameObject);
        }

        app.chambersManager.RemoveOtherSelected(gameObject);

        // Makes this node the tool's current node so later tool actions act on it.
        app.drainageTool.currentNode = this;

        app.interfaceManager.ExitMenu(false);
        ShowRefs();
        // Sets isSetHighlight, which blocks further ChamberSelect calls and most hover handling
        // until SetDrainHighlight(false) runs.
        SetDrainHighlight(true);
        // Nodes with DrainStyle.None get no selection box.
        if (drainStyle != DrainStyle.None && selectedBox != null)
        {
            selectedBox.gameObject.SetActive(true);
        }
        app.chamberPropertiesManager.InitChamberProperties(this);
        app.helpText.AddHelpText(new KeyValuePair<Sprite, string>[] { new KeyValuePair<Sprite, string>(app.helpText.DeleteKey, "Delete") });
    }


    public void Deselect(bool hideRefs = true)
    {
        // Unity's overloaded equality makes this true for a destroyed component, so calls through
        // a stale reference return here.
        if (this == null) return;

        if (app.panScript.InteractingObj == gameObject)
        {
            app.panScript.InteractingObj = null;
        }
        // In editConnections mode only InteractingObj is cleared; the selection stays while
        // connections are edited.
        if (app.selectionManager.currentMode == SelectionManager.Mode.editConnections)
            return;

        // Everything below runs only for a node that is selected, so repeated calls from the pen
        // canvas and other handlers are harmless no-ops.
        if (!isSelected) return;


        if (selectedBox != null && selectedBox.gameObject.activeSelf)
        {
            selectedBox.gameObject.SetActive(false);
        }

        if (app.objectSelectManager != null && app.objectSelectManager.Selected == gameObject)
        {
            app.objectSelectManager.Selected = null;
        }

        app.drainageTool.ChamberIsSelect = false;


        app.interfaceManager.ExitMenu(false);

        app.drainageLibraryManager?.CloseLibrary();

        isSelected = false;
        ChamberHovering = false;
        app.drainageTool.NodeHovering = false;

        // An Aco point also deselects its parent AcoScript.
        if (gameObject.tag == "Aco")
        {
            var acoscript = this.gameObject.transform.parent.GetComponent<AcoScript>();
            acoscript?.Deselect();
        }


        if (hideRefs)
        {
            if (Borders != null)
                Borders.SetActive(false);

            HideRefs();
        }
        textProperties?.ResetTextFieldInteractionState();
        SetDrainHighlight(false);

        app.helpText?.ClearHelpTexts();
    }


    /// <summary>
    /// Lighter deselect used from the properties panel: it skips the mode check, menus, library and
    /// Aco parent, checks app for null, and unlike Deselect also releases drainageTool.currentNode.
    /// </summary>
    public void SilentDeselectFromProperties(bool hideRefs = true)
    {
        if (!isSelected) return;

        if (app != null && app.panScript.InteractingObj == gameObject)
        {
            app.panScript.InteractingObj = null;
        }

        if (selectedBox != null)
        {
            selectedBox.gameObject.SetActive(false);
        }

        if (app != null && app.objectSelectManager != null && app.objectSelectManager.Selected == gameObject)
        {
            app.objectSelectManager.Selected = null;
        }

        isSelected = false;
        ChamberHovering = false;

        if (app != null && app.drainageTool != null)
        {
            app.drainageTool.ChamberIsSelect = false;
            app.drainageTool.NodeHovering = false;

            if (app.drainageTool.currentNode == this)
            {
                app.drainageTool.currentNode = null;
            }
        }

        if (hideRefs)
        {
            if (Borders != null)
                Borders.SetActive(false);

            HideRefs();
        }

        SetDrainHighlight(false);
        app?.helpText?.ClearHelpTexts();
    }


    /// <summary>
    /// Sets hover state, cursor and help prompts for the active tool. InsertNode, Blind and
    /// NodeOnly placements ignore chamber hover and release currentNode; every other case claims
    /// currentNode before its own branch runs.
    /// </summary>
    public void ChamberHover()
    {
        DrainageTool drainTool = app.drainageTool;

        if (app.tb.isUsingEnvironmentTools()) return;

        // InsertNode also hides the attach buttons and resets both attach-choice flags, so no
        // earlier choice survives into that tool.
        if (drainTool.placementType == PlacementType.InsertNode)
        {
            ChamberHovering = false;
            drainTool.NodeHovering = false;

            if (drainTool.currentNode == this)
                drainTool.currentNode = null;

            HideAttachPointButtons();
            hoveringAttachChoice = false;
            attachPointChoiceActive = false;
            return;
        }

        if (drainTool.placementType == PlacementType.Blind)
        {
            ChamberHovering = false;
            drainTool.NodeHovering = false;

            if (drainTool.currentNode == this)
                drainTool.currentNode = null;
            return;
        }

        if (drainTool.placementType == PlacementType.NodeOnly)
        {
            ChamberHovering = false;
            drainTool.NodeHovering = false;

            if (drainTool.currentNode == this)
                drainTool.currentNode = null;
            return;
        }

        // The claim below is what later tool actions read to know which node the pointer is on.
        ChamberHovering = true;
        drainTool.NodeHovering = true;
        drainTool.currentNode = this;

        // COMBINE node
        if (drainTool.placementType == PlacementType.Combine)
        {

            // In Combine mode a combine node shows the connect prompts and any other node shows
            // the Add cursor; nothing else in this method runs.
            if (isCombineNode)
            {

                app.cursor.Default();
                app.helpText.active = true;
                app.helpText.AddHelpText(new[]
                        {
                        new KeyValuePair<Sprite,string>(app.helpText.LeftMouseButton,"Connect From / To"),
                        new KeyValuePair<Sprite,string>(app.helpText.EnterKey,"End Connect Pipe"),
                    });
                app.helpText.active = false;
            }
            else
            {
                app.cursor.ShowVisual(CursorManager.Mode.Add);
            }
            return;

        }



        // A highlighted (selected) node shows no hover prompts.
        if (isSetHighlight) return;

        // Dimension
        if (app.dimTool.isDimensionTool)
        {
            app.dimTool.SnapSecondBracket(transform.position);
            return;

        }

        if (drainTool.placementType != PlacementType.None)
        {

            // Connect Pipe
            if (drainTool.placementType == PlacementType.ConnectPipe)
            {
                app.cursor.Default();
                app.helpText.active = true;

                // Linear-port styles offer attach points A/B and a centre choice instead of a
                // plain From/To pick; the chamber preview is hidden while they are up.
                if (IsLinearPortsStyle())
                {
                    app.drainagePreviewHandler.ToggleChamberPreview(false);

                    app.helpText.AddHelpText(new[]
                    {
                        new KeyValuePair<Sprite,string>(app.helpText.LeftMouseButton,"Choose Attach Point"),
                        new KeyValuePair<Sprite,string>(app.helpText.Shift,"Connect inside node"),
                        new KeyValuePair<Sprite,string>(app.helpText.EnterKey,"End Connect Pipe"),
                    });

                    ShowAttachPointButtonsForPlacement();
                    // The connect bar shows this node as From when none is chosen, or as To when
                    // another node is From; hovering the From node itself leaves the bar as it is.
                    if (drainTool.connectFrom == null)
                    {
                        app.interfaceManager?.UpdateConnectPipeBar(this, null);
                    }
                    else if (drainTool.connectFrom != this)
                    {
                        app.interfaceManager?.UpdateConnectPipeBar(drainTool.connectFrom, this);
                    }

                    app.helpText.active = false;
                    return;
                }

                // Without linear ports the prompts depend on whether no From node is chosen, this
                // node is From, or another node is From.
                if (drainTool.connectFrom == null)
                {
                    app.helpText.AddHelpText(new[]
                    {
                        new KeyValuePair<Sprite,string>(app.helpText.LeftMouseButton,"Select as From"),
                        new KeyValuePair<Sprite,string>(app.helpText.Shift,"Combine On Node"),
                        new KeyValuePair<Sprite,string>(app.helpText.EnterKey,"End Connect Pipe"),
                    });
                    app.interfaceManager?.UpdateConnectPipeBar(this, null);
                }
                else if (drainTool.connectFrom == this)
                {
                    app.helpText.AddHelpText(new[]
                    {
                        new KeyValuePair<Sprite,string>(app.helpText.Shift,"Combine On Node"),
                        new KeyValuePair<Sprite,string>(app.helpText.EnterKey,"End Connect Pipe"),
                    });
                    app.interfaceManager?.UpdateConnectPipeBar(this, null);
                }
                else
                {
                    app.helpText.AddHelpText(new[]
                    {
                        new KeyValuePair<Sprite,string>(app.helpText.LeftMouseButton,"Connect To Node"),
                        new KeyValuePair<Sprite,string>(app.helpText.SpaceBar,"Flip Direction"),
                        new KeyValuePair<Sprite,string>(app.helpText.Shift,"Combine On Node"),
                        new KeyValuePair<Sprite,string>(app.helpText.EnterKey,"End Connect Pipe"),
                    });
                    app.interfaceManager?.UpdateConnectPipeBar(drainTool.connectFrom, this);
                }

                app.helpText.active = false;
                return;
            }

            // While drawing from another node, a linear-port chamber offers its attach points
            // rather than a direct attach.
            if (drainTool.previousNode != null && drainTool.previousNode != this && IsLinearPortsStyle())
            {
                if (drainTool.placementType == PlacementType.Combine)
                    return;

                app.cursor.Default();
                app.drainagePreviewHandler.ToggleChamberPreview(false);

                app.helpText.active = true;
                app.helpText.AddHelpText(new[]
                {
                    new KeyValuePair<Sprite,string>(app.helpText.LeftMouseButton,"Choose Attach Point"),
                    new KeyValuePair<Sprite,string>(app.helpText.Shift,"Combine Mode"),
                });
                app.helpText.active = false;

                // Marks the buttons as offered so ChamberHoverExit defers its cleanup instead of
                // hiding them at once.
                attachPointChoiceActive = true;
                ShowAttachPointButtonsForPlacement();
                return;
            }

            // No attach prompt when the pointer is on a node of the line being drawn or on the
            // previous node itself.
            if (drainTool.CurrentLine != null && line == drainTool.CurrentLine) return;
            if (drainTool.previousNode != null && drainTool.previousNode == this) return;
            if (drainTool.placementType == PlacementType.NodeOnly) return;

            if (drainTool.previousNode != null)
            {
                app.cursor.ShowVisual(CursorManager.Mode.Add);
            }
            app.drainagePreviewHandler.ToggleChamberPreview(false);
            app.helpText.active = true;

            // Attach is offered only when a line or previous node exists; otherwise only the
            // Combine prompt is shown.
            if (drainTool.CurrentLine != null || drainTool.previousNode != null)
            {
                app.helpText.AddHelpText(new[]
                {
                    new KeyValuePair<Sprite,string>(app.helpText.LeftMouseButton,"Attach To Chamber"),
                    new KeyValuePair<Sprite,string>(app.helpText.Shift,"Combine Mode"),
                });
                app.helpText.active = false;
                return;
            }
            else
            {
                app.helpText.AddHelpText(new[]
                {
                    new KeyValuePair<Sprite,string>(app.helpText.Shift,"Combine Mode"),
                });
            }

            app.helpText.active = false;
        }
        else
        {
            // With no placement, hover only does anything in drag mode and not while this node is
            // being dragged.
            if (app.selectionManager.currentMode != SelectionManager.Mode.drag) return;

            if (isdragging) return;

            // The selected current node prompts for Delete; any other node prompts for select/move
            // and properties.
            if (this == drainTool.currentNode && isSelected)
            {
                app.helpText.AddHelpText(new[]
                {
                    new KeyValuePair<Sprite,string>(app.helpText.DeleteKey,"Delete"),
                });
            }
            else
            {
                app.helpText.AddHelpText(new[]
                {
                    new KeyValuePair<Sprite,string>(app.helpText.LeftMouseButton,"Select / Move"),
                    new KeyValuePair<Sprite,string>(app.helpText.RightMouseButton,"Properties"),
                });
            }

            ChamberHovering = true;
            drainTool.NodeHovering = true;

            // Chamber prompts are deferred to the end of the frame and shown only if the pointer
            // is still on the node then.
            if (!isSelected && !isdragging)
            {
                StartCoroutine(InitChamberPrompts());

            }
        }
    }

    /// <summary>
    /// Undoes ChamberHover and restores the cursor and prompts of the active tool. While attach
    /// buttons are offered, the exit is deferred so moving from the chamber onto a button does not
    /// count as leaving.
    /// </summary>
    public void ChamberHoverExit()
    {

        DrainageTool drainTool = app.drainageTool;
        // InsertNode clears all hover and attach state at once, including a click in progress.
        if (drainTool.placementType == PlacementType.InsertNode)
        {
            ChamberHovering = false;
            if (drainTool.currentNode == this)
                drainTool.currentNode = null;
            drainTool.NodeHovering = false;
            hoveringAttachChoice = false;
            attachPointChoiceActive = false;
            isClickingAttachPoint = false;
            HideAttachPointButtons();
            return;
        }

        // Any pending delayed exit is restarted, so only the last exit within AttachExitDelay
        // (0.06 s) is acted on.
        if (drainTool.placementType != PlacementType.None && attachPointChoiceActive)
        {
            if (isClickingAttachPoint)
                return;

            if (chamberExitRoutine != null)
                StopCoroutine(chamberExitRoutine);

            chamberExitRoutine = StartCoroutine(DelayedLinearPortChamberExit());
            return;
        }

        // The pointer moved onto an attach button: the node keeps the hover and currentNode, and
        // the chamber preview stays hidden.
        if (hoveringAttachChoice)
        {
            if (isClickingAttachPoint)
                return;

            ChamberHovering = true;
            drainTool.NodeHovering = true;
            drainTool.currentNode = this;
            app.drainagePreviewHandler.ToggleChamberPreview(false);
            return;
        }

        // From here on the hover is released; attach buttons are hidden for every remaining case.
        ChamberHovering = false;
        drainTool.NodeHovering = false;

        HideAttachPointButtons();

        // Blind MH
        if (drainTool.placementType == PlacementType.Blind)
        {
            drainTool.NodeHovering = false;

            if (drainTool.currentNode == this)
                drainTool.currentNode = null;

            return;

        }

        // Combine mode: non-combine nodes drop the Add cursor shown on enter.
        if (drainTool.placementType == PlacementType.Combine)
        {
            if (!isCombineNode)
                app.cursor.HideVisual();
            return;

        }

        // NodeOnly restores the snapped grid cursor, the chamber preview and the tool's prompts.
        if (drainTool.placementType == PlacementType.NodeOnly)
        {
            if (drainTool.currentNode == this)
                drainTool.currentNode = null;

            drainTool.NodeHovering = false;
            ChamberHovering = false;

            HideAttachPointButtons();

            app.drainagePreviewHandler?.ResetPreviewState();
            app.drainagePreviewHandler?.ToggleChamberPreview(true);

            app.cursor.SetGridCursor(CursorManager.Mode.None, 100f, true, true, CursorManager.FollowMode.Snapped);
            drainTool.ApplyPlacementSnapMode();

            app.drainToolbar.NodeOnlyHelpPrompts();
            return;
        }


        // A highlighted node keeps its state on exit.
        if (isSetHighlight) return;

        if (app.dimTool.isDimensionTool)
        {
            app.dimTool.ClearSecondBracketSnap();
            return;

        }

        if (drainTool.placementType != PlacementType.None)
        {
            // Connect Pipe returns to the Add grid cursor and its prompts, and clears the To side
            // of the connect bar.
            if (drainTool.placementType == PlacementType.ConnectPipe)
            {
                app.cursor.SetGridCursor(CursorManager.Mode.Add, 100f, true, true, CursorManager.FollowMode.Snapped);
                app.drainToolbar.ConnectPipeHelpPrompts(drainTool.connectFrom != null, false);
                app.interfaceManager?.UpdateConnectPipeBar(drainTool.connectFrom, null);
                return;
            }
            else
            {
                app.cursor.HideVisual();

            }
            if (drainTool.placementType != PlacementType.None)
            {
                app.cursor.HideVisual();
                // Line placement shows the Add grid cursor; other placement types show a plain
                // one.
                if (drainTool.placementType == DrainPlan.PlacementType.Line)
                {                    
                    app.cursor.SetGridCursor(CursorManager.Mode.Add, 100f, true, true, CursorManager.FollowMode.Snapped);
                }
                else
                {
                    app.cursor.SetGridCursor(CursorManager.Mode.None, 100f, true, true, CursorManager.FollowMode.Snapped);
                }
            }

            if (drainTool.placementType != PlacementType.NodeOnly)
            {
            app.drainagePreviewHandler.ToggleChamberPreview(true);
            }
            // Drainage prompts are redrawn unless this node is on the line being drawn.
            if (line != drainTool.CurrentLine)
            {
                bool hasPreviousNode = drainTool.previousNode != null;
                app.drainToolbar.DrainageHelpPrompts(hasPreviousNode);
            }
        }
        else
        {
            // Attach buttons stay visible if the left button went down this frame.
            if (!Input.GetMouseButtonDown(0))
            {

                if (AttachPointA != null)
                    AttachPointA.GetComponent<Image>().enabled = false;

                if (AttachPointB != null)
                    AttachPointB.GetComponent<Image>().enabled = false;

            }

            if (app.selectionManager.currentMode != SelectionManager.Mode.drag) return;
            if (isdragging) return;

            if (!isSelected && !app.dimTool.isDimensionTool)
            {
                if (!app.penCanvas.ishovering)
                {
                    app.helpText.ClearHelpTexts();
                }
                else
                {
                    app.penCanvas.SetHelpTexts();
                }
            }

            if (drainTool.placementType == DrainPlan.PlacementType.Tank)
                if (drainStyle != DrainStyle.SepticTank && drainStyle != DrainStyle.Soakaway && drainStyle != DrainStyle.Attenuation)
                    drainTool.placementType = DrainPlan.PlacementType.None;
        }
    }

    /// <summary>
    /// Starts a drag. In editConnections mode it begins a move constrained to the area of the
    /// chamber open in the properties panel; in drag mode it begins a free move. Both paths
    /// snapshot, by code, each affected node's local position and blind-lane state, which Drop
    /// compares against.
    /// </summary>
    public void Drag()
    {
        if (app.tb.isUsingEnvironmentTools()) return;

        // An Aco's own point prepares its Aco for dragging before the placement check, so this
        // runs even when the drag is then refused.
        var acoscript = GetComponentInParent<AcoScript>();
        if (acoscript != null && acoscript.Point == this)
        {
            acoscript.PreparePointDrag();
        }



        if (app != null && app.drainageTool.placementType != PlacementType.None)
            return;

        // After this block the drag-mode check below returns, because the mode is editConnections.
        if (app.selectionManager.currentMode == SelectionManager.Mode.editConnections)
        {
            ClearOverlays();

            ReferenceInputField.placeholder.gameObject.SetActive(false);
            ILInputField.placeholder.gameObject.SetActive(false);
            isdragging = true;
            // Aco points do not collect contained nodes; other chambers gather their combine nodes
            // so they move with them.
            if (gameObject.tag != "Aco")
            {
                GetAllDotsWithin();
            }
            affectedChambers = GetAffectedChambers(this);


            initialPositions.Clear();
            initialBlindLogicalPositions.Clear();
            initiallyUsedBlindLogicalPosition.Clear();

            foreach (var c in affectedChambers)
            {
                // Nodes without a code get no snapshot, so Drop later skips them with a warning.
                if (c == null || string.IsNullOrWhiteSpace(c.code)) continue;
                initialPositions[c.code] = c.transform.localPosition;

                // Only blind nodes with a lane and a core line code count as using the logical
                // position.
                bool usedBlind = c.ChamberBlind && c.blindTargetLane >= 0 && !string.IsNullOrEmpty(c.blindTargetCoreLineCode);
                initiallyUsedBlindLogicalPosition[c.code] = usedBlind;
                initialBlindLogicalPositions[c.code] = c.blindLogicalPosition;
            }

            HideAllLineControllersForAffectedChambers();



            app.panScript.InteractingObj = gameObject;
            BeginEditConnectionDrag();


        }

        // Free move, only in drag mode.
        if (app.selectionManager.currentMode != SelectionManager.Mode.drag) return;

        app.cursor.SetGridCursor(CursorManager.Mode.None, 100f, true, true, CursorManager.FollowMode.Snapped);
        isdragging = true;
        if (gameObject.tag != "Aco")
        {
            GetAllDotsWithin();
        }
        affectedChambers = GetAffectedChambers(this);


        initialPositions.Clear();
        initialBlindLogicalPositions.Clear();
        initiallyUsedBlindLogicalPosition.Clear();

        foreach (var c in affectedChambers)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.code)) continue;
            initialPositions[c.code] = c.transform.localPosition;

            bool usedBlind = c.ChamberBlind && c.blindTargetLane >= 0 && !string.IsNullOrEmpty(c.blindTargetCoreLineCode);
            initiallyUsedBlindLogicalPosition[c.code] = usedBlind;
            initialBlindLogicalPositions[c.code] = c.blindLogicalPosition;
        }

        // Deselect runs after isdragging is set, so from the next frame Update only drives the
        // drag while the selection box, refs and prompts stay hidden.
        app.panScript.InteractingObj = gameObject;
        HideRefs();
        app.drainageTool.ChamberMoving = true;
        Deselect(true);
        ClearOverlays();
        app.drainageTool?.ApplyPlacementSnapMode();
        if (app.textEditor != null)
            app.textEditor.CloseEditor();
        app.helpText.ClearHelpTexts();
    }


    /// <summary>
    /// Ends a drag started by Drag; does nothing when no drag is active or a placement tool is
    /// running. It restores the button colour, carries contained nodes one last time, rebuilds
    /// every line of the affected set, and records one Move action for the nodes whose local
    /// position changed.
    /// </summary>
    public void Drop()
    {

        if (!isdragging)
            return;

        if (app != null && app.drainageTool.placementType != PlacementType.None)
            return;

        isdragging = false;

        // Edit-area state is cleared only in editConnections mode, where BeginEditConnectionDrag
        // set it.
        if (app.selectionManager.currentMode == SelectionManager.Mode.editConnections)
        {
            isEditingConnectionDrag = false;
            targetChamberArea = null;
        }
        app.drainageTool.ChamberMoving = false;
        app.cursor.Default();

        if (app.panScript.InteractingObj == gameObject)
        {
            app.panScript.InteractingObj = null;
        }

        // Visible chambers get their style colour back as the normal button colour; blind, bend,
        // None-style and Aco nodes are left alone.
        if (!ChamberBlind && !isBend && drainStyle != DrainStyle.None && gameObject.tag != "Aco" && chamberButton != null)
        {
            var cb = chamberButton.colors;
            cb.normalColor = chamberColor;
            chamberButton.colors = cb;
        }

        // Overlays are rebuilt after a 0.1 s delay, once the lines below have been rebuilt.
        StartCoroutine(UpdateOverlays());

        // Deactivate input focus
        ReferenceInputField.DeactivateInputField();

        // Hide borders
        Borders.SetActive(false);

        // Close the text editor
        if (app.textEditor != null)
            app.textEditor.CloseEditor();

        app.drainageTool?.ApplyPlacementSnapMode();
        // Update child components
        MoveChambersWithin(true);


        // Each line shared by several moved nodes is rebuilt once.
        RebuildAllLineControllersForAffectedChambers();


        // Every list in the payload gets exactly one entry per moved node, so index i refers to
        // the same node in all of them.
        if (ActionManager.Instance != null && affectedChambers != null)
        {
            var payload = new MultiMovePayload();

            foreach (var chamber in affectedChambers)
            {
                if (chamber == null)
                    continue;

                if (string.IsNullOrWhiteSpace(chamber.code))
                {
                    Debug.LogWarning("[Move Record] Skipped chamber with missing code: " + chamber.name);
                    continue;
                }

                // A node added to the set without a snapshot is skipped rather than recorded with
                // a wrong start position.
                if (!initialPositions.TryGetValue(chamber.code, out Vector3 initialPos))
                {
                    Debug.LogWarning("[Move Record] Missing initial position for chamber code: " + chamber.code);
                    continue;
                }



                Vector3 finalPos = chamber.transform.localPosition;

                // Unmoved nodes are left out; when none moved, no action is recorded and the
                // unsaved flag is not touched.
                if (initialPos != finalPos)
                {
                    payload.objectCodes.Add(chamber.code);


                    payload.prevPositions.Add(initialPos);
                    payload.newPositions.Add(finalPos);

                    // Blind logical-position/controller association
                    bool usedBlind =
                        initiallyUsedBlindLogicalPosition.TryGetValue(chamber.code, out bool usedBefore) && usedBefore;

                    // The blind flag comes from the snapshot taken in Drag, not from the node's
                    // state now.
                    payload.usesBlindLogicalPosition.Add(usedBlind);

                    // Nodes without a snapshot of their logical position record zero.
                    payload.prevBlindLogicalPositions.Add(
                        initialBlindLogicalPositions.TryGetValue(chamber.code, out Vector3 oldLogical)
                            ? oldLogical
                            : Vector3.zero
                    );

                    // The new logical position is stored only for nodes that used it before the
                    // drag; others record zero.
                    payload.newBlindLogicalPositions.Add(
                        usedBlind ? chamber.blindLogicalPosition : Vector3.zero
                    );
                }
            }

            if (payload.objectCodes.Count > 0)
            {
                ActionManager.Instance.AddAction("Move Chamber(s)", ActionManager.ActionType.Move, JsonUtility.ToJson(payload), "Chamber", null);

                if (app?.saveManager != null)
                {
                    app.saveManager.hasUnsavedChanges = true;
                }
            }
        }

        // Clears the drag state so the next Drag starts from fresh snapshots.
        affectedChambers = null;
        initialPositions.Clear();
        initialBlindLogicalPositions.Clear();
        initiallyUsedBlindLogicalPosition.Clear();
    }

    /// <summary>
    /// Returns the root, every blind node reached from it along lines, and each contained combine
    /// node together with its own blind neighbours and contained nodes.
    /// </summary>
    private HashSet<ChamberProperties> GetAffectedChambers(ChamberProperties root)
    {
        HashSet<ChamberProperties> set = new HashSet<ChamberProperties>();
        CollectAffectedChambers(root, set);
        CollectContainedChambers(root, set);
        return set;
    }

    /// <summary>
    /// Recurses through ChambersWithinData; the shared set stops a node from being processed twice.
    /// </summary>
    private void CollectContainedChambers(ChamberProperties root, HashSet<ChamberProperties> set)
    {
        if (root.ChambersWithinData == null) return;

        foreach (var data in root.ChambersWithinData)
        {
            if (data.chamberObject == null) continue;
            ChamberProperties child = data.chamberObject.GetComponent<ChamberProperties>();
            if (child == null) continue;

            CollectAffectedChambers(child, set);
            CollectContainedChambers(child, set);
        }
    }

    /// <summary>
    /// Depth-first walk along each line through directly adjacent blind nodes only. Example: dots
    /// [M1, B1, this, B2, M2] with B1 and B2 blind collect this, B1 and B2, but not M1 or M2; a
    /// non-blind neighbour ends the walk even if blind nodes lie beyond it.
    /// </summary>
    private void CollectAffectedChambers(ChamberProperties dot, HashSet<ChamberProperties> set)
    {
        if (set.Contains(dot)) return;
        set.Add(dot);

        foreach (var controller in dot.LineControllers)
        {
            if (controller == null) continue;

            // Lines that list this node in LineControllers but not in their dots are skipped.
            int dotIndex = controller.dots.IndexOf(dot);
            if (dotIndex == -1) continue;

            // i takes the values -1 and 1, the neighbours before and after the node.
            for (int i = -1; i <= 1; i += 2)
            {
                int neighborIndex = dotIndex + i;
                if (neighborIndex >= 0 && neighborIndex < controller.dots.Count)
                {
                    ChamberProperties neighbor = controller.dots[neighborIndex];
                    if (neighbor != null && neighbor.ChamberBlind)
                    {
                        CollectAffectedChambers(neighbor, set);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The target area is the chamber currently open in the properties panel, which need not be
    /// this node. For an Aco it is the Aco's PointArea rect or, without one, the Aco rect;
    /// otherwise that chamber's own rect.
    /// </summary>
    private void BeginEditConnectionDrag()
    {
        if (app.chamberPropertiesManager.CurrentChamber == null)
        {
            Debug.LogWarning("[ChamberProperties] No active Chamber set!");
            return;
        }

        targetChamberArea = app.chamberPropertiesManager.CurrentChamber;

        RectTransform areaRect = null;
        AcoScript acoScript = targetChamberArea != null ? targetChamberArea.GetComponentInParent<AcoScript>() : null;

        if (acoScript != null)
        {
            if (acoScript.PointArea != null)
                areaRect = acoScript.PointArea.GetComponent<RectTransform>();
            else
                areaRect = acoScript.GetComponent<RectTransform>();
        }
        else if (targetChamberArea != null)
        {
            areaRect = targetChamberArea.GetComponent<RectTransform>();
        }

        if (areaRect == null)
        {
            Debug.LogWarning("[ChamberProperties] Target edit area has no RectTransform!");
            return;
        }

        Vector2 mouseLocal;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(areaRect, Input.mousePosition, GetEventCamera(areaRect), out mouseLocal);

        // Both points are in the area's local space, so the offset stays valid if the area is
        // scaled or rotated.
        Vector2 chamberLocal = areaRect.InverseTransformPoint(transform.position);
        editOffsetLocal = chamberLocal - mouseLocal;
        editAreaRect = areaRect;
        isEditingConnectionDrag = true;
    }

    /// <summary>
    /// Shows the reference label and makes both fields editable. The reference placeholder shows
    /// only while its text is blank, the IL placeholder never; the label is repositioned only when
    /// the reference is blank.
    /// </summary>
    public void ShowRefs()
    {
        if (ReferenceInputField == null ||
      ILInputField == null ||
      ReferenceText == null)
            return;

        bool refEmpty = string.IsNullOrWhiteSpace(ReferenceInputField.text);

        if (ReferenceInputField.placeholder != null)
            ReferenceInputField.placeholder.gameObject.SetActive(refEmpty);

        if (ILInputField.placeholder != null)
            ILInputField.placeholder.gameObject.SetActive(false);

        ReferenceText.SetActive(true);

        ReferenceInputField.interactable = true;
        ILInputField.interactable = true;

        if (refEmpty)
            AdjustReferenceInputFieldPosition();

        Borders?.SetActive(true);
    }



    /// <summary>
    /// Hides placeholders, drops focus and lets textProperties collapse empty fields. The fields
    /// stay interactable, and the label stays visible if either field holds text.
    /// </summary>
    public void HideRefs()
    {
        if (ReferenceInputField == null || ILInputField == null)
            return;

        bool refEmpty = string.IsNullOrWhiteSpace(ReferenceInputField.text);
        bool ilEmpty = string.IsNullOrWhiteSpace(ILInputField.text);

        if (ReferenceInputField.placeholder != null)
            ReferenceInputField.placeholder.gameObject.SetActive(false);

        if (ILInputField.placeholder != null)
            ILInputField.placeholder.gameObject.SetActive(false);

        if (ReferenceInputField.isFocused)
            ReferenceInputField.DeactivateInputField(false);

        if (ILInputField.isFocused)
            ILInputField.DeactivateInputField(false);

        if (textProperties != null)
            textProperties.ClearFieldIntentAndCollapseIfEmpty();

        ReferenceInputField.interactable = true;
        ILInputField.interactable = true;

        if (refEmpty && ilEmpty)
        {
            if (ReferenceText != null)
                ReferenceText.SetActive(false);
        }
        else
        {
            if (ReferenceText != null)
                ReferenceText.SetActive(true);
        }
    }

    /// <summary>
    /// Clears selection visuals before a branch is started from this node; refs and borders are
    /// hidden only when both text fields are blank.
    /// </summary>
    public void PrepareForBranchStart()
    {
        // visuals off
        if (selectedBox != null)
            selectedBox.gameObject.SetActive(false);

        bool hasRef = ReferenceInputField != null && !string.IsNullOrWhiteSpace(ReferenceInputField.text);
        bool hasIL = ILInputField != null && !string.IsNullOrWhiteSpace(ILInputField.text);

        if (!hasRef && !hasIL)
        {
            HideRefs();
            if (Borders != null)
                Borders.SetActive(false);
        }


        SetDrainHighlight(false);

        // lingering UI states cleanup
        if (app != null)
        {
            app.interfaceManager?.ExitMenu(false);

            app.helpText?.ClearHelpTexts();

            if (app.textEditor != null)
                app.textEditor.CloseEditor();
        }
    }


    /// <summary>
    /// Places the reference label centred above the chamber's on-screen bounding box. Aco nodes go
    /// to PositionAcoReference measured on the Aco rect. Otherwise the four world corners are
    /// projected to screen, the top edge plus a pixel gap gives the target, and that point is
    /// converted back to world in the label's parent rect.
    /// </summary>
    private void AdjustReferenceInputFieldPosition()
    {
        if (ReferenceText == null) return;

        RectTransform refRect = ReferenceText.GetComponent<RectTransform>();
        RectTransform chamberRect = GetComponent<RectTransform>();

        AcoScript acoScript = GetComponentInParent<AcoScript>();

        if (acoScript != null)
        {
            RectTransform acoRect = acoScript.GetComponent<RectTransform>();

            if (acoRect != null)
            {
                chamberRect = acoRect;
            }
        }


        if (acoScript != null && chamberRect != null)
        {
            PositionAcoReference(refRect, chamberRect);
            return;
        }



        if (refRect == null || chamberRect == null) return;

        Camera cam = GetEventCamera(refRect);
        Vector3[] corners = new Vector3[4];
        // Projecting all four corners keeps the box correct for rotated chambers, where the top
        // edge is not one corner.
        chamberRect.GetWorldCorners(corners);

        Vector2[] screenCorners = new Vector2[4];

        for (int i = 0; i < corners.Length; i++)
        {
            screenCorners[i] = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
        }

        float minX = screenCorners[0].x;
        float maxX = screenCorners[0].x;
        float minY = screenCorners[0].y;
        float maxY = screenCorners[0].y;

        for (int i = 1; i < screenCorners.Length; i++)
        {
            Vector2 sc = screenCorners[i];

            if (sc.x < minX) minX = sc.x;
            if (sc.x > maxX) maxX = sc.x;
            if (sc.y < minY) minY = sc.y;
            if (sc.y > maxY) maxY = sc.y;
        }


        float centerX = (minX + maxX) * 0.5f;

        // On this path the node has no AcoScript, so only the Channel style sets this.
        bool onChannelOrAco =
            drainStyle == DrainStyle.Channel ||
            GetComponentInParent<AcoScript>() != null;

        bool compact =
            drainStyle == DrainStyle.None ||
            drainStyle == DrainStyle.Point ||
            isBend ||
            ChamberBlind ||
            onChannelOrAco;

        // Gap in world units: 10 for channels, 2.5 for None, Point, bend or blind nodes, 5 for
        // other chambers.
        float worldGap =
            onChannelOrAco ? 10f :
            compact ? 2.5f :
            5f;

        // Converting at the node's position makes the gap follow the current zoom.
        float gapPixels = WorldDistanceToScreenPixels(worldGap, cam);

        Vector2 screenTargetTopCenter = new Vector2(centerX, maxY + gapPixels);
        RectTransform refParentRect = refRect.parent as RectTransform;
        if (refParentRect == null) return;

        // The label stays where it was if the screen point cannot be mapped onto its parent's
        // plane.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
            refParentRect,
            screenTargetTopCenter,
            cam,
            out Vector3 worldPos))
        {
            refRect.position = worldPos;
            textProperties?.UpdateReferenceLeader();
        }
    }

    /// <summary>
    /// Puts the label 4 world units above the top-centre of the Aco rect along the Aco's rotated up
    /// axis, keeps the label's own z and resets its rotation.
    /// </summary>
    private void PositionAcoReference(RectTransform referenceTextRect, RectTransform acoRect)
    {
        if (referenceTextRect == null || acoRect == null)
            return;

        // Use the ACO's own rect as the anchor.
        Vector3 localTop = new Vector3(
            acoRect.rect.center.x,
            acoRect.rect.yMax,
            0f
        );

        Vector3 acoTopWorld = acoRect.TransformPoint(localTop);

        // Move outward along the ACO/canvas component's own up direction.
        Vector3 outwardDir = acoRect.TransformDirection(Vector3.up).normalized;

        const float gap = 4f;

        Vector3 refWorld = acoTopWorld + outwardDir * gap;
        refWorld.z = referenceTextRect.position.z;

        referenceTextRect.position = refWorld;
        referenceTextRect.rotation = Quaternion.identity;
        textProperties?.UpdateReferenceLeader();
    }
    /// <summary>
    /// Projects this node's position and a point worldDistance above it and returns the vertical
    /// screen distance. Falls back to Camera.main and then to the input value when no camera
    /// exists.
    /// </summary>
    private float WorldDistanceToScreenPixels(float worldDistance, Camera cam)
    {
        if (cam == null)
            cam = Camera.main;

        if (cam == null)
            return worldDistance;

        Vector3 worldPoint = transform.position;
        Vector3 worldPointUp = worldPoint + (Vector3.up * worldDistance);

        float screenYBase = cam.WorldToScreenPoint(worldPoint).y;
        float screenYUp = cam.WorldToScreenPoint(worldPointUp).y;

        return Mathf.Abs(screenYUp - screenYBase);
    }

    /// <summary>
    /// Rotates the node, or its Aco root, about z while putting the reference label back at its
    /// previous world position and rotation, so the label does not swing around with the node.
    /// </summary>
    public void SetRotationPreserveReference(float newAngle)
    {
       
        Transform root = transform;

        var acoScript = GetComponentInParent<AcoScript>();
        if (acoScript != null)
        {
            root = acoScript.transform;
        }

        if (ReferenceText == null)
        {

            root.rotation = Quaternion.Euler(0f, 0f, newAngle);

            if (chamberButton != null)
            {
                chamberButton.interactable = true;
                chamberButton.targetGraphic = VisualGraphic;
            }

            return;
        }

        var refTransform = ReferenceText.transform;


        // The label is a child of the rotated root, so its world pose is saved before rotating and
        // written back after.
        Vector3 oldPos = refTransform.position;
        Quaternion oldRot = refTransform.rotation;


        root.rotation = Quaternion.Euler(0f, 0f, newAngle);


        refTransform.position = oldPos;
        refTransform.rotation = oldRot;


        if (chamberButton != null)
        {
            chamberButton.interactable = true;
            chamberButton.targetGraphic = VisualGraphic;
        }


        NotifyConnectedLineGeometry();

    }



    /// <summary>
    /// Alpha is dropped; the result is '#' followed by six hex digits, the format the matching
    /// setter accepts.
    /// </summary>
    public string GetRefColourAsHex()
    {
        string hex = ColorUtility.ToHtmlStringRGB(ReferenceInputField.textComponent.color);

        return "#" + hex;
    }

    public string GetILColourAsHex()
    {
        string hex = ColorUtility.ToHtmlStringRGB(ILInputField.textComponent.color);

        return "#" + hex;
    }

    /// <summary>
    /// Strings that TryParseHtmlString cannot read leave the colour unchanged.
    /// </summary>
    public void SetRefColourFromHex(string hexcode)
    {
        // Convert the hex code to a Unity Color

        if (ColorUtility.TryParseHtmlString(hexcode, out Color color))
        {
            // Assign the color to the text component
            ReferenceInputField.textComponent.color = color;
        }
    }

    public void SetILColourFromHex(string hexcode)
    {
        // Convert the hex code to a Unity Color

        if (ColorUtility.TryParseHtmlString(hexcode, out Color color))
        {
            // Assign the color to the text component
            ILInputField.textComponent.color = color;
        }
    }

    /// <summary>
    /// The six checks below test one flag each, so combined styles such as bold italic report true
    /// for both.
    /// </summary>
    public bool IsRefBold()
    {
        return ReferenceInputField.textComponent.fontStyle.HasFlag(FontStyles.Bold);
    }
    public bool IsILBold()
    {
        return ILInputField.textComponent.fontStyle.HasFlag(FontStyles.Bold);
    }

    public bool IsRefItalic()
    {
        return ReferenceInputField.textComponent.fontStyle.HasFlag(FontStyles.Italic);
    }

    public bool IsILItalic()
    {
        return ILInputField.textComponent.fontStyle.HasFlag(FontStyles.Italic);
    }

    public bool IsRefUnderline()
    {
        return ReferenceInputField.textComponent.fontStyle.HasFlag(FontStyles.Underline);
    }
    public bool IsILUnderline()
    {
        return ILInputField.textComponent.fontStyle.HasFlag(FontStyles.Underline);
    }

    /// <summary>
    /// The highlight counts as on only when TextSelected has an Image component that is enabled.
    /// </summary>
    public bool isHighlight()
    {

        if (TextSelected == null) return false;

        Image img = TextSelected.GetComponent<Image>();
        return img != null && img.enabled;
    }

    /// <summary>
    /// Reads the RGB of the TextSelected image; its opacity comes from GetHighlightColOpacity.
    /// </summary>
    public string GethighlightColAsHex()
    {
        string hex = ColorUtility.ToHtmlStringRGB(TextSelected.gameObject.GetComponent<Image>().color);
        return "#" + hex;
    }

    public float GetHighlightColOpacity()
    {

        return TextSelected.gameObject.GetComponent<Image>().color.a;
    }

    public void SetHighlightColFromHex(string hexColor)
    {
        if (TextSelected == null) return;

        Image img = TextSelected.GetComponent<Image>();
        if (img == null) return;


        // A valid colour also activates and enables the highlight; an invalid one only logs an
        // error.
        if (ColorUtility.TryParseHtmlString(hexColor, out Color color))
        {
            TextSelected.SetActive(true);
            img.enabled = true;
            img.color = color;
        }
        else
        {
            Debug.LogError("Failed to parse hex color: " + hexColor);
        }
    }

    /// <summary>
    /// Applies a style config: picks outline or image rendering, sets shape and thickness or
    /// sprite, then style, scale mode, colour, size and node offset, and finally notifies the
    /// lines. A null config is replaced by a transparent 400 x 400 mm None-style, fixed-scale
    /// config.
    /// </summary>
    public void SetChamberStyle(DrainConfig config, bool isAco = false)
    {
        // Resolved here too in case app is not set yet when the style is applied.
        if (app == null) app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();

        if (config == null)
        {
            // 創建虛擬 config。
            // 戴上新帽子 (傳入 DrainConfig)，但保留舊衣服邏輯 (設定為 None 並強制給好線號)
            config = new DrainConfig
            {
                drainStyle = DrainStyle.None,
                // 如果目前是 Unknown，就強制轉成 Stormwater，確保切換出去後有線號
                sewerType = (sewerType == SewerType.Unknown) ? SewerType.Stormwater : sewerType,
                styleColor = new Color(0, 0, 0, 0),
                styleSizeMM = new Vector2(400, 400),
                scaleMode = DrainPlan.ScaleMode.Fixed
            };
            // The node adopts the fallback config's sewer type so both agree.
            sewerType = config.sewerType;
        }

        if (StyleUsesShapeRenderer(config.drainStyle))
        {
            SwitchRenderer(ChamberProperties.RendererMode.Outline);

            if (shapeRenderer != null)
            {
                shapeRenderer.OutlineShape = GetShapeForStyle(config.drainStyle);
                shapeRenderer.OutlineThickness = CalculateOutlineThickness(config.styleSizeMM, config.drainStyle);
            }
        }
        else
        {
            SwitchRenderer(ChamberProperties.RendererMode.Image);

            // Aco points keep their sprite; other image-rendered nodes get the style's sprite from
            // chamberStyleManager.
            if (ChamberImage != null && !isAco)
            {
                ChamberImage.sprite = app.chamberStyleManager.GetSpriteForStyle(config.drainStyle);
            }
        }

        // Style and scale mode are stored after the renderer switch and before the size is
        // applied.
        drainStyle = config.drainStyle;
        scaleMode = config.scaleMode;

        SetChamberColor(config.styleColor, config.styleColor.a);

        ApplyChamberSize(config.styleSizeMM);
        ApplyConfiguredNodePosition(config);
        NotifyConnectedLineGeometry();
    }


    /// <summary>
    /// Moves the connection node marker to the config's custom offset, or to the chamber centre
    /// when none is set, then hides it.
    /// </summary>
    private void ApplyConfiguredNodePosition(DrainConfig config)
    {
        if (config == null || node == null)
            return;

        RectTransform rt = node.GetComponent<RectTransform>();
        if (rt == null)
            return;

        Vector2 localPosition =
            config.useCustomNodePosition
                ? config.nodeLocalPosition
                : Vector2.zero;

        // Both localPosition and anchoredPosition are written so the marker lands in the same
        // place whatever its anchors are.
        rt.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
        rt.anchoredPosition = localPosition;

        // Keep the node hidden until it is needed for connection display.
        node.enabled = false;
    }

    #region Size Settings
    /// <summary>
    /// Converts millimetres to canvas units and divides by the local x scale, so the size after
    /// scaling matches the real size. Example: 400 mm at scale 1 gives 0.4 x 14.4 = 5.76 units; at
    /// scale 2 the sizeDelta is 2.88.
    /// </summary>
    void ApplyNormalChamberSize(Vector2 sizeMM)
    {
        RectTransform rectTransform = GetComponent<RectTransform>();
        if (rectTransform == null)
        {
            return;
        }
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        // Only the x scale is read, so the conversion assumes uniform scaling.
        float currentScale = rectTransform.localScale.x;
        
        float desiredWidthGameUnits = (sizeMM.x / 1000f) * UnitsPerMeter / currentScale;
        float desiredHeightGameUnits = (sizeMM.y / 1000f) * UnitsPerMeter / currentScale;

        rectTransform.sizeDelta = new Vector2(desiredWidthGameUnits, desiredHeightGameUnits);

        // Ensure it doesn't stay cropped by a previous Aspect setting
        if (ChamberImage != null)
        {
            ChamberImage.preserveAspect = false;
        }
    }

    /// <summary>
    /// Stores the size in millimetres, then sizes either the Aco root or this rect, and notifies
    /// the lines.
    /// </summary>
    public void ApplyChamberSize(Vector2 sizeMM)
    {

        chamberSize = sizeMM;

        if (IsAco)
        {
            ApplyAcoSize(sizeMM);
        }
        else
        {
            ApplyNormalChamberSize(sizeMM);
        }
        NotifyConnectedLineGeometry();
    }

    /// <summary>
    /// The Aco root is sized without dividing by scale. Example: 2000 x 100 mm gives 28.8 x 1.44
    /// units.
    /// </summary>
    void ApplyAcoSize(Vector2 sizeMM)
    {
        RectTransform acoRect = GetAcoRootRect();
        if (acoRect == null) return;

        float desiredWidth = (sizeMM.x / 1000f) * UnitsPerMeter;
        float desiredHeight = (sizeMM.y / 1000f) * UnitsPerMeter;

        acoRect.sizeDelta = new Vector2(desiredWidth, desiredHeight);
    }

    /// <summary>
    /// Reads chamberSize back from the rect after an outside resize, from the Aco root for Aco
    /// points.
    /// </summary>
    public void SyncChamberSizeFromRect()
    {
        if (IsAco)
        {
            SyncFromAcoRoot();
            return;
        }

        SyncFromNormalChamber();
    }

    void SyncFromAcoRoot()
    {
        RectTransform acoRect = GetAcoRootRect();
        if (acoRect == null) return;


        // Inverse of ApplyAcoSize. Example: a sizeDelta width of 28.8 gives 28.8 / 14.4 x 1000 =
        // 2000 mm.
        float widthMM = (acoRect.sizeDelta.x / UnitsPerMeter) * 1000f;
        float heightMM = (acoRect.sizeDelta.y / UnitsPerMeter) * 1000f;

        chamberSize = new Vector2(widthMM, heightMM);
    }

    /// <summary>
    /// The reverse of ApplyNormalChamberSize, by the same local scale (the drawing's zoom stays out).
    /// </summary>
    void SyncFromNormalChamber()
    {
        RectTransform rect = GetComponent<RectTransform>();
        if (rect == null) return;

        float scale = rect.localScale.x;
        // Example: sizeDelta 2.88 at scale 2 gives 2.88 x 2 / 14.4 x 1000 = 400 mm, the value
        // ApplyNormalChamberSize started from.
        float widthMM = (rect.sizeDelta.x * scale / UnitsPerMeter) * 1000f;
        float heightMM = (rect.sizeDelta.y * scale / UnitsPerMeter) * 1000f;

        chamberSize = new Vector2(widthMM, heightMM);
    }


    #endregion



    /// <summary>
    /// Aco points are never highlighted and their isSetHighlight is left unchanged. On highlight
    /// every button state takes the selected colour; on unhighlight the normal and disabled colours
    /// go back to the style colour and hover, press and selected keep the selected colour.
    /// </summary>
    public void SetDrainHighlight(bool highlight)
    {
        if (this.gameObject.CompareTag("Aco")) return;

        // The lock flag is set even when there is no button to recolour.
        isSetHighlight = highlight;

        if (chamberButton == null) return;


        var cb = chamberButton.colors;


        if (highlight)
        {
            cb.normalColor = ChamberSelectedColor;
            cb.highlightedColor = ChamberSelectedColor;
            cb.pressedColor = ChamberSelectedColor;
            cb.selectedColor = ChamberSelectedColor;
            cb.disabledColor = ChamberSelectedColor;
        }
        else
        {

            Color resolvedColor;
            // Blind, bend and None-style nodes rest fully transparent.
            if (ChamberBlind || isBend || drainStyle == DrainStyle.None)
            {
                resolvedColor = new Color(0f, 0f, 0f, 0f);
            }
            else
            {
                resolvedColor = chamberColor;
            }

            // Restore style/default color
            cb.normalColor = resolvedColor;
            cb.highlightedColor = ChamberSelectedColor;
            cb.pressedColor = ChamberSelectedColor;
            cb.selectedColor = ChamberSelectedColor;
            cb.disabledColor = resolvedColor;
        }

        chamberButton.colors = cb;
    }



    /// <summary>
    /// Collapses a pass-through manhole by joining its two pipe runs into one. Both runs must end
    /// at this node, and both must share the same run container. On success lineA (the line that
    /// ends at this node, where one does) is kept and holds the merged dots, lineB is destroyed,
    /// and this node ends up with no lines. Returns false without changing anything when any check
    /// fails.
    /// </summary>
    private bool TryDeletePassThroughNodeByMergingLines()
    {

        //Combined nodes and blind nodes cannot be branches
        if (ChamberBlind || isCombineNode)
            return false;

        // Both checks are needed before the LINQ below: blind and combine nodes cannot be merged
        // through, and a null list has no lines.
        if (LineControllers == null)
            return false;


        //Work on straight
        var usableLines = LineControllers
            .Where(l => l != null && !l.blindline && l.dots != null && l.dots.Contains(this))
            .Distinct()
            .ToList();

        
        // Exactly two non-blind lines must pass through this node; a node on one line or a
        // junction of three falls through to the line-removal path in DeleteChamber.
        if (usableLines.Count != 2)
            return false;
       
        // Which line is A is decided by list order here; the swap below may exchange them.
        lineController lineA = usableLines[0];
        lineController lineB = usableLines[1];
        
        //Mixed MH / blind MH topology should not be collapsed this way
        if (ContainsNonAuthoritativeTopology(lineA) || ContainsNonAuthoritativeTopology(lineB))
        {
            return false;
        }


        //Blue line cannot be broken apart
        if (lineA.transform.parent != lineB.transform.parent)
            return false;

        // Both indexes must be line ends; a node in the middle of a line makes the merge return
        // false.
        int indexA = lineA.dots.IndexOf(this);
        int indexB = lineB.dots.IndexOf(this);

        
        if (!IsEndpointIndex(lineA, indexA) || !IsEndpointIndex(lineB, indexB))
            return false;

        // The line that ends at this node goes first, so the merged pipe keeps the flow of both.
        if (indexA == 0 && indexB != 0)
        {
            (lineA, lineB) = (lineB, lineA);
            (indexA, indexB) = (indexB, indexA);
        }

        // Example: lineA [P, Q, this] and lineB [this, R, S] merge to [P, Q, R, S]; so do lineA
        // [this, Q, P] with lineB [this, R, S], and lineA [P, Q, this] with lineB [S, R, this].
        List<ChamberProperties> mergedDots = new List<ChamberProperties>();
       
        AddLineSideEndingAtDeletedNode(mergedDots, lineA, indexA);
        AddLineSideStartingAfterDeletedNode(mergedDots, lineB, indexB);

        // Fewer than two dots cannot form a line, as when both lines join this node to the same
        // neighbour: [P, this] and [this, P] leave only P.
        if (mergedDots.Count < 2)
            return false;

        if (mergedDots.Any(d => d == null))
            return false;

        // Saved before lineB is unparented below, for the empty-container check at the end.
        Transform originalRunParent = lineB.transform.parent;

        //Same blue line is used to respect the original run -> we "gut" lineB and reuse lineA
        foreach (var dot in lineA.dots.ToList())
        {
            // All old memberships are removed before reassigning, so every dot ends up listing
            // only lineA and no dot keeps a reference to lineB.
            if (dot == null) continue;
            dot.LineControllers.Remove(lineA);
        }

        foreach (var dot in lineB.dots.ToList())
        {
            if (dot == null) continue;
            dot.LineControllers.Remove(lineB);

            if (dot.line == lineB)
                dot.line = null;
        }

        // Assigned only after all checks have passed, so a false return leaves both lines
        // untouched.
        lineA.dots = mergedDots;

        foreach (var dot in mergedDots)
        {
            if (dot == null) continue;

            if (!dot.LineControllers.Contains(lineA))
                dot.LineControllers.Add(lineA);

            // Each dot re-picks its primary line now that lineB is gone.
            dot.SetPrimaryLine();
        }
        // Points and arrows are rebuilt at once so the merged line draws along its new dots.
        RebuildLineFromDots(lineA);

        if (lineA.AddOverlaysScript != null)
        {
            lineA.AddOverlaysScript.UpdateLineOverlays();
            lineA.AddOverlaysScript.SetOverlaysActive(true);
        }

        if (lineA.arrowlinerenderer != null)
        {
            lineA.arrowlinerenderer.ClearArrows();
            lineA.arrowlinerenderer.UpdateArrows();
            lineA.arrowlinerenderer.gameObject.SetActive(true);
        }

        // deleted node removal
        LineControllers.Clear();
        line = null;

        // Destroy takes effect at the end of the frame, so the line is unparented first to keep
        // the child search below from still finding it.
        lineB.transform.SetParent(null, false);
        Destroy(lineB.gameObject);

        // empty blue line container clean up
        if (originalRunParent != null)
        {
            var remainingLines = originalRunParent.GetComponentsInChildren<lineController>();
            if (remainingLines.Length == 0)
            {
                Destroy(originalRunParent.gameObject);
            }
        }

        return true;
    }

    /// <summary>
    /// True when any other dot on the line is blind or a bend; such lines are not merged through.
    /// </summary>
    private bool ContainsNonAuthoritativeTopology(lineController line)
    {
        if (line == null || line.dots == null)
            return false;


        for (int i = 0; i < line.dots.Count; i++)
        {
            ChamberProperties dot = line.dots[i];
            if (dot == null || dot == this) continue;

            if (dot.ChamberBlind || dot.isBend)
                return true;
        }

        return false;
    }






    /// <summary>
    /// An endpoint is index 0 or the last index; for a one-dot line both are 0.
    /// </summary>
    private bool IsEndpointIndex(lineController line, int index)
    {
        return line != null && line.dots != null && line.dots.Count > 0 && (index == 0 || index == line.dots.Count - 1);
    }

    /// <summary>
    /// Adds the dots on the upstream side of the deleted node, ending next to it: forward up to the
    /// index, or from the far end backwards when the node is the line's first dot.
    /// </summary>
    private void AddLineSideEndingAtDeletedNode(List<ChamberProperties> result, lineController line, int deletedNodeIndex)
    {
        if (line == null || line.dots == null)
            return;

        if (deletedNodeIndex == 0)
        {
            for (int i = line.dots.Count - 1; i >= 1; i--)
                AddDotIfValid(result, line.dots[i]);

            return;
        }

        for (int i = 0; i < deletedNodeIndex; i++)
            AddDotIfValid(result, line.dots[i]);
    }

    /// <summary>
    /// Adds the dots on the other side of the deleted node, starting next to it: forward from index
    /// 1 when the node is first, or backwards from index - 1 when it is last.
    /// </summary>
    private void AddLineSideStartingAfterDeletedNode(List<ChamberProperties> result, lineController line, int deletedNodeIndex)
    {
        if (line == null || line.dots == null)
            return;

        if (deletedNodeIndex == 0)
        {
            for (int i = 1; i < line.dots.Count; i++)
                AddDotIfValid(result, line.dots[i]);

            return;
        }

        for (int i = deletedNodeIndex - 1; i >= 0; i--)
            AddDotIfValid(result, line.dots[i]);
    }

    /// <summary>
    /// Nulls and dots already in the list are skipped, so a dot shared by both lines appears once.
    /// </summary>
    private void AddDotIfValid(List<ChamberProperties> list, ChamberProperties dot)
    {
        if (dot == null)
            return;

        if (!list.Contains(dot))
            list.Add(dot);
    }


    private void RebuildLineFromDots(lineController line)
    {
        if (line == null)
            return;

        line.RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true);
    }




    /// <summary>
    /// Deletes this node and records one Delete action with its saved JSON and, for blind nodes,
    /// its blind lines. Contained combine nodes go first; then a pass-through merge is tried, and
    /// if that fails attached lines are removed or, for a blind node, it is taken off its non-blind
    /// lines.
    /// </summary>
    public void DeleteChamber(bool recordAction = false)
    {

        // Set first and left set, since this object is destroyed at the end.
        suppressRefChangeRecording = true;

        bool createdOwnDeleteGroup = false;
        string previousRefLabel = null;
        // A group is opened only when none is active, so a delete inside a larger operation joins
        // that group, and the combine-node deletes below join this one.
        if (recordAction &&
            !ActionManager.suppressDeleteRecording &&
            ActionManager.Instance != null &&
            !ActionManager.Instance.HasActiveActionGroup)
        {
            previousRefLabel = ActionManager.Instance.GroupPreviousChamberReferenceAction(code);
            ActionManager.Instance.BeginActionGroup(previousRefLabel);
            createdOwnDeleteGroup = true;
        }

        Deselect();
        app.textEditor?.CloseEditor();
        app.interfaceManager?.ExitMenu(false);
        app.cursor?.Default();


        if (app.drainageTool != null)
        {
            app.drainageTool.NodeHovering = false;
            app.drainageTool.isoverlayhover = false;
        }

        // Find and delete combine nodes inside
        List<ChamberProperties> containedCombineNodes = GetContainedCombineNodesForDelete();

        // Stays null when not recording, which skips every AddAction call below.
        RunAwareDotPayload dotInfo = null;

        // The node and its lines are saved before any of them is changed or destroyed.
        if (recordAction && !ActionManager.suppressDeleteRecording)
        {

            dotInfo = new RunAwareDotPayload
            {
                dotJson = SaveBuildManager.Instance.SaveDotToJson(gameObject, true),
                lineJsons = new List<string>(),
                lineRunNames = new List<string>(),
                lineRunTypes = new List<SewerType>()
            };

            Transform firstRun = null;
            if (LineControllers.Count > 0 && LineControllers[0] != null)
                firstRun = LineControllers[0].transform.parent;

            // Blind nodes save only their blind lines and normal nodes only their non-blind lines,
            // matching what each delete path removes.
            foreach (var line in LineControllers)
            {
                if (line == null) continue;

                if (ChamberBlind)
                {
                    if (!line.blindline) continue;
                }
                else
                {
                    if (line.blindline) continue;
                }

                dotInfo.lineJsons.Add(SaveBuildManager.Instance.SaveLineToJson(line));
                dotInfo.lineRunNames.Add(line.transform.parent != null ? line.transform.parent.name : string.Empty);
                dotInfo.lineRunTypes.Add(line.sewerType);
            }

            if (firstRun != null)
                dotInfo.runContainerLocalPosition = firstRun.localPosition;
        }

        // Combine nodes are deleted before this node so they are not left orphaned inside a
        // destroyed chamber.
        foreach (var combineNode in containedCombineNodes)
        {
            if (combineNode == null) continue;

            // Delete combine node
            combineNode.DeleteChamber(recordAction && !ActionManager.suppressDeleteRecording);
        }

        //Scenario A: try to delete a regular MH
        if (TryDeletePassThroughNodeByMergingLines())
        {

            //Single action to record the deletion
            if (dotInfo != null && ActionManager.Instance != null)
            {
                // The merge path records only this node; the surviving merged line needs no
                // separate record.
                ActionManager.Instance.AddAction("Delete Chamber",ActionManager.ActionType.Delete,JsonUtility.ToJson(dotInfo),"Chamber", null);
            }

            if (createdOwnDeleteGroup)
                ActionManager.Instance.EndActionGroup();

            Destroy(gameObject);
            return;
        }

        //Prune all lines attached when it is not blind node
        if (ChamberBlind == false && dotInfo != null)
        {
            // A normal node keeps only its own JSON in the payload; its lines are removed below
            // through RemoveLineSegment, which gets the record flag.
            dotInfo.lineJsons.Clear();
            dotInfo.lineRunNames.Clear();
            dotInfo.lineRunTypes.Clear();
        }

        List<lineController> linesToRemove = new List<lineController>();

        //delete Lines
        foreach (var line in new List<lineController>(LineControllers))
        {
            // A copy of LineControllers is walked, since removals below can change the list.
            if (line == null) continue;

            // A blind node removes its blind lines and only detaches itself from normal lines,
            // which stay in the drawing.
            if (ChamberBlind)
            {
                if (line.blindline)
                {
                    linesToRemove.Add(line);
                }
                else
                {
                    UnassignDot(line, this); // preserve non-blind lines
                }

                continue;
            }

            // A normal node removes every attached line, blind or not.
            if (line.blindline)
            {
                linesToRemove.Add(line);
                continue;
            }

            linesToRemove.Add(line);
        }


        foreach (var line in linesToRemove)
        {
            if (line == null) continue;

            if (!ChamberBlind)
            {
                line.RemoveLineSegment(null, recordAction && !ActionManager.suppressDeleteRecording);
            }
            else
            {
                // Blind lines are taken apart by hand: each dot drops the line, non-blind dots
                // that used it as primary pick a new one, and the line and an emptied run
                // container are destroyed.
                Transform parentBefore = line.transform.parent;

                foreach (var dot in new List<ChamberProperties>(line.dots))
                {
                    if (dot == null) continue;

                    dot.LineControllers?.Remove(line);

                    if (dot.line == line)
                    {
                        dot.line = null;
                        if (!dot.ChamberBlind)
                            dot.SetPrimaryLine();
                    }
                }

                // Unparented before Destroy so the child search below already sees the container
                // without it.
                line.transform.SetParent(null, false);
                Destroy(line.gameObject);

                // Inactive children count here, so a container holding only hidden lines is kept.
                if (parentBefore != null &&
                    parentBefore.GetComponentsInChildren<lineController>(true).Length == 0)
                {
                    Destroy(parentBefore.gameObject);
                }
            }
        }

        //single action to delete the blind Chamber
        if (dotInfo != null && ActionManager.Instance != null)
        {
            // Recorded after all lines are gone, and before the group closes.
            ActionManager.Instance.AddAction("Delete Chamber",  ActionManager.ActionType.Delete,JsonUtility.ToJson(dotInfo), "Chamber", null);
        }

        if (createdOwnDeleteGroup)
            ActionManager.Instance.EndActionGroup();

        Destroy(gameObject);
    }

    /// <summary>
    /// Detaches the node from a line the node does not delete, then re-picks its primary line.
    /// </summary>
    private void UnassignDot(lineController line, ChamberProperties dot)
    {
        if (line == null || dot == null)
            return;

        line.RemoveDot(dot);
        dot.SetPrimaryLine();
    }

    #region Line Overlay Methods
    IEnumerator UpdateOverlays()
    {


        // The delay gives line rebuilds started in the same call time to finish before overlays
        // are shown.
        yield return new WaitForSeconds(0.1f);

        PopulateOverlays();
    }

    /// <summary>
    /// A HashSet ensures a line shared by several dragged nodes is handled once.
    /// </summary>
    private void HideAllLineControllersForAffectedChambers()
    {
        if (affectedChambers == null) return;

        HashSet<lineController> lines = new HashSet<lineController>();

        foreach (var chamber in affectedChambers)
        {
            if (chamber == null || chamber.LineControllers == null) continue;

            foreach (var line in chamber.LineControllers)
            {
                if (line == null) continue;
                if (!lines.Add(line)) continue;

                if (line.arrowlinerenderer != null)
                {
                    line.arrowlinerenderer.ClearArrows();
                    line.arrowlinerenderer.gameObject.SetActive(false);
                }

                if (line.AddOverlaysScript != null)
                {
                    line.AddOverlaysScript.SetOverlaysActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds points and arrows and shows overlays again for every line hidden by
    /// HideAllLineControllersForAffectedChambers.
    /// </summary>
    private void RebuildAllLineControllersForAffectedChambers()
    {
        if (affectedChambers == null) return;

        HashSet<lineController> lines = new HashSet<lineController>();

        foreach (var chamber in affectedChambers)
        {
            if (chamber == null || chamber.LineControllers == null) continue;

            foreach (var line in chamber.LineControllers)
            {
                if (line == null) continue;
                if (!lines.Add(line)) continue;

                line.RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true);


                if (line.arrowlinerenderer != null)
                {
                    line.arrowlinerenderer.gameObject.SetActive(true);
                }

                if (line.AddOverlaysScript != null)
                {
                    line.AddOverlaysScript.SetOverlaysActive(true);
                }

            }
        }
    }

    /// <summary>
    /// Hides arrows and overlays on every attached line, then does the same for the chain of blind
    /// neighbours next to this node on its primary line.
    /// </summary>
    public void ClearOverlays()
    {
        app.interfaceManager.ExitMenu(false);
        if (LineControllers != null && LineControllers.Count > 0)
        {
            foreach (var line in LineControllers)
            {
                if (line != null)
                {
                    line.arrowlinerenderer.ClearArrows();
                    line.arrowlinerenderer.gameObject.SetActive(false);
                    line.AddOverlaysScript.SetOverlaysActive(false);
                }
            }
        }

        // Blind nodes skip the neighbour step, so ProcessNeighbors never recurses into a second
        // walk.
        if (line != null && !ChamberBlind && line.dots != null && line.dots.Count > 1)
        {
            ProcessNeighbors(line, false);
        }


    }


    /// <summary>
    /// Counterpart of ClearOverlays: rebuilds each attached line, shows its arrows and overlays,
    /// then handles the neighbouring blind chain.
    /// </summary>
    public void PopulateOverlays()
    {
        if (LineControllers != null && LineControllers.Count > 0)
        {
            foreach (var line in LineControllers)
            {
                if (line != null)
                {
                    line.RebuildGeometryNow(rebuildPoints: true, rebuildArrows: true);

                    if (line.arrowlinerenderer != null)
                    {
                        line.arrowlinerenderer.gameObject.SetActive(true);
                    }

                    if (line.AddOverlaysScript != null)
                    {
                        line.AddOverlaysScript.SetOverlaysActive(true);
                    }
                }
            }
        }


        if (line != null && !ChamberBlind && line.dots != null && line.dots.Count > 1)
        {
            ProcessNeighbors(line, true);
        }


    }

    /// <summary>
    /// Waiting for the end of the frame lets layout updates land before the overlays are rebuilt.
    /// </summary>
    public IEnumerator populateOverlaysAfterFrame()
    {

        yield return new WaitForEndOfFrame();
        PopulateOverlays();

        Debug.Log("[ChamberProperties] populateOverlaysAfterFrame: Overlays populated after frame.");
    }



    private void HandleOverlay(ChamberProperties dot, bool isPopulate)
    {
        if (isPopulate)
        {

            dot.PopulateOverlays();
        }
        else
        {
            dot.ClearOverlays();
        }
    }

    /// <summary>
    /// Walks outward in both directions until a null or non-blind dot. Example: dots [M1, B1, B2,
    /// this, M2] handle B2 then B1 going back and nothing going forward.
    /// </summary>
    private void ProcessNeighbors(lineController line, bool isPopulate)
    {
        int dotIndex = line.dots.IndexOf(this);
        if (dotIndex == -1)
        {
            Debug.LogWarning("Dot not found in line.");
            return;
        }

        // -1 walks towards the line start, 1 towards its end.
        foreach (int step in new int[] { -1, 1 })
        {
            int neighborIndex = dotIndex + step;
            while (neighborIndex >= 0 && neighborIndex < line.dots.Count)
            {
                ChamberProperties neighbor = line.dots[neighborIndex];
                if (neighbor == null || !neighbor.ChamberBlind)
                    break;

                HandleOverlay(neighbor, isPopulate);
                neighborIndex += step;
            }
        }
    }

    #endregion

    /// <summary>
    /// Waits one frame when the edit-mode UI is open, then the end of the frame, and shows chamber
    /// prompts only if the pointer is still on the node and its text is not being dragged.
    /// </summary>
    IEnumerator InitChamberPrompts(bool showChamberPropertiesPrompt = false)
    {
        if (app.interfaceManager.editModeUI.activeSelf)
        {
            yield return null;
        }

        yield return new WaitForEndOfFrame();
        if(ChamberHovering && !textProperties.isDragging)
        {
            app.drainageTool.currentNode = this;
            app.drainToolbar.SetChamberPrompts(chamber: this, showChamberProperties: showChamberPropertiesPrompt);
        }
    }

    /// <summary>
    /// Each of these three entries records which port the preview should aim at.
    /// </summary>
    public void AttachChoiceHoverEnterA()
    {
        AttachChoiceHoverEnter();
        app.drainageTool.SetPreviewAttachTargetPort(ChamberBranchPort.AttachPointA);
    }
    public void AttachChoiceHoverEnterCenter()
    {
        AttachChoiceHoverEnter();
        app.drainageTool.SetPreviewAttachTargetPort(ChamberBranchPort.Center);
    }
    public void AttachChoiceHoverEnterB()
    {
        AttachChoiceHoverEnter();
        app.drainageTool.SetPreviewAttachTargetPort(ChamberBranchPort.AttachPointB);
    }

    /// <summary>
    /// Cancels any pending exits so moving from the chamber onto a button keeps the hover alive.
    /// Ignored under InsertNode.
    /// </summary>
    public void AttachChoiceHoverEnter()
    {
        if (app != null && app.drainageTool != null && app.drainageTool.placementType == PlacementType.InsertNode)
        {
            return;
        }
        if (attachExitRoutine != null)
        {
            StopCoroutine(attachExitRoutine);
            attachExitRoutine = null;
        }

        if (chamberExitRoutine != null)
        {
            StopCoroutine(chamberExitRoutine);
            chamberExitRoutine = null;
        }

        hoveringAttachChoice = true;
        ChamberHovering = true;

        if (app != null && app.drainageTool != null)
        {
            app.drainageTool.NodeHovering = true;
            app.drainageTool.currentNode = this;
        }

        app.drainagePreviewHandler.ToggleChamberPreview(false);
    }

    /// <summary>
    /// Starts a delayed exit and clears the preview port; under InsertNode only the port is
    /// cleared.
    /// </summary>
    public void AttachChoiceHoverExit()
    {
        if (app != null && app.drainageTool != null && app.drainageTool.placementType == PlacementType.InsertNode)
        {
            app.drainageTool.ClearPreviewAttachTargetPort();
            return;
        }
        // A click in progress swallows one exit, because the click handler clears the state
        // itself.
        if (isClickingAttachPoint)
        {
            isClickingAttachPoint = false;
            return;
        }
        if (attachExitRoutine != null)
            StopCoroutine(attachExitRoutine);

        attachExitRoutine = StartCoroutine(DelayedAttachChoiceExit());
        app.drainageTool.ClearPreviewAttachTargetPort();
    }

    /// <summary>
    /// After the delay the attach hover is kept if the pointer is over the chamber, a button or the
    /// node marker; otherwise the chamber's own delayed exit is started.
    /// </summary>
    private IEnumerator DelayedAttachChoiceExit()
    {
        yield return new WaitForSeconds(AttachExitDelay);

        bool stillOverLinearPorts = IsMouseStillOverLinearPortArea();

        hoveringAttachChoice = stillOverLinearPorts;
        attachExitRoutine = null;

        if (stillOverLinearPorts)
            yield break;
        if (chamberExitRoutine != null)
            StopCoroutine(chamberExitRoutine);

        chamberExitRoutine = StartCoroutine(DelayedLinearPortChamberExit());
    }



    /// <summary>
    /// After the delay the hover is kept when a click is in progress or the pointer is still over
    /// the chamber, its buttons or marker. If another node now owns currentNode, nothing is
    /// cleared. Otherwise hover is dropped, buttons hidden, the preview stopped and the tool's
    /// cursor and prompts restored.
    /// </summary>
    private IEnumerator DelayedLinearPortChamberExit()
    {
        yield return new WaitForSeconds(AttachExitDelay);

        DrainageTool drainTool = app.drainageTool;

        // The click handler owns the cleanup, so nothing is cleared here.
        if (isClickingAttachPoint)
        {
            chamberExitRoutine = null;
            yield break;
        }

        if (IsMouseStillOverLinearPortArea())
        {
            hoveringAttachChoice = true;
            ChamberHovering = true;

            if (drainTool != null)
            {
                drainTool.NodeHovering = true;
                drainTool.currentNode = this;
            }

            app.drainagePreviewHandler.ToggleChamberPreview(false);

            if (app.previewWindowManager != null)
            {
                if (!app.previewWindowManager.isActive)
                    app.previewWindowManager.StartPreviewWindow(transform, main: true, transform, RandomTriggerPos: true);
                else
                    app.previewWindowManager.SetPreviewTarget(transform, main: true, transform, RandomTriggerPos: true);
            }

            chamberExitRoutine = null;
            yield break;
        }

        // Another node has taken over the hover; clearing now would undo its state.
        if (drainTool != null && drainTool.currentNode != null && drainTool.currentNode != this)
        {
            chamberExitRoutine = null;
            yield break;
        }

        hoveringAttachChoice = false;
        attachPointChoiceActive = false;
        ChamberHovering = false;

        if (drainTool != null)
        {
            drainTool.NodeHovering = false;

            if (drainTool.currentNode == this)
                drainTool.currentNode = null;
        }

        HideAttachPointButtons();
        app.previewWindowManager?.StopPreviewWindow(transform);

        // Connect Pipe restores its Add cursor, prompts and connect bar; other tools restore their
        // grid cursor, preview and drainage prompts.
        if (drainTool != null && drainTool.placementType == PlacementType.ConnectPipe)
        {
            app.cursor.SetGridCursor(CursorManager.Mode.Add, 100f, true, true, CursorManager.FollowMode.Snapped);
            app.drainToolbar.ConnectPipeHelpPrompts(drainTool.connectFrom != null, false);
            app.interfaceManager?.UpdateConnectPipeBar(drainTool.connectFrom, null);
        }
        else if (drainTool != null)
        {
            if (drainTool.placementType == PlacementType.Line)
            {
                app.cursor.SetGridCursor(CursorManager.Mode.Add, 100f, true, true, CursorManager.FollowMode.Snapped);
            }
            else
            {
                app.cursor.SetGridCursor(CursorManager.Mode.None, 100f, true, true, CursorManager.FollowMode.Snapped);
            }

            if (drainTool.placementType != DrainPlan.PlacementType.NodeOnly)
            {
                app.drainagePreviewHandler.ToggleChamberPreview(true);
            }
            bool hasPreviousNode = app.drainageTool.previousNode != null;
            app.drainToolbar.DrainageHelpPrompts(hasPreviousNode);
        }

        chamberExitRoutine = null;
    }


    /// <summary>
    /// Attaches the line being drawn to port A of this node.
    /// </summary>
    public void ClickAttachPointA()
    {
        if (app == null || app.drainageTool == null) return;
        if (app != null && app.drainageTool != null && app.drainageTool.placementType == PlacementType.InsertNode)
        {
            return;
        }
        // Set before attaching so hover exits caused by the click keep the current state.
        isClickingAttachPoint = true;


        // Outside a placement the click only clears the choice.
        if (app.drainageTool.placementType != PlacementType.None)
        {
            app.drainageTool.AttachToNodeFromPort(this, ChamberBranchPort.AttachPointA);
        }

        // State is cleared at the end of the frame, after the attach has run.
        ClearAttachChoiceState();
    }

    public void ClickAttachCenter()
    {
        if (app == null || app.drainageTool == null) return;
        if (app != null && app.drainageTool != null && app.drainageTool.placementType == PlacementType.InsertNode)
        {
            return;
        }
        isClickingAttachPoint = true;


        if (app.drainageTool.placementType != PlacementType.None)
        {
            app.drainageTool.AttachToNodeFromPort(this, ChamberBranchPort.Center);
        }

        ClearAttachChoiceState();
    }

    public void ClickAttachPointB()
    {
        if (app == null || app.drainageTool == null) return;

        if (app != null && app.drainageTool != null && app.drainageTool.placementType == PlacementType.InsertNode)
        {
            return;
        }

        isClickingAttachPoint = true;

        if (app.drainageTool.placementType != PlacementType.None)
        {
            app.drainageTool.AttachToNodeFromPort(this, ChamberBranchPort.AttachPointB);
        }

        ClearAttachChoiceState();
    }



    /// <summary>
    /// Sets the save manager's unsaved flag when a save manager exists.
    /// </summary>
    public void MarkUnsaved()
    {
        if (app?.saveManager != null)
        {
            app.saveManager.hasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Pen-canvas clicks deselect this node; Deselect itself returns when the node is not selected.
    /// </summary>
    private void HandlePenCanvasLeftClick()
    {

        Deselect();
    }

    /// <summary>
    /// Only a node with both fields blank takes the global preset, so edited text keeps its style.
    /// </summary>
    public void ApplyGlobalReferenceTextPresetIfEmpty()
    {
        bool referenceEmpty = ReferenceInputField == null || string.IsNullOrWhiteSpace(ReferenceInputField.text);
        bool ilEmpty = ILInputField == null || string.IsNullOrWhiteSpace(ILInputField.text);

        if (!referenceEmpty || !ilEmpty)
            return;

        ApplyGlobalReferenceTextPreset();
    }

    /// <summary>
    /// Copies the global text settings onto both fields and the highlight, then lets textProperties
    /// resize.
    /// </summary>
    public void ApplyGlobalReferenceTextPreset()
    {
        if (app == null || app.textEditor == null || app.globalTextEditor == null)
            return;

        var settings = app.globalTextEditor;
        // Reference size is the global size x 10 and IL 80% of that. Example: global size 2 gives
        // 20 for the reference and 16 for IL.
        float referenceFontSize = settings.GetGlobalFontSize() * 10f;
        float ilFontSize = referenceFontSize * DepthFontScale;

        ApplyTextStyleToInput(ReferenceInputField, settings, referenceFontSize);
        ApplyTextStyleToInput(ILInputField, settings, ilFontSize);

        ApplyReferenceHighlight(
            settings.GlobalIsHighlight,
            settings.GlobalHighlightColor
        );

        // Resized after the styles are set so the box fits the new font size.
        textProperties?.ResizeRectTransform(true);
    }

    /// <summary>
    /// Sets size, colour and style on one field and its placeholder; auto sizing is turned off so
    /// the fixed size holds.
    /// </summary>
    private void ApplyTextStyleToInput(
        TMP_InputField input,
        GlobalTextSettings settings,
        float fontSize)
    {
        if (input == null || input.textComponent == null)
            return;

        // Each global flag adds its FontStyles bit, so bold and italic together give Bold |
        // Italic.
        FontStyles fontStyle = FontStyles.Normal;

        if (settings.GlobalIsBold)
            fontStyle |= FontStyles.Bold;

        if (settings.GlobalIsItalic)
            fontStyle |= FontStyles.Italic;

        if (settings.GlobalIsUnderline)
            fontStyle |= FontStyles.Underline;

        input.textComponent.enableAutoSizing = false;
        input.textComponent.fontSize = fontSize;
        input.textComponent.color = settings.GlobalTextColor;
        input.textComponent.fontStyle = fontStyle;

        TextMeshProUGUI placeholder = input.placeholder as TextMeshProUGUI;

        if (placeholder != null)
        {
            placeholder.enableAutoSizing = false;
            placeholder.fontSize = fontSize;

            Color placeholderColor = settings.GlobalTextColor;
            // Placeholder uses the text colour at 45% of its alpha. Example: alpha 1 gives 0.45.
            placeholderColor.a *= 0.45f;

            placeholder.color = placeholderColor;
            placeholder.fontStyle = fontStyle;
        }
    }

    /// <summary>
    /// TextSelected is activated either way; only the image's enabled state follows the setting.
    /// </summary>
    private void ApplyReferenceHighlight(bool enabled, Color color)
    {
        if (TextSelected == null)
            return;

        Image image = TextSelected.GetComponent<Image>();

        if (image == null)
            return;

        TextSelected.SetActive(true);
        image.enabled = enabled;
        image.color = color;
    }




    /// <summary>
    /// Clears every attach-choice flag, cancels both delayed exits, hides the buttons and stops the
    /// preview for this node, with no delay.
    /// </summary>
    public void HideAttachPointButtonsForExternalModeChange()
    {
        hoveringAttachChoice = false;
        attachPointChoiceActive = false;
        isClickingAttachPoint = false;

        if (attachExitRoutine != null)
        {
            StopCoroutine(attachExitRoutine);
            attachExitRoutine = null;
        }

        if (chamberExitRoutine != null)
        {
            StopCoroutine(chamberExitRoutine);
            chamberExitRoutine = null;
        }

        HideAttachPointButtons();
        if (app != null && app.drainageTool != null)
        {
            app.drainageTool.ClearPreviewAttachTargetPort();
        }
        if (app != null && app.previewWindowManager != null)
        {
            app.previewWindowManager.StopPreviewWindow(transform);
        }
    }


    /// <summary>
    /// Overlay canvases use a null camera with RectTransformUtility; other canvases use their world
    /// camera or Camera.main, as does a rect on no canvas.
    /// </summary>
    public Camera GetEventCamera(RectTransform rt)
    {
        if (rt == null) return null;

        Canvas c = rt.GetComponentInParent<Canvas>();
        if (c == null) return Camera.main;

        if (c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
        if (c.worldCamera != null) return c.worldCamera;
        return Camera.main;
    }

    /// <summary>
    /// Tests the current mouse position against the rect with the right camera for its canvas.
    /// </summary>
    private bool IsMouseInsideRect(RectTransform rt)
    {
        if (rt == null) return false;

        Camera cam = GetEventCamera(rt);
        return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam);
    }

    /// <summary>
    /// The node counts as still hovered while the pointer is over the chamber rect, either attach
    /// button or the node marker.
    /// </summary>
    private bool IsMouseStillOverLinearPortArea()
    {
        RectTransform mainRect = GetComponent<RectTransform>();
        RectTransform aRect = AttachPointA != null ? AttachPointA.GetComponent<RectTransform>() : null;
        RectTransform bRect = AttachPointB != null ? AttachPointB.GetComponent<RectTransform>() : null;
        RectTransform nodeRect = node != null ? node.GetComponent<RectTransform>() : null;



        return IsMouseInsideRect(mainRect) || IsMouseInsideRect(aRect) || IsMouseInsideRect(bRect) || IsMouseInsideRect(nodeRect);
    }

    /// <summary>
    /// Hides both attach buttons. The node marker stays visible in editConnections mode and on
    /// channel or Aco nodes.
    /// </summary>
    private void HideAttachPointButtons()
    {
        if (AttachPointA != null)
            AttachPointA.GetComponent<Image>().enabled = false;

        if (AttachPointB != null)
            AttachPointB.GetComponent<Image>().enabled = false;

        if (node != null)
        {
            bool isEditMode = app != null
                && app.selectionManager != null
                && app.selectionManager.currentMode == SelectionManager.Mode.editConnections;

            bool onChannelOrAco =
                drainStyle == DrainStyle.Channel ||
                GetComponentInParent<AcoScript>() != null;

            if (!isEditMode && !onChannelOrAco)
            {
                node.enabled = false;
            }
        }
    }

    /// <summary>
    /// Linear-port routing is decided by the drainage tool per style; without a tool the answer is
    /// false.
    /// </summary>
    private bool IsLinearPortsStyle()
    {
        if (app == null || app.drainageTool == null)
            return false;

        return app.drainageTool.GetRoutingMode(drainStyle) == ChamberRoutingMode.LinearPorts;
    }

    /// <summary>
    /// Restarts any pending clear, so several clicks in one frame lead to one clear.
    /// </summary>
    private void ClearAttachChoiceState(bool stopPreview = true)
    {
        if (clearAttachChoiceRoutine != null)
            StopCoroutine(clearAttachChoiceRoutine);

        clearAttachChoiceRoutine = StartCoroutine(ClearAttachChoiceStateDelayed(stopPreview));
    }

    private IEnumerator ClearAttachChoiceStateDelayed(bool stopPreview = true)
    {
        // Waits for the end of the frame so the attach triggered by the click has run before the
        // state is cleared.
        yield return new WaitForEndOfFrame();

        hoveringAttachChoice = false;
        attachPointChoiceActive = false;
        ChamberHovering = false;

        if (attachExitRoutine != null)
        {
            StopCoroutine(attachExitRoutine);
            attachExitRoutine = null;
        }

        if (chamberExitRoutine != null)
        {
            StopCoroutine(chamberExitRoutine);
            chamberExitRoutine = null;
        }

        if (app != null && app.drainageTool != null)
        {
            app.drainageTool.NodeHovering = false;

            if (app.drainageTool.currentNode == this)
                app.drainageTool.currentNode = null;

            app.drainageTool.ClearPreviewAttachTargetPort();
        }

        HideAttachPointButtons();

        if (stopPreview && app != null && app.previewWindowManager != null && app.previewWindowManager.isActive)
        {
            app.previewWindowManager.StopPreviewWindow(transform);
        }

        // A running placement keeps the snapped grid cursor; otherwise the default cursor returns.
        if (app != null && app.cursor != null)
        {
            if (app.drainageTool != null && app.drainageTool.placementType != PlacementType.None)
            {
                app.cursor.SetGridCursor(CursorManager.Mode.None, 100f, true, true, CursorManager.FollowMode.Snapped);
            }
            else
            {
                app.cursor.Default();
            }
        }

        // Prompts are redrawn for Connect Pipe or any other running placement.
        if (app != null && app.drainToolbar != null && app.drainageTool != null)
        {
            DrainageTool drainTool = app.drainageTool;

            if (drainTool.placementType == PlacementType.ConnectPipe)
            {
                app.drainToolbar.ConnectPipeHelpPrompts(drainTool.connectFrom != null, false);
                app.interfaceManager?.UpdateConnectPipeBar(drainTool.connectFrom, null);
            }
            else if (drainTool.placementType != PlacementType.None)
            {
                bool hasPreviousNode = drainTool.previousNode != null;
                app.drainToolbar.DrainageHelpPrompts(hasPreviousNode);
            }
        }

        clearAttachChoiceRoutine = null;
    }

    /// <summary>
    /// Immediate clear that also cancels a pending delayed clear; the preview is stopped only when
    /// asked.
    /// </summary>
    public void ForceClearLinearPortHoverState(bool stopPreview = false)
    {
        if (attachExitRoutine != null)
        {
            StopCoroutine(attachExitRoutine);
            attachExitRoutine = null;
        }

        if (chamberExitRoutine != null)
        {
            StopCoroutine(chamberExitRoutine);
            chamberExitRoutine = null;
        }

        if (clearAttachChoiceRoutine != null)
        {
            StopCoroutine(clearAttachChoiceRoutine);
            clearAttachChoiceRoutine = null;
        }

        // isClickingAttachPoint is reset too, so the next exit is not swallowed.
        isClickingAttachPoint = false;
        hoveringAttachChoice = false;
        attachPointChoiceActive = false;
        ChamberHovering = false;

        if (app != null && app.drainageTool != null)
        {
            if (app.drainageTool.currentNode == this)
                app.drainageTool.currentNode = null;

            app.drainageTool.NodeHovering = false;
            app.drainageTool.ClearPreviewAttachTargetPort();
        }

        HideAttachPointButtons();

        if (stopPreview && app != null && app.previewWindowManager != null)
        {
            app.previewWindowManager.StopPreviewWindow(transform);
        }
    }

    /// <summary>
    /// Shows both attach buttons and the node marker, claims the hover and currentNode, and points
    /// the preview window at this node.
    /// </summary>
    private void ShowAttachPointButtonsForPlacement()
    {
        attachPointChoiceActive = true;

        if (chamberExitRoutine != null)
        {
            StopCoroutine(chamberExitRoutine);
            chamberExitRoutine = null;
        }

        if (attachExitRoutine != null)
        {
            StopCoroutine(attachExitRoutine);
            attachExitRoutine = null;
        }

        ChamberHovering = true;

        if (app != null && app.drainageTool != null)
        {
            app.drainageTool.NodeHovering = true;
            app.drainageTool.currentNode = this;
        }

        if (AttachPointA != null)
            AttachPointA.GetComponent<Image>().enabled = true;

        if (AttachPointB != null)
            AttachPointB.GetComponent<Image>().enabled = true;

        if (node != null)
            node.enabled = true;

        // The preview window is started when idle, otherwise only retargeted.
        if (app.previewWindowManager != null)
        {
            if (!app.previewWindowManager.isActive)
            {
                app.previewWindowManager.StartPreviewWindow(transform, true, transform, true);
                return;
            }

            app.previewWindowManager.SetPreviewTarget(transform, true, transform, true);
        }
    }

    /// <summary>
    /// Finds combine nodes under the drainage tool's dot parent whose position lies inside this
    /// chamber's rect, grown slightly, and stores their offsets for MoveChambersWithin; their
    /// overlays are hidden for the drag.
    /// </summary>
    private void GetAllDotsWithin()
    {
        // None and Point styles have no interior to hold other nodes.
        if (drainStyle == DrainStyle.None || drainStyle == DrainStyle.Point || app.drainageTool == null)
            return;

        RectTransform rect = GetComponent<RectTransform>();
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);

        // Corners 0 and 2 are opposite corners (bottom-left and top-right), so their midpoint is
        // the rect centre.
        Vector3 center = (corners[0] + corners[2]) * 0.5f;
        // Each corner moves 0.05 world units away from the centre, so nodes sitting on the edge
        // still count as inside.
        float padding = 0.05f;

        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 outward = (corners[i] - center).normalized;
            corners[i] += outward * padding;
        }

        List<ChamberData> foundChambers = new List<ChamberData>();

        foreach (Transform child in app.drainageTool.dotparent.transform)
        {
            if (child.gameObject == gameObject) continue;

            Vector2 point = new Vector2(child.position.x, child.position.y);
            if (!IsPointInPolygon(point, corners)) continue;

            ChamberProperties chamber = child.GetComponent<ChamberProperties>();
            // Only combine nodes are carried along; other nodes inside the rect stay put.
            if (chamber != null && chamber.isCombineNode)
            {
                Vector3 relativePosition = child.position - gameObject.transform.position;
                foundChambers.Add(new ChamberData(child.gameObject, relativePosition));
                chamber.ClearOverlays();
            }
        }

        ChambersWithinData = foundChambers;
    }

    /// <summary>
    /// Even-odd test: a ray from the point towards +x flips inside at each edge it crosses, and an
    /// odd count means inside. Only the x and y of the corners are used.
    /// </summary>
    private bool IsPointInPolygon(Vector2 point, Vector3[] polygon)
    {
        int j = polygon.Length - 1;
        bool inside = false;

        for (int i = 0; i < polygon.Length; j = i++)
        {
            // The first condition keeps only edges that straddle the point's y, which also rules
            // out horizontal edges and their zero divisor.
            if ((polygon[i].y > point.y) != (polygon[j].y > point.y) &&
                point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Places each contained combine node at the chamber position plus its stored offset, moves its
    /// blind neighbours and notifies its lines; with rebuildOverlays their overlays are rebuilt
    /// too.
    /// </summary>
    private void MoveChambersWithin(bool rebuildOverlays = false)
    {
        if (drainStyle == DrainStyle.None || drainStyle == DrainStyle.Point)
            return;

        foreach (ChamberData data in ChambersWithinData)
        {
            GameObject chamberObject = data.chamberObject;
            // Destroyed or inactive nodes are skipped rather than moved.
            if (chamberObject == null || !chamberObject.activeSelf) continue;

            chamberObject.transform.position = gameObject.transform.position + data.relativePosition;

            ChamberProperties chamber = chamberObject.GetComponent<ChamberProperties>();
            if (chamber != null)
            {
                app.drainageTool.MoveInternalBlindNeighbours(chamber);
                chamber.NotifyConnectedLineGeometry();

                if (rebuildOverlays)
                    chamber.PopulateOverlays();
            }
        }
    }

    /// <summary>
    /// alpha replaces color.a, and the result becomes both the button's normal colour and
    /// chamberColor. Aco nodes and nodes without a button keep their colour.
    /// </summary>
    public void SetChamberColor(Color color, float alpha)
    {
        if (gameObject.CompareTag("Aco")) return;
        if (chamberButton == null) return;

        var cb = chamberButton.colors;
        color.a = alpha;
        cb.normalColor = color;
        chamberColor = color;
        chamberButton.colors = cb;
    }

    public void SetChamberColorWithHex(string hexcode, float alpha)
    {
        if (gameObject.CompareTag("Aco")) return;
        if (chamberButton == null) return;

        var cb = chamberButton.colors;

        // On a parse failure the button colours are written back unchanged.
        if (ColorUtility.TryParseHtmlString(hexcode, out Color color))
        {
            color.a = alpha;
            cb.normalColor = color;
            chamberColor = color;
        }
        else
        {
            Debug.Log("Failed To Parse: " + hexcode);
        }

        chamberButton.colors = cb;
    }

    public string GetChamberColorAsHexCode()
    {
        string hex = ColorUtility.ToHtmlStringRGB(chamberColor);
        return "#" + hex;
    }

    /// <summary>
    /// Returns the node's index on its primary line, 0 when there is no line and -1 when that line
    /// does not list this node.
    /// </summary>
    public int GetIndexOnLine()
    {
        int indexOnLine = 0;

        if (line != null && line.dots.Count > 0)
        {
            indexOnLine = line.dots.IndexOf(gameObject.GetComponent<ChamberProperties>());
        }

        return indexOnLine;
    }

    /// <summary>
    /// With forceHardRebuild the coordinator is asked for a full rebuild instead of an update.
    /// </summary>
    public void NotifyConnectedLineGeometry(bool forceHardRebuild = false)
    {
        lineCoordinator?.NotifyPositionChanged(forceHardRebuild);
    }

    /// <summary>
    /// Draws codelength characters uniformly from the 62 letters and digits; with 25 characters
    /// there are 62^25 possible codes.
    /// </summary>
    public string GenerateRandomString()
    {
        const string characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        char[] result = new char[codelength];
        System.Random random = new System.Random();

        for (int i = 0; i < codelength; i++)
        {
            result[i] = characters[random.Next(characters.Length)];
        }

        return new string(result);
    }

    public void SetPrimaryLine()
    {
        // Destroyed lines compare equal to null in Unity, so they are dropped before choosing.
        LineControllers = LineControllers.Where(lc => lc != null && lc.gameObject != null).ToList();

        if (LineControllers == null || LineControllers.Count == 0)
        {
            line = null;
            linecode = "";
            return;
        }

        // Blind nodes keep the line whose code matches linecode, else take the first, and leave
        // linecode as it is.
        if (ChamberBlind)
        {
            if (!string.IsNullOrEmpty(linecode))
            {
                lineController matchingLine = LineControllers.FirstOrDefault(lc => lc.code == linecode);
                if (matchingLine != null)
                {
                    line = matchingLine;
                    return;
                }
            }

            line = LineControllers.First();
            return;
        }

        // Non-blind nodes take the first line of the run container holding most of their lines.
        // Example: two lines under run R1 and one under R2 picks the first R1 line; on a tie the
        // container met first wins.
        var largestRun = LineControllers
            .GroupBy(lc => lc.transform.parent)
            .OrderByDescending(g => g.Count())
            .First();

        line = largestRun.First();
        linecode = line.code;
    }

    /// <summary>
    /// Names containing "triangle" always use the image renderer, even with an _outline suffix;
    /// names ending in _outline and the listed styles use the outline renderer.
    /// </summary>
    private bool StyleUsesShapeRenderer(DrainStyle style)
    {
        string styleName = style.ToString().ToLower();

        if (styleName.Contains("triangle"))
            return false;

        if (styleName.EndsWith("_outline"))
            return true;

        if (style == DrainStyle.MH_Circle_Filled ||
            style == DrainStyle.MH_Circle_Outline ||
            style == DrainStyle.IC_Circle_Filled ||
            style == DrainStyle.MH_Ringed_Outline)
            return true;

        if (style == DrainStyle.SepticTank || style == DrainStyle.Soakaway || style == DrainStyle.Attenuation)
            return true;

        if (style == DrainStyle.Gully || style == DrainStyle.SinkGully)
            return true;

        if (style == DrainStyle.Interceptor)
            return true;

        if (style == DrainStyle.OilSeperator)
            return true;

        if (style == DrainStyle.GreaseTrap)
            return true;

        return false;
    }

    /// <summary>
    /// Activates only the chosen renderer and points the button's target graphic at it, so hover
    /// tint follows the visible shape.
    /// </summary>
    public void SwitchRenderer(RendererMode mode)
    {
        currentRendererMode = mode;

        if (mode == RendererMode.Image)
        {
            if (ChamberImage != null) ChamberImage.gameObject.SetActive(true);
            if (shapeRenderer != null) shapeRenderer.gameObject.SetActive(false);
        }
        else
        {
            if (ChamberImage != null) ChamberImage.gameObject.SetActive(false);
            if (shapeRenderer != null) shapeRenderer.gameObject.SetActive(true);
        }

        if (chamberButton != null)
        {
            chamberButton.targetGraphic = VisualGraphic;
        }
    }

    /// <summary>
    /// Specific styles are matched first, then any name containing square or rect; unmatched styles
    /// fall back to Square_Open.
    /// </summary>
    private ShapeOutline.Shape GetShapeForStyle(DrainStyle style)
    {
        string styleName = style.ToString().ToLower();

        if (style == DrainStyle.SinkGully) return ShapeOutline.Shape.SinkGully;
        if (style == DrainStyle.Gully) return ShapeOutline.Shape.Gully;
        if (style == DrainStyle.SepticTank) return ShapeOutline.Shape.SepticTank;
        if (style == DrainStyle.Soakaway) return ShapeOutline.Shape.Soakaway;
        if (style == DrainStyle.Attenuation) return ShapeOutline.Shape.AttenuationTank;
        if (style == DrainStyle.Interceptor) return ShapeOutline.Shape.Interceptor;

        if (style == DrainStyle.MH_Circle_Outline || style == DrainStyle.IC_Circle_Outline)
            return ShapeOutline.Shape.Circle_Open;

        if (style == DrainStyle.MH_Circle_Filled || style == DrainStyle.IC_Circle_Filled)
            return ShapeOutline.Shape.Circle_Closed;

        if (styleName.Contains("square") || styleName.Contains("rect"))
            return ShapeOutline.Shape.Square_Open;

        if (style == DrainStyle.MH_Ringed_Outline) return ShapeOutline.Shape.Ringed_Circle;
        if (style == DrainStyle.OilSeperator) return ShapeOutline.Shape.OilSeparator_Type1;
        if (style == DrainStyle.GreaseTrap) return ShapeOutline.Shape.GreaseTrap;

        return ShapeOutline.Shape.Square_Open;
    }

    /// <summary>
    /// Thickness is 2% of the smaller side, overridden for some styles, then clamped to 4..18.
    /// Example: 400 x 600 mm gives 8; 1000 x 1000 gives 20, clamped to 18; SinkGully's 1 becomes 4.
    /// </summary>
    private float CalculateOutlineThickness(Vector2 sizeMM, DrainStyle style)
    {
        float smallestSide = Mathf.Min(sizeMM.x, sizeMM.y);
        float thicknessRatio = 0.02f;
        float thickness = smallestSide * thicknessRatio;

        if (style == DrainStyle.Gully || style == DrainStyle.Interceptor)
            thickness = 4f;

        if (style == DrainStyle.SinkGully)
            thickness = 1f;

        if (style == DrainStyle.Soakaway || style == DrainStyle.SepticTank)
            thickness = 10f;

        if (style == DrainStyle.Attenuation || style == DrainStyle.OilSeperator || style == DrainStyle.GreaseTrap)
            thickness = 6f;

        if (style == DrainStyle.MH_Ringed_Outline)
            thickness = 6f;

        return Mathf.Clamp(thickness, 4f, 18f);
    }

    /// <summary>
    /// Set by DeleteChamber before the node is torn down.
    /// </summary>
    [SerializeField]
    public bool suppressRefChangeRecording = false;

    private Coroutine attachExitRoutine;
    private Coroutine chamberExitRoutine;
    /// <summary>
    /// Seconds both delayed hover exits wait before checking where the pointer is.
    /// </summary>
    private const float AttachExitDelay = 0.06f;

    /// <summary>
    /// Set by the attach-point click handlers; hover exits seen while it is true keep the current
    /// state.
    /// </summary>
    private bool isClickingAttachPoint = false;
    /// <summary>
    /// IL text size as a fraction of the reference text size.
    /// </summary>
    private const float DepthFontScale = 0.8f;
    Coroutine clearAttachChoiceRoutine;
    /// <summary>
    /// Canvas units per metre, used by every mm-to-size conversion in this class.
    /// </summary>
    private const float UnitsPerMeter = 14.4f;

    #region Actions and Actionmanager

    /// <summary>
    /// Reads the GameObject tag; the Aco size and sync paths depend on it.
    /// </summary>
    private bool IsAco
    {
        get => CompareTag("Aco");
    }

    private RectTransform GetAcoRootRect()
    {
        return GetComponentInParent<AcoScript>()?.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Collects combine nodes inside this node's area, or the Aco's PointArea for Aco points, for
    /// deletion with it; combine nodes themselves contain none.
    /// </summary>
    private List<ChamberProperties> GetContainedCombineNodesForDelete()
    {
        List<ChamberProperties> result = new List<ChamberProperties>();

        if (isCombineNode || app?.chamberPropertiesManager == null)
            return result;

        RectTransform deleteArea = GetComponent<RectTransform>();

        AcoScript acoScript = GetComponentInParent<AcoScript>();
        if (acoScript != null)
        {
            if (acoScript.PointArea != null)
                deleteArea = acoScript.PointArea.GetComponent<RectTransform>();
            else
                deleteArea = acoScript.GetComponent<RectTransform>();
        }

        if (deleteArea == null)
            return result;

        var chambers = app.chamberPropertiesManager.GetChambersWithinArea(deleteArea, this);

        if (chambers == null)
            return result;

        foreach (var chamber in chambers)
        {
            if (chamber == null)
                continue;

            if (chamber == this)
                continue;

            if (!chamber.isCombineNode)
                continue;

            if (result.Contains(chamber))
                continue;

            result.Add(chamber);
        }
        return result;
    }

    /// <summary>
    /// Second half of an edit record: CaptureRunAwareEditState must have filled prevRunAwareEdit
    /// before the change. The node is saved again, and an Edit action is recorded only if the JSON
    /// differs; every path clears the payload.
    /// </summary>
    public void RecordRunAwareEdit(string label)
    {
        // The suppress flag skips one recording and resets itself.
        if (suppressRunAwareEdit)
        {
            Debug.Log("[RecordRunAwareEdit] Skipped – prefab replacement handled elsewhere.");
            suppressRunAwareEdit = false;
            prevRunAwareEdit = null;
            return;
        }


        if (prevRunAwareEdit == null || string.IsNullOrEmpty(prevRunAwareEdit.oldDotJson))
        {
            Debug.LogWarning("[RecordRunAwareEdit] Invalid payload. Aborting.");
            prevRunAwareEdit = null;
            return;
        }

        string newJson = SaveChamberData();

        if (string.IsNullOrEmpty(newJson))
        {
            Debug.LogWarning("new chamber data is null or empty. Aborting action recording.");
            prevRunAwareEdit = null;
            return;
        }

        // Identical JSON means nothing changed, so no empty undo step is added.
        if (newJson == prevRunAwareEdit.oldDotJson)
        {
            Debug.LogWarning("No changes detected in chamber edit. Skipping action recording.");
            prevRunAwareEdit = null;
            return;
        }

        prevRunAwareEdit.newDotJson = newJson;
        string objectTag = this.gameObject.tag;

        // A tag inside the saved JSON takes precedence over the GameObject's tag.
        var dotInfo = JsonUtility.FromJson<DotInfo>(newJson);
        if (dotInfo != null && !string.IsNullOrEmpty(dotInfo.objTag))
        {
            objectTag = dotInfo.objTag;
        }

        ActionManager.Instance.AddAction(label,ActionManager.ActionType.Edit,JsonUtility.ToJson(prevRunAwareEdit),objectTag, null);

        prevRunAwareEdit = null;


    }

    /// <summary>
    /// Public entry to recompute the label position, for example after a zoom or resize.
    /// </summary>
    public void RepositionReferenceText()
    {
        if (ReferenceText == null)
            return;

        AdjustReferenceInputFieldPosition();
    }

    /// <summary>
    /// Filled by CaptureRunAwareEditState and consumed by RecordRunAwareEdit.
    /// </summary>
    [SerializeField]
    public ActionManager.RunAwareEditPayload prevRunAwareEdit;
    private bool wasSelected;
    [HideInInspector]
    public bool suppressRunAwareEdit = false;
    /// <summary>
    /// Returns null when there is no save manager. A selected node is unhighlighted for the save
    /// and highlighted again afterwards, so the save sees its unhighlighted colours.
    /// </summary>
    public string SaveChamberData()
    {
        if (app.saveManager == null)
        {
            Debug.LogWarning("Save Manager is null, cannot save chamber data!");
            return null;
        }

        if (isSelected)
        {
            wasSelected = true;
            SetDrainHighlight(false);
        }

        string dotJson = SaveBuildManager.Instance.SaveDotToJson(this.gameObject);
        if (wasSelected)
        {
            SetDrainHighlight(true);
            wasSelected = false;
        }
        return dotJson;
    }

    /// <summary>
    /// Snapshot before an edit: the node's JSON plus each attached line once, with its run
    /// container name and sewer type, and the local position of the first run container.
    /// </summary>
    public RunAwareEditPayload CaptureRunAwareEditState()
    {
        RunAwareEditPayload payload = new RunAwareEditPayload
        {
            oldDotJson = SaveChamberData()
        };

        foreach (var line in LineControllers)
        {

            if (line == null || string.IsNullOrEmpty(line.code))
                continue;

            // Duplicates are found by parsing each saved line JSON and comparing codes.
            bool alreadyIncluded = false;

            for (int i = 0; i < payload.lineJsons.Count; i++)
            {
                var lineData = JsonUtility.FromJson<LineInfo>(payload.lineJsons[i]);
                if (lineData != null && lineData.code == line.code)
                {
                    alreadyIncluded = true;
                    break;
                }
            }

            if (alreadyIncluded)
                continue;

            payload.lineJsons.Add(SaveBuildManager.Instance.SaveLineToJson(line));
            Transform runParent = line.transform.parent;
            payload.lineRunNames.Add(runParent != null ? runParent.name : string.Empty);
            payload.lineRunTypes.Add(line.sewerType);
        }

        // The run container is looked up by name with GameObject.Find, so the first scene object
        // with that name is used.
        if (payload.lineRunNames.Count > 0)
        {
            GameObject runObj = GameObject.Find(payload.lineRunNames[0]);
            if (runObj != null)
            {
                payload.runContainerLocalPosition = runObj.transform.localPosition;
            }
        }

        return payload;
    }



    #endregion
}
