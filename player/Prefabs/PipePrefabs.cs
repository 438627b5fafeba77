using System;
using System.Collections.Generic;
using DrainPlan;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The pipe prefab and the pipe overlay prefab, as inactive
/// templates. Pipe: lineController + LineRenderer, with children Arrows (ArrowLineRenderer) and
/// Overlays (AddOverlaysScript) holding OverlayLine → Reference (ReferenceScript) → ReferenceBox →
/// PipeReference (TMP_InputField) → Text. BuildChamberServices adds the chamber services and their
/// panels to the hub.
/// </summary>
public static partial class ScenePrefabs
{
    private const string OverlayTemplateName = "OverlayPrefab";
    private const string PipeTemplateName = "PipePrefab";

    /// <summary>
    /// The pipe overlay on its own (an OverlayLine with its reference label), kept once under
    /// templatesRoot; a second call returns the same template.
    /// </summary>
    public static GameObject BuildOverlayPrefab(Transform templatesRoot)
    {
        Transform existing = templatesRoot.Find(OverlayTemplateName);
        if (existing != null)
            return existing.gameObject;

        OverlayLine overlay = BuildOverlay(templatesRoot, activeSelf: false);
        GameObject template = overlay.gameObject;
        template.name = OverlayTemplateName;

        return template;
    }

    /// <summary>
    /// The pipe, built inactive under templatesRoot: the pipe object carries the lineController and
    /// its world-space LineRenderer; Arrows and Overlays are its children, and the overlay (with the
    /// pipe's reference label) is already in place under Overlays.
    /// </summary>
    public static GameObject BuildPipePrefab(Transform templatesRoot)
    {
        Transform existing = templatesRoot.Find(PipeTemplateName);
        if (existing != null)
            return existing.gameObject;

        GameObject overlayTemplate = BuildOverlayPrefab(templatesRoot);

        GameObject pipe = Rect(PipeTemplateName, null, Vector2.zero, Vector2.zero).gameObject;
        pipe.SetActive(false);
        pipe.transform.SetParent(templatesRoot, false);

        LineRenderer lineRenderer = pipe.AddComponent<LineRenderer>();
        lineRenderer.useWorldSpace = true;
        lineRenderer.positionCount = 0;
        lineRenderer.startWidth = 0.5f;
        lineRenderer.endWidth = 0.5f;
        lineRenderer.startColor = Color.black;
        lineRenderer.endColor = Color.black;

        lineController line = pipe.AddComponent<lineController>();
        line.lineRenderer = lineRenderer;

        GameObject arrowsObject = Rect("Arrows", pipe.transform, Vector2.zero, Vector2.zero).gameObject;
        ArrowLineRenderer arrows = arrowsObject.AddComponent<ArrowLineRenderer>();
        arrows.line = line;
        line.arrowlinerenderer = arrows;

        GameObject overlaysObject = Rect("Overlays", pipe.transform, Vector2.zero, Vector2.zero).gameObject;
        AddOverlaysScript overlays = overlaysObject.AddComponent<AddOverlaysScript>();
        overlays.line = line;
        overlays.overlayPrefab = overlayTemplate;
        line.AddOverlaysScript = overlays;

        OverlayLine overlay = BuildOverlay(overlaysObject.transform, activeSelf: true);
        overlay.line = line;
        overlays.overlay = overlay;
        overlay.BindedRef.GetComponent<ReferenceScript>().line = line;

        return pipe;
    }

    /// <summary>
    /// Under parent: OverlayLine (a transparent hover area with PointerDetect) → Reference (ReferenceScript) →
    /// ReferenceBox (white box, above the pipe) → PipeReference (input field with a hidden highlight
    /// image) → Text.
    /// </summary>
    private static OverlayLine BuildOverlay(Transform parent, bool activeSelf)
    {
        // Made inactive (or under an inactive pipe) before any component is added, so no Awake
        // runs on a template.
        RectTransform overlayRect = Rect("OverlayLine", null, Vector2.zero, new Vector2(10f, 4f));
        overlayRect.gameObject.SetActive(activeSelf);
        overlayRect.SetParent(parent, false);
        Image hitArea = overlayRect.gameObject.AddComponent<Image>();
        hitArea.color = new Color(0f, 0f, 0f, 0f);
        hitArea.raycastTarget = true;
        PointerDetect pointerDetect = overlayRect.gameObject.AddComponent<PointerDetect>();
        OverlayLine overlay = overlayRect.gameObject.AddComponent<OverlayLine>();
        overlay.pointerDetect = pointerDetect;

        RectTransform referenceRect = Rect("Reference", overlayRect, Vector2.zero, Vector2.zero);
        ReferenceScript reference = referenceRect.gameObject.AddComponent<ReferenceScript>();
        reference.overlay = overlay;
        overlay.BindedRef = referenceRect.gameObject;

        Image box = Panel("ReferenceBox", referenceRect, new Vector2(0f, 8f), new Vector2(20f, 10f));
        box.color = Color.white;
        reference.ReferenceBox = box.gameObject;

        Image highlight = Panel("PipeReference", box.transform, Vector2.zero, new Vector2(20f, 10f));
        highlight.enabled = false;
        TMP_InputField field = highlight.gameObject.AddComponent<TMP_InputField>();

        TextMeshProUGUI text = Label("Text", highlight.transform, Vector2.zero, new Vector2(20f, 10f));
        text.fontSize = 8f;
        text.color = Color.black;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.raycastTarget = true; // the highlight is off, so a click on the reference lands on its text
        RectTransform textRect = text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        field.textComponent = text;
        reference.PipeReference = field;

        return overlay;
    }

    /// <summary>
    /// Adds the chamber services to the hub object and builds their UI under the canvas: the
    /// chambers manager, the style sprites (a blank placeholder sprite per style), the chamber
    /// properties panel, the legend (its row template under templatesRoot), the drainage tool's
    /// chamber preview and the preview window with its camera. Fills the hub's fields for them.
    /// The hub object should be inactive while it is wired.
    /// </summary>
    public static void BuildChamberServices(UIServiceHub hub, RectTransform canvas, Transform templatesRoot, StyleLibrary styleLibrary)
    {
        GameObject hubObject = hub.gameObject;

        hub.chambersManager = hubObject.AddComponent<ChambersManager>();

        // Style sprites: missing art is a blank placeholder, one per style.
        ChamberStyleManager styleManager = hubObject.AddComponent<ChamberStyleManager>();
        var styleSprites = new List<ChamberStyleManager.StyleSprite>();
        foreach (DrainStyle style in Enum.GetValues(typeof(DrainStyle)))
            styleSprites.Add(new ChamberStyleManager.StyleSprite { style = style, sprite = BlankSprite(style.ToString()) });
        SetField(styleManager, "styleSprites", styleSprites);
        SetField(styleManager, "defaultSprite", BlankSprite("DefaultChamber"));
        hub.chamberStyleManager = styleManager;

        hub.chamberPropertiesManager = BuildChamberPropertiesPanel(hubObject, canvas, styleLibrary);
        hub.legendScript = BuildLegend(hubObject, canvas, templatesRoot);

        // The chamber preview: a half-transparent ghost that never takes the pointer.
        DrainagePreviewHandler previewHandler = hubObject.AddComponent<DrainagePreviewHandler>();
        Image ghost = Panel("ChamberPreview", canvas, Vector2.zero, new Vector2(20f, 20f));
        ghost.color = new Color(1f, 1f, 1f, 0.5f);
        ghost.raycastTarget = false;
        ghost.gameObject.SetActive(false);
        previewHandler.chamberPreview = ghost.rectTransform;
        hub.drainagePreviewHandler = previewHandler;

        hub.previewWindowManager = BuildPreviewWindow(hubObject, canvas);
    }

    /// <summary>
    /// ChamberPropertiesPanel: title, Style / Width (mm) / Height (mm) / Colour fields, and the
    /// EditConnectionsButton and ClosePropertiesButton. Hidden until a chamber is selected.
    /// </summary>
    private static ChamberPropertiesManager BuildChamberPropertiesPanel(GameObject hubObject, RectTransform canvas, StyleLibrary styleLibrary)
    {
        ChamberPropertiesManager manager = hubObject.AddComponent<ChamberPropertiesManager>();

        Image panel = Panel("ChamberPropertiesPanel", canvas, new Vector2(760f, 150f), new Vector2(360f, 300f));
        Pin(panel.rectTransform, new Vector2(1f, 0.5f));
        panel.color = new Color(0.22f, 0.24f, 0.29f, 1f);
        Transform root = panel.transform;

        TextMeshProUGUI title = Label("Title", root, new Vector2(0f, 125f), new Vector2(330f, 30f), "Chamber");
        title.color = Color.white;

        manager.ChamberPropertiesUI = panel.gameObject;
        manager.titleText = title;
        manager.styleInput = InputRow("Style", root, 80f);
        manager.widthInput = InputRow("Width", root, 40f);
        manager.heightInput = InputRow("Height", root, 0f);
        manager.colourInput = InputRow("Colour", root, -40f);
        manager.editConnectionsButton = Button("EditConnectionsButton", root, new Vector2(-85f, -110f), new Vector2(160f, 40f), "Edit Connections");
        manager.closeButton = Button("ClosePropertiesButton", root, new Vector2(85f, -110f), new Vector2(160f, 40f), "Close");
        manager.styleLibrary = styleLibrary;

        panel.gameObject.SetActive(false);
        return manager;
    }

    /// <summary>A caption on the left and an input field named &lt;caption&gt;Input on the right.</summary>
    private static TMP_InputField InputRow(string caption, Transform parent, float y)
    {
        TextMeshProUGUI label = Label(caption + "Label", parent, new Vector2(-110f, y), new Vector2(100f, 30f), caption);
        label.color = Color.white;

        Vector2 size = new Vector2(200f, 30f);
        Image background = Panel(caption + "Input", parent, new Vector2(60f, y), size);
        RectTransform area = Rect("Text Area", background.transform, Vector2.zero, size - new Vector2(10f, 4f));
        TextMeshProUGUI text = Label("Text", area, Vector2.zero, area.sizeDelta, "");
        text.color = Color.black;

        TMP_InputField field = background.gameObject.AddComponent<TMP_InputField>();
        field.targetGraphic = background;
        field.textComponent = text;
        return field;
    }

    /// <summary>
    /// Legend: a white panel at the bottom left, its rows made from LegendRowTemplate (Symbol image
    /// and Label input field) kept under templatesRoot.
    /// </summary>
    private static LegendScript BuildLegend(GameObject hubObject, RectTransform canvas, Transform templatesRoot)
    {
        LegendScript legend = hubObject.AddComponent<LegendScript>();

        Image panel = Panel("Legend", canvas, Vector2.zero, new Vector2(220f, 16f));
        RectTransform rect = panel.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
        rect.pivot = new Vector2(0f, 0f);
        rect.anchoredPosition = new Vector2(20f, 80f);
        panel.color = Color.white;
        panel.raycastTarget = false;

        RectTransform row = Rect("LegendRowTemplate", null, Vector2.zero, new Vector2(204f, 24f));
        row.gameObject.SetActive(false);
        row.SetParent(templatesRoot, false);
        Image symbol = Panel("Symbol", row, new Vector2(-88f, 0f), new Vector2(20f, 12f));
        symbol.raycastTarget = false;

        // The label is an input field, so a legend label can be retyped.
        Image labelBackground = Panel("Label", row, new Vector2(16f, 0f), new Vector2(170f, 24f));
        labelBackground.color = new Color(1f, 1f, 1f, 0f);
        TextMeshProUGUI text = Label("Text", labelBackground.transform, Vector2.zero, new Vector2(166f, 24f), "");
        text.color = Color.black;
        text.fontSize = 14f;
        text.enableWordWrapping = false;
        TMP_InputField labelField = labelBackground.gameObject.AddComponent<TMP_InputField>();
        labelField.targetGraphic = labelBackground;
        labelField.textComponent = text;

        legend.legendRoot = rect;
        legend.rowsParent = rect;
        legend.rowTemplate = row.gameObject;
        return legend;
    }

    /// <summary>
    /// PreviewWindow (a framed RawImage, hidden until a preview starts) and PreviewCamera, an
    /// orthographic camera that is not the main one.
    /// </summary>
    private static PreviewWindowManager BuildPreviewWindow(GameObject hubObject, RectTransform canvas)
    {
        PreviewWindowManager manager = hubObject.AddComponent<PreviewWindowManager>();

        Image frame = Panel("PreviewWindow", canvas, new Vector2(700f, -300f), new Vector2(200f, 200f));
        frame.color = new Color(0.22f, 0.24f, 0.29f, 1f);
        frame.raycastTarget = false;
        RawImage view = Rect("PreviewImage", frame.transform, Vector2.zero, new Vector2(190f, 190f)).gameObject.AddComponent<RawImage>();
        view.raycastTarget = false;
        frame.gameObject.SetActive(false);

        GameObject cameraObject = new GameObject("PreviewCamera");
        Camera previewCamera = cameraObject.AddComponent<Camera>();
        previewCamera.orthographic = true;
        previewCamera.enabled = false;
        cameraObject.transform.position = new Vector3(0f, 0f, -10f);

        manager.previewWindow = frame.rectTransform;
        manager.previewImage = view;
        manager.previewCamera = previewCamera;
        return manager;
    }
}
