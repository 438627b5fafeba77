/*
 * Drives two cursors: the system mouse cursor's visibility, and a UI image (worldCursor with
 * cursorImage) that LateUpdate moves to the mouse, grid-snapped or free. Two layers share
 * currentMode and followMode. SetGridCursor sets up a persistent grid cursor, and ClearGridCursor
 * or Default removes it. ShowVisual and its one-line wrappers show a temporary icon. ShowVisual
 * saves the grid cursor's mode and follow mode; HideVisual restores them and the stored layout
 * when gridCursorActive is set, and otherwise hides the object. ApplyCursorVisibility sets the
 * system cursor from the current mode and a caller flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class CursorManager : MonoBehaviour
{
    [Header("Cursor References")]
    public Image cursorImage;
    public RectTransform worldCursor;

    [Header("Sprites")]
    public Sprite addCursor;
    public Sprite panCursor;
    public Sprite moveCursor;
    public Sprite zoomCursor;
    public Sprite scaleCursor;
    public Sprite rotateCursor;
    public Sprite dimensionCursor;
    public Sprite pointCursor;

    public enum Mode
    {
        None,
        Add,
        Pan,
        Move,
        Zoom,
        Scale,
        Rotate,
        Dimension,
        Point
    }
    public enum FollowMode
    {
        None,
        Snapped,
        Unsnapped
    }

    public Mode currentMode = Mode.None;
    public FollowMode followMode = FollowMode.None;

    /// <summary>
    /// Looked up once in Awake; when it is missing, positions come from Camera.main's
    /// ScreenToWorldPoint of the raw mouse position.
    /// </summary>
    private GridManager grid;
    public bool gridCursorActive = false;
    /// <summary>
    /// Snapshot written by ShowVisual on every call, holding whatever is current at that moment,
    /// and read back by HideVisual only while gridCursorActive is true.
    /// </summary>
    private Mode prevMode;
    private FollowMode prevFollowMode;
    /// <summary>
    /// Grid cursor settings stored by SetGridCursor, so ApplyGridCursorLayout and HideVisual can
    /// re-apply them after a temporary visual has changed the shared worldCursor.
    /// </summary>
    private Vector2 gridCursorSize = new Vector2(100, 100);
    private bool gridAutoScale = true;
    private bool gridShowMouseCursor = true;
    private readonly Vector2 defaultPivot = new Vector2(0.5f, 0.5f);

    void Awake()
    {
        grid = FindFirstObjectByType<GridManager>();

        // Starts hidden, with the system cursor shown, until a mode is set.
        HideWorldCursor();
        SetSystemCursorVisible(true);
    }

    void LateUpdate()
    {
        // Runs in LateUpdate, so the position is taken after every Update of this frame.
        UpdateWorldCursorPosition();
    }

    // ─────────────────────────────────────
    // CORE POSITION LOGIC
    // ─────────────────────────────────────
    void UpdateWorldCursorPosition()
    {
        // Only Snapped and Unsnapped follow the mouse; with None the cursor stays where it was
        // last placed.
        if (followMode != FollowMode.Snapped && followMode != FollowMode.Unsnapped)
            return;

        if (worldCursor == null)
            return;

        Vector3 pos;

        if (grid != null)
        {
            // The first argument is true exactly when followMode is Unsnapped.
            pos = grid.GetMouseWorldPos(
                followMode == FollowMode.Unsnapped,
                true
            );
        }
        else
        {
            pos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        }

        // z is cleared in world space, then again in local space, so the cursor ends at local z 0
        // even when its parent is offset in z.
        pos.z = 0f;
        worldCursor.position = pos;
        Vector3 local = worldCursor.localPosition;
        local.z = 0f;
        worldCursor.localPosition = local;
    }

    // ─────────────────────────────────────
    // GRID CURSOR (one-liners)
    // ─────────────────────────────────────
    public void SetGridCursor(
        Mode mode = Mode.None,
        float size = 100f,
        bool autoScale = true,
        bool showMouseCursor = true,
        FollowMode modeFollow = FollowMode.Snapped
    ){
        // Settings are stored and the grid cursor is marked active before layout. For example,
        // Dimension(true) passes size 140, which gives sizeDelta 140×140 and a bottom-centre
        // pivot.
        followMode = modeFollow;
        gridCursorSize = new Vector2(size, size);
        gridAutoScale = autoScale;
        gridShowMouseCursor = showMouseCursor;
        gridCursorActive = true;
        currentMode = mode;

        // Rotation is cleared because RotateCursor and ScaleCursor leave the shared worldCursor
        // rotated.
        worldCursor.rotation = Quaternion.identity;
        ApplyGridCursorLayout(mode);
        if (!worldCursor.gameObject.activeSelf)
            worldCursor.gameObject.SetActive(true);

        // Snap immediately when switching modes so the object does not lag behind
        // the grid cursor for a frame or two after the tool is selected.
        if (grid != null && modeFollow != FollowMode.None)
        {
            Vector3 pos = grid.GetMouseWorldPos(modeFollow == FollowMode.Unsnapped, true);
            pos.z = 0;
            worldCursor.position = pos;
        }

        // With mode None the grid cursor still follows the mouse, but its object is active with
        // the image turned off.
        if (mode == Mode.None)
        {
            cursorImage.enabled = false;
            cursorImage.sprite = null;
        }
        else
        {
            SetCursorSprite(mode);
            cursorImage.enabled = true;
        }

        // Passing showMouseCursor false hides the system cursor; a mode of Pan, Zoom, Rotate or
        // Scale hides it anyway.
        ApplyCursorVisibility(!showMouseCursor);
    }

    /// <summary>
    /// The grid cursor's own size, pivot and scaling, as SetGridCursor stored them.
    /// </summary>
    void ApplyGridCursorLayout(Mode mode)
    {
        worldCursor.sizeDelta = gridCursorSize;
        if (mode == Mode.Dimension)
        {
            // Dimension pivots at bottom centre, so the icon sits above the snapped point instead
            // of centred on it.
            worldCursor.pivot = new Vector2(0.5f, 0f);
        }
        else
        {
            worldCursor.pivot = defaultPivot;
        }

        var scaler = worldCursor.GetComponent<MouseScaler>();
        if (scaler != null)
        {
            scaler.enabled = gridAutoScale;

            // With auto-scale off, a fixed scale of 0.2 is set; the scaler and the scale are
            // touched only when a MouseScaler component is present.
            if (!gridAutoScale)
                worldCursor.localScale = new Vector3(0.2f, 0.2f, 0.2f);
        }
    }

    public void ClearGridCursor()
    {
        followMode = FollowMode.None;
        gridCursorActive = false;
        currentMode = Mode.None;
        worldCursor.pivot = defaultPivot;
        HideWorldCursor();
        SetSystemCursorVisible(true);
    }

    // ─────────────────────────────────────
    // TEMP VISUAL  (one-liners)
    // ─────────────────────────────────────
    public void ShowVisual(
    Mode mode,
    bool hideMouse = true,
    float size = 100,
    Vector2? pivot = null)
    {
        // The snapshot is taken before anything changes, so HideVisual can return to the grid
        // cursor's mode.
        prevMode = currentMode;
        prevFollowMode = followMode;

        currentMode = mode;

        if (!worldCursor.gameObject.activeSelf)
            worldCursor.gameObject.SetActive(true);

        // Temporary visuals always follow the mouse unsnapped, whatever followMode was before.
        followMode = FollowMode.Unsnapped;

        worldCursor.sizeDelta = new Vector2(size, size);

        var scaler = worldCursor.GetComponent<MouseScaler>();
        // Auto-scaling is turned on for every visual; ApplyGridCursorLayout later restores the
        // grid cursor's own setting.
        if (scaler != null)
            scaler.enabled = true;

        // 🔥 always reset rotation
        worldCursor.rotation = Quaternion.identity;

        // Zoom passes (0.15, 0.85), which puts the pointer near the image's top-left corner; the
        // other callers use the centre.
        worldCursor.pivot = pivot ?? defaultPivot;

        if (grid != null)
        {
            Vector3 pos = grid.GetMouseWorldPos(true, true);
            pos.z = 0;
            worldCursor.position = pos;
        }

        cursorImage.enabled = true;
        SetCursorSprite(mode);

        // Visibility here depends on currentMode alone; AddMode hides the system cursor itself
        // afterwards when asked.
        ApplyCursorVisibility();
    }
    public void HideVisual()
    {
        cursorImage.enabled = false;
        cursorImage.sprite = null;

        // If a grid cursor was active, its mode and follow mode come back; otherwise both fall to
        // None and the object is deactivated below.
        currentMode = gridCursorActive ? prevMode : Mode.None;
        followMode = gridCursorActive ? prevFollowMode : FollowMode.None;

        worldCursor.gameObject.SetActive(gridCursorActive);

        // The grid cursor gets back its own size, pivot and scaling; otherwise the centre pivot.
        if (gridCursorActive)
            ApplyGridCursorLayout(currentMode);
        else
            worldCursor.pivot = defaultPivot;

        // 🔥 IMPORTANT: clean rotation leaking
        worldCursor.rotation = Quaternion.identity;

        if (gridCursorActive && currentMode != Mode.None)
        {
            SetCursorSprite(currentMode);
        }

        // The system cursor stays hidden only for a grid cursor created with showMouseCursor
        // false, or when the restored mode is Pan, Zoom, Rotate or Scale.
        ApplyCursorVisibility(gridCursorActive && !gridShowMouseCursor);
    }

    // ─────────────────────────────────────
    // INTERNAL HELPERS
    // ─────────────────────────────────────
    void SetCursorSprite(Mode mode)
    {
        // None or any unmapped value disables the image and keeps the previous sprite assigned;
        // each mapped mode sets its sprite and enables the image.
        switch (mode)
        {
            case Mode.Add: cursorImage.sprite = addCursor; break;
            case Mode.Pan: cursorImage.sprite = panCursor; break;
            case Mode.Move: cursorImage.sprite = moveCursor; break;
            case Mode.Zoom: cursorImage.sprite = zoomCursor; break;
            case Mode.Scale: cursorImage.sprite = scaleCursor; break;
            case Mode.Rotate: cursorImage.sprite = rotateCursor; break;
            case Mode.Dimension: cursorImage.sprite = dimensionCursor; break;
            case Mode.Point: cursorImage.sprite = pointCursor; break;
            default:
                cursorImage.enabled = false;
                return;
        }

        cursorImage.enabled = true;
    }

    void HideWorldCursor()
    {
        worldCursor.gameObject.SetActive(false);
        cursorImage.enabled = false;
        cursorImage.sprite = null;
    }
    //Methods

    public void Move()
    {
        ShowVisual(Mode.Move, false, 100);
    }
    public void AddMode(bool hideMouse = false)
    {
        ShowVisual(Mode.Add, hideMouse);
        // Runs after ShowVisual, whose visibility call leaves the system cursor visible for Add.
        if (hideMouse)
            SetSystemCursorVisible(false);
    }
    public void Pan()
    {
        ShowVisual(Mode.Pan, true);
    }
    public void Zoom()
    {
        ShowVisual(Mode.Zoom, true, 200, new Vector2(0.15f, 0.85f));
    }

    public void RotateCursor(float angle)
    {
        ShowVisual(Mode.Rotate, true, 70);

        // Set after ShowVisual, which resets rotation to identity; for example, angle 90 gives a
        // quarter turn about z.
        worldCursor.rotation = Quaternion.Euler(0f, 0f, angle);
    }

    public void ScaleCursor(float angle)
    {
        ShowVisual(Mode.Scale, true, 70);

        // Same order as RotateCursor: the size is 70 and the angle is applied after the reset.
        worldCursor.rotation = Quaternion.Euler(0f, 0f, angle);
    }
    public void Dimension(bool showGridCursor)
    {
        // With false nothing changes, and an existing cursor is left as it is.
        if (showGridCursor)
        {
            SetGridCursor(Mode.Dimension, size: 140, modeFollow: FollowMode.Snapped);
        }
    }
    public void Default()
    {
        gridCursorActive = false;
        followMode = FollowMode.None; 
        currentMode = Mode.None;

        // Besides the steps ClearGridCursor takes, this also resets rotation.
        worldCursor.rotation = Quaternion.identity;
        worldCursor.pivot = defaultPivot;

        HideWorldCursor();
        SetSystemCursorVisible(true);
    }
    public void ResetVisualOnly()
    {
        // Clears the image and the rotation but leaves modes, follow state and the object's active
        // state unchanged; an active grid cursor gets its sprite and image back through
        // SetCursorSprite.
        cursorImage.enabled = false;
        cursorImage.sprite = null;

        worldCursor.rotation = Quaternion.Euler(0f,0f,0f);

        if (gridCursorActive)
        {
            SetCursorSprite(currentMode);
        }
    }
    void ApplyCursorVisibility(bool hideMouse = false)
    {
        // The system cursor is hidden for Pan, Zoom, Rotate and Scale, and where the caller asks
        // (hideMouse). Every other mode, None included, leaves it visible.
        bool hide =
            currentMode == Mode.Pan ||
            currentMode == Mode.Zoom ||
            currentMode == Mode.Rotate ||
            currentMode == Mode.Scale;

        SetSystemCursorVisible(!hide && !hideMouse);
    }
    public void RefreshCursorState()
    {
        // Mode None hides everything and shows the system cursor; any other mode reactivates the
        // object and sprite, and then visibility follows the mode.
        if (currentMode == Mode.None)
        {
            HideWorldCursor();
            SetSystemCursorVisible(true);
            return;
        }

        if (ShouldShowWorldCursor())
        {
            if (!worldCursor.gameObject.activeSelf)
                worldCursor.gameObject.SetActive(true);

            cursorImage.enabled = true;
            SetCursorSprite(currentMode);
        }

        ApplyCursorVisibility();
    }

    bool ShouldShowWorldCursor()
    {
        return currentMode != Mode.None;
    }

    // This is the actual system/mouse cursor, not the UI worldCursor image.
    void SetSystemCursorVisible(bool visible)
    {
        // Stops Unity from repeatedly setting the same cursor state every frame.
        if (Cursor.visible != visible)
            Cursor.visible = visible;
    }
}
