using UnityEngine;

/// <summary>
/// The drawing's running sorting order: the order the next element gets, kept above every order in
/// use, so later elements sort above earlier ones. Saved with the drawing and restored on load.
/// </summary>
public class SortingManager : MonoBehaviour
{
    [SerializeField] private int sortingOrder = 1;   // the order the next new element gets

    /// <summary>The order the next element will get, without taking it.</summary>
    public int PeekSortingOrder()
    {
        return sortingOrder;
    }

    public void SetSortingOrder(int value)
    {
        sortingOrder = value;
    }
}
