using System;
using System.Collections.Generic;
using DrainPlan;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The drawing canvas's input surface (an invisible raycast target behind the drawing's elements).
/// It tracks whether the pointer is over it, shows the canvas's own prompts for the active tool, and
/// raises OnPenCanvasLeftClickEvent when the left button goes down on it (selected chambers and
/// labels deselect on it).
/// </summary>
public class PenCanvas : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
{
    public event Action OnPenCanvasLeftClickEvent;

    public bool ishovering;

    public void OnPointerEnter(PointerEventData eventData)
    {
        ishovering = true;
        SetHelpTexts();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        ishovering = false;

        UIServiceHub app = GetApp();
        if (app != null && app.helpText != null)
            app.helpText.ClearHelpTexts();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        OnPenCanvasLeftClickEvent?.Invoke();
    }

    /// <summary>
    /// The prompts for the pointer over the empty canvas: the drainage tool's prompts while it
    /// places, otherwise the deselect prompt while something is selected.
    /// </summary>
    public void SetHelpTexts()
    {
        UIServiceHub app = GetApp();
        if (app == null || app.helpText == null) return;

        DrainageTool tool = app.drainageTool;
        if (tool != null && tool.placementType != PlacementType.None && app.drainToolbar != null)
        {
            if (tool.placementType == PlacementType.ConnectPipe)
                app.drainToolbar.ConnectPipeHelpPrompts(tool.connectFrom != null, false);
            else if (tool.placementType == PlacementType.NodeOnly)
                app.drainToolbar.NodeOnlyHelpPrompts();
            else
                app.drainToolbar.DrainageHelpPrompts(tool.previousNode != null);
            return;
        }

        HelperTextScript help = app.helpText;
        help.ClearHelpTexts();

        if (app.objectSelectManager != null && app.objectSelectManager.Selected != null)
        {
            help.AddHelpText(new KeyValuePair<Sprite, string>(help.LeftMouseButton, "Deselect"));
        }
    }

    private static UIServiceHub GetApp()
    {
        return GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
    }
}
