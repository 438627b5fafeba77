/*
 * Runs a Unity panel that switches a selected road piece between Default, Tarmac and Brick styles
 * and turns its enclosure on or off. Init finds the RoadToolSelector and RoadTool, hides and
 * resets the shape editor, then calls SetPreviewIcons. SetPreviewIcons reads the style editor's
 * target, picks preview sprites by the road's name, and syncs the buttons, indicators and toggle
 * to the road's current state without changing the road. The SetStyle methods mark one option as
 * selected and, when Set is true, ask RoadTool for a restyled object and retarget to that object's
 * RoadScript. Init has to run before any style change, because it is what assigns roadTool.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RoadStyleEditor : MonoBehaviour
{
    [Header("Preview Icons")]
    public Image defaultIcon;
    public Image tarmacIcon;
    public Image brickIcon;

    [Header("StyleButtons")]
    public Button DefaultBttn;
    public Button TarmacButton;
    public Button BrickButton;

    [Header("Indicators")]
    public GameObject DefaultInd;
    public GameObject TarmacInd;
    public GameObject BrickInd;

    [Header("")]
    public Toggle EncloseToggle;

    [Header("Scripts")]
    public StyleEditor styleEditor;
    public RoadToolSelector roadtoolSelector;
    /// <summary>
    /// Assigned by SetPreviewIcons from styleEditor.target, then replaced after every style change
    /// by the RoadScript on the object that ChangeRoadStyle returns.
    /// </summary>
    public RoadScript targetRoad;
    private RoadTool roadTool;
    private ShapeEditorScript shapeEditor;

    /// <summary>
    /// When no selector is assigned in the inspector, one is searched for in the scene. If none is
    /// found, Init returns before roadTool is set, and any later style change with Set true would
    /// have no tool to call.
    /// </summary>
    public void Init()
    {
        if (roadtoolSelector == null)
        {
            roadtoolSelector = FindFirstObjectByType<RoadToolSelector>();
        }

        if (roadtoolSelector == null)
        {
            Debug.LogError("[RoadStyleEditor] Could not find RoadToolSelector.");
            return;
        }

        roadTool = FindFirstObjectByType<RoadTool>();
        // The shape editor is looked up on the same GameObject as styleEditor, and is null when
        // styleEditor is missing.
        shapeEditor = styleEditor != null ? styleEditor.GetComponent<ShapeEditorScript>() : null;
        SetPreviewIcons();

        if (shapeEditor != null)
        {
            shapeEditor.ShowShapeEditor(false);
            shapeEditor.Tab_Text.text = "Edit Road";
            shapeEditor.ResetUI();
        }
    }

    /// <summary>
    /// Set false only updates the buttons and indicator. SetPreviewIcons uses it to show the
    /// existing style without rebuilding the road.
    /// </summary>
    public void SetStyleDefault(bool Set = true)
    {
        if (targetRoad != null)
        {
            SetOptionSelected(DefaultBttn);
            // The indicator is enabled after SetOptionSelected has cleared all three. Swapping
            // these two steps would hide it again.
            DefaultInd.SetActive(true);

            if (Set)
            {
                GameObject newRoadObject = roadTool.ChangeRoadStyle(targetRoad.gameObject, RoadToolSelector.RoadStyle.Default);
                // Later calls, including ToggleEnclose, act on the returned object rather than the
                // one passed in.
                targetRoad = newRoadObject.GetComponent<RoadScript>();
            }
        }
    }

    public void SetStyleTarmac(bool Set = true)
    {
        if (targetRoad != null)
        {
            SetOptionSelected(TarmacButton);
            TarmacInd.SetActive(true);

            if (Set)
            {
                GameObject newRoadObject = roadTool.ChangeRoadStyle(targetRoad.gameObject, RoadToolSelector.RoadStyle.Tarmac);
                targetRoad = newRoadObject.GetComponent<RoadScript>();
            }
        }
    }

    public void SetStyleBrick(bool Set = true)
    {
        if (targetRoad != null)
        {
            SetOptionSelected(BrickButton);
            BrickInd.SetActive(true);

            if (Set)
            {
                GameObject newRoadObject = roadTool.ChangeRoadStyle(targetRoad.gameObject, RoadToolSelector.RoadStyle.Brick);
                targetRoad = newRoadObject.GetComponent<RoadScript>();
            }
        }
    }

    /// <summary>
    /// Re-enables every button, hides every indicator and then disables only the chosen button, so
    /// the active style can't be picked again. Each caller turns its own indicator back on.
    /// </summary>
    private void SetOptionSelected(Button SelectedButton)
    {
        DefaultBttn.interactable = true;
        TarmacButton.interactable = true;
        BrickButton.interactable = true;

        DefaultInd.SetActive(false);
        TarmacInd.SetActive(false);
        BrickInd.SetActive(false);

        SelectedButton.interactable = false;
    }

    private void SetPreviewIcons()
    {
        if (styleEditor == null)
        {
            Debug.LogError("[RoadStyleEditor] styleEditor is null.");
            return;
        }

        if (styleEditor.target == null)
        {
            Debug.LogError("[RoadStyleEditor] StyleEditor target is null.");
            return;
        }

        targetRoad = styleEditor.target.GetComponent<RoadScript>();

        if (targetRoad == null)
        {
            Debug.LogError("[RoadStyleEditor] Target '" + styleEditor.target.name + "' has no RoadScript.");
            return;
        }

        string targetName = targetRoad.name;
        string roadTypeName = targetName;

        // Strips a two-character style suffix, so "Road_Straight_T" becomes "Road_Straight".
        // "Road_T_Junction" does not end in "_T" and is left as it is.
        if (targetName.EndsWith("_T") || targetName.EndsWith("_B") || targetName.EndsWith("_D"))
        {
            roadTypeName = targetName.Substring(0, targetName.Length - 2);
        }

        switch (roadTypeName)
        {
            case "Road_Straight":
                if (defaultIcon != null)
                {
                    defaultIcon.sprite = roadtoolSelector.straightDefaultIcon;
                }

                if (tarmacIcon != null)
                {
                    tarmacIcon.sprite = roadtoolSelector.straightTarmacIcon;
                }

                if (brickIcon != null)
                {
                    brickIcon.sprite = roadtoolSelector.straightBrickIcon;
                }
                break;

            case "Road_T_Junction":
                if (defaultIcon != null)
                {
                    defaultIcon.sprite = roadtoolSelector.tJunctionDefaultIcon;
                }

                if (tarmacIcon != null)
                {
                    tarmacIcon.sprite = roadtoolSelector.tJunctionTarmacIcon;
                }

                if (brickIcon != null)
                {
                    brickIcon.sprite = roadtoolSelector.tJunctionBrickIcon;
                }
                break;

            case "Road_bend_90":
                if (defaultIcon != null)
                {
                    defaultIcon.sprite = roadtoolSelector.bend90DefaultIcon;
                }

                if (tarmacIcon != null)
                {
                    tarmacIcon.sprite = roadtoolSelector.bend90TarmacIcon;
                }

                if (brickIcon != null)
                {
                    brickIcon.sprite = roadtoolSelector.bend90BrickIcon;
                }
                break;

            case "Road_bend_45":
                if (defaultIcon != null)
                {
                    defaultIcon.sprite = roadtoolSelector.bend45DefaultIcon;
                }

                if (tarmacIcon != null)
                {
                    tarmacIcon.sprite = roadtoolSelector.bend45TarmacIcon;
                }

                if (brickIcon != null)
                {
                    brickIcon.sprite = roadtoolSelector.bend45BrickIcon;
                }
                break;

            case "Cross_Intersection_Road":
                if (defaultIcon != null)
                {
                    defaultIcon.sprite = roadtoolSelector.crossroadDefaultIcon;
                }

                if (tarmacIcon != null)
                {
                    tarmacIcon.sprite = roadtoolSelector.crossroadTarmacIcon;
                }

                if (brickIcon != null)
                {
                    brickIcon.sprite = roadtoolSelector.crossroadBrickIcon;
                }
                break;

            // Names that match no case leave the sprites unchanged, but the buttons and toggle are
            // still synced below.
            default:
                Debug.LogWarning("[RoadStyleEditor] No icon settings found for road type: " + roadTypeName);
                break;
        }

        // If the road's style matches none of the cases below, all three buttons stay enabled and
        // no indicator is changed.
        DefaultBttn.interactable = true;
        TarmacButton.interactable = true;
        BrickButton.interactable = true;

        // Each call passes false, so opening the panel never calls ChangeRoadStyle.
        switch (targetRoad.style)
        {
            case RoadScript.roadStyle.Tarmac:
                SetStyleTarmac(false);
                break;

            case RoadScript.roadStyle.Default:
                SetStyleDefault(false);
                break;

            case RoadScript.roadStyle.Brick:
                SetStyleBrick(false);
                break;
        }

        if (EncloseToggle != null)
        {
            // The road counts as enclosed only when enclosureParent exists and its own GameObject
            // is active.
            bool isEnclosed = targetRoad.enclosureParent != null && targetRoad.enclosureParent.gameObject.activeSelf;
            // Setting the value without notifying keeps this sync from firing the toggle's change
            // listeners.
            EncloseToggle.SetIsOnWithoutNotify(isEnclosed);
        }
    }

    /// <summary>
    /// Passes the toggle's current state straight to SetEnclosed. Nothing happens when there is no
    /// target road.
    /// </summary>
    public void ToggleEnclose()
    {
        if (targetRoad != null)
        {
            if (EncloseToggle.isOn)
            {
                targetRoad.SetEnclosed(true);
            }
            else
            {
                targetRoad.SetEnclosed(false);
            }
        }
    }
}
