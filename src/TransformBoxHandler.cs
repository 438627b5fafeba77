/*
 * Drives an on-canvas transform box: eight scale pads and up to five rotation pads around a UI
 * RectTransform, wired in Awake to EventTrigger callbacks that resize or rotate the target while
 * the pointer drags. A scale drag runs StartScale, ScaleUpdate and EndScale in that order: the
 * pivot moves to the side opposite the grabbed pad, each drag event recomputes the size from the
 * mouse delta since the press, and release returns the pivot to the centre. A rotate drag runs
 * BeginRotate, DragRotate and EndRotate, snapping the angle to 5° or 1° steps. Type-specific
 * components found on or above targetRect are snapshotted at the start and asked to record undo
 * entries at the end. Every frame the pads are resized to follow the canvas zoom.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;




public class TransformBoxHandler : MonoBehaviour
{
    /// <summary>
    /// Selects which per-type branches run during scale and rotate; Generic has no branch of its
    /// own and takes the defaults, such as minSize as the lower clamp.
    /// </summary>
    public enum ObjectType
    {
        Generic,
        Chamber,
        TextBox,
        Shape,
        Road,
        Aco,
        InsertedImage
    }

    /// <summary>
    /// GridSnapped rounds the mouse delta to grid fractions when grid snapping is on; LegacyFree
    /// uses the delta as read. InsertedImage objects always take the LegacyFree path with the raw
    /// mouse flag, whatever this field is set to.
    /// </summary>
    public enum UpdateScaleMode
    {
        GridSnapped,
        LegacyFree
    }
    
    [Header("General")]
    public ObjectType objectType;

    [Header("Scaling")]
    public UpdateScaleMode scaleMode = UpdateScaleMode.GridSnapped;

    /// <summary>
    /// Falls back to this object's own RectTransform in Awake; every size, pivot and rotation
    /// change in this class is applied to it.
    /// </summary>
    public RectTransform targetRect; /* your content root */
    /// <summary>
    /// When set, MouseAngle measures the cursor angle around this transform instead of targetRect,
    /// and its Image is enabled only between BeginRotate and EndRotate.
    /// </summary>
    public Transform rotationPivot; /* object that rotates */

    [Header("parents")]
    public Transform scalePointsParent;

    [Header("Scale Points")]
    public RectTransform TL, T, TR, R, BR, B, BL, L;

    [Header("Rotation Detectors")]
    public RectTransform rotTL, rotTR, rotBR, rotBL;

    [Header("Optional Rotate Prompt")]
    public RectTransform rotatePrompt;
    public RectTransform rotatePromptHandle;

    [Header("Point Settings")]
    [SerializeField] private float minPointSize = 2.5f;
    [SerializeField] private float maxPointSize = 7.5f;

    [Header("rotation Detector Settings")]
    [SerializeField] private float minRotPadSize = 3.0f;
    [SerializeField] private float maxRotPadSize = 8.0f;

    [Header("Size Limits")]
    [SerializeField] private float minSize = 0.45f;
    [SerializeField] private float maxSize = 5000;

    /// <summary>
    /// Effective lower clamp for the current scale drag; StartScale reassigns it before every drag,
    /// so this initial value is replaced on first use.
    /// </summary>
    float minScale = 5.0f;

    UIServiceHub app;
    CursorManager cursor;
    GridManager grid;
    PanScript pan;
    RectTransform rect;              // our own RectTransform

    public bool scaling;
    public bool rotating;
    Vector3 dragStartWorld;       // world-space mouse pos at press
    /// <summary>
    /// Static buffer for GetWorldCorners, reused by every instance's hover cursor so no array is
    /// allocated for it per event.
    /// </summary>
    private static readonly Vector3[] fourCornersTemp = new Vector3[4];
    float lastW, lastH;           // sizeDelta snapshot
    float startObjAngle;          // rotation snapshot
    float startMouseAngle;        // mouse angle snapshot
    float savedAngle;             // rotation at beginning of drag

    /// <summary>
    /// World pose of the reference text captured at rotation start for chambers and channel points;
    /// DragRotate writes it back on every event so the label does not turn with the object.
    /// </summary>
    Vector3 refSavedPos;
    Quaternion refSavedRot;

    AcoScript aco;
    ChamberProperties chamber;
    TextBoxScript textBox;
    ShapeScript shape;
    RoadScript road;         // robust if targeting RT, not a child
    InsertedImageScript insertedImage;

    float activeAnchorX, activeAnchorY;   // pivot used by the active scale drag
    bool activeIsCorner;
    float activeScaleCursorAngle;
    bool activeScaleCursorActive;
    Vector2 prevSize;                     // sizeDelta at scale start
    Vector2 lastValidImageSize;

    /// <summary>
    /// Scaling is refused while the dimension, canvas-drawing or asset-create tool is active, and
    /// for chambers whose scale mode is Fixed; every other case is allowed.
    /// </summary>
    bool IsScalingAllowed()
    {
        if (app.dimTool.isDimensionTool)
            return false;

        if (app.shapeTool.IsCanvasDrawingTool || app.assetTool.isInCreateMode)
            return false;

        if (objectType == ObjectType.Chamber && chamber != null)
            return chamber.ChamberScaleMode != DrainPlan.ScaleMode.Fixed;

        return true;
    }

    /// <summary>
    /// Returns Free when no chamber was found, so non-chamber objects never enter the DiameterOnly
    /// branches of the grid-snapped update.
    /// </summary>
    DrainPlan.ScaleMode GetChamberScaleMode()
    {
        if (chamber == null)
            return DrainPlan.ScaleMode.Free;
        return chamber.scaleMode;
    }

    /// <summary>
    /// Treats the box as locked unless the hub exists, the selection manager exists and is in drag
    /// mode, and none of the drawing, create or dimension tools is active. Most pointer callbacks
    /// check this before acting.
    /// </summary>
    bool IsInteractionLocked()
    {
        if (app == null)
            return true;

        if (app.selectionManager == null || app.selectionManager.currentMode != SelectionManager.Mode.drag)
            return true;

        if (app.shapeTool != null && app.shapeTool.IsCanvasDrawingTool)
            return true;

        if (app.assetTool != null && app.assetTool.isInCreateMode)
            return true;

        if (app.dimTool != null && app.dimTool.isDimensionTool)
            return true;

        return false;
    }

    /// <summary>
    /// After geometry changes, tells lines attached to the chamber, or to the channel's point, to
    /// refit and updates its reference leader. The chamber branch returns first, so the Aco branch
    /// runs only for Aco objects.
    /// </summary>
    void RefreshChamberTransformGeometry()
    {
        if (objectType == ObjectType.Chamber && chamber != null)
        {
            chamber.NotifyConnectedLineGeometry(false);
            chamber.textProperties?.UpdateReferenceLeader();
            return;
        }

        if (objectType == ObjectType.Aco && aco != null && aco.Point != null)
        {
            aco.Point.NotifyConnectedLineGeometry(false);
            aco.Point.textProperties?.UpdateReferenceLeader();
        }
    }
    
    void Awake()
    {
        rect = GetComponent<RectTransform>();

        app = FindFirstObjectByType<UIServiceHub>();
        cursor = FindFirstObjectByType<CursorManager>();
        grid = FindFirstObjectByType<GridManager>();
        pan = FindFirstObjectByType<PanScript>();

        // Auto-set targetRect if not assigned in the inspector
        if (!targetRect) { targetRect = this.rect; }
        // Each lookup searches targetRect and its parents, so one object can yield several of
        // these components. The chamber and Aco branches elsewhere also test objectType, but the
        // text box, shape, road and image snapshots in StartScale and EndScale act on whatever was
        // found.
        insertedImage = targetRect.GetComponentInParent<InsertedImageScript>();
        aco = this.targetRect.GetComponentInParent<AcoScript>();
        chamber = this.targetRect.GetComponentInParent<ChamberProperties>();
        textBox = targetRect.GetComponentInParent<TextBoxScript>();
        shape   = targetRect.GetComponentInParent<ShapeScript>();
        road    = targetRect.GetComponentInParent<RoadScript>();

        // Scale
        HookScalePad(TL, 1, 0, true, -45); HookScalePad(T, .5f, 0, false, 90); HookScalePad(TR, 0, 0, true, 45);
        HookScalePad(R, 0, .5f, false, 0); HookScalePad(BR, 0, 1, true, -45); HookScalePad(B, .5f, 1, false, 90);
        HookScalePad(BL, 1, 1, true, 45); HookScalePad(L, 1, .5f, false, 0);

        // Rotate
        HookRotatePad(rotTL); HookRotatePad(rotTR); HookRotatePad(rotBR); HookRotatePad(rotBL);
        if (rotatePrompt != null)
        {
            HookRotatePad(rotatePrompt, showCursorOnHover: false);
        }
    }

    private void Update()
    {
        if (!gameObject.activeSelf) return;
        // Runs every frame, so pad sizes track zoom changes without a separate zoom event.
        UpdatePadScaling();
    }

    private void OnEnable()
    {
        // Re-evaluates which handles show each time the box is enabled, so visibility reflects the
        // current tool mode and chamber scale mode.
        CheckScalingAbility();
    }

    /// <summary>
    /// Sizes the pads from the pan zoom: at 200% the scale pads are 2.5 × 2 = 5 and the rotation
    /// pads 3 × 2 = 6; at 400% they clamp to 7.5 and 8. Rotation pads then copy their corner pad's
    /// anchor and position plus an offset, and the optional prompt is stretched away from the box.
    /// </summary>
    void UpdatePadScaling()
    {
        if (pan == null || targetRect == null) return;

        // Get zoom level (normalized so 100% zoom = 1.0f)
        float zoomFactor = pan.CurrentZoom / 100f;

        float calcScalePtSize = Mathf.Clamp(minPointSize * zoomFactor, minPointSize, maxPointSize);
        float calcRotPadSize = Mathf.Clamp(minRotPadSize * zoomFactor, minRotPadSize, maxRotPadSize);   // Minimum size threshold for rotation pads


        Vector2 scalePad = new Vector2(calcScalePtSize, calcScalePtSize);
        Vector2 rotPad = new Vector2(calcRotPadSize, calcRotPadSize);

        ScalePadSize(TL, scalePad); ScalePadSize(T, scalePad); ScalePadSize(TR, scalePad);
        ScalePadSize(R, scalePad); ScalePadSize(BR, scalePad); ScalePadSize(B, scalePad);
        ScalePadSize(BL, scalePad); ScalePadSize(L, scalePad);

        // TL gets an offset of (-1, +1) from its corner pad, TR (+1, +1), BR (+1, -1) and BL (-1,
        // -1); chambers use ten times these values.
        float _multiplier = -1;   // 1 = outward, –1 = inward
        if (objectType == ObjectType.Chamber)
            _multiplier = -10f;

        PositionRotPad(rotTL, TL, rotPad, new Vector2(_multiplier, -_multiplier));
        PositionRotPad(rotTR, TR, rotPad, new Vector2(-_multiplier, -_multiplier));
        PositionRotPad(rotBR, BR, rotPad, new Vector2(-_multiplier, +_multiplier));
        PositionRotPad(rotBL, BL, rotPad, new Vector2(+_multiplier, +_multiplier));

        if (rotatePrompt != null && rotatePromptHandle != null)
        {
            // These defaults apply to chambers and every type other than Aco and TextBox, which
            // use a shorter and smaller prompt.
            float singlePromptOffset = 10f;
            float singlePromptLengthMultiplier = 1.8f;
            float singlePromptSizeMultiplier = 1.2f;
            if (objectType == ObjectType.Aco)
            {
                singlePromptOffset = 2.5f;
                singlePromptLengthMultiplier = 0.85f;
                singlePromptSizeMultiplier = 0.85f;
            }
            if (objectType == ObjectType.TextBox)
            {
                singlePromptOffset = 5.0f;
                singlePromptLengthMultiplier = 1.0f;
                singlePromptSizeMultiplier = 1.0f;
            }
            rotatePrompt.sizeDelta = rotPad * singlePromptSizeMultiplier;
            // Handle length is offset plus rotation pad size times the multiplier, e.g. 10 + 6 ×
            // 1.8 = 20.8 at 200% zoom for the default types.
            float promptExtension = singlePromptOffset + (calcRotPadSize * singlePromptLengthMultiplier);
            Vector2 promptHandleSize = rotatePromptHandle.sizeDelta;
            promptHandleSize.y = promptExtension;
            rotatePromptHandle.sizeDelta = promptHandleSize;
            rotatePromptHandle.anchoredPosition = Vector2.zero;
            rotatePromptHandle.localRotation = Quaternion.identity;

            // Keep the rotate icon upright while the prompt itself extends away from the bounds.
            if (rotatePrompt.childCount > 0)
            {
                // Counter-rotates by the target's world angle: at 30° object rotation the icon
                // gets -30° and stays level.
                Transform promptIconRoot = rotatePrompt.GetChild(0);
                float promptWorldAngle = targetRect.eulerAngles.z;
                promptIconRoot.localRotation = Quaternion.Euler(0f, 0f, -promptWorldAngle);
            }
        }
    }

    void ScalePadSize(RectTransform pad, Vector2 size)
    {
        if (!pad) return;                // 1. inspector-safety
        pad.sizeDelta = size;
    }

    /// <summary>
    /// Copies only the anchors, not the pivot, so the detector sits at its scale pad's anchor point
    /// and is then shifted by the offset in anchored units. Missing pads are skipped.
    /// </summary>
    void PositionRotPad(
        RectTransform rot,  // the rotation detector
        RectTransform anchor,  // its matching scale pad
        Vector2 size,     // desired square size
        Vector2 offset)   // extra offset if any
    {
        if (!rot || !anchor) return;

        rot.sizeDelta = size;

        /* Match the anchors ONLY */
        rot.anchorMin = rot.anchorMax = anchor.anchorMin;

        /* Then position the pad relative to its scale pad by the offset. */
        rot.anchoredPosition = anchor.anchoredPosition + offset;
    }

    // anchorX/Y: 1 = right/top, 0.5 = centre, hoverAngle = cursor angle offset
    void HookScalePad(RectTransform pad, float anchorX, float anchorY, bool isCorner, float hoverAngle)
    {
        if (pad == null) return;   // avoid “expected type” error

        // Clearing happens inside EnsureTrigger, so hooking a pad again replaces its callbacks
        // instead of adding a second set.
        var trig = EnsureTrigger(pad);

        /* ---------- pointer down ---------- */
        AddEntry(trig, EventTriggerType.PointerDown, data =>
        {
            if (IsInteractionLocked()) return;
            // The cursor angle is frozen at press, so the scale cursor keeps this direction for
            // the whole drag even when hover events fire on other pads.
            activeScaleCursorAngle = targetRect.eulerAngles.z + hoverAngle;
            activeScaleCursorActive = true;
            StartScale(anchorX, anchorY, isCorner);
            // StartScale returns early when scaling is disallowed or locked, so the cursor and
            // prompt change only when it actually set scaling.
            if (scaling)
            {
                cursor.ScaleCursor(activeScaleCursorAngle);
                if (app.helpText != null) app.helpText.HighlightPrompt(app.helpText.LeftMouseButton);
            }
        });

        /* ---------- drag ---------- */
        AddEntry(trig, EventTriggerType.Drag, _ =>
        {
            if (!scaling || IsInteractionLocked()) return;


            // Each event recomputes the size from the press point and the sizes saved then, not
            // from the previous event, so missed events do not accumulate error.
            ScaleUpdate();
        });

        /* ---------- pointer up ---------- */
        AddEntry(trig, EventTriggerType.PointerUp, _ =>
        {
            if (!scaling) return;      // ignore stray up without down
            EndScale();
            if (app.helpText != null)
            {
                app.helpText.active = true;
                app.helpText.ClearHelpTexts(true);
            }
        });

        // Clicks go to the overridable hook; in this class only shapes react, by selecting the
        // clicked point.
        AddEntry(trig, EventTriggerType.PointerClick, _ => {
            if (IsInteractionLocked()) return;
            OnScalePointClick(pad);   // virtual hook
        });

        AddEntry(trig, EventTriggerType.PointerEnter, _ => {
            if (IsInteractionLocked()) return;

            // While a scale drag runs, entering any pad only re-asserts the drag's cursor, so
            // crossing other pads does not change its direction or the help text.
            if (scaling)
            {
                if (activeScaleCursorActive)
                    cursor.ScaleCursor(activeScaleCursorAngle);
                return;
            }

            activeScaleCursorAngle = targetRect.eulerAngles.z + hoverAngle;
            activeScaleCursorActive = true;
            cursor.ScaleCursor(activeScaleCursorAngle);
            if (app.helpText != null)
            {
                app.helpText.active = true;
                app.helpText.AddHelpText(new KeyValuePair<Sprite, string>(app.helpText.LeftMouseButton, "Scale"));
                app.helpText.active = false;
            }
            OnScalePointHoverEnter(pad);
        });
        AddEntry(trig,EventTriggerType.PointerExit,  _ => {
            // Leaving a pad mid-drag keeps the scale cursor; the reset below runs only when no
            // drag is active.
            if (scaling)
            {
                if (activeScaleCursorActive)
                    cursor.ScaleCursor(activeScaleCursorAngle);
                return;
            }

            // Cleared so the stored angle is no longer re-applied; the next press or enter sets it
            // afresh.
            activeScaleCursorActive = false;
            if (app.helpText != null)
            {
                app.helpText.active = true;
                app.helpText.ClearHelpTexts(true);
            }
            if (!IsInteractionLocked())
                cursor.Default();
            OnScalePointHoverExit(pad);
        });

    }

    /// <summary>
    /// Hooks hover help, press, drag and release to the rotation methods. With showCursorOnHover
    /// false, hovering shows help text but leaves the cursor alone until DragRotate sets it.
    /// </summary>
    void HookRotatePad(RectTransform pad, bool showCursorOnHover = true)
    {
        if (pad == null)
        {
            return;
        }

        var trig = EnsureTrigger(pad);

        /* hover  (enter →  set a circular cursor, floating text "Rotate")  (exit → clear) */
        AddEntry(trig, EventTriggerType.PointerEnter, _ =>
        {
            // Hover is ignored during a rotation, so the cursor and highlighted prompt set by the
            // drag stay in place.
            if (rotating ||
                IsInteractionLocked()) return;

            if (app.helpText != null)
            {
                app.helpText.active = true;
                app.helpText.AddHelpText(
                    new KeyValuePair<Sprite, string>(app.helpText.LeftMouseButton, "Rotate"),
                    new KeyValuePair<Sprite, string>(app.helpText.Shift, "1° Increments")
                    );
                app.helpText.active = false;
            }
            if (showCursorOnHover)
            {
                UpdateRotateHoverCursor();
            }
        });
        AddEntry(trig, EventTriggerType.PointerExit, _ =>
        {
            if (rotating) return;
            if (app.helpText != null)
            {
                app.helpText.active = true;
                app.helpText.ClearHelpTexts(true);
            }
            if (!IsInteractionLocked() & showCursorOnHover)
                cursor.Default();
        });

        /* grab (mouse-down → begin rotation) */
        AddEntry(trig,EventTriggerType.PointerDown, _ => {
            if (IsInteractionLocked()) return;
            BeginRotate();
            // BeginRotate returns early when locked, so the prompt is highlighted only if rotating
            // became true.
            if (rotating && app.helpText != null)
                app.helpText.HighlightPrompt(app.helpText.LeftMouseButton);
        });

        /* drag (mouse held – rotate around its own pivot) */
        AddEntry(trig,EventTriggerType.Drag, _ => {
            if (!rotating || IsInteractionLocked()) return;
            DragRotate();
        });

        /* release (release button → end rotation) */
        AddEntry(trig, EventTriggerType.PointerUp, _ =>
        {
            if (!rotating) return;
            EndRotate();
            if (app.helpText != null)
            {
                app.helpText.active = true;
                app.helpText.ClearHelpTexts(true);
            }
        });
    }

    /* Guarantees an EventTrigger component and returns it */
    EventTrigger EnsureTrigger(RectTransform pad)
    {
        var trig = pad.GetComponent<EventTrigger>();
        if (!trig) trig = pad.gameObject.AddComponent<EventTrigger>();
        trig.triggers.Clear();      // wipe anything previously added
        return trig;
    }

    void AddEntry(EventTrigger trigger,
              EventTriggerType type,
              System.Action<BaseEventData> act)
    {
        var e = new EventTrigger.Entry { eventID = type };
        e.callback.AddListener(act.Invoke);
        trigger.triggers.Add(e);
    }   
    
    /// <summary>
    /// Returns the cursor's angle in degrees around the rotation pivot, or targetRect without one,
    /// counter-clockwise from +x in the range -180 to 180. The z is copied from the pivot so the
    /// direction lies in the canvas plane; a cursor straight above the pivot gives 90.
    /// </summary>
    float MouseAngle()
    {
        Vector3 mp = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        mp.z = rotationPivot ? rotationPivot.position.z : targetRect.position.z;

        Vector3 dir = mp - (rotationPivot ? rotationPivot.position
                                              : targetRect.position);
        return Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Picks the screen-space corner of targetRect nearest the mouse, maps its index to a fixed
    /// diagonal angle, adds the object's rotation and passes the result less 90° to the cursor.
    /// Example: index 2 on an object rotated 30° gives 45 + 30 - 90 = -15.
    /// </summary>
    private void UpdateRotateHoverCursor()
    {
        targetRect.GetWorldCorners(fourCornersTemp);
        Vector2[] corners = new Vector2[4];

        for (int i = 0; i < 4; i++)
            corners[i] = Camera.main.WorldToScreenPoint(fourCornersTemp[i]);

        Vector2 mouse = Input.mousePosition;
        int closestIndex = 0;
        float minDist = float.MaxValue;

        for (int i = 0; i < 4; i++)
        {
            float d = Vector2.Distance(mouse, corners[i]);
            if (d < minDist) { minDist = d; closestIndex = i; }
        }

        float dirDeg = closestIndex switch
        {
            0 => -135, // TL
            1 => 135, // TR
            2 => 45, // BR
            3 => -45, // BL
            _ => 0
        };
        float angle = dirDeg;
        angle += targetRect.eulerAngles.z;

        cursor.RotateCursor(angle - 90);
    }

    /* ------------------------------------------------------------------ */
    void BeginRotate()
    {
        // Snapshots the start angles DragRotate works from and the per-type previous state used by
        // the record calls in EndRotate, closes menus for chambers, channels and shapes, closes
        // the text editor for text boxes, and hides the scale pads for the drag.
        if (IsInteractionLocked()) return;

        // Set before the snapshots, so hover exit callbacks leave the cursor and help text alone
        // from here on.
        rotating = true;
        savedAngle = targetRect.eulerAngles.z;   // snapshot once
        startObjAngle = savedAngle;
        startMouseAngle = MouseAngle();  // << matches angle space

        if (objectType == ObjectType.Shape && shape != null)
            app.interfaceManager.ExitMenu(false);

        if (objectType == ObjectType.Chamber && chamber != null)
        {
            // The label pose is kept so DragRotate can pin it while the chamber turns; overlays
            // are cleared now and rebuilt in EndRotate.
            Transform refText = chamber.ReferenceText.transform;
            refSavedPos = refText.position;
            refSavedRot = refText.rotation;
            chamber.ClearOverlays();

            if (app != null && app.interfaceManager != null)
                app.interfaceManager.ExitMenu(false);
        }

        if (objectType == ObjectType.Aco && aco != null)
        {
            ChamberProperties pt = aco?.Point;

            if (pt != null)
            {
                Transform refText = pt.ReferenceText.transform;
                refSavedPos = refText.position;
                refSavedRot = refText.rotation;

                pt.ClearOverlays();
            }
            if (app != null && app.interfaceManager != null)
                app.interfaceManager.ExitMenu(false);
        }

        if (objectType == ObjectType.TextBox && textBox != null)
        {
            textBox.prevStateData = textBox.saveTextBoxData();
            app.textEditor.CloseEditor();
        }

        if (insertedImage != null)
        {
            insertedImage.prevImageData = insertedImage.SaveUndoData();
            lastValidImageSize = targetRect.sizeDelta;
        }
        // Shape and road snapshots are taken whenever the component exists, not only for their own
        // object type.
        if (shape) shape.prevShapeData = shape.SaveShapeData();
        if (road) road.prevRoadState = road.saveRoadData();

        // hide scale points while rotating
        scalePointsParent?.gameObject.SetActive(false);
        Image pivotImage = rotationPivot != null ? rotationPivot.GetComponent<Image>() : null;
        if (pivotImage != null) pivotImage.enabled = true;
    }


    void DragRotate()
    {
        if (!rotating) return;

        if (app.dimTool.isDimensionTool)
            return;
        if (app.assetTool.isInCreateMode || app.shapeTool.IsCanvasDrawingTool)
            return;

        // DeltaAngle wraps the difference into -180..180, so crossing the Atan2 seam behind the
        // pivot does not make the object jump by 360°.
        float rawMouse = MouseAngle();

        float deltaMouse = Mathf.DeltaAngle(startMouseAngle, rawMouse);

        // quantise the delta
        bool shift = Input.GetKey(KeyCode.LeftShift);
        float angleStep = shift ? 1f : 5f;          // 1° vs 5°
        // Example: a 37° mouse turn becomes 35° in 5° steps (round(7.4) = 7) or 37° with Left
        // Shift, added to the angle at press, so the result does not drift with the event rate.
        float targetAngle = startObjAngle + Mathf.Round(deltaMouse / angleStep) * angleStep;

        // Apply
        if (objectType == ObjectType.Aco)
        {
            targetRect.rotation = Quaternion.Euler(0f, 0f, targetAngle);
            AcoScript _aco = targetRect.GetComponent<AcoScript>();
            if (_aco != null && _aco.Point != null)
            {
                // The channel's point is reset to world identity after each step and its reference
                // text put back to the pose saved at press, so only the channel body turns.
                _aco.Point.transform.rotation = Quaternion.identity;
                Transform refText = _aco.Point.ReferenceText.transform;
                refText.position = refSavedPos;
                refText.rotation = refSavedRot;
            }
        }
        else
        {
            targetRect.rotation = Quaternion.Euler(0f, 0f, targetAngle);
        }

        // Chamber labels are pinned the same way after the rotation is applied.
        if (objectType == ObjectType.Chamber && chamber)
        {
            Transform refText = chamber.ReferenceText.transform;
            refText.position = refSavedPos;
            refText.rotation = refSavedRot;
        }

        // Attached lines and leaders are refitted on every drag step, not only at release.
        RefreshChamberTransformGeometry();

        // Keep the rotate cursor following the mouse
        cursor.RotateCursor(MouseAngle() - 90);

        // Update the prompt for Shift
        if (Input.GetKeyDown(KeyCode.LeftShift) && app.helpText != null)
            app.helpText.HighlightPrompt(app.helpText.Shift);

        // Update prompt text with angle
        if (app != null && app.prompt != null)
        {
            int angle = Mathf.RoundToInt(-targetAngle); // flip direction to make it positive
            // The negated snapped angle is shown unwrapped, so a press at 350° with no turn
            // displays -350°.
            app.prompt.SendPrompt($"{angle}°", true, true);
        }
    }


    /// <summary>
    /// Finishes a rotation: restores the default cursor, refits attached geometry, drops the
    /// chamber or channel point and rebuilds its overlays, records undo entries, then restores
    /// handle visibility and hides the pivot marker.
    /// </summary>
    void EndRotate()
    {
        if (!rotating) return;
        rotating = false;

        float newAngle = targetRect.eulerAngles.z;   // snapshot once

        cursor.Default();
        RefreshChamberTransformGeometry();

        if (objectType == ObjectType.Chamber && chamber != null)
        {
            chamber.Drop();
            chamber.PopulateOverlays();
        }

        if (objectType == ObjectType.Aco && aco != null && aco.Point != null)
        {
            aco.Point.Drop();
            aco.Point.PopulateOverlays();
        }

        // ----- record action for ChamberProperties -----
        if (Mathf.Abs(newAngle - savedAngle) > 0.01f &&
            chamber != null &&
            ActionManager.Instance != null)
        {
            var payload = new ActionManager.RotatePayload
            {
                objectCode = chamber.code,
                prevRotation = savedAngle,
                newRotation = newAngle
            };
            ActionManager.Instance.AddAction(
                "Rotate Chamber",
                ActionManager.ActionType.Rotate,
                JsonUtility.ToJson(payload),
                "Chamber");
        }
        // ----- end record ----
        
        // ----- record for AcoScript -----
        if (Mathf.Abs(newAngle - savedAngle) > 0.01f &&
            aco != null && aco.Point != null &&
            ActionManager.Instance != null)
        {
            var payload = new ActionManager.RotatePayload
            {
                objectCode = aco.Point.code,
                prevRotation = savedAngle,
                newRotation = newAngle
            };
            ActionManager.Instance.AddAction(
                "Rotate Channel",
                ActionManager.ActionType.Rotate,
                JsonUtility.ToJson(payload),
                "Aco");
        }
        // ----- end record ----

        if (objectType == ObjectType.TextBox && textBox != null)
        {
            textBox.RecordEditAction("[TextBox] Rotate");
        }

        if (objectType == ObjectType.InsertedImage && insertedImage != null)
        {
            insertedImage.RecordImageEditAction("[Image] Rotate");
        }
        if (objectType == ObjectType.Shape && shape != null)
            shape.RecordShapeEditAction("[Shape] Rotate");
        if (objectType == ObjectType.Road && road != null)
            road.recordRoadEditAction("[Road] Rotate");

        CheckScalingAbility();   // re-evaluates visibility based on locking

        // The pivot marker is visible only between BeginRotate and here.
        Image pivotImage = rotationPivot != null ? rotationPivot.GetComponent<Image>() : null;
        if (pivotImage != null) pivotImage.enabled = false;
    }

    // anchorX/anchorY: 1 = right/top,  0.5 = centre,
    void StartScale(float anchorX, float anchorY, bool isCorner)
    {
        // Returns before any state changes when refused, leaving scaling false so the pad's
        // pointer-down handler skips the cursor and prompt.
        if (!IsScalingAllowed() || IsInteractionLocked()) return;
        if (objectType == ObjectType.Chamber && chamber)
        {
            chamber.ClearOverlays();
            chamber.HideRefs();
            if (app != null && app.interfaceManager != null)
                app.interfaceManager.ExitMenu(false);
            // Captured after overlays and refs are hidden; EndScale records a run-aware edit only
            // when the size changed.
            chamber.prevRunAwareEdit = chamber.CaptureRunAwareEditState();
        }

        if (objectType == ObjectType.Aco && aco)
        {
            ChamberProperties _pt = aco?.Point;
            if (_pt != null)
            {
                _pt.ClearOverlays();
                _pt.HideRefs();
            }

            if (app != null && app.interfaceManager != null)
                app.interfaceManager.ExitMenu(false);

            if (_pt != null)
                _pt.prevRunAwareEdit = _pt.CaptureRunAwareEditState();
        }


        

        // Auto-sizing on and wrapping off last only for the drag; EndScale turns auto-sizing off
        // again and recomputes the font size.
        if (textBox)
        {
            textBox.prevStateData = textBox.saveTextBoxData();
            textBox.TextBoxField.textComponent.enableAutoSizing = true;
            textBox.TextBoxField.textComponent.enableWordWrapping = false;
        }
        if (shape) shape.prevShapeData = shape.SaveShapeData();
        if (road) road.prevRoadState = road.saveRoadData();
        if (insertedImage) insertedImage.prevImageData = insertedImage.SaveUndoData();

        app.interfaceManager.ExitMenu(false);
        scaling = true;

        // Lower clamp per type: with the default minSize of 0.45 a shape cannot go below 7.2, a
        // text box below 4 and a road below 5, while chambers, channels, images and generic
        // objects use 0.45.
        switch (objectType)
        {
            case ObjectType.Chamber:
                minScale = minSize;
                break;

            case ObjectType.Shape:
                minScale = Mathf.Max(minSize, 7.2f);
                break;

            case ObjectType.TextBox:
                minScale = Mathf.Max(minSize, 4.0f);
                break;

            case ObjectType.Road:
                minScale = Mathf.Max(minSize, 5.0f);
                break;
            
            default:
                minScale = minSize;
                break;
        }


        activeAnchorX = anchorX;
        activeAnchorY = anchorY;
        activeIsCorner = isCorner;

        /* record world-space mouse point, unsnapped as the grid-snapped update reads it */
        dragStartWorld = grid.GetMouseWorldPos(objectType == ObjectType.InsertedImage || scaleMode == UpdateScaleMode.GridSnapped, true);
        // lastW and lastH are the base each update adds its delta to; prevSize decides at release
        // whether chambers, channels and text boxes record a resize.
        lastW = targetRect.sizeDelta.x;
        lastH = targetRect.sizeDelta.y;
        prevSize = targetRect.sizeDelta;


        /* -------- SHIFT PIVOT & KEEP OBJECT IN PLACE -------- */
        Vector2 offset = new Vector2(anchorX - targetRect.pivot.x,
                                     anchorY - targetRect.pivot.y);

        // Changing the pivot alone would move the drawn rect, so the position is shifted by the
        // pivot change times the world-scaled size, turned by the rotation. Example: pivot 0.5 to
        // 1 on a rect 100 wide at scale 1 moves the position 50 along the object's x-axis and the
        // rect stays put.
        Vector3 shift = new Vector3(
            offset.x * targetRect.rect.width * targetRect.lossyScale.x,
            offset.y * targetRect.rect.height * targetRect.lossyScale.y,
            0f);
        shift = Quaternion.Euler(0, 0,
                  targetRect.eulerAngles.z) * shift;

        targetRect.pivot = new Vector2(anchorX, anchorY);
        targetRect.position += shift;   // compensates for visual jump
                                        /* ---------------------------------------------------- */
        if (pan != null)
        {
            // Claims the pan controller's interacting object for the drag; EndScale releases it
            // only if it still points here.
            pan.InteractingObj = targetRect.gameObject;
        }
    }


    /// <summary>
    /// Dispatches each drag event to the update method for the object and mode, then refits
    /// attached geometry and re-applies the frozen scale cursor.
    /// </summary>
    void ScaleUpdate()
    {
        if (!scaling) return;

        // Images always take the free path with the raw mouse flag, which is also where their
        // aspect-ratio and canvas limits are applied.
        if (objectType == ObjectType.InsertedImage)
            ScaleUpdate_LegacyFree(true);
        else
        {
            switch (scaleMode)
            {
                case UpdateScaleMode.GridSnapped:
                    ScaleUpdate_GridSnapped();
                    break;

                case UpdateScaleMode.LegacyFree:
                    ScaleUpdate_LegacyFree();
                    break;
            }
        }

        RefreshChamberTransformGeometry();

        if (activeScaleCursorActive)
            cursor.ScaleCursor(activeScaleCursorAngle);
    }

    void ScaleUpdate_GridSnapped()
    {
        if (!scaling) return;           // no drag in progress

        // compute raw world-space delta since press
        Vector3 worldDelta = grid.GetMouseWorldPos(true, true) - dragStartWorld;

        // ---- SNAP TO GRID -------------------------------------------------
        if (grid.GridSnap)
        {
            /* snap at half a grid square by default */
            float snapAmount = grid.SquareSize * .5f;
            /* if ctrl down - snap at a quarter grid square */
            if (Input.GetKey(KeyCode.LeftControl)) snapAmount = grid.SquareSize * .25f;
            /* if alt down - snap at a tenth of a grid square */
            if (Input.GetKey(KeyCode.LeftAlt)) snapAmount = grid.SquareSize * .1f;
            /* squares are in drawing units, the delta in world units (the drawing's zoom) */
            snapAmount *= targetRect.lossyScale.x / targetRect.localScale.x;
            /* snap the deltas as needed */
            worldDelta.x = Mathf.Round(worldDelta.x / snapAmount) * (snapAmount);
            // Example: a grid square of 20 gives a snap of 10 (5 with Ctrl, 2 with Alt, and Alt
            // wins when both are held) before the zoom factor; a 13-unit move then becomes 10 and
            // a 16-unit move 20.
            worldDelta.y = Mathf.Round(worldDelta.y / snapAmount) * (snapAmount);

        }
        // convert into UI local space and compensate rotation/scale
        Vector3 localDelta = worldDelta;
        // Dividing by lossyScale turns world units into the rect's own units, and rotating by the
        // negative angle expresses the drag along the object's axes, so a rotated box still grows
        // along its own width and height.
        localDelta.x /= targetRect.lossyScale.x;
        localDelta.y /= targetRect.lossyScale.y;
        localDelta = Quaternion.Euler(0, 0, -targetRect.eulerAngles.z) * localDelta;

        // base sizes taken at drag-start
        float newW = lastW;
        float newH = lastH;

        // ---- MODE SELECTION ---------------------------------------------------
        if (activeIsCorner)
        {
            /* ---------- corners ---------- */
            // mirror signs so the dragged corner tracks the cursor
            if (activeAnchorX == 1 && activeAnchorY == 1) { localDelta.x *= -1; localDelta.y *= -1; }  // BL
            else if (activeAnchorX == 0 && activeAnchorY == 1) { localDelta.y *= -1; }              // BR
            else if (activeAnchorX == 1 && activeAnchorY == 0) { localDelta.x *= -1; }              // TL

            // Signs are flipped so moving away from the pinned corner always grows the box; TR
            // pins (0,0) and needs no flip. Example: dragging TL 20 units left gives localDelta.x
            // = -20, flipped to +20, so width 100 becomes 120.
            newW = lastW + localDelta.x;
            newH = lastH + localDelta.y;

            /* ===== Chamber Diameter-Only mode: equalise diameter ===== */
            if (objectType == ObjectType.Chamber && GetChamberScaleMode() == DrainPlan.ScaleMode.DiameterOnly)
            {


                // use the larger of the two deltas so the perimeter feels responsive
                float dia = (Mathf.Abs(localDelta.x) >= Mathf.Abs(localDelta.y)) ? newW : newH;

                // clamp the single diameter
                dia = Mathf.Clamp(dia, minScale, maxSize);

                // apply equal width & height
                newW = newH = dia;
            }
            else
            {
                newW = Mathf.Clamp(newW, minScale, maxSize);
                newH = Mathf.Clamp(newH, minScale, maxSize);
            }
            // In DiameterOnly mode both sides equal the one picked by the larger delta: a corner
            // drag of (3, -1) on a 10 × 10 chamber gives 13 × 13. Otherwise each side is clamped
            // on its own.
            targetRect.sizeDelta = new Vector2(newW, newH);               // sizeDelta = (newW,newH)
        }
        else
        {
            /* ---------- edges ---------- */
            if (objectType == ObjectType.Chamber && GetChamberScaleMode() == DrainPlan.ScaleMode.DiameterOnly)
                return; // ignore edge drags

            // Edge pads change one side and keep the other at its current value. B pins the top
            // (anchorY 1) and L pins the right (anchorX 1), so their deltas are negated to grow
            // outward.
            if (Mathf.Approximately(activeAnchorX, 0.5f))                      // T & B
            {
                if (Mathf.Approximately(activeAnchorY, 1f))                    // bottom
                    localDelta.y *= -1;
                newH = Mathf.Clamp(lastH + localDelta.y, minScale, maxSize);
                targetRect.sizeDelta = new Vector2(targetRect.sizeDelta.x, newH);  // ⇠ keep width
            }
            else                                                               // R & L
            {
                if (Mathf.Approximately(activeAnchorX, 1f))                    // L
                    localDelta.x *= -1;
                newW = Mathf.Clamp(lastW + localDelta.x, minScale, maxSize);
                targetRect.sizeDelta = new Vector2(newW, targetRect.sizeDelta.y);  // ⇠ keep height
            }
        }
    }

    /// <summary>
    /// Same mapping as the grid-snapped update without rounding, plus the inserted-image rules:
    /// keep the picture's aspect ratio and stop growth at the drawing canvas edge. rawMouse is true
    /// only for images.
    /// </summary>
    void ScaleUpdate_LegacyFree(bool rawMouse = false)
    {
        // compute raw world-space delta since edit-begin
        Vector3 worldDelta = grid.GetMouseWorldPos(rawMouse, true) - dragStartWorld;

        // convert into UI local space and compensate rotation/scale
        worldDelta.x /= targetRect.lossyScale.x;
        worldDelta.y /= targetRect.lossyScale.y;
        Vector3 drag = Quaternion.Euler(0, 0, -targetRect.eulerAngles.z) * worldDelta;

        // base sizes taken when edit began
        float newW = lastW;
        float newH = lastH;

        // ---- MODE SELECTION ---------------------------------------------------
        if (activeIsCorner)
        {
            /* ---------- corners ---------- */
            // Signs so the dragged corner tracks the cursor
            if (activeAnchorX == 1 && activeAnchorY == 1) { drag.x *= -1; drag.y *= -1; }  // BL
            else if (activeAnchorX == 0 && activeAnchorY == 1) { drag.y *= -1; }           // BR
            else if (activeAnchorX == 1 && activeAnchorY == 0) { drag.x *= -1; }           // TL

            newW = lastW + drag.x;
            newH = lastH + drag.y;

            if (ShouldPreserveImageAspect())
            {
                // The axis that changed more relative to its start size drives the other. Example:
                // 200 × 100 dragged by (20, 30) gives 0.1 against 0.3, so height leads; the 0.001
                // floor keeps a zero start size from dividing by zero.
                bool preferWidth = Mathf.Abs(drag.x / Mathf.Max(lastW, 0.001f)) >= Mathf.Abs(drag.y / Mathf.Max(lastH, 0.001f));
                Vector2 constrainedSize = PreserveInsertedImageAspect(newW, newH, preferWidth);
                // Images return here, before the chamber and plain clamp steps below.
                ApplyInsertedImageSizeWithinCanvas(constrainedSize);
                return;
            }

            /* ===== Chamber Diameter-Only mode: equalise diameter ===== */
            if (objectType == ObjectType.Chamber && chamber != null && chamber.ChamberScaleMode == DrainPlan.ScaleMode.DiameterOnly)
            {
                // use the larger of the two deltas so the perimeter feels responsive
                float dia = (Mathf.Abs(drag.x) >= Mathf.Abs(drag.y)) ? newW : newH;

                // clamp the single diameter
                dia = Mathf.Clamp(dia, minScale, maxSize);

                // apply equal width & height
                newH = newW = dia;
            }
            else
            {
                newW = Mathf.Clamp(newW, minScale, maxSize);
                newH = Mathf.Clamp(newH, minScale, maxSize);
            }
            targetRect.sizeDelta = new Vector2(newW, newH); // sizeDelta = (newW,newH)
        }
        else
        {
            /* ---------- edges ---------- */
            if (objectType == ObjectType.Chamber && chamber != null && chamber.ChamberScaleMode == DrainPlan.ScaleMode.DiameterOnly)
                return; // ignore edge drags

            if (Mathf.Approximately(activeAnchorX, 0.5f))   //  T  &  B
            {
                if (Mathf.Approximately(activeAnchorY, 1f))   // bottom edge
                    drag.y *= -1;   // top edge keeps natural sign

                // clamp to mode-specific minScale & global maxSize
                newH = Mathf.Clamp(lastH + drag.y, minScale, maxSize);

                // For images an edge drag still keeps the aspect ratio, so dragging T or B changes
                // both width and height.
                if (ShouldPreserveImageAspect())
                {
                    Vector2 constrainedSize = PreserveInsertedImageAspect(targetRect.sizeDelta.x, newH, preferWidth: false);
                    ApplyInsertedImageSizeWithinCanvas(constrainedSize);
                    return;
                }

                targetRect.sizeDelta = new Vector2(targetRect.sizeDelta.x, newH);   // keep width
            }
            else  // R & L
            {
                if (Mathf.Approximately(activeAnchorX, 1f))  // L
                    drag.x *= -1;
                // clamp to mode-specific minScale & global maxSize
                newW = Mathf.Clamp(lastW + drag.x, minScale, maxSize);

                if (ShouldPreserveImageAspect())
                {
                    Vector2 constrainedSize = PreserveInsertedImageAspect(newW, targetRect.sizeDelta.y, preferWidth: true);
                    ApplyInsertedImageSizeWithinCanvas(constrainedSize);
                    return;
                }

                targetRect.sizeDelta = new Vector2(newW, targetRect.sizeDelta.y);   // keep height
            }
        }
    }

    /// <summary>
    /// Ends a scale drag: returns the pivot to the centre without moving the drawn rect, lets
    /// per-type components sync and record, releases the pan controller, and resets the cursor and
    /// handle visibility.
    /// </summary>
    void EndScale()
    {

        if (!scaling) return;
        scaling = false;

        /* push pivot back to centre and restore visual position */
        AdjustForPivotChange(targetRect.pivot.x, targetRect.pivot.y);
        // AdjustForPivotChange uses the final size: pivot (1, 0.5) on a rect now 120 wide moves
        // the position 60 back along the x-axis before the pivot is reset here.
        targetRect.pivot = new Vector2(0.5f, 0.5f);

        RefreshChamberTransformGeometry();

        if (objectType == ObjectType.Chamber && chamber != null)
        {
            chamber.Drop();


            chamber.SyncChamberSizeFromRect();    // picks up snaps
            chamber.PopulateOverlays();
            // Overlays are built now and again one frame later from a coroutine run on the chamber
            // itself.
            chamber.StartCoroutine(chamber.populateOverlaysAfterFrame());
            // Recorded only if the size differs from the snapshot at press; shapes, roads and
            // images below record without this test.
            if (prevSize != targetRect.sizeDelta)
                chamber.RecordRunAwareEdit("[Chamber] Resize");
        }

        else if (objectType == ObjectType.Aco && aco != null && aco.Point != null)
        {
            ChamberProperties _pt = aco.Point;
            _pt.Drop();


            _pt.SyncChamberSizeFromRect();    // picks up snaps
            _pt.PopulateOverlays();
            _pt.StartCoroutine(_pt.populateOverlaysAfterFrame());
            if (prevSize != targetRect.sizeDelta)
                _pt.RecordRunAwareEdit("[Channel] Resize");


        }

        // Runs for any text box found above targetRect, undoing the auto-size set in StartScale
        // before the font size and layout are recomputed and sent to the editor.
        if (textBox != null)
        {
            textBox.TextBoxField.textComponent.enableAutoSizing = false;
            textBox.SetTextFontsize();
            textBox.UpdateSize();
            textBox.SendToEditor();
            if (prevSize != targetRect.sizeDelta)
                textBox.RecordEditAction("[TextBox] Resize");

        }


        if (shape != null)
        {
            shape.RecordShapeEditAction("[Shape] Resize");
        }
        if (road != null)
        {
            road.recordRoadEditAction("[Road] Resize");
        }
        if (insertedImage != null)
        {
            insertedImage.RecordImageEditAction("[Image] Resize");
        }

        if (pan != null && pan.InteractingObj == targetRect.gameObject)
        {
            pan.InteractingObj = null;
        }
        activeScaleCursorActive = false;
        cursor.Default();
        CheckScalingAbility();
    }

    // ----------------------------------------------------
    protected virtual void OnScalePointClick(RectTransform Point)
    {
        // override in subclasses that need the per-point behaviour
        if (objectType == ObjectType.Shape && shape)
        {
            shape.SelectPoint(Point.gameObject);
        }
    }

    protected virtual void OnScalePointHoverEnter(RectTransform Point)
    {
        // override in subclasses that need the per-point behaviour
        if (objectType == ObjectType.Shape && shape)
        {
            // The shape's point hover is shown only when the hub has a prompt.
            if (app?.prompt != null)
                shape.pointHover(Point.gameObject);
        }
    }

    protected virtual void OnScalePointHoverExit(RectTransform Point)
    {
        // override in subclasses that need the per-point behaviour
        if (objectType == ObjectType.Shape && shape)
        {
            shape.pointHoverExit();
        }
    }
    // ----------------------------------------------------


    void AdjustForPivotChange(float anchorX, float anchorY)
    {
        // Moves the position by the difference between the centre and the given pivot, scaled to
        // world size and rotated, so when the caller then sets the pivot to the centre the rect
        // does not move.
        Vector2 offset = new Vector2(0.5f - anchorX, 0.5f - anchorY);

        // shift so that the object visually stays put
        Vector3 shift = new Vector3(
            offset.x * targetRect.rect.width * targetRect.lossyScale.x,
            offset.y * targetRect.rect.height * targetRect.lossyScale.y,
            0f);

        shift = Quaternion.Euler(0, 0, targetRect.eulerAngles.z) * shift;
        targetRect.position += shift;
    }

    /// <summary>
    /// Shows the pad set only when scaling is allowed and not locked; for DiameterOnly chambers it
    /// then hides the four edge pads and leaves the corners. Called on enable, at the end of each
    /// drag, and public for outside callers.
    /// </summary>
    public void CheckScalingAbility()
    {
        bool _canScale = IsScalingAllowed() && !IsInteractionLocked();

        if (scalePointsParent != null)
            scalePointsParent.gameObject.SetActive(_canScale);

        if (!_canScale)
            return;

        bool _diameterOnlyChamber = objectType == ObjectType.Chamber
            && chamber != null
            && chamber.ChamberScaleMode == DrainPlan.ScaleMode.DiameterOnly;

        SetEdgeHandlesVisible(!_diameterOnlyChamber);
    }

    void SetEdgeHandlesVisible(bool visible)
    {
        if (T) T.gameObject.SetActive(visible);
        if (R) R.gameObject.SetActive(visible);
        if (B) B.gameObject.SetActive(visible);
        if (L) L.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Applies the desired image size if the rect stays inside the drawing canvas; otherwise it
    /// bisects the blend between the size at press and the desired size for the largest fraction
    /// that still fits.
    /// </summary>
    void ApplyInsertedImageSizeWithinCanvas(Vector2 desiredSize)
    {
        if (pan == null || targetRect == null)
        {
            targetRect.sizeDelta = desiredSize;
            return;
        }

        // The size at press is the fallback: when no tested fraction fits, fraction 0 is kept and
        // the image returns to it.
        Vector2 fallbackSize = new Vector2(lastW, lastH);
        targetRect.sizeDelta = desiredSize;

        if (IsTargetInsideDrawingCanvas())
            return;

        float low = 0f;
        float high = 1f;

        // Twelve halvings narrow the fraction to 1/4096, and low always holds the largest tested
        // fraction that fits. Example: if half the growth fits but three quarters does not, the
        // search continues between 0.5 and 0.75.
        for (int i = 0; i < 12; i++)
        {
            float mid = (low + high) * 0.5f;
            targetRect.sizeDelta = Vector2.Lerp(fallbackSize, desiredSize, mid);

            if (IsTargetInsideDrawingCanvas())
                low = mid;
            else
                high = mid;
        }

        targetRect.sizeDelta = Vector2.Lerp(fallbackSize, desiredSize, low);
    }

    /// <summary>
    /// Tests each of the target's four world corners against the axis-aligned bounds of the pan
    /// object's rect with 0.01 slack, so a rotated image is checked by its real corners. A missing
    /// pan, target or canvas rect counts as inside.
    /// </summary>
    bool IsTargetInsideDrawingCanvas()
    {
        if (pan == null || targetRect == null)
            return true;

        RectTransform canvasRect = pan.GetComponent<RectTransform>();
        if (canvasRect == null)
            return true;

        Vector3[] targetCorners = new Vector3[4];
        Vector3[] canvasCorners = new Vector3[4];

        targetRect.GetWorldCorners(targetCorners);
        canvasRect.GetWorldCorners(canvasCorners);

        float minX = Mathf.Min(canvasCorners[0].x, canvasCorners[1].x, canvasCorners[2].x, canvasCorners[3].x);
        float maxX = Mathf.Max(canvasCorners[0].x, canvasCorners[1].x, canvasCorners[2].x, canvasCorners[3].x);
        float minY = Mathf.Min(canvasCorners[0].y, canvasCorners[1].y, canvasCorners[2].y, canvasCorners[3].y);
        float maxY = Mathf.Max(canvasCorners[0].y, canvasCorners[1].y, canvasCorners[2].y, canvasCorners[3].y);

        foreach (Vector3 corner in targetCorners)
        {
            const float epsilon = 0.01f;
            if (corner.x < minX - epsilon || corner.x > maxX + epsilon)
                return false;
            if (corner.y < minY - epsilon || corner.y > maxY + epsilon)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Aspect locking applies only to inserted images with a positive ratio, so a zero ratio falls
    /// back to free scaling.
    /// </summary>
    bool ShouldPreserveImageAspect()
    {
        return objectType == ObjectType.InsertedImage &&
               insertedImage != null &&
               insertedImage.ImageAspectRatio > 0f;
    }

    /// <summary>
    /// Treats the ratio as width divided by height: the preferred side is clamped to
    /// minScale..maxSize and the other derived, then either side over maxSize is cut back with the
    /// ratio kept. Example: ratio 0.5 and width 4000 give height 8000, capped to 5000 with width
    /// 2500.
    /// </summary>
    Vector2 PreserveInsertedImageAspect(float width, float height, bool preferWidth)
    {
        float aspectRatio = insertedImage.ImageAspectRatio;

        if (preferWidth)
        {
            width = Mathf.Clamp(width, minScale, maxSize);
            height = width / aspectRatio;
        }
        else
        {
            height = Mathf.Clamp(height, minScale, maxSize);
            width = height * aspectRatio;
        }

        if (width > maxSize)
        {
            width = maxSize;
            height = width / aspectRatio;
        }

        if (height > maxSize)
        {
            height = maxSize;
            width = height * aspectRatio;
        }

        return new Vector2(width, height);
    }

}
