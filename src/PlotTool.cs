using UnityEngine;

/// <summary>
/// The plot drawing tool's shared state. PlotInteractOverride is raised while another element (a
/// chamber's reference label) has the pointer, so plots do not react to that interaction.
/// </summary>
public class PlotTool : MonoBehaviour
{
    public bool PlotInteractOverride;
}
