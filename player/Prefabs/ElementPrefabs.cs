using System.Collections.Generic;
using SaveBuildManagerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The drawing elements' prefabs, as inactive templates under templatesRoot:
/// squares, circles, foliage, roads, text boxes, line shapes, plots, site boundaries, inserted
/// images, labels, dimension parts and the Aco channel. Each template is made inactive before any
/// component is added, so no Awake runs on a template; instances are activated by whoever makes
/// them. WireElementPrefabs hands them to SaveManager and SaveBuildManager.
/// </summary>
public static partial class ScenePrefabs
{
    /// <summary>2 m at the drawing's 14.4 units per metre.</summary>
    private const float TwoMetres = 28.8f;

    /// <summary>
    /// Builds every element template and sets SaveManager's prefab fields, its bush and tree sprites,
    /// and SaveBuildManager's road pieces. The parents (SquareParent, ...) are the scene's, not set here.
    /// chamberPrefab is the chamber template the Aco's point is copied from.
    /// </summary>
    public static void WireElementPrefabs(SaveManager saveManager, SaveBuildManager builder, Transform templatesRoot, GameObject chamberPrefab)
    {
        saveManager.SquarePrefab = BuildSquarePrefab(templatesRoot);
        saveManager.CirclePrefab = BuildCirclePrefab(templatesRoot);

        saveManager.BushSprite = BlankSprite("Bush");
        saveManager.TreeSprite = BlankSprite("Tree");
        saveManager.AssetPrefab = BuildFoliagePrefab(templatesRoot, saveManager.BushSprite);

        saveManager.TextBoxPrefab = BuildTextBoxPrefab(templatesRoot);

        saveManager.LineBasePrefab = BuildLineShapePrefab(templatesRoot);
        saveManager.LinePointPrefab = BuildPointPrefab(templatesRoot, "LinePointPrefab");

        saveManager.PlotBasePrefab = BuildPlotPrefab(templatesRoot);
        saveManager.PointPrefab = BuildPointPrefab(templatesRoot, "PlotPointPrefab");

        saveManager.SiteBoundaryBasePrefab = BuildSiteBoundaryPrefab(templatesRoot);
        saveManager.SiteBoundaryPointPrefab = BuildPointPrefab(templatesRoot, "SiteBoundaryPointPrefab");

        saveManager.InsertedImagePrefab = BuildInsertedImagePrefab(templatesRoot);
        saveManager.LabelPrefab = BuildLabelPrefab(templatesRoot);
        saveManager.BracketPrefab = BuildBracketPrefab(templatesRoot);
        saveManager.TextPrefab_Dim = BuildDimensionTextPrefab(templatesRoot);

        if (chamberPrefab != null)
            saveManager.AcoPrefab = BuildAcoPrefab(templatesRoot, chamberPrefab);

        builder.RoadPrefabs = BuildRoadPrefabs(templatesRoot);
        SetField(builder, "saveManager", saveManager);
    }

    /// <summary>An inactive template object under templatesRoot.</summary>
    private static RectTransform ElementTemplate(string name, Transform templatesRoot, Vector2 size)
    {
        RectTransform rect = Rect(name, null, Vector2.zero, size);
        rect.gameObject.SetActive(false);
        rect.SetParent(templatesRoot, false);
        return rect;
    }

    #region Shapes, foliage and roads

    /// <summary>Square: tag Shape; Image fill + ShapeScript + ScalePointScaler; children Outline (ShapeOutline) and TransformBox.</summary>
    public static GameObject BuildSquarePrefab(Transform templatesRoot)
    {
        return BuildShape(templatesRoot, "SquarePrefab", "square", ShapeOutline.Shape.Square_Open);
    }

    /// <summary>Circle: as the square, its fill a closed ShapeOutline circle.</summary>
    public static GameObject BuildCirclePrefab(Transform templatesRoot)
    {
        return BuildShape(templatesRoot, "CirclePrefab", "circle", ShapeOutline.Shape.Circle_Open);
    }

    private static GameObject BuildShape(Transform templatesRoot, string name, string identifier, ShapeOutline.Shape outlineShape)
    {
        RectTransform root = ElementTemplate(name, templatesRoot, new Vector2(TwoMetres, TwoMetres));
        root.gameObject.tag = "Shape";

        Graphic fill;
        if (identifier == "circle")
        {
            ShapeOutline disc = root.gameObject.AddComponent<ShapeOutline>();
            disc.OutlineShape = ShapeOutline.Shape.Circle_Closed;
            fill = disc;
        }
        else
        {
            Image image = root.gameObject.AddComponent<Image>();
            image.sprite = BlankSprite(name);
            fill = image;
        }
        fill.color = new Color(1f, 1f, 1f, 0.5f);

        ShapeOutline outline = StretchedChild("Outline", root).gameObject.AddComponent<ShapeOutline>();
        outline.OutlineShape = outlineShape;
        outline.OutlineThickness = 1f;
        outline.color = Color.black;
        outline.raycastTarget = false;

        ShapeScript shape = root.gameObject.AddComponent<ShapeScript>();
        shape.shapeIdentifier = identifier;
        shape.infill = fill;
        shape.outline = outline;

        root.gameObject.AddComponent<ScalePointScaler>();
        BuildTransformBox(root, TransformBoxHandler.ObjectType.Shape);
        return root.gameObject;
    }

    /// <summary>Foliage: Image with the bush sprite + ShapeScript ("asset") + TransformBox.</summary>
    public static GameObject BuildFoliagePrefab(Transform templatesRoot, Sprite sprite)
    {
        RectTransform root = ElementTemplate("FoliagePrefab", templatesRoot, new Vector2(TwoMetres, TwoMetres));
        root.gameObject.tag = "Shape";
        Image image = root.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = new Color(0.3f, 0.6f, 0.3f, 1f);

        ShapeScript shape = root.gameObject.AddComponent<ShapeScript>();
        shape.shapeIdentifier = ShapeScript.AssetIdentifier;
        shape.infill = image;

        root.gameObject.AddComponent<ScalePointScaler>();
        BuildTransformBox(root, TransformBoxHandler.ObjectType.Shape);
        return root.gameObject;
    }

    private static readonly string[] RoadShapes =
        { "Road_Straight", "Road_T_Junction", "Road_bend_90", "Road_bend_45", "Cross_Intersection_Road" };

    /// <summary>
    /// The 15 road pieces "&lt;Shape&gt;_&lt;D|T|B&gt;": tag Road; Image + RoadScript + ScalePointScaler;
    /// children Enclosure (a ShapeOutline square, hidden) and TransformBox.
    /// </summary>
    public static List<GameObject> BuildRoadPrefabs(Transform templatesRoot)
    {
        var roads = new List<GameObject>();
        var styles = new[]
        {
            ("_D", RoadScript.roadStyle.Default, new Color(0.75f, 0.75f, 0.75f, 1f)),
            ("_T", RoadScript.roadStyle.Tarmac, new Color(0.3f, 0.3f, 0.3f, 1f)),
            ("_B", RoadScript.roadStyle.Brick, new Color(0.7f, 0.35f, 0.25f, 1f))
        };

        foreach (string shapeName in RoadShapes)
        {
            foreach (var (suffix, style, colour) in styles)
            {
                string name = shapeName + suffix;
                RectTransform root = ElementTemplate(name, templatesRoot, new Vector2(TwoMetres * 2f, TwoMetres * 2f));
                root.gameObject.tag = "Road";
                Image image = root.gameObject.AddComponent<Image>();
                image.sprite = BlankSprite(name);
                image.color = colour;

                RectTransform enclosure = Rect("Enclosure", root, Vector2.zero, root.sizeDelta);   // centred: RefreshEnclosure sets its sizeDelta to the road's
                ShapeOutline kerb = enclosure.gameObject.AddComponent<ShapeOutline>();
                kerb.OutlineShape = ShapeOutline.Shape.Square_Open;
                kerb.OutlineThickness = 1f;
                kerb.color = Color.black;
                kerb.raycastTarget = false;
                enclosure.gameObject.SetActive(false);

                RoadScript road = root.gameObject.AddComponent<RoadScript>();
                road.style = style;
                road.enclosureParent = enclosure;

                root.gameObject.AddComponent<ScalePointScaler>();
                BuildTransformBox(root, TransformBoxHandler.ObjectType.Road);
                roads.Add(root.gameObject);
            }
        }
        return roads;
    }

    #endregion

    #region Text box, image

    /// <summary>
    /// Text box: tag TextBox; TextBoxScript + ScalePointScaler; child TextBoxField (its Image is the
    /// highlight, off) holding a TMP_InputField → Text Area → Text; child TransformBox.
    /// </summary>
    public static GameObject BuildTextBoxPrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("TextBoxPrefab", templatesRoot, new Vector2(TwoMetres * 3f, 16f));
        root.gameObject.tag = "TextBox";

        RectTransform fieldRect = StretchedChild("TextBoxField", root);
        Image highlight = fieldRect.gameObject.AddComponent<Image>();
        highlight.sprite = BlankSprite("TextBoxHighlight");
        highlight.color = new Color(1f, 1f, 0f, 0.5f);
        highlight.enabled = false;

        RectTransform area = StretchedChild("Text Area", fieldRect);
        TextMeshProUGUI text = Label("Text", area, Vector2.zero, Vector2.zero, "");
        RectTransform textRect = text.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
        text.fontSize = 8f;
        text.color = Color.black;
        text.raycastTarget = true; // the highlight is off, so a click on the box lands on its text

        TMP_InputField field = fieldRect.gameObject.AddComponent<TMP_InputField>();
        field.textComponent = text;
        field.lineType = TMP_InputField.LineType.MultiLineNewline;

        TextBoxScript textBox = root.gameObject.AddComponent<TextBoxScript>();
        textBox.TextBoxField = field;

        root.gameObject.AddComponent<ScalePointScaler>();
        BuildTransformBox(root, TransformBoxHandler.ObjectType.TextBox);
        return root.gameObject;
    }

    /// <summary>Inserted image: RawImage + InsertedImageScript; child TransformBox.</summary>
    public static GameObject BuildInsertedImagePrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("InsertedImagePrefab", templatesRoot, new Vector2(100f, 100f));
        RawImage raw = root.gameObject.AddComponent<RawImage>();
        InsertedImageScript image = root.gameObject.AddComponent<InsertedImageScript>();
        image.image = raw;
        BuildTransformBox(root, TransformBoxHandler.ObjectType.InsertedImage);
        return root.gameObject;
    }

    #endregion

    #region Lines, plots, site boundaries

    /// <summary>A point handle (Image, hidden until edited) + LinePointScript.</summary>
    public static GameObject BuildPointPrefab(Transform templatesRoot, string name)
    {
        RectTransform root = ElementTemplate(name, templatesRoot, new Vector2(3f, 3f));
        Image image = root.gameObject.AddComponent<Image>();
        image.sprite = BlankSprite(name);
        image.color = Color.white;
        root.gameObject.AddComponent<LinePointScript>();
        return root.gameObject;
    }

    private static LineRenderer ElementLine(GameObject root, Color colour, float width)
    {
        LineRenderer lr = root.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.positionCount = 0;
        lr.startWidth = width;
        lr.endWidth = width;
        lr.startColor = colour;
        lr.endColor = colour;
        return lr;
    }

    /// <summary>Line shape: LineRenderer (world space) + LineDrawController; points are added as children.</summary>
    public static GameObject BuildLineShapePrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("LineShapePrefab", templatesRoot, Vector2.zero);
        LineDrawController line = root.gameObject.AddComponent<LineDrawController>();
        line.lr = ElementLine(root.gameObject, Color.black, 1f);
        return root.gameObject;
    }

    /// <summary>Plot: LineRenderer outline + LineGenerator + MeshClickHandler (the fill); points are children.</summary>
    public static GameObject BuildPlotPrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("PlotPrefab", templatesRoot, Vector2.zero);
        LineGenerator plot = root.gameObject.AddComponent<LineGenerator>();
        plot.lr = ElementLine(root.gameObject, Color.black, 1f);
        MeshClickHandler fill = root.gameObject.AddComponent<MeshClickHandler>();
        fill.color = new Color(0.6f, 0.85f, 0.6f, 0.5f);
        return root.gameObject;
    }

    /// <summary>Site boundary: a red closed LineRenderer + SiteBoundaryController; corners are children.</summary>
    public static GameObject BuildSiteBoundaryPrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("SiteBoundaryPrefab", templatesRoot, Vector2.zero);
        SiteBoundaryController boundary = root.gameObject.AddComponent<SiteBoundaryController>();
        boundary.lr = ElementLine(root.gameObject, Color.red, 1f);
        return root.gameObject;
    }

    #endregion

    #region Labels and dimensions

    /// <summary>
    /// Label: LabelController on the anchor object; children Anchor (marker Image), Leader
    /// (LineRenderer) and Content (its Image is the border) → Background (Image), TextField
    /// (TMP_InputField whose Image is the highlight, off) → Text, LabelImage (RawImage, hidden).
    /// </summary>
    public static GameObject BuildLabelPrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("LabelPrefab", templatesRoot, Vector2.zero);

        Image anchor = Panel("Anchor", root, Vector2.zero, new Vector2(3f, 3f));
        anchor.color = Color.black;
        anchor.raycastTarget = false;

        RectTransform leaderRect = Rect("Leader", root, Vector2.zero, Vector2.zero);
        LineRenderer leader = ElementLine(leaderRect.gameObject, Color.black, 0.5f);

        Image border = Panel("Content", root, new Vector2(40f, 20f), new Vector2(60f, 16f));
        border.color = Color.black;

        Image background = Panel("Background", border.transform, Vector2.zero, Vector2.zero);
        RectTransform backgroundRect = background.rectTransform;
        backgroundRect.anchorMin = Vector2.zero;
        backgroundRect.anchorMax = Vector2.one;
        backgroundRect.offsetMin = new Vector2(0.5f, 0.5f);
        backgroundRect.offsetMax = new Vector2(-0.5f, -0.5f);
        background.color = Color.white;

        RectTransform fieldRect = StretchedChild("TextField", border.transform);
        Image highlight = fieldRect.gameObject.AddComponent<Image>();
        highlight.sprite = BlankSprite("LabelHighlight");
        highlight.color = new Color(1f, 1f, 0f, 0.5f);
        highlight.enabled = false;
        TextMeshProUGUI text = Label("Text", fieldRect, Vector2.zero, new Vector2(58f, 14f), "");
        text.fontSize = 6f;
        text.color = Color.black;
        text.raycastTarget = true; // the highlight is off, so a click on the field lands on its text
        TMP_InputField field = fieldRect.gameObject.AddComponent<TMP_InputField>();
        field.textComponent = text;

        RawImage picture = Rect("LabelImage", border.transform, new Vector2(0f, 20f), new Vector2(64f, 64f)).gameObject.AddComponent<RawImage>();
        picture.gameObject.SetActive(false);

        LabelController label = root.gameObject.AddComponent<LabelController>();
        label.AnchorMarker = anchor;
        label.Leader = leader;
        label.Content = border.rectTransform;
        label.Background = background;
        label.Border = border;
        label.TextField = field;
        label.LabelImage = picture;
        return root.gameObject;
    }

    /// <summary>A dimension bracket: a thin black bar.</summary>
    public static GameObject BuildBracketPrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("BracketPrefab", templatesRoot, new Vector2(0.5f, 6f));
        Image image = root.gameObject.AddComponent<Image>();
        image.sprite = BlankSprite("Bracket");
        image.color = Color.black;
        return root.gameObject;
    }

    /// <summary>A dimension's measurement text (TextMeshProUGUI).</summary>
    public static GameObject BuildDimensionTextPrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("DimensionTextPrefab", templatesRoot, new Vector2(40f, 10f));
        TextMeshProUGUI text = root.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = 6f;
        text.color = Color.black;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        return root.gameObject;
    }

    #endregion

    #region Aco

    /// <summary>
    /// Aco channel: Image body + AcoScript; children PointArea (stretched), SelectionBox (hidden
    /// outline), Point (a copy of the chamber template, tagged "Aco", its ChamberProperties is
    /// AcoScript.Point) and TransformBox (Aco).
    /// </summary>
    public static GameObject BuildAcoPrefab(Transform templatesRoot, GameObject chamberPrefab)
    {
        RectTransform root = ElementTemplate("AcoPrefab", templatesRoot, new Vector2(14.4f, 1.44f));
        Image body = root.gameObject.AddComponent<Image>();
        body.sprite = BlankSprite("Aco");
        body.color = new Color(0.4f, 0.4f, 0.4f, 1f);

        RectTransform area = StretchedChild("PointArea", root);

        RectTransform selection = StretchedChild("SelectionBox", root);
        ShapeOutline outline = selection.gameObject.AddComponent<ShapeOutline>();
        outline.OutlineShape = ShapeOutline.Shape.Square_Open;
        outline.OutlineThickness = 0.3f;
        outline.color = new Color(0.1f, 0.4f, 1f, 1f);
        outline.raycastTarget = false;
        selection.gameObject.SetActive(false);

        GameObject point = Object.Instantiate(chamberPrefab, root, false);
        point.name = "Point";
        point.tag = "Aco";
        point.SetActive(true);
        point.transform.localPosition = Vector3.zero;

        AcoScript aco = root.gameObject.AddComponent<AcoScript>();
        aco.Point = point.GetComponent<ChamberProperties>();
        aco.PointArea = area;
        aco.SelectionBox = selection.gameObject;

        BuildTransformBox(root, TransformBoxHandler.ObjectType.Aco);
        return root.gameObject;
    }

    #endregion

    #region Transform box

    /// <summary>
    /// A transform box over target, hidden until the element is selected: TransformBoxHandler on a
    /// stretched child, its eight scale pads under ScalePoints and four corner rotation pads.
    /// </summary>
    public static TransformBoxHandler BuildTransformBox(RectTransform target, TransformBoxHandler.ObjectType type)
    {
        RectTransform box = StretchedChild("TransformBox", target);
        box.gameObject.SetActive(false);

        RectTransform Pad(string name, Transform parent, Vector2 anchor, Color colour)
        {
            Image pad = Panel(name, parent, Vector2.zero, new Vector2(2.5f, 2.5f));
            pad.color = colour;
            RectTransform rect = pad.rectTransform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        Color scaleColour = Color.white;
        Color rotateColour = new Color(1f, 1f, 1f, 0f);

        TransformBoxHandler handler = box.gameObject.AddComponent<TransformBoxHandler>();
        handler.objectType = type;
        handler.targetRect = target;
        handler.rotationPivot = target;

        // Rotation pads first, so the scale pads (under ScalePoints, after them) draw and take the
        // pointer above them where they overlap.
        handler.rotTL = Pad("RotTL", box, new Vector2(0f, 1f), rotateColour);
        handler.rotTR = Pad("RotTR", box, new Vector2(1f, 1f), rotateColour);
        handler.rotBR = Pad("RotBR", box, new Vector2(1f, 0f), rotateColour);
        handler.rotBL = Pad("RotBL", box, new Vector2(0f, 0f), rotateColour);

        RectTransform points = StretchedChild("ScalePoints", box);
        handler.scalePointsParent = points;

        handler.TL = Pad("TL", points, new Vector2(0f, 1f), scaleColour);
        handler.T = Pad("T", points, new Vector2(0.5f, 1f), scaleColour);
        handler.TR = Pad("TR", points, new Vector2(1f, 1f), scaleColour);
        handler.R = Pad("R", points, new Vector2(1f, 0.5f), scaleColour);
        handler.BR = Pad("BR", points, new Vector2(1f, 0f), scaleColour);
        handler.B = Pad("B", points, new Vector2(0.5f, 0f), scaleColour);
        handler.BL = Pad("BL", points, new Vector2(0f, 0f), scaleColour);
        handler.L = Pad("L", points, new Vector2(0f, 0.5f), scaleColour);

        ScalePointScaler scaler = target.GetComponent<ScalePointScaler>();
        if (scaler != null)
            BuildScaleHandles(box, scaler);
        return handler;
    }

    /// <summary>
    /// ScalePointScaler's eight handles, shown with the box 4 units outside its edges (drawn under the
    /// box's own pads): press starts that handle's drag, release stops it, hover shows the scale cursor.
    /// </summary>
    private static void BuildScaleHandles(RectTransform box, ScalePointScaler scaler)
    {
        RectTransform handles = StretchedChild("ScaleHandles", box);
        handles.SetAsFirstSibling();
        scaler.TopleftPoint = ScaleHandle(handles, "ScaleTL", new Vector2(0f, 1f), -45, scaler, s => s.OnTopLeftDrag());
        ScaleHandle(handles, "ScaleT", new Vector2(0.5f, 1f), 90, scaler, s => s.OnTopDrag());
        scaler.TopRightPoint = ScaleHandle(handles, "ScaleTR", new Vector2(1f, 1f), 45, scaler, s => s.OnTopRightDrag());
        ScaleHandle(handles, "ScaleR", new Vector2(1f, 0.5f), 0, scaler, s => s.OnRightDrag());
        scaler.BottomRightPoint = ScaleHandle(handles, "ScaleBR", new Vector2(1f, 0f), -45, scaler, s => s.OnBottomRightDrag());
        ScaleHandle(handles, "ScaleB", new Vector2(0.5f, 0f), 90, scaler, s => s.OnBottomDrag());
        scaler.BottomLeftPoint = ScaleHandle(handles, "ScaleBL", new Vector2(0f, 0f), 45, scaler, s => s.OnBottomLeftDrag());
        ScaleHandle(handles, "ScaleL", new Vector2(0f, 0.5f), 0, scaler, s => s.OnLeftDrag());
        scaler.CenterPoint = handles;
    }

    private static Transform ScaleHandle(RectTransform parent, string name, Vector2 anchor, int angle, ScalePointScaler scaler, System.Action<ScalePointScaler> drag)
    {
        RectTransform rect = Panel(name, parent, Vector2.zero, new Vector2(2.5f, 2.5f)).rectTransform;
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = (anchor - new Vector2(0.5f, 0.5f)) * 8f;
        UnityEngine.EventSystems.EventTrigger trigger = rect.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
        On(trigger, UnityEngine.EventSystems.EventTriggerType.PointerDown, _ => drag(scaler));
        On(trigger, UnityEngine.EventSystems.EventTriggerType.PointerUp, _ => scaler.StopDrag());
        On(trigger, UnityEngine.EventSystems.EventTriggerType.PointerEnter, _ => scaler.Hover(angle));
        On(trigger, UnityEngine.EventSystems.EventTriggerType.PointerExit, _ => scaler.ExitHover());
        return rect;
    }

    #endregion
}
