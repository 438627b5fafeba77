/*
 * Opens one .txt file chosen in a native dialog when the attached Button is clicked. It loads the
 * file through UnityWebRequest as a file URI and shows the text in the output Text.
 */
using System;
using System.Collections;
using SFB;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Button))]
public class CanvasSampleOpenFileText : MonoBehaviour, IPointerDownHandler
{
    public Text output;

    public void OnPointerDown(PointerEventData eventData) { }

    private void Start()
    {   
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        var paths = StandaloneFileBrowser.OpenFilePanel("Title", "", "txt", false);
        // An empty result array means no file was picked, and nothing is loaded.
        if (paths.Length > 0)
        {
            StartCoroutine(OutputRoutine(new System.Uri(paths[0]).AbsoluteUri));
        }
    }

    private IEnumerator OutputRoutine(string url)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                output.text = request.downloadHandler.text;
            }
            else
            {
                Debug.LogError("Error loading text: " + request.error);
            }
        }
    }
}
