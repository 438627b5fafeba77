/*
 * Drives the running drawing program through Commands, as a user would, on a freshly opened
 * fixture, then checks scene objects, help-bar text and the undo list. Every test starts with
 * PlayerHarness.OpenFixture and finds chambers by code through Ch. At turns a world position into
 * the point handed to Click, Move and Drag. Tests count undo records before and after an action
 * with Steps and read the newest name with Last, which shows that one user action makes exactly
 * one history step and that Undo and Ctrl+Y restore it.
 */
using System.Linq;
using DrainPlan;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Chambers, their reference labels and their placement, on the fixture A-B-C (B passes pipe P1 into P2).</summary>
public class ChamberTests
{
    static UIServiceHub App => GlobalRefs.App;
    /// <summary>
    /// The first chamber under DotParent whose code matches, or null when there is none; this is
    /// how the delete tests show that a chamber is gone.
    /// </summary>
    static ChamberProperties Ch(string code) => App.saveManager.DotParent.GetComponentsInChildren<ChamberProperties>().FirstOrDefault(c => c.code == code);
    /// <summary>
    /// Every pipe under LineParent, whichever run object holds it; pipes are children of runs such
    /// as "Run 1".
    /// </summary>
    static lineController[] Pipes => App.saveManager.LineParent.GetComponentsInChildren<lineController>();
    /// <summary>
    /// The number of undo records, read before an action and compared after it.
    /// </summary>
    static int Steps => ActionManager.Instance.undoList.Count;
    /// <summary>
    /// The name of the newest undo record; Enumerable.Last throws if the history is empty.
    /// </summary>
    static string Last => ActionManager.Instance.undoList.Last().actionName;
    /// <summary>
    /// Matches a whole text value in the HelpBar dump, quotes included, so Help("Select") would not
    /// match text="Select / Move".
    /// </summary>
    static bool Help(string text) => Commands.Dump("HelpBar").Contains("text=\"" + text + "\"");
    /// <summary>
    /// Within a tenth of a world unit, which is close enough for positions that went through
    /// snapping or float maths.
    /// </summary>
    static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.1f;
    /// <summary>
    /// The rect width rounded to two decimals so sizes compare exactly: 12.9600003 becomes 1296
    /// hundredths, that is 12.96.
    /// </summary>
    static float Width(Component c) => Mathf.Round(((RectTransform)c.transform).rect.width * 100) / 100;

    /// <summary>
    /// The centre of a RectTransform in world space. GetWorldCorners fills bottom-left, top-left,
    /// top-right, bottom-right, so corners 0 and 2 are diagonal and their midpoint is the centre.
    /// </summary>
    static Vector3 At(Component c)
    {
        var k = new Vector3[4];
        ((RectTransform)c.transform).GetWorldCorners(k);
        return (k[0] + k[2]) * 0.5f;
    }

    static void Move(Vector3 p) => Commands.MoveTo(p.x, p.y);
    static void Click(Vector3 p) => Commands.Click(p.x, p.y);
    /// <summary>
    /// Takes an offset, not an end point: the pointer goes from a to a + by.
    /// </summary>
    static void Drag(Vector3 a, Vector3 by) => Commands.Drag(a.x, a.y, a.x + by.x, a.y + by.y);
    /// <summary>
    /// Key names separated by spaces go in one command, e.g. "LeftControl Z" for undo.
    /// </summary>
    static void Key(string keys) => Commands.Run("key " + keys);
    static void Undo() => Key("LeftControl Z");
    /// <summary>
    /// The tool buttons are on the drainage tab, so the tab is pressed first.
    /// </summary>
    static void Menu(string entry) { Commands.Run("press DrainTab"); Commands.Run("press " + entry); }
    /// <summary>
    /// Each pipe as its chamber names joined by "-", with pipes separated by a space, e.g. "Chamber
    /// 4-Chamber 5 Chamber 5-Chamber 6".
    /// </summary>
    static string RunNames(lineController[] run) => string.Join(" ", run.Select(p => string.Join("-", p.dots.Select(d => d.name))));
    /// <summary>
    /// The dialog answer is queued before the buttons that open the dialog are pressed.
    /// </summary>
    static void SaveAs(string path) { PlayerHarness.Answer(path); Commands.Run("press FileButton"); Commands.Run("press SaveAsButton"); }

    [Fact]
    public void ClickSelectsAndACanvasClickDeselects()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        Click(At(b));
        Assert.True(b.isSelected && App.chamberPropertiesManager.CurrentChamber == b && App.chamberPropertiesManager.ChamberPropertiesUI.activeSelf);
        Assert.True(b.selectedBox.gameObject.activeSelf && b.ReferenceText.activeSelf && b.Borders.activeSelf && Help("Delete"));
        Assert.Equal(b.ChamberSelectedColor, b.chamberButton.colors.normalColor);

        // (60, -60) from B's centre is empty canvas, so this click clears the selection and B's
        // button goes back to chamberColor.
        Click(At(b) + new Vector3(60, -60));
        Assert.False(b.isSelected || App.chamberPropertiesManager.ChamberPropertiesUI.activeSelf || b.selectedBox.gameObject.activeSelf);
        Assert.Equal(b.chamberColor, b.chamberButton.colors.normalColor);
    }

    [Fact]
    public void HoverFollowsTheToolMode()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties a = Ch("A");
        DrainageTool tool = App.drainageTool;
        Vector3 away = At(a) + new Vector3(0, -60);
        Move(At(a));
        // Two frames let the hover state update before it is read.
        Engine.Frames(2);
        Assert.True(a.ChamberHovering && tool.NodeHovering && tool.currentNode == a && Help("Select / Move"));
        Move(away);
        Assert.False(a.ChamberHovering || Help("Select / Move"));

        // In connect-pipe mode the hint and cursor follow what is under the pointer: over a
        // chamber it is "Select as From" with no cursor mode, over empty canvas "Select From Node"
        // with the Add cursor.
        Menu("ConnectPipeButton");
        Move(At(a));
        Assert.True(Help("Select as From") && App.cursor.currentMode == CursorManager.Mode.None);
        Move(away);
        Assert.True(Help("Select From Node") && App.cursor.currentMode == CursorManager.Mode.Add);

        Key("Escape");
        // With a manhole style picked, the chamber preview is hidden while the pointer is over an
        // existing chamber.
        Menu("MH_Circle_FilledButton");
        Move(At(a));
        Assert.False(App.drainagePreviewHandler.chamberPreviewEnabled);
        Move(away);

        Key("Escape");
        // In node mode chambers get no hover at all.
        Menu("NodeButton");
        Move(At(a));
        Assert.False(a.ChamberHovering || tool.NodeHovering);
    }

    [Fact]
    public void DragMovesTheChamberAndItsPipesAsOneStep()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        Vector3 from = At(b);
        int steps = Steps;
        // After the drag by (70, 30), the grid manager's mouse position is where B and one vertex
        // of each of its pipes must now lie.
        Drag(from, new Vector3(70, 30));
        Vector3 snapped = App.gridManager.GetMouseWorldPos(false, true);
        Assert.True(Near(snapped, b.transform.position));
        // Each connected pipe must have some vertex at the new position, not necessarily its
        // first.
        foreach (lineController pipe in b.LineControllers)
            Assert.Contains(Enumerable.Range(0, pipe.lineRenderer.positionCount), i => Near(pipe.lineRenderer.GetPosition(i), snapped));
        // The chamber and its pipes move as one record, so one Undo puts B back and returns the
        // count.
        Assert.Equal(("Move Chamber(s)", steps + 1), (Last, Steps));
        Undo();
        Assert.Equal((from, steps), (b.transform.position, Steps));
    }

    [Fact]
    public void CombineNodesInsideTheTurnedChamberMoveWithIt()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B"), c = Ch("C");
        b.ApplyChamberSize(new Vector2(2000, 2000)); // 28.8 units square
        // The local-to-world scale, so the offsets below are in the chamber's local units.
        float s = b.transform.lossyScale.x;
        int pipes = Pipes.Length;
        Menu("ConnectPipeButton");
        Key("LeftShift");
        // Half the side is 14.4, so (13, 13) is inside the unturned square. Turned 45°, the square
        // holds points with |x| + |y| ≤ 14.4 × √2 ≈ 20.4, and 13 + 13 = 26 is outside it.
        Click(b.transform.position + new Vector3(13, 13) * s); // inside the unturned square only
        // connectFrom is the combine node this Shift-click just made.
        ChamberProperties outside = App.drainageTool.connectFrom;
        // Escape drops the pending connection before B is turned.
        Key("Escape");
        b.SetRotationPreserveReference(45f);

        Menu("ConnectPipeButton"); // connect pipe, Shift, B, C: a combine node in each, one pipe between
        Key("LeftShift");
        // (18, 0) is outside the unturned square (18 > 14.4) but inside the turned one (18 ≤
        // 20.4).
        Click(b.transform.position + new Vector3(18, 0) * s); // inside the turned square only
        ChamberProperties inside = App.drainageTool.connectFrom;
        Click(At(c));
        ChamberProperties inC = App.drainageTool.currentNode;
        // All three are combine nodes, and the one made in C sits at C's centre.
        Assert.True(outside.isCombineNode && inside.isCombineNode && inC.isCombineNode && Near(At(c), At(inC)));
        Assert.True(Pipes.Length == pipes + 1 && Pipes.Last().dots.SequenceEqual(new[] { inside, inC }));
        Key("Escape");

        // Records where the inside node sits relative to B, and where the outside node sits,
        // before B is dragged 80 along x.
        Vector3 offset = inside.transform.position - b.transform.position, outsideAt = outside.transform.position, from = At(b);
        Drag(from, new Vector3(80, 0));
        // The node inside the turned square keeps its offset from B, and the one outside it is
        // left where it was.
        Assert.True(!Near(from, b.transform.position) && Near(offset, inside.transform.position - b.transform.position));
        Assert.Equal(outsideAt, outside.transform.position);
        Undo();
        // Undo brings B and the inside node back together.
        Assert.True(Near(from + offset, inside.transform.position));
    }

    [Fact]
    public void DeleteMergesAPassThroughsPipesAndOtherwiseRemovesThem()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties a = Ch("A"), c = Ch("C");
        int steps = Steps;
        Click(At(Ch("B")));
        // B passes P1 into P2, so deleting it leaves one pipe from A to C, registered on C, in one
        // step.
        Key("Delete");
        Assert.Null(Ch("B"));
        lineController merged = Assert.Single(Pipes);
        Assert.True(merged.dots.SequenceEqual(new[] { a, c }) && c.LineControllers.Contains(merged) && Steps == steps + 1);

        Undo();
        // Undo brings both pipes back: their chamber codes sorted give A, B, B, C, and the history
        // returns to its starting count.
        Assert.Equal(("ABBC", steps), (string.Concat(Pipes.SelectMany(p => p.dots).Select(d => d.code).OrderBy(x => x)), Steps));
        Assert.True(Pipes.All(p => p.transform.parent.name == "Run 1") && Ch("B").LineControllers.Count == 2);
        // Redo repeats the merge, and the following Undo restores the fixture for the next case.
        Key("LeftControl Y");
        Assert.True(Ch("B") == null && Assert.Single(Pipes).dots.SequenceEqual(new[] { a, c }));
        Undo();

        // A is an end chamber: deleting it removes P1 without merging, which leaves P2 from B to
        // C.
        Click(At(a));
        Key("Delete");
        Assert.Null(Ch("A"));
        Assert.Equal("BC", string.Concat(Assert.Single(Pipes).dots.Select(d => d.code)));
        Undo();
        Assert.Equal(2, Pipes.Length);
        // With its run listing P2 before P1, B merges with the flow all the same: A to C.
        string swapped = PlayerHarness.TempFile("swapped.json");
        // The run's pipe list is swapped by a plain text replace in the fixture JSON, and that
        // copy is opened.
        System.IO.File.WriteAllText(swapped, System.IO.File.ReadAllText(PlayerHarness.Fixture("drawing.json")).Replace("[\"P1\",\"P2\"]", "[\"P2\",\"P1\"]"));
        PlayerHarness.OpenFixture(swapped);
        Click(At(Ch("B")));
        Key("Delete");
        Assert.Equal("AC", string.Concat(Assert.Single(Pipes).dots.Select(d => d.code)));
    }

    [Fact]
    public void ThePanelSetsStyleSizeAndColourEachAsOneStep()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        Click(At(b));
        int steps = Steps;
        foreach (var (field, value) in new[] { ("StyleInput", "MH_Circle_Filled"), ("WidthInput", "900"), ("ColourInput", "#FF0000") })
        {
            // Cleared before each field, so each commit must set it on its own.
            App.saveManager.hasUnsavedChanges = false;
            // Pressing focuses the field, type fills it and Return commits it.
            Commands.Run("press " + field);
            Commands.Run("type " + value);
            Key("Return");
            Assert.True(App.saveManager.hasUnsavedChanges, field);
        }
        Assert.Equal((DrainStyle.MH_Circle_Filled, ShapeOutline.Shape.Circle_Closed), (b.drainStyle, b.shapeRenderer.OutlineShape));
        // Size 900 gives width 12.96, which is 0.0144 units per size unit, the same ratio as 2000
        // giving 28.8 above.
        Assert.Equal((new Vector2(900, 900), 12.96f, "#FF0000"), (b.chamberSize, Width(b), b.GetChamberColorAsHexCode()));
        // Each field commit is its own record, in the order the fields were set.
        Assert.Equal(new[] { "Edit Chamber Style", "Edit Chamber Size", "Edit Chamber Colour" }, ActionManager.Instance.undoList.Skip(steps).Select(r => r.actionName));

        // Three undos unwind the three edits; B is then looked up again by code.
        Undo();
        Undo();
        Undo();
        b = Ch("B");
        // The fixture state is back: style IC_Circle_Outline, size 450 (450 × 0.0144 = 6.48) and
        // the starting history count.
        Assert.Equal((DrainStyle.IC_Circle_Outline, 450f, 6.48f, steps), (b.drainStyle, b.chamberSize.x, Width(b), Steps));
    }

    [Fact]
    public void RotatingKeepsTheLabelWhereItWas()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        Click(At(b));
        // Two frames let the selection box and its rotation pads appear before they are read.
        Engine.Frames(2);
        Vector3 label = b.ReferenceText.transform.position, pad = At(b.selectedBox.Find("RotTR"));
        // The offset carries the top-right pad to where it would be after a 90° turn about B's
        // centre: a pad at (10, 10) from the centre goes to (-10, 10), a drag of (-20, 0).
        Drag(pad, Quaternion.Euler(0, 0, 90) * (pad - At(b)) - (pad - At(b)));
        // B is turned 90°, its label keeps the same world position, and the step is named "Rotate
        // Chamber".
        Assert.Equal((90f, label, "Rotate Chamber"), (Mathf.Round(b.transform.eulerAngles.z), b.ReferenceText.transform.position, Last));
        Undo();
        // Undo turns B back, and the label ends both unmoved and unturned.
        Assert.Equal((0f, label, Quaternion.identity), (Mathf.Round(b.transform.eulerAngles.z), b.ReferenceText.transform.position, b.ReferenceText.transform.rotation));
    }

    [Fact]
    public void ConnectingPipesOffersThePortsOfALinearPortChamber()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties a = Ch("A"), c = Ch("C");
        foreach (ChamberProperties ch in new[] { a, c })
            ch.SetChamberStyle(App.chamberPropertiesManager.styleLibrary.GetStyle(DrainStyle.Channel));
        Menu("ConnectPipeButton");
        Move(At(a));
        // Hovering A in connect mode shows both port buttons and the node, and asks for an attach
        // point.
        Assert.True(a.AttachPointA.GetComponent<Image>().enabled && a.AttachPointB.GetComponent<Image>().enabled && a.node.enabled && Help("Choose Attach Point"));
        // Clicking A's B port starts the pipe from A.
        Click(At(a.AttachPointB.transform));
        Assert.Same(a, App.drainageTool.connectFrom);

        Move(At(c));
        // Clicking C's A port ends it, so the new pipe runs from A to C and records both ports.
        Click(At(c.AttachPointA.transform));
        lineController pipe = Pipes.Single(p => p.dots.SequenceEqual(new[] { a, c }));
        Assert.Equal((ChamberBranchPort.AttachPointB, ChamberBranchPort.AttachPointA), (pipe.branchStartPort, pipe.branchEndPort));
        // The pipe starts at A's B port, and A's port buttons are gone once the pointer has moved
        // on.
        Assert.True(Near(pipe.lineRenderer.GetPosition(0), a.AttachPointB.transform.position) && !a.AttachPointA.GetComponent<Image>().enabled);

        Move(At(a));
        Key("Escape");   // leaving placement over a chamber takes its port buttons away
        Assert.False(c.AttachPointA.GetComponent<Image>().enabled || a.AttachPointA.GetComponent<Image>().enabled);
    }

    [Fact]
    public void AManholeStyleFromTheDrainageMenuPlacesARunStepByStepThatSavesAndReopens()
    {
        PlayerHarness.OpenFixture();
        int steps = Steps;
        Menu("MH_Circle_FilledButton");
        // With a manhole style, each click places a chamber, and each click after the first also
        // connects a pipe from the previous chamber.
        foreach (var (x, y) in new[] { (500f, 750f), (600f, 750f), (600f, 850f) })
            Commands.Click(x, y);
        lineController[] run = App.drainageTool.CurrentLine.transform.parent.GetComponentsInChildren<lineController>();
        // The new chambers are numbered after the fixture's three, and both new pipes share one
        // run.
        Assert.Equal("Chamber 4-Chamber 5 Chamber 5-Chamber 6", RunNames(run));
        Assert.True(run[0].dots.All(d => d.drainStyle == DrainStyle.MH_Circle_Filled && d.sewerType == SewerType.Foul));
        string placed = run[0].dots[0].code;
        Assert.Equal("Sewer Type: <b>Foul</b>   |   Node Type: <b><b>MH Circle</b></b>   |   Direction: <b>Forward</b>   |   Line Type: <b>Default</b>   |   Length: <b>25.00 m</b>", App.interfaceManager.runDataDisplayText.text);

        Key("Escape");
        Assert.False(App.interfaceManager.IsEditing);
        // Five records in click order: place; place and connect; place and connect.
        Assert.Equal(new[] { "Place Chamber", "Place Chamber", "Connect Pipe", "Place Chamber", "Connect Pipe" }, ActionManager.Instance.undoList.Skip(steps).Select(r => r.actionName));
        // Five undos give back the fixture's three chambers and two pipes, and five redos restore
        // six and four.
        for (int i = 0; i < 5; i++) Undo();
        Assert.Equal((3, 2), (App.saveManager.DotParent.childCount, Pipes.Length));
        for (int i = 0; i < 5; i++) Key("LeftControl Y");
        Assert.Equal((6, 4), (App.saveManager.DotParent.childCount, Pipes.Length));

        string path = PlayerHarness.TempFile("placed.drainage");
        // After saving and reopening, the drawing keeps its four pipes, and the chamber placed
        // first, found by the code read earlier, keeps its style.
        SaveAs(path);
        PlayerHarness.OpenFixture(path, 6);
        Assert.Equal((4, DrainStyle.MH_Circle_Filled), (Pipes.Length, Ch(placed).drainStyle));
    }

    [Fact]
    public void ShiftPlacesACombineNodeInsideTheClickedChamberThatTheRunGoesThrough()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        int steps = Steps;
        Menu("MH_Circle_FilledButton");
        Commands.Click(500, 750);
        // Shift switches to combine mode, where only a chamber is a target.
        Key("LeftShift");
        Commands.Click(600, 850); // the empty drawing is no target in Combine mode
        // Clicking just off B's centre puts a Node-style combine node there, and it becomes the
        // run's previous node.
        Click(At(b) + new Vector3(0.5f, 0.5f));
        ChamberProperties node = App.drainageTool.previousNode;
        Assert.True(node.isCombineNode && node.drainStyle == DrainStyle.Node && Near(At(b) + new Vector3(0.5f, 0.5f), node.transform.position));
        // Shift again leaves combine mode, so the click on empty canvas now places an ordinary
        // chamber and pipe.
        Key("LeftShift");
        Commands.Click(600, 850);
        lineController[] run = App.drainageTool.CurrentLine.transform.parent.GetComponentsInChildren<lineController>();
        // The combine node is Chamber 5, between the first and last placed chambers.
        Assert.Equal("Chamber 4-Chamber 5 Chamber 5-Chamber 6", RunNames(run));
        Key("Escape");
        Assert.Equal(new[] { "Place Chamber", "Place Chamber", "Connect Pipe", "Place Chamber", "Connect Pipe" }, ActionManager.Instance.undoList.Skip(steps).Select(r => r.actionName));

        string path = PlayerHarness.TempFile("combined.drainage");
        // The file is saved before the undos, so reopening it brings the combine node back with
        // both of its pipes.
        SaveAs(path);
        for (int i = 0; i < 5; i++) Undo();
        Assert.Equal((3, 2), (App.saveManager.DotParent.childCount, Pipes.Length));
        string code = node.code;
        PlayerHarness.OpenFixture(path, 6);
        Assert.True(Ch(code).isCombineNode && Ch(code).LineControllers.Count == 2);
    }

    [Fact]
    public void TheNodeDragsInsideItsChamberSnappingToTheCentre()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        b.ApplyChamberSize(new Vector2(5000, 5000)); // 72 units across: room beyond the 25-unit snap
        Click(At(b));
        // The edit-connections button enters a mode in which B's node is shown and can be dragged.
        Commands.Run("press EditConnectionsButton");
        Assert.True(App.selectionManager.currentMode == SelectionManager.Mode.editConnections && b.node.enabled);
        RectTransform node = b.node.rectTransform;
        int steps = Steps;
        // Drags along x, in local units scaled to world. 0 + 30 = 30 stays put; 30 + 30 = 60 stops
        // at 35.5, inside the half-width of 36; 35.5 - 20 = 15.5 is within the 25-unit snap and
        // lands on 0. Positions are read rounded to one decimal.
        foreach (var (dx, x) in new[] { (30f, 30f), (30f, 35.5f), (-20f, 0f) }) // free, clamped, snapped
        {
            Drag(node.position, new Vector3(dx * b.transform.lossyScale.x, 0));
            Assert.Equal((x, "Move Chamber Node"), (Mathf.Round(node.localPosition.x * 10) / 10, Last));
        }
        // Each drag is one record.
        Assert.Equal(steps + 3, Steps);
        // Return leaves the mode and goes back to drag selection.
        Key("Return");
        Assert.Equal(SelectionManager.Mode.drag, App.selectionManager.currentMode);
        Undo(); // history is locked while editing
        // Undo reverts only the last drag, from the snapped 0 back to 35.5.
        Assert.Equal(35.5f, node.localPosition.x, 2);
        // B's vertex in its pipe follows the node, not B's centre.
        Assert.True(Near(b.line.lineRenderer.GetPosition(b.line.dots.IndexOf(b)), node.position));
    }

    [Fact]
    public void TheDimensionToolMeasuresBetweenChambers()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties a = Ch("A"), c = Ch("C");
        DimensionTool dim = App.dimTool;
        Click(At(c)); // a selected chamber is dropped from the selection when the tool comes on
        Commands.Run("press DimensionButton");
        int dims = App.saveManager.DimensionParent.childCount;
        // The first click on A puts the first bracket at A's centre without selecting A.
        Click(At(a));
        Assert.True(!a.isSelected && Near(At(a), dim.firstBracketPreview.position));
        // One unit from C, the second bracket snaps to C's centre; forty units away, it no longer
        // does.
        Move(At(c) + Vector3.right);
        Assert.True(Near(c.transform.position, dim.secondBracketPreview.position));
        Move(At(c) + new Vector3(40, 0));
        Assert.False(Near(c.transform.position, dim.secondBracketPreview.position));
        // Clicking C adds the dimension as one record and hides the second bracket preview.
        Click(At(c));
        Assert.Equal((dims + 1, "Add Dimension", false), (App.saveManager.DimensionParent.childCount, Last, dim.secondBracketPreview.gameObject.activeSelf));
        Assert.Contains("text=\"19.64m\"", Commands.Dump("DimensionParent")); // A-C is √2 × the fixture's 13.89m
        Undo();
        Assert.Equal(dims, App.saveManager.DimensionParent.childCount);
        // The tool is switched off in each of three ways (its own button, Escape and the select
        // button) and turned back on each time.
        foreach (string off in new[] { "press DimensionButton", "key Escape", "press SelectButton" })
        {
            Commands.Run(off);
            Assert.False(dim.isDimensionTool);
            Commands.Run("press DimensionButton");
            Assert.True(dim.isDimensionTool);
        }
    }

    [Fact]
    public void TypingALabelRecordsEachFinishedEdit()
    {
        PlayerHarness.OpenFixture();
        PropertiesScript label = Ch("B").textProperties;
        App.saveManager.hasUnsavedChanges = false;
        int steps = Steps;
        // Clicking the reference field and typing 7 turns "MH2" into "MH27".
        Click(At(label.RefInputField));
        Commands.Run("type 7");
        // Tab commits the reference as one record, marks the drawing changed and moves the focus
        // to the IL field.
        Key("Tab");
        Assert.True(label.ILInputField.isFocused);
        Assert.Equal(("Edit Chamber Reference Text", steps + 1, true), (Last, Steps, App.saveManager.hasUnsavedChanges));
        App.saveManager.hasUnsavedChanges = false;
        Commands.Run("type 5");
        // Return commits the IL text and takes the focus away.
        Key("Return");
        Assert.Equal(("Edit IL Text", steps + 2, true, false), (Last, Steps, App.saveManager.hasUnsavedChanges, label.ILInputField.isFocused));
        Engine.Frames(2);
        // After two frames, the label has been resized to its reference text's preferred width
        // plus 25.
        float fit = label.RefInputField.textComponent.GetPreferredValues().x + 25;
        Assert.Equal(("MH27", "5", fit), (label.RefInputField.text, label.ILInputField.text, ((RectTransform)label.transform).rect.width));
        Undo();
        Undo();
        // Two undos restore the fixture texts.
        Assert.Equal(("MH2", "CL 9.80"), (label.RefInputField.text, label.ILInputField.text));

        Click(At(Ch("B"))); // the chamber selected first: Tab still moves on
        Click(At(label.RefInputField));
        Key("Tab");
        Assert.True(label.ILInputField.isFocused);

        // An edit of a field that undo emptied starts from the empty text.
        Click(At(label.RefInputField));
        // Three backspaces empty "MH2".
        Commands.Run("type \b\b\b");
        // In round X, the first click away commits the empty text; X is then typed, committed and
        // undone, back to empty. In round Y, Y is typed, committed and undone, and the text goes
        // back to empty rather than to X.
        foreach (string text in new[] { "X", "Y" })
        {
            Click(new Vector3(900, 300)); // ends the edit
            Click(At(label.RefInputField));
            Commands.Run("type " + text);
            Click(new Vector3(900, 300));
            Undo();
        }
        Assert.Equal("", label.RefInputField.text);
    }

    [Fact]
    public void TheLabelDragsWithinReachAndItsLeaderShowsPast18AndHidesUnder14()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        Transform label = b.ReferenceText.transform;
        LineRenderer leader = label.GetComponentInChildren<LineRenderer>();
        Vector3 start = label.position;
        int steps = Steps;
        // The label is dragged by its reference field, 60 along x.
        Drag(At(b.textProperties.RefInputField), new Vector3(60, 0));
        Vector3 moved = label.position;
        Assert.InRange(moved.x - start.x, 40, 60); // from where the drag began, past the threshold
        // It moves only horizontally, and the leader line shows with three points.
        Assert.True(moved.y == start.y && leader.enabled && leader.positionCount == 3);
        Assert.Equal(("Move Chamber Reference", steps + 1), (Last, Steps));
        // A 500-unit drag is held at 300 units from B's centre.
        Drag(At(b.textProperties.RefInputField), new Vector3(500, 0));
        Assert.Equal(300f, Vector3.Distance(label.position, b.transform.position), 2);
        // Each drag undoes on its own: first back to the 60-unit spot, then to the start.
        Undo();
        Assert.Equal(moved, label.position);
        Undo();
        Assert.Equal((start, steps), (label.position, Steps));

        // The world y of B's top edge is its centre plus the rect's top times the scale.
        float top = b.transform.position.y + ((RectTransform)b.transform).rect.yMax * b.transform.lossyScale.y;
        // The gaps above the top edge, in order, show the hysteresis. Coming up from hidden, 13.5
        // and 17 stay hidden and 18.5 shows the leader; 15 keeps it shown, and 13.5 hides it
        // again.
        foreach (var (gap, shown) in new[] { (13.5f, false), (17f, false), (18.5f, true), (15f, true), (13.5f, false) })
        {
            label.position = new Vector3(b.transform.position.x, top + gap); // straight above: its bottom centre
            // The leader is recomputed for each label position before it is read.
            b.textProperties.UpdateReferenceLeader();
            Assert.Equal(shown, leader.enabled);
        }
    }
}
