/*
 * Drives the editor's top-level UI through the shared service hub `app`. Entering and leaving edit
 * mode switches groups of GameObjects, restyles the action bar and fires OnEnterEdit/OnExitEdit,
 * and the context view swaps the navbar into an "Exit" state. While editing, one status line is
 * rebuilt either from the drainage tool's current settings (with the live run length pushed in by
 * SetCurrentRunLength) or from the chambers of a connect-pipe operation. Hotkey rows under
 * hotkeyPanelRoots are indexed by their key label so HighlightHotkey can fade images, show variant
 * counters and bump text, keeping one coroutine per image or text so a newer animation stops the
 * older one. The tab layout flips between default and compact when the root's aspect ratio crosses
 * 1.5, applied one frame later.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Owns the “edit drains” UI:
/// - Sewer type / node type / direction / line style bar
/// - Live run length meter
/// </summary>
public class InterfaceManager : MonoBehaviour
{
    /// <summary>
    /// Most methods dereference this hub without a null check, so it has to be assigned before
    /// Start runs.
    /// </summary>
    [SerializeField] private UIServiceHub app;
    [Header("UI Root")]
    public RectTransform userInterfaceRoot;           // assign your UI root Rect

    [Header("UI shown while EDITING")]
    public GameObject editModeUI;                     // toolbar group: node/line tools
    [Header("Edit Mode")]
    public GameObject styleHotkeyPanel;
    public CustomToggle styleHotKeyDropDown;
    public RectTransform EditModePill;
    public TextMeshProUGUI EditModeText;

    public TextMeshProUGUI runDataDisplayText;

    [Tooltip("Hide these while editing (e.g., ToolsUI, DrainTools).")]
    public GameObject[] hideWhileEditing;

    [Tooltip("Show specific UI for Drainage edit mode!")]
    public GameObject[] show_drainageUI_editmode;

    [Tooltip("Hide these in NodeOnly (place node) mode — run/line/bend controls.")]
    public GameObject[] show_runUI_editmode;

    [Tooltip("Show these only in ConnectPipe edit mode.")]
    public GameObject[] show_connectPipeUI_editmode;

    [Tooltip("Hide these in ConnectPipe edit mode (toggles etc).")]
    public GameObject[] hide_connectPipeUI_editmode;

    public CustomToggle[] dropdownFields;

    [Header("ContextMenu")]
    public GameObject contextTitle;
    public TextMeshProUGUI contextText;      

    [Header("exportBttn")]
    public TextMeshProUGUI exportNavButtonText;

    /// <summary>
    /// Never null: EnterEditMode turns a null reason into an empty string, and ExitEditMode resets
    /// it to empty.
    /// </summary>
    public string CurrentReason { get; private set; } = string.Empty;
    /// <summary>
    /// Gates the Tab shortcut in Update, the early return in ExitEditMode and the dark or light
    /// colour choice in setActionBarStyle.
    /// </summary>
    public bool IsEditing { get; private set; }

    [Header("NavbarButtons")]
    public Button FileButton;
    public Button EditButton;
    public Button ViewButton;
    public Button HelpButton;


    [Header("NavMenuButtons")]
    public GameObject fileMenu;
    public GameObject editMenu;
    public GameObject viewMenu;
    public GameObject HelpMenu;




    [Header("Top Bar Layout")]
    public RectTransform topBar;
    public RectTransform bg;

    public RectTransform drawingNameContainer;
    public RectTransform LicensePillContainer;

    public RectTransform fileMenuContainer;
    public RectTransform topRightContainer;


    [Header("Tab Options")]
    public GameObject defaultTabs;
    public GameObject compactTabs;

    [Header("ActionBar Layout")]
    public GameObject ActionBarPanel;

    /// <summary>
    /// Full is used when the UI root is wider than 1.5 times its height; otherwise Minimal, which
    /// shows the compact tabs.
    /// </summary>
    enum LayoutMode { Full, Minimal }


    [Header("Events")]
    public UnityEvent<string> OnEnterEdit;
    public UnityEvent<string> OnExitEdit;

    /// <summary>
    /// Kept at zero or above; a zero value is shown as "--" in the drainage bar.
    /// </summary>
    float currentRunLengthMeters;
    /// <summary>
    /// Once this PlayerPrefs key exists, EnterEditMode no longer schedules the first-use hint.
    /// </summary>
    const string FirstEditHintKey = "HasSeenEditModeExitHint";

    // Editing helpers
    LayoutMode currentLayoutMode = LayoutMode.Full;

    /// <summary>
    /// Menus are closed and the layout is checked before the hotkey rows are indexed. Because
    /// currentLayoutMode starts as Full, handleUILayout changes nothing here when the root is
    /// already wide.
    /// </summary>
    void Start()
    {
        setFileMenus(false);
        handleUILayout();

        editModeUI?.SetActive(false);

        InitHotkeyUI();
    }

    [Header("Hotkey Rows")]
    public List<Transform> hotkeyPanelRoots = new List<Transform>();
    /// <summary>
    /// Length in seconds of the alpha pulse played when an already highlighted key is highlighted
    /// again.
    /// </summary>
    public float highlightDuration = 0.25f;

    public KeyCode exitKey1 = KeyCode.Return;
    public KeyCode exitKey2 = KeyCode.KeypadEnter;
    public KeyCode exitKey3 = KeyCode.Escape;

    /// <summary>
    /// All three maps are keyed by the trimmed, upper-cased key label; a later row with the same
    /// label replaces the earlier entry.
    /// </summary>
    readonly Dictionary<string, Button> hotkeyBgMap = new Dictionary<string, Button>();
    readonly Dictionary<string, Image> hotkeyImageMap = new Dictionary<string, Image>();
    readonly Dictionary<string, TMP_Text> hotkeyVariantMap = new Dictionary<string, TMP_Text>();

    /// <summary>
    /// At most one running coroutine per text or image; bump entries are removed when the bump
    /// finishes.
    /// </summary>
    private readonly Dictionary<TMP_Text, Coroutine> activeBumps = new Dictionary<TMP_Text, Coroutine>();
    private readonly Dictionary<Image, Coroutine> activeImageAnims = new Dictionary<Image, Coroutine>();

    /// <summary>
    /// Idle rows sit at 0.08 alpha and the highlighted row at 0.15.
    /// </summary>
    const float IMAGE_BASE_ALPHA = 0.08f;
    const float IMAGE_ACTIVE_ALPHA = 0.15f;


    /// <summary>
    /// Upper-cased key of the highlighted row, or null when nothing is highlighted.
    /// </summary>
    string currentActiveKey = null;

    void Update()
    {
        // Tab flips the style dropdown only while editing and only when the hotkey panel is
        // visible.
        if (IsEditing && Input.GetKeyDown(KeyCode.Tab) && styleHotkeyPanel != null && styleHotkeyPanel.activeSelf && styleHotKeyDropDown != null)
        {

                bool active = styleHotKeyDropDown.isOn;
                styleHotKeyDropDown.isOn = !active;

        }
    }


    /// <summary>
    /// Unity calls this when this RectTransform's size changes, so the aspect ratio is re-checked
    /// on every resize.
    /// </summary>
    void OnRectTransformDimensionsChange()
    {
        handleUILayout();
    }


    /// <summary>
    /// Does nothing when the hub has no pan script.
    /// </summary>
    public void CenterDrawing()
    {
        if (app.panScript != null)
        {
            app.panScript.Center();
        }
    }

    public void FocusDrawing()
    {
        if (app.panScript != null)
        {
            app.panScript.FocusDrawing();
        }
    }

    /// <summary>
    /// The isNodeOnly and isConnectPipe flags only take effect when the drainage tool has a
    /// placement type other than None. Node-only hides the run controls. Connect-pipe shows its own
    /// controls and the chamber status bar, and hides hide_connectPipeUI_editmode.
    /// </summary>
    public void EnterEditMode(string reason = "", bool isNodeOnly = false, bool isConnectPipe = false, bool showHotKeyPanel = false)
    {

        // Unless the selection manager is in input3d mode, SelectTool(false) is called before
        // editing begins.
        if (app.selectionManager.currentMode != SelectionManager.Mode.input3d)
        {
            app.selectionManager.SelectTool(false);
        }


        CurrentReason = reason ?? string.Empty;
        IsEditing = true;

        if (!PlayerPrefs.HasKey(FirstEditHintKey))
        {
            StartCoroutine(ShowFirstEditHintNextFrame());
        }

        // An empty reason gives the bare title. Otherwise the reason follows a bar, e.g. "Drawing
        // run" gives "<b>Edit Mode</b> | Drawing run".
        if (reason == string.Empty)
        {
            EditModeText.text = "<b>Edit Mode</b>";
        }
        else
        {
            EditModeText.text = "<b>Edit Mode</b> | " + CurrentReason;
        }

        // Has to run after the text is set, because the pill width comes from the text's preferred
        // width.
        SetUpEditPill(EditModeText);


        SetActive(editModeUI, true);
        SetActiveAll(hideWhileEditing, false);
        // Listeners receive the normalised reason, never null.
        OnEnterEdit?.Invoke(CurrentReason);
        app.drainToolbar.SetDrainTabVisible(false, true);


        //only show in Drainage edit mode
        if (app.drainageTool.placementType != DrainPlan.PlacementType.None)
        {
            SetActiveAll(show_drainageUI_editmode, true);

            if (isConnectPipe)
            {
                // With both chambers null, each end shows "--" and the sewer comes from the
                // toolbar selection, or "Auto".
                UpdateConnectPipeBar(null, null);
            }
            else
            {
                // Passing true zeroes the stored run length, so a new run starts with "--" as its
                // length.
                UpdateEditModeDrainageBar(true);
            }


            // Normal run: run UI on, connect-pipe UI off. Node-only: run UI off. Connect-pipe: run
            // UI off, connect-pipe UI on, and the hide-in-connect group off.
            SetActiveAll(show_runUI_editmode, !isNodeOnly && !isConnectPipe);
            SetActiveAll(show_connectPipeUI_editmode, isConnectPipe);
            SetActiveAll(hide_connectPipeUI_editmode, !isConnectPipe);
        }

        // Runs after IsEditing is set, because the style is chosen from that flag.
        setActionBarStyle();




        // The hotkey panel's visibility follows the showHotKeyPanel argument on every entry into
        // edit mode.
        if (styleHotkeyPanel != null)
        {
            styleHotkeyPanel.SetActive(showHotKeyPanel);
        }


    }




    /// <summary>
    /// The IsEditing guard makes repeated calls harmless. The state is cleared before the teardown
    /// steps, and the reason is cached so OnExitEdit still receives it.
    /// </summary>
    public void ExitEditMode()
    {
        if (!IsEditing) return;

        var _reason = CurrentReason;
        IsEditing = false;
        CurrentReason = string.Empty;



        if (app.drainageTool.placementType != DrainPlan.PlacementType.None)
        {
            // Any drainage placement in progress is ended through EndCurrentRun(false) before the
            // edit UI is torn down.
            app.drainageTool.EndCurrentRun(false);
        }

        // Leaves connection-editing mode through the chamber properties manager when selection is
        // in that mode.
        if (app.selectionManager.currentMode == SelectionManager.Mode.editConnections)
        {
            app.chamberPropertiesManager.exitEditConnectionMode();
        }


        // restore tools + hints NOW so the HUD is visible for the controls
        SetActive(editModeUI, false);
        SetActiveAll(hideWhileEditing, true);
        // Every edit-only group is switched off whatever flags EnterEditMode was given, and
        // hide_connectPipeUI_editmode is switched back on to match its state outside connect-pipe
        // mode.
        SetActiveAll(show_drainageUI_editmode, false);
        SetActiveAll(show_runUI_editmode, false);
        SetActiveAll(show_connectPipeUI_editmode, false);
        SetActiveAll(hide_connectPipeUI_editmode, true);

        OnExitEdit?.Invoke(_reason);
        app.drainToolbar.SetDrainTabVisible(true, true);

        // The cursor is reset to default once editing ends.
        app.cursor.Default();

        // IsEditing is already false here, so the light action-bar theme is applied.
        setActionBarStyle();

        // Help text is re-enabled and its entries are cleared.
        app.helpText.active = true;
        app.helpText.ClearHelpTexts(true);

    }



    /// <summary>
    /// Closes every open popup and property panel. overrideLockPlot hides the lock-plot option
    /// outright instead of letting the plot manager decide its visibility.
    /// </summary>
    public void ExitMenu(bool overrideLockPlot = false)
    {
        app.quickPromptScript?.HideAllPrompts();

        // Each entry is dereferenced, so a null slot in dropdownFields throws.
        foreach (CustomToggle t in dropdownFields)
        {
            t.isOn = false;
        }

        app.textEditor.CloseEditor();
        app.ShapeEditor.HideShapeEditor();
        app.chamberPropertiesManager.CloseChamberProperties(false);
        app.linePropertiesManager.CloseLineProperties();

        // The image properties panel stays open while an image change is in progress.
        if (app.imageProperties != null && !app.imageProperties.IsChangingImage)
        {
            app.imageProperties.Close();
        }

        app.labelProperties.Close();


        if (overrideLockPlot)
        {
            app.plotManager?.LockPlotOption.SetActive(false);
        }
        else
        {
            app.plotManager?.SetLockPlotOptionVisibility();
        }
    }

    /// <summary>
    /// Passing true enters a context view: the drain tab, the file menu and the tools are hidden,
    /// the title text is shown, and the export button can be relabelled "Exit". Passing false
    /// restores all of these, and the button always reads "Export" afterwards, whatever
    /// renameExportBttn was.
    /// </summary>
    public void setContextView(bool active, string _contextText = null, bool renameExportBttn = true)
    {
        if (active)
        {
            app.drainToolbar.SetDrainTabVisible(false, true);

            if (renameExportBttn)
            {
                exportNavButtonText.text = "Exit";
            }

            contextTitle.SetActive(true);
            contextText.text = _contextText;

            fileMenuContainer.gameObject.SetActive(false);
            // The context view passes only ViewLayers and GridSettings, while the restore branch
            // passes four tab types.
            app.tabsHandler.SetTabVisibility(TabsHandler.TabType.ViewLayers, TabsHandler.TabType.GridSettings);

            app.tb.ToolsUI.SetActive(false);

            app.textEditor.CloseEditor();
            app.ShapeEditor.HideShapeEditor();



        }
        else
        {
            // Re-selects the select tool when leaving the context view.
            if (app.selectionManager != null)
            {
                app.selectionManager.SelectTool(true);
            }


            app.drainToolbar.SetDrainTabVisible(true, true);

            exportNavButtonText.text = "Export";
            fileMenuContainer.gameObject.SetActive(true);
            contextTitle.SetActive(false);
            contextText.text = "";

            app.tabsHandler.SetTabVisibility(TabsHandler.TabType.TextPreset, TabsHandler.TabType.ViewLayers, TabsHandler.TabType.GridSettings, TabsHandler.TabType.ReferenceMap);
            app.tb.ToolsUI.SetActive(true);


        }

        // Runs last because the file menu container's visibility, and so its width, has just
        // changed.
        UpdateDrawingNameLayout();

    }

    // called by the line controller when the run length changes
    public void SetCurrentRunLength(float lengthMeters)
    {
        // Negative lengths are clamped, e.g. -0.3 becomes 0 and then shows as "--".
        currentRunLengthMeters = Mathf.Max(0f, lengthMeters);
        UpdateEditModeDrainageBar(false);
    }

    /// <summary>
    /// Builds a status line like "Sewer: &lt;b&gt;Auto&lt;/b&gt; | From: &lt;b&gt;MH1&lt;/b&gt;
    /// (...) | To: &lt;b&gt;--&lt;/b&gt;". A missing chamber shows as "--", and a named sewer type
    /// is shown through the toolbar's custom preset name.
    /// </summary>
    public void UpdateConnectPipeBar(ChamberProperties from, ChamberProperties to)
    {
        if (runDataDisplayText == null) return;

        // Evaluates to false when the hub or the drainage tool is missing.
        bool fromWasPlaced = app != null && app.drainageTool != null && app.drainageTool.connectFromWasPlaced;
        DrainPlan.SewerType sewer = ResolveDisplayedConnectPipeSewerType(from, to, fromWasPlaced);

        string sewerLabel;

        if (sewer == DrainPlan.SewerType.None)
            sewerLabel = "None";
        else if (sewer == DrainPlan.SewerType.Auto)
            sewerLabel = "Auto";
        else
            sewerLabel = app.drainToolbar.GetCustomPresetName(sewer);

        string fromLabel = "<b>--</b>";
        string toLabel = "<b>--</b>";

        if (from != null)
            fromLabel = $"<b>{from.gameObject.name}</b> ({FormatNodeStyle(from.drainStyle)})";

        if (to != null)
            toLabel = $"<b>{to.gameObject.name}</b> ({FormatNodeStyle(to.drainStyle)})";

        runDataDisplayText.text =
            $"Sewer: <b>{sewerLabel}</b>   |   From: {fromLabel}   |   To: {toLabel}";
    }

    /// <summary>
    /// Priority: an explicit toolbar choice wins. Under Auto, a freshly placed start node checks
    /// the target first and then the start; otherwise the start comes first. Chambers whose type is
    /// None are skipped, and Auto is returned when neither chamber decides.
    /// </summary>
    DrainPlan.SewerType ResolveDisplayedConnectPipeSewerType(ChamberProperties from, ChamberProperties to, bool fromWasPlaced)
    {
        // Without a hub or toolbar the bar shows "None".
        if (app == null || app.drainToolbar == null)
            return DrainPlan.SewerType.None;

        DrainPlan.SewerType selected = app.drainToolbar.CurrentFeatureSewerType;
        if (selected != DrainPlan.SewerType.Auto)
            return selected;

        // a freshly placed start node takes its sewer type from the target first
        if (fromWasPlaced)
        {
            // Example: toolbar set to Auto, start just placed, target typed None, start typed X;
            // the target is skipped and X is returned.
            if (to != null && to.sewerType != DrainPlan.SewerType.None)
                return to.sewerType;

            if (from != null && from.sewerType != DrainPlan.SewerType.None)
                return from.sewerType;

            return DrainPlan.SewerType.Auto;
        }

        // When the start chamber already existed, its own type takes precedence over the target's.
        if (from != null && from.sewerType != DrainPlan.SewerType.None)
            return from.sewerType;

        if (to != null && to.sewerType != DrainPlan.SewerType.None)
            return to.sewerType;

        return DrainPlan.SewerType.Auto;
    }

    /// <summary>
    /// Same status bar as UpdateConnectPipeBar, but the target is a line. The line is described by
    /// its first and last non-blind chambers, and the line's own sewer type joins the resolution
    /// order.
    /// </summary>
    public void UpdateConnectPipeBarWithLine(ChamberProperties from, lineController line)
    {
        if (runDataDisplayText == null) return;

        bool fromWasPlaced = app != null && app.drainageTool != null && app.drainageTool.connectFromWasPlaced;

        ChamberProperties referenceChamber = null;
        ChamberProperties firstChamber = null;
        ChamberProperties lastChamber = null;

        if (line != null && line.dots != null)
        {
            // Scans from the front for the first non-null, non-blind dot.
            for (int i = 0; i < line.dots.Count; i++)
            {
                var dot = line.dots[i];
                if (dot != null && !dot.ChamberBlind)
                {
                    firstChamber = dot;
                    break;
                }
            }

            // Scans from the back for the last non-null, non-blind dot.
            for (int i = line.dots.Count - 1; i >= 0; i--)
            {
                var dot = line.dots[i];
                if (dot != null && !dot.ChamberBlind)
                {
                    lastChamber = dot;
                    break;
                }
            }

            // When every dot is blind, the reference falls back to the first non-null dot, so a
            // blind dot's sewer type can still be used below.
            referenceChamber = firstChamber ?? lastChamber;

            if (referenceChamber == null)
            {
                for (int i = 0; i < line.dots.Count; i++)
                {
                    if (line.dots[i] != null)
                    {
                        referenceChamber = line.dots[i];
                        break;
                    }
                }
            }
        }

        DrainPlan.SewerType sewer;
        // Unlike the chamber version, this path dereferences app and drainToolbar without a null
        // check.
        DrainPlan.SewerType selected = app.drainToolbar.CurrentFeatureSewerType;

        // Under Auto with a freshly placed start, the order is line, reference chamber, start
        // chamber. Otherwise it is start chamber, line, reference chamber. None values are skipped
        // at every step.
        if (selected != DrainPlan.SewerType.Auto)
            sewer = selected;
        else if (fromWasPlaced)
        {
            if (line != null && line.sewerType != DrainPlan.SewerType.None)
                sewer = line.sewerType;
            else if (referenceChamber != null && referenceChamber.sewerType != DrainPlan.SewerType.None)
                sewer = referenceChamber.sewerType;
            else if (from != null && from.sewerType != DrainPlan.SewerType.None)
                sewer = from.sewerType;
            else
                sewer = DrainPlan.SewerType.Auto;
        }
        else if (from != null && from.sewerType != DrainPlan.SewerType.None)
            sewer = from.sewerType;
        else if (line != null && line.sewerType != DrainPlan.SewerType.None)
            sewer = line.sewerType;
        else if (referenceChamber != null && referenceChamber.sewerType != DrainPlan.SewerType.None)
            sewer = referenceChamber.sewerType;
        else
            sewer = DrainPlan.SewerType.Auto;

        string sewerLabel;

        if (sewer == DrainPlan.SewerType.None)
            sewerLabel = "None";
        else if (sewer == DrainPlan.SewerType.Auto)
            sewerLabel = "Auto";
        else
            sewerLabel = app.drainToolbar.GetCustomPresetName(sewer);

        string fromLabel = "<b>--</b>";

        if (from != null)
            fromLabel = $"<b>{from.gameObject.name}</b> ({FormatNodeStyle(from.drainStyle)})";

        // No non-blind chamber gives "Blind Connection". One gives a single name. Two distinct
        // ones give "A — B".
        string lineLabel = "<b>Blind Connection</b>";

        if (firstChamber != null && lastChamber != null)
        {
            if (firstChamber == lastChamber)
                lineLabel = $"<b>{firstChamber.gameObject.name}</b>";
            else
                lineLabel = $"<b>{firstChamber.gameObject.name}</b> — <b>{lastChamber.gameObject.name}</b>";
        }

        runDataDisplayText.text =
            $"Sewer: <b>{sewerLabel}</b>   |   From: {fromLabel}   |   To: Line [{lineLabel}]";
    }


    /// <summary>
    /// Shifts the drawing name right by the file menu's width, or by 0 when the menu is hidden. The
    /// background takes the drawing name's y, not its own.
    /// </summary>
    void UpdateDrawingNameLayout()
    {
        float fileMenuWidth = fileMenuContainer.gameObject.activeSelf ? fileMenuContainer.rect.width : 0f;

        drawingNameContainer.anchoredPosition = new Vector2(fileMenuWidth, drawingNameContainer.anchoredPosition.y);
        bg.anchoredPosition = new Vector2(fileMenuWidth, drawingNameContainer.anchoredPosition.y);
    }
    /// <summary>
    /// The key is written only after the prompt has been sent. If the coroutine is stopped during
    /// the one-frame wait, the hint is scheduled again on the next entry into edit mode.
    /// </summary>
    IEnumerator ShowFirstEditHintNextFrame()
    {
        yield return null; // let layout stabilize
        app.prompt.SendPrompt("Press <b>ENTER</b> to <b>finish the run</b>", true, false);

        PlayerPrefs.SetInt(FirstEditHintKey, 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Calls SetActive only when the state differs. Unity's bool conversion makes null or destroyed
    /// objects a no-op.
    /// </summary>
    static void SetActive(GameObject go, bool on) { if (go && go.activeSelf != on) go.SetActive(on); }
    static void SetActiveAll(GameObject[] list, bool on)
    {
        // A null array is ignored, and null elements are skipped by SetActive.
        if (list == null) return;
        for (int i = 0; i < list.Length; i++) SetActive(list[i], on);
    }

    /// <summary>
    /// Opens or closes all four navbar menus together, and with a menu script present resets its
    /// active menu to None.
    /// </summary>
    public void setFileMenus(bool active)
    {
        fileMenu.SetActive(active);
        editMenu.SetActive(active);
        viewMenu.SetActive(active);
        HelpMenu.SetActive(active);

        if (app.menuScript != null)
        {
            app.menuScript.activeMenu = MenuScript.MenuType.None;
        }
    }

    /// <summary>
    /// Width = max(70, preferredWidth + 10). Example: a preferred width of 45 gives 55, raised to
    /// 70; a width of 120 gives 130. Only the width changes.
    /// </summary>
    void SetUpEditPill(TextMeshProUGUI text)
    {
        if (EditModePill == null || text == null) return;

        const float minWidth = 70f;
        const float padding = 10f;
        const float bttnXOffset = 0f;

        // Force TMP to recalculate text dimensions
        text.ForceMeshUpdate();

        // bttnXOffset is zero, so only the padding is added.
        float preferred = text.preferredWidth + padding + bttnXOffset;
        float targetWidth = Mathf.Max(minWidth, preferred);

        var size = EditModePill.sizeDelta;
        size.x = targetWidth;
        EditModePill.sizeDelta = size;
    }



    /// <summary>
    /// Example: 1920×1080 gives about 1.78, so Full; 1280×1024 gives 1.25, so Minimal. A ratio of
    /// exactly 1.5 counts as Minimal.
    /// </summary>
    LayoutMode GetLayoutMode()
    {
        float width = userInterfaceRoot.rect.width;
        float height = userInterfaceRoot.rect.height;

        float ratio = width / height;
        
        if (ratio > 1.5f)
        {
            if (ratio > 1.5f)
                return LayoutMode.Full;
        }
        

        return LayoutMode.Minimal;
    }

    /// <summary>
    /// Only a change of mode does any work. The tab swap is deferred one frame, while export
    /// navigation and the legend layout are refreshed straight away, but only when the export
    /// manager is active.
    /// </summary>
    void handleUILayout()
    {
        LayoutMode newMode = GetLayoutMode();

        if (newMode == currentLayoutMode) return;   // ⬅️ prevents infinite recursion
        currentLayoutMode = newMode;
        bool useDefaultTabs = newMode == LayoutMode.Full;

        StartCoroutine(SwitchModeNextFrame(!useDefaultTabs, useDefaultTabs));

        if (app.exportManager != null && app.exportManager.gameObject.activeSelf)
        {
            app.exportManager.InitExportModeNavigation();
            app.legendScript.ScheduleLegendLayout();
        }
    }


    /// <summary>
    /// Waits one frame, then switches the tabs handler and exactly one of the two tab groups. The
    /// useDefaultTabs argument is not read here.
    /// </summary>
    IEnumerator SwitchModeNextFrame(bool compact, bool useDefaultTabs)
    {
        yield return null;

        app.tabsHandler.SetModeCompact(compact);

        defaultTabs.SetActive(!compact);
        compactTabs.SetActive(compact);

    }


    /// <summary>
    /// While editing, the panel turns dark (15, 23, 42), the selection panel is hidden, help text
    /// uses the Edit theme and the zoom percentage is white. Otherwise the panel is white, the
    /// selection panel is shown, and the zoom text is grey (99, 99, 99).
    /// </summary>
    void setActionBarStyle()
    {
        if (ActionBarPanel == null) return;

        Color defaultColor = new Color32(15, 23, 42, 255);

        Image panelImage = ActionBarPanel.GetComponent<Image>();
        if (panelImage == null)
            return;

        if (IsEditing)
        {


            panelImage.color = defaultColor;
            app.selectionManager.selectionPanel.SetActive(false);

            app.helpText.SetTheme(HelperTextScript.HelpTextTheme.Edit);
            app.zoomSlider.PercentageText.color = Color.white;


        }
        else
        {

            panelImage.color = Color.white;
            app.selectionManager.selectionPanel.SetActive(true);

            app.helpText.SetTheme(HelperTextScript.HelpTextTheme.Default);
            app.zoomSlider.PercentageText.color = new Color32(99, 99, 99, 255);

        }
    }

    // ---------- INITIAL SETUP ----------
    public void InitHotkeyUI()
    {

        // Clearing first lets InitHotkeyUI be called again after rows change without keeping stale
        // entries.
        hotkeyBgMap.Clear();
        hotkeyImageMap.Clear();
        hotkeyVariantMap.Clear();


        foreach (var root in hotkeyPanelRoots)
        {
            RegisterHotkeyChildrenRecursive(root);
        }
    }

    /// <summary>
    /// For each child row, reads the label from the first TMP_Text under a direct child named
    /// "Key", including inactive ones. The Key child's Image is preferred over the row's Image, and
    /// a direct child named "index" is taken as the variant counter. Every row is recursed into,
    /// whether or not it registered.
    /// </summary>
    void RegisterHotkeyChildrenRecursive(Transform root)
    {
        foreach (Transform row in root)
        {
            Transform keyPanel = row.Find("Key");
            Transform variantNode = row.Find("index");

            Button rowButton = row.GetComponent<Button>();
            Image rowImage = row.GetComponent<Image>();

            if (keyPanel != null)
            {
                Image imgComp = keyPanel.GetComponent<Image>();
                TMP_Text textComp = keyPanel.GetComponentInChildren<TMP_Text>(true);
                TMP_Text variantComp = variantNode != null ? variantNode.GetComponent<TMP_Text>() : null;

                if (textComp != null)
                {
                    // Example: a label " shift " becomes the key "SHIFT".
                    string key = textComp.text.Trim().ToUpper();

                    if (rowButton != null)
                    {
                        hotkeyBgMap[key] = rowButton;
                        rowButton.interactable = true;
                        // Registered row buttons start with a fully transparent normal colour, so
                        // only the highlight shows.
                        SetButtonNormalAlpha(rowButton, 0f);
                    }

                    if (imgComp != null)
                    {
                        hotkeyImageMap[key] = imgComp;
                        SetImageAlpha(imgComp, IMAGE_BASE_ALPHA);
                    }
                    else if (rowImage != null)
                    {
                        hotkeyImageMap[key] = rowImage;
                        SetImageAlpha(rowImage, IMAGE_BASE_ALPHA);
                    }

                    if (variantComp != null)
                    {
                        hotkeyVariantMap[key] = variantComp;
                        // Variant counters stay hidden until their key is highlighted.
                        variantComp.gameObject.SetActive(false);
                    }
                }
            }

            // Recurse so bullet‑row items work too
            RegisterHotkeyChildrenRecursive(row);
        }
    }

    // ---------- HIGHLIGHT ----------
    public void HighlightHotkey(string key)
    {
        // The key must not be null. Highlighting the key that is already active only replays the
        // pulse.
        key = key.ToUpper();
        if (currentActiveKey == key)
        {
            if (hotkeyImageMap.TryGetValue(key, out var img))
                AnimateImagePulse(img);
            return;
        }

        // The previous key's button, image and variant counter are reverted before the new key is
        // lit.
        if (!string.IsNullOrEmpty(currentActiveKey))
        {
            if (hotkeyBgMap.TryGetValue(currentActiveKey, out var oldBtn))
                SetButtonNormalAlpha(oldBtn, 0f);

            if (hotkeyImageMap.TryGetValue(currentActiveKey, out var oldImg))
                AnimateImageFadeOut(oldImg);

            if (hotkeyVariantMap.TryGetValue(currentActiveKey, out var oldVar))
                oldVar.gameObject.SetActive(false);
        }

        if (hotkeyBgMap.TryGetValue(key, out var newBtn))
            SetButtonNormalAlpha(newBtn, IMAGE_ACTIVE_ALPHA);

        if (hotkeyImageMap.TryGetValue(key, out var newImg))
            AnimateImageFadeIn(newImg);

        if (hotkeyVariantMap.TryGetValue(key, out var newVar))
            newVar.gameObject.SetActive(true);

        // Only keys that map to something are lit, but the key is recorded either way.
        currentActiveKey = key;
    }

    /// <summary>
    /// Maps the line type to a counter: Default 1, Dashed 2, Dotted 3, Hybrid 4, and any other type
    /// 1. Dotted therefore shows "[3/4]". Nothing is shown when the L row has no variant counter.
    /// </summary>
    public void HighlightLineType(DrainPlan.LineType type)
    {
        HighlightHotkey("L");   // Always highlight the L‑row

        if (hotkeyVariantMap.TryGetValue("L", out var variantText))
        {
            int idx = type switch
            {
                DrainPlan.LineType.Default => 1,
                DrainPlan.LineType.Dashed => 2,
                DrainPlan.LineType.Dotted => 3,
                DrainPlan.LineType.Hybrid => 4,
                _ => 1
            };

            variantText.text = $"[{idx}/4]";
            variantText.gameObject.SetActive(true);
            AnimateVariantBump(variantText);
        }
    }

    /// <summary>
    /// The KeyCode name is upper-cased, so KeyCode.S matches the row labelled "S". KeyCode.Alpha1
    /// looks up "ALPHA1". The call does nothing when no counter is registered under that name.
    /// </summary>
    public void UpdateHotkeyVariant(KeyCode key, int variant, int total, bool active)
    {
        string k = key.ToString().ToUpper();
        if (!hotkeyVariantMap.TryGetValue(k, out var txt)) return;

        txt.text = $"[{variant}/{total}]";
        txt.gameObject.SetActive(active);
        AnimateVariantBump(txt);
    }

    /// <summary>
    /// Reverts every row, not only the active one, and clears the active key.
    /// </summary>
    public void ClearAllHotkeyHighlights()
    {
        foreach (var btn in hotkeyBgMap.Values)
            SetButtonNormalAlpha(btn, 0f);

        foreach (var img in hotkeyImageMap.Values)
            AnimateImageFadeOut(img);

        foreach (var txt in hotkeyVariantMap.Values)
            txt.gameObject.SetActive(false);

        currentActiveKey = null;
    }



    // ---------- COLOR / ANIMATION ----------
    void AnimateImageFadeIn(Image img)
    {
        if (img == null) return;
        // Always starts from the base alpha, not the current one, and takes 0.2 s.
        RunImageAnim(img, FadeImage(img, IMAGE_BASE_ALPHA, IMAGE_ACTIVE_ALPHA, 0.2f));
    }

    void AnimateImageFadeOut(Image img)
    {
        if (img == null) return;
        // Starts from the current alpha and reaches the base alpha over 0.15 s, the value passed
        // as duration.
        RunImageAnim(img, FadeImage(img, img.color.a, IMAGE_BASE_ALPHA, IMAGE_ACTIVE_ALPHA));
    }

    void AnimateImagePulse(Image img)
    {
        if (img == null) return;
        RunImageAnim(img, PulseImage(img));
    }

    /// <summary>Only the latest fade or pulse per image runs, so an older one cannot overwrite it.</summary>
    void RunImageAnim(Image img, IEnumerator anim)
    {
        if (activeImageAnims.TryGetValue(img, out var old) && old != null)
            StopCoroutine(old);
        // Replaces the previous coroutine for this image. A finished coroutine stays in the map
        // until it is overwritten.
        activeImageAnims[img] = StartCoroutine(anim);
    }

    /// <summary>
    /// t rises by deltaTime/duration each frame, so the first frame shows 'from' and the exact 'to'
    /// is set at the end. Example: 0.2 s at 60 fps takes about 12 frames.
    /// </summary>
    IEnumerator FadeImage(Image img, float from, float to, float duration)
    {
        float t = 0f;
        while (t < 1f)
        {
            float a = Mathf.Lerp(from, to, t);
            SetImageAlpha(img, a);
            yield return null;
            t += Time.deltaTime / duration;
        }
        SetImageAlpha(img, to);
    }

    IEnumerator PulseImage(Image img)
    {
        // The pulse length comes from the serialized highlightDuration, 0.25 s by default.
        float duration = highlightDuration;
        float t = 0f;

        while (t < 1f)
        {
            float arch = Mathf.Sin(t * Mathf.PI);   // 0 → 1 → 0
            float a = Mathf.Lerp(IMAGE_ACTIVE_ALPHA, 0.17f, arch); // 0.15 → 0.17 → 0.15
            SetImageAlpha(img, a);
            yield return null;
            t += Time.deltaTime / duration;
        }

        SetImageAlpha(img, IMAGE_ACTIVE_ALPHA);
    }


    /// <summary>
    /// Any running bump is stopped and the scale is reset to one before a new bump starts, so
    /// overlapping calls never compound.
    /// </summary>
    public void AnimateVariantBump(TMP_Text txt)
    {
        if (txt == null) return;

        if (activeBumps.TryGetValue(txt, out var oldBump) && oldBump != null)
        {
            StopCoroutine(oldBump);
            txt.transform.localScale = Vector3.one;
        }

        activeBumps[txt] = StartCoroutine(BumpVariantText(txt));
    }


    /// <summary>
    /// With speed 6, the first loop takes about 0.083 s and grows the scale to 1.1 along sin(t·π).
    /// The second loop shrinks it back over about 0.167 s. The scale always ends at Vector3.one,
    /// not at any earlier scale.
    /// </summary>
    IEnumerator BumpVariantText(TMP_Text txt)
    {
        Vector3 baseScale = Vector3.one;
        Vector3 bumpScale = baseScale * 1.1f;
        float t = 0f;
        float speed = 6f;

        while (t < 0.5f)
        {
            t += Time.deltaTime * speed;
            txt.transform.localScale =
                Vector3.Lerp(baseScale, bumpScale, Mathf.Sin(t * Mathf.PI));
            yield return null;
        }

        t = 0f;

        while (t < 1f)
        {
            t += Time.deltaTime * speed;
            txt.transform.localScale =
                Vector3.Lerp(bumpScale, baseScale, t);
            yield return null;
        }

        txt.transform.localScale = baseScale;

        // Removing the entry lets AnimateVariantBump see that no bump is running.
        activeBumps.Remove(txt);
    }


    // ---------- TINY HELPERS ----------
    void SetButtonNormalAlpha(Button btn, float alpha)
    {
        if (btn == null) return;

        // ColorBlock is a struct, so it is copied, modified and assigned back; changing the copy
        // alone would have no effect.
        ColorBlock cb = btn.colors;
        Color c = cb.normalColor;
        c.a = alpha;
        cb.normalColor = c;
        btn.colors = cb;
    }

    void SetImageAlpha(Image img, float alpha)
    {
        if (img == null) return;

        // Color is a struct as well, so the change only takes effect once it is assigned back to
        // img.color.
        Color c = img.color;
        c.a = alpha;
        img.color = c;
    }

    // ---------- OPTIONAL UI-CLICK HANDLER ----------

    public void OnHotkeyButtonClicked(GameObject sender)
    {
        if (sender == null) return;
        // The upper-cased name is parsed ignoring case, so "SPACE" gives KeyCode.Space; a name
        // that is no KeyCode member logs a warning.
        string key = sender.name.Trim().ToUpper();

        // Convert "LEFTSHIFT" to "LeftShift" for proper KeyCode parsing
        if (key == "LEFTSHIFT")
        {
            key = "LeftShift";
        }

        if (System.Enum.TryParse(key, true, out KeyCode kc))
        {
            // The parsed key goes to the drainage tool's hotkey handler when the tool exists.
            app.drainageTool?.HandleHotkeyFromUI(kc);
        }
        else
        {
            Debug.LogWarning($"[HotkeyButton] Invalid key '{sender.name}'");
        }
    }

    /// <summary>
    /// Connect-pipe placement is skipped here because UpdateConnectPipeBar owns the bar then. A
    /// reset zeroes the length even when the preset check below returns early. Example output:
    /// "Sewer Type: &lt;b&gt;None&lt;/b&gt; | Node Type: &lt;b&gt;Node&lt;/b&gt; | … | Length:
    /// &lt;b&gt;--&lt;/b&gt;".
    /// </summary>
    public void UpdateEditModeDrainageBar(bool resetMeters = false)
    {
        if (app == null || app.drainageTool == null) return;
        if (app.drainageTool.placementType == DrainPlan.PlacementType.ConnectPipe) return;

        if (resetMeters)
        {
            currentRunLengthMeters = 0f;
        }

        var tool = app.drainageTool;
        var preset = tool.activePreset;
        if (preset == null) return;

        string sewerLabel = (tool.currentSewerType != DrainPlan.SewerType.None)
            ? app.drainToolbar.GetCustomPresetName(tool.currentSewerType)
            : "None";

        string nodeLabel = FormatNodeStyle(tool.currentDrainStyle);
        string lineLabel = tool.currentLineType.ToString();
        string directionLabel = tool.currentDirection.ToString();

        // F2 rounds to two decimals using the current culture, e.g. 3.456 gives "3.46 m".
        string lengthLabel = currentRunLengthMeters > 0f
            ? $"{currentRunLengthMeters:F2} m"
            : "--";

        runDataDisplayText.text =
            $"Sewer Type: <b>{sewerLabel}</b>   |   Node Type: <b>{nodeLabel}</b>   |   Direction: <b>{directionLabel}</b>   |   Line Type: <b>{lineLabel}</b>   |   Length: <b>{lengthLabel}</b>";
    }

    /// <summary>
    /// MH_ and IC_ names become a prefix plus a title-cased shape, e.g. a name like MH_round_Filled
    /// gives "&lt;b&gt;MH Round&lt;/b&gt;" with the variant dropped. The two tank names get a "Tank
    /// |" label, listed styles get fixed labels, and any other style falls back to its plain,
    /// unbolded enum name.
    /// </summary>
    string FormatNodeStyle(DrainPlan.DrainStyle style)
    {
        if (style == DrainPlan.DrainStyle.None)
            return "None";

        string raw = style.ToString();

        // --- MH_ / IC_ dynamic shapes ---
        if (raw.StartsWith("MH_") || raw.StartsWith("IC_"))
        {
            string prefix = raw.StartsWith("MH_") ? "MH" : "IC"; // display as MH / IC
            string shapeRaw = raw.Substring(3); // remove MH_ or IC_

            string shapeCore = ExtractShapeCore(shapeRaw, out string variant);

            string full = $"{prefix} {shapeCore}";
            return $"<b>{full}</b>";

        }

        if (raw == "SepticTank")
            return "<b>Tank</b> | Septic";

        if (raw == "Soakaway")
            return "<b>Tank</b> | Soakaway";

        // --- All other manual enum names ---
        switch (style)
        {
            case DrainPlan.DrainStyle.Channel: return "<b>Channel Drain</b>";
            case DrainPlan.DrainStyle.Gully: return "<b>Rain Gully</b>";
            case DrainPlan.DrainStyle.SinkGully: return "<b>Sink Gully</b>";
            case DrainPlan.DrainStyle.RWP: return "<b>Rainwater Pipe</b>";
            case DrainPlan.DrainStyle.SVP: return "<b>Soil Vent Pipe</b>";
            case DrainPlan.DrainStyle.HydroBrake: return "HydroBrake";
            case DrainPlan.DrainStyle.Interceptor: return "Interceptor";
            case DrainPlan.DrainStyle.Outfall: return "<b>Outfall</b>";
            case DrainPlan.DrainStyle.RoddingEye: return "<b>Rodding Eye</b>";
            case DrainPlan.DrainStyle.Point: return "<b>Point</b>";
            case DrainPlan.DrainStyle.Node: return "<b>Node</b>";
            default: return style.ToString();
        }
    }

    /// <summary>
    /// Drops "_Filled" and "_Outline", turns the remaining underscores into spaces, lower-cases
    /// everything and title-cases each word with the current culture. Example:
    /// "square_large_Outline" gives "Square Large" with variant "Outline". Acronyms do not survive:
    /// "RWP" would become "Rwp".
    /// </summary>
    string ExtractShapeCore(string raw, out string variant)
    {
        variant = "";

        bool hasFilled = raw.Contains("_Filled");
        bool hasOutline = raw.Contains("_Outline");

        string cleaned = raw
            .Replace("_Filled", "")
            .Replace("_Outline", "")
            .Replace("_", " ");

        if (hasFilled) variant = "Filled";
        else if (hasOutline) variant = "Outline";

        // Capitalize words properly
        cleaned = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cleaned.ToLower());

        return cleaned;
    }



}
