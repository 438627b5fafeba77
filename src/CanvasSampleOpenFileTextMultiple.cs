/*
 * Lets the user pick several files of any type in a native dialog. Each path is turned into a file
 * URI, and the files are downloaded one after another. Their texts are joined with no separator
 * and written into the output Text once every request has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SFB;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Button))]
public class CanvasSampleOpenFileTextMultiple : MonoBehaviour, IPointerDownHandler
{
    public Text output;

    public void OnPointerDown(PointerEventData eventData) { }

    private void Start()
    {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    private void OnClick()
    {
        var paths = StandaloneFileBrowser.OpenFilePanel("Open File", "", "", true);

        if (paths.Length > 0)
        {
            List<string> urlList = new List<string>(paths.Length);

            for (int i = 0; i < paths.Length; ++i)
            {
                urlList.Add(new System.Uri(paths[i]).AbsoluteUri);
            }
            StartCoroutine(OutputRoutine(urlList.ToArray()));
        }        
    }

    /// <summary>
    /// Each yield waits for the current download before the next starts. A failed file is logged
    /// and skipped, so picking a.txt, b.txt and c.txt where b fails shows the texts of a and c run
    /// together.
    /// </summary>
    private IEnumerator OutputRoutine(string[] urlArr)
    {
        string outputText = "";
        for (int i = 0; i < urlArr.Length; ++i)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(urlArr[i]))
            {
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    outputText += request.downloadHandler.text;
                }
                else
                {
                    Debug.LogError("Error loading file: " + request.error);
                }
            }
        }
        // The text is assigned only after the loop, so the UI changes once; if every request
        // fails, it is set to empty.
        output.text = outputText;
    }
}
