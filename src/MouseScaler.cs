using UnityEngine;

/// <summary>
/// Keeps the tool cursor the same size on screen whatever the drawing's zoom: its local scale is set
/// so that its world scale stays at screenScale. CursorManager disables it when a cursor should
/// scale with the drawing instead.
/// </summary>
public class MouseScaler : MonoBehaviour
{
    [Tooltip("World scale the cursor keeps on screen.")]
    public float screenScale = 1f;

    private void LateUpdate()
    {
        Transform parent = transform.parent;
        float parentScale = parent != null ? parent.lossyScale.x : 1f;
        if (Mathf.Approximately(parentScale, 0f)) return;

        float local = screenScale / parentScale;
        Vector3 target = new Vector3(local, local, 1f);
        if (transform.localScale != target)
            transform.localScale = target;
    }
}
