using System;
using System.Collections.Generic;
using System.IO;
using DrainPlan;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tools and panels of the scene: the tool components on the hub object,
/// the UI they point at, and the style library data. BuildTools expects the hub object to be
/// inactive while it is wired (UIServiceHub.Awake publishes the hub through GlobalRefs when the
/// object is activated), and the canvas to be the 1920x1080 screen-space overlay canvas.
/// </summary>
public static partial class ScenePrefabs
{
    /// <summary>What BuildTools made that the rest of the scene wires to.</summary>
    public class ToolsParts
    {
        public StyleLibrary StyleLibrary;
        /// <summary>The tab bars InterfaceManager swaps between (its defaultTabs and compactTabs).</summary>
        public GameObject DefaultTabs;
        public GameObject CompactTabs;
        /// <summary>The action bar (an Image, InterfaceManager's ActionBarPanel) holding the selection
        /// panel, help bar, undo/redo and zoom.</summary>
        public RectTransform ActionBar;
    }

    /// <summary>
    /// Adds the tools and panels to the hub object, builds their UI under the canvas and fills the
    /// hub's fields for them. The style library is loaded from Resources/StyleLibrary.json when none
    /// is given.
    /// </summary>
    public static ToolsParts BuildTools(UIServiceHub hub, RectTransform canvas, StyleLibrary styleLibrary = null)
    {
        GameObject hubObject = hub.gameObject;
        // Loaded once here; the drainage tool and the Drainage menu entries both use this same
        // instance.
        var parts = new ToolsParts { StyleLibrary = styleLibrary ?? LoadStyleLibrary() };

        // Plain state tools.
        hub.plotTool = hubObject.AddComponent<PlotTool>();
        hub.shapeTool = hubObject.AddComponent<ShapeTool>();
        hub.assetTool = hubObject.AddComponent<AssetTool>();
        hub.objectSelectManager = hubObject.AddComponent<ObjectSelectManager>();
        hub.globalTextEditor = hubObject.AddComponent<GlobalTextSettings>();
        // RoadToolSelector must be on the hub object before BuildShapeEditor runs, which fetches
        // it with GetComponent rather than being handed it.
        hubObject.AddComponent<RoadTool>();
        BuildRoadToolSelector(hubObject);

        // Drainage tool.
        hub.drainageTool = hubObject.AddComponent<DrainageTool>();
        // The field is named by string, so renaming it on DrainageTool is not caught by the
        // compiler.
        SetField(hub.drainageTool, "styleLibrary", parts.StyleLibrary);

        // Action bar: selection panel, help bar, undo/redo, zoom.
        parts.ActionBar = Pin(Panel("ActionBar", canvas, new Vector2(0, -510), new Vector2(1920, 60)).rectTransform, Vector2.zero, new Vector2(1, 0));
        // These four are parented to the action bar, so ActionBar must be set above first.
        hub.selectionManager = BuildSelection(hubObject, parts.ActionBar);
        hub.helpText = BuildHelpBar(hubObject, parts.ActionBar);
        BuildUndoRedo(parts.ActionBar);
        hub.zoomSlider = BuildZoomSlider(parts.ActionBar);

        // Top toolbar with the drainage tab.
        hub.tb = BuildToolbar(hubObject, canvas, out GameObject drainTab, out GameObject drainMenu);
        hub.drainToolbar = hubObject.AddComponent<DrainToolbar>();
        hub.drainToolbar.drainTab = drainTab;
        hub.drainToolbar.drainMenu = drainMenu;
        // The Drainage menu's entries: each chamber style of the library (None is no style), then Connect Pipe.
        DrainToolbar drainToolbar = hub.drainToolbar;
        // Entries start below the menu title (y 320) and step 26 (24 high plus a 2 gap): the first
        // at 289, the second at 263. With the menu's lower edge at -340, 24 rows fit, Connect Pipe
        // included.
        float entryY = 315f;
        // The foreach variable is new on each pass, so every listener places its own config.
        foreach (DrainConfig config in parts.StyleLibrary.styles)
            if (config.drainStyle != DrainStyle.None)
                Button(config.drainStyle + "Button", drainMenu.transform, new Vector2(0, entryY -= 26f), new Vector2(220, 24), config.drainStyle.ToString())
                    .onClick.AddListener(() => drainToolbar.StartPlacing(config));
        // Connect Pipe sits one step below the last style entry without moving entryY; with no
        // styles it takes the first slot at 289.
        Button("ConnectPipeButton", drainMenu.transform, new Vector2(0, entryY - 26f), new Vector2(220, 24), "Connect Pipe")
            .onClick.AddListener(drainToolbar.StartConnectPipe);

        // Side tabs.
        hub.tabsHandler = BuildTabs(hubObject, canvas, out parts.DefaultTabs, out parts.CompactTabs);

        // Floating editors.
        hub.textEditor = BuildTextEditor(hubObject, canvas);
        hub.ShapeEditor = BuildShapeEditor(hubObject, canvas);

        // Property panels and the drainage library.
        hub.linePropertiesManager = hubObject.AddComponent<LinePropertiesManager>();
        // These four panels and the shape editor share the same rectangle at the right side, and
        // each starts hidden.
        hub.linePropertiesManager.LinePropertiesUI = ClosedPanel("LinePropertiesPanel", canvas, "Pipe Properties");
        hub.imageProperties = hubObject.AddComponent<ImageProperties>();
        hub.imageProperties.ImagePropertiesUI = ClosedPanel("ImagePropertiesPanel", canvas, "Image Properties");
        hub.labelProperties = hubObject.AddComponent<LabelProperties>();
        hub.labelProperties.LabelPropertiesUI = ClosedPanel("LabelPropertiesPanel", canvas, "Label Properties");
        hub.drainageLibraryManager = hubObject.AddComponent<DrainageLibraryManager>();
        hub.drainageLibraryManager.LibraryPanel = ClosedPanel("DrainageLibraryPanel", canvas, "Drainage Library");

        // Export mode panel (inactive until export mode).
        hub.exportManager = BuildExportPanel(canvas);

        // Dimension tool with its bracket previews.
        hub.dimTool = hubObject.AddComponent<DimensionTool>();
        // The previews take no raycasts and start hidden, so they do not block clicks on the
        // drawing.
        hub.dimTool.firstBracketPreview = PreviewBracket("DimensionFirstBracketPreview", canvas);
        hub.dimTool.secondBracketPreview = PreviewBracket("DimensionSecondBracketPreview", canvas);
        // Offset -200 in the 1000-wide ToolsUI, to the right of the Edit Overlay button at -380.
        Button("DimensionButton", hub.tb.ToolsUI.transform, new Vector2(-200, 0), new Vector2(160, 44), "Dimension")
            .onClick.AddListener(hub.dimTool.ToggleDimensionTool);

        return parts;
    }

    /// <summary>
    /// The drawing canvas's input surface: an invisible raycast target of the drawing's size. Put it
    /// under the drawing before the drawing's element parents, so elements are hit before it.
    /// </summary>
    public static PenCanvas BuildPenCanvas(Transform drawing, Vector2 size)
    {
        Image surface = Panel("PenCanvas", drawing, Vector2.zero, size);
        // Fully transparent but still a raycast target, so it catches pointer events without
        // drawing anything.
        surface.color = new Color(1f, 1f, 1f, 0f);
        surface.raycastTarget = true;
        return surface.gameObject.AddComponent<PenCanvas>();
    }

    /// <summary>
    /// A dropdown toggle (CustomToggle): a button-like image that shows its content while on, such as
    /// InterfaceManager's dropdown fields and style hotkey dropdown.
    /// </summary>
    public static CustomToggle BuildCustomToggle(string name, Transform parent, Vector2 position, Vector2 size, string caption, GameObject content)
    {
        Image image = Panel(name, parent, position, size);
        Label("Text", image.transform, Vector2.zero, size, caption);
        var toggle = image.gameObject.AddComponent<CustomToggle>();
        toggle.content = content;
        // Content starts hidden to match the toggle's off state; a null content is allowed.
        if (content != null)
            content.SetActive(false);
        return toggle;
    }

    /// <summary>Keeps the tool cursor the same size on screen at any zoom.</summary>
    public static MouseScaler AddMouseScaler(RectTransform worldCursor)
    {
        return worldCursor.gameObject.AddComponent<MouseScaler>();
    }

    /// <summary>
    /// The style library from its data file (JsonUtility format of StyleLibrary's fields), found
    /// next to the program (Resources/StyleLibrary.json) or in the source tree (src/Resources).
    /// </summary>
    public static StyleLibrary LoadStyleLibrary()
    {
        // An instance is always returned, so a missing file gives an empty library instead of
        // null.
        StyleLibrary library = ScriptableObject.CreateInstance<StyleLibrary>();
        string path = FindStyleLibraryFile();
        if (path != null)
            JsonUtility.FromJsonOverwrite(File.ReadAllText(path), library);
        else
            Debug.LogWarning("StyleLibrary.json not found; the style library is empty.");
        return library;
    }

    static string FindStyleLibraryFile()
    {
        // The copy beside the program wins over any source-tree copy.
        string local = Path.Combine(AppContext.BaseDirectory, "Resources", "StyleLibrary.json");
        if (File.Exists(local)) return local;

        // Walks up from the program folder to the root, so the nearest ancestor holding
        // src/Resources wins; null when none has it.
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "src", "Resources", "StyleLibrary.json");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    static void BuildRoadToolSelector(GameObject hubObject)
    {
        var selector = hubObject.AddComponent<RoadToolSelector>();
        // 5 shapes times 3 styles give 15 fields such as "bend45TarmacIcon"; the built names must
        // match RoadToolSelector's fields exactly.
        foreach (string shape in new[] { "straight", "tJunction", "bend90", "bend45", "crossroad" })
        {
            foreach (string style in new[] { "Default", "Tarmac", "Brick" })
            {
                string field = shape + style + "Icon";
                SetField(selector, field, BlankSprite(field));
            }
        }
    }

    static SelectionManager BuildSelection(GameObject hubObject, Transform actionBar)
    {
        var manager = hubObject.AddComponent<SelectionManager>();
        RectTransform panel = Pin(Rect("SelectionPanel", actionBar, new Vector2(-850, 0), new Vector2(160, 50)), new Vector2(0, 0.5f));
        manager.selectionPanel = panel.gameObject;
        manager.selectButton = Button("SelectButton", panel, Vector2.zero, new Vector2(140, 40), "Select");
        manager.selectButton.onClick.AddListener(() => manager.SelectTool(true));
        return manager;
    }

    static HelperTextScript BuildHelpBar(GameObject hubObject, Transform actionBar)
    {
        var help = hubObject.AddComponent<HelperTextScript>();
        help.DeleteKey = BlankSprite("DeleteKey");
        help.EnterKey = BlankSprite("EnterKey");
        help.LeftMouseButton = BlankSprite("LeftMouseButton");
        help.RightMouseButton = BlankSprite("RightMouseButton");
        help.Shift = BlankSprite("ShiftKey");
        help.SpaceBar = BlankSprite("SpaceBar");
        help.tabKey = BlankSprite("TabKey");

        // Rows are laid out rightwards from the container's origin.
        RectTransform container = Pin(Rect("HelpBar", actionBar, new Vector2(-650, 0), new Vector2(0, 40)), new Vector2(0, 0.5f));
        RectTransform template = Rect("HelpRowTemplate", container, Vector2.zero, new Vector2(200, 36));
        // In the 200-wide row the icon spans -96 to -68 and the text -62 to 98, leaving a 6-unit
        // gap; the icon takes no raycasts.
        Image icon = Panel("Icon", template, new Vector2(-82, 0), new Vector2(28, 28));
        icon.raycastTarget = false;
        Label("Text", template, new Vector2(18, 0), new Vector2(160, 32));
        // Hidden so the template itself never shows as a row.
        template.gameObject.SetActive(false);

        help.container = container;
        help.rowTemplate = template.gameObject;
        return help;
    }

    static void BuildUndoRedo(Transform actionBar)
    {
        RectTransform group = Pin(Rect("UndoRedo", actionBar, new Vector2(560, 0), new Vector2(130, 50)), new Vector2(1, 0.5f));
        var script = group.gameObject.AddComponent<UndoRedoButtonScript>();
        script.UndoButton = Button("UndoButton", group, new Vector2(-32, 0), new Vector2(60, 40), "Undo");
        script.RedoButton = Button("RedoButton", group, new Vector2(32, 0), new Vector2(60, 40), "Redo");
        // Both start disabled, since there is nothing to undo or redo yet.
        script.UndoButton.interactable = false;
        script.RedoButton.interactable = false;
    }

    static ZoomSlider BuildZoomSlider(Transform actionBar)
    {
        RectTransform group = Pin(Rect("Zoom", actionBar, new Vector2(800, 0), new Vector2(300, 50)), new Vector2(1, 0.5f));
        Image track = Panel("ZoomSlider", group, new Vector2(-40, 0), new Vector2(200, 16));
        var slider = track.gameObject.AddComponent<Slider>();
        slider.targetGraphic = track;
        // The slider is in percent, 10 to 400; the start value is set without notify so no zoom
        // change fires during the build, matching the "100%" text.
        slider.minValue = 10f;
        slider.maxValue = 400f;
        slider.SetValueWithoutNotify(100f);

        var zoom = group.gameObject.AddComponent<ZoomSlider>();
        zoom.slider = slider;
        zoom.PercentageText = Label("PercentageText", group, new Vector2(105, 0), new Vector2(80, 30), "100%");
        return zoom;
    }

    static Toolbar BuildToolbar(GameObject hubObject, Transform canvas, out GameObject drainTab, out GameObject drainMenu)
    {
        var toolbar = hubObject.AddComponent<Toolbar>();
        RectTransform bar = Rect("Toolbar", canvas, new Vector2(0, 480), new Vector2(1000, 60));
        RectTransform tools = Rect("ToolsUI", bar, Vector2.zero, new Vector2(1000, 60));
        toolbar.ToolsUI = tools.gameObject;
        toolbar.OverlayEditButton = Button("OverlayEditButton", tools, new Vector2(-380, 0), new Vector2(160, 44), "Edit Overlay");

        Button tab = Button("DrainTab", bar, new Vector2(300, 0), new Vector2(160, 44), "Drainage");
        drainTab = tab.gameObject;
        Image menu = Panel("DrainMenu", canvas, new Vector2(300, 110), new Vector2(240, 680));
        Label("DrainMenuTitle", menu.transform, new Vector2(0, 320), new Vector2(220, 30), "Drainage Features");
        drainMenu = menu.gameObject;
        // An out parameter cannot be captured by a lambda, so the listener uses this local copy.
        GameObject menuObject = drainMenu;
        tab.onClick.AddListener(() => menuObject.SetActive(!menuObject.activeSelf));
        // The menu starts closed and the tab toggles it; it hangs from the canvas, not the bar.
        drainMenu.SetActive(false);
        return toolbar;
    }

    static TabsHandler BuildTabs(GameObject hubObject, Transform canvas, out GameObject defaultTabs, out GameObject compactTabs)
    {
        var handler = hubObject.AddComponent<TabsHandler>();
        // Both bars hang from the window's left edge, so a narrower window keeps them on screen.
        RectTransform full = Rect("DefaultTabs", canvas, new Vector2(60, 200), new Vector2(110, 260));
        RectTransform compact = Rect("CompactTabs", canvas, new Vector2(35, 200), new Vector2(60, 260));
        full.anchorMin = full.anchorMax = compact.anchorMin = compact.anchorMax = new Vector2(0f, 0.5f);

        var names = new[]
        {
            (TabsHandler.TabType.ViewLayers, "ViewLayers", "Layers"),
            (TabsHandler.TabType.GridSettings, "GridSettings", "Grid"),
            (TabsHandler.TabType.TextPreset, "TextPreset", "Text"),
            (TabsHandler.TabType.ReferenceMap, "ReferenceMap", "Map"),
        };

        for (int i = 0; i < names.Length; i++)
        {
            // Tabs at y 90, 30, -30 and -90; being 50 high, they span 115 to -115 inside the
            // 260-high bar.
            float y = 90 - i * 60;
            handler.tabs.Add(new TabsHandler.Tab
            {
                type = names[i].Item1,
                defaultTab = Button(names[i].Item2 + "Tab", full, new Vector2(0, y), new Vector2(100, 50), names[i].Item3).gameObject,
                compactTab = Button(names[i].Item2 + "TabCompact", compact, new Vector2(0, y), new Vector2(50, 50), names[i].Item3.Substring(0, 1)).gameObject,
            });
        }

        // The full bar shows first; InterfaceManager swaps to the compact one.
        compact.gameObject.SetActive(false);
        defaultTabs = full.gameObject;
        compactTabs = compact.gameObject;
        return handler;
    }

    static TextEditor BuildTextEditor(GameObject hubObject, Transform canvas)
    {
        var editor = hubObject.AddComponent<TextEditor>();
        Image panel = Panel("TextEditorPanel", canvas, new Vector2(0, 300), new Vector2(330, 50));
        editor.editorPanel = panel.rectTransform;
        editor.boldButton = Button("BoldButton", panel.transform, new Vector2(-135, 0), new Vector2(44, 40), "B");
        editor.italicButton = Button("ItalicButton", panel.transform, new Vector2(-85, 0), new Vector2(44, 40), "I");
        editor.underlineButton = Button("UnderlineButton", panel.transform, new Vector2(-35, 0), new Vector2(44, 40), "U");
        editor.fontSizeDownButton = Button("FontSizeDownButton", panel.transform, new Vector2(25, 0), new Vector2(44, 40), "-");
        editor.fontSizeText = Label("FontSizeText", panel.transform, new Vector2(75, 0), new Vector2(50, 40));
        editor.fontSizeUpButton = Button("FontSizeUpButton", panel.transform, new Vector2(130, 0), new Vector2(44, 40), "+");
        panel.gameObject.SetActive(false);
        return editor;
    }

    /// <summary>
    /// The shape/road style editor panel (ShapeEditorScript and StyleEditor on the hub object) with
    /// the road style panel (RoadStyleEditor) inside it.
    /// </summary>
    static ShapeEditorScript BuildShapeEditor(GameObject hubObject, Transform canvas)
    {
        var shapeEditor = hubObject.AddComponent<ShapeEditorScript>();
        var styleEditor = hubObject.AddComponent<StyleEditor>();

        Image panel = Panel("ShapeEditorPanel", canvas, new Vector2(700, 100), new Vector2(380, 320));
        Pin(panel.rectTransform, new Vector2(1, 0.5f));
        shapeEditor.ShapeEditorUI = panel.gameObject;
        shapeEditor.Tab_Text = Label("TabText", panel.transform, new Vector2(0, 135), new Vector2(360, 36), "Edit Shape");

        Image options = Panel("ShapeOptions", panel.transform, new Vector2(0, -20), new Vector2(360, 240));
        Label("ShapeOptionsTitle", options.transform, new Vector2(0, 100), new Vector2(340, 30), "Fill / Outline");
        shapeEditor.shapeOptions = options.gameObject;

        // Same rectangle as ShapeOptions; the road panel starts hidden while the options stay
        // visible.
        RectTransform roadPanel = Rect("RoadStylePanel", panel.transform, new Vector2(0, -20), new Vector2(360, 240));
        var road = roadPanel.gameObject.AddComponent<RoadStyleEditor>();
        road.defaultIcon = Panel("DefaultIcon", roadPanel, new Vector2(-120, 60), new Vector2(80, 80));
        road.tarmacIcon = Panel("TarmacIcon", roadPanel, new Vector2(0, 60), new Vector2(80, 80));
        road.brickIcon = Panel("BrickIcon", roadPanel, new Vector2(120, 60), new Vector2(80, 80));
        road.DefaultBttn = Button("RoadDefaultButton", roadPanel, new Vector2(-120, -20), new Vector2(100, 40), "Default");
        road.TarmacButton = Button("RoadTarmacButton", roadPanel, new Vector2(0, -20), new Vector2(100, 40), "Tarmac");
        road.BrickButton = Button("RoadBrickButton", roadPanel, new Vector2(120, -20), new Vector2(100, 40), "Brick");
        road.DefaultInd = Panel("DefaultInd", roadPanel, new Vector2(-120, -50), new Vector2(60, 6)).gameObject;
        road.TarmacInd = Panel("TarmacInd", roadPanel, new Vector2(0, -50), new Vector2(60, 6)).gameObject;
        road.BrickInd = Panel("BrickInd", roadPanel, new Vector2(120, -50), new Vector2(60, 6)).gameObject;
        road.DefaultInd.SetActive(false);
        road.TarmacInd.SetActive(false);
        road.BrickInd.SetActive(false);

        Image toggleBox = Panel("EncloseToggle", roadPanel, new Vector2(-120, -95), new Vector2(30, 30));
        var toggle = toggleBox.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = toggleBox;
        Image check = Panel("Checkmark", toggleBox.transform, Vector2.zero, new Vector2(20, 20));
        check.raycastTarget = false;
        toggle.graphic = check;
        // Set without notify, and before the listener below is added, so building fires no
        // ToggleEnclose.
        toggle.SetIsOnWithoutNotify(false);
        Label("EncloseLabel", roadPanel, new Vector2(20, -95), new Vector2(200, 30), "Enclose");
        road.EncloseToggle = toggle;

        road.styleEditor = styleEditor;
        // Relies on BuildRoadToolSelector having run on this hub object; otherwise this is null.
        road.roadtoolSelector = hubObject.GetComponent<RoadToolSelector>();
        road.DefaultBttn.onClick.AddListener(() => road.SetStyleDefault());
        road.TarmacButton.onClick.AddListener(() => road.SetStyleTarmac());
        road.BrickButton.onClick.AddListener(() => road.SetStyleBrick());
        toggle.onValueChanged.AddListener(_ => road.ToggleEnclose());

        // Two-way link: the road editor holds the style editor, and the style editor holds it
        // back.
        styleEditor.roadStyleEditor = road;
        roadPanel.gameObject.SetActive(false);
        panel.gameObject.SetActive(false);
        return shapeEditor;
    }

    static GameObject ClosedPanel(string name, Transform canvas, string title)
    {
        // Same position and size as the shape editor panel, so these panels overlap it.
        Image panel = Panel(name, canvas, new Vector2(700, 100), new Vector2(380, 320));
        Pin(panel.rectTransform, new Vector2(1, 0.5f));
        Label(name + "Title", panel.transform, new Vector2(0, 135), new Vector2(360, 36), title);
        panel.gameObject.SetActive(false);
        return panel.gameObject;
    }

    static ExportManager BuildExportPanel(RectTransform canvas)
    {
        RectTransform panel = Rect("ExportPanel", canvas, Vector2.zero, new Vector2(1920, 1080));
        var export = panel.gameObject.AddComponent<ExportManager>();
        export.userInterfaceRoot = canvas;
        // The navigation bar's top edge at 450 stays inside the canvas's 540 half-height.
        Image navigation = Panel("ExportNavigation", panel, new Vector2(0, 420), new Vector2(1200, 60));
        Label("ExportNavigationTitle", navigation.transform, Vector2.zero, new Vector2(400, 40), "Export");
        export.navigationBar = navigation.rectTransform;
        panel.gameObject.SetActive(false);
        return export;
    }

    static RectTransform PreviewBracket(string name, Transform canvas)
    {
        Image bracket = Panel(name, canvas, Vector2.zero, new Vector2(8, 40));
        bracket.raycastTarget = false;
        bracket.gameObject.SetActive(false);
        return bracket.rectTransform;
    }
}
