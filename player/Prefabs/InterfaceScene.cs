using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The scene objects of these classes: SaveManager with the drawing's element
/// parents, the world cursor with CursorManager, ActionManager, InterfaceManager with its edit-mode
/// pill, bars, hotkey legend, context title, export button and top-bar layout parts, the licence
/// information panel with LicenseManager, UpdateManager and MetricsTransmitter, and the plots' lock
/// option. Everything goes on the hub object or under the UI root given; the hub should be inactive
/// while it is wired.
/// </summary>
public static partial class ScenePrefabs
{
    /// <summary>Where MetricsTransmitter sends when METRICS_BASE_URL is not set: a closed port here.</summary>
    public const string ClosedMetricsUrl = "http://127.0.0.1:9";

    /// <summary>
    /// SaveManager on the hub with the drawing's element parents, in drawing order (a later parent
    /// draws above and takes the pointer first): inserted images, roads, plots, squares, circles,
    /// foliage, line shapes, site boundaries, pipes (LineParent holds the run containers), chambers,
    /// dimensions, text boxes and labels. Call after the pen canvas is under the drawing.
    /// </summary>
    public static SaveManager BuildSaveManager(UIServiceHub hub, RectTransform drawing)
    {
        SaveManager save = hub.gameObject.AddComponent<SaveManager>();
        save.InsertedImageParent = UiParent("InsertedImageParent", drawing);
        save.RoadParent = UiParent("RoadParent", drawing);
        save.PlotParent = UiParent("PlotParent", drawing);
        save.SquareParent = UiParent("SquareParent", drawing);
        save.CircleParent = UiParent("CircleParent", drawing);
        save.FoliageParent = UiParent("FoliageParent", drawing);
        save.LineShapeParent = UiParent("LineShapeParent", drawing);
        save.SiteBoundaryParent = UiParent("SiteBoundaryParent", drawing);
        save.LineParent = UiParent("LineParent", drawing);
        save.DotParent = UiParent("DotParent", drawing);
        save.DimensionParent = UiParent("DimensionParent", drawing);
        save.TextBoxParent = UiParent("TextBoxParent", drawing);
        save.LabelParent = UiParent("LabelParent", drawing);
        hub.saveManager = save;
        return save;
    }

    /// <summary>ActionManager on the hub, pointed at the scene's SaveManager and InterfaceManager.</summary>
    public static ActionManager BuildActionManager(UIServiceHub hub)
    {
        ActionManager actions = hub.gameObject.AddComponent<ActionManager>();
        actions.saveManager = hub.saveManager;
        actions.interfaceManager = hub.interfaceManager;
        hub.actionManager = actions;
        return actions;
    }

    /// <summary>
    /// The tool cursor: WorldCursor (an Image that never takes the pointer, kept the same size on
    /// screen by MouseScaler) as the drawing's last child, and CursorManager on the hub with a blank
    /// placeholder sprite per mode.
    /// </summary>
    public static CursorManager BuildWorldCursor(UIServiceHub hub, RectTransform drawing)
    {
        RectTransform worldCursor = Rect("WorldCursor", drawing, Vector2.zero, new Vector2(100f, 100f));
        worldCursor.SetAsLastSibling();
        Image image = worldCursor.gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        image.enabled = false;
        AddMouseScaler(worldCursor).screenScale = 0.25f;

        CursorManager cursor = hub.gameObject.AddComponent<CursorManager>();
        cursor.worldCursor = worldCursor;
        cursor.cursorImage = image;
        cursor.addCursor = BlankSprite("AddCursor");
        cursor.panCursor = BlankSprite("PanCursor");
        cursor.moveCursor = BlankSprite("MoveCursor");
        cursor.zoomCursor = BlankSprite("ZoomCursor");
        cursor.scaleCursor = BlankSprite("ScaleCursor");
        cursor.rotateCursor = BlankSprite("RotateCursor");
        cursor.dimensionCursor = BlankSprite("DimensionCursor");
        cursor.pointCursor = BlankSprite("PointCursor");
        hub.cursor = cursor;
        return cursor;
    }

    /// <summary>
    /// InterfaceManager on the hub object (a UI root stretched over the canvas, so it hears the
    /// window's size changes) and its parts under root: the edit-mode UI (pill, run data bar, hotkey
    /// legend, style hotkey dropdown), the context title and the top bar's right end (licence pill
    /// container and the export button). Layout parts come from the managers' and tools' scenes.
    /// </summary>
    public static InterfaceManager BuildInterfaceManager(UIServiceHub hub, RectTransform root, ManagerSceneParts managers, ToolsParts tools)
    {
        InterfaceManager ui = hub.gameObject.AddComponent<InterfaceManager>();
        SetField(ui, "app", hub);
        ui.userInterfaceRoot = root;

        // ---------------------------------------------------------------- edit mode
        RectTransform editModeUI = StretchedChild("EditModeUI", root);
        ui.editModeUI = editModeUI.gameObject;

        Image pill = Panel("EditModePill", editModeUI, new Vector2(0f, 410f), new Vector2(70f, 30f));
        pill.color = new Color32(15, 23, 42, 255);
        pill.raycastTarget = false;
        TextMeshProUGUI pillText = Label("EditModeText", pill.transform, Vector2.zero, Vector2.zero, "<b>Edit Mode</b>");
        Stretch(pillText.rectTransform);
        pillText.color = Color.white;
        pillText.alignment = TextAlignmentOptions.Center;
        pillText.enableWordWrapping = false;
        ui.EditModePill = pill.rectTransform;
        ui.EditModeText = pillText;

        // Drainage edit mode: the status bar and the hotkey legend.
        RectTransform drainageUI = StretchedChild("DrainageEditUI", editModeUI);
        Image runBar = Panel("RunDataBar", drainageUI, new Vector2(0f, 370f), new Vector2(1100f, 34f));
        runBar.color = new Color32(15, 23, 42, 230);
        runBar.raycastTarget = false;
        TextMeshProUGUI runText = Label("RunDataText", runBar.transform, Vector2.zero, new Vector2(1080f, 30f), "");
        runText.color = Color.white;
        runText.alignment = TextAlignmentOptions.Center;
        runText.enableWordWrapping = false;
        ui.runDataDisplayText = runText;

        Image legend = Panel("HotkeyLegend", drainageUI, new Vector2(-720f, -80f), new Vector2(240f, 170f));
        legend.color = new Color32(15, 23, 42, 230);
        TextMeshProUGUI legendTitle = Label("HotkeyLegendTitle", legend.transform, new Vector2(0f, 65f), new Vector2(220f, 28f), "Hotkeys");
        legendTitle.color = Color.white;

        // Run hotkeys: hidden when only nodes are placed and in connect-pipe mode.
        RectTransform runKeys = Rect("RunHotkeys", legend.transform, new Vector2(0f, -5f), new Vector2(220f, 110f));
        UiHotkeyRow(ui, runKeys, "Space", "Space", "Direction", 35f, clickable: true, variant: false);
        UiHotkeyRow(ui, runKeys, "L", "L", "Line Type", 0f, clickable: true, variant: true);
        UiHotkeyRow(ui, runKeys, "LeftShift", "LeftShift", "Combine", -35f, clickable: true, variant: false);

        // Finishing a placement: Enter while placing, Esc while connecting a pipe.
        RectTransform finishKeys = Rect("FinishHotkey", legend.transform, new Vector2(0f, -70f), new Vector2(220f, 30f));
        UiHotkeyRow(ui, finishKeys, "Return", "Enter", "Finish Run", 0f, clickable: false, variant: false);
        RectTransform connectKeys = Rect("ConnectPipeHotkey", legend.transform, new Vector2(0f, -70f), new Vector2(220f, 30f));
        UiHotkeyRow(ui, connectKeys, "Escape", "Esc", "Finish Connecting", 0f, clickable: false, variant: false);

        ui.hotkeyPanelRoots.Add(legend.transform);
        ui.show_drainageUI_editmode = new[] { drainageUI.gameObject };
        ui.show_runUI_editmode = new[] { runKeys.gameObject };
        ui.show_connectPipeUI_editmode = new[] { connectKeys.gameObject };
        ui.hide_connectPipeUI_editmode = new[] { finishKeys.gameObject };
        drainageUI.gameObject.SetActive(false);
        runKeys.gameObject.SetActive(false);
        connectKeys.gameObject.SetActive(false);

        // The style hotkey panel: its dropdown flips with Tab while editing.
        Image stylePanel = Panel("StyleHotkeyPanel", editModeUI, new Vector2(-720f, 60f), new Vector2(240f, 50f));
        stylePanel.color = new Color32(15, 23, 42, 230);
        Image styleList = Panel("StyleDropDownContent", stylePanel.transform, new Vector2(250f, -50f), new Vector2(220f, 150f));
        TextMeshProUGUI styleListTitle = Label("StyleDropDownTitle", styleList.transform, new Vector2(0f, 55f), new Vector2(200f, 28f), "Node Styles");
        styleListTitle.color = Color.black;
        CustomToggle styleDropDown = BuildCustomToggle("StyleDropDown", stylePanel.transform, Vector2.zero, new Vector2(220f, 36f), "Style (Tab)", styleList.gameObject);
        ui.styleHotkeyPanel = stylePanel.gameObject;
        ui.styleHotKeyDropDown = styleDropDown;
        ui.dropdownFields = new[] { styleDropDown };
        stylePanel.gameObject.SetActive(false);

        // The tools are hidden while editing.
        ui.hideWhileEditing = new[] { hub.tb.ToolsUI };

        // ---------------------------------------------------------------- top bar
        RectTransform topBar = managers.TopBar;
        ui.topBar = topBar;
        ui.bg = managers.TopBarBackground;
        ui.drawingNameContainer = managers.DrawingNameContainer;
        ui.fileMenuContainer = managers.FileMenuContainer;
        ui.FileButton = managers.FileButton;
        ui.EditButton = managers.EditButton;
        ui.ViewButton = managers.ViewButton;
        ui.HelpButton = managers.HelpButton;
        ui.fileMenu = managers.FileMenu;
        ui.editMenu = managers.EditMenu;
        ui.viewMenu = managers.ViewMenu;
        ui.HelpMenu = managers.HelpMenu;

        // Context title (export mode): the middle of the top bar.
        Image contextTitle = Panel("ContextTitle", topBar, Vector2.zero, new Vector2(400f, 40f));
        contextTitle.color = new Color(0.2f, 0.22f, 0.27f, 1f);
        contextTitle.raycastTarget = false;
        TextMeshProUGUI contextText = Label("ContextText", contextTitle.transform, Vector2.zero, new Vector2(380f, 36f), "");
        contextText.color = Color.white;
        contextText.alignment = TextAlignmentOptions.Center;
        contextTitle.gameObject.SetActive(false);
        ui.contextTitle = contextTitle.gameObject;
        ui.contextText = contextText;

        // The top bar's right end: the licence pill, then the export button.
        RectTransform topRight = Rect("TopRightContainer", topBar, Vector2.zero, new Vector2(560f, 50f));
        topRight.anchorMin = topRight.anchorMax = new Vector2(1f, 0.5f);
        topRight.pivot = new Vector2(1f, 0.5f);
        topRight.sizeDelta = new Vector2(560f, 50f);
        topRight.anchoredPosition = new Vector2(-10f, 0f);
        ui.topRightContainer = topRight;

        RectTransform licensePill = Rect("LicensePillContainer", topRight, new Vector2(-60f, 0f), new Vector2(420f, 40f));
        ui.LicensePillContainer = licensePill;

        Button exportButton = Button("ExportButton", topRight, new Vector2(215f, 0f), new Vector2(110f, 36f), "Export");
        ui.exportNavButtonText = exportButton.GetComponentInChildren<TextMeshProUGUI>(true);
        // Scene wiring: the export button enters and leaves export mode.
        exportButton.onClick.AddListener(() =>
        {
            bool entering = !hub.exportManager.gameObject.activeSelf;
            hub.exportManager.gameObject.SetActive(entering);
            ui.setContextView(entering, "Export");
        });

        // ---------------------------------------------------------------- tabs, action bar, events
        ui.defaultTabs = tools.DefaultTabs;
        ui.compactTabs = tools.CompactTabs;
        ui.ActionBarPanel = tools.ActionBar.gameObject;
        ui.OnEnterEdit = new UnityEvent<string>();
        ui.OnExitEdit = new UnityEvent<string>();

        editModeUI.gameObject.SetActive(false);
        hub.interfaceManager = ui;
        return ui;
    }

    /// <summary>
    /// LicenseManager, UpdateManager and MetricsTransmitter on the hub, and the licence information
    /// panel (LicenseInformationDisplay) in the top bar's licence pill container: the key text, the
    /// visibility toggle with its eye icon, and the copy button. MetricsTransmitter talks to the local
    /// service named by METRICS_BASE_URL, or to a closed local port when that is not set. Nothing
    /// here licenses the software: LicenseManager.isActive stays false.
    /// </summary>
    public static void BuildLicenceAndMetrics(UIServiceHub hub, RectTransform licensePillContainer)
    {
        GameObject hubObject = hub.gameObject;
        LicenseManager licenseManager = hubObject.AddComponent<LicenseManager>();
        UpdateManager updateManager = hubObject.AddComponent<UpdateManager>();
        hub.updateManager = updateManager;

        MetricsTransmitter metrics = hubObject.AddComponent<MetricsTransmitter>();
        SetField(metrics, "licenseManager", licenseManager);
        SetField(metrics, "updateManager", updateManager);
        SetField(metrics, "useLocalEmulator", true);
        string metricsUrl = Environment.GetEnvironmentVariable("METRICS_BASE_URL");
        SetField(metrics, "emulatorBaseUrl", string.IsNullOrEmpty(metricsUrl) ? ClosedMetricsUrl : metricsUrl);

        Image panel = Panel("LicenseInformation", licensePillContainer, Vector2.zero, new Vector2(420f, 40f));
        panel.color = new Color(0.2f, 0.22f, 0.27f, 1f);
        panel.raycastTarget = false;
        TextMeshProUGUI title = Label("LicenseTitle", panel.transform, new Vector2(-175f, 0f), new Vector2(60f, 30f), "License");
        title.color = Color.white;
        TextMeshProUGUI keyText = Label("LicenseKeyText", panel.transform, new Vector2(-55f, 0f), new Vector2(180f, 30f), "");
        keyText.color = Color.white;
        keyText.enableWordWrapping = false;

        Image toggleBox = Panel("LicenseVisibilityToggle", panel.transform, new Vector2(60f, 0f), new Vector2(30f, 30f));
        Toggle toggle = toggleBox.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = toggleBox;
        toggle.SetIsOnWithoutNotify(false);
        Image icon = Panel("VisibilityIcon", toggleBox.transform, Vector2.zero, new Vector2(22f, 22f));
        icon.raycastTarget = false;

        Button copyButton = Button("CopyLicenseButton", panel.transform, new Vector2(150f, 0f), new Vector2(90f, 30f), "Copy");

        LicenseInformationDisplay display = panel.gameObject.AddComponent<LicenseInformationDisplay>();
        SetField(display, "licenseManager", licenseManager);
        SetField(display, "licenseKeyText", keyText);
        SetField(display, "visibilityToggle", toggle);
        SetField(display, "visibilityIcon", icon);
        SetField(display, "hiddenSprite", BlankSprite("LicenseHidden"));
        SetField(display, "visibleSprite", BlankSprite("LicenseVisible"));
        SetField(display, "copyButton", copyButton);
    }

    /// <summary>PlotManager on the hub with its lock option in the action bar, shown only while a plot is selected.</summary>
    public static PlotManager BuildPlotManager(UIServiceHub hub, RectTransform actionBar)
    {
        PlotManager plots = hub.gameObject.AddComponent<PlotManager>();
        Image option = Panel("LockPlotOption", actionBar, new Vector2(330f, 0f), new Vector2(140f, 40f));
        Pin(option.rectTransform, new Vector2(1f, 0.5f));
        Label("LockPlotText", option.transform, Vector2.zero, new Vector2(130f, 36f), "Lock Plot");
        option.gameObject.SetActive(false);
        plots.LockPlotOption = option.gameObject;
        hub.plotManager = plots;
        return plots;
    }

    /// <summary>
    /// A hotkey legend row named after its key: the row's image (its Button's graphic when it is
    /// clickable), a "Key" child whose text is the key InterfaceManager highlights, an optional
    /// "index" variant counter, and a caption. A clickable row acts as pressing its key.
    /// </summary>
    private static void UiHotkeyRow(InterfaceManager ui, Transform parent, string name, string key, string caption, float y, bool clickable, bool variant)
    {
        Image row = Panel(name, parent, new Vector2(0f, y), new Vector2(220f, 30f));
        row.color = new Color(0.23f, 0.51f, 0.96f, 0f);

        Image keyPanel = Panel("Key", row.transform, new Vector2(-65f, 0f), new Vector2(84f, 26f));
        keyPanel.color = new Color(1f, 1f, 1f, 0.08f);
        keyPanel.raycastTarget = false;
        TextMeshProUGUI keyText = Label("Text", keyPanel.transform, Vector2.zero, new Vector2(80f, 24f), key);
        keyText.color = Color.white;
        keyText.alignment = TextAlignmentOptions.Center;

        TextMeshProUGUI label = Label("Label", row.transform, new Vector2(45f, 0f), new Vector2(120f, 26f), caption);
        label.color = Color.white;

        if (variant)
        {
            TextMeshProUGUI index = Label("index", row.transform, new Vector2(95f, 0f), new Vector2(40f, 26f), "[1/4]");
            index.color = Color.white;
        }

        if (clickable)
        {
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = row;
            GameObject sender = row.gameObject;
            button.onClick.AddListener(() => ui.OnHotkeyButtonClicked(sender));
        }
        else
        {
            row.raycastTarget = false;
        }
    }

    /// <summary>An element parent under the drawing: centred, the drawing's size, no graphic.</summary>
    private static Transform UiParent(string name, RectTransform drawing)
    {
        return Rect(name, drawing, Vector2.zero, DrawingSize);
    }
}
