/*
 * Builds the drawing viewport and sheet, the top bar with its menus, the right-hand settings
 * column and the prompt and progress panels as UI objects. It then adds the file, grid, map,
 * title-block and prompt managers to the hub and hands each its objects by field. BuildManagers
 * returns ManagerSceneParts so that BuildInterfaceManager can read the top bar, its name
 * background, the menu container, the buttons and the menus. UI objects are made before the
 * managers that take them, PanScript is added after the sheet is scaled, and the UIServiceHub
 * fields are filled last. ManagerBuilders holds the small shape builders, including the inactive
 * templates handed to TitleBlockScript and RecentDrawingManager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The objects BuildManagers makes that other parts of the scene need to wire to.
/// </summary>
public sealed class ManagerSceneParts
{
    public RectTransform DrawingArea;          // the viewport the drawing pans and zooms in
    public RectTransform Drawing;              // the drawing canvas (PanScript); element parents go under it
    /// <summary>
    /// A full-width strip, 50 units tall, at the canvas top; BuildInterfaceManager puts the context
    /// title and the right-end container under it.
    /// </summary>
    public RectTransform TopBar;
    /// <summary>
    /// Holds the drawing name's 320-wide background panel (DrawingNameBg), not the whole bar; this
    /// is what BuildInterfaceManager stores as bg.
    /// </summary>
    public RectTransform TopBarBackground;     // InterfaceManager.bg
    /// <summary>
    /// A left-anchored, 300-wide holder of the four menu buttons; the drawing name starts where it
    /// ends.
    /// </summary>
    public RectTransform FileMenuContainer;
    public RectTransform DrawingNameContainer;
    /// <summary>
    /// MenuScript receives these here, and BuildInterfaceManager gives the same buttons to
    /// InterfaceManager's matching fields.
    /// </summary>
    public Button FileButton, EditButton, ViewButton, HelpButton;
    /// <summary>
    /// Each menu starts inactive; MenuScript and InterfaceManager both receive these same objects.
    /// </summary>
    public GameObject FileMenu, EditMenu, ViewMenu, HelpMenu;
    /// <summary>
    /// A right-anchored 300×900 column, 10 units in from the canvas edge, that holds the three
    /// panels below.
    /// </summary>
    public RectTransform SidePanels;
    public GameObject GridSettingsPanel, ViewLayersPanel, ReferenceMapPanel;
    /// <summary>
    /// The white panel at the sheet's lower right, which TitleBlockScript receives as
    /// TitleblockParent.
    /// </summary>
    public RectTransform TitleBlock;
}

/// <summary>
/// The file and view managers' part of the scene: the drawing viewport and canvas (with the map
/// display, overlay image, grid and title block on it), the top bar with its menus and drawing
/// name, the grid settings, view layers and reference map panels, the prompt and progress panels,
/// and the managers themselves on the hub, wired to the hub's fields.
/// </summary>
public static partial class ScenePrefabs
{
    /// <summary>Drawing canvas size: 100 squares of 14.4 units (1 m) from bottom to top.</summary>
    public static readonly Vector2 DrawingSize = new Vector2(2016f, 1440f);

    /// <summary>
    /// Builds the managers and their scene objects. The managers go on hub; when hub carries the
    /// UIServiceHub, its fields for them are filled. Templates (title block, recent entry) go under
    /// templatesRoot, or under an inactive object of their own when it is null. The hub should be
    /// inactive while the scene is built, as a scene's objects wake only once everything is wired.
    /// </summary>
    public static ManagerSceneParts BuildManagers(GameObject hub, RectTransform canvas, Transform templatesRoot = null)
    {
        var parts = new ManagerSceneParts();
        // Null when hub carries no UIServiceHub; the managers are still added, but no hub fields
        // are filled and the View menu buttons do nothing.
        UIServiceHub services = hub.GetComponent<UIServiceHub>();

        // Without a root from the caller, templates go under a new root-level object that is
        // inactive from the start, so nothing under it wakes while it stays that way.
        if (templatesRoot == null)
        {
            var templates = new GameObject("ManagerTemplates");
            templates.SetActive(false);
            templatesRoot = templates.transform;
        }

        // ---------------------------------------------------------------- drawing
        RectTransform drawingArea = Rect("DrawingArea", canvas, Vector2.zero, Vector2.zero);
        Stretch(drawingArea);
        // First sibling, so the viewport draws behind the top bar, side panels and prompts that
        // are added to the canvas after it.
        drawingArea.SetAsFirstSibling();
        Image areaImage = drawingArea.gameObject.AddComponent<Image>();
        areaImage.sprite = BlankSprite("DrawingArea");
        areaImage.color = new Color(0.85f, 0.85f, 0.85f, 1f);
        // The grey backdrop is not a raycast target, so a click outside the sheet is not caught by
        // it.
        areaImage.raycastTarget = false;
        parts.DrawingArea = drawingArea;

        Image drawingImage = Panel("Drawing", drawingArea, Vector2.zero, DrawingSize);
        RectTransform drawing = drawingImage.rectTransform;
        // At 0.65 the 2016×1440 sheet shows as 1310.4×936 units before any panning or zooming.
        drawing.localScale = new Vector3(0.65f, 0.65f, 1f);   // the whole sheet in view at start
        parts.Drawing = drawing;

        // Square at the sheet's 1440 height and hidden at build; GoogleMapScript receives it as
        // Display.
        RawImage mapDisplay = ManagerBuilders.Raw("MapDisplay", drawing, Vector2.zero, new Vector2(1440f, 1440f));
        mapDisplay.gameObject.SetActive(false);

        RawImage overlayImage = ManagerBuilders.Raw("OverlayImage", drawing, Vector2.zero, DrawingSize);
        // Half-transparent white, so the sheet shows through; the image opacity slider is also
        // built starting at 0.5.
        overlayImage.color = new Color(1f, 1f, 1f, 0.5f);

        // The grid container is the sheet's size, and its three layers stretch over it;
        // GridManager receives the container and each layer.
        RectTransform grid = Rect("Grid", drawing, Vector2.zero, DrawingSize);
        RawImage gridSquares = ManagerBuilders.Raw("GridSquares", grid, Vector2.zero, Vector2.zero);
        Stretch(gridSquares.rectTransform);
        RawImage gridDots = ManagerBuilders.Raw("GridDots", grid, Vector2.zero, Vector2.zero);
        Stretch(gridDots.rectTransform);
        // Dots start hidden while the squares and lines show.
        gridDots.gameObject.SetActive(false);
        RawImage gridLines = ManagerBuilders.Raw("GridLines", grid, Vector2.zero, Vector2.zero);
        Stretch(gridLines.rectTransform);

        // Title block: bottom right of the sheet.
        Image titleBlockImage = Panel("TitleBlock", drawing,
            new Vector2(DrawingSize.x / 2f - 160f, -DrawingSize.y / 2f + 190f), new Vector2(300f, 360f));
        // From the sheet's centre the block sits at x = 1008 − 160 = 848 and y = −720 + 190 =
        // −530; a 300×360 block centred there ends 10 units inside the sheet's right and bottom
        // edges.
        titleBlockImage.color = new Color(1f, 1f, 1f, 0.95f);
        parts.TitleBlock = titleBlockImage.rectTransform;
        // Built under templatesRoot, not on the sheet; it is handed to TitleBlockScript as
        // blockPrefab further down.
        GameObject blockTemplate = ManagerBuilders.TitleBlockTemplate(templatesRoot);

        // ---------------------------------------------------------------- top bar
        RectTransform topBar = Rect("TopBar", canvas, Vector2.zero, new Vector2(0f, 50f));
        // Anchors stretch across the canvas top and the pivot is top-centre, so the sizeDelta of
        // (0, 50) set below means full width, 50 tall, flush with the top edge.
        topBar.anchorMin = new Vector2(0f, 1f);
        topBar.anchorMax = new Vector2(1f, 1f);
        topBar.pivot = new Vector2(0.5f, 1f);
        topBar.anchoredPosition = Vector2.zero;
        topBar.sizeDelta = new Vector2(0f, 50f);
        Image topBarImage = topBar.gameObject.AddComponent<Image>();
        topBarImage.sprite = BlankSprite("TopBar");
        topBarImage.color = new Color(0.16f, 0.18f, 0.22f, 1f);
        parts.TopBar = topBar;

        // LeftAnchored at x = 300 with width 320, the background covers 300 to 620 from the bar's
        // left. That is the same span as the name container, just after the 0 to 300 menu buttons.
        RectTransform nameBg = ManagerBuilders.LeftAnchored(Panel("DrawingNameBg", topBar, Vector2.zero, new Vector2(320f, 50f)).rectTransform, 300f);
        nameBg.GetComponent<Image>().color = new Color(0.2f, 0.22f, 0.27f, 1f);
        // Not a raycast target, so it does not catch clicks meant for the name field drawn over
        // it.
        nameBg.GetComponent<Image>().raycastTarget = false;
        parts.TopBarBackground = nameBg;

        RectTransform fileMenuContainer = ManagerBuilders.LeftAnchored(Rect("FileMenuContainer", topBar, Vector2.zero, new Vector2(300f, 50f)), 0f);
        parts.FileMenuContainer = fileMenuContainer;
        // Four 70-wide buttons 75 apart, centred at −112.5, −37.5, 37.5 and 112.5, span −147.5 to
        // 147.5 of the 300-wide container, with 5-unit gaps and 2.5 at each end.
        parts.FileButton = Button("FileButton", fileMenuContainer, new Vector2(-112.5f, 0f), new Vector2(70f, 36f), "File");
        parts.EditButton = Button("EditButton", fileMenuContainer, new Vector2(-37.5f, 0f), new Vector2(70f, 36f), "Edit");
        parts.ViewButton = Button("ViewButton", fileMenuContainer, new Vector2(37.5f, 0f), new Vector2(70f, 36f), "View");
        parts.HelpButton = Button("HelpButton", fileMenuContainer, new Vector2(112.5f, 0f), new Vector2(70f, 36f), "Help");

        RectTransform drawingNameContainer = ManagerBuilders.LeftAnchored(Rect("DrawingNameContainer", topBar, Vector2.zero, new Vector2(320f, 50f)), 300f);
        parts.DrawingNameContainer = drawingNameContainer;
        // MenuManager gets this holder as CurrentDrawing and the field inside it as
        // Drawingnametext.
        RectTransform currentDrawing = Rect("CurrentDrawing", drawingNameContainer, Vector2.zero, new Vector2(300f, 40f));
        TMP_InputField drawingName = ManagerBuilders.InputField("DrawingName", currentDrawing, Vector2.zero, new Vector2(300f, 36f), "Drawing name");

        // Drop-down menus hang under the top bar's left end.
        Image fileMenu = ManagerBuilders.Menu("FileMenu", topBar, 0f, new Vector2(260f, 470f));
        // File menu items run top-down inside the 470-tall menu: the name field, three 36-tall
        // buttons 42 apart, the Recent label, the recent list, and the drawing info near the
        // bottom edge at −235.
        TMP_InputField fileName = ManagerBuilders.InputField("FileName", fileMenu.transform, new Vector2(0f, 205f), new Vector2(240f, 34f), "File name");
        Button openButton = Button("OpenButton", fileMenu.transform, new Vector2(0f, 160f), new Vector2(240f, 36f), "Open");
        Button saveButton = Button("SaveButton", fileMenu.transform, new Vector2(0f, 118f), new Vector2(240f, 36f), "Save");
        Button saveAsButton = Button("SaveAsButton", fileMenu.transform, new Vector2(0f, 76f), new Vector2(240f, 36f), "Save As");
        Label("RecentLabel", fileMenu.transform, new Vector2(0f, 40f), new Vector2(240f, 24f), "Recent Drawings");
        // RecentDrawingManager receives this rect as LogParent, while the entry template is kept
        // apart under templatesRoot.
        RectTransform recentList = Rect("RecentDrawings", fileMenu.transform, new Vector2(0f, -70f), new Vector2(240f, 190f));
        GameObject recentTemplate = ManagerBuilders.RecentEntryTemplate(templatesRoot);
        // Empty at build; DrawingManager receives it as drawingInfoText.
        TextMeshProUGUI drawingInfo = Label("DrawingInfo", fileMenu.transform, new Vector2(0f, -200f), new Vector2(240f, 60f), "");
        parts.FileMenu = fileMenu.gameObject;

        // Menu x steps by 75, the buttons' spacing, so Edit, View and Help hang at 75, 150 and 225
        // from the bar's left, each under its button.
        Image editMenu = ManagerBuilders.Menu("EditMenu", topBar, 75f, new Vector2(200f, 100f));
        parts.EditMenu = editMenu.gameObject;

        Image viewMenu = ManagerBuilders.Menu("ViewMenu", topBar, 150f, new Vector2(200f, 100f));
        Button centreButton = Button("CenterButton", viewMenu.transform, new Vector2(0f, 22f), new Vector2(180f, 36f), "Centre Drawing");
        Button focusButton = Button("FocusButton", viewMenu.transform, new Vector2(0f, -22f), new Vector2(180f, 36f), "Focus Drawing");
        // Scene wiring: View › Centre / Focus call the interface manager, as the scene's buttons do.
        centreButton.onClick.AddListener(() => { if (services != null && services.interfaceManager != null) services.interfaceManager.CenterDrawing(); });
        // Both listeners read services.interfaceManager at click time, not when added, because
        // BuildInterfaceManager sets that field after this method returns; until then, or with no
        // hub, a click does nothing.
        focusButton.onClick.AddListener(() => { if (services != null && services.interfaceManager != null) services.interfaceManager.FocusDrawing(); });
        parts.ViewMenu = viewMenu.gameObject;

        Image helpMenu = ManagerBuilders.Menu("HelpMenu", topBar, 225f, new Vector2(200f, 100f));
        parts.HelpMenu = helpMenu.gameObject;

        // ---------------------------------------------------------------- side panels
        RectTransform side = Rect("SidePanels", canvas, new Vector2(-10f, 0f), new Vector2(300f, 900f));
        // Anchored and pivoted at the canvas's right middle, so x = −10 keeps the column's right
        // edge 10 units in at any canvas width.
        side.anchorMin = side.anchorMax = new Vector2(1f, 0.5f);
        side.pivot = new Vector2(1f, 0.5f);
        side.anchoredPosition = new Vector2(-10f, 0f);
        parts.SidePanels = side;

        // Grid settings
        Image gridPanel = Panel("GridSettingsPanel", side, new Vector2(0f, 295f), new Vector2(300f, 300f));
        // Within the column's −450 to 450, this panel (y = 295, height 300) spans 145 to 445. The
        // layers panel spans 55 to 135 and the map panel spans −440 to 40, leaving gaps of 10 and
        // 15.
        parts.GridSettingsPanel = gridPanel.gameObject;
        Label("GridShowLabel", gridPanel.transform, new Vector2(-60f, 120f), new Vector2(160f, 30f), "Show Grid");
        // Each setting is an OnOffToggle button that shows Off at build; GridSettings receives all
        // three.
        Button gridShowToggle = ManagerBuilders.OnOffToggle("GridShowToggle", gridPanel.transform, new Vector2(90f, 120f));
        Label("GridSnapLabel", gridPanel.transform, new Vector2(-60f, 82f), new Vector2(160f, 30f), "Snap to Grid");
        Button gridSnapToggle = ManagerBuilders.OnOffToggle("GridSnapToggle", gridPanel.transform, new Vector2(90f, 82f));
        Label("GridGuideLabel", gridPanel.transform, new Vector2(-60f, 44f), new Vector2(160f, 30f), "Guide Lines");
        Button gridGuideToggle = ManagerBuilders.OnOffToggle("GridGuideToggle", gridPanel.transform, new Vector2(90f, 44f));
        // Three density buttons 95 apart and two grid-style buttons 140 apart; GridSettings
        // receives all five by field name.
        Button standardButton = Button("GridStandardButton", gridPanel.transform, new Vector2(-95f, 0f), new Vector2(88f, 32f), "Standard");
        Button fineButton = Button("GridFineButton", gridPanel.transform, new Vector2(0f, 0f), new Vector2(88f, 32f), "Fine");
        Button ultraFineButton = Button("GridUltraFineButton", gridPanel.transform, new Vector2(95f, 0f), new Vector2(88f, 32f), "Ultra Fine");
        Button squareGridButton = Button("SquareGridButton", gridPanel.transform, new Vector2(-70f, -44f), new Vector2(130f, 32f), "Squares");
        Button dotGridButton = Button("DotGridButton", gridPanel.transform, new Vector2(70f, -44f), new Vector2(130f, 32f), "Dots");
        Label("GridOpacityLabel", gridPanel.transform, new Vector2(0f, -84f), new Vector2(260f, 24f), "Grid Opacity");
        // Starts at 0.9 without firing listeners; OverlayManager receives it as GridSlider.
        Slider gridSlider = ManagerBuilders.Slider("GridOpacitySlider", gridPanel.transform, new Vector2(0f, -114f), new Vector2(260f, 20f), 0.9f);

        // View layers
        Image layersPanel = Panel("ViewLayersPanel", side, new Vector2(0f, 95f), new Vector2(300f, 80f));
        parts.ViewLayersPanel = layersPanel.gameObject;
        // Starts checked; LayerScript receives it as drainageToggle.
        Toggle drainageToggle = ManagerBuilders.Toggle("DrainageLayerToggle", layersPanel.transform, new Vector2(0f, 0f), "Drainage");

        // Reference map
        Image mapPanel = Panel("ReferenceMapPanel", side, new Vector2(0f, -200f), new Vector2(300f, 480f));
        parts.ReferenceMapPanel = mapPanel.gameObject;
        RawImage overlayViewer = ManagerBuilders.Raw("OverlayViewer", mapPanel.transform, new Vector2(0f, 110f), new Vector2(260f, 240f));
        // Hidden at build; OverlayManager receives it as overlayViewer.
        overlayViewer.gameObject.SetActive(false);

        // Both map tabs share one rect at y = −110, and both start hidden. MapManager and
        // GeoMapController each receive this tab, and GeoMapController also receives the custom
        // one.
        RectTransform googleMapsTab = Rect("GoogleMapsTab", mapPanel.transform, new Vector2(0f, -110f), new Vector2(280f, 180f));
        Label("MapOpacityLabel", googleMapsTab, new Vector2(0f, 60f), new Vector2(260f, 24f), "Map Opacity");
        // Map opacity starts at 1, fully opaque; MapManager receives it as OpacitySlider.
        Slider mapOpacitySlider = ManagerBuilders.Slider("MapOpacitySlider", googleMapsTab, new Vector2(0f, 30f), new Vector2(260f, 20f), 1f);
        Button reconnectButton = Button("ReconnectButton", googleMapsTab, new Vector2(0f, -20f), new Vector2(200f, 36f), "Reconnect");
        googleMapsTab.gameObject.SetActive(false);

        RectTransform customMapTab = Rect("CustomMapTab", mapPanel.transform, new Vector2(0f, -110f), new Vector2(280f, 180f));
        Label("ImageOpacityLabel", customMapTab, new Vector2(0f, 60f), new Vector2(260f, 24f), "Image Opacity");
        // Starts at 0.5, the overlay image's alpha; OverlayManager receives it as
        // ImageOpacitySlider.
        Slider imageOpacitySlider = ManagerBuilders.Slider("ImageOpacitySlider", customMapTab, new Vector2(0f, 30f), new Vector2(260f, 20f), 0.5f);
        customMapTab.gameObject.SetActive(false);

        // ---------------------------------------------------------------- prompts
        Image promptPanel = Panel("PromptPanel", canvas, new Vector2(0f, -440f), new Vector2(400f, 44f));
        promptPanel.color = new Color(0.1f, 0.1f, 0.12f, 0.9f);
        // The panel itself is not a raycast target, so a shown prompt's background does not catch
        // clicks on the drawing behind it.
        promptPanel.raycastTarget = false;
        TextMeshProUGUI promptText = Label("PromptText", promptPanel.transform, Vector2.zero, new Vector2(360f, 40f), "");
        promptText.color = Color.white;
        promptText.alignment = TextAlignmentOptions.Center;
        // Starts hidden; PromptScript receives the panel and its text.
        promptPanel.gameObject.SetActive(false);

        Image progressPanel = Panel("ProgressPanel", canvas, Vector2.zero, new Vector2(480f, 150f));
        progressPanel.color = new Color(0.1f, 0.1f, 0.12f, 0.95f);
        TextMeshProUGUI progressTitle = Label("ProgressTitle", progressPanel.transform, new Vector2(0f, 45f), new Vector2(440f, 30f), "");
        progressTitle.color = Color.white;
        TextMeshProUGUI progressStatus = Label("ProgressStatus", progressPanel.transform, new Vector2(0f, 10f), new Vector2(440f, 26f), "");
        progressStatus.color = Color.white;
        Image progressTrack = Panel("ProgressBar", progressPanel.transform, new Vector2(0f, -25f), new Vector2(440f, 16f));
        progressTrack.color = new Color(0.3f, 0.3f, 0.3f, 1f);
        // The fill starts 0 wide in the 440-wide track. Anchored and pivoted at the track's left
        // middle, it grows rightward from the left edge as its width rises, so a width of 220
        // covers half the track.
        Image progressFill = Panel("ProgressFill", progressTrack.transform, Vector2.zero, new Vector2(0f, 16f));
        RectTransform fillRect = progressFill.rectTransform;
        fillRect.anchorMin = fillRect.anchorMax = new Vector2(0f, 0.5f);
        fillRect.pivot = new Vector2(0f, 0.5f);
        fillRect.anchoredPosition = Vector2.zero;
        progressFill.color = new Color(0.25f, 0.6f, 1f, 1f);
        // Starts at 0%; ProgressPrompt receives the panel, the three texts and fillRect.
        TextMeshProUGUI progressPercent = Label("ProgressPercent", progressPanel.transform, new Vector2(0f, -55f), new Vector2(440f, 24f), "0%");
        progressPercent.color = Color.white;
        progressPanel.gameObject.SetActive(false);

        // ---------------------------------------------------------------- managers on the hub
        DrawingManager drawingManager = hub.AddComponent<DrawingManager>();
        drawingManager.Drawing = drawing;
        drawingManager.overlayImage = overlayImage;
        SetField(drawingManager, "drawingInfoText", drawingInfo);

        MenuScript menuScript = hub.AddComponent<MenuScript>();
        // Filled by field name from the parts, so MenuScript holds the same buttons and menus that
        // InterfaceManager later receives.
        SetField(menuScript, "fileButton", parts.FileButton);
        SetField(menuScript, "editButton", parts.EditButton);
        SetField(menuScript, "viewButton", parts.ViewButton);
        SetField(menuScript, "helpButton", parts.HelpButton);
        SetField(menuScript, "fileMenu", parts.FileMenu);
        SetField(menuScript, "editMenu", parts.EditMenu);
        SetField(menuScript, "viewMenu", parts.ViewMenu);
        SetField(menuScript, "helpMenu", parts.HelpMenu);

        MenuManager menuManager = hub.AddComponent<MenuManager>();
        menuManager.CurrentDrawing = currentDrawing.gameObject;
        menuManager.Drawingnametext = drawingName;
        menuManager.Filename = fileName;
        SetField(menuManager, "openButton", openButton);
        SetField(menuManager, "saveButton", saveButton);
        SetField(menuManager, "saveAsButton", saveAsButton);

        GridManager gridManager = hub.AddComponent<GridManager>();
        // GridManager gets the container and the squares and dots layers by field name, and the
        // lines layer through its public field.
        SetField(gridManager, "gridArea", grid);
        SetField(gridManager, "gridSquares", gridSquares);
        SetField(gridManager, "gridDots", gridDots);
        gridManager.GridLines = gridLines;

        // GridSettings is stored on the hub under gridController.
        GridSettings gridSettings = hub.AddComponent<GridSettings>();
        gridSettings.GridShowToggle = gridShowToggle;
        gridSettings.GridsnapToggle = gridSnapToggle;
        gridSettings.GridGuideToggle = gridGuideToggle;
        SetField(gridSettings, "standardButton", standardButton);
        SetField(gridSettings, "fineButton", fineButton);
        SetField(gridSettings, "ultraFineButton", ultraFineButton);
        SetField(gridSettings, "squareGridButton", squareGridButton);
        SetField(gridSettings, "dotGridButton", dotGridButton);

        OverlayManager overlayManager = hub.AddComponent<OverlayManager>();
        overlayManager.GridSlider = gridSlider;
        overlayManager.ImageOpacitySlider = imageOpacitySlider;
        SetField(overlayManager, "overlayViewer", overlayViewer);

        // GoogleMapScript gets only the map display on the sheet; the map panel's controls go to
        // MapManager.
        GoogleMapScript googleMapScript = hub.AddComponent<GoogleMapScript>();
        googleMapScript.Display = mapDisplay;

        MapManager mapManager = hub.AddComponent<MapManager>();
        mapManager.OpacitySlider = mapOpacitySlider;
        SetField(mapManager, "reconnectButton", reconnectButton);
        SetField(mapManager, "googleMapsTab", googleMapsTab.gameObject);

        GeoMapController geoMapController = hub.AddComponent<GeoMapController>();
        SetField(geoMapController, "googleMapsTab", googleMapsTab.gameObject);
        SetField(geoMapController, "customMapTab", customMapTab.gameObject);

        TitleBlockScript titleBlockScript = hub.AddComponent<TitleBlockScript>();
        titleBlockScript.TitleblockParent = titleBlockImage.gameObject;
        // The template from TitleBlockTemplate goes in as blockPrefab, while the panel on the
        // sheet is TitleblockParent.
        SetField(titleBlockScript, "blockPrefab", blockTemplate);

        RecentDrawingManager recentDrawingManager = hub.AddComponent<RecentDrawingManager>();
        recentDrawingManager.LogParent = recentList;
        SetField(recentDrawingManager, "entryPrefab", recentTemplate);

        // AutoSaveManager, SortingManager and QuickPromptScript get no scene objects here; they
        // are just stored on the hub below.
        AutoSaveManager autoSaveManager = hub.AddComponent<AutoSaveManager>();

        LayerScript layerScript = hub.AddComponent<LayerScript>();
        SetField(layerScript, "drainageToggle", drainageToggle);

        SortingManager sortingManager = hub.AddComponent<SortingManager>();

        PromptScript promptScript = hub.AddComponent<PromptScript>();
        SetField(promptScript, "promptPanel", promptPanel.gameObject);
        SetField(promptScript, "promptText", promptText);

        QuickPromptScript quickPromptScript = hub.AddComponent<QuickPromptScript>();

        ProgressPrompt progressPrompt = hub.AddComponent<ProgressPrompt>();
        SetField(progressPrompt, "panel", progressPanel.gameObject);
        SetField(progressPrompt, "titleText", progressTitle);
        SetField(progressPrompt, "statusText", progressStatus);
        SetField(progressPrompt, "percentText", progressPercent);
        SetField(progressPrompt, "fillBar", fillRect);

        // PanScript sits on the drawing canvas, which is parented and scaled by now.
        PanScript panScript = drawing.gameObject.AddComponent<PanScript>();

        // Hub fields are filled after all managers exist; GridSettings goes in as gridController
        // and PromptScript as prompt.
        if (services != null)
        {
            services.drawingManager = drawingManager;
            services.menuScript = menuScript;
            services.menuManager = menuManager;
            services.gridManager = gridManager;
            services.gridController = gridSettings;
            services.overlayManager = overlayManager;
            services.googleMapScript = googleMapScript;
            services.mapManager = mapManager;
            services.geoMapController = geoMapController;
            services.titleBlockScript = titleBlockScript;
            services.recentDrawingManager = recentDrawingManager;
            services.autoSaveManager = autoSaveManager;
            services.layerscript = layerScript;
            services.sortingManager = sortingManager;
            services.prompt = promptScript;
            services.quickPromptScript = quickPromptScript;
            services.panScript = panScript;
        }

        return parts;
    }

    /// <summary>Small builders for the managers' scene objects.</summary>
    private static class ManagerBuilders
    {
        /// <summary>Anchored and pivoted at its parent's left middle, x from the left edge.</summary>
        public static RectTransform LeftAnchored(RectTransform rect, float x)
        {
            // The size is read first and written back after the anchors move, so the rect keeps
            // its width and height now that its anchors are a single point.
            Vector2 size = rect.sizeDelta;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = size;
            // Anchor and pivot both sit at the left, so x runs from the parent's left edge to the
            // rect's left edge; LeftAnchored(rect, 300) puts that edge 300 units in.
            rect.anchoredPosition = new Vector2(x, 0f);
            return rect;
        }

        public static RawImage Raw(string name, Transform parent, Vector2 position, Vector2 size)
        {
            // Used for the map, overlay, grid layers and overlay viewer, none of which take
            // pointer events.
            RawImage image = Rect(name, parent, position, size).gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A drop-down menu panel hanging under the bar's bottom edge, x from its left end.</summary>
        public static Image Menu(string name, RectTransform bar, float x, Vector2 size)
        {
            Image menu = Panel(name, bar, Vector2.zero, size);
            RectTransform rect = menu.rectTransform;
            // Anchor at the bar's bottom-left and pivot at the menu's top-left, so the menu's top
            // edge sits on the bar's bottom edge, x units from its left, and the menu hangs
            // downward.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = size;
            rect.anchoredPosition = new Vector2(x, 0f);
            menu.color = new Color(0.22f, 0.24f, 0.29f, 1f);
            // Menus start inactive; MenuScript and InterfaceManager receive them.
            menu.gameObject.SetActive(false);
            return menu;
        }

        public static TMP_InputField InputField(string name, Transform parent, Vector2 position, Vector2 size, string placeholder)
        {
            Image background = Panel(name, parent, position, size);
            // The text area is 10 narrower and 4 shorter than the field, so a 300×36 field gets a
            // 290×32 area that holds both the placeholder and the text.
            RectTransform area = Rect("Text Area", background.transform, Vector2.zero, size - new Vector2(10f, 4f));
            TextMeshProUGUI hint = Label("Placeholder", area, Vector2.zero, area.sizeDelta, placeholder);
            hint.color = new Color(0.5f, 0.5f, 0.5f, 1f);
            TextMeshProUGUI text = Label("Text", area, Vector2.zero, area.sizeDelta, "");
            text.color = Color.black;

            // The input field is added after its placeholder and text exist and is then pointed at
            // them, with the background as its target graphic.
            TMP_InputField field = background.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = background;
            field.textComponent = text;
            field.placeholder = hint;
            return field;
        }

        /// <summary>A button whose first child shows when the setting is off and second when on.</summary>
        public static Button OnOffToggle(string name, Transform parent, Vector2 position)
        {
            // A plain Button, not a Toggle: it keeps no on/off state of its own, just an Off child
            // shown and an On child hidden at build.
            Image image = Panel(name, parent, position, new Vector2(70f, 30f));
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Label("Off", image.transform, Vector2.zero, new Vector2(70f, 30f), "Off");
            TextMeshProUGUI on = Label("On", image.transform, Vector2.zero, new Vector2(70f, 30f), "On");
            on.gameObject.SetActive(false);
            return button;
        }

        public static Slider Slider(string name, Transform parent, Vector2 position, Vector2 size, float value)
        {
            Image background = Panel(name, parent, position, size);
            background.color = new Color(0.35f, 0.35f, 0.35f, 1f);

            RectTransform fillArea = Rect("Fill Area", background.transform, Vector2.zero, Vector2.zero);
            Stretch(fillArea);
            Image fill = Panel("Fill", fillArea, Vector2.zero, Vector2.zero);
            Stretch(fill.rectTransform);
            fill.color = new Color(0.25f, 0.6f, 1f, 1f);

            RectTransform handleArea = Rect("Handle Slide Area", background.transform, Vector2.zero, Vector2.zero);
            Stretch(handleArea);
            // The handle is square at the track's height, so a 260×20 slider gets a 20×20 handle.
            Image handle = Panel("Handle", handleArea, Vector2.zero, new Vector2(size.y, size.y));

            Slider slider = background.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // The range is 0 to 1, and the start value is set without notify so no listener runs
            // during the build.
            slider.SetValueWithoutNotify(value);
            return slider;
        }

        public static Toggle Toggle(string name, Transform parent, Vector2 position, string caption)
        {
            RectTransform root = Rect(name, parent, position, new Vector2(260f, 30f));
            Image box = Panel("Background", root, new Vector2(-115f, 0f), new Vector2(24f, 24f));
            Image check = Panel("Checkmark", box.transform, Vector2.zero, new Vector2(16f, 16f));
            check.color = new Color(0.2f, 0.2f, 0.2f, 1f);
            check.raycastTarget = false;
            Label("Label", root, new Vector2(20f, 0f), new Vector2(210f, 30f), caption);

            // The Toggle sits on the 260×30 root, with the box taking clicks and the checkmark as
            // its graphic, which follows isOn.
            Toggle toggle = root.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = check;
            // Starts on without calling listeners.
            toggle.SetIsOnWithoutNotify(true);
            return toggle;
        }

        /// <summary>
        /// An inactive template under templatesRoot: made inactive before any component is added,
        /// so nothing wakes on the template itself. Anchored and pivoted at its parent's top.
        /// </summary>
        static RectTransform Template(string name, Transform templatesRoot, Vector2 size)
        {
            RectTransform rect = Rect(name, templatesRoot, Vector2.zero, size);
            rect.gameObject.SetActive(false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        /// <summary>The title block's block: a header field over a content field (BlockScript).</summary>
        public static GameObject TitleBlockTemplate(Transform templatesRoot)
        {
            // In the 280×80 block, the 28-tall header at y = 22 spans 8 to 36 and the 40-tall
            // content field at y = −16 spans −36 to 4, both inside −40 to 40.
            RectTransform rect = Template("TitleBlockTemplate", templatesRoot, new Vector2(280f, 80f));
            Image block = rect.gameObject.AddComponent<Image>();
            block.sprite = BlankSprite("TitleBlockTemplate");
            block.color = new Color(0.95f, 0.95f, 0.95f, 1f);

            TMP_InputField header = InputField("HeaderText", rect, new Vector2(0f, 22f), new Vector2(270f, 28f), "Header");
            TMP_InputField content = InputField("ContentText", rect, new Vector2(0f, -16f), new Vector2(270f, 40f), "Enter text");

            // BlockScript is added last, on the still-inactive template, and given its two fields.
            BlockScript script = rect.gameObject.AddComponent<BlockScript>();
            script.HeaderText = header;
            script.ContentText = content;
            return rect.gameObject;
        }

        /// <summary>A recent drawing's button with its caption.</summary>
        public static GameObject RecentEntryTemplate(Transform templatesRoot)
        {
            // 240 wide, the recent list's width; the caption label is 230 wide and starts empty.
            RectTransform rect = Template("RecentDrawingTemplate", templatesRoot, new Vector2(240f, 30f));
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = BlankSprite("RecentDrawingTemplate");
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Label("Text", rect, Vector2.zero, new Vector2(230f, 30f), "");
            return rect.gameObject;
        }
    }
}
