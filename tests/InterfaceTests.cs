/*
 * Runs the player scene and checks its interface after user-style input and direct calls: edit
 * mode, the status bar, the hotkey legend, the narrow-window layout, the export view, the cursor
 * and the road style panel. Static helpers find scene objects by name, compute a rect's world
 * centre for clicks, and record Engine.OnLog output while an action runs. Every test first
 * restarts the scene through PlayerHarness, because the helpers read whatever GlobalRefs.App holds
 * at the moment of use. Many checks compare exact rich-text strings, so any change to the bar or
 * pill formatting fails here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrainPlan;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Mode = CursorManager.Mode;

/// <summary>Edit mode and the interface, the cursor, the road style panel.</summary>
public class InterfaceTests
{
    /// <summary>
    /// Expression-bodied, so it is read again on every use and follows a restarted scene instead of
    /// holding a stale object.
    /// </summary>
    static UIServiceHub App => GlobalRefs.App;
    static InterfaceManager UI => App.interfaceManager;
    static string Bar => UI.runDataDisplayText.text;
    /// <summary>
    /// GameObject.Find returns only active objects, so this means "exists and is shown", not merely
    /// "exists".
    /// </summary>
    static bool On(string name) => GameObject.Find(name) != null;
    /// <summary>
    /// Throws a NullReferenceException when no active object has that name.
    /// </summary>
    static T Find<T>(string name) => GameObject.Find(name).GetComponent<T>();
    /// <summary>
    /// First throws if no chamber in the loaded drawing has the given code.
    /// </summary>
    static ChamberProperties Ch(string code) => App.saveManager.DotParent.GetComponentsInChildren<ChamberProperties>().First(c => c.code == code);
    static RoadScript Road => App.saveManager.RoadParent.GetComponentInChildren<RoadScript>();
    /// <summary>
    /// Includes inactive objects so the panel is found even while it is hidden.
    /// </summary>
    static RoadStyleEditor Panel => UnityEngine.Object.FindFirstObjectByType<RoadStyleEditor>(FindObjectsInactive.Include);
    static RoadToolSelector Icons => App.GetComponent<RoadToolSelector>();

    static Vector3 At(Component c)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order, so
        // k[0] and k[2] are opposite corners; corners (100,200) and (300,260) give a centre of
        // (200,230).
        var k = new Vector3[4];
        ((RectTransform)c.transform).GetWorldCorners(k);
        return (k[0] + k[2]) * 0.5f;
    }

    static void Click(Component c) => Commands.Click(At(c).x, At(c).y);

    /// <summary>
    /// The previous handler still receives every line, and the finally block restores it even when
    /// the action throws.
    /// </summary>
    static List<string> Logged(Action action)
    {
        var lines = new List<string>();
        Action<string> old = Engine.OnLog;
        Engine.OnLog = l => { lines.Add(l); old(l); };
        try { action(); } finally { Engine.OnLog = old; }
        return lines;
    }

    /// <summary>
    /// Run entries sit in the drain tab, so the tab is pressed before the entry.
    /// </summary>
    static void Menu(string entry) { Commands.Run("press DrainTab"); Commands.Run("press " + entry); }

    [Fact]
    public void EditModeShowsItsReasonAndDarkThemeThenClears()
    {
        PlayerHarness.Start();
        List<string> log = Logged(() => { UI.EnterEditMode("Edit Connections"); Engine.Frame(); });
        Assert.Equal("<b>Edit Mode</b> | Edit Connections", UI.EditModeText.text);
        // The pill is sized to the text's preferred width plus 10, compared to two decimals.
        Assert.Equal(UI.EditModeText.preferredWidth + 10f, UI.EditModePill.rect.width, 2);
        Assert.True(UI.EditModePill.rect.width > 70f && On("EditModePill"));
        // Entering edit mode hides the tools, the drain tab and the selection panel, and exiting
        // shows all three again.
        Assert.False(App.tb.ToolsUI.activeSelf || App.drainToolbar.drainTab.activeSelf || App.selectionManager.selectionPanel.activeSelf);
        Assert.Equal((Color)new Color32(15, 23, 42, 255), UI.ActionBarPanel.GetComponent<Image>().color);
        Assert.Equal(Color.white, App.zoomSlider.PercentageText.color);
        // The exit hint is logged once and then marked as seen in PlayerPrefs.
        Assert.Contains("[Prompt] Press <b>ENTER</b> to <b>finish the run</b>", log);
        Assert.Equal(1, PlayerPrefs.GetInt("HasSeenEditModeExitHint"));

        UI.ExitEditMode();
        // Exiting clears the flag, removes the pill and resets the reason to an empty string.
        Assert.False(UI.IsEditing || On("EditModePill") || UI.CurrentReason != "");
        Assert.True(App.tb.ToolsUI.activeSelf && App.drainToolbar.drainTab.activeSelf && App.selectionManager.selectionPanel.activeSelf);
        Assert.Equal(Color.white, UI.ActionBarPanel.GetComponent<Image>().color);

        // Without a reason the pill reads plain "Edit Mode"; the kept key stops the hint showing again.
        PlayerHarness.Start(keepData: true);
        log = Logged(() => { UI.EnterEditMode(); Engine.Frames(2); });
        Assert.Equal("<b>Edit Mode</b>", UI.EditModeText.text);
        Assert.DoesNotContain(log, l => l.Contains("finish the run"));
    }

    [Fact]
    public void StatusBarShowsTheRunAndThePipeConnection()
    {
        PlayerHarness.OpenFixture();
        Menu("GullyButton");
        Assert.True(On("RunHotkeys") && On("FinishHotkey") && !On("ConnectPipeHotkey"));
        // {0} is the length slot, filled by SetCurrentRunLength.
        string run = "Sewer Type: <b>Stormwater</b>   |   Node Type: <b><b>Rain Gully</b></b>   |   Direction: <b>Forward</b>   |   Line Type: <b>Default</b>   |   Length: <b>{0}</b>";
        Assert.Equal(string.Format(run, "--"), Bar);
        // 3.456 is shown to two decimals as "3.46 m"; a negative length falls back to "--".
        UI.SetCurrentRunLength(3.456f);
        Assert.Equal(string.Format(run, "3.46 m"), Bar);
        UI.SetCurrentRunLength(-2f);
        Assert.Equal(string.Format(run, "--"), Bar);
        UI.ExitEditMode();
        Assert.Equal(PlacementType.None, App.drainageTool.placementType);

        Menu("ConnectPipeButton");
        Assert.True(On("ConnectPipeHotkey") && !On("RunHotkeys") && !On("FinishHotkey"));
        // The connect-pipe bar has no length field, so setting a length leaves it unchanged.
        string empty = "Sewer: <b>Auto</b>   |   From: <b>--</b>   |   To: <b>--</b>";
        Assert.Equal(empty, Bar);
        UI.SetCurrentRunLength(5f);
        Assert.Equal(empty, Bar);

        // Under Auto the start chamber's sewer type wins, a freshly placed start takes the target's,
        // and a toolbar choice wins over both.
        ChamberProperties a = Ch("A"), c = Ch("C");
        // A is Foul in the fixture, so under Auto the start's Foul wins over C's Stormwater.
        c.sewerType = SewerType.Stormwater;
        UI.UpdateConnectPipeBar(a, c);
        Assert.Equal("Sewer: <b>Foul</b>   |   From: <b>Chamber A</b> (<b>IC Circle</b>)   |   To: <b>Chamber C</b> (<b>IC Circle</b>)", Bar);
        App.drainageTool.connectFromWasPlaced = true;
        UI.UpdateConnectPipeBar(a, c);
        Assert.StartsWith("Sewer: <b>Stormwater</b>", Bar);
        App.drainToolbar.CurrentFeatureSewerType = SewerType.Combined;
        UI.UpdateConnectPipeBar(a, c);
        Assert.StartsWith("Sewer: <b>Combined</b>", Bar);

        // A's line runs from A to B, as the bar text below shows.
        lineController pipe1 = a.line;
        UI.UpdateConnectPipeBarWithLine(c, pipe1);
        Assert.Equal("Sewer: <b>Combined</b>   |   From: <b>Chamber C</b> (<b>IC Circle</b>)   |   To: Line [<b>Chamber A</b> — <b>Chamber B</b>]", Bar);
        // When every chamber on the pipe is blind, the target reads "Blind Connection", and a null
        // start shows "--".
        foreach (ChamberProperties dot in pipe1.dots) dot.ChamberBlind = true;
        UI.UpdateConnectPipeBarWithLine(null, pipe1);
        Assert.EndsWith("From: <b>--</b>   |   To: Line [<b>Blind Connection</b>]", Bar);
    }

    [Fact]
    public void HotkeyLegendRowsActAsTheirKeysAndTabFlipsTheStyleDropDown()
    {
        PlayerHarness.Start();
        Menu("GullyButton");
        DrainageTool tool = App.drainageTool;

        // A legend row acts as its key: Space reverses the direction and its row is highlighted
        // with a 0.15 alpha.
        Commands.Run("press RunHotkeys/Space");
        Assert.Equal(Direction.Reverse, tool.currentDirection);
        Assert.Equal(0.15f, Find<Button>("RunHotkeys/Space").colors.normalColor.a, 3);
        // L steps the line type to Dashed, the second of four; pressing another row clears the
        // Space row's highlight.
        Commands.Run("press RunHotkeys/L");
        Assert.Equal(LineType.Dashed, tool.currentLineType);
        Assert.Equal("[2/4]", Find<TMP_Text>("RunHotkeys/L/index").text);
        Assert.Equal(0f, Find<Button>("RunHotkeys/Space").colors.normalColor.a, 3);
        Commands.Run("press RunHotkeys/LeftShift");
        Assert.Equal(PlacementType.Combine, tool.placementType);

        // Tab toggles the style drop-down open and shut.
        Commands.Run("key Tab");
        Assert.True(UI.styleHotKeyDropDown.isOn && On("StyleDropDownContent"));
        Commands.Run("key Tab");
        Assert.False(On("StyleDropDownContent"));

        // A row's name is read as a KeyCode whatever its case; a name that is none only warns.
        List<string> log = Logged(() => UI.OnHotkeyButtonClicked(new GameObject("Enter")));
        Assert.Contains("Warning: [HotkeyButton] Invalid key 'Enter'", log);
        Assert.True(UI.IsEditing);
        // The Return row finishes the run, leaving edit mode with placement reset to None.
        UI.OnHotkeyButtonClicked(GameObject.Find("FinishHotkey/Return"));
        Assert.False(UI.IsEditing || tool.placementType != PlacementType.None);
    }

    [Fact]
    public void NarrowWindowSwitchesToTheMinimalLayoutAboveARatioOfOneAndAHalf()
    {
        PlayerHarness.Start();
        // 1280/1024 is a ratio of 1.25, which selects the compact tabs.
        Commands.Run("screen 1280 1024");
        Engine.Frame();
        Assert.True(On("CompactTabs") && !On("DefaultTabs") && App.tabsHandler.isCompact);
        Assert.InRange(At(Find<RectTransform>("ViewLayersTabCompact")).x, 0f, 1280f);
        // The action bar spans the window, its ends and the side panels keep to the window's edges.
        foreach (GameObject panel in new[] { UI.ActionBarPanel, GameObject.Find("SelectButton"), GameObject.Find("Zoom"),
            App.chamberPropertiesManager.ChamberPropertiesUI, App.ShapeEditor.ShapeEditorUI })
        {
            var k = new Vector3[4];
            ((RectTransform)panel.transform).GetWorldCorners(k);
            // Left at or after 0, right at or before 1280, bottom at or above 0; the panel's name
            // is the failure message.
            Assert.True(k[0].x >= 0f && k[2].x <= 1280f && k[0].y >= 0f, panel.name);
        }

        // At 1500/1000, a ratio of exactly 1.5, the layout is still compact; 1520/1000 (1.52)
        // switches to the default tabs.
        Commands.Run("screen 1500 1000");
        Engine.Frame();
        Assert.True(On("CompactTabs"));
        Commands.Run("screen 1520 1000");
        Engine.Frame();
        Assert.True(On("DefaultTabs") && !On("CompactTabs") && !App.tabsHandler.isCompact);
    }

    [Fact]
    public void ExportViewFileMenusAndCentreAndFocus()
    {
        PlayerHarness.OpenFixture();
        // Kept so the name's position can be checked after export mode is left.
        float nameX = UI.drawingNameContainer.anchoredPosition.x;
        // Export mode hides the file menu and tools, relabels the button "Exit", moves the name to
        // x 0 and keeps only the view-layer and grid tabs.
        Commands.Run("press ExportButton");
        Assert.True(On("ContextTitle") && !UI.fileMenuContainer.gameObject.activeSelf && !App.tb.ToolsUI.activeSelf);
        Assert.True(UI.exportNavButtonText.text == "Exit" && UI.drawingNameContainer.anchoredPosition.x == 0f);
        Assert.True(On("ViewLayersTab") && On("GridSettingsTab") && !On("TextPresetTab") && !On("ReferenceMapTab"));
        Commands.Run("press ExportButton");
        Assert.False(On("ContextTitle") || UI.exportNavButtonText.text != "Export");
        Assert.Equal(nameX, UI.drawingNameContainer.anchoredPosition.x);
        Assert.True(On("TextPresetTab") && On("ReferenceMapTab") && App.tb.ToolsUI.activeSelf);

        Commands.Run("press FileButton");
        Assert.True(On("FileMenu"));
        // Closing the file menus also clears the menu script's active menu.
        UI.setFileMenus(false);
        Assert.True(!UI.fileMenu.activeSelf && App.menuScript.activeMenu == MenuScript.MenuType.None);

        RectTransform drawing = Find<RectTransform>("Drawing"), area = (RectTransform)drawing.parent;
        Vector3 centre = At(area);
        // The drag moves the drawing off its parent's centre so Center has something to undo.
        Commands.Run("drag 560 760 640 800");
        Assert.NotEqual(centre, At(drawing));
        Commands.Run("press ViewButton");
        Commands.Run("press CenterButton");
        Assert.Equal(centre, At(drawing));
        Commands.Run("press FocusButton");
        Assert.Equal(centre, At(drawing));
        // Focus scales to 0.9 of the smaller fit ratio; an area of 1000x600 and a drawing of
        // 500x400 give ratios 2 and 1.5, and so a scale of 1.35.
        Assert.Equal(0.9f * Mathf.Min(area.rect.width / drawing.rect.width, area.rect.height / drawing.rect.height), drawing.localScale.x, 3);
    }

    [Fact]
    public void CursorFollowsTheMouseAndHidesTheSystemCursorOnlyWhenItShould()
    {
        PlayerHarness.OpenFixture();
        CursorManager cursor = App.cursor;
        RectTransform world = cursor.worldCursor;
        // Clicking the road brings up its scale handles, one of which is hovered next.
        Click(Road);
        Vector3 pad = At(Find<RectTransform>("ScalePoints/R"));
        Commands.MoveTo(pad.x, pad.y);
        Assert.True(world.gameObject.activeSelf && cursor.currentMode == Mode.Scale && !Cursor.visible);
        // The last line of the dump reports the system cursor's visibility.
        Assert.EndsWith("Cursor visible=false" + Environment.NewLine, Commands.Dump(""));
        Commands.MoveTo(pad.x + 0.5f, pad.y + 0.5f);
        // Over a handle the world cursor sits on the raw mouse position, with no snapping.
        Assert.Equal(new Vector3(pad.x + 0.5f, pad.y + 0.5f, 0f), world.position);
        Commands.MoveTo(900, 300);
        Assert.True(!world.gameObject.activeSelf && Cursor.visible);

        // In dimension mode the cursor follows the grid-snapped world position instead, with a
        // bottom-centre pivot and the system cursor left visible.
        cursor.Dimension(true);
        Commands.MoveTo(903, 307);
        Assert.Equal(App.gridManager.GetMouseWorldPos(false, true), world.position);
        Assert.NotEqual(new Vector3(903, 307, 0), world.position);
        Assert.True(world.pivot == new Vector2(0.5f, 0f) && Cursor.visible);

        // Each visual, the mode it sets, and whether it hides the system cursor.
        var visuals = new (Action show, Mode mode, bool hides)[]
        {
            (cursor.Pan, Mode.Pan, true), (cursor.Zoom, Mode.Zoom, true), (() => cursor.RotateCursor(30f), Mode.Rotate, true),
            (() => cursor.ScaleCursor(45f), Mode.Scale, true), (cursor.Move, Mode.Move, false), (() => cursor.AddMode(), Mode.Add, false),
        };
        foreach (var v in visuals)
        {
            v.show();
            Assert.True(v.mode == cursor.currentMode && v.hides == !Cursor.visible);
            Commands.MoveTo(910, 311);
            Assert.Equal(new Vector3(910, 311, 0), world.position);
            // With dimension mode on, hiding a visual returns to Dimension mode and restores the
            // grid cursor's pivot and size.
            cursor.HideVisual();
            Assert.True(cursor.currentMode == Mode.Dimension && Cursor.visible);
            Assert.Equal((new Vector2(0.5f, 0f), new Vector2(140, 140)), (world.pivot, world.sizeDelta)); // the grid cursor's own
        }
        cursor.RotateCursor(30f);
        Assert.Equal(30f, world.eulerAngles.z, 2);

        // Default stops following, hides the world cursor and shows the system cursor.
        cursor.Default();
        Assert.True(!world.gameObject.activeSelf && cursor.followMode == CursorManager.FollowMode.None && Cursor.visible);
    }

    [Fact]
    public void RoadPanelReplacesTheRoadWithItsStyledPieceThenAChamberClickClosesIt()
    {
        PlayerHarness.OpenFixture();
        // Kept to check that the restyled piece takes the old road's place.
        Vector3 place = Road.transform.position;
        Click(Road);
        Assert.Same(Icons.straightTarmacIcon, Panel.tarmacIcon.sprite);
        Assert.Same(Icons.straightBrickIcon, Panel.brickIcon.sprite);
        // The current default style is marked, and its button is disabled.
        Assert.True(Panel.DefaultInd.activeSelf && !Panel.DefaultBttn.interactable);

        // The road is replaced rather than edited: one road remains, named with a _T suffix, and
        // the panel now targets it.
        Commands.Run("press RoadTarmacButton");
        Assert.Single(App.saveManager.RoadParent.GetComponentsInChildren<RoadScript>());
        Assert.True(Road.name == "Road_Straight_T" && Road.style == RoadScript.roadStyle.Tarmac && Road == Panel.targetRoad);
        Assert.Equal(place, Road.transform.position);
        Assert.True(Panel.TarmacInd.activeSelf && !Panel.DefaultInd.activeSelf && !Panel.TarmacButton.interactable);

        Commands.Run("press EncloseToggle");
        Assert.True(Road.IsEnclosed);
        // The enclosure is sized to the road, 200 by 60.
        Assert.Equal(new Vector2(200f, 60f), ((RectTransform)Road.enclosureParent).rect.size);   // fits the road
        // Changing to brick keeps the enclosure.
        Commands.Run("press RoadBrickButton");
        Assert.True(Road.name == "Road_Straight_B" && Road.IsEnclosed);

        // Clicking a chamber closes the open panels (ExitMenu) and opens the chamber's.
        UI.styleHotKeyDropDown.isOn = true;
        Click(Ch("B"));
        Assert.False(On("ShapeEditorPanel") || UI.styleHotKeyDropDown.isOn);
        Assert.Equal("Chamber B", Find<TMP_Text>("ChamberPropertiesPanel/Title").text);
    }

    [Fact]
    public void RoadPanelReadsTheShapeFromTheNameWithoutItsStyleSuffix()
    {
        PlayerHarness.OpenFixture();
        Click(Road);
        RoadToolSelector i = Icons;
        // The _B suffix is dropped before lookup, so bend_90 shows the bend icons whatever the
        // current style.
        Road.name = "Road_bend_90_B";
        Panel.Init();
        Assert.Same(i.bend90TarmacIcon, Panel.tarmacIcon.sprite);

        // An unknown shape warns and keeps the icons shown.
        Road.name = "Roundabout_T";
        // "Roundabout_T" loses its suffix, has no icon entry, and so only warns, leaving the
        // previous icons.
        List<string> log = Logged(() => Panel.Init());
        Assert.Contains("Warning: [RoadStyleEditor] No icon settings found for road type: Roundabout", log);
        Assert.Same(i.bend90TarmacIcon, Panel.tarmacIcon.sprite);
    }
}
