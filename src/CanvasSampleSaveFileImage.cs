/*
 * Builds a 100×100 solid red PNG in memory at Awake. When the Button is clicked, those bytes are
 * written to the path chosen in a native save dialog with default name "sample" and extension png.
 */
using System.IO;
using SFB;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Button))]
public class CanvasSampleSaveFileImage : MonoBehaviour, IPointerDownHandler
{
    public Text output;

    private byte[] _textureBytes;

    private void Awake()
    {
        int width = 100;
        int height = 100;

        Texture2D texture = new Texture2D(width, height, TextureFormat.RGB24, false);

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                texture.SetPixel(x, y, Color.red);
            }
        }

        // Apply commits the SetPixel changes before the texture is encoded.
        texture.Apply();

        _textureBytes = texture.EncodeToPNG();
        // Only the encoded bytes are kept; the texture is destroyed because Unity objects are not
        // freed by garbage collection.
        Destroy(texture);
    }

    public void OnPointerDown(PointerEventData eventData) { }

    private void Start()
    {   
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        var path = StandaloneFileBrowser.SaveFilePanel("Title", "", "sample", "png");
        // A null or empty path skips the write.
        if (!string.IsNullOrEmpty(path))
        {
            File.WriteAllBytes(path, _textureBytes);
        }        
    }
}
