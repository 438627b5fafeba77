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

        BuildFileBrowserSamples(Canvas);
    }

    /// <summary>The file-browser samples' panel: four buttons, each with its output text.</summary>
    static void BuildFileBrowserSamples(Transform canvas)
    {
        var panel = ScenePrefabs.Rect("FileBrowserSamples", canvas, new Vector2(-760, 400), new Vector2(360, 240));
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
