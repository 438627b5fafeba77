using UnityEngine;

/// <summary>
/// A channel drain (Aco): the channel body with one connection point (a chamber tagged "Aco") that
/// sits inside PointArea. Dragging the point carries the whole channel, kept at the point's place
/// within it; the move is one undo step of the channel.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class AcoScript : MonoBehaviour
{
    public ChamberProperties Point;
    /// <summary>The region of the channel the point may be moved within (edit-connections mode).</summary>
    public RectTransform PointArea;
    /// <summary>Selection outline shown while the channel is selected.</summary>
    public GameObject SelectionBox;

    private bool carrying;
    private Vector3 pointLocalOffset;
    private Vector3 dragStartLocalPosition;

    /// <summary>Called as the point starts a drag: remembers where the point sits in the channel.</summary>
    public void PreparePointDrag()
    {
        if (Point == null)
            return;

        pointLocalOffset = Point.transform.localPosition;
        dragStartLocalPosition = transform.localPosition;
        carrying = true;
    }

    private void LateUpdate()
    {
        if (!carrying || Point == null)
            return;

        bool editingConnections = GlobalRefs.SelectionManager != null &&
                                  GlobalRefs.SelectionManager.currentMode == SelectionManager.Mode.editConnections;

        // In edit-connections mode the point moves within the channel; otherwise the channel follows it.
        if (!editingConnections)
        {
            Vector3 desired = transform.TransformPoint(pointLocalOffset);
            Vector3 delta = Point.transform.position - desired;
            if (delta != Vector3.zero)
            {
                transform.position += delta;
                Point.transform.localPosition = pointLocalOffset;
                Point.NotifyConnectedLineGeometry();
            }
        }

        if (!Point.isdragging)
        {
            carrying = false;
            RecordMove();
        }
    }

    private void RecordMove()
    {
        if (transform.localPosition == dragStartLocalPosition || ActionManager.Instance == null)
            return;

        var payload = new ActionManager.MovePayload
        {
            objectCode = Point.code,
            prevPosition = dragStartLocalPosition,
            newPosition = transform.localPosition
        };
        ActionManager.Instance.AddAction("Move Channel", ActionManager.ActionType.Move, JsonUtility.ToJson(payload), "Aco");
        SaveBuildManagerNamespace.SaveBuildManager.MarkUnsaved();
    }

    public void Deselect()
    {
        if (SelectionBox != null)
            SelectionBox.SetActive(false);
    }
}
