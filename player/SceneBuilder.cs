using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Builds in code what the engine would load from the scene file. Tests call Build after Engine.Reset().
/// </summary>
public static class SceneBuilder
{
    public const int Width = 1920;
    public const int Height = 1080;

    public static RectTransform Canvas { get; private set; }

    public static void Build()
    {
        Engine.SetScreenSize(Width, Height);

        var camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        var cam = camera.AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = Height / 2f;

        var canvasObject = new GameObject("Canvas", typeof(RectTransform));
        canvasObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        canvasObject.AddComponent<CanvasScaler>();
        canvasObject.AddComponent<GraphicRaycaster>();
        Canvas = canvasObject.GetComponent<RectTransform>();

        var eventSystem = new GameObject("EventSystem");
        eventSystem.AddComponent<EventSystem>();
        eventSystem.AddComponent<StandaloneInputModule>();

        new GameObject("AppManager").AddComponent<AppManager>();

        GameObject app = BuildApp(Canvas);
        BuildFileBrowserSamples(Canvas);

        // As a scene loads: the hub wakes first (UIServiceHub.Awake fills GlobalRefs), then every
        // tool, panel and manager under it, each with its fields already wired.
        app.SetActive(true);
    }

    /// <summary>
    /// The hub object "App": a UI root stretched over the canvas, built inactive, holding UIServiceHub
    /// and every tool, panel and manager, with the program's UI under it. Prefabs are inactive
    /// templates under "Templates".
    /// </summary>
    static GameObject BuildApp(RectTransform canvas)
    {
        RectTransform root = ScenePrefabs.Rect("App", null, Vector2.zero, Vector2.zero);
        GameObject app = root.gameObject;
        app.SetActive(false);
        root.SetParent(canvas, false);
        ScenePrefabs.Stretch(root);
        UIServiceHub hub = app.AddComponent<UIServiceHub>();

        var templates = new GameObject("Templates");
        templates.SetActive(false);
        Transform templatesRoot = templates.transform;

        DrainPlan.StyleLibrary styleLibrary = ScenePrefabs.LoadStyleLibrary();

        // The drawing, top bar, side panels and file/view managers.
        ManagerSceneParts managers = ScenePrefabs.BuildManagers(app, root, templatesRoot);

        // The drawing's input surface goes under the drawing before the element parents.
        hub.penCanvas = ScenePrefabs.BuildPenCanvas(managers.Drawing, ScenePrefabs.DrawingSize);
        SaveManager saveManager = ScenePrefabs.BuildSaveManager(hub, managers.Drawing);
        // The title block (with its fields) sits above the drawing's elements.
        managers.TitleBlock.SetAsLastSibling();

        // Tools, panels and chamber services.
        ScenePrefabs.ToolsParts tools = ScenePrefabs.BuildTools(hub, root, styleLibrary);
        ScenePrefabs.BuildChamberServices(hub, root, templatesRoot, styleLibrary);

        // Prefabs and the serialiser.
        GameObject chamberPrefab = ScenePrefabs.BuildChamberPrefab(templatesRoot);
        saveManager.DotPrefab = chamberPrefab;
        saveManager.LinePrefab = ScenePrefabs.BuildPipePrefab(templatesRoot);
        saveManager.refprefab = ScenePrefabs.BuildOverlayPrefab(templatesRoot);
        var saveBuildManager = app.AddComponent<SaveBuildManagerNamespace.SaveBuildManager>();
        saveBuildManager.styleLibrary = styleLibrary;
        ScenePrefabs.WireElementPrefabs(saveManager, saveBuildManager, templatesRoot, chamberPrefab);

        // The interface classes.
        ScenePrefabs.BuildWorldCursor(hub, managers.Drawing);
        InterfaceManager interfaceManager = ScenePrefabs.BuildInterfaceManager(hub, root, managers, tools);
        ScenePrefabs.BuildActionManager(hub);
        ScenePrefabs.BuildLicenceAndMetrics(hub, interfaceManager.LicensePillContainer);
        ScenePrefabs.BuildPlotManager(hub, tools.ActionBar);

        return app;
    }

    /// <summary>The file-browser samples' panel: four buttons, each with its output text.</summary>
    static void BuildFileBrowserSamples(Transform canvas)
    {
        // Over the drawing's bottom-left corner, clear of the menus, tabs and side panels; built last,
        // so it stays on top.
        var panel = ScenePrefabs.Rect("FileBrowserSamples", canvas, new Vector2(-530, -350), new Vector2(360, 240));
        AddSample<CanvasSampleOpenFileText>(panel, "OpenTextButton", "Open Text", 90);
        AddSample<CanvasSampleOpenFileTextMultiple>(panel, "OpenTextMultipleButton", "Open Texts", 30);
        AddSample<CanvasSampleSaveFileImage>(panel, "SaveImageButton", "Save Image", -30);
        AddSample<CanvasSampleSaveFileText>(panel, "SaveTextButton", "Save Text", -90);
    }

    static void AddSample<T>(Transform panel, string name, string caption, float y) where T : MonoBehaviour
    {
        var button = ScenePrefabs.Button(name, panel, new Vector2(-100, y), new Vector2(140, 50), caption);
        var output = ScenePrefabs.LegacyText(name.Replace("Button", "Output"), panel, new Vector2(80, y), new Vector2(200, 50));
        ScenePrefabs.SetField(button.gameObject.AddComponent<T>(), "output", output);
    }
}
