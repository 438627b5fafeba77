using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// The geo map tab: fetches the map picture for the map's centre, zoom, size and type from the
/// map-image service (setting MAP_BASE_URL) into the map display, the opacity slider, and the
/// reconnect button offered while the map cannot be fetched.
/// </summary>
public class MapManager : MonoBehaviour
{
    private UIServiceHub app;

    [Header("UI")]
    public Slider OpacitySlider;
    [SerializeField] private Button reconnectButton;
    [SerializeField] private GameObject googleMapsTab;

    [Header("Map-image service")]
    [Tooltip("Replaced by the setting MAP_BASE_URL when it is set.")]
    [SerializeField] private string mapBaseUrl = "";
    [SerializeField] private int requestTimeout = 10;

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Awake()
    {
        string fromSetting = Environment.GetEnvironmentVariable("MAP_BASE_URL");
        if (!string.IsNullOrWhiteSpace(fromSetting))
            mapBaseUrl = fromSetting.Trim();
    }

    void Start()
    {
        if (OpacitySlider != null)
            OpacitySlider.onValueChanged.AddListener(OnOpacityChanged);

        if (reconnectButton != null)
        {
            reconnectButton.onClick.AddListener(Reconnect);
            reconnectButton.gameObject.SetActive(false);
        }
    }

    void OnOpacityChanged(float value)
    {
        if (App != null && App.googleMapScript != null)
            App.googleMapScript.SetMapOpacity(value);
    }

    /// <summary>
    /// Turns the geo map on and fetches its picture. Offline, or when the fetch fails, the picture
    /// already on the display stays and the reconnect button is shown.
    /// </summary>
    public IEnumerator InitGoogleMapsTab()
    {
        GoogleMapScript map = App != null ? App.googleMapScript : null;
        if (map == null || map.Display == null)
            yield break;

        if (googleMapsTab != null)
            googleMapsTab.SetActive(true);

        map.Display.gameObject.SetActive(true);
        if (App.overlayManager != null)
            App.overlayManager.isCustomMap = false;
        if (OpacitySlider != null)
            OpacitySlider.SetValueWithoutNotify(map.Display.color.a);

        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            Debug.LogWarning("[MapManager] No internet connection; the map cannot be fetched.");
            ShowSavedMap(map);
            SetReconnectButton();
            yield break;
        }

        if (string.IsNullOrWhiteSpace(mapBaseUrl))
        {
            Debug.LogWarning("[MapManager] No map-image service set (MAP_BASE_URL).");
            ShowSavedMap(map);
            SetReconnectButton();
            yield break;
        }

        string url = map.BuildMapUrl(mapBaseUrl);
        Texture2D picture = null;
        string failure = null;

        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.timeout = requestTimeout;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                failure = request.error;
            }
            else
            {
                picture = new Texture2D(2, 2);
                if (!picture.LoadImage(request.downloadHandler.data))
                {
                    Destroy(picture);
                    picture = null;
                    failure = "the answer is not a picture";
                }
            }
        }

        if (picture == null)
        {
            Debug.LogWarning($"[MapManager] Map request failed ({url}): {failure}");
            App.prompt?.SendPrompt("Unable to load the map. Please reconnect to make changes to the map!", false);
            ShowSavedMap(map);
            SetReconnectButton();
            yield break;
        }

        map.Display.texture = picture;
        if (reconnectButton != null)
            reconnectButton.gameObject.SetActive(false);

        if (App.overlayManager != null)
            App.overlayManager.SetOverlayViewer(map.GetMapAsTexture());

        Debug.Log($"[MapManager] Map loaded: {url}");
    }

    /// <summary>The reference map viewer shows the picture already on the display, if any.</summary>
    void ShowSavedMap(GoogleMapScript map)
    {
        if (App.overlayManager != null && map.GetMapAsTexture() != null)
            App.overlayManager.SetOverlayViewer(map.GetMapAsTexture());
    }

    /// <summary>Offers the reconnect button (on the map tab, shown with it), which fetches the map again.</summary>
    public void SetReconnectButton()
    {
        if (googleMapsTab != null)
            googleMapsTab.SetActive(true);
        if (reconnectButton != null)
            reconnectButton.gameObject.SetActive(true);
    }

    void Reconnect()
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            App?.prompt?.SendPrompt("No Internet Connection! Please reconnect to internet to make changes to map!");
            return;
        }

        if (reconnectButton != null)
            reconnectButton.gameObject.SetActive(false);

        StartCoroutine(InitGoogleMapsTab());
    }
}
