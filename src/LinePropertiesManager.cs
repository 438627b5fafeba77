using UnityEngine;

/// <summary>
/// The pipe properties panel.
/// </summary>
public class LinePropertiesManager : MonoBehaviour
{
    public GameObject LinePropertiesUI;

    public void CloseLineProperties()
    {
        if (LinePropertiesUI != null)
            LinePropertiesUI.SetActive(false);
    }
}
