/*
 * Checks undo and redo on the fixture through keyboard commands, the Undo and Redo buttons, and
 * direct reads of ActionManager.Instance. The helpers act at an element's world centre. Drag
 * offsets by (dx, dx / 2), Run adds two frames after its commands, and Interactable reads only the
 * first line of a button's dump. Chambers are looked up by code on each use, so a deleted one
 * reads as null and a restored one is found afresh.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Undo and redo on the fixture drawing (chambers A-B-C, pipes P1 A-B and P2 B-C in "Run 1"),
/// driven through Ctrl+Z / Ctrl+Y and the Undo/Redo buttons.
/// </summary>
public class UndoRedoTests
{
    const string Undo = "key LeftControl Z", Redo = "key LeftControl Y";
    static ActionManager Am => ActionManager.Instance;
    static ChamberProperties Ch(string code) => Am.FindChamberByCode(code);
    static Vector3 At(Component c)
    {
        var k = new Vector3[4];
        c.GetComponent<RectTransform>().GetWorldCorners(k);
        return (k[0] + k[2]) * 0.5f;
    }
    static void Click(Component c) { Vector3 p = At(c); Commands.Click(p.x, p.y); }
    static void Drag(Component c, float dx) { Vector3 p = At(c); Commands.Drag(p.x, p.y, p.x + dx, p.y + dx / 2); }
    static void Run(params string[] lines) { foreach (string line in lines) Commands.Run(line); Engine.Frames(2); }
    static bool Interactable(string name) => !Commands.Dump(name).Split('\n')[0].Contains("interactable=false");
    static T Element<T>(Transform parent) where T : Component => parent.GetComponentInChildren<T>();

    static void EditReference(string code, string typed)
    {
        Click(Ch(code));
        Click(Ch(code).ReferenceInputField);
        Run("type " + typed, "key Return");
    }

    [Fact]
    public void AGroupIsOneStepAndANewActionClearsRedo()
    {
        PlayerHarness.OpenFixture();
        EditReference("B", "X9");
        Click(Ch("B"));
        Run("key Delete");
        Assert.Null(Ch("B"));

        // The reference edit joins the delete's group: one step brings B back with its old text.
        Run(Undo);
        Assert.Equal("MH2", Ch("B").ReferenceInputField.text);
        // After that single step, nothing is left to undo.
        Assert.False(Am.CanUndo);
        Run(Redo);
        Assert.Null(Ch("B"));
        Run(Undo);

        Drag(Ch("B"), 60f);
        Vector3 moved = Ch("B").transform.localPosition;
        // B was restored by the undo above, and the fresh drag must empty redo, so the Redo below
        // leaves B where the drag put it instead of deleting it.
        Assert.False(Am.CanRedo);
        Run(Redo);
        Assert.NotNull(Ch("B"));
        Assert.Equal(moved, Ch("B").transform.localPosition);
    }

    [Fact]
    public void TheButtonsFollowTheHistoryAndNothingHappensInEditMode()
    {
        PlayerHarness.OpenFixture();
        // A freshly opened fixture starts with nothing to undo or redo.
        Assert.False(Interactable("UndoButton") || Interactable("RedoButton"));
        Drag(Ch("B"), 60f);
        Vector3 moved = Ch("B").transform.localPosition;
        Assert.True(Interactable("UndoButton") && !Interactable("RedoButton"));

        Run("press UndoButton");
        // (-200, 200, 0) is B's position in the fixture before the drag.
        Assert.Equal(new Vector3(-200, 200, 0), Ch("B").transform.localPosition);
        Assert.True(!Interactable("UndoButton") && Interactable("RedoButton"));
        Run("press RedoButton");
        Assert.Equal(moved, Ch("B").transform.localPosition);

        Click(Ch("B"));
        Run("press EditConnectionsButton");
        Assert.True(GlobalRefs.App.interfaceManager.editModeUI.activeSelf);
        // With the edit connections panel open, neither Ctrl+Z nor the Undo button moves B.
        Run(Undo, "press UndoButton");
        Assert.Equal(moved, Ch("B").transform.localPosition);
        // After Return, Ctrl+Z works again and B goes back.
        Run("key Return", Undo);
        Assert.Equal(new Vector3(-200, 200, 0), Ch("B").transform.localPosition);
    }

    [Fact]
    public void AReferenceRestyleAndItsHighlightGoBack()
    {
        PlayerHarness.OpenFixture();
        ChamberProperties b = Ch("B");
        RectTransform box = b.ReferenceText.GetComponent<RectTransform>();
        Click(b);
        Click(b.ReferenceInputField);
        Vector2 before = box.sizeDelta;
        Run("press FontSizeUpButton");
        // The font size goes from 12 to 14, and the reference box resizes with it.
        Assert.Equal(14f, b.ReferenceInputField.textComponent.fontSize);
        Assert.NotEqual(before, box.sizeDelta);

        Run(Undo);
        Assert.Equal(12f, b.ReferenceInputField.textComponent.fontSize);
        Assert.Equal(before, box.sizeDelta);

        // No panel of this scene turns the highlight on: the label's own recorder is called.
        Image highlight = b.TextSelected.GetComponent<Image>();
        highlight.enabled = true;
        b.textProperties.recordChamberRefStyleAction(b.ReferenceInputField);
        Run(Undo);
        // The recorded state includes the highlight, so undo turns it off and redo turns it back
        // on.
        Assert.False(highlight.enabled);
        Run(Redo);
        Assert.True(highlight.enabled);
    }

    [Fact]
    public void APipeReferenceRestyleGoesBack()
    {
        PlayerHarness.OpenFixture();
        ReferenceScript reference = Am.FindLineByCode("P1").GetComponentInChildren<ReferenceScript>();
        TMPro.TMP_Text text = reference.PipeReference.textComponent;
        Click(text);
        Run("press BoldButton");
        // The fixture's P1 reference starts bold, so the Bold button clears it, and the step is
        // named after the pipe reference.
        Assert.Equal((TMPro.FontStyles.Normal, "[Pipe Reference] Text Style Change"), (text.fontStyle, Am.undoList.Last().actionName));
        Run(Undo);
        Assert.Equal(TMPro.FontStyles.Bold, text.fontStyle);
        Run(Redo);
        Assert.Equal(TMPro.FontStyles.Normal, text.fontStyle);
    }

    [Fact]
    public void ATextBoxTextEditAndResizeGoBackOneAtATime()
    {
        PlayerHarness.OpenFixture();
        Transform parent = GlobalRefs.App.saveManager.TextBoxParent;
        Click(Element<TextBoxScript>(parent).TextBoxField.textComponent);
        Run("type More notes", "click 1400 300");
        TextBoxScript box = Element<TextBoxScript>(parent);
        Assert.Equal("More notes", box.TextBoxField.text);
        // The resize is a second step: undo removes it but keeps the text, a further undo restores
        // "Site notes", and two redos bring both back.
        Drag(box.GetComponentInChildren<TransformBoxHandler>().R, 30f);
        Vector2 resized = Element<TextBoxScript>(parent).GetComponent<RectTransform>().sizeDelta;

        Run(Undo);
        box = Element<TextBoxScript>(parent);
        Assert.NotEqual(resized, box.GetComponent<RectTransform>().sizeDelta);
        Assert.Equal("More notes", box.TextBoxField.text);
        Run(Undo);
        Assert.Equal("Site notes", Element<TextBoxScript>(parent).TextBoxField.text);
        Run(Redo, Redo);
        box = Element<TextBoxScript>(parent);
        Assert.Equal("More notes", box.TextBoxField.text);
        Assert.Equal(resized, box.GetComponent<RectTransform>().sizeDelta);
    }

    [Fact]
    public void AFreeLabelsTextEditIsOneStep()
    {
        PlayerHarness.OpenFixture();
        LabelController label = Element<LabelController>(GlobalRefs.App.saveManager.LabelParent);
        int steps = Am.undoList.Count;
        Click(label.TextField.textComponent);
        Run("type Dig here", "key Return");
        // Typing followed by Return adds exactly one undo step, and undo gives back "Crack here".
        Assert.Equal(("Dig here", steps + 1), (label.TextField.text, Am.undoList.Count));
        Run(Undo);
        Assert.Equal("Crack here", Element<LabelController>(GlobalRefs.App.saveManager.LabelParent).TextField.text);
    }
}
