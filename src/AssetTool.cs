using UnityEngine;

/// <summary>
/// The foliage/asset placement tool's shared state. isInCreateMode is true while assets are being
/// placed; the transform tools stay locked while it is.
/// </summary>
public class AssetTool : MonoBehaviour
{
    public bool isInCreateMode;
}
