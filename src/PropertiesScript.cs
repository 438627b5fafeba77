using static ActionManager;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Label beside a chamber holding two input fields (reference and invert level). It follows the
/// mouse while dragged within maxDistanceFromCenter of its parent, sizes itself to its text, draws
/// a leader line back to the chamber rect and records text, move and style edits as undoable
/// actions.
/// </summary>
public class PropertiesScript : MonoBehaviour
{
    public TMP_InputField RefInputField; //User text input reference
    public TMP_InputField ILInputField; // User text input IL

    #region Reference Leader UI
    [Header("Reference Leader")]
    [SerializeField] private LineRenderer referenceLeader;
    /// <summary>
    /// Show and hide distances form a hysteresis band: a hidden leader appears only once the gap
    /// reaches 18, and a visible one disappears only at 14 or less, so a gap between the two does
    /// not flicker on and off.
    /// </summary>
    [SerializeField] private float leaderShowDistance = 18f;
    [SerializeField] private float leaderHideDistance = 14f;
    /// <summary>
    /// Horizontal stub drawn out from a left or right connection before the line turns toward the
    /// chamber.
    /// </summary>
    [SerializeField] private float leaderElbowLength = 8f;
    /// <summary>
    /// Horizontal slack added on both sides of the box when deciding whether the chamber sits above
    /// or below it; with a box spanning x 100..200, a chamber at x 205 still counts as aligned and
    /// gets a top or bottom connection.
    /// </summary>
    [SerializeField] private float verticalAlignmentTolerance = 6f;

    /// <summary>
    /// Added to the wider of the two preferred text widths when the box is resized.
    /// </summary>
    private float padding = 25;
    /// <summary>
    /// Distance limit, in world units, between the label and its parent while dragging; the drag
    /// clamps onto a circle of this radius.
    /// </summary>
    private float maxDistanceFromCenter = 300f; // Max offset from the parent so it can't go too far

    /// <summary>
    /// Tracks which side of the hysteresis band the leader is on; this, not the LineRenderer's
    /// enabled flag, decides which distance threshold applies.
    /// </summary>
    private bool referenceLeaderVisible;

    private enum ReferenceLeaderConnection
    {
        Left,
        Right,
        Top,
        Bottom
    }
    #endregion

    #region State
    [Header("State")]
    public bool isDragging;
    public bool isHovering;
    public bool isInteracting;
    public bool isRefSelected;
    public bool isILSelected;
    #endregion

    #region CurrentValues - Debugging
    [Header("Current Reference")]
    public string currentReference;
    public string previousRef;

    [Header("Current Invert Level")]
    public string currentInvertLevel;
    public string previousIL;

    /// <summary>
    /// Field text captured when editing starts. Undo records compare against these, not previousRef
    /// or previousIL, so several keystrokes produce a single action.
    /// </summary>
    private string editStartRef;
    private string editStartIL;
    #endregion

    [HideInInspector] public ChamberProperties cmproperties;

    [Header("UI HookUp")]
    public GameObject HighlightBackground;

    [Header("Previous RefField Style")]
    public Color prevHighlightColor;

    public FontStyles prevRefFontStyles;
    public float prevRefFontSize;
    public Color prevRefFontColor;

    [Header("Previous ILField Style")]
    public FontStyles prevILFontStyles;

    public float prevILFontSize;
    public Color prevILFontColor;

    private CursorManager cursorManager;
    private Vector3 offset; // Offset between object and mouse
    private TextEditor textscript;
    private ChamberPropertiesManager propertiesManager;
    private HelperTextScript helperTextScript;
    private DrainageTool dt;
    private PanScript panScript;
    private PenCanvas penCanvas;
    private Vector3 prevRefPos;
    private PlotTool plottool;
    private SelectionManager selectionManager;
    private InterfaceManager interfaceManager;



    /// <summary>
    /// Handle for the running HandleFieldVisualChange so that a new intent or a reset can stop it
    /// first.
    /// </summary>
    private Coroutine tabCoroutine;
    /// <summary>
    /// True while focus is moving between the two fields. The deselect handlers return early while
    /// it is set, so a Tab hop does not tear down editing.
    /// </summary>
    private bool switchingInputField = false;
    private Coroutine resizeCoroutine;

    /// <summary>
    /// Field expected to hold focus next. ResizeCoroutine reserves room for an empty IL field only
    /// while this points at it.
    /// </summary>
    private TMP_InputField desiredActiveField;

    private bool prevHighlightEnabled;
    /// <summary>
    /// Set for the length of a drag and cleared one frame after Drop, so the select and click that
    /// come with the release do not open the editor.
    /// </summary>
    private bool suppressReferenceSelection;

    private Coroutine endDragCleanupRoutine;
    #region Start
    /// <summary>
    /// Each global reference falls back to a scene search when GlobalRefs is not ready.
    /// </summary>
    public void Start()
    {
        cursorManager = GlobalRefs.IsReady ? GlobalRefs.Cursor : FindFirstObjectByType<CursorManager>();
        textscript = GlobalRefs.IsReady ? GlobalRefs.TextEditor : FindFirstObjectByType<TextEditor>();
        dt = GlobalRefs.IsReady ? GlobalRefs.DrainageTool : FindFirstObjectByType<DrainageTool>();
        panScript = GlobalRefs.IsReady ? GlobalRefs.PanScript : FindFirstObjectByType<PanScript>();
        penCanvas = GlobalRefs.IsReady ? GlobalRefs.PenCanvas : FindFirstObjectByType<PenCanvas>();
        propertiesManager = GlobalRefs.IsReady ? GlobalRefs.ChamberPropertiesManager : FindFirstObjectByType<ChamberPropertiesManager>();
        helperTextScript = GlobalRefs.IsReady ? GlobalRefs.HelperTextScript : FindFirstObjectByType<HelperTextScript>();
        plottool = GlobalRefs.IsReady ? GlobalRefs.PlotTool : FindFirstObjectByType<PlotTool>();
        selectionManager = GlobalRefs.IsReady ? GlobalRefs.SelectionManager : FindFirstObjectByType<SelectionManager>();
        interfaceManager = GlobalRefs.IsReady ? GlobalRefs.InterfaceManager : FindFirstObjectByType<InterfaceManager>();

        if (cmproperties == null)
            cmproperties = GetComponentInParent<ChamberProperties>();

        if (cmproperties != null && cmproperties.TextSelected != null)
        {
            HighlightBackground = cmproperties.TextSelected;
        }

        // Unsubscribed in OnDestroy. The select, deselect and end-edit listeners added below are
        // left on the fields, which are children of this object and go with it.
        penCanvas.OnPenCanvasLeftClickEvent += BoxDeselect;

        RefInputField.onSelect.AddListener(_ => RefInputSelect());
        RefInputField.onDeselect.AddListener(_ => RefInputDeselect());
        ILInputField.onSelect.AddListener(_ => ILInputSelect());
        ILInputField.onDeselect.AddListener(_ => ILInputDeselect());
        // Resizes a frame later so TextMeshPro has laid out the final text. The undo record is
        // compared with the text held when the edit began.
        RefInputField.onEndEdit.AddListener(_ => { ResizeRectTransform(true); recordReferenceValueAction(RefInputField); });
        ILInputField.onEndEdit.AddListener(_ => { ResizeRectTransform(true); recordReferenceValueAction(ILInputField); });
        RefInputField.onValueChanged.AddListener(OnInputChange);
        ILInputField.onValueChanged.AddListener(OnInputChange);

        ResizeRectTransform();
        prevRefPos = transform.localPosition;

        // An empty field leaves previousRef or previousIL at its serialized value.
        if (RefInputField.text != string.Empty) previousRef = RefInputField.text;
        if (ILInputField.text != string.Empty) previousIL = ILInputField.text;

        // These starting styles are the baselines for the first style action.
        prevRefFontStyles = RefInputField.textComponent.fontStyle;
        prevRefFontSize = RefInputField.textComponent.fontSize;
        prevRefFontColor = RefInputField.textComponent.color;

        prevILFontStyles = ILInputField.textComponent.fontStyle;
        prevILFontSize = ILInputField.textComponent.fontSize;
        prevILFontColor = ILInputField.textComponent.color;


        // If there is no highlight image, the baseline is clear and disabled, and style actions
        // are skipped.
        if (HighlightBackground != null && HighlightBackground.TryGetComponent(out Image bg))
        {
            prevHighlightColor = bg.color;
            prevHighlightEnabled = bg.enabled;
        }
        else
        {
            prevHighlightColor = Color.clear;
            prevHighlightEnabled = false;
            Debug.LogWarning("[PropertiesScript] Selected highlight image is missing.");
        }

        // The LineRenderer is configured before the first update so that it draws in world space.
        SetupReferenceLeader();
        UpdateReferenceLeader();
    }
    #endregion

    #region Update
    public void Update()
    {
        // Dragging ends on mouse up: this frame still moves the label to the release point, then
        // Drop records the final position (unless the event system's drop came first).
        if (isDragging)
        {
            // Outside Select mode the drag freezes in place and isDragging stays set.
            if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
                return;

            // Get mouse position in world space
            Vector3 targetPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // The mouse point is flattened to the label's depth so that the distance clamp and
            // offset stay in the 2D plane.
            targetPos.z = transform.position.z;

            // Constrain to a maximum distance from the parent
            Vector3 parentPos = transform.parent.position;
            // The grab offset from Drag is applied before clamping, so the clamp limits where the
            // label ends up, not where the cursor is.
            targetPos = targetPos + offset;
            Vector3 offsetFromParent = targetPos - parentPos;

            if (offsetFromParent.magnitude > maxDistanceFromCenter)
            {
                // Keeps the direction and limits the length: for an offset of (400, 300), length
                // 500, the result is (240, 180).
                targetPos = parentPos + offsetFromParent.normalized * maxDistanceFromCenter;
            }
            transform.position = targetPos;
            UpdateReferenceLeader();

            if (Input.GetMouseButtonUp(0))
            {
                Drop();
            }
        }

        // Check if any of the text boxes are focused to see if the Tab key has been pressed
        if (isRefSelected || isILSelected)
        {
            // Tab pressed OR Enter/Return pressed
            if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Return))
            {
                // Return moves between fields the same way Tab does.
                HandleTabNavigation();
            }
        }
    }
    #endregion
    #region Deconstructor
    private void OnDestroy()
    {
        if (penCanvas != null)
            penCanvas.OnPenCanvasLeftClickEvent -= BoxDeselect;

        if (RefInputField != null)
            RefInputField.onValueChanged.RemoveListener(OnInputChange);

        if (ILInputField != null)
            ILInputField.onValueChanged.RemoveListener(OnInputChange);
    }
    #endregion

    #region onInput Change
    /// <summary>
    /// Runs on every keystroke in either field. While one field is focused the other's placeholder
    /// is hidden, so an empty sibling does not show prompt text during editing.
    /// </summary>
    private void OnInputChange(string newText)
    {
        // If the reference input field is focused, disable the IL placeholder
        if (RefInputField.isFocused)
        {
            ILInputField.placeholder.gameObject.SetActive(false);
        }

        // If the IL input field is focused, disable the Ref placeholder
        if (ILInputField.isFocused)
        {
            RefInputField.placeholder.gameObject.SetActive(false);
        }
        // Pushes the text to the chamber properties and refits the box at once rather than waiting
        // for end of edit.
        SentToPM();
        ResizeRectTransform();
    }
    #endregion

    #region Input field Selected / Deselected
    /// <summary>
    /// A reference field with no text does not start an edit session: the selection flag stays off
    /// and the editor is closed. The global preset is still applied, so empty labels pick up the
    /// default text style.
    /// </summary>
    public void RefInputSelect()
    {
        if (suppressReferenceSelection)
            return;
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;

        bool hasContent = !string.IsNullOrWhiteSpace(RefInputField.text);
        // Baseline for this edit's undo record, taken before any typing, empty field included.
        editStartRef = RefInputField.text;

        if (!hasContent && cmproperties != null)
        {
            cmproperties.ApplyGlobalReferenceTextPresetIfEmpty();
        }

        if (!hasContent)
        {
            // Keep empty ref fields in collapsed/placeholder state and do not
            // force edit interaction/panels.
            isRefSelected = false;
            // The field is still marked as the intended target, so a later resize or Tab behaves
            // as if it were in use.
            desiredActiveField = RefInputField;
            SetInteracting(false);
            textscript?.CloseEditor();
            return;
        }

        desiredActiveField = RefInputField;
        isRefSelected = true;
        // Focusing selects all the text. OnInputSelectWhileFocused turns this off so a second
        // click places the caret instead.
        RefInputField.onFocusSelectAll = true;

        if (cmproperties != null)
        {
            // Drops the chamber's own selection without side effects so that only the text editor
            // stays open.
            cmproperties.SilentDeselectFromProperties(hideRefs: false);
            cmproperties.ReferenceText.SetActive(true);
            cmproperties.Borders.SetActive(true); // make sure the invert level can see and click it
        }

        RefInputField.placeholder?.gameObject.SetActive(false);
        ILInputField.placeholder?.gameObject.SetActive(false);

        // The editor needs to know the selected field exactly once, even when the
        // same chamber already has chamber properties open.
        SendTextToEditor(RefInputField);

        // We only want the text editor open, not the chamber properties
        propertiesManager?.HideChamberPropertiesPanel();
        SetInteracting(true);

        if (helperTextScript != null)
        {
            helperTextScript.HighlightPrompt(helperTextScript.LeftMouseButton, true);
            if (cmproperties != null && !cmproperties.isdragging)
            {
                helperTextScript.AddHelpText(new KeyValuePair<Sprite, string>(helperTextScript.tabKey, "Next Line"));
            }
        }

        // set for drainage tool
        if (dt != null)
            dt.currentNode = cmproperties;

        // The IL field's background image is hidden half a second later so it does not stay lit
        // while the reference is edited. The deselect handler restores it after the same delay.
        StartCoroutine(DisableImageAfterDelay(ILInputField, 0.5f));
    }

    /// <summary>
    /// Ignored during a Tab hop, because SwitchToField deactivates fields on purpose. Borders stay
    /// up while the chamber is selected or the IL field holds focus.
    /// </summary>
    public void RefInputDeselect()
    {
        if (switchingInputField) return;
        isRefSelected = false;
        // clearSelection false leaves the highlighted range in place for a field that may be
        // reactivated.
        RefInputField.DeactivateInputField(clearSelection: false);
        helperTextScript.active = true;

        // If the bounds are still showing, turn them off
        if (cmproperties.Borders != null && !cmproperties.isSelected && !ILInputField.isFocused)
        {
            cmproperties.Borders.SetActive(false);
        }
        SetInteracting(false);
        StartCoroutine(EnableImageAfterDelay(ILInputField, 0.5f));
    }

    /// <summary>
    /// Mirror of RefInputSelect for the invert-level field. It also switches helper text off while
    /// IL is being edited, and the deselect handler switches it back on.
    /// </summary>
    public void ILInputSelect()
    {
        if (suppressReferenceSelection)
            return;
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;

        bool hasContent = !string.IsNullOrWhiteSpace(ILInputField.text);
        editStartIL = ILInputField.text;

        if (!hasContent && cmproperties != null)
        {
            cmproperties.ApplyGlobalReferenceTextPresetIfEmpty();
        }

        if (!hasContent)
        {
            // Keep empty IL fields in collapsed/placeholder state and do not
            // force edit interaction/panels.
            isILSelected = false;
            desiredActiveField = ILInputField;
            SetInteracting(false);
            if (textscript != null)
                textscript.CloseEditor();
            return;
        }

        desiredActiveField = ILInputField;
        isILSelected = true;
        ILInputField.onFocusSelectAll = true;

        if (cmproperties != null)
        {
            cmproperties.SilentDeselectFromProperties(hideRefs: false);
            if (cmproperties.ReferenceText != null)
                cmproperties.ReferenceText.SetActive(true);

            if (cmproperties.Borders != null)
                cmproperties.Borders.SetActive(true); // make sure the invert level can see and click it
        }

        if (RefInputField.placeholder != null)
            RefInputField.placeholder.gameObject.SetActive(false);

        if (ILInputField.placeholder != null)
            ILInputField.placeholder.gameObject.SetActive(false);

        // The editor needs to know the selected field exactly once, even when the
        // same chamber already has chamber properties open.
        SendTextToEditor(ILInputField);

        // We only want the text editor open, not the chamber properties
        propertiesManager?.HideChamberPropertiesPanel();
        SetInteracting(true);

        if (helperTextScript != null)
        {
            helperTextScript.HighlightPrompt(helperTextScript.LeftMouseButton, true);
            if (cmproperties != null && !cmproperties.isdragging)
            {
                helperTextScript.AddHelpText(new KeyValuePair<Sprite, string>(helperTextScript.tabKey, "Next Line"));
            }
            helperTextScript.active = false;
        }

        // set for drainage tool
        if (dt != null)
            dt.currentNode = cmproperties;

        StartCoroutine(DisableImageAfterDelay(RefInputField, 0.5f));
    }

    /// <summary>
    /// Same as RefInputDeselect, but an empty IL field also collapses so the box shrinks back to
    /// the reference line alone.
    /// </summary>
    public void ILInputDeselect()
    {
        if (switchingInputField) return;

        isILSelected = false;
        ILInputField.DeactivateInputField(clearSelection: false);
        helperTextScript.active = true;

        // Collapse IL box if empty
        HandleILDeactivateCollapse();

        // If the bounds are still showing, turn them off
        if (cmproperties.Borders != null && !cmproperties.isSelected && !RefInputField.isFocused)
        {
            cmproperties.Borders.SetActive(false);
        }
        SetInteracting(false);
        StartCoroutine(EnableImageAfterDelay(RefInputField, 0.5f));
    }
    #endregion

    #region Tab Between Fields
    /// <summary>
    /// Tab and Return swap focus between the two fields. A hop already in progress blocks another,
    /// so holding or repeating the key cannot start overlapping switches.
    /// </summary>
    private void HandleTabNavigation()
    {
        if (switchingInputField) return;

        if (RefInputField.isFocused)
        {
            desiredActiveField = ILInputField;
            StartCoroutine(SwitchToField(RefInputField, ILInputField));
        }
        else if (ILInputField.isFocused)
        {
            desiredActiveField = RefInputField;
            StartCoroutine(SwitchToField(ILInputField, RefInputField));
        }
    }

    /// <summary>
    /// Handles a click on a field that already has focus. The caret moves to the clicked character
    /// instead of selecting everything, and an empty field or missing text component is left alone.
    /// </summary>
    public void OnInputSelectWhileFocused()
    {
        if (suppressReferenceSelection)
            return;
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;

        TMP_InputField targetField = null;

        if (RefInputField != null && RefInputField.isFocused)
            targetField = RefInputField;
        else if (ILInputField != null && ILInputField.isFocused)
            targetField = ILInputField;

        if (targetField == null)
            return;

        if (targetField.textComponent == null || targetField.text.Length == 0)
            return;

        // Ensure we handle this Select immediately after deselect clicking
        targetField.onFocusSelectAll = false;

        SetCharacterCursor(targetField);
    }
    #endregion

    #region Resizing the box
    /// <summary>
    /// Main entry point for user edits or initialisation.
    /// waitForEndOfFrame = true → adds one frame delay (useful right after typing or copy-paste)
    /// waitForEndOfFrame = false → resizes immediately
    /// </summary>
    public void ResizeRectTransform(bool waitForEndOfFrame = false)
    {
        if (RefInputField == null || ILInputField == null)
        {
            Debug.LogWarning("ResizeRectTransform: RefInputField or ILInputField is not assigned.");
            return;
        }

        if (!RefInputField.gameObject.activeInHierarchy || !ILInputField.gameObject.activeInHierarchy)
            return;

        // When both fields are empty the reference placeholder is shown, so the box still has
        // something to measure and draw.
        if (string.IsNullOrEmpty(RefInputField.text) && string.IsNullOrEmpty(ILInputField.text))
        {
            RefInputField.placeholder.gameObject.SetActive(true);
        }

        // Cancel any ongoing / pending resize coroutine
        if (resizeCoroutine != null)
        {
            StopCoroutine(resizeCoroutine);
            resizeCoroutine = null;
        }

        resizeCoroutine = StartCoroutine(ResizeCoroutine(waitForEndOfFrame));
    }

    /// <summary>
    /// Internal coroutine that does the actual sizing work.
    /// The IL field takes no space when it is empty and not the active target.
    /// </summary>
    private IEnumerator ResizeCoroutine(bool waitForEndOfFrame)
    {
        if (waitForEndOfFrame)
            yield return new WaitForEndOfFrame();

        if (RefInputField == null || ILInputField == null) yield break;

        // Text meshes are rebuilt first so that the preferred sizes reflect the current text
        // rather than last frame's.
        RefInputField.textComponent.ForceMeshUpdate();
        ILInputField.textComponent.ForceMeshUpdate();

        bool hasRef = !string.IsNullOrEmpty(RefInputField.text);
        bool hasIL = !string.IsNullOrEmpty(ILInputField.text);

        bool ilIsActiveTarget = desiredActiveField == ILInputField;

        // Preferred values from real text OR placeholder
        Vector2 refPref = hasRef
            ? RefInputField.textComponent.GetPreferredValues()
            : (RefInputField.placeholder as TextMeshProUGUI)?.GetPreferredValues() ?? Vector2.zero;

        Vector2 ilPref;
        if (hasIL)
        {
            ilPref = ILInputField.textComponent.GetPreferredValues();
        }
        else if (ilIsActiveTarget)
        {
            ilPref = (ILInputField.placeholder as TextMeshProUGUI)?.GetPreferredValues() ?? Vector2.zero;
        }
        else
        {
            ilPref = Vector2.zero;
        }

        // Width fits the longer line: 120 and 90 with padding 25 gives 145.
        float newWidth = Mathf.Max(refPref.x, ilPref.x) + padding;

        // The gap is negative, so the IL line overlaps the reference line by 4 units to keep the
        // two lines tight.
        float gap = -4f;

        float newHeight;
        // Height for the two cases: reference 30 alone gives 30, and reference 30 plus IL 28 gives
        // 54.
        if (!hasIL && !ilIsActiveTarget)
        {
            // IL box not in use, don't reserve space for it
            newHeight = refPref.y;
        }
        else
        {
            // IL in use or user is about to edit it, reserve room so it doesn't overlap Ref
            newHeight = refPref.y + ilPref.y + gap;
        }

        // Update the ref and IL fields' heights
        RectTransform refRect = RefInputField.GetComponent<RectTransform>();
        refRect.sizeDelta = new Vector2(refRect.sizeDelta.x, refPref.y);

        RectTransform ilRect = ILInputField.GetComponent<RectTransform>();
        ilRect.sizeDelta = new Vector2(ilRect.sizeDelta.x, ilPref.y);

        Vector2 pos = ilRect.anchoredPosition;
        if (!hasIL && !ilIsActiveTarget)
        {
            pos.y = 0f;
        }
        else
        {
            // The IL field sits just below the reference: with a reference height of 30 it goes to
            // y = -26.
            pos.y = -( refPref.y + gap );
        }
        ilRect.anchoredPosition = pos;

        // Resize the parent container's height and width
        RectTransform parentRect = GetComponent<RectTransform>();
        parentRect.sizeDelta = new Vector2(newWidth, newHeight);

        RectTransform refTextRect = RefInputField.textComponent.rectTransform;
        // Text rects are stretched to fill their fields so the resized heights do not clip or
        // offset the text.
        refTextRect.offsetMin = Vector2.zero;
        refTextRect.offsetMax = Vector2.zero;

        RectTransform ilTextRect = ILInputField.textComponent.rectTransform;
        ilTextRect.offsetMin = Vector2.zero;
        ilTextRect.offsetMax = Vector2.zero;

        // The box edges have moved, so the leader is recomputed against the new size.
        UpdateReferenceLeader();
        resizeCoroutine = null;
    }


    #endregion

    #region Box Highlighting
    /// <summary>
    /// Clicking an empty label leaves it non-interactive and lets the plot tool handle the click as
    /// usual. A label with text blocks the plot tool's interaction and shows borders.
    /// </summary>
    public void BoxClick() //Box Click event
    {
        if (suppressReferenceSelection)
            return;
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;

        bool hasText = !string.IsNullOrWhiteSpace(RefInputField.text) ||
                       !string.IsNullOrWhiteSpace(ILInputField.text);

        // Only block PlotTool.Interact when we actually have text
        plottool.PlotInteractOverride = hasText;

        if (hasText)
        {
            SetInteracting(true);
        }
        else
        {
            // keep it non-interactive until text actually exists
            SetInteracting(false);
        }

        if (cmproperties != null && cmproperties.Borders != null && hasText)
            cmproperties.Borders.SetActive(true);//Show borders
    }
    #endregion

    #region Mouse Down (Any Selected Chamber)
    /// <summary>
    /// Called on every left click on the pen canvas. Labels that are idle return at once, so only
    /// the one in use is reset.
    /// </summary>
    public void BoxDeselect() //On Mouse down
    {
        // Only react if this chamber was actually in "selection state"
        if (!isRefSelected && !isILSelected && !isInteracting && !isDragging)
            return;
        plottool.PlotInteractOverride = false;

        // Cancel any drag interaction on this chamber
        isDragging = false;

        if (panScript != null)
        {
            panScript.InteractingObj = null;
            panScript.isObjectDragging = false;
            panScript.isPanning = false;
        }

        // Clean up text edit state so this chamber is fully idle
        ResetTextFieldInteractionState();

        // Tidy up visuals
        if (cmproperties != null && cmproperties.Borders != null)
            cmproperties.Borders.SetActive(false);

        if (helperTextScript != null)
            helperTextScript.ClearHelpTexts(true);
    }
    #endregion

    #region Dragging
    /// <summary>
    /// Start of a drag. Input fields are made non-interactable and focus is cleared, so the release
    /// cannot start an edit. The grab offset is stored so the label does not jump to the cursor.
    /// </summary>
    public void Drag()
    {
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;
        // Cleared only by FinishReferenceDrag.
        suppressReferenceSelection = true;
        panScript.InteractingObj = cmproperties.gameObject;
        panScript.isObjectDragging = true;
        panScript.isPanning = false;
        interfaceManager.ExitMenu();
        cursorManager.Default();

        // make sure the user can't edit text while dragging & close the editor.
        textscript?.CloseEditor();
        isRefSelected = false;
        isILSelected = false;
        isInteracting = false;

        // Cancel any in-progress input field editing
        if (RefInputField != null)
        {
            RefInputField.DeactivateInputField(clearSelection: false);
            RefInputField.interactable = false;
        }

        if (ILInputField != null)
        {
            ILInputField.DeactivateInputField(clearSelection: false);
            ILInputField.interactable = false;
        }

        // Deselect anything that might be active in EventSystem
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }

        // Disable the helper text
        if (helperTextScript != null)
            helperTextScript.ClearHelpTexts(true);

        // make sure the Chamber properties are closed
        if (cmproperties != null)
        {
            interfaceManager.ExitMenu();                  // Close Chamber Properties UI

            if (cmproperties.Borders != null)
                cmproperties.Borders.SetActive(true);     // show all bounds

            if (cmproperties.selectedBox != null)
                cmproperties.selectedBox.gameObject.SetActive(false);
        }


        // This is used to get the offset between the reference box and the mouse position
        Vector3 mousePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        mousePos.z = transform.position.z; // Ensure it's at the correct depth
        // With the label at (10, 5) and the mouse at (12, 4), the offset is (-2, 1). Update adds
        // this back to the mouse position each frame.
        offset = transform.position - mousePos;

        isDragging = true;
    }

    /// <summary>
    /// Ends a drag and records a single Move action when the local position changed. prevRefPos
    /// becomes the new baseline for the next move.
    /// </summary>
    public void Drop()
    {
        if (!isDragging)
            return;

        helperTextScript?.UnHighlightAll();
        cursorManager?.Default();
        isDragging = false;
        if (panScript != null)
        {
            panScript.InteractingObj = null;
            panScript.isObjectDragging = false;
            panScript.isPanning = false;
        }
        if (dt != null)
            dt.NodeHovering = false;

        // Position change recording.
        if (transform.localPosition != prevRefPos)
            recordReferencePositionChange();
        prevRefPos = transform.localPosition;
        UpdateReferenceLeader();

        // Finish the drag cleanup one frame later.
        if (endDragCleanupRoutine != null)
            StopCoroutine(endDragCleanupRoutine);
        // A new drop cancels any pending cleanup, so only one restores the fields.
        endDragCleanupRoutine = StartCoroutine(FinishReferenceDrag());
    }

    /// <summary>
    /// Runs one frame after Drop, so the mouse-up select events on that frame still find
    /// suppressReferenceSelection set and are ignored. After that the fields are re-enabled and the
    /// flag is cleared.
    /// </summary>
    private IEnumerator FinishReferenceDrag()
    {
        // 1-frame delay before resetting interaction flags.
        yield return null;

        isRefSelected = false;
        isILSelected = false;
        isInteracting = false;

        // Ensure both inputs are interactable again and reset the
        // desiredActiveField slot.
        desiredActiveField = RefInputField;

        if (RefInputField != null)
        {
            RefInputField.DeactivateInputField(clearSelection: false);
            RefInputField.interactable = true;
        }

        if (ILInputField != null)
        {
            ILInputField.DeactivateInputField(clearSelection: false);
            ILInputField.interactable = true;
        }

        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);

        // Close the text editor that may be showing.
        textscript?.CloseEditor();

        // Turn off the dragged chamber's borders / selection box so
        // the just-finished drag doesn't leave a selection visual on screen.
        if (cmproperties != null)
        {
            if (cmproperties.Borders != null)
                cmproperties.Borders.SetActive(false);

            if (cmproperties.selectedBox != null)
                cmproperties.selectedBox.gameObject.SetActive(false);
        }

        // Release the plot-tool interaction override.
        if (plottool != null)
            plottool.PlotInteractOverride = false;

        SetInteracting(false);

        suppressReferenceSelection = false;
        endDragCleanupRoutine = null;
    }
    #endregion

    #region Box Hover
    /// <summary>
    /// Hovering shows borders and stops the plot tool from reacting under the label. The edit hint
    /// is shown only while nothing here is selected or being dragged.
    /// </summary>
    public void Hover()
    {
        if (isDragging)
            return;
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;
        
        isHovering = true;
        plottool.PlotInteractOverride = true;
        cmproperties.Borders.SetActive(true);//Show borders

        if (helperTextScript != null && !cmproperties.isdragging && !isRefSelected && !isILSelected && !cmproperties.isSelected)
        {
            helperTextScript.AddHelpText(new KeyValuePair<Sprite, string>(helperTextScript.LeftMouseButton, "Edit / Move"));
        }
    }

    /// <summary>
    /// Borders stay visible while either field has focus. Helper text is not touched while a field
    /// is selected. If the pointer is still over the pen canvas, its own hints come back unless the
    /// chamber is selected.
    /// </summary>
    public void ExitHover()
    {
        if (isDragging) return;

        isHovering = false;

        if (!RefInputField.isFocused && !ILInputField.isFocused)
        {
            cmproperties.Borders.SetActive(false);//Hide borders
        }
        if (!isDragging)
        {
            plottool.PlotInteractOverride = false;
        }

        if (helperTextScript != null)
        {
            if(isRefSelected || isILSelected)
                return;
            // Only allow the helper text to update if the chamber isn't also selected
            if (!penCanvas.ishovering)
            {
                helperTextScript.ClearHelpTexts(true);
            }
            else if (!cmproperties.isSelected)
            {
                penCanvas.SetHelpTexts();
            }
        }
    }
    #endregion

    #region Potential Drag Event
    /// <summary>
    /// Marks this chamber as the pan target on press, before a drag is confirmed, so the pan script
    /// does not pan the view instead.
    /// </summary>
    public void PotentialDragEvent()
    {
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;
        if (panScript == null || cmproperties == null) return;
        panScript.InteractingObj = cmproperties.gameObject;
    }
    #endregion

    #region External Reference Changes

    // CP-initiated change (history / redo / overwrite). Commits regardless
    // of focus state — losing focus should still leave the text saved.
    public void CommitExternalRefChange(string newRef, string newIL)
    {
        if (newRef != RefInputField.text)
        {
            previousRef = RefInputField.text;
            RefInputField.SetTextWithoutNotify(newRef);
            currentReference = newRef;
        }
        if (newIL != ILInputField.text)
        {
            previousIL = ILInputField.text;
            ILInputField.SetTextWithoutNotify(newIL);
            currentInvertLevel = newIL;
        }
        ResizeRectTransform(true);
    }

    // Live preview during drag. Skips prev* bookkeeping since the change
    // isn't committed yet — final SetReference call commits.
    public void CommitExternalRefChangeLive(string newRef, string newIL)
    {
        if (newRef != RefInputField.text)
        {
            RefInputField.SetTextWithoutNotify(newRef);
            currentReference = newRef;
        }
        if (newIL != ILInputField.text)
        {
            ILInputField.SetTextWithoutNotify(newIL);
            currentInvertLevel = newIL;
        }
        ResizeRectTransform();
    }

    #endregion
    #region Action Manager
    public void recordReferenceValueAction(TMP_InputField input)
    {
        // Gate: suppress-flag (our own edits). A Tab hop ends the field's edit, so it is recorded
        // here: the next select moves the baseline on, and an edit skipped now would be lost.
        if (cmproperties != null && cmproperties.suppressRefChangeRecording) return;

        if (input == RefInputField)
        {
            // An edit that ends on the starting text adds no action.
            if (input.text == editStartRef) return; // typed nothing; no action
            var payload = new TextPayload
            {
                objectCode = cmproperties.code,
                prevText = editStartRef,
                newText = input.text,
                fieldType = "Reference"
            };
            ActionManager.Instance?.AddAction(
                "Edit Chamber Reference Text",
                ActionManager.ActionType.Reference,
                JsonUtility.ToJson(payload),
                "Chamber");

            // Keep the legacy mirror in sync for other readers (DB writes on save).
            previousRef = input.text;
            editStartRef = input.text; // so a follow-up edit has the right prev
            cmproperties?.MarkUnsaved();
        }
        else if (input == ILInputField)
        {
            if (input.text == editStartIL) return;
            var payload = new TextPayload
            {
                objectCode = cmproperties.code,
                prevText = editStartIL,
                newText = input.text,
                fieldType = "IL"
            };
            ActionManager.Instance?.AddAction(
                "Edit IL Text",
                ActionManager.ActionType.Reference,
                JsonUtility.ToJson(payload),
                "Chamber");
            // Keep the legacy mirror in sync for other readers (DB writes on save).
            previousIL = input.text;
            editStartIL = input.text; // so a follow-up edit has the right prev
            cmproperties?.MarkUnsaved();
        }
    }

    private void recordReferencePositionChange()
    {
        if (ActionManager.Instance != null)
        {
            var payload = new MovePayload
            {
                objectCode = cmproperties.code,
                prevPosition = prevRefPos,
                newPosition = this.transform.localPosition
            };
            ActionManager.Instance.AddAction("Move Chamber Reference", ActionType.Move, JsonUtility.ToJson(payload), "ChamberRef");
            cmproperties?.MarkUnsaved();
        }
    }

    /// <summary>
    /// Adds a single style action for a field when its font style, size or colour, or the shared
    /// highlight colour or visibility, differs from the last recorded baseline. The highlight
    /// baseline is shared by both fields, so a highlight change is recorded once, against whichever
    /// field is passed first.
    /// </summary>
    public void recordChamberRefStyleAction(TMP_InputField input)
    {
        if (ActionManager.Instance == null) return;

        if (input == null || input.textComponent == null || HighlightBackground == null)
            return;

        // Refetches the highlight object in case the chamber replaced it after Start.
        if (cmproperties != null && cmproperties.TextSelected != null)
        {
            HighlightBackground = cmproperties.TextSelected;
        }

        if (HighlightBackground == null || !HighlightBackground.TryGetComponent(out Image highlightImg))
            return;

        bool isRef = input == RefInputField;
        TMP_Text text = input.textComponent;

        FontStyles styles = text.fontStyle;
        float size = text.fontSize;
        Color col = text.color;
        Color highlightCol = highlightImg.color;
        bool highlightEnabled = highlightImg.enabled;

        // per-field "prev" baselines
        FontStyles prevStyles = isRef ? prevRefFontStyles : prevILFontStyles;
        float prevSize = isRef ? prevRefFontSize : prevILFontSize;
        Color prevColor = isRef ? prevRefFontColor : prevILFontColor;

        // highlight baselines
        Color prevHighlightCol = prevHighlightColor;
        bool prevHighlightEnabledLocal = prevHighlightEnabled;

        bool changed =
            prevStyles != styles ||
            Mathf.Abs(prevSize - size) > Mathf.Epsilon ||
            prevColor != col ||
            prevHighlightCol != highlightCol ||
            prevHighlightEnabledLocal != highlightEnabled;

        if (!changed) return;

        var payload = new TextStylePayload
        {
            objectCode = cmproperties.code,
            fieldType = isRef ? "Reference" : "IL",

            prevFontStyles = prevStyles,
            newFontStyles = styles,

            prevFontSize = prevSize,
            newFontSize = size,

            prevFontColor = prevColor,
            newFontColor = col,

            prevHighlightColor = prevHighlightCol,
            newHighlightColor = highlightCol,

            prevHighlightEnabled = prevHighlightEnabledLocal,
            newHighlightEnabled = highlightEnabled
        };

        ActionManager.Instance.AddAction(
            "[Chamber Reference] Text Style Change",
            ActionManager.ActionType.Edit,
            JsonUtility.ToJson(payload),
            "ChamberRef"
        );

        // Moves the baselines forward so the next comparison starts from the style just recorded.
        if (isRef)
        {
            prevRefFontStyles = styles;
            prevRefFontSize = size;
            prevRefFontColor = col;
        }
        else
        {
            prevILFontStyles = styles;
            prevILFontSize = size;
            prevILFontColor = col;
        }

        prevHighlightColor = highlightCol;
        prevHighlightEnabled = highlightEnabled;
    }


    #endregion

    #region Reference Leader Connector
    private void SetupReferenceLeader()
    {
        if (referenceLeader == null)
            return;

        referenceLeader.useWorldSpace = true;
        referenceLeader.positionCount = 0;
        referenceLeader.enabled = false;
        referenceLeaderVisible = false;
    }

    /// <summary>
    /// Draws the leader from the nearest edge of the chamber to a side of the label. Nothing is
    /// drawn when both fields are blank or whitespace. The hide and show distances stop the line
    /// flickering near the threshold.
    /// </summary>
    public void UpdateReferenceLeader()
    {
        if (referenceLeader == null || cmproperties == null)
            return;

        RectTransform chamberRect = GetLeaderChamberRect();
        RectTransform referenceRect = GetComponent<RectTransform>();

        if (chamberRect == null || referenceRect == null)
        {
            HideReferenceLeader();
            return;
        }

        bool hasReferenceText =
            (RefInputField != null && !string.IsNullOrWhiteSpace(RefInputField.text)) ||
            (ILInputField != null && !string.IsNullOrWhiteSpace(ILInputField.text));

        if (!hasReferenceText)
        {
            HideReferenceLeader();
            return;
        }

        Vector3 chamberCentre = chamberRect.TransformPoint(chamberRect.rect.center);
        Vector3 referenceCentre = referenceRect.TransformPoint(referenceRect.rect.center);

        ReferenceLeaderConnection connection = GetBestReferenceConnection(referenceRect, chamberCentre);
        Vector3 referenceConnection = GetReferenceConnectionPoint(referenceRect, connection);

        Vector3 chamberConnection = GetClosestRectEdgePoint(chamberRect, referenceConnection);

        // Both ends go to z 0 so distance and drawing stay in the plane.
        chamberConnection.z = 0f;
        referenceConnection.z = 0f;

        float distance = Vector2.Distance(chamberConnection, referenceConnection);

        if (referenceLeaderVisible)
        {
            if (distance <= leaderHideDistance)
            {
                HideReferenceLeader();
                return;
            }
        }
        else
        {
            // A hidden leader stays hidden until the gap reaches the show distance.
            if (distance < leaderShowDistance)
                return;

            referenceLeaderVisible = true;
        }

        BuildReferenceLeader(chamberConnection, referenceConnection, connection);
    }

    /// <summary>
    /// Chooses which side of the label the leader attaches to. If the chamber lies within the
    /// label's x span (plus tolerance), top or bottom is used, based on vertical position.
    /// Otherwise the nearer of the left and right edge midpoints is used, and a tie picks left.
    /// </summary>
    private ReferenceLeaderConnection GetBestReferenceConnection(RectTransform referenceRect, Vector3 chamberCentre)
    {
        Vector3[] corners = new Vector3[4];
        referenceRect.GetWorldCorners(corners);

        // World corner order:
        // 0 = bottom left
        // 1 = top left
        // 2 = top right
        // 3 = bottom right

        Vector3 left = (corners[0] + corners[1]) * 0.5f;
        Vector3 right = (corners[2] + corners[3]) * 0.5f;

        float minX = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
        float maxX = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);

        bool chamberHorizontallyAlignedWithReferenceBox =
            chamberCentre.x >= minX - verticalAlignmentTolerance &&
            chamberCentre.x <= maxX + verticalAlignmentTolerance;

        if (chamberHorizontallyAlignedWithReferenceBox)
        {
            Vector3 referenceBoxCentre =
                (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;

            // Chamber appears below the reference box world-space point.
            // Connect to the bottom edge's centre, which is the y-less edge.
            if (chamberCentre.y < referenceBoxCentre.y)
                return ReferenceLeaderConnection.Bottom;

            // Chamber appears above the reference box world-space point.
            // Connect to the top edge's centre, which is the y-plus edge.
            return ReferenceLeaderConnection.Top;
        }

        float distToLeft = (chamberCentre - left).sqrMagnitude;
        float distToRight = (chamberCentre - right).sqrMagnitude;

        if (distToLeft <= distToRight)
        {
            return ReferenceLeaderConnection.Left;
        }
        if (distToRight <= distToLeft)
        {
            return ReferenceLeaderConnection.Right;
        }

        return ReferenceLeaderConnection.Left;
    }
    private Vector3 GetReferenceConnectionPoint(RectTransform rect, ReferenceLeaderConnection connection)
    {
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);

        switch (connection)
        {
            case ReferenceLeaderConnection.Left:
                return (corners[0] + corners[1]) * 0.5f;

            case ReferenceLeaderConnection.Top:
                return (corners[1] + corners[2]) * 0.5f;

            case ReferenceLeaderConnection.Right:
                return (corners[2] + corners[3]) * 0.5f;

            case ReferenceLeaderConnection.Bottom:
                return (corners[3] + corners[0]) * 0.5f;
        }

        // Reached only if connection holds a value outside the enum.
        return transform.position;
    }
    /// <summary>
    /// Top and bottom give a straight two-point line. Left and right give three points, stepping
    /// outward by leaderElbowLength before the line turns to the chamber.
    /// </summary>
    private void BuildReferenceLeader(Vector3 chamberConnection, Vector3 referenceConnection, ReferenceLeaderConnection connection)
    {
        referenceLeader.enabled = true;

        // Top and bottom connections should be direct.
        // Left and right connections should make a small outward elbow first.
        if (connection == ReferenceLeaderConnection.Top ||
            connection == ReferenceLeaderConnection.Bottom)
        {
            referenceLeader.positionCount = 2;
            referenceLeader.SetPosition(0, chamberConnection);
            referenceLeader.SetPosition(1, referenceConnection);
            return;
        }

        Vector3 outwardOffset = new Vector3(
            connection == ReferenceLeaderConnection.Left ? -leaderElbowLength : leaderElbowLength,
            0f,
            0f
        );

        Vector3 referenceElbow = referenceConnection + outwardOffset;
        referenceElbow.z = 0f;

        referenceLeader.positionCount = 3;
        referenceLeader.SetPosition(0, chamberConnection);
        referenceLeader.SetPosition(1, referenceElbow);
        referenceLeader.SetPosition(2, referenceConnection);
    }

    private void HideReferenceLeader()
    {
        referenceLeaderVisible = false;

        if (referenceLeader == null)
            return;

        referenceLeader.positionCount = 0;
        referenceLeader.enabled = false;
    }

    /// <summary>
    /// The leader attaches to an enclosing AcoScript rect if there is one, so labels inside one
    /// draw to that object rather than to the chamber alone.
    /// </summary>
    private RectTransform GetLeaderChamberRect()
    {
        if (cmproperties == null)
            return null;

        AcoScript aco = cmproperties.GetComponentInParent<AcoScript>();
        if (aco != null)
        {
            RectTransform acoRect = aco.GetComponent<RectTransform>();
            if (acoRect != null)
                return acoRect;
        }

        return cmproperties.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Point on the rect's outline nearest the target, in local space. A point outside is clamped
    /// onto the rect. A point inside is pushed out through the nearest side. With rect x -10..10
    /// and y -5..5, (3, 4) goes to (3, 5).
    /// </summary>
    private Vector3 GetClosestRectEdgePoint(RectTransform rect, Vector3 targetWorldPosition)
    {
        Vector3 localTargetPoint = rect.InverseTransformPoint(targetWorldPosition);
        Rect r = rect.rect;

        bool insideX = localTargetPoint.x >= r.xMin && localTargetPoint.x <= r.xMax;
        bool insideY = localTargetPoint.y >= r.yMin && localTargetPoint.y <= r.yMax;

        Vector3 edgePoint = localTargetPoint;

        if (!insideX || !insideY)
        {
            edgePoint.x = Mathf.Clamp(localTargetPoint.x, r.xMin, r.xMax);
            edgePoint.y = Mathf.Clamp(localTargetPoint.y, r.yMin, r.yMax);
        }
        else
        {
            float leftDistance = Mathf.Abs(localTargetPoint.x - r.xMin);
            float rightDistance = Mathf.Abs(r.xMax - localTargetPoint.x);
            float bottomDistance = Mathf.Abs(localTargetPoint.y - r.yMin);
            float topDistance = Mathf.Abs(r.yMax - localTargetPoint.y);

            float smallest = Mathf.Min(leftDistance, rightDistance, bottomDistance, topDistance);

            if (smallest == leftDistance)
                edgePoint.x = r.xMin;
            else if (smallest == rightDistance)
                edgePoint.x = r.xMax;
            else if (smallest == bottomDistance)
                edgePoint.y = r.yMin;
            else
                edgePoint.y = r.yMax;
        }

        edgePoint.z = 0f;

        return rect.TransformPoint(edgePoint);
    }
    #endregion

    #region Tabbing / Movings
    /// <summary>
    /// Cancels any visual switch and resets intent to the reference field. An empty IL is hidden
    /// (placeholder and image) and the box is resized next frame.
    /// </summary>
    public void ClearFieldIntentAndCollapseIfEmpty()
    {
        if (tabCoroutine != null) { StopCoroutine(tabCoroutine); tabCoroutine = null; }
        switchingInputField = false;

        isRefSelected = false;
        isILSelected = false;
        desiredActiveField = RefInputField;

        if (ILInputField != null && string.IsNullOrWhiteSpace(ILInputField.text))
        {
            if (ILInputField.placeholder != null)
                ILInputField.placeholder.gameObject.SetActive(false);

            var img = ILInputField.GetComponent<Image>();
            if (img != null) img.enabled = false;
        }

        ResizeRectTransform(true);
    }

    /// <summary>
    /// Reports true for the whole drag even when the cursor leaves the box. An overlay canvas uses
    /// a null camera for the hit test.
    /// </summary>
    public bool IsPointerInteractingWithReference()
    {
        if (!gameObject.activeInHierarchy)
            return false;

        if (isDragging)
            return true;

        RectTransform rect = GetComponent<RectTransform>();
        if (rect == null)
            return false;

        Canvas canvas = GetComponentInParent<Canvas>();
        Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            ? canvas.worldCamera
            : null;

        return RectTransformUtility.RectangleContainsScreenPoint(
            rect,
            Input.mousePosition,
            cam
        );
    }

    #endregion

    /// <summary>
    /// Ensures any changes made to local variables are reflected immediately in the UI.
    /// Text and name are synced with the RefInputField.
    /// Width is adjusted based on the preferred width of the RefInputField text plus a buffer.
    /// </summary>

    public void syncVariables()
    {
        currentReference = RefInputField.text;
        RefInputField.text = RefInputField.text;

        if (cmproperties != null && !string.IsNullOrEmpty(RefInputField.text))
        {
            // A chamber with an empty reference keeps its previous object name.
            cmproperties.gameObject.name = RefInputField.text;
        }

        RectTransform rectTransform = GetComponent<RectTransform>();

        float preferredWidth = RefInputField.textComponent.GetPreferredValues().x;
        float buffer = 10f;
        rectTransform.sizeDelta = new Vector2(preferredWidth + buffer, rectTransform.sizeDelta.y);

        ResizeRectTransform();
    }

    #region Input Field movement between IL and REF 

    /// <summary>
    /// Collapses the selection to the character under the mouse. The index is clamped to 0..length
    /// so a click past the end lands at the end.
    /// </summary>
    private void SetCharacterCursor(TMP_InputField inputField)
    {
        if (inputField == null || inputField.textComponent == null)
            return;

        TMP_Text textComponent = inputField.textComponent;
        textComponent.ForceMeshUpdate();

        Camera cam = (textComponent.canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            ? null
            : textComponent.canvas.worldCamera;

        int index = TMP_TextUtilities.GetCursorIndexFromPosition(textComponent, Input.mousePosition, cam);
        index = Mathf.Clamp(index, 0, inputField.text.Length);

        inputField.caretPosition = index;
        inputField.selectionAnchorPosition = index;
        inputField.selectionFocusPosition = index;
    }

    /// <summary>
    /// Keeps the pan script's target in step with isInteracting: set means this chamber owns
    /// pointer input, and cleared means panning is released.
    /// </summary>
    private void SetInteracting(bool value)
    {
        isInteracting = value;

        if (value)
        {
            panScript.InteractingObj = cmproperties.gameObject;
        }
        else
        {
            panScript.InteractingObj = null;
            panScript.isObjectDragging = false;
        }
    }

    #endregion

    #region Send to Chamber Properties Manager

    public void SentToPM()
    {
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;

        if (propertiesManager != null)
        {
            syncVariables();
            if (!cmproperties.Borders.activeSelf)
            {
                cmproperties.Borders.SetActive(true);
            }
        }
    }

    public void SendTextToEditor(TMP_InputField inputfield)
    {
        if (selectionManager != null && selectionManager.currentMode != SelectionManager.Mode.drag)
            return;

        if (textscript == null)
        {
            textscript = FindFirstObjectByType<TextEditor>();
        }

        // An empty field is not passed to the editor.
        if (inputfield.text != string.Empty)
        {
            // Get the rect transform of the input field
            RectTransform rect = inputfield.gameObject.GetComponent<RectTransform>();

            textscript.SendInputField(inputfield, rect);
        }
    }
    #endregion

    /// <summary>
    /// Neither coroutine is cancelled. A select and deselect within half a second leave the last
    /// one to finish deciding whether the image shows.
    /// </summary>
    private IEnumerator DisableImageAfterDelay(TMP_InputField inputField, float delay)
    {
        yield return new WaitForSeconds(delay);

        inputField.gameObject.GetComponent<Image>().enabled = false;
    }
    private IEnumerator EnableImageAfterDelay(TMP_InputField inputField, float delay)
    {
        yield return new WaitForSeconds(delay);

        inputField.gameObject.GetComponent<Image>().enabled = true;
    }

    #region Field Intent helpers
    /// <summary>
    /// Notify that the user intends to edit a specific field by sending its visuals to the text editor.
    /// Safe cancel of any in-flight visual change, then start the visual-change coroutine.
    /// When positionEditor is false, only the visuals switch and the editor is not repositioned.
    /// </summary>
    public void NotifyFieldIntent(TMP_InputField targetField, bool positionEditor = true)
    {
        if (targetField == null) return;
        if (!isActiveAndEnabled)
            return;

        desiredActiveField = targetField;

        // Stop any in-flight visual change
        if (tabCoroutine != null)
        {
            StopCoroutine(tabCoroutine);
            tabCoroutine = null;
            switchingInputField = false;
        }

        tabCoroutine = StartCoroutine(HandleFieldVisualChange(targetField, positionEditor));
    }

    private IEnumerator HandleFieldVisualChange(TMP_InputField target, bool positionTextEditor = true)
    {
        if (target == null || textscript == null)
            yield break;

        // Mark the switch as in progress so the deselect handlers ignore
        // focus changes that happen inside this coroutine.
        if (cmproperties == null)
            yield break;
        switchingInputField = true;

        // The finally block clears switchingInputField even if the coroutine is stopped or the
        // object is destroyed mid-wait.
        try
        {
            // wait 2 frames for state to settle
            yield return null;
            // Two frames let focus and select events from the click settle before the visuals are
            // changed.
            yield return null;

            bool hasRefText = !string.IsNullOrEmpty(RefInputField.text);
            bool hasILText = !string.IsNullOrEmpty(ILInputField.text);
            bool hasAnyNamedText = hasRefText || hasILText;

            bool targetIsRef = target == RefInputField;
            bool targetIsIL = target == ILInputField;

            RefInputField.interactable = true;
            ILInputField.interactable = true;

            // VISUAL LOGIC
            if (RefInputField.placeholder != null)
            {
                // The reference prompt appears only while both lines are empty. The IL prompt
                // appears only while IL is empty and targeted.
                bool showRefPlaceholder =
                    !hasAnyNamedText && targetIsRef;

                RefInputField.placeholder.gameObject.SetActive(showRefPlaceholder);
            }

            if (ILInputField.placeholder != null)
            {
                bool showILPlaceholder =
                    !hasILText && targetIsIL;

                ILInputField.placeholder.gameObject.SetActive(showILPlaceholder);
            }

            if (cmproperties.ReferenceText != null)
            {
                cmproperties.ReferenceText.gameObject.SetActive(true);
            }

            ResizeRectTransform(true);

            if (positionTextEditor)
            {
                if (cmproperties.Borders != null)
                    cmproperties.Borders.SetActive(true);

                // The chamber's own rect is excluded so the editor is placed clear of the chamber.
                var exclude = new System.Collections.Generic.List<RectTransform>();
                var rt = cmproperties.GetComponent<RectTransform>();
                if (rt != null) exclude.Add(rt);

                var targetRect = target.GetComponent<RectTransform>();
                textscript.SendInputField(target, targetRect, exclude);

                if (helperTextScript != null && !cmproperties.isdragging)
                {
                    helperTextScript.AddHelpText(
                        new KeyValuePair<Sprite, string>(helperTextScript.tabKey, "Next Line")
                    );
                }
            }

        }
        finally
        {
            switchingInputField = false;
            tabCoroutine = null;
        }
    }

    /// <summary>
    /// Collapses only when IL is empty. The intended target goes back to the reference, so the
    /// resize next frame stops reserving IL space.
    /// </summary>
    private void HandleILDeactivateCollapse()
    {
        if (ILInputField == null) return;

        if (!string.IsNullOrEmpty(ILInputField.text))
            return; // keep IL visible if it has text

        // After IL deselect, if user is not tabbing or clicking back, we can revert to Ref
        // but we do it here so visuals are consistent.
        desiredActiveField = RefInputField;

        if (ILInputField.placeholder != null)
        {
            ILInputField.placeholder.gameObject.SetActive(false);
        }

        var img = ILInputField.GetComponent<Image>();
        if (img != null)
            img.enabled = false;

        ResizeRectTransform(true);
    }

    // Performs a single active-hop transition.
    // HandleFieldVisualChange deliberately performs NO deactivation;
    // this coroutine is the sole owner of field deactivation so the hop
    // is never duplicated.
    private IEnumerator SwitchToField(TMP_InputField from, TMP_InputField to, bool resizeAfter = true)
    {
        // Set before anything else so the deselect handlers fired by the deactivations below
        // return early.
        switchingInputField = true;

        if (from == null || to == null)
        {
            switchingInputField = false;
            yield break;
        }

        // Always clear EventSystem selection first so the losing field
        // does not stay selected.
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);

        // SINGLE explicit deactivation of the currently focused field.
        from.DeactivateInputField(clearSelection: false);
        // The destination is deactivated too, so it activates freshly instead of keeping a stale
        // focus state.
        to.DeactivateInputField(clearSelection: false);

        // Wait one frame so the deactivation fully settles before
        // activating the destination.
        yield return null;

        // Active hop to destination
        to.enabled = true;
        to.interactable = true;
        to.ActivateInputField();
        to.Select();

        // Place the caret at the END of the destination's text so the user
        // continues editing after the last typed character.
        int endCaret = to.text != null ? to.text.Length : 0;
        to.caretPosition = endCaret;
        to.selectionAnchorPosition = endCaret;
        to.selectionFocusPosition = endCaret;

        // Placeholder rules here match HandleFieldVisualChange.
        desiredActiveField = to;

        bool hasRefText = !string.IsNullOrEmpty(RefInputField.text);
        bool hasILText = !string.IsNullOrEmpty(ILInputField.text);
        bool hasAnyNamedText = hasRefText || hasILText;

        if (RefInputField.placeholder != null)
            RefInputField.placeholder.gameObject.SetActive(
                !hasAnyNamedText && to == RefInputField
            );

        if (ILInputField.placeholder != null)
            ILInputField.placeholder.gameObject.SetActive(
                !hasILText && to == ILInputField
            );

        if (cmproperties != null && cmproperties.ReferenceText != null)
            cmproperties.ReferenceText.SetActive(true);

        if (resizeAfter)
            ResizeRectTransform(true);

        // Reposition text editor for the new field
        if (textscript != null)
        {
            RectTransform rect = to.GetComponent<RectTransform>();
            textscript.SendInputField(to, rect);
        }

        // The deselect handler skipped during the hop would bring back the destination's image.
        StartCoroutine(EnableImageAfterDelay(to, 0.5f));
        switchingInputField = false;
    }

    /// <summary>
    /// Brings the label back to idle: the pending visual switch is stopped, focus is dropped, an
    /// empty IL is collapsed, pan ownership is released and the box is refitted next frame.
    /// </summary>
    public void ResetTextFieldInteractionState()
    {
        // Stop any tab / visual coroutine that might be running
        if (tabCoroutine != null)
        {
            StopCoroutine(tabCoroutine);
            tabCoroutine = null;
        }

        switchingInputField = false;
        isRefSelected = false;
        isILSelected = false;
        desiredActiveField = RefInputField;

        // Hard-deactivate both inputs so Unity stops treating them as focused
        if (RefInputField != null && RefInputField.isFocused)
        {
            RefInputField.DeactivateInputField(clearSelection: false);
        }

        if (ILInputField != null && ILInputField.isFocused)
        {
            ILInputField.DeactivateInputField(clearSelection: false);
        }

        // If IL has no text, make sure placeholder + image are hidden so it looks collapsed
        if (ILInputField != null && string.IsNullOrEmpty(ILInputField.text))
        {
            if (ILInputField.placeholder != null)
            {
                ILInputField.placeholder.gameObject.SetActive(false);
            }

            Image img = ILInputField.GetComponent<Image>();
            if (img != null)
                img.enabled = false;
        }

        // Ensure nothing is still marked as "interacting"
        SetInteracting(false);

        // Recalc size to match current text
        ResizeRectTransform(true);


    }
    #endregion
}
