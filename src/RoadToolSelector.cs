using UnityEngine;

/// <summary>
/// The road tool's picker: the style choices and the preview icon of every road shape in every
/// style.
/// </summary>
public class RoadToolSelector : MonoBehaviour
{
    public enum RoadStyle { Default, Tarmac, Brick }

    [Header("Straight")]
    public Sprite straightDefaultIcon;
    public Sprite straightTarmacIcon;
    public Sprite straightBrickIcon;

    [Header("T Junction")]
    public Sprite tJunctionDefaultIcon;
    public Sprite tJunctionTarmacIcon;
    public Sprite tJunctionBrickIcon;

    [Header("Bend 90")]
    public Sprite bend90DefaultIcon;
    public Sprite bend90TarmacIcon;
    public Sprite bend90BrickIcon;

    [Header("Bend 45")]
    public Sprite bend45DefaultIcon;
    public Sprite bend45TarmacIcon;
    public Sprite bend45BrickIcon;

    [Header("Crossroad")]
    public Sprite crossroadDefaultIcon;
    public Sprite crossroadTarmacIcon;
    public Sprite crossroadBrickIcon;
}
