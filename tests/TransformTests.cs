/*
 * Tests the transform box, scale pads and rotation pads on the fixture drawing by driving
 * simulated mouse input. Each test gets a fresh instance: its constructor hooks Engine.OnLog into
 * log and opens the fixture, and its Dispose restores the earlier hook. Select clicks an element's
 * centre and runs one frame. Drag presses at the first point, moves through the path in five steps
 * per segment and releases. The tests then check sizes, angles, log lines and undo steps, with 100
 * screen units being about 153.8 drawing units at this zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The transform box and the scale points, on tests/Data/drawing.json
/// opened from a file. Its grid has 72-unit squares: steps of 36 (½), 18 (¼, Ctrl), 7.2 (1/10, Alt).</summary>
public class TransformTests : IDisposable
{
    readonly List<string> log = new List<string>();
    /// <summary>
    /// This is read when the field is set, before the constructor body replaces the hook, so it
    /// holds whatever hook was in place before this test.
    /// </summary>
    readonly Action<string> previous = Engine.OnLog;

    public TransformTests()
    {
        Engine.OnLog = line => { log.Add(line); previous?.Invoke(line); };
        PlayerHarness.OpenFixture();
    }

    public void Dispose() => Engine.OnLog = previous;

    /// <summary>
    /// First throws when no chamber has the code.
    /// </summary>
    static ChamberProperties Chamber(string code) => GlobalRefs.App.saveManager.DotParent.GetComponentsInChildren<ChamberProperties>().First(c => c.code == code);

    /// <summary>
    /// The tests look the element up again after each Undo rather than reuse an earlier reference.
    /// </summary>
    static RectTransform El(string parent) => (RectTransform)GameObject.Find(parent).transform.GetChild(0);

    static Vector3 Corner(RectTransform r, int i)
    {
        var c = new Vector3[4];
        r.GetWorldCorners(c);
        // Unity's corner order is bottom-left, top-left, top-right, bottom-right, and index 4
        // gives the midpoint of the 0–2 diagonal, which is the centre even when the element is
        // rotated.
        return i < 4 ? c[i] : (c[0] + c[2]) / 2f;
    }

    static Vector3 Pad(RectTransform el, string name) =>
        Corner(el.GetComponentsInChildren<RectTransform>().First(r => r.name == name), 4);

    static RectTransform Select(string parent)
    {
        Vector3 c = Corner(El(parent), 4);
        Commands.Click(c.x, c.y);
        Engine.Frame();   // the box's first Update places its pads
        return El(parent);
    }

    /// <summary>A left drag along the path, holding key (if any) on every frame.</summary>
    static void Drag(KeyCode key, params Vector3[] path)
    {
        void Frame(Vector3 at) { Engine.MousePosition = at; if (key != KeyCode.None) Engine.HoldKeys(key); Engine.Frame(); }
        Frame(path[0]);
        // The pointer sits at path[0] for one frame before the press, and another frame passes
        // with the button down before any move.
        Engine.SetMouseButton(0, true);
        Frame(path[0]);
        for (int i = 1; i < path.Length; i++)
            for (int s = 1; s <= 5; s++) Frame(Vector3.Lerp(path[i - 1], path[i], s / 5f));
        Engine.SetMouseButton(0, false);
        Frame(path[^1]);
    }

    static void Near(Vector2 expected, Vector2 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, expected + " != " + actual);

    static void Undo() => Commands.Run("key LeftControl Z");

    /// <summary>Turns el by its top-right rotation pad through `degrees` of mouse angle.</summary>
    static void Rotate(RectTransform el, float degrees, KeyCode key = KeyCode.None)
    {
        RectTransform pad = el.GetComponentsInChildren<RectTransform>().First(r => r.name == "RotTR");
        // d runs from the element's centre to a point 60 % of the way from the pad's centre to its
        // top-right corner.
        Vector3 c = el.position, d = Vector3.Lerp(Corner(pad, 4), Corner(pad, 2), 0.6f) - c, from = c + d;   // off the TR scale pad
        // out along the same angle first (past the drag threshold), then round
        Drag(key, from, c + 3f * d, c + Quaternion.Euler(0, 0, degrees / 2f) * d * 3f, c + Quaternion.Euler(0, 0, degrees) * d * 3f);
    }

    static readonly Vector3 Right30 = new Vector3(30f, 0f, 0f);   // 46.15 drawing units at zoom 65 %

    [Fact]
    public void TransformBoxResizesBySnapStepsWithTheOppositeSideFixedAndRotates_EachOneUndoStep()
    {
        RectTransform sq = Select("SquareParent");
        float left = Corner(sq, 0).x;
        Drag(KeyCode.None, Pad(sq, "R"), Pad(sq, "R") + Right30);
        // 30 screen units are 46.15 units, and 46.15 / 36 ≈ 1.3 rounds to one step, so the width
        // becomes 100 + 36 = 136 while the height stays 60.
        Near(new Vector2(136f, 60f), sq.sizeDelta);   // one ½-square step
        // The left edge stays put to two decimals, so the right pad moves only the right side.
        Assert.Equal(left, Corner(sq, 0).x, 2);
        Undo();
        Near(new Vector2(100f, 60f), El("SquareParent").sizeDelta);

        sq = Select("SquareParent");
        Rotate(sq, 47f);
        Assert.Equal(45f, sq.eulerAngles.z, 2);
        // The prompt shows the angle with the opposite sign to eulerAngles.z.
        Assert.Contains("[Prompt] -45°", log);
        Undo();
        Assert.Equal(0f, El("SquareParent").eulerAngles.z, 2);
    }

    [Fact]
    public void ScalePointsResizeAgainstTheOppositeSide_TextBoxUndoes_FreeChamberKeepsItsRatio()
    {
        RectTransform tb = Select("TextBoxParent");
        float left = Corner(tb, 0).x;
        Drag(KeyCode.None, Pad(tb, "ScaleR"), Pad(tb, "ScaleR") + new Vector3(100f, 0f));   // 153.8 units: 2 squares
        // The width is 160 + 2 × 72 = 304.
        Assert.Equal(304f, tb.sizeDelta.x, 3);   // the height then fits the text
        Assert.Equal(left, Corner(tb, 0).x, 2);
        Undo();
        Near(new Vector2(160f, 40f), El("TextBoxParent").sizeDelta);

        ChamberProperties chamber = Chamber("A");
        chamber.SetChamberStyle(GlobalRefs.App.chamberPropertiesManager.styleLibrary.GetStyle(DrainPlan.DrainStyle.Soakaway));   // free scale mode
        chamber.ApplyChamberSize(new Vector2(1000f, 500f));   // 14.4 × 7.2
        RectTransform rect = chamber.GetComponent<RectTransform>();
        Commands.Click(rect.position.x, rect.position.y);
        Vector3 from = Pad(rect, "ScaleBR");
        Engine.MousePosition = from;
        Engine.Frame();
        Engine.SetMouseButton(0, true);
        Engine.Frame();
        GlobalRefs.App.cursor.Default();   // another script resets the cursor mid-drag
        Commands.MoveTo(from.x, from.y - 100f);   // straight down: 2 squares
        // The mode must be Scale again after the move, even though Default was called while the
        // button was down.
        Assert.Equal(CursorManager.Mode.Scale, GlobalRefs.App.cursor.currentMode);
        Engine.SetMouseButton(0, false);
        Engine.Frame();
        // The height is 7.2 + 144 = 151.2, and the 2 : 1 ratio gives a width of 302.4.
        Near(new Vector2(302.4f, 151.2f), rect.sizeDelta);   // height 7.2 + 144, width by the ratio
    }

    [Fact]
    public void ChamberScalePointsSyncTheSize_KeepEqualSides_AsOneUndoStep()
    {
        RectTransform rect = Chamber("A").GetComponent<RectTransform>();
        Commands.Click(rect.position.x, rect.position.y);
        // This is counted before the drag, so the resize must add exactly one step.
        int steps = ActionManager.Instance.undoList.Count;
        Drag(KeyCode.None, Pad(rect, "ScaleBR"), Pad(rect, "ScaleBR") - new Vector3(0f, 100f));   // 2 squares down
        Near(new Vector2(150.48f, 150.48f), rect.sizeDelta);
        // Since 1000 gives 14.4, one size unit is 0.0144: 150.48 / 0.0144 = 10450, and the undone
        // 6.48 / 0.0144 = 450.
        Assert.Equal((10450f, steps + 1, "[Chamber] Resize"), (Mathf.Round(Chamber("A").chamberSize.x), ActionManager.Instance.undoList.Count, ActionManager.Instance.undoList.Last().actionName));
        Undo();
        Assert.Equal((450f, 6.48f), (Mathf.Round(Chamber("A").chamberSize.y), Mathf.Round(Chamber("A").GetComponent<RectTransform>().sizeDelta.x * 100) / 100));

        Chamber("B").ApplyChamberSize(new Vector2(1000f, 500f));   // diameter-only, out of round (as a file may hold it)
        rect = Chamber("B").GetComponent<RectTransform>();
        Commands.Click(rect.position.x, rect.position.y);
        Drag(KeyCode.None, Pad(rect, "ScaleR"), Pad(rect, "ScaleR") + new Vector3(50f, 0f));   // side points do nothing
        Near(new Vector2(14.4f, 7.2f), rect.sizeDelta);
        Drag(KeyCode.None, Pad(rect, "ScaleBR"), Pad(rect, "ScaleBR") - new Vector3(0f, 100f));
        Near(new Vector2(151.2f, 151.2f), rect.sizeDelta);   // corners give equal sides

        foreach (string line in new[] { "press DrainTab", "press GullyButton", "click 500 700", "key Escape" })
            Commands.Run(line);
        // Index 3 is expected to be the gully just placed.
        rect = (RectTransform)GlobalRefs.App.saveManager.DotParent.GetChild(3);
        Vector2 fixedSize = rect.sizeDelta;
        Commands.Click(rect.position.x, rect.position.y);
        Drag(KeyCode.None, Pad(rect, "ScaleBR"), Pad(rect, "ScaleBR") - new Vector3(0f, 100f));
        Near(fixedSize, rect.sizeDelta);   // a fixed-size chamber keeps its size
    }

    [Fact]
    public void SnapSteps_HalfQuarterWithCtrlTenthWithAlt_AndAPressReleasedWhereItStartedKeepsTheSize()
    {
        RectTransform sq = Select("SquareParent");
        Vector3 r = Pad(sq, "R");
        // The drag goes out 15 units and back to the start, so the release lands where the press
        // began.
        Drag(KeyCode.None, r, r + new Vector3(15f, 0f), r);
        Assert.Equal(100f, sq.sizeDelta.x, 3);
        // 46.15 units snap to 3 × 18 = 54 with Ctrl, giving 154, and to 6 × 7.2 = 43.2 with Alt,
        // giving 143.2.
        foreach (var (key, width) in new[] { (KeyCode.LeftControl, 154f), (KeyCode.LeftAlt, 143.2f) })
        {
            sq = Select("SquareParent");
            r = Pad(sq, "R");
            // Invariant keeps '.' as the decimal mark in the command text.
            Commands.Run(FormattableString.Invariant($"drag {r.x} {r.y} {r.x + Right30.x} {r.y} {key}"));
            Assert.Equal(width, sq.sizeDelta.x, 3);
            Undo();
        }
    }

    [Fact]
    public void DiameterOnlyChamberKeepsEqualSides_ImageKeepsItsAspectInsideTheDrawing()
    {
        RectTransform rect = GlobalRefs.App.saveManager.DotParent.GetChild(0).GetComponent<RectTransform>();
        ChamberProperties chamber = rect.GetComponent<ChamberProperties>();
        Commands.Click(rect.position.x, rect.position.y);
        Assert.Equal(DrainPlan.ScaleMode.DiameterOnly, chamber.scaleMode);
        // The inactive side pad is found only because GetComponentsInChildren is asked to include
        // inactive children.
        Assert.False(rect.GetComponentsInChildren<RectTransform>(true).First(p => p.name == "R").gameObject.activeSelf);
        Drag(KeyCode.None, Pad(rect, "TR"), Pad(rect, "TR") + new Vector3(60f, 20f));   // 92.3 × 30.8 units
        // The larger part of the drag, 92.3 / 36 ≈ 2.6, rounds to 3 steps: 6.48 + 108 = 114.48,
        // and 114.48 / 0.0144 = 7950.
        Near(new Vector2(114.48f, 114.48f), rect.sizeDelta);   // 6.48 + 3 steps, both sides
        Assert.Equal(7950f, chamber.chamberSize.x, 1);
        Assert.Contains(log, l => l.Contains("populateOverlaysAfterFrame"));
        Undo();
        Assert.Equal(6.48f, GlobalRefs.App.saveManager.DotParent.GetChild(0).GetComponent<RectTransform>().sizeDelta.x, 2);

        RectTransform img = Select("InsertedImageParent");
        float drawingBottom = Corner(GlobalRefs.App.drawingManager.Drawing, 0).y;
        // Dragging the bottom pad down to screen y 10 must keep the image square and stop its
        // bottom at the drawing's bottom edge, within the range checked below.
        Drag(KeyCode.None, Pad(img, "B"), new Vector3(Pad(img, "B").x, 10f));
        Assert.Equal(img.sizeDelta.x, img.sizeDelta.y, 2);
        Assert.True(img.sizeDelta.y > 300f, img.sizeDelta.ToString());
        Assert.InRange(Corner(img, 0).y, drawingBottom - 0.02f, drawingBottom + 1f);
    }

    [Fact]
    public void RotationStepsOneDegreeWithShift()
    {
        RectTransform sq = Select("SquareParent");
        Rotate(sq, 12.3f, KeyCode.LeftShift);
        // Shift snaps 12.3° to whole degrees.
        Assert.Equal(12f, sq.eulerAngles.z, 2);
    }

    [Fact]
    public void PadsFollowTheZoom_HandlesRestOutsideSelectMode()
    {
        RectTransform sq = Select("SquareParent");
        GlobalRefs.App.selectionManager.currentMode = SelectionManager.Mode.editConnections;
        Drag(KeyCode.None, Pad(sq, "R"), Pad(sq, "R") + Right30 * 3f);
        Drag(KeyCode.None, Pad(sq, "ScaleR"), Pad(sq, "ScaleR") + Right30 * 3f);
        // In editConnections mode, neither drag changes the width.
        Assert.Equal(100f, sq.sizeDelta.x, 3);

        GlobalRefs.App.selectionManager.currentMode = SelectionManager.Mode.drag;
        GlobalRefs.App.panScript.SetZoom(200f);
        Engine.Frame();
        // At zoom 200, after one frame, the corner pads are 5 × 5 and the rotation pads are 6 × 6.
        Near(new Vector2(5f, 5f), sq.GetComponentsInChildren<RectTransform>().First(r => r.name == "TL").sizeDelta);
        Near(new Vector2(6f, 6f), sq.GetComponentsInChildren<RectTransform>().First(r => r.name == "RotTL").sizeDelta);
    }
}
