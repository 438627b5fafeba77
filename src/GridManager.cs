using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The drawing's grid: SquaresY squares from bottom to top of the drawing, drawn as square cells or
/// as dots (the overlay manager's grid type), with guide lines every few squares. Gives the mouse
/// position on the drawing, snapped to the grid when snapping is on.
/// </summary>
public class GridManager : MonoBehaviour
{
    private UIServiceHub app;

    [Header("Grid Objects")]
    [SerializeField] private RectTransform gridArea;     // covers the drawing
    [SerializeField] private RawImage gridSquares;
    [SerializeField] private RawImage gridDots;
    public RawImage GridLines;                           // guide lines

    [Header("Look")]
    [SerializeField] private Color gridColor = new Color(0.55f, 0.55f, 0.55f, 1f);
    [SerializeField] private int guideEvery = 10;        // squares between guide lines
    [SerializeField] private int cellPixels = 16;

    [Header("State")]
    public bool GridState = true;    // grid shown
    public bool GridSnap = true;     // positions snap to the grid
    public bool GridGuide = true;    // guide lines shown
    public float SquaresY = 100f;    // squares from bottom to top of the drawing

    public float SquareSize { get; private set; } = 14.4f;

    private Texture2D squareTexture;
    private Texture2D dotTexture;

    private UIServiceHub App
    {
        get
        {
            if (app == null)
                app = GlobalRefs.IsReady ? GlobalRefs.App : FindFirstObjectByType<UIServiceHub>();
            return app;
        }
    }

    void Start()
    {
        LoadSettings();
    }

    /// <summary>
    /// Fits the grid to the drawing, works out the square size from SquaresY and lays the square
    /// cells over it.
    /// </summary>
    public void SetGridSquares()
    {
        if (gridArea == null)
            return;

        if (App != null && App.drawingManager != null && App.drawingManager.Drawing != null)
        {
            gridArea.sizeDelta = App.drawingManager.Drawing.rect.size;
            gridArea.anchoredPosition = Vector2.zero;
        }

        float rows = Rows();
        SquareSize = gridArea.rect.height / rows;

        if (gridSquares != null)
        {
            if (squareTexture == null)
                squareTexture = MakeCellTexture(false);
            gridSquares.texture = squareTexture;
            gridSquares.uvRect = new Rect(0f, 0f, Columns(), rows);
        }
    }

    /// <summary>Lays the dots (one per grid point) and the guide lines over the drawing.</summary>
    public void AddGridPoints()
    {
        if (gridArea == null)
            return;

        float rows = Rows();

        if (gridDots != null)
        {
            if (dotTexture == null)
                dotTexture = MakeCellTexture(true);
            gridDots.texture = dotTexture;
            gridDots.uvRect = new Rect(0f, 0f, Columns(), rows);
        }

        if (GridLines != null)
        {
            if (squareTexture == null)
                squareTexture = MakeCellTexture(false);
            float every = Mathf.Max(1, guideEvery);
            GridLines.texture = squareTexture;
            GridLines.uvRect = new Rect(0f, 0f, Columns() / every, rows / every);
        }
    }

    /// <summary>
    /// Shows the squares or the dots (by grid type) while the grid is on, the guide lines while
    /// guides are on, at the grid opacity.
    /// </summary>
    public void UpdateGrid()
    {
        bool dotGrid = App != null && App.overlayManager != null && App.overlayManager.gridType == "Dot";
        float opacity = App != null && App.overlayManager != null ? App.overlayManager.GridOpacity : 1f;
        Color colour = new Color(gridColor.r, gridColor.g, gridColor.b, opacity);

        if (gridSquares != null)
        {
            gridSquares.gameObject.SetActive(GridState && !dotGrid);
            gridSquares.color = colour;
        }

        if (gridDots != null)
        {
            gridDots.gameObject.SetActive(GridState && dotGrid);
            gridDots.color = colour;
        }

        if (GridLines != null)
        {
            GridLines.gameObject.SetActive(GridGuide);
            GridLines.color = colour;
        }
    }

    /// <summary>Applies GridState, GridSnap and GridGuide as they are now set.</summary>
    public void LoadSettings()
    {
        SetGridSquares();
        AddGridPoints();
        UpdateGrid();
    }

    /// <summary>
    /// The mouse position on the drawing. unsnapped false rounds it to the nearest grid point while
    /// snapping is on; worldSpace true gives it in world space, false in the grid's local space.
    /// </summary>
    public Vector3 GetMouseWorldPos(bool unsnapped, bool worldSpace)
    {
        Vector3 mouse = Input.mousePosition;
        mouse.z = 0f;

        if (gridArea == null)
            return mouse;

        Vector2 local;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(gridArea, mouse, null, out local))
            return mouse;

        if (!unsnapped && GridSnap && SquareSize > 0f)
        {
            Rect area = gridArea.rect;
            local.x = area.xMin + Mathf.Round((local.x - area.xMin) / SquareSize) * SquareSize;
            local.y = area.yMin + Mathf.Round((local.y - area.yMin) / SquareSize) * SquareSize;
        }

        Vector3 point = new Vector3(local.x, local.y, 0f);
        if (!worldSpace)
            return point;

        Vector3 world = gridArea.TransformPoint(point);
        world.z = 0f;
        return world;
    }

    float Rows()
    {
        return SquaresY > 0f ? SquaresY : 100f;
    }

    float Columns()
    {
        return SquareSize > 0f ? gridArea.rect.width / SquareSize : 0f;
    }

    /// <summary>One grid cell: a line along its left and bottom edges, or a dot at its corner.</summary>
    Texture2D MakeCellTexture(bool dot)
    {
        int size = Mathf.Max(4, cellPixels);
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Repeat;

        Color clear = new Color(1f, 1f, 1f, 0f);
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                bool on = dot ? (x < 2 && y < 2) : (x == 0 || y == 0);
                texture.SetPixel(x, y, on ? Color.white : clear);
            }
        }
        texture.Apply();
        return texture;
    }
}
