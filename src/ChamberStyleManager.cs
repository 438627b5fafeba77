using System;
using System.Collections.Generic;
using DrainPlan;
using UnityEngine;

/// <summary>
/// The chamber sprite for each drainage style, from a list the scene fills in. A style with no
/// entry gets defaultSprite.
/// </summary>
public class ChamberStyleManager : MonoBehaviour
{
    [Serializable]
    public class StyleSprite
    {
        public DrainStyle style;
        public Sprite sprite;
    }

    [Header("Style Sprites")]
    [SerializeField] private List<StyleSprite> styleSprites = new List<StyleSprite>();
    [SerializeField] private Sprite defaultSprite;

    /// <summary>
    /// The first entry for the style wins; later duplicates are never reached.
    /// </summary>
    public Sprite GetSpriteForStyle(DrainStyle style)
    {
        for (int i = 0; i < styleSprites.Count; i++)
        {
            StyleSprite entry = styleSprites[i];
            if (entry != null && entry.style == style && entry.sprite != null)
                return entry.sprite;
        }

        return defaultSprite;
    }
}
