using UnityEngine;

/// <summary>
/// Free rotation of a drawing element by its rotate handle: while rotating, the element turns with
/// the mouse around its own position until the left button is released. DisableRotate stops it and
/// hides the handle (another transform, such as a resize, has taken over).
/// </summary>
public class RotationScript : MonoBehaviour
{
    public GameObject rotateHandle;
    public bool isRotating;

    private float startMouseAngle;
    private float startRotation;

    /// <summary>
    /// Starts a rotation from the current mouse position (the rotate handle's pointer-down).
    /// </summary>
    public void BeginRotate()
    {
        isRotating = true;
        startMouseAngle = MouseAngle();
        startRotation = transform.eulerAngles.z;
    }

    private void Update()
    {
        if (!isRotating) return;

        if (!Input.GetMouseButton(0))
        {
            isRotating = false;
            return;
        }

        float angle = startRotation + Mathf.DeltaAngle(startMouseAngle, MouseAngle());
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    public void DisableRotate()
    {
        isRotating = false;

        if (rotateHandle != null && rotateHandle.activeSelf)
            rotateHandle.SetActive(false);
    }

    private float MouseAngle()
    {
        // The canvas is screen-space overlay, so the mouse's screen point is its world point.
        Vector2 delta = (Vector2)Input.mousePosition - (Vector2)transform.position;
        return Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
    }
}
