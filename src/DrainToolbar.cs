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
