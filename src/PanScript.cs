using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The drawing view. Sits on the drawing canvas and moves (pan) and scales (zoom) it inside its
/// parent, the viewport. A left drag on an empty part of the drawing pans it, unless an object has
/// claimed the press (InteractingObj) or a tool uses the canvas. Interface panels over the
/// viewport keep their presses. Zoom is in percent: 100 is scale 1.
/// </summary>
public class PanScript : MonoBehaviour
{
    private UIServiceHub app;

    [Header("Zoom (percent)")]
    [SerializeField] private float minZoom = 10f;
    [SerializeField] private float maxZoom = 5000f;

    [Header("Focus")]
    [Tooltip("Share of the viewport the drawing fills after FocusDrawing.")]
    [SerializeField] private float focusMargin = 0.9f;

    [Header("Pan")]
    [Tooltip("Mouse travel in pixels before a press becomes a pan.")]
    [SerializeField] private float dragThreshold = 3f;

    [Header("State")]
    public GameObject InteractingObj;   // the object that owns the pointer; no pan while set
    public bool isDragging;             // the pan press has moved past the threshold
    public bool isObjectDragging;       // an object is being dragged
    public bool isPanning;              // the view is being panned

    private float currentZoom = 100f;
    public float CurrentZoom => currentZoom;

    private RectTransform rect;
    private RectTransform viewport;

    private bool pressActive;
    private Vector3 pressMouse;
    private Vector3 pressPosition;
    private bool showingPanCursor;

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Awake()
    {
        rect = GetComponent<RectTransform>();
        viewport = rect.parent as RectTransform;
        currentZoom = rect.localScale.x * 100f;
    }

    void Update()
    {
        // A left press on the drawing's empty surface starts a pan. Input events have run by
        // now, so an object that took the press has already claimed it (InteractingObj).
        if (!pressActive && Input.GetMouseButtonDown(0) && CanPanWithLeftButton())
            BeginPress();

        if (pressActive)
            UpdatePress();
    }

    bool CanPanWithLeftButton()
    {
        if (InteractingObj != null || isObjectDragging)
            return false;

        UIServiceHub hub = App;
        if (hub != null)
        {
            if (hub.selectionManager != null && hub.selectionManager.currentMode != SelectionManager.Mode.drag)
                return false;
            if (hub.shapeTool != null && hub.shapeTool.IsCanvasDrawingTool)
                return false;
            if (hub.assetTool != null && hub.assetTool.isInCreateMode)
                return false;
            if (hub.dimTool != null && hub.dimTool.isDimensionTool)
                return false;
        }

        if (!IsMouseOverViewport())
            return false;

        // The press must land on the drawing's empty surface: nothing under the pointer, the
        // drawing itself, or an element under it that neither takes the press nor drags itself.
        // Interface panels over the viewport keep their presses.
        GameObject top = TopObjectUnderMouse();
        if (IsInterface(top))
            return false;
        if (top == null)
            return true;

        GameObject downHandler = ExecuteEvents.GetEventHandler<IPointerDownHandler>(top);
        if (downHandler != null && downHandler != gameObject && downHandler.GetComponent<PenCanvas>() == null)
            return false;

        GameObject dragHandler = ExecuteEvents.GetEventHandler<IDragHandler>(top);
        return dragHandler == null || dragHandler == gameObject;
    }

    bool IsInterface(GameObject top)
    {
        return top != null && top != gameObject && !top.transform.IsChildOf(transform);
    }

    static GameObject TopObjectUnderMouse()
    {
        EventSystem system = EventSystem.current;
        if (system == null)
            return null;

        PointerEventData pointer = new PointerEventData(system) { position = Input.mousePosition };
        List<RaycastResult> results = new List<RaycastResult>();
        system.RaycastAll(pointer, results);

        foreach (RaycastResult result in results)
        {
            if (result.gameObject != null)
                return result.gameObject;
        }
        return null;
    }

    void BeginPress()
    {
        pressActive = true;
        pressMouse = Input.mousePosition;
        pressPosition = rect.localPosition;
    }

    void UpdatePress()
    {
        if (!Input.GetMouseButton(0))
        {
            EndPan();
            return;
        }

        // An object that claims the pointer during the press takes it over.
        if (InteractingObj != null || isObjectDragging)
        {
            EndPan();
            return;
        }

        Vector3 delta = Input.mousePosition - pressMouse;
        delta.z = 0f;

        if (!isPanning && delta.magnitude >= dragThreshold)
        {
            isPanning = true;
            isDragging = true;
            ShowPanCursor(true);
        }

        if (isPanning)
        {
            Vector3 localDelta = viewport != null ? viewport.InverseTransformVector(delta) : delta;
            localDelta.z = 0f;
            rect.localPosition = pressPosition + localDelta;
        }
    }

    void EndPan()
    {
        pressActive = false;
        isPanning = false;
        isDragging = false;
        ShowPanCursor(false);
    }

    void ShowPanCursor(bool show)
    {
        CursorManager cursor = App != null ? App.cursor : null;
        if (cursor == null || cursor.worldCursor == null || cursor.cursorImage == null)
            return;

        if (show && !showingPanCursor)
        {
            cursor.ShowVisual(CursorManager.Mode.Pan);
            showingPanCursor = true;
        }
        else if (!show && showingPanCursor)
        {
            cursor.HideVisual();
            showingPanCursor = false;
        }
    }

    bool IsMouseOverViewport()
    {
        RectTransform area = viewport != null ? viewport : rect;
        return RectTransformUtility.RectangleContainsScreenPoint(area, Input.mousePosition, null);
    }

    // ---------------------------------------------------------------- zoom

    /// <summary>Sets the zoom in percent, keeping the point at the viewport's centre in place.</summary>
    public void SetZoom(float zoomPercent)
    {
        Vector3 centre = viewport != null ? viewport.TransformPoint(viewport.rect.center) : rect.position;
        ZoomAt(centre, zoomPercent);
    }

    /// <summary>Zooms to zoomPercent keeping the drawing point under screenPoint in place.</summary>
    void ZoomAt(Vector3 screenPoint, float zoomPercent)
    {
        float newZoom = Mathf.Clamp(zoomPercent, minZoom, maxZoom);
        float oldScale = rect.localScale.x;
        float newScale = newZoom / 100f;

        if (oldScale > 0f && viewport != null)
        {
            Vector3 anchor = viewport.InverseTransformPoint(screenPoint);
            anchor.z = 0f;
            Vector3 position = rect.localPosition;
            position = anchor + (position - anchor) * (newScale / oldScale);
            position.z = 0f;
            rect.localPosition = position;
        }

        rect.localScale = new Vector3(newScale, newScale, 1f);
        currentZoom = newZoom;
    }

    // ---------------------------------------------------------------- view position

    /// <summary>The drawing's position in the viewport.</summary>
    public Vector3 GetViewPosition()
    {
        Vector3 position = rect.localPosition;
        position.z = 0f;
        return position;
    }

    public void SetViewPosition(Vector3 position)
    {
        rect.localPosition = new Vector3(position.x, position.y, 0f);
    }

    /// <summary>Moves the drawing's centre to the viewport's centre; the zoom stays.</summary>
    public void Center()
    {
        Vector2 viewCentre = viewport != null ? viewport.rect.center : Vector2.zero;
        float scale = rect.localScale.x;
        Vector2 centreOffset = Vector2.Scale(new Vector2(0.5f, 0.5f) - rect.pivot, rect.rect.size) * scale;
        rect.localPosition = new Vector3(viewCentre.x - centreOffset.x, viewCentre.y - centreOffset.y, 0f);
    }

    /// <summary>Zooms so the whole drawing fits the viewport, then centres it.</summary>
    public void FocusDrawing()
    {
        if (viewport != null && rect.rect.width > 0f && rect.rect.height > 0f)
        {
            float fit = Mathf.Min(viewport.rect.width / rect.rect.width, viewport.rect.height / rect.rect.height);
            float newZoom = Mathf.Clamp(fit * focusMargin * 100f, minZoom, maxZoom);
            rect.localScale = new Vector3(newZoom / 100f, newZoom / 100f, 1f);
            currentZoom = newZoom;
        }
        Center();
    }
}
