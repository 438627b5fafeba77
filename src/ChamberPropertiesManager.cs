using System;
using System.Collections.Generic;
using System.Globalization;
using DrainPlan;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The chamber properties panel. It shows the selected chamber's style, size (mm) and colour and
/// applies edits to them, each as one undoable chamber edit. Its Edit Connections button enters
/// the edit mode in which the chamber's connection node and the combine nodes inside it are
/// dragged within the chamber; Return, Enter or Escape leaves it.
/// </summary>
public class ChamberPropertiesManager : MonoBehaviour
{
    UIServiceHub app;

    [Header("Panel")]
    public GameObject ChamberPropertiesUI;
    public TMP_Text titleText;
    public TMP_InputField styleInput;
    public TMP_InputField widthInput;
    public TMP_InputField heightInput;
    public TMP_InputField colourInput;
    public Button editConnectionsButton;
    public Button closeButton;

    [Header("Styles")]
    public StyleLibrary styleLibrary;

    /// <summary>
    /// The chamber the panel is open for. It stays set while its connections are edited, when the
    /// panel itself is hidden.
    /// </summary>
    [Header("State")]
    public ChamberProperties CurrentChamber;

    private const string EditConnectionsReason = "Edit Connections";

    private void Awake()
    {
        app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }

    private void Start()
    {
        if (app == null)
            app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();

        styleInput.onEndEdit.AddListener(ApplyStyle);
        widthInput.onEndEdit.AddListener(_ => ApplySize());
        heightInput.onEndEdit.AddListener(_ => ApplySize());
        colourInput.onEndEdit.AddListener(ApplyColour);

        if (editConnectionsButton != null)
            editConnectionsButton.onClick.AddListener(EnterEditConnectionMode);
        if (closeButton != null)
            closeButton.onClick.AddListener(() => CloseChamberProperties(true));

        ChamberPropertiesUI.SetActive(false);
    }

    private void Update()
    {
        if (!IsEditingConnections()) return;

        InterfaceManager ui = app.interfaceManager;
        if (Input.GetKeyDown(ui.exitKey1) || Input.GetKeyDown(ui.exitKey2) || Input.GetKeyDown(ui.exitKey3))
        {
            if (ui.IsEditing)
                ui.ExitEditMode();
            else
                exitEditConnectionMode();
        }
    }

    private bool IsEditingConnections()
    {
        return app != null && app.selectionManager != null &&
               app.selectionManager.currentMode == SelectionManager.Mode.editConnections;
    }

    #region Open / Close

    /// <summary>
    /// Opens the panel for a chamber and fills it from the chamber.
    /// </summary>
    public void InitChamberProperties(ChamberProperties chamber)
    {
        if (chamber == null) return;

        CurrentChamber = chamber;
        RefreshFields();
        ChamberPropertiesUI.SetActive(true);
    }

    /// <summary>
    /// Closes the panel. With deselectChamber true the chamber is deselected as well. While its
    /// connections are being edited the chamber stays current, since the node drags work inside it.
    /// </summary>
    public void CloseChamberProperties(bool deselectChamber)
    {
        ChamberPropertiesUI.SetActive(false);

        if (IsEditingConnections())
            return;

        // Cleared before deselecting, because Deselect closes the menus and comes back here.
        ChamberProperties chamber = CurrentChamber;
        CurrentChamber = null;

        if (deselectChamber && chamber != null && chamber.isSelected)
            chamber.Deselect();
    }

    /// <summary>
    /// Hides the panel and keeps the chamber current, for when only the text editor should show.
    /// </summary>
    public void HideChamberPropertiesPanel()
    {
        ChamberPropertiesUI.SetActive(false);
    }

    private void RefreshFields()
    {
        ChamberProperties chamber = CurrentChamber;
        if (chamber == null) return;

        if (titleText != null)
            titleText.text = chamber.gameObject.name;

        styleInput.SetTextWithoutNotify(chamber.drainStyle.ToString());
        widthInput.SetTextWithoutNotify(chamber.chamberSize.x.ToString("0.##", CultureInfo.InvariantCulture));
        heightInput.SetTextWithoutNotify(chamber.chamberSize.y.ToString("0.##", CultureInfo.InvariantCulture));
        colourInput.SetTextWithoutNotify(chamber.GetChamberColorAsHexCode());
    }

    #endregion

    #region Edits

    /// <summary>
    /// Applies the style named in the style field (e.g. "MH_Circle_Filled"), using the style
    /// library's preset for it when there is one and otherwise the chamber's own colour and size.
    /// An unknown name puts the field back.
    /// </summary>
    public void ApplyStyle(string styleName)
    {
        ChamberProperties chamber = CurrentChamber;
        if (chamber == null) return;

        if (!Enum.TryParse(styleName.Trim(), true, out DrainStyle style) || !Enum.IsDefined(typeof(DrainStyle), style))
        {
            RefreshFields();
            return;
        }

        if (style == chamber.drainStyle) return;

        DrainConfig config = styleLibrary != null ? styleLibrary.GetStyle(style) : null;
        if (config == null)
        {
            config = new DrainConfig
            {
                drainStyle = style,
                sewerType = chamber.sewerType,
                styleColor = chamber.chamberColor,
                styleSizeMM = chamber.chamberSize,
                scaleMode = chamber.scaleMode
            };
        }

        chamber.prevRunAwareEdit = chamber.CaptureRunAwareEditState();
        chamber.SetChamberStyle(config, chamber.CompareTag("Aco"));
        chamber.RecordRunAwareEdit("Edit Chamber Style");
        chamber.MarkUnsaved();

        RefreshFields();
    }

    /// <summary>
    /// Applies the width and height fields in millimetres. A diameter-only chamber keeps equal
    /// sides, taking the width. Values that are not positive numbers put the fields back.
    /// </summary>
    public void ApplySize()
    {
        ChamberProperties chamber = CurrentChamber;
        if (chamber == null) return;

        if (!float.TryParse(widthInput.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float width) ||
            !float.TryParse(heightInput.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float height) ||
            width <= 0f || height <= 0f)
        {
            RefreshFields();
            return;
        }

        if (chamber.scaleMode == DrainPlan.ScaleMode.DiameterOnly)
            height = width;

        Vector2 size = new Vector2(width, height);
        if (size == chamber.chamberSize)
        {
            RefreshFields();
            return;
        }

        chamber.prevRunAwareEdit = chamber.CaptureRunAwareEditState();
        chamber.ApplyChamberSize(size);
        chamber.RecordRunAwareEdit("Edit Chamber Size");
        chamber.MarkUnsaved();

        RefreshFields();
    }

    /// <summary>
    /// Applies the colour field ("#RRGGBB"). A chamber that was fully transparent becomes opaque,
    /// otherwise its opacity is kept.
    /// </summary>
    public void ApplyColour(string hex)
    {
        ChamberProperties chamber = CurrentChamber;
        if (chamber == null) return;

        hex = hex.Trim();
        if (!hex.StartsWith("#")) hex = "#" + hex;

        bool unchanged = string.Equals(hex, chamber.GetChamberColorAsHexCode(), StringComparison.OrdinalIgnoreCase) &&
                         chamber.chamberColor.a > 0f;

        if (!ColorUtility.TryParseHtmlString(hex, out Color parsed) || unchanged)
        {
            RefreshFields();
            return;
        }

        float alpha = chamber.chamberColor.a > 0f ? chamber.chamberColor.a : 1f;

        chamber.prevRunAwareEdit = chamber.CaptureRunAwareEditState();
        chamber.SetChamberColorWithHex(hex, alpha);
        chamber.RecordRunAwareEdit("Edit Chamber Colour");
        chamber.MarkUnsaved();

        RefreshFields();
    }

    #endregion

    #region Edit Connections

    /// <summary>
    /// Enters the edit mode for the current chamber's connections: the panel hides, the chamber's
    /// connection node shows so it can be dragged, and chambers dragged now stay inside this one.
    /// </summary>
    public void EnterEditConnectionMode()
    {
        ChamberProperties chamber = CurrentChamber;
        if (chamber == null) return;

        ChamberPropertiesUI.SetActive(false);

        app.interfaceManager.EnterEditMode(EditConnectionsReason);
        // Set after EnterEditMode, which puts the selection tool back in its ordinary mode.
        app.selectionManager.currentMode = SelectionManager.Mode.editConnections;

        if (chamber.node != null)
            chamber.node.enabled = true;

        app.helpText.active = true;
        app.helpText.AddHelpText(new[]
        {
            new KeyValuePair<Sprite, string>(app.helpText.LeftMouseButton, "Move Node"),
            new KeyValuePair<Sprite, string>(app.helpText.EnterKey, "Exit Edit Mode"),
        });
    }

    /// <summary>
    /// Leaves the edit-connections mode: selection goes back to its ordinary mode, the node hides
    /// again (channels and Aco points keep theirs), the chamber's pipes are redrawn with their
    /// arrows and labels, and the chamber is deselected.
    /// </summary>
    public void exitEditConnectionMode()
    {
        if (IsEditingConnections())
            app.selectionManager.currentMode = SelectionManager.Mode.drag;

        ChamberProperties chamber = CurrentChamber;
        CurrentChamber = null;
        ChamberPropertiesUI.SetActive(false);

        if (chamber != null)
        {
            bool keepsNode = chamber.drainStyle == DrainStyle.Channel || chamber.GetComponentInParent<AcoScript>() != null;
            if (chamber.node != null && !keepsNode)
                chamber.node.enabled = false;

            chamber.PopulateOverlays();

            if (chamber.isSelected)
                chamber.Deselect();
        }

        if (app.interfaceManager != null && app.interfaceManager.IsEditing)
            app.interfaceManager.ExitEditMode();
    }

    #endregion

    #region Area Queries

    /// <summary>
    /// The chambers whose centre lies inside the area's rect (rotation included), searched under
    /// the drawing's chamber parent, leaving out exclude. The rect is pushed out by 0.05 world
    /// units so chambers exactly on its edge count, the same way a chamber's drag collects the
    /// nodes inside it.
    /// </summary>
    public List<ChamberProperties> GetChambersWithinArea(RectTransform area, ChamberProperties exclude)
    {
        List<ChamberProperties> result = new List<ChamberProperties>();
        if (area == null || app == null || app.saveManager == null || app.saveManager.DotParent == null)
            return result;

        Vector3[] corners = new Vector3[4];
        area.GetWorldCorners(corners);

        Vector3 center = (corners[0] + corners[2]) * 0.5f;
        const float padding = 0.05f;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 outward = (corners[i] - center).normalized;
            corners[i] += outward * padding;
        }

        foreach (ChamberProperties chamber in app.saveManager.DotParent.GetComponentsInChildren<ChamberProperties>())
        {
            if (chamber == exclude) continue;

            Vector3 position = chamber.transform.position;
            if (IsPointInPolygon(new Vector2(position.x, position.y), corners))
                result.Add(chamber);
        }

        return result;
    }

    /// <summary>
    /// Even-odd ray casting: each edge crossing a ray going right from the point flips the result.
    /// </summary>
    private static bool IsPointInPolygon(Vector2 point, Vector3[] polygon)
    {
        int j = polygon.Length - 1;
        bool inside = false;

        for (int i = 0; i < polygon.Length; j = i++)
        {
            if ((polygon[i].y > point.y) != (polygon[j].y > point.y) &&
                point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    #endregion
}
