using UnityEngine;

/// <summary>
/// The pipe-label properties panel.
/// </summary>
public class LabelProperties : MonoBehaviour
{
    public GameObject LabelPropertiesUI;

    public void Close()
    {
        if (LabelPropertiesUI != null)
            LabelPropertiesUI.SetActive(false);
    }
}
