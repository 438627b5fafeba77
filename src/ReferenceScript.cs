using System.Collections.Generic;
using SaveBuildManagerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The reference label of a pipe, held at the pipe's middle by its OverlayLine. The
/// label shows the pipe's Size, Material and Length in one line (PipeReference) inside a box
/// (ReferenceBox) that fits the text and hides while the text is empty. The box can be dragged
/// away from the pipe within maxDistanceFromCenter. Value changes, moves and text-style changes
/// are recorded as undo steps against the pipe's code and this label's name.
/// </summary>
public class ReferenceScript : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    UIServiceHub app;

    [Header("Owner")]
    public lineController line;
    public OverlayLine overlay;

    [Header("UI HookUp")]
    public GameObject ReferenceBox;
    public TMP_InputField PipeReference;

    [Header("Reference")]
    public string Size = string.Empty;
    public string Material = string.Empty;
    public string Length = string.Empty;

    [Header("Previous Values")]
    public string prevSize = string.Empty;
    public string prevMaterial = string.Empty;
    public string prevLength = string.Empty;

    [Header("Previous Style")]
    public FontStyles prevFontStyles;
    public float prevFontSize;
    public Color prevFontColor;
    public bool prevHighlightActive;
    public Color prevHighlightColor;

    /// <summary>
    /// Added to the text's preferred width and height when the box is fitted.
    /// </summary>
    [Header("Layout")]
    public float padding = 4f;
    /// <summary>
    /// How far, in world units, the box can be dragged from the middle of its pipe.
    /// </summary>
    public float maxDistanceFromCenter = 300f;

    [Header("State")]
    public bool isDragging;

    private Vector3 dragOffset;
    private Vector3 prevBoxPosition;

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();

        if (overlay == null)
            overlay = GetComponentInParent<OverlayLine>();
        if (line == null)
            line = GetComponentInParent<lineController>();
    }

    private void Start()
    {
        // The label only displays the composed reference; its values are set through Size,
        // Material and Length. Selecting it hands its text style to the text editor.
        PipeReference.readOnly = true;
        PipeReference.onSelect.AddListener(_ => OnReferenceSelected());

        // The text field fills the box and takes drags itself (for text selection), so its drags
        // are passed on here as well; drags on the box's border reach this object directly.
        EventTrigger trigger = PipeReference.GetComponent<EventTrigger>();
        if (trigger == null)
            trigger = PipeReference.gameObject.AddComponent<EventTrigger>();
        AddTrigger(trigger, EventTriggerType.BeginDrag, data => OnBeginDrag((PointerEventData)data));
        AddTrigger(trigger, EventTriggerType.Drag, data => OnDrag((PointerEventData)data));
        AddTrigger(trigger, EventTriggerType.EndDrag, data => OnEndDrag((PointerEventData)data));

        UpdateReferences(liveUpdateUndoAction: false);

        prevSize = Size;
        prevMaterial = Material;
        prevLength = Length;
        CaptureStyleBaseline();
        prevBoxPosition = ReferenceBox.transform.localPosition;
    }

    #region Values

    /// <summary>
    /// The label text: the non-empty values among Size, Material and Length, in that order,
    /// separated by spaces. For example "150mm", "PVC" and "" give "150mm PVC".
    /// </summary>
    private string GetReferenceText()
    {
        List<string> parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Size)) parts.Add(Size.Trim());
        if (!string.IsNullOrWhiteSpace(Material)) parts.Add(Material.Trim());
        if (!string.IsNullOrWhiteSpace(Length)) parts.Add(Length.Trim());
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Shows the current Size, Material and Length on the label and fits the box to it. With
    /// liveUpdateUndoAction true, a change from the previous values is recorded as one "Line"
    /// Reference step and the previous values move on to the current ones.
    /// </summary>
    public void UpdateReferences(bool liveUpdateUndoAction)
    {
        string text = GetReferenceText();
        bool hasText = !string.IsNullOrEmpty(text);

        PipeReference.SetTextWithoutNotify(text);

        ReferenceBox.SetActive(hasText);
        ResizeRectTransform(forceRebuild: true);

        bool changed = Size != prevSize || Material != prevMaterial || Length != prevLength;
        if (!liveUpdateUndoAction || !changed)
            return;

        if (ActionManager.Instance != null && line != null)
        {
            var payload = new ActionManager.lineReferencePayload
            {
                objectCode = line.code,
                referenceName = gameObject.name,
                prevSize = prevSize,
                prevMaterial = prevMaterial,
                prevLength = prevLength,
                newSize = Size,
                newMaterial = Material,
                newLength = Length
            };

            ActionManager.Instance.AddAction("Edit Pipe Reference", ActionManager.ActionType.Reference, JsonUtility.ToJson(payload), "Line", null);
        }

        prevSize = Size;
        prevMaterial = Material;
        prevLength = Length;
        SaveBuildManager.MarkUnsaved();
    }

    /// <summary>
    /// Fits the box and the text field to the text's preferred size plus padding. forceRebuild
    /// rebuilds the text mesh first, so the size follows text or style set this frame.
    /// </summary>
    public void ResizeRectTransform(bool forceRebuild)
    {
        TMP_Text text = PipeReference.textComponent;
        if (forceRebuild)
            text.ForceMeshUpdate();

        // Measured on one line: the box grows with the text instead of wrapping it.
        Vector2 preferred = text.GetPreferredValues(PipeReference.text, float.PositiveInfinity, float.PositiveInfinity);
        Vector2 size = new Vector2(preferred.x + padding * 2f, preferred.y + padding);

        RectTransform boxRect = ReferenceBox.GetComponent<RectTransform>();
        boxRect.sizeDelta = size;

        RectTransform fieldRect = PipeReference.GetComponent<RectTransform>();
        fieldRect.sizeDelta = size;

        RectTransform textRect = text.rectTransform;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;
    }

    #endregion

    #region Style

    private void OnReferenceSelected()
    {
        if (string.IsNullOrEmpty(PipeReference.text)) return;

        CaptureStyleBaseline();

        if (app != null && app.textEditor != null)
            app.textEditor.SendInputField(PipeReference, PipeReference.GetComponent<RectTransform>());
    }

    /// <summary>Takes the label's current text style and highlight as the baseline for the next style step.</summary>
    public void CaptureStyleBaseline()
    {
        TMP_Text text = PipeReference.textComponent;
        prevFontStyles = text.fontStyle;
        prevFontSize = text.fontSize;
        prevFontColor = text.color;

        Image highlight = PipeReference.GetComponent<Image>();
        if (highlight != null)
        {
            prevHighlightActive = highlight.enabled;
            prevHighlightColor = highlight.color;
        }
    }

    /// <summary>
    /// Records one "LineRef" Edit step when the label's font style, size or colour, or its
    /// highlight, differs from the baseline, then moves the baseline on.
    /// </summary>
    public void recordLineRefStyleAction()
    {
        if (ActionManager.Instance == null || line == null) return;

        TMP_Text text = PipeReference.textComponent;
        Image highlight = PipeReference.GetComponent<Image>();
        bool highlightEnabled = highlight != null && highlight.enabled;
        Color highlightColor = highlight != null ? highlight.color : prevHighlightColor;

        bool changed =
            text.fontStyle != prevFontStyles ||
            Mathf.Abs(text.fontSize - prevFontSize) > Mathf.Epsilon ||
            text.color != prevFontColor ||
            highlightEnabled != prevHighlightActive ||
            highlightColor != prevHighlightColor;

        if (!changed) return;

        var payload = new ActionManager.TextStylePayload
        {
            objectCode = line.code,
            referenceName = gameObject.name,
            fieldType = "PipeReference",
            prevFontStyles = prevFontStyles,
            newFontStyles = text.fontStyle,
            prevFontSize = prevFontSize,
            newFontSize = text.fontSize,
            prevFontColor = prevFontColor,
            newFontColor = text.color,
            prevHighlightColor = prevHighlightColor,
            newHighlightColor = highlightColor,
            prevHighlightEnabled = prevHighlightActive,
            newHighlightEnabled = highlightEnabled
        };

        ActionManager.Instance.AddAction("[Pipe Reference] Text Style Change", ActionManager.ActionType.Edit, JsonUtility.ToJson(payload), "LineRef", null);

        CaptureStyleBaseline();
        ResizeRectTransform(forceRebuild: true);
        SaveBuildManager.MarkUnsaved();
    }

    #endregion

    #region Dragging

    private bool CanDrag()
    {
        if (app == null || !ReferenceBox.activeSelf) return false;
        if (app.selectionManager != null && app.selectionManager.currentMode != SelectionManager.Mode.drag) return false;
        if (app.drainageTool != null && app.drainageTool.placementType != DrainPlan.PlacementType.None) return false;
        return true;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!CanDrag()) return;

        isDragging = true;
        prevBoxPosition = ReferenceBox.transform.localPosition;

        // The grab offset is taken from where the button went down: the drag only begins once
        // the pointer has moved past the drag threshold.
        dragOffset = ReferenceBox.transform.position - ScreenToWorld(eventData.pressPosition);

        if (app.panScript != null)
        {
            app.panScript.InteractingObj = gameObject;
            app.panScript.isObjectDragging = true;
            app.panScript.isPanning = false;
        }
    }

    /// <summary>
    /// The box follows the pointer, keeping the grab offset, and stays within
    /// maxDistanceFromCenter of the pipe's middle.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (!isDragging) return;

        Vector3 centre = transform.position;
        Vector3 target = ScreenToWorld(eventData.position) + dragOffset;
        target.z = centre.z;

        Vector3 fromCentre = target - centre;
        if (fromCentre.magnitude > maxDistanceFromCenter)
            target = centre + fromCentre.normalized * maxDistanceFromCenter;

        ReferenceBox.transform.position = target;
    }

    /// <summary>
    /// Records one "LineRef" Move step when the box's local position changed.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        if (!isDragging) return;
        isDragging = false;

        if (app.panScript != null)
        {
            app.panScript.InteractingObj = null;
            app.panScript.isObjectDragging = false;
        }

        Vector3 newPosition = ReferenceBox.transform.localPosition;
        if (newPosition == prevBoxPosition) return;

        if (ActionManager.Instance != null && line != null)
        {
            var payload = new ActionManager.MovePayload
            {
                objectCode = line.code,
                referenceName = gameObject.name,
                prevPosition = prevBoxPosition,
                newPosition = newPosition
            };

            ActionManager.Instance.AddAction("Move Pipe Reference", ActionManager.ActionType.Move, JsonUtility.ToJson(payload), "LineRef", null);
        }

        prevBoxPosition = newPosition;
        SaveBuildManager.MarkUnsaved();
    }

    private static void AddTrigger(EventTrigger trigger, EventTriggerType type, UnityEngine.Events.UnityAction<BaseEventData> action)
    {
        EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(action);
        trigger.triggers.Add(entry);
    }

    private static Vector3 ScreenToWorld(Vector2 screenPosition)
    {
        Vector3 world = Camera.main.ScreenToWorldPoint(screenPosition);
        world.z = 0f;
        return world;
    }

    #endregion
}
