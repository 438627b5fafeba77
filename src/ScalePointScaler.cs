/*
 * Resizes a UI rect by dragging one of eight handles (four corners, four edges) while the opposite
 * corner or edge stays fixed in place. A handle's On…Drag method works only in the selection
 * manager's drag mode. It sets one exclusive flag, and pointDrag snapshots the start mouse
 * position, the start size and the undo state. Update then calls ScaleOBJ every frame with the
 * anchor opposite that handle. ScaleOBJ moves the pivot to that anchor, turns mouse travel into
 * local size units and writes sizeDelta, clamped to a minimum. StopDrag clears the flags, puts the
 * pivot back at the centre without moving the rect, and records undo entries.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;




public class ScalePointScaler : MonoBehaviour
{
    /// <summary>
    /// The RectTransform being resized. Its pivot moves during a drag, and StopDrag resets it to
    /// the centre.
    /// </summary>
    private RectTransform rect;
    private GridManager grid;

    private CursorManager cursorManager;
    private DimensionTool dimensiontool;
    private Toolbar tb;

    private RotationScript rotationscript;
    private PanScript panscript;
    private InterfaceManager interfaceManager;
    private TextBoxScript textboxscript;
    private ShapeScript shapeScript;
    private RoadScript roadscript;
    private SelectionManager selectionmanager;
    private ShapeEditorScript shapeeditor;
    private ChamberProperties chamber;

    [Header("Scaling Points")]

    public Transform TopleftPoint;
    public Transform TopRightPoint;
    public Transform BottomRightPoint;
    public Transform BottomLeftPoint;

    [Header("Position Point")]

    public Transform CenterPoint;
    /// <summary>
    /// True from the first ScaleOBJ frame until StopDrag. ExitHover reads it so that leaving a
    /// handle mid-drag keeps the scale cursor and the pan script's interacting object.
    /// </summary>
    public bool isScaling = false;

    public bool isHoveringOverPoint;

    /// <summary>
    /// Size when the drag started. StopDrag compares the final size against it to decide whether a
    /// resize happened and an undo entry is needed.
    /// </summary>
    private Vector2 prevSize;

    /// <summary>
    /// Mouse world position captured at drag start. Each frame's size change is measured from here
    /// rather than from the previous frame.
    /// </summary>
    private Vector3 dragStartWorld;
    /// <summary>
    /// Width and height at drag start. Each new size is this value plus the total local mouse
    /// travel.
    /// </summary>
    private float lastrectx;
    private float lastrecty;
    /// <summary>
    /// Lower bound for either side of sizeDelta. ScaleOBJ reassigns it on every call: 7.2 for
    /// objects tagged Shape, 3.6 otherwise.
    /// </summary>
    private float minScale = 3.6f * 2;

    /// <summary>
    /// Set once the text box has been switched to auto-sized text, so the switch runs once per
    /// drag. StopDrag clears it.
    /// </summary>
    private bool textBoxAutoSizing;

    /// <summary>
    /// One flag per handle. Each On…Drag method sets its own flag and clears the other seven, so
    /// Update scales for at most one handle.
    /// </summary>
    private bool TopLeftDragging;
    private bool TopDragging;
    private bool TopRightDragging;
    private bool RightDragging;
    private bool BottomRightDragging;
    private bool BottomDragging;
    private bool BottomLeftDragging;
    private bool LeftDragging;

    /// <summary>
    /// Cursor angle in degrees: the object's rotation plus the hovered handle's offset, set by
    /// Hover. ScaleOBJ reuses it to draw the scale cursor while dragging.
    /// </summary>
    private float currentangle = 0;



    /// <summary>
    /// Scene-wide managers are found by search, and the others are sibling components on this
    /// object. The siblings shapeScript, textboxscript, roadscript and chamber may be null, and
    /// which of them are present decides the undo snapshots and records made around a drag.
    /// </summary>
    public void Start()
    {
        tb = FindFirstObjectByType<Toolbar>();
        cursorManager = FindFirstObjectByType<CursorManager>();
        rect = GetComponent<RectTransform>();
        grid = FindFirstObjectByType<GridManager>();
        dimensiontool = FindFirstObjectByType<DimensionTool>();
        rotationscript = GetComponent<RotationScript>();
        panscript = FindFirstObjectByType<PanScript>();
        selectionmanager = FindFirstObjectByType<SelectionManager>();
        shapeeditor = FindFirstObjectByType<ShapeEditorScript>();
        textboxscript = GetComponent<TextBoxScript>();
        shapeScript = GetComponent<ShapeScript>();
        roadscript = GetComponent<RoadScript>();
        chamber = GetComponent<ChamberProperties>();
        interfaceManager = FindFirstObjectByType<InterfaceManager>();
    }



    /// <summary>
    /// Each dragged handle passes the normalised position of the opposite corner or edge as the
    /// anchor. For example, the top-left handle uses (1, 0), the bottom-right corner, so that
    /// corner stays put. Edge handles use 0.5 on the axis they do not resize.
    /// </summary>
    public void Update()
    {
        if (TopLeftDragging)
        {
            ScaleOBJ(1, 0, true);
        }

        if (TopDragging)
        {
            ScaleOBJ(0.5f, 0, false);
        }

        if (TopRightDragging)
        {
            ScaleOBJ(0, 0, true);
        }

        if (RightDragging)
        {
            ScaleOBJ(0, 0.5f, false);
        }

        if (BottomRightDragging)
        {
            ScaleOBJ(0, 1, true);
        }

        if (BottomDragging)
        {
            ScaleOBJ(0.5f, 1, false);
        }

        if (BottomLeftDragging)
        {
            ScaleOBJ(1, 1, true);
        }

        if (LeftDragging)
        {
            ScaleOBJ(1, 0.5f, false);
        }



    }



    /// <summary>
    /// Runs every frame while a handle is held. anchorX and anchorY give the pivot that stays
    /// fixed, and iscorner chooses whether both axes change or just one.
    /// </summary>
    private void ScaleOBJ(float anchorX, float anchorY, bool iscorner)
    {
        if (chamber != null && chamber.ChamberScaleMode == DrainPlan.ScaleMode.Fixed)
            return;   // a fixed-size chamber is not resized, as the transform box refuses it

        if (gameObject.tag == "Shape")
        {
            minScale = 3.6f * 2;
        }
        else
        {
            minScale = 3.6f;
        }





        //Shows cursor when scaling
        if (cursorManager != null && cursorManager.currentMode == CursorManager.Mode.None && !dimensiontool.isDimensionTool)
        {
            cursorManager.ScaleCursor(currentangle);
        }

        //Sets the textboxes to world space units rather than scaling the text when scaling the box
        if (gameObject.tag == "TextBox" && !textBoxAutoSizing)
        {
            textboxscript.TextBoxField.textComponent.enableAutoSizing = true;
            textboxscript.TextBoxField.textComponent.enableWordWrapping = false;
            textBoxAutoSizing = true;
        }

        // Marks the drag active. Then the pivot moves to the anchor and the position shifts by the
        // same world amount, so the rect stays visually still. For example, moving the pivot from
        // (0.5, 0.5) to (1, 0) on a 10 by 4 rect at scale 1 gives an offset of (5, -2). After the
        // first frame the pivot already equals the anchor, so the offset is zero.
        isScaling = true;

        //Changes the corner of the scaling object based on the points calls
        Vector2 pivotOffset = new Vector2(anchorX - rect.pivot.x, anchorY - rect.pivot.y);

        // Calculate the offset to maintain visual position
        Vector3 offset = new Vector3(
            pivotOffset.x * rect.rect.width * transform.lossyScale.x,
            pivotOffset.y * rect.rect.height * transform.lossyScale.y,
            0f
        );

        // Set new pivot
        rect.pivot = new Vector2(anchorX, anchorY);

        // Apply rotation to offset
        offset = Quaternion.Euler(0, 0, transform.eulerAngles.z) * offset;

        // Adjust position to compensate pivot shift
        transform.position += offset;


        // Total travel since the drag began, in world units, so each resize is computed against
        // the start size and does not build up frame by frame.
        Vector3 localDelta = (grid.GetMouseWorldPos(false, true)) - dragStartWorld;


        // Dividing by the world (lossy) scale turns world travel into sizeDelta units. A zero scale
        // axis would divide by zero.
        localDelta.x /= transform.lossyScale.x;
        localDelta.y /= transform.lossyScale.y;

        // Rotating by the negative z angle puts the travel into the rect's own axes, so dragging
        // along a rotated edge changes that edge's length.
        localDelta = Quaternion.Euler(0, 0, -transform.eulerAngles.z) * localDelta;






        // With the pivot at (0, 0), a positive local delta grows the rect right and up. The other
        // corners flip the axes that grow toward negative: (1, 1) flips both, (0, 1) flips y and
        // (1, 0) flips x. For example, dragging the bottom-left handle 2 units left gives x = -2,
        // which flips to +2 and widens the rect by 2. A diameter-only chamber skips the edge
        // branch, so its edge handles move the pivot but leave the size unchanged.
        if (iscorner)
        {
            //Allows other corners to also scale the object based on the points called.
            if (anchorX == 1 && anchorY == 1)
            {
                localDelta.x *= -1;
                localDelta.y *= -1;
            }

            else if (anchorX == 0 && anchorY == 1)
            {
                localDelta.y *= -1;
            }

            else if (anchorX == 1 && anchorY == 0)
            {
                localDelta.x *= -1;
            }
        }
        else if (chamber == null || chamber.ChamberScaleMode != DrainPlan.ScaleMode.DiameterOnly)   // equal sides: no edge drags, as the transform box
        {
            //Allows other points to also scale the object based on the points called.
            if (anchorX == 0.5f)
            {
                // Top or bottom edge: only the height changes. The bottom handle (anchor y 1)
                // flips y so that dragging down grows the rect. For example, a start height of 10
                // and a drag 3 down gives -3, which flips to 3, for a new height of 13.
                if (anchorY == 1)
                {
                    localDelta.y *= -1;
                }
                // Clamped to minScale. With a start height of 10, a travel of -8 and minScale 3.6,
                // the height stops at 3.6 instead of reaching 2.
                float newY = Mathf.Max(localDelta.y + lastrecty, minScale);
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, newY);
            }

            // Left or right edge, whose anchors have y 0.5: only the width changes. The left
            // handle (anchor x 1) flips x so that dragging left grows the rect.
            if (anchorX == 0 || anchorX == 1)
            {
                if (anchorX == 1)
                {
                    localDelta.x *= -1;
                }
                float newX = Mathf.Max(localDelta.x + lastrectx, minScale);
                rect.sizeDelta = new Vector2(newX, rect.sizeDelta.y);
            }
        }


        // Corner handles set both sides at once, each being the start size plus travel, clamped to
        // minScale.
        if (iscorner)
        {
            float newX = Mathf.Max(localDelta.x + lastrectx, minScale);
            float newY = Mathf.Max(localDelta.y + lastrecty, minScale);
            // For chamber-tagged objects the ratio comes from the start size, so 20 by 10 gives 2
            // and the proportions hold for the whole drag. The following side is clamped again
            // after the division or multiplication.
            if (gameObject.CompareTag("Chamber"))
            {
                // Preserve chamber aspect ratio during resize interaction (equal sides when diameter-only).
                float ratio = chamber.ChamberScaleMode == DrainPlan.ScaleMode.DiameterOnly ? 1f : lastrectx / lastrecty;
                // The axis the mouse moved furthest along drives the size, and the other axis
                // follows the ratio. For example, with ratio 2 and a width of 20, the result is 20
                // by 10; with a height of 10, the same.
                if (Mathf.Abs(localDelta.x) > Mathf.Abs(localDelta.y))
                    newY = Mathf.Max(newX / ratio, minScale);
                else
                    newX = Mathf.Max(newY * ratio, minScale);
            }
            rect.sizeDelta = new Vector2(newX, newY);
        }





    }







    /// <summary>
    /// Starts a top-left corner drag and does nothing unless the selection manager is in drag mode.
    /// The other seven On…Drag methods follow the same pattern for their own handle.
    /// </summary>
    public void OnTopLeftDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }

        TopLeftDragging = true;
        TopDragging = false;
        TopRightDragging = false;
        RightDragging = false;
        BottomRightDragging = false;
        BottomDragging = false;
        BottomLeftDragging = false;
        LeftDragging = false;

        pointDrag();

    }

    public void OnTopDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }
        TopLeftDragging = false;
        TopDragging = true;
        TopRightDragging = false;
        RightDragging = false;
        BottomRightDragging = false;
        BottomDragging = false;
        BottomLeftDragging = false;
        LeftDragging = false;
        pointDrag();
    }

    public void OnTopRightDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }
        TopLeftDragging = false;
        TopDragging = false;
        TopRightDragging = true;
        RightDragging = false;
        BottomRightDragging = false;
        BottomDragging = false;
        BottomLeftDragging = false;
        LeftDragging = false;
        pointDrag();
    }

    public void OnRightDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }
        TopLeftDragging = false;
        TopDragging = false;
        TopRightDragging = false;
        RightDragging = true;
        BottomRightDragging = false;
        BottomDragging = false;
        BottomLeftDragging = false;
        LeftDragging = false;
        pointDrag();
    }

    public void OnBottomRightDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }
        TopLeftDragging = false;
        TopDragging = false;
        TopRightDragging = false;
        RightDragging = false;
        BottomRightDragging = true;
        BottomDragging = false;
        BottomLeftDragging = false;
        LeftDragging = false;
        pointDrag();
    }

    public void OnBottomDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }
        TopLeftDragging = false;
        TopDragging = false;
        TopRightDragging = false;
        RightDragging = false;
        BottomRightDragging = false;
        BottomDragging = true;
        BottomLeftDragging = false;
        LeftDragging = false;
        pointDrag();
    }

    public void OnBottomLeftDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }
        TopLeftDragging = false;
        TopDragging = false;
        TopRightDragging = false;
        RightDragging = false;
        BottomRightDragging = false;
        BottomDragging = false;
        BottomLeftDragging = true;
        LeftDragging = false;
        pointDrag();
    }

    public void OnLeftDrag()
    {
        if (selectionmanager.currentMode != SelectionManager.Mode.drag)
        {
            return;
        }
        TopLeftDragging = false;
        TopDragging = false;
        TopRightDragging = false;
        RightDragging = false;
        BottomRightDragging = false;
        BottomDragging = false;
        BottomLeftDragging = false;
        LeftDragging = true;
        pointDrag();
    }



    //Called when a scaling point starts dragging to store the object's initial state
    private void pointDrag()
    {
        // Claiming panscript.InteractingObj marks this object as the one being handled for the
        // whole drag. StopDrag and ExitHover release it only if it still points here.
        dragStartWorld = grid.GetMouseWorldPos(false, true);
        lastrectx = rect.sizeDelta.x;
        lastrecty = rect.sizeDelta.y;
        panscript.InteractingObj = gameObject;
        prevSize = gameObject.GetComponent<RectTransform>().sizeDelta;

        // Previous-state snapshots are taken before any size change, so that StopDrag's undo
        // records can pair them with the resized state. Shapes and roads also hide the shape
        // editor.
        if (shapeScript != null)
        {
            shapeeditor?.HideShapeEditor();
            shapeScript.prevShapeData = shapeScript.SaveShapeData();
        }
        if (textboxscript != null)
        {
            textboxscript.prevStateData = textboxscript.saveTextBoxData();
        }
        if (roadscript != null)
        {
            shapeeditor?.HideShapeEditor();
            roadscript.prevRoadState = roadscript.saveRoadData();
        }
        if (chamber != null)
        {
            interfaceManager.ExitMenu(false);   // the panel shows the size again when reopened
            chamber.prevRunAwareEdit = chamber.CaptureRunAwareEditState();
        }

        if (rotationscript != null)
        {
            rotationscript.DisableRotate();
        }



    }

    //Stops scaling when the drag is released
    public void StopDrag()
    {
        // Clearing every handle flag first means Update stops calling ScaleOBJ from the next
        // frame.
        TopLeftDragging = false;
        TopDragging = false;
        TopRightDragging = false;
        RightDragging = false;
        BottomRightDragging = false;
        BottomDragging = false;
        BottomLeftDragging = false;
        LeftDragging = false;
        dragStartWorld = grid.GetMouseWorldPos(false, true);
        isScaling = false;


        cursorManager.Default();

        // Must run before the pivot is reset, because it reads the current pivot. It moves the
        // position so that switching back to a centred pivot leaves the rect where it is on
        // screen.
        AdjustForPivotChange(rect.pivot.x, rect.pivot.y);


        rect.pivot = new Vector2(0.5f, 0.5f);

        if (textboxscript != null)
        {
            //Sets the font size back to world space units after scaling
            textboxscript.TextBoxField.textComponent.enableAutoSizing = false;
            textboxscript.SetTextFontsize();
            textboxscript.UpdateSize();
            textboxscript.SendToEditor();
            textBoxAutoSizing = false;

            // Text boxes, shapes and chambers get an undo entry only when the size actually
            // changed.
            if (prevSize != transform.GetComponent<RectTransform>().sizeDelta)
            {
                //Update undo stack
                textboxscript.RecordEditAction("[TextBox] Resize");
            }
        }
        if (shapeScript != null && prevSize != transform.GetComponent<RectTransform>().sizeDelta)
        {
            //Update undo stack
            shapeScript.RecordShapeEditAction("[Shape] Resize");
        }
        if (roadscript != null)
        {
            //Update undo stack
            roadscript.recordRoadEditAction("[Road] Resize");
        }
        if (chamber != null && prevSize != rect.sizeDelta)
        {
            // The chamber reads its size back from the rect, as after a transform-box resize.
            chamber.SyncChamberSizeFromRect();
            chamber.RecordRunAwareEdit("[Chamber] Resize");
        }

        // Releases the pan script's interacting object only if this drag still holds it.
        if (panscript.InteractingObj == gameObject)
        {
            panscript.InteractingObj = null;
        }



    }

    /// <summary>
    /// Takes the handle's angle offset in degrees, and the cursor angle adds the object's own z
    /// rotation. For example, an object rotated 30 with a handle at 45 shows a cursor at 75. Does
    /// nothing while the dimension tool is active.
    /// </summary>
    public void Hover(int angle)
    {
        if (dimensiontool.isDimensionTool)
        {
            return;
        }
        //Shows cursor when hovering point
        panscript.InteractingObj = gameObject;
        currentangle = angle;
        isHoveringOverPoint = true;
        if (!dimensiontool.isDimensionTool)
        {
            currentangle = gameObject.transform.rotation.eulerAngles.z;
            currentangle += angle;
            cursorManager.ScaleCursor(currentangle);
        }



    }

    /// <summary>
    /// While a drag is still running, leaving the handle keeps both the scale cursor and the
    /// interacting object.
    /// </summary>
    public void ExitHover()
    {
        //Shows default cursor when no hovering
        if (!isScaling && !dimensiontool.isDimensionTool)
        {
            cursorManager.Default();
        }


        if (!isScaling)
        {
            if (panscript.InteractingObj == gameObject)
            {
                panscript.InteractingObj = null;
            }
            isHoveringOverPoint = false;
        }
    }

    /// <summary>
    /// Undoes the pivot shift from ScaleOBJ by moving the position the world distance from the
    /// given pivot to the centre. For pivot (1, 0) on a 10 by 4 rect at scale 1, the offset is (-5,
    /// 2).
    /// </summary>
    private void AdjustForPivotChange(float anchorX, float anchorY)
    {
        // Calculate the offset that the pivot change would introduce
        Vector2 pivotOffset = new Vector2(0.5f, 0.5f) - new Vector2(anchorX, anchorY);
        Vector3 offset = new Vector3(
            pivotOffset.x * rect.rect.width * transform.lossyScale.x,
            pivotOffset.y * rect.rect.height * transform.lossyScale.y,
            0
        );

        // Account for rotation when re-adjusting position to keep corners fixed
        offset = Quaternion.Euler(0, 0, transform.eulerAngles.z) * offset;

        // Adjust the object's world position to counteract the pivot change
        transform.position += offset;
    }


}
