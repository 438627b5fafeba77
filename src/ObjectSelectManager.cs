using UnityEngine;

/// <summary>
/// Holds the drawing element that is currently selected (null when nothing is).
/// </summary>
public class ObjectSelectManager : MonoBehaviour
{
    public GameObject Selected;
}
