/*
 * Keeps a newest-first list of opened drawings. It is read from JSON in Awake and drawn as buttons
 * in Start. AddRecentDrawing drops any entry with the same full path, ignoring case, then inserts
 * the drawing at the front, trims the list to maxEntries, and saves and redraws it. Each button
 * passes its entry's path to OpenRecent, which closes the File menu and loads the drawing through
 * the save manager. Read and write failures are only logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The recent drawings list: newest first, kept in a file under persistentDataPath and shown as
/// buttons under LogParent; a button opens its drawing.
/// </summary>
public class RecentDrawingManager : MonoBehaviour
{
    /// <summary>
    /// lastOpened is a display string in day/month/year form and is never parsed back.
    /// </summary>
    [Serializable]
    public class RecentDrawing
    {
        public string name;
        public string path;
        public string lastOpened;
    }

    /// <summary>
    /// Wraps the list because JsonUtility cannot serialize a list at the top level.
    /// </summary>
    [Serializable]
    private class RecentDrawingList
    {
        public List<RecentDrawing> drawings = new List<RecentDrawing>();
    }

    public const string RecentFileName = "RecentDrawings.json";

    private UIServiceHub app;

    public Transform LogParent;
    [SerializeField] private GameObject entryPrefab;
    [SerializeField] private int maxEntries = 10;
    [SerializeField] private float entrySpacing = 2f;

    private List<RecentDrawing> drawings = new List<RecentDrawing>();

    private static string RecentFilePath => Path.Combine(Application.persistentDataPath, RecentFileName);

    private UIServiceHub App
    {
        get
        {
            // Looked up on first use and cached after that.
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Awake()
    {
        Load();
    }

    void Start()
    {
        RebuildList();
    }

    /// <summary>Puts the drawing at the top of the list (once), keeps the file and the buttons.</summary>
    public void AddRecentDrawing(string name, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        string fullPath = FullPath(path);
        // Compared as normalized full paths ignoring case, so the same file reached through a
        // relative path or with different letter case appears only once.
        drawings.RemoveAll(d => string.Equals(FullPath(d.path), fullPath, StringComparison.OrdinalIgnoreCase));

        drawings.Insert(0, new RecentDrawing
        {
            name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name,
            path = fullPath,
            lastOpened = DateTime.Now.ToString("dd/MM/yy HH:mm")
        });

        // With maxEntries 10, an eleventh entry removes the item at index 10, which is the oldest.
        if (drawings.Count > maxEntries)
            drawings.RemoveRange(maxEntries, drawings.Count - maxEntries);

        Save();
        RebuildList();
    }

    static string FullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        // GetFullPath throws on invalid paths; the raw text is kept then, so such entries still
        // compare by their text.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    void Load()
    {
        // Reset first, so a missing, unreadable or list-less file leaves an empty list rather than
        // the previous contents.
        drawings = new List<RecentDrawing>();
        try
        {
            if (!File.Exists(RecentFilePath))
                return;

            RecentDrawingList list = JsonUtility.FromJson<RecentDrawingList>(File.ReadAllText(RecentFilePath));
            if (list != null && list.drawings != null)
                drawings = list.drawings;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[RecentDrawings] Could not read the recent list: " + e.Message);
        }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            RecentDrawingList list = new RecentDrawingList { drawings = drawings };
            File.WriteAllText(RecentFilePath, JsonUtility.ToJson(list, true));
        }
        catch (Exception e)
        {
            Debug.LogWarning("[RecentDrawings] Could not write the recent list: " + e.Message);
        }
    }

    void RebuildList()
    {
        if (LogParent == null || entryPrefab == null)
            return;

        // Children are collected before removal so the transform is not changed while it is being
        // enumerated. Detaching takes them off LogParent at once, because Destroy only completes
        // at the end of the frame.
        List<GameObject> old = new List<GameObject>();
        foreach (Transform entry in LogParent)
            old.Add(entry.gameObject);
        foreach (GameObject entry in old)
        {
            entry.transform.SetParent(null, false);
            Destroy(entry);
        }

        for (int i = 0; i < drawings.Count; i++)
        {
            RecentDrawing drawing = drawings[i];
            GameObject entry = Instantiate(entryPrefab, LogParent);
            entry.name = "RecentDrawing" + (i + 1);
            entry.SetActive(true);

            RectTransform rect = entry.GetComponent<RectTransform>();
            if (rect != null)
                rect.anchoredPosition = new Vector2(0f, -i * (rect.sizeDelta.y + entrySpacing));

            TMP_Text label = entry.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
                label.text = $"{drawing.name}  ({drawing.lastOpened})";

            Button button = entry.GetComponent<Button>();
            if (button != null)
            {
                // Copied to a local so each button's listener keeps its own entry's path.
                string path = drawing.path;
                button.onClick.AddListener(() => OpenRecent(path));
            }
        }
    }

    void OpenRecent(string path)
    {
        if (App == null || App.saveManager == null)
            return;

        if (App.menuScript != null)
            App.menuScript.CloseMenu(MenuScript.MenuType.File);

        App.saveManager.LoadDrawing(path);
    }
}
