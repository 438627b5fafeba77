using UnityEngine;

/// <summary>
/// The inserted-image properties panel. IsChangingImage is true while a replacement image is being
/// chosen; the panel then stays open when menus are closed.
/// </summary>
public class ImageProperties : MonoBehaviour
{
    public GameObject ImagePropertiesUI;
    public bool IsChangingImage;

    public void Close()
    {
        if (ImagePropertiesUI != null)
            ImagePropertiesUI.SetActive(false);
    }
}
