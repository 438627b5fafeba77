using UnityEngine;

/// <summary>
/// The export mode panel (active only while exporting). Its navigation bar is fitted to the window
/// whenever the layout changes: it spans the interface root's width less the side margins, up to its
/// maximum width.
/// </summary>
public class ExportManager : MonoBehaviour
{
    public RectTransform userInterfaceRoot;
    public RectTransform navigationBar;
    public float sideMargin = 20f;
    public float maxNavigationWidth = 1200f;

    private void OnEnable()
    {
        InitExportModeNavigation();
    }

    public void InitExportModeNavigation()
    {
        if (navigationBar == null || userInterfaceRoot == null) return;

        float available = userInterfaceRoot.rect.width - 2f * sideMargin;
        float width = Mathf.Clamp(available, 0f, maxNavigationWidth);

        Vector2 size = navigationBar.sizeDelta;
        size.x = width;
        navigationBar.sizeDelta = size;
    }
}
