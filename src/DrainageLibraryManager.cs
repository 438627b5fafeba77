using UnityEngine;

/// <summary>
/// The drainage library panel (the catalogue of chamber styles).
/// </summary>
public class DrainageLibraryManager : MonoBehaviour
{
    public GameObject LibraryPanel;

    public void CloseLibrary()
    {
        if (LibraryPanel != null)
            LibraryPanel.SetActive(false);
    }
}
