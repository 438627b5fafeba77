/*
 * Draws each symbol as a mesh of four-vertex quads in the graphic's colour, built by three
 * helpers: rectangle borders, straight strokes and rings, with every stroke at the clamped
 * thickness or half of it. Both property setters mark the vertices dirty, so Unity calls
 * OnPopulateMesh again and the symbol is redrawn. Circles use half the rect's shorter side as
 * radius and sit at the rect's centre, so on a non-square rect they fit the short side while boxes
 * fill the whole rect.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A UI graphic that draws the outline symbol of a drainage feature (or a plain open/closed
/// square or circle) inside its rect, with strokes OutlineThickness wide.
/// </summary>
public class ShapeOutline : MaskableGraphic
{
    public enum Shape
    {
        SinkGully,
        Gully,
        SepticTank,
        Soakaway,
        AttenuationTank,
        Interceptor,
        Circle_Open,
        Circle_Closed,
        Square_Open,
        Ringed_Circle,
        OilSeparator_Type1,
        GreaseTrap
    }

    [SerializeField] private Shape outlineShape = Shape.Square_Open;
    [SerializeField] private float outlineThickness = 4f;

    /// <summary>
    /// Each ring is made of 48 quads (192 vertices), each spanning 7.5 degrees.
    /// </summary>
    private const int CircleSegments = 48;

    public Shape OutlineShape
    {
        get => outlineShape;
        set
        {
            outlineShape = value;
            SetVerticesDirty();
        }
    }

    public float OutlineThickness
    {
        get => outlineThickness;
        set
        {
            // Negative values are stored as 0.
            outlineThickness = Mathf.Max(0f, value);
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Clearing first keeps vertices from the previous build from piling up.
        vh.Clear();

        Rect r = GetPixelAdjustedRect();
        // The stroke can be at most half the shorter side; for example, a 100×40 rect with
        // thickness 30 draws strokes 20 wide.
        float t = Mathf.Min(outlineThickness, Mathf.Min(r.width, r.height) * 0.5f);
        Vector2 c = r.center;
        float radius = Mathf.Min(r.width, r.height) * 0.5f;

        switch (outlineShape)
        {
            case Shape.Circle_Open:
                AddRing(vh, c, radius, radius - t);
                break;

            case Shape.Circle_Closed:
                AddRing(vh, c, radius, 0f);
                break;

            case Shape.Ringed_Circle:
                AddRing(vh, c, radius, radius - t);
                AddRing(vh, c, radius * 0.6f, radius * 0.6f - t);
                break;

            case Shape.Soakaway:
                // A ring crossed by two diagonals.
                AddRing(vh, c, radius, radius - t);
                // 0.7071 is about 1/√2, so the diagonal ends land on the ring's inner edge: d·√2 =
                // radius − t.
                float d = (radius - t) * 0.7071f;
                AddLine(vh, c + new Vector2(-d, -d), c + new Vector2(d, d), t);
                AddLine(vh, c + new Vector2(-d, d), c + new Vector2(d, -d), t);
                break;

            case Shape.SinkGully:
                // A box holding a small ring (the sink outlet).
                AddRectOutline(vh, r, t);
                AddRing(vh, c, radius * 0.4f, radius * 0.4f - t);
                break;

            case Shape.Gully:
                // A box with a grating of three bars.
                AddRectOutline(vh, r, t);
                for (int i = 1; i <= 3; i++)
                {
                    // i/4 puts the bars at a quarter, half and three quarters of the height; for a
                    // rect from y 0 to 40 they fall at 10, 20 and 30. Each is inset by t from the
                    // side walls.
                    float y = r.yMin + r.height * i / 4f;
                    AddLine(vh, new Vector2(r.xMin + t, y), new Vector2(r.xMax - t, y), t * 0.5f);
                }
                break;

            case Shape.SepticTank:
                // Two chambers: a divider at two thirds of the length.
                AddRectOutline(vh, r, t);
                // AddVertical draws a full-height stroke centred on that fraction of the width.
                AddVertical(vh, r, 2f / 3f, t);
                break;

            case Shape.AttenuationTank:
                // A box crossed corner to corner.
                AddRectOutline(vh, r, t);
                AddLine(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMax), t);
                AddLine(vh, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMin), t);
                break;

            case Shape.Interceptor:
                // Three chambers.
                AddRectOutline(vh, r, t);
                AddVertical(vh, r, 1f / 3f, t);
                AddVertical(vh, r, 2f / 3f, t);
                break;

            case Shape.OilSeparator_Type1:
                // Three chambers with a baffle hanging from the top of the middle one.
                AddRectOutline(vh, r, t);
                AddVertical(vh, r, 1f / 3f, t);
                AddVertical(vh, r, 2f / 3f, t);
                // The baffle runs down the centre from the top edge to 35% of the height, at half
                // the wall thickness.
                AddLine(vh, new Vector2(r.center.x, r.yMax), new Vector2(r.center.x, r.yMin + r.height * 0.35f), t * 0.5f);
                break;

            case Shape.GreaseTrap:
                // Two chambers with a baffle across the first.
                AddRectOutline(vh, r, t);
                AddVertical(vh, r, 0.5f, t);
                // The baffle sits at a quarter of the width, halfway through the first chamber,
                // and reaches down to 30% of the height.
                AddLine(vh, new Vector2(r.xMin + r.width * 0.25f, r.yMax), new Vector2(r.xMin + r.width * 0.25f, r.yMin + r.height * 0.3f), t * 0.5f);
                break;

            // Square_Open lands here, as would any value not listed above.
            default:
                AddRectOutline(vh, r, t);
                break;
        }
    }

    private void AddVertical(VertexHelper vh, Rect r, float fraction, float t)
    {
        float x = r.xMin + r.width * fraction;
        AddLine(vh, new Vector2(x, r.yMin), new Vector2(x, r.yMax), t);
    }

    private void AddQuad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        // The index is taken before adding, so the triangle indices point at the four new
        // vertices.
        int start = vh.currentVertCount;
        Color32 col = color;
        vh.AddVert(a, col, Vector4.zero);
        vh.AddVert(b, col, Vector4.zero);
        vh.AddVert(c, col, Vector4.zero);
        vh.AddVert(d, col, Vector4.zero);
        // Vertices must be given in order around the quad; the two triangles a-b-c and a-c-d then
        // cover it.
        vh.AddTriangle(start, start + 1, start + 2);
        vh.AddTriangle(start, start + 2, start + 3);
    }

    private void AddRectOutline(VertexHelper vh, Rect r, float t)
    {
        // The top and bottom bands span the full width, while the side bands fill only the gap
        // between them, so no corner is drawn twice.
        AddQuad(vh, new Vector2(r.xMin, r.yMax - t), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMax - t));
        AddQuad(vh, new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMin + t), new Vector2(r.xMax, r.yMin + t), new Vector2(r.xMax, r.yMin));
        AddQuad(vh, new Vector2(r.xMin, r.yMin + t), new Vector2(r.xMin, r.yMax - t), new Vector2(r.xMin + t, r.yMax - t), new Vector2(r.xMin + t, r.yMin + t));
        AddQuad(vh, new Vector2(r.xMax - t, r.yMin + t), new Vector2(r.xMax - t, r.yMax - t), new Vector2(r.xMax, r.yMax - t), new Vector2(r.xMax, r.yMin + t));
    }

    private void AddLine(VertexHelper vh, Vector2 from, Vector2 to, float width)
    {
        Vector2 dir = to - from;
        // A zero-length stroke has no direction to widen along, so it adds nothing.
        if (dir.sqrMagnitude < 0.0001f)
            return;
        // The direction turned 90 degrees and scaled to half the width centres the stroke on the
        // from-to line; its ends are cut square at the end points.
        Vector2 n = new Vector2(-dir.y, dir.x).normalized * (width * 0.5f);
        AddQuad(vh, from - n, from + n, to + n, to - n);
    }

    /// <summary>An annulus between two radii; an inner radius of 0 gives a filled disc.</summary>
    private void AddRing(VertexHelper vh, Vector2 centre, float outer, float inner)
    {
        // A negative inner radius becomes 0; for example, an outer radius of 12 with t of 15 gives
        // a filled disc.
        inner = Mathf.Max(0f, inner);
        for (int i = 0; i < CircleSegments; i++)
        {
            float a0 = Mathf.PI * 2f * i / CircleSegments;
            float a1 = Mathf.PI * 2f * (i + 1) / CircleSegments;
            Vector2 d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
            Vector2 d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
            // With an inner radius of 0, both inner corners sit at the centre, so each quad
            // collapses into a pie slice.
            AddQuad(vh, centre + d0 * inner, centre + d0 * outer, centre + d1 * outer, centre + d1 * inner);
        }
    }
}
