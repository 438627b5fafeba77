using UnityEngine;

/// <summary>
/// An element's rotate handle. DisableRotate hides it when another transform, such as a resize,
/// takes over.
/// </summary>
public class RotationScript : MonoBehaviour
{
    public GameObject rotateHandle;

    public void DisableRotate()
    {
        if (rotateHandle != null && rotateHandle.activeSelf)
            rotateHandle.SetActive(false);
    }
}
