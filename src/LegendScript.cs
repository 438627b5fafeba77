using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DrainPlan;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The drawing's legend: one row for each chamber style and each pipe sewer type used in the
/// drawing, with its symbol and a label the user can edit. The labels are saved with the drawing;
/// the rows follow the drawing's contents each time the legend is laid out.
/// </summary>
public class LegendScript : MonoBehaviour
{
    UIServiceHub app;

    [Serializable]
    public class LegendEntry
    {
        /// <summary>
        /// "Chamber:&lt;DrainStyle&gt;" or "Pipe:&lt;SewerType&gt;", e.g. "Chamber:Gully".
        /// </summary>
        public string key;
        public string label;
    }

    [Serializable]
    public class LegendSaveData
    {
        public List<LegendEntry> entries = new List<LegendEntry>();
    }

    private const string ChamberPrefix = "Chamber:";
    private const string PipePrefix = "Pipe:";

    [Header("Legend UI")]
    public RectTransform legendRoot;
    public RectTransform rowsParent;
    /// <summary>
    /// Inactive row template with an Image child named "Symbol" and an input field child named
    /// "Label".
    /// </summary>
    public GameObject rowTemplate;

    [Header("Layout")]
    public float legendWidth = 220f;
    public float rowHeight = 24f;
    public float padding = 8f;

    [Header("Entries")]
    public List<LegendEntry> entries = new List<LegendEntry>();

    private readonly List<GameObject> rows = new List<GameObject>();
    /// <summary>
    /// The entry key each row shows, by row index.
    /// </summary>
    private readonly List<string> rowKeys = new List<string>();
    private Coroutine layoutRoutine;
    private bool layoutPending;

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        if (rowsParent == null)
            rowsParent = legendRoot;
    }

    private void OnEnable()
    {
        // A layout asked for while the legend was hidden runs when it is shown.
        if (layoutPending)
            ScheduleLegendLayout();
    }

    private void OnDisable()
    {
        layoutRoutine = null;
    }

    #region Save / Load

    /// <summary>
    /// Starts the legend over for a drawing: with keepLabels false every edited label is
    /// forgotten and each row gets its default label again. The rows are laid out at the end of
    /// the frame.
    /// </summary>
    public void ConfigureLegend(bool keepLabels)
    {
        if (!keepLabels)
            entries.Clear();

        ScheduleLegendLayout();
    }

    /// <summary>
    /// A copy of the legend's entries for the drawing's file, matched to the drawing first.
    /// </summary>
    public LegendSaveData ExportLegendData()
    {
        SyncEntries();

        LegendSaveData data = new LegendSaveData();
        foreach (LegendEntry entry in entries)
        {
            data.entries.Add(new LegendEntry { key = entry.key, label = entry.label });
        }
        return data;
    }

    /// <summary>
    /// Takes the entries from a drawing's file. They are matched to the drawing's contents when
    /// the legend is next laid out, which is scheduled here.
    /// </summary>
    public void ImportLegendData(LegendSaveData data)
    {
        entries.Clear();

        if (data != null && data.entries != null)
        {
            foreach (LegendEntry entry in data.entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.key)) continue;
                entries.Add(new LegendEntry { key = entry.key, label = entry.label });
            }
        }

        ScheduleLegendLayout();
    }

    #endregion

    #region Entries

    /// <summary>
    /// Matches the entries to the drawing: one per chamber style in use (chamber counts are
    /// rebuilt for this) and one per sewer type of the pipes, chambers first, each group in enum
    /// order. Entries already held keep their label; new ones get a default label; entries for
    /// things no longer in the drawing are dropped.
    /// </summary>
    private void SyncEntries()
    {
        if (app == null)
            app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
        if (app == null) return;

        List<string> keys = new List<string>();
        Dictionary<string, string> defaults = new Dictionary<string, string>();

        if (app.chambersManager != null)
        {
            app.chambersManager.RebuildChamberCounts();
            foreach (DrainStyle style in app.chambersManager.ChamberCounts.Keys.OrderBy(s => (int)s))
            {
                string key = ChamberPrefix + style;
                keys.Add(key);
                defaults[key] = FormatName(style.ToString());
            }
        }

        foreach (SewerType sewer in GetPipeSewerTypes())
        {
            string key = PipePrefix + sewer;
            keys.Add(key);
            defaults[key] = app.drainToolbar != null ? app.drainToolbar.GetCustomPresetName(sewer) : FormatName(sewer.ToString());
        }

        List<LegendEntry> synced = new List<LegendEntry>();
        foreach (string key in keys)
        {
            LegendEntry existing = entries.FirstOrDefault(e => e.key == key);
            if (existing == null)
                existing = new LegendEntry { key = key, label = defaults[key] };
            else if (string.IsNullOrEmpty(existing.label))
                existing.label = defaults[key];

            synced.Add(existing);
        }

        entries = synced;
    }

    private List<SewerType> GetPipeSewerTypes()
    {
        List<SewerType> types = new List<SewerType>();
        if (app.saveManager == null || app.saveManager.LineParent == null)
            return types;

        foreach (lineController line in app.saveManager.LineParent.GetComponentsInChildren<lineController>())
        {
            if (line.sewerType == SewerType.None || types.Contains(line.sewerType)) continue;
            types.Add(line.sewerType);
        }

        types.Sort((a, b) => ((int)a).CompareTo((int)b));
        return types;
    }

    private lineController FindPipeOfType(SewerType sewer)
    {
        if (app.saveManager == null || app.saveManager.LineParent == null)
            return null;

        return app.saveManager.LineParent.GetComponentsInChildren<lineController>()
            .FirstOrDefault(l => l.sewerType == sewer);
    }

    /// <summary>
    /// "MH_Circle_Filled" gives "MH Circle Filled".
    /// </summary>
    private static string FormatName(string name)
    {
        return name.Replace('_', ' ');
    }

    #endregion

    #region Layout

    /// <summary>
    /// Lays the legend out at the end of the frame, after the drawing and the layout of the
    /// screen have settled. Requests in the same frame are merged; a hidden legend lays itself out
    /// when it is shown.
    /// </summary>
    public void ScheduleLegendLayout()
    {
        layoutPending = true;

        if (!isActiveAndEnabled || layoutRoutine != null)
            return;

        layoutRoutine = StartCoroutine(LayoutAtEndOfFrame());
    }

    private IEnumerator LayoutAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();
        layoutRoutine = null;
        layoutPending = false;
        LayoutLegend();
    }

    /// <summary>
    /// One row per entry, stacked from the top inside the padding; the legend's height fits its
    /// rows.
    /// </summary>
    private void LayoutLegend()
    {
        SyncEntries();

        while (rows.Count < entries.Count)
        {
            GameObject row = Instantiate(rowTemplate, rowsParent);
            int rowIndex = rows.Count;
            rows.Add(row);
            rowKeys.Add(string.Empty);

            TMP_InputField labelField = GetRowLabel(row);
            if (labelField != null)
                labelField.onEndEdit.AddListener(text => OnRowLabelEdited(rowIndex, text));
        }

        for (int i = 0; i < rows.Count; i++)
        {
            GameObject row = rows[i];
            bool used = i < entries.Count;
            row.SetActive(used);
            rowKeys[i] = used ? entries[i].key : string.Empty;
            if (!used) continue;

            LegendEntry entry = entries[i];
            row.name = "LegendRow_" + entry.key;

            RectTransform rowRect = row.GetComponent<RectTransform>();
            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(0f, 1f);
            rowRect.pivot = new Vector2(0f, 1f);
            rowRect.sizeDelta = new Vector2(legendWidth - padding * 2f, rowHeight);
            rowRect.anchoredPosition = new Vector2(padding, -padding - i * rowHeight);

            TMP_InputField labelField = GetRowLabel(row);
            if (labelField != null)
                labelField.SetTextWithoutNotify(entry.label);

            Transform symbolTransform = row.transform.Find("Symbol");
            Image symbol = symbolTransform != null ? symbolTransform.GetComponent<Image>() : null;
            if (symbol != null)
                ApplySymbol(symbol, entry.key);
        }

        legendRoot.sizeDelta = new Vector2(legendWidth, padding * 2f + entries.Count * rowHeight);
    }

    private static TMP_InputField GetRowLabel(GameObject row)
    {
        Transform labelTransform = row.transform.Find("Label");
        return labelTransform != null ? labelTransform.GetComponent<TMP_InputField>() : null;
    }

    /// <summary>
    /// A label typed into a row replaces its entry's label; an empty one puts the default back at
    /// the next layout. The drawing is marked unsaved.
    /// </summary>
    private void OnRowLabelEdited(int rowIndex, string text)
    {
        if (rowIndex >= rowKeys.Count) return;

        LegendEntry entry = entries.FirstOrDefault(e => e.key == rowKeys[rowIndex]);
        if (entry == null || entry.label == text) return;

        entry.label = text;
        if (string.IsNullOrEmpty(text))
            ScheduleLegendLayout();

        if (app != null && app.saveManager != null)
            app.saveManager.hasUnsavedChanges = true;
    }

    /// <summary>
    /// A chamber row shows the style's sprite in white; a pipe row shows a plain bar in the
    /// colour of a pipe of that sewer type.
    /// </summary>
    private void ApplySymbol(Image symbol, string key)
    {
        if (key.StartsWith(ChamberPrefix) &&
            Enum.TryParse(key.Substring(ChamberPrefix.Length), out DrainStyle style))
        {
            symbol.sprite = app.chamberStyleManager != null ? app.chamberStyleManager.GetSpriteForStyle(style) : null;
            symbol.color = Color.white;
            return;
        }

        if (key.StartsWith(PipePrefix) &&
            Enum.TryParse(key.Substring(PipePrefix.Length), out SewerType sewer))
        {
            lineController pipe = FindPipeOfType(sewer);
            symbol.sprite = null;
            symbol.color = pipe != null ? pipe.lineColor : Color.black;
        }
    }

    #endregion
}
