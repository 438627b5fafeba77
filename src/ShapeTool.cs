using UnityEngine;

/// <summary>
/// The shape drawing tool's shared state. IsCanvasDrawingTool is true while a shape tool draws on
/// the canvas; the transform tools stay locked while it is.
/// </summary>
public class ShapeTool : MonoBehaviour
{
    public bool IsCanvasDrawingTool;
}
