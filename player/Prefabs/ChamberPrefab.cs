using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The chamber prefab, as an inactive template under templatesRoot. Root "ChamberPrefab" (tag
/// Chamber, 400 mm square): ChamberProperties, ChamberLineCoordinator, Button (the chamber's colour),
/// EventTrigger, ScalePointScaler. Children: ChamberImage (Image), ShapeRenderer (ShapeOutline,
/// off), Node (Image, off; SmartDraggable over the chamber; the centre port), AttachPointA / B
/// (Images, off; the end ports), TransformBox (the selection box) and ReferenceText (PropertiesScript:
/// HighlightBackground, Borders, ReferenceLeader, Fields holding RefInputField and ILInputField).
/// </summary>
public static partial class ScenePrefabs
{
    /// <summary>400 mm at the drawing's 14.4 units per metre.</summary>
    private const float ChamberSide = 5.76f;

    public static GameObject BuildChamberPrefab(Transform templatesRoot)
    {
        RectTransform root = ElementTemplate("ChamberPrefab", templatesRoot, new Vector2(ChamberSide, ChamberSide));
        GameObject go = root.gameObject;
        go.tag = "Chamber";

        // The two renderers: the sprite and the outline symbol (SwitchRenderer turns one on).
        Image image = StretchedChild("ChamberImage", root).gameObject.AddComponent<Image>();
        image.sprite = BlankSprite("Chamber");
        ShapeOutline shape = StretchedChild("ShapeRenderer", root).gameObject.AddComponent<ShapeOutline>();
        shape.OutlineShape = ShapeOutline.Shape.Square_Open;
        shape.gameObject.SetActive(false);

        ChamberProperties chamber = go.AddComponent<ChamberProperties>();
        chamber.code = "";
        chamber.linecode = "";
        chamber.blindlinecode = "";
        chamber.lineCoordinator = go.AddComponent<ChamberLineCoordinator>();
        chamber.ChamberImage = image;
        chamber.shapeRenderer = shape;
        chamber.chamberColor = Color.black;
        chamber.ChamberSelectedColor = new Color(0.1f, 0.45f, 1f, 1f);
        chamber.chamberSize = new Vector2(400f, 400f);

        Button button = go.AddComponent<Button>();
        button.targetGraphic = image;
        chamber.chamberButton = button;

        EventTrigger trigger = go.AddComponent<EventTrigger>();
        chamber.eventTrigger = trigger;
        On(trigger, EventTriggerType.PointerClick, _ => chamber.ChamberSelect());
        On(trigger, EventTriggerType.PointerEnter, _ => chamber.ChamberHover());
        On(trigger, EventTriggerType.PointerExit, _ => chamber.ChamberHoverExit());
        On(trigger, EventTriggerType.BeginDrag, _ => chamber.Drag());
        On(trigger, EventTriggerType.EndDrag, _ => chamber.Drop());

        go.AddComponent<ScalePointScaler>();

        // The ports, hidden until a pipe asks which to attach to: Node (the centre, also the connection
        // point dragged inside the chamber in edit-connections mode), AttachPointA and AttachPointB.
        Image node = Port("Node", root, new Vector2(0.5f, 0.5f), chamber.ClickAttachCenter, out EventTrigger nodeTrigger);
        On(nodeTrigger, EventTriggerType.PointerEnter, _ => chamber.AttachChoiceHoverEnterCenter());
        On(nodeTrigger, EventTriggerType.PointerExit, _ => chamber.AttachChoiceHoverExit());
        node.gameObject.AddComponent<SmartDraggable>().Area = root;
        chamber.node = node;

        chamber.AttachPointA = Port("AttachPointA", root, new Vector2(0f, 0.5f), chamber.ClickAttachPointA, out EventTrigger aTrigger).gameObject;
        On(aTrigger, EventTriggerType.PointerEnter, _ => chamber.AttachChoiceHoverEnterA());
        On(aTrigger, EventTriggerType.PointerExit, _ => chamber.AttachChoiceHoverExit());

        chamber.AttachPointB = Port("AttachPointB", root, new Vector2(1f, 0.5f), chamber.ClickAttachPointB, out EventTrigger bTrigger).gameObject;
        On(bTrigger, EventTriggerType.PointerEnter, _ => chamber.AttachChoiceHoverEnterB());
        On(bTrigger, EventTriggerType.PointerExit, _ => chamber.AttachChoiceHoverExit());

        // The transform box is the selection box a selected, styled chamber shows.
        chamber.selectedBox = BuildTransformBox(root, TransformBoxHandler.ObjectType.Chamber).GetComponent<RectTransform>();

        BuildChamberLabel(chamber, root);
        return go;
    }

    /// <summary>
    /// The reference label: ReferenceText (pivot bottom centre, so it sits above the point it is
    /// placed at) with PropertiesScript; children HighlightBackground (Image, off), Borders (outline,
    /// hidden), ReferenceLeader (LineRenderer) and Fields, the Ref and IL fields stacked from the top.
    /// </summary>
    private static void BuildChamberLabel(ChamberProperties chamber, RectTransform chamberRoot)
    {
        RectTransform label = Rect("ReferenceText", chamberRoot, new Vector2(0f, ChamberSide), new Vector2(40f, 24f));
        label.pivot = new Vector2(0.5f, 0f);

        Image highlight = StretchedChild("HighlightBackground", label).gameObject.AddComponent<Image>();
        highlight.sprite = BlankSprite("ReferenceHighlight");
        highlight.color = new Color(1f, 1f, 0f, 1f);
        highlight.raycastTarget = false;
        highlight.enabled = false;

        ShapeOutline borders = StretchedChild("Borders", label).gameObject.AddComponent<ShapeOutline>();
        borders.OutlineShape = ShapeOutline.Shape.Square_Open;
        borders.OutlineThickness = 0.5f;
        borders.color = new Color(0.1f, 0.45f, 1f, 1f);
        borders.raycastTarget = false;
        borders.gameObject.SetActive(false);

        LineRenderer leader = Rect("ReferenceLeader", label, Vector2.zero, Vector2.zero).gameObject.AddComponent<LineRenderer>();
        leader.useWorldSpace = true;
        leader.startWidth = leader.endWidth = 0.3f;
        leader.startColor = leader.endColor = Color.black;

        PropertiesScript properties = label.gameObject.AddComponent<PropertiesScript>();
        properties.cmproperties = chamber;
        properties.HighlightBackground = highlight.gameObject;
        properties.currentReference = properties.previousRef = "";
        properties.currentInvertLevel = properties.previousIL = "";
        SetField(properties, "referenceLeader", leader);
        // The fields sit in a stretched "Fields" holder: ActionManager finds the label's
        // PropertiesScript two parents up from a field.
        RectTransform fields = StretchedChild("Fields", label);
        properties.RefInputField = LabelField("RefInputField", fields, properties, 20f, "Ref");
        properties.ILInputField = LabelField("ILInputField", fields, properties, 16f, "IL");

        // Hover over any part of the label (events rise from the fields to here).
        EventTrigger trigger = label.gameObject.AddComponent<EventTrigger>();
        On(trigger, EventTriggerType.PointerEnter, _ => properties.Hover());
        On(trigger, EventTriggerType.PointerExit, _ => properties.ExitHover());

        chamber.ReferenceText = label.gameObject;
        chamber.textProperties = properties;
        chamber.ReferenceInputField = properties.RefInputField;
        chamber.ILInputField = properties.ILInputField;
        chamber.TextSelected = highlight.gameObject;
        chamber.Borders = borders.gameObject;
    }

    /// <summary>
    /// One line of the label: a TMP_InputField (white Image background) across the label's top, its
    /// Text and Placeholder stretched inside. A press may start a label drag, a drag moves the label,
    /// a click is the box click and places the caret in a focused field.
    /// </summary>
    private static TMP_InputField LabelField(string name, RectTransform label, PropertiesScript properties, float fontSize, string placeholderText)
    {
        RectTransform rect = Rect(name, label, Vector2.zero, new Vector2(0f, fontSize + 4f));
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = Vector2.zero;
        Image background = rect.gameObject.AddComponent<Image>();
        background.sprite = BlankSprite(name);

        TextMeshProUGUI text = FieldText("Text", rect, fontSize, "", Color.black);
        TextMeshProUGUI placeholder = FieldText("Placeholder", rect, fontSize, placeholderText, new Color(0f, 0f, 0f, 0.45f));
        placeholder.gameObject.SetActive(false);

        TMP_InputField field = rect.gameObject.AddComponent<TMP_InputField>();
        field.textComponent = text;
        field.placeholder = placeholder;

        EventTrigger trigger = rect.gameObject.AddComponent<EventTrigger>();
        On(trigger, EventTriggerType.InitializePotentialDrag, _ => properties.PotentialDragEvent());
        On(trigger, EventTriggerType.BeginDrag, _ => properties.Drag());
        On(trigger, EventTriggerType.EndDrag, _ => properties.Drop());
        On(trigger, EventTriggerType.PointerClick, _ => properties.BoxClick());
        On(trigger, EventTriggerType.PointerClick, _ => properties.OnInputSelectWhileFocused());
        return field;
    }

    private static TextMeshProUGUI FieldText(string name, RectTransform field, float fontSize, string value, Color colour)
    {
        TextMeshProUGUI text = Label(name, field, Vector2.zero, Vector2.zero, value);
        Stretch(text.rectTransform);
        text.fontSize = fontSize;
        text.color = colour;
        text.enableWordWrapping = false;
        text.raycastTarget = true;
        return text;
    }

    /// <summary>A port: a small Image (off until shown), a Button for the click and an EventTrigger for hover.</summary>
    private static Image Port(string name, RectTransform chamberRoot, Vector2 anchor, UnityAction click, out EventTrigger trigger)
    {
        Image port = Panel(name, chamberRoot, Vector2.zero, new Vector2(1.5f, 1.5f));
        port.rectTransform.anchorMin = port.rectTransform.anchorMax = anchor;
        port.rectTransform.anchoredPosition = Vector2.zero;
        port.color = new Color(0.1f, 0.45f, 1f, 1f);
        port.enabled = false;

        Button button = port.gameObject.AddComponent<Button>();
        button.targetGraphic = port;
        button.onClick.AddListener(click);
        trigger = port.gameObject.AddComponent<EventTrigger>();
        return port;
    }

    private static void On(EventTrigger trigger, EventTriggerType type, UnityAction<BaseEventData> action)
    {
        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(action);
        trigger.triggers.Add(entry);
    }
}
