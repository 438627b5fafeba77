using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Backup copies of the drawing in persistentDataPath/AutoSaveBackUp, named AutoSave_name_time:
/// one on request (SaveManager asks on quit when there are unsaved changes) and one every
/// interval while there are changes since the last backup. The newest few are kept.
/// </summary>
public class AutoSaveManager : MonoBehaviour
{
    public const string AutoSaveFolderName = "AutoSaveBackUp";
    public const string AutoSavePrefix = "AutoSave_";

    private UIServiceHub app;

    [SerializeField] private float autoSaveInterval = 300f;   // seconds
    [SerializeField] private int maxAutoSaves = 10;

    private float timer;

    public static string AutoSaveFolder => Path.Combine(Application.persistentDataPath, AutoSaveFolderName);

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Update()
    {
        timer += Time.unscaledDeltaTime;
        if (timer < autoSaveInterval)
            return;
        timer = 0f;

        SaveManager saveManager = App != null ? App.saveManager : null;
        if (saveManager == null || saveManager.isLoading)
            return;

        if (saveManager.hasUnsavedChanges && saveManager.HasChangesSinceLastAutoSave)
            CreateAutoSaveFile(false);
    }

    /// <summary>
    /// Writes a backup of the drawing through SaveManager and returns its path (null when the
    /// drawing is empty). display shows the "Saved" prompt.
    /// </summary>
    public string CreateAutoSaveFile(bool display)
    {
        SaveManager saveManager = App != null ? App.saveManager : null;
        if (saveManager == null)
            return null;

        if (saveManager.IsDrawingEmpty())
        {
            Debug.Log("[AutoSave] Drawing is empty. Auto-save skipped.");
            return null;
        }

        string folder = AutoSaveFolder;
        Directory.CreateDirectory(folder);

        string fileName = AutoSavePrefix + SafeFileName(DrawingName()) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string path = Path.Combine(folder, fileName + ".drainage");

        saveManager.SaveDrawingAlgorithm(fileName, path, display, true);
        saveManager.ClearAutoSaveFlag();
        timer = 0f;

        Debug.Log("[AutoSave] Drawing backed up to " + path);
        RemoveOldAutoSaves(folder);
        return path;
    }

    string DrawingName()
    {
        string name = App.menuManager != null ? App.menuManager.GetEffectiveDrawingName() : null;
        if (string.IsNullOrWhiteSpace(name) && App.drawingManager != null)
            name = App.drawingManager.FileName;
        return string.IsNullOrWhiteSpace(name) ? "Untitled" : name.Trim();
    }

    static string SafeFileName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    void RemoveOldAutoSaves(string folder)
    {
        try
        {
            FileInfo[] old = new DirectoryInfo(folder)
                .GetFiles(AutoSavePrefix + "*.drainage")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(Mathf.Max(1, maxAutoSaves))
                .ToArray();

            foreach (FileInfo file in old)
                file.Delete();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AutoSave] Could not remove old backups: " + e.Message);
        }
    }
}
