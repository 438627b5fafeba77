using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The geo map under the drawing: its centre (lat, lon), zoom, map type and label choices, and the
/// Display that shows the map picture. The map is on while the Display is.
/// </summary>
public class GoogleMapScript : MonoBehaviour
{
    public enum MapType
    {
        Roadmap,
        Satellite,
        Hybrid
    }

    [Header("Display")]
    public RawImage Display;

    [Header("Map")]
    public float lat = 51.50128f;
    public float lon = -0.12951f;
    public int zoom = 18;
    public MapType mapType = MapType.Roadmap;

    [Header("Labels")]
    public bool showAllLabels = true;
    public bool showRoadLabels = true;
    public bool showPOILabels = true;
    public bool showTransitLabels = true;

    public bool IsEnabled()
    {
        return Display != null && Display.gameObject.activeSelf;
    }

    /// <summary>The map picture on show.</summary>
    public Texture2D GetMapAsTexture()
    {
        return Display != null ? Display.texture as Texture2D : null;
    }

    public void SetRoadMap()
    {
        mapType = MapType.Roadmap;
    }

    public void SetHybrid()
    {
        mapType = MapType.Hybrid;
    }

    public void SetMapOpacity(float opacity)
    {
        if (Display == null)
            return;

        Color colour = Display.color;
        colour.a = Mathf.Clamp01(opacity);
        Display.color = colour;
    }

    /// <summary>
    /// The map-image request for the current centre, zoom, display size and map type:
    /// base?center=lat,lon&amp;zoom=z&amp;size=WxH&amp;maptype=type.
    /// </summary>
    public string BuildMapUrl(string baseUrl)
    {
        Vector2 size = Display != null ? Display.rectTransform.sizeDelta : new Vector2(1440f, 1440f);
        int width = Mathf.Max(1, Mathf.RoundToInt(size.x));
        int height = Mathf.Max(1, Mathf.RoundToInt(size.y));

        string separator = baseUrl.Contains("?") ? "&" : "?";
        return string.Format(CultureInfo.InvariantCulture,
            "{0}{1}center={2},{3}&zoom={4}&size={5}x{6}&maptype={7}",
            baseUrl, separator, lat, lon, zoom, width, height, mapType.ToString().ToLowerInvariant());
    }
}
