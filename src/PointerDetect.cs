using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// Tells whether the pointer is over this object's raycast graphic, and raises onPointerEnter and
/// onPointerExit as it arrives and leaves.
/// </summary>
public class PointerDetect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public bool isPointerOver;

    public UnityEvent onPointerEnter = new UnityEvent();
    public UnityEvent onPointerExit = new UnityEvent();

    public void OnPointerEnter(PointerEventData eventData)
    {
        isPointerOver = true;
        onPointerEnter.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isPointerOver = false;
        onPointerExit.Invoke();
    }

    private void OnDisable()
    {
        isPointerOver = false;
    }
}
