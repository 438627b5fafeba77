/*
 * Lets a UI element be dragged inside a target RectTransform while the point where it was grabbed
 * stays under the pointer. Within snapDistance of the area's centre it snaps to the centre;
 * elsewhere it is clamped inside the area, inset by padding. When the element sits under a
 * chamber, pressing clears the chamber's overlays and dragging redraws its shape and connected
 * lines. Releasing records an undo move if the element moved, then refreshes the lines, label and
 * overlays.
 */
using SaveBuildManagerNamespace;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class SmartDraggable : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [Header("Target Area")]
    public RectTransform Area;

    [Header("Settings")]
    public float padding = 0.5f;
    public float snapDistance = 25f;

    [Header("State")]
    public bool isDragging = false;

    private RectTransform rectTransform;
    private UIServiceHub app;
    private ChamberProperties chamber;

    /// <summary>
    /// Element position minus pointer position, both in Area's local space, taken at press.
    /// </summary>
    private Vector2 pointerOffsetLocal;
    private Vector3 dragStartLocalPos;
    /// <summary>
    /// Becomes true once localPosition differs from the press position, and only then is an undo
    /// entry made.
    /// </summary>
    private bool hasMoved = false;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        chamber = GetComponentInParent<ChamberProperties>();
        app = FindFirstObjectByType<UIServiceHub>();
    }

    /// <summary>
    /// The label is refreshed every frame, but only while a chamber's element is being dragged.
    /// </summary>
    void Update()
    {
        if (chamber != null && isDragging)
        {
            UpdateLabel();
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (Area == null) return;

        Camera pressCam = eventData.pressEventCamera;
        Vector2 localPointer;

        bool hit = RectTransformUtility.ScreenPointToLocalPointInRectangle(Area, eventData.position, pressCam, out localPointer);

        if (!hit) return;
        // The grab offset stops the element jumping to the pointer. For example, an element at
        // (10, 0) and a pointer at (12, 3) give an offset of (-2, -3).
        Vector2 currentPosInArea = Area.InverseTransformPoint(rectTransform.position);

        pointerOffsetLocal = currentPosInArea - localPointer;

        if (chamber != null)
        {
            chamber.ClearOverlays();
        }

        isDragging = true;
        dragStartLocalPos = rectTransform.localPosition;
        hasMoved = false;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!isDragging || Area == null) return;

        Camera pressCam = eventData.pressEventCamera;
        Vector2 localPointer;

        bool hit = RectTransformUtility.ScreenPointToLocalPointInRectangle(Area, eventData.position, pressCam, out localPointer);

        if (!hit) return;
        Vector2 targetPos = localPointer + pointerOffsetLocal;

        Rect r = Area.rect;

        Vector2 center = r.center;
        // Snapping wins over clamping. With snapDistance 25 and the centre at the origin, a target
        // at (10, 10) is about 14.1 away, so it lands exactly on the centre.
        if (Vector2.Distance(targetPos, center) < snapDistance)
        {
            targetPos = center;
        }
        else
        {
            targetPos.x = Mathf.Clamp(targetPos.x, r.xMin + padding, r.xMax - padding);
            targetPos.y = Mathf.Clamp(targetPos.y, r.yMin + padding, r.yMax - padding);
        }

        rectTransform.position = Area.TransformPoint(targetPos);

        if (!hasMoved && rectTransform.localPosition != dragStartLocalPos)
        {
            hasMoved = true;
        }

        if (chamber != null)
        {
            //Redraws the chamber background to accommodate for double back arrows

            if (chamber.shapeRenderer != null)
            {
                chamber.shapeRenderer.SetVerticesDirty();
            }

            //Refreshes the lines to accommodate for the curved connection

            chamber.NotifyConnectedLineGeometry(false);
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (!isDragging)
        {
            return;
        }

        isDragging = false;

        Vector3 finalPos = rectTransform.localPosition;

        if (chamber != null)
        {
            // The payload stores the local positions from press and release, keyed by the
            // chamber's code.
            if (hasMoved && ActionManager.Instance != null)
            {
                //Undo and Redo

                ActionManager.MovePayload movePayload = new()
                {
                    objectCode = chamber.code,
                    prevPosition = dragStartLocalPos,
                    newPosition = finalPos
                };
                ActionManager.Instance.AddAction(
                    "Move Chamber Node", ActionManager.ActionType.Move, JsonUtility.ToJson(movePayload), "ChamberNode", null);
            }

            //Refreshes one last time to add closure to the chamber
            chamber.NotifyConnectedLineGeometry(false);

            //Important to update after position has updated to make positioning accurate
            UpdateLabel();

            //Redraws the arrows in their proper position
            chamber.PopulateOverlays();
        }
    }

    /// <summary>
    /// Works only in edit-connections mode with a current chamber selected.
    /// </summary>
    private void UpdateLabel()
    {
        if (app == null || chamber == null)
        {
            return;
        }
        if (app.selectionManager.currentMode != SelectionManager.Mode.editConnections)
        {
            return;
        }

        if (app.chamberPropertiesManager.CurrentChamber == null)
        {
            return;
        }

        // Offset from the currently selected chamber in world units, turned into centimetres by
        // dividing by UnitsPerMeter and multiplying by 100.
        Vector2 localPos = transform.position - app.chamberPropertiesManager.CurrentChamber.transform.position;
        Vector2 cm = localPos / SaveBuildManager.UnitsPerMeter * 100;
    }
}
