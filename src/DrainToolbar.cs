using System;
using System.Collections.Generic;
using DrainPlan;
using UnityEngine;

/// <summary>
/// The drainage tab of the toolbar: the sewer type chosen for new features (Auto lets the pipes and
/// chambers decide), the names shown for each sewer type, the tab's visibility, and the help prompts
/// of the drainage placement modes. Placement prompts are written with the help bar unlocked and
/// then locked, so hovering other elements does not replace them.
/// </summary>
public class DrainToolbar : MonoBehaviour
{
    [Serializable]
    public class SewerTypeName
    {
        public SewerType sewerType;
        public string presetName;
    }

    [Header("Tab")]
    public GameObject drainTab;
    [Tooltip("The tab's dropdown menu, closed when the tab is shown or hidden with closeMenu.")]
    public GameObject drainMenu;

    [Header("Feature")]
    public SewerType CurrentFeatureSewerType = SewerType.Auto;

    [Header("Custom Names")]
    public List<SewerTypeName> customPresetNames = new List<SewerTypeName>();

    private HelperTextScript helpText;

    private HelperTextScript Help
    {
        get
        {
            if (helpText == null)
            {
                UIServiceHub app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
                helpText = app != null ? app.helpText : null;
            }
            return helpText;
        }
    }

    /// <summary>
    /// The name shown for a sewer type: its custom name when one is set, otherwise the type's name.
    /// </summary>
    public string GetCustomPresetName(SewerType sewer)
    {
        foreach (SewerTypeName entry in customPresetNames)
        {
            if (entry != null && entry.sewerType == sewer && !string.IsNullOrEmpty(entry.presetName))
                return entry.presetName;
        }
        return sewer.ToString();
    }

    public void SetDrainTabVisible(bool visible, bool closeMenu)
    {
        if (drainTab != null && drainTab.activeSelf != visible)
            drainTab.SetActive(visible);

        if (closeMenu && drainMenu != null && drainMenu.activeSelf)
            drainMenu.SetActive(false);
    }

    /// <summary>
    /// A style's entry in the Drainage menu: places chambers of that style as its config says (a run,
    /// single nodes or tanks).
    /// </summary>
    public void StartPlacing(DrainConfig config)
    {
        StartPlacing(config.drainStyle.ToString(), config.placementType, config.drainStyle, config.sewerType);
    }

    /// <summary>
    /// The menu's "Connect Pipe" entry: joins two chambers by a pipe; a click on the empty drawing
    /// places a plain node as either end.
    /// </summary>
    public void StartConnectPipe()
    {
        StartPlacing("Connect Pipe", PlacementType.ConnectPipe, DrainStyle.None, SewerType.None);
    }

    /// <summary>
    /// Sets the drainage tool to the preset (its sewer type the toolbar's unless that is Auto) and
    /// enters edit mode with the run bar and the hotkey legend.
    /// </summary>
    private void StartPlacing(string name, PlacementType type, DrainStyle style, SewerType styleSewer)
    {
        UIServiceHub app = GlobalRefs.App;
        SewerType sewer = CurrentFeatureSewerType != SewerType.Auto ? CurrentFeatureSewerType : styleSewer;
        DrainageTool tool = app.drainageTool;
        tool.activePreset = new RunPreset(name, type, style, sewer, null);
        tool.placementType = type;
        tool.currentDrainStyle = style;
        tool.currentSewerType = sewer;
        app.drainagePreviewHandler?.ResetPreviewState();
        app.interfaceManager.EnterEditMode(name, type == PlacementType.NodeOnly || type == PlacementType.Tank, type == PlacementType.ConnectPipe, true);
    }

    public void ConnectPipeHelpPrompts(bool hasFromNode, bool hoveringNode)
    {
        var prompts = new List<KeyValuePair<Sprite, string>>();
        HelperTextScript help = Help;
        if (help == null) return;

        if (!hasFromNode)
        {
            prompts.Add(new KeyValuePair<Sprite, string>(help.LeftMouseButton, "Select From Node"));
        }
        else
        {
            prompts.Add(new KeyValuePair<Sprite, string>(help.LeftMouseButton, "Select To Node"));
            prompts.Add(new KeyValuePair<Sprite, string>(help.SpaceBar, "Flip Direction"));
        }

        if (hoveringNode)
            prompts.Add(new KeyValuePair<Sprite, string>(help.Shift, "Combine On Node"));

        prompts.Add(new KeyValuePair<Sprite, string>(help.EnterKey, "End Connect Pipe"));
        ShowPlacementPrompts(help, prompts);
    }

    public void DrainageHelpPrompts(bool hasPreviousNode)
    {
        var prompts = new List<KeyValuePair<Sprite, string>>();
        HelperTextScript help = Help;
        if (help == null) return;

        if (!hasPreviousNode)
        {
            prompts.Add(new KeyValuePair<Sprite, string>(help.LeftMouseButton, "Place Start Chamber"));
        }
        else
        {
            prompts.Add(new KeyValuePair<Sprite, string>(help.LeftMouseButton, "Place Next Chamber"));
            prompts.Add(new KeyValuePair<Sprite, string>(help.SpaceBar, "Flip Direction"));
        }

        prompts.Add(new KeyValuePair<Sprite, string>(help.Shift, "Combine Mode"));
        prompts.Add(new KeyValuePair<Sprite, string>(help.EnterKey, "End Run"));
        ShowPlacementPrompts(help, prompts);
    }

    public void NodeOnlyHelpPrompts()
    {
        HelperTextScript help = Help;
        if (help == null) return;

        ShowPlacementPrompts(help, new List<KeyValuePair<Sprite, string>>
        {
            new KeyValuePair<Sprite, string>(help.LeftMouseButton, "Place Node"),
            new KeyValuePair<Sprite, string>(help.EnterKey, "Finish Placing"),
        });
    }

    /// <summary>
    /// The prompts for a chamber hovered in select mode. They respect the help bar's lock.
    /// </summary>
    public void SetChamberPrompts(ChamberProperties chamber, bool showChamberProperties)
    {
        HelperTextScript help = Help;
        if (help == null || chamber == null) return;

        help.ClearHelpTexts();

        if (chamber.isSelected)
        {
            help.AddHelpText(new KeyValuePair<Sprite, string>(help.DeleteKey, "Delete"));
            return;
        }

        help.AddHelpText(new KeyValuePair<Sprite, string>(help.LeftMouseButton, "Select / Move"));

        if (showChamberProperties)
            help.AddHelpText(new KeyValuePair<Sprite, string>(help.RightMouseButton, "Properties"));
    }

    private static void ShowPlacementPrompts(HelperTextScript help, List<KeyValuePair<Sprite, string>> prompts)
    {
        help.active = true;
        help.ClearHelpTexts();
        help.AddHelpText(prompts.ToArray());
        help.active = false;
    }
}
