using System.IO;
using System.Linq;
using DataModels;
using DrainPlan;
using SaveBuildManagerNamespace;
using UnityEngine;
using Xunit;

/// <summary>The hub's tool rules (issue 4) and the drawing's elements opened from a file (issue 5).</summary>
public class HubAndElementsTests
{
    static Serializablelist Fixture() =>
        JsonUtility.FromJson<Serializablelist>(File.ReadAllText(PlayerHarness.Fixture("drawing.json")));

    static ChamberProperties Chamber(string code) =>
        GlobalRefs.App.saveManager.DotParent.GetComponentsInChildren<ChamberProperties>().Single(c => c.code == code);

    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1e-3f, expected + " != " + actual);

    static T One<T>(Transform parent) where T : Component => parent.GetComponentsInChildren<T>().Single();

    [Fact]
    public void GridSnapsTheMouseUnlessAskedUnsnappedOrSnapIsOff()
    {
        PlayerHarness.Start();
        GridManager grid = GlobalRefs.App.gridManager;
        RectTransform drawing = GlobalRefs.App.drawingManager.Drawing;
        Vector3 mouse = new Vector3(1003.7f, 611.2f, 0f);
        Engine.MousePosition = mouse;
        Commands.Run("frames 1");

        Vector3 local = drawing.InverseTransformPoint(mouse);
        Vector3 snappedLocal = new Vector3(Mathf.Round(local.x / grid.SquareSize) * grid.SquareSize,
            Mathf.Round(local.y / grid.SquareSize) * grid.SquareSize, 0f);
        Assert.Equal(14.4f, grid.SquareSize, 3);
        Near(mouse, grid.GetMouseWorldPos(true, true));
        Near(drawing.TransformPoint(snappedLocal), grid.GetMouseWorldPos(false, true));
        Near(snappedLocal, grid.GetMouseWorldPos(false, false));
        Assert.NotEqual(mouse, grid.GetMouseWorldPos(false, true));

        Commands.Run("press GridSnapToggle");
        Engine.MousePosition = mouse;
        Commands.Run("frames 1");
        Assert.False(grid.GridSnap);
        Near(mouse, grid.GetMouseWorldPos(false, true));
    }

    [Fact]
    public void DrainageToolTakesTheRoutingModeFromTheStyleLibrary()
    {
        PlayerHarness.Start();
        DrainageTool tool = GlobalRefs.App.drainageTool;
        Assert.Equal(ChamberRoutingMode.LinearPorts, tool.GetRoutingMode(DrainStyle.Channel));
        Assert.Equal(ChamberRoutingMode.Default, tool.GetRoutingMode(DrainStyle.Gully));
        Assert.Equal(ChamberRoutingMode.Default, tool.GetRoutingMode((DrainStyle)99));
    }

    [Fact]
    public void ChambersWithinAnAreaCountItsEdgesFollowItsRotationAndLeaveOutTheExcluded()
    {
        PlayerHarness.OpenFixture();
        var area = new GameObject("Area", typeof(RectTransform)).GetComponent<RectTransform>();
        area.SetParent(GlobalRefs.App.saveManager.DotParent, false);
        area.localPosition = new Vector3(-300f, 200f, 0f);
        area.sizeDelta = new Vector2(200f, 40f); // A and B sit exactly on its left and right edges
        var manager = GlobalRefs.App.chamberPropertiesManager;

        string Codes(ChamberProperties exclude) =>
            string.Join(",", manager.GetChambersWithinArea(area, exclude).Select(c => c.code).OrderBy(c => c));
        Assert.Equal("A,B", Codes(null));
        Assert.Equal("A", Codes(Chamber("B")));
        area.localRotation = Quaternion.Euler(0f, 0f, 90f);
        Assert.Equal("", Codes(null));
        area.localPosition = new Vector3(-200f, 100f, 0f); // B and C on the rotated box's ends
        Assert.Equal("B,C", Codes(null));
    }

    [Fact]
    public void FileOpenBuildsTheDrawingsObjectsWithTheirFields()
    {
        PlayerHarness.OpenFixture();
        SaveManager save = GlobalRefs.App.saveManager;
        string dump = Commands.Dump("DrawingArea");
        foreach (string name in new[] { "Chamber A", "Chamber B", "Chamber C", "Run 1", "Pipe 1", "Pipe 2", "Square",
                     "Circle", "\"Site notes\"", "\"Crack here\"", "\"13.89m\"", "Road_Straight", "Tree", "Plot", "LineShape", "SiteBoundary" })
            Assert.Contains(name, dump);

        ChamberProperties a = Chamber("A"), b = Chamber("B"), c = Chamber("C");
        Assert.Equal(new Vector3(-200f, 200f, 0f), b.transform.localPosition);
        Assert.Equal("MH2", b.ReferenceInputField.text);
        Assert.Equal("CL 9.80", b.ILInputField.text);
        Assert.Equal(DrainStyle.IC_Circle_Outline, b.drainStyle);
        Assert.Equal(SewerType.Foul, b.sewerType);

        Transform run = save.LineParent.Find("Run 1");
        lineController p1 = run.Find("Pipe 1").GetComponent<lineController>();
        lineController p2 = run.Find("Pipe 2").GetComponent<lineController>();
        Assert.Equal(new[] { a, b }, p1.dots);
        Assert.Equal(new[] { b, c }, p2.dots);
        Assert.Equal(p1, b.line);
        Assert.Equal(new[] { p1, p2 }, b.LineControllers);
        Assert.Equal(2, p2.lineRenderer.positionCount);
        Near(b.transform.position, p2.lineRenderer.GetPosition(0));
        Near(c.transform.position, p2.lineRenderer.GetPosition(1));

        ShapeScript square = One<ShapeScript>(save.SquareParent);
        Assert.Equal(("SQ1", "square"), (square.code, square.shapeIdentifier));
        Assert.Equal(new Vector2(100f, 60f), square.GetComponent<RectTransform>().sizeDelta);
        Assert.Equal(new Vector3(200f, 200f, 0f), square.transform.localPosition);

        TextBoxScript textBox = One<TextBoxScript>(save.TextBoxParent);
        Assert.Equal(("TB1", "Site notes"), (textBox.code, textBox.TextBoxField.text));
        Assert.Equal(16f, textBox.TextBoxField.textComponent.fontSize);
        Assert.Equal(TMPro.FontStyles.Bold, textBox.TextBoxField.textComponent.fontStyle);
        Assert.Equal(Color.red, textBox.TextBoxField.textComponent.color);

        LabelController label = One<LabelController>(save.LabelParent);
        Assert.Equal(("LBL1", "Crack here"), (label.code, label.TextField.text));
        Assert.Equal(new Vector3(300f, -250f, 0f), label.transform.localPosition);
        Assert.Equal(2, GlobalRefs.App.titleBlockScript.TitleblockParent.transform.childCount);
    }

    [Fact]
    public void EachOpenedElementSavesBackTheInfoItWasBuiltFrom()
    {
        PlayerHarness.OpenFixture();
        Serializablelist file = Fixture();
        SaveManager save = GlobalRefs.App.saveManager;
        SaveBuildManager sb = SaveBuildManager.Instance;
        EnvironmentInfo env = file.Environment[0];

        foreach (DotInfo dot in file.Dots)
            Assert.Equal(JsonUtility.ToJson(dot), sb.SaveDotToJson(Chamber(dot.code).gameObject));
        foreach (LineInfo line in file.Lines)
            Assert.Equal(JsonUtility.ToJson(line), sb.SaveLineToJson(sb.FindLine(line.code)));
        LineGenerator plot = One<LineGenerator>(save.PlotParent);
        Assert.Equal(JsonUtility.ToJson(env.plots[0]), sb.SavePlotToJson(plot, plot.GetComponent<MeshClickHandler>()));
        Assert.Equal(JsonUtility.ToJson(env.siteBoundaries[0]), sb.SaveSiteBoundaryToJson(One<SiteBoundaryController>(save.SiteBoundaryParent)));
        Assert.Equal(JsonUtility.ToJson(env.dimensions[0]), sb.SaveDimensionToJson(One<DimensionScript>(save.DimensionParent)));
        Assert.Equal(JsonUtility.ToJson(file.Drawinging[0].labels[0]), sb.SaveLabelToJson(One<LabelController>(save.LabelParent)));

        // The kinds SaveManager writes itself (shapes, line shapes, text boxes, roads, foliage, images) come back too.
        save.SaveDrawingAlgorithm("FixtureDrawing", PlayerHarness.TempFile("out.drainage"), false);
        Assert.Equal(JsonUtility.ToJson(env), JsonUtility.ToJson(save.Environment[0]));
        Assert.Equal(file.TitleBlocks.Select(JsonUtility.ToJson), save.Blocks.Select(JsonUtility.ToJson));
    }
}
