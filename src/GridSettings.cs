/*
 * Keeps the panel's own copies of the show, snap and guide flags and the resolution. Each change
 * is pushed into the grid manager (and, for resolution, the drawing's grid size) through the
 * service hub, then the buttons are repainted. Grid type is not stored here; it lives on the
 * overlay manager as the string "Dot" or "Square" and is read back each time the buttons are
 * highlighted. Any missing reference is skipped, so the panel's visuals still update when the hub
 * or a manager is absent.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The grid settings panel: show, snap and guide toggles (each toggle's first child is shown when
/// the setting is off, its second when on), the three resolutions (100, 200 or 400 squares from
/// bottom to top) and the square or dot grid.
/// </summary>
public class GridSettings : MonoBehaviour
{
    public enum GridResolution
    {
        Standard,
        Fine,
        UltraFine
    }

    /// <summary>
    /// Cached hub; stays null until the first read of App finds one.
    /// </summary>
    private UIServiceHub app;

    [Header("Settings")]
    public GridResolution currentResolution = GridResolution.Standard;
    public float size = 100f;
    public bool GridStatus = true;
    public bool GridSnap = true;
    public bool GridGuide = true;

    [Header("Toggles")]
    public Button GridShowToggle;
    public Button GridsnapToggle;
    public Button GridGuideToggle;

    [Header("Resolution Buttons")]
    [SerializeField] private Button standardButton;
    [SerializeField] private Button fineButton;
    [SerializeField] private Button ultraFineButton;

    [Header("Grid Type Buttons")]
    [SerializeField] private Button squareGridButton;
    [SerializeField] private Button dotGridButton;

    [Header("Button Colours")]
    [SerializeField] private Color selectedColour = new Color(0.25f, 0.5f, 0.9f, 1f);
    [SerializeField] private Color normalColour = Color.white;

    private UIServiceHub App
    {
        get
        {
            // While nothing is found the lookup runs again on every access, preferring GlobalRefs
            // once it is ready.
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Start()
    {
        if (GridShowToggle != null) GridShowToggle.onClick.AddListener(ToggleGridShow);
        if (GridsnapToggle != null) GridsnapToggle.onClick.AddListener(ToggleGridSnap);
        if (GridGuideToggle != null) GridGuideToggle.onClick.AddListener(ToggleGridGuide);

        if (standardButton != null) standardButton.onClick.AddListener(() => SetResolution(GridResolution.Standard));
        if (fineButton != null) fineButton.onClick.AddListener(() => SetResolution(GridResolution.Fine));
        if (ultraFineButton != null) ultraFineButton.onClick.AddListener(() => SetResolution(GridResolution.UltraFine));

        if (squareGridButton != null) squareGridButton.onClick.AddListener(SetSquareGrid);
        if (dotGridButton != null) dotGridButton.onClick.AddListener(SetDotGrid);

        // Only the visuals are set here; the grid manager keeps its own flag values until the
        // first toggle copies these over.
        SetToggleVisual(GridShowToggle, GridStatus);
        SetToggleVisual(GridsnapToggle, GridSnap);
        SetToggleVisual(GridGuideToggle, GridGuide);
        UpdateGridButtons();
    }

    // ---------------------------------------------------------------- toggles

    void ToggleGridShow()
    {
        // The flag is flipped before anything else, so the grid manager and the toggle visual both
        // receive the new value. LoadSettings then rebuilds squares, dots and visibility.
        GridStatus = !GridStatus;
        if (App != null && App.gridManager != null)
        {
            App.gridManager.GridState = GridStatus;
            App.gridManager.LoadSettings();
        }
        SetToggleVisual(GridShowToggle, GridStatus);
    }

    void ToggleGridSnap()
    {
        GridSnap = !GridSnap;
        if (App != null && App.gridManager != null)
        {
            App.gridManager.GridSnap = GridSnap;
            App.gridManager.LoadSettings();
        }
        SetToggleVisual(GridsnapToggle, GridSnap);
    }

    void ToggleGridGuide()
    {
        GridGuide = !GridGuide;
        if (App != null && App.gridManager != null)
        {
            App.gridManager.GridGuide = GridGuide;
            App.gridManager.LoadSettings();
        }
        SetToggleVisual(GridGuideToggle, GridGuide);
    }

    static void SetToggleVisual(Button toggle, bool on)
    {
        // With fewer than two children the toggle keeps its current look.
        if (toggle == null || toggle.transform.childCount < 2)
            return;

        // Child 0 is the off look and child 1 the on look; for example, on true hides child 0 and
        // shows child 1.
        toggle.transform.GetChild(0).gameObject.SetActive(!on);
        toggle.transform.GetChild(1).gameObject.SetActive(on);
    }

    // ---------------------------------------------------------------- resolution

    static float SizeFor(GridResolution resolution)
    {
        // Any value not listed falls to 100, the same as Standard.
        switch (resolution)
        {
            case GridResolution.Fine: return 200f;
            case GridResolution.UltraFine: return 400f;
            default: return 100f;
        }
    }

    void SetResolution(GridResolution resolution)
    {
        currentResolution = resolution;
        // The size is a square count from bottom to top; for example, Fine on a drawing 1440 tall
        // gives SquareSize 1440 / 200 = 7.2.
        size = SizeFor(resolution);

        if (App != null)
        {
            if (App.drawingManager != null)
                App.drawingManager.GridSize = size;

            if (App.gridManager != null)
            {
                App.gridManager.SquaresY = size;
                // SetGridSquares must run first: it sets SquareSize, which the column count in
                // AddGridPoints divides by. UpdateGrid then applies visibility and colour.
                App.gridManager.SetGridSquares();
                App.gridManager.AddGridPoints();
                App.gridManager.UpdateGrid();
            }
        }

        UpdateGridButtons();
    }

    /// <summary>Highlights the current resolution's button and the current grid type's button.</summary>
    public void UpdateGridButtons()
    {
        SetButtonColour(standardButton, currentResolution == GridResolution.Standard);
        SetButtonColour(fineButton, currentResolution == GridResolution.Fine);
        SetButtonColour(ultraFineButton, currentResolution == GridResolution.UltraFine);

        // The match is exact and case-sensitive; any other string counts as a square grid.
        bool dotGrid = App != null && App.overlayManager != null && App.overlayManager.gridType == "Dot";
        SetButtonColour(squareGridButton, !dotGrid);
        SetButtonColour(dotGridButton, dotGrid);
    }

    void SetButtonColour(Button button, bool selected)
    {
        if (button == null || button.targetGraphic == null)
            return;

        button.targetGraphic.color = selected ? selectedColour : normalColour;
    }

    // ---------------------------------------------------------------- grid type

    public void SetDotGrid()
    {
        SetGridType("Dot");
    }

    public void SetSquareGrid()
    {
        SetGridType("Square");
    }

    /// <summary>
    /// Only UpdateGrid is called because the textures do not depend on the type; it just chooses
    /// which image is shown.
    /// </summary>
    void SetGridType(string gridType)
    {
        if (App != null)
        {
            if (App.overlayManager != null)
                App.overlayManager.gridType = gridType;

            if (App.gridManager != null)
                App.gridManager.UpdateGrid();
        }

        UpdateGridButtons();
    }
}
