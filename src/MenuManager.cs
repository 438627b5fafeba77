using System;
using System.Collections.Generic;
using System.IO;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The drawing's name fields and the File menu: Open asks the file dialog for a .drainage file and
/// loads it, Save and Save As go to SaveManager. LoadDefaults gives a drawing its default name and
/// title block.
/// </summary>
public class MenuManager : MonoBehaviour
{
    [Serializable]
    public class DefaultTitleBlock
    {
        public string header;
        public string content;

        public DefaultTitleBlock(string header, string content)
        {
            this.header = header;
            this.content = content;
        }
    }

    private UIServiceHub app;

    [Header("Drawing")]
    public GameObject CurrentDrawing;
    public TMP_InputField Drawingnametext;   // the name in the top bar
    public TMP_InputField Filename;          // the name in the File menu

    [Header("File Menu")]
    [SerializeField] private Button openButton;
    [SerializeField] private Button saveButton;
    [SerializeField] private Button saveAsButton;

    [Header("Defaults")]
    [SerializeField] private string defaultDrawingName = "Untitled";
    [SerializeField] private List<DefaultTitleBlock> defaultTitleBlocks = new List<DefaultTitleBlock>
    {
        new DefaultTitleBlock("Project", ""),
        new DefaultTitleBlock("Drawing Title", ""),
        new DefaultTitleBlock("Drawn By", ""),
        new DefaultTitleBlock("Date", "")
    };

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Start()
    {
        if (openButton != null) openButton.onClick.AddListener(OpenDrawing);
        if (saveButton != null) saveButton.onClick.AddListener(() => SaveDrawing(false));
        if (saveAsButton != null) saveAsButton.onClick.AddListener(() => SaveDrawing(true));

        // The two name fields show the same name: a finished edit in one is copied to the other.
        if (Drawingnametext != null)
            Drawingnametext.onEndEdit.AddListener(value => { if (Filename != null) Filename.SetTextWithoutNotify(value); });
        if (Filename != null)
            Filename.onEndEdit.AddListener(value => { if (Drawingnametext != null) Drawingnametext.SetTextWithoutNotify(value); });

        LoadDefaults();
    }

    /// <summary>
    /// The name the user gave the drawing: the top bar's name, else the File menu's, else the
    /// current file's name.
    /// </summary>
    public string GetEffectiveDrawingName()
    {
        if (Drawingnametext != null && !string.IsNullOrWhiteSpace(Drawingnametext.text))
            return Drawingnametext.text.Trim();

        if (Filename != null && !string.IsNullOrWhiteSpace(Filename.text))
            return Filename.text.Trim();

        if (App != null && App.drawingManager != null && !string.IsNullOrWhiteSpace(App.drawingManager.FileName))
            return App.drawingManager.FileName.Trim();

        return string.Empty;
    }

    /// <summary>
    /// The name fields show the current file's name (the default name when there is no file) and
    /// the title block gets its default blocks.
    /// </summary>
    public void LoadDefaults()
    {
        string name = defaultDrawingName;
        if (App != null && App.drawingManager != null && !string.IsNullOrWhiteSpace(App.drawingManager.FileName))
            name = App.drawingManager.FileName;

        if (Drawingnametext != null) Drawingnametext.SetTextWithoutNotify(name);
        if (Filename != null) Filename.SetTextWithoutNotify(name);

        if (App != null && App.titleBlockScript != null)
        {
            App.titleBlockScript.DestroyBlocks();
            foreach (DefaultTitleBlock block in defaultTitleBlocks)
                App.titleBlockScript.ImportBlock(block.header, block.content, false);
        }
    }

    /// <summary>
    /// Deselects every selected object on the drawing except keep (and what belongs to it): other
    /// chambers are deselected and other objects' transform boxes are hidden.
    /// </summary>
    public void DeselectObjectsExcept(GameObject keep)
    {
        if (App == null || App.drawingManager == null || App.drawingManager.Drawing == null)
            return;

        Transform root = App.drawingManager.Drawing;

        foreach (ChamberProperties chamber in root.GetComponentsInChildren<ChamberProperties>())
        {
            if (chamber.isSelected && !BelongsTo(chamber.gameObject, keep))
                chamber.Deselect();
        }

        foreach (TransformBoxHandler box in root.GetComponentsInChildren<TransformBoxHandler>())
        {
            GameObject target = box.targetRect != null ? box.targetRect.gameObject : null;
            // A box without its own object is the object itself and is never hidden.
            if (target == null || target == box.gameObject)
                continue;

            if (!BelongsTo(target, keep))
                box.gameObject.SetActive(false);
        }
    }

    static bool BelongsTo(GameObject obj, GameObject keep)
    {
        if (keep == null)
            return false;

        return obj == keep || obj.transform.IsChildOf(keep.transform) || keep.transform.IsChildOf(obj.transform);
    }

    // ---------------------------------------------------------------- File menu

    /// <summary>File › Open: asks for a .drainage file and loads it.</summary>
    void OpenDrawing()
    {
        if (App == null || App.saveManager == null)
            return;

        if (App.menuScript != null)
            App.menuScript.CloseMenu(MenuScript.MenuType.File);

        string directory = "";
        if (App.drawingManager != null && !string.IsNullOrWhiteSpace(App.drawingManager.FilePath))
        {
            try { directory = Path.GetDirectoryName(App.drawingManager.FilePath); }
            catch { directory = ""; }
        }

        string[] paths = StandaloneFileBrowser.OpenFilePanel("Open Drawing", directory, "drainage", false);
        if (paths == null || paths.Length == 0 || string.IsNullOrWhiteSpace(paths[0]))
        {
            Debug.Log("[MenuManager] Open cancelled.");
            return;
        }

        App.saveManager.LoadDrawing(paths[0]);
    }

    /// <summary>
    /// Clears the canvas for a drawing being opened in its place: the elements are destroyed and
    /// the history emptied.
    /// </summary>
    public void ClearDrawing()
    {
        SaveManager saver = App.saveManager;
        foreach (Transform parent in new[] { saver.DotParent, saver.LineParent, saver.DimensionParent, saver.PlotParent,
                     saver.SquareParent, saver.CircleParent, saver.LineShapeParent, saver.TextBoxParent, saver.FoliageParent,
                     saver.RoadParent, saver.LabelParent, saver.SiteBoundaryParent, saver.InsertedImageParent })
        {
            if (parent == null) continue;
            foreach (Transform element in parent)
                Destroy(element.gameObject);
        }

        if (ActionManager.Instance != null)
            ActionManager.Instance.ClearHistory();
    }

    /// <summary>File › Save (false) and File › Save As (true).</summary>
    void SaveDrawing(bool isSaveAs)
    {
        if (App == null || App.saveManager == null)
            return;

        App.saveManager.SaveDrawing(isSaveAs);

        if (App.menuScript != null)
            App.menuScript.CloseMenu(MenuScript.MenuType.File);
    }
}
