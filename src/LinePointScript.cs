using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One point of a line shape, plot or site boundary. A curve point bends the path instead of
/// making a corner. While its handle is shown, dragging it moves the point and the owner redraws;
/// the drag is one edit step of the owner.
/// </summary>
public class LinePointScript : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public bool IsCurvePoint;

    public Color cornerColour = Color.white;
    public Color curveColour = new Color(1f, 0.6f, 0.1f, 1f);

    private bool dragging;

    public void SetCurvePoint(bool isCurve)
    {
        IsCurvePoint = isCurve;
        Image image = GetComponent<Image>();
        if (image != null)
            image.color = isCurve ? curveColour : cornerColour;
    }

    private bool CanDrag()
    {
        Image image = GetComponent<Image>();
        if (image == null || !image.enabled)
            return false;

        LineGenerator plot = GetComponentInParent<LineGenerator>();
        return plot == null || !plot.islocked;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        dragging = CanDrag();
        if (!dragging)
            return;

        GetComponentInParent<LineDrawController>()?.BeginPointEdit();
        GetComponentInParent<LineGenerator>()?.BeginPointEdit();
        GetComponentInParent<SiteBoundaryController>()?.BeginPointEdit();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!dragging)
            return;

        RectTransform parent = transform.parent as RectTransform;
        if (parent != null &&
            RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, eventData.position, eventData.pressEventCamera, out Vector3 world))
        {
            transform.position = new Vector3(world.x, world.y, transform.position.z);
        }

        GetComponentInParent<LineDrawController>()?.Redraw();
        GetComponentInParent<LineGenerator>()?.Redraw();
        GetComponentInParent<SiteBoundaryController>()?.Redraw();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (!dragging)
            return;
        dragging = false;

        GetComponentInParent<LineDrawController>()?.EndPointEdit("[LineShape] Move Point");
        GetComponentInParent<LineGenerator>()?.EndPointEdit("[Plot] Move Point");
        GetComponentInParent<SiteBoundaryController>()?.EndPointEdit("[SiteBoundary] Move Point");
    }
}
