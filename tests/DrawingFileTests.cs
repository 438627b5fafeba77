/*
 * Exercises drawing files end to end. Each test starts the player, answers its file dialog in
 * advance with PlayerHarness.Answer and presses File menu buttons, then reads the program's log
 * for its prompts and the saved files for their content. The constructor hooks Engine.OnLog so
 * every log line lands in log while still reaching the earlier handler. Dispose restores that
 * handler and clears the OFFLINE and MAP_BASE_URL variables the map test sets. Open waits on the
 * log for the end of a load, and Decrypt turns a saved .drainage file back into JSON to compare
 * with the JSON fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

/// <summary>Saving, opening and auto-saving drawing files, time since last save, the map.</summary>
public class DrawingFileTests : IDisposable
{
    /// <summary>
    /// Log lines from this test instance only; Open reads on from the count it had at the start.
    /// </summary>
    readonly List<string> log = new List<string>();
    /// <summary>
    /// The handler in place when the test was built, kept so it can be chained to and restored.
    /// </summary>
    readonly Action<string> previous = Engine.OnLog;
    static readonly string FixturePath = PlayerHarness.Fixture("drawing.json");

    public DrawingFileTests() => Engine.OnLog = line => { log.Add(line); previous?.Invoke(line); };

    public void Dispose()
    {
        Engine.OnLog = previous;
        Environment.SetEnvironmentVariable("OFFLINE", null);
        Environment.SetEnvironmentVariable("MAP_BASE_URL", null);
    }

    static SaveManager Saver => GlobalRefs.App.saveManager;
    /// <summary>
    /// GameObject.Find returns only active objects, so this tells whether a panel is showing.
    /// </summary>
    static bool Active(string name) => GameObject.Find(name) != null;

    /// <summary>File › Open on the path (or the File menu's button named), then frames until the load has finished and settled.</summary>
    void Open(string path, string button = "OpenButton")
    {
        // Only log lines after this point count, so a prompt from an earlier open cannot end the
        // wait.
        int from = log.Count;
        PlayerHarness.Answer(path);
        Commands.Run("press FileButton");
        Commands.Run("press " + button);
        // The progress panel is up as soon as the open starts.
        Assert.True(Active("ProgressPanel"));
        // Waits for a success prompt ("Opened ...") or a failure prompt beginning "File", such as
        // not found or corrupted, then gives the load forty more frames to settle.
        PlayerHarness.FramesUntil(() => log.Skip(from).Any(l => l.StartsWith("[Prompt] Opened") || l.StartsWith("[Prompt] File")));
        Engine.Frames(40);
        Assert.False(Active("ProgressPanel"));
        Assert.True(Active("EventSystem"));
    }

    void SaveAs(string answer)
    {
        PlayerHarness.Answer(answer);
        Commands.Run("press FileButton");
        Commands.Run("press SaveAsButton");
    }

    /// <summary>A copy of the fixture, changed by edit, as a file in the test's folder.</summary>
    static string FixtureCopy(string name, Action<JsonNode> edit = null)
    {
        JsonNode drawing = JsonNode.Parse(File.ReadAllText(FixturePath));
        // With edit left null, the copy is unchanged.
        edit?.Invoke(drawing);
        string path = PlayerHarness.TempFile(name);
        File.WriteAllText(path, drawing.ToJsonString());
        return path;
    }

    /// <summary>A .drainage file is Base64 of the AES-encrypted JSON.</summary>
    static JsonNode Decrypt(string path)
    {
        using Aes aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes("0123456789ABCDEF0123456789ABCDEF");
        // The key is 32 bytes, so AES-256, and the IV is 16 bytes; DecryptCbc removes PKCS7
        // padding by default.
        byte[] plain = aes.DecryptCbc(Convert.FromBase64String(File.ReadAllText(path)), Encoding.UTF8.GetBytes("ABCDEF0123456789"));
        return JsonNode.Parse(Encoding.UTF8.GetString(plain));
    }

    [Fact]
    public void TheFixtureSavedAsAndReopenedInAFreshSceneIsTheSameDrawing()
    {
        // A fresh scene, then the JSON fixture opened through the menu.
        PlayerHarness.Start();
        Open(FixturePath);
        string shown = Commands.Dump("Drawing");
        // The dump must hold one item of each kind the fixture draws.
        foreach (string part in new[] { "Chamber C", "text=\"MH2\"", "Pipe 2", "Square", "Circle", "LineShape", "SiteBoundary",
                     "Plot", "Road_Straight", "Tree", "13.89m", "Site notes", "Crack here", "InsertedImagePrefab", "Fixture Street" })
            Assert.Contains(part, shown);

        string saved = PlayerHarness.TempFile("copy.drainage");
        // The answer has no extension; the file is written as copy.drainage, and the prompt uses
        // the bare name.
        SaveAs(PlayerHarness.TempFile("copy"));
        Assert.Contains("[Prompt] 'copy' Saved Successfully", log);
        // The recent-drawings list records the saved file's full path.
        Assert.Contains(saved, File.ReadAllText(PlayerHarness.TempFile("RecentDrawings.json")));
        JsonNode first = Decrypt(saved), fixture = JsonNode.Parse(File.ReadAllText(FixturePath));
        // Each environment list, the title blocks and the legend come through the save unchanged,
        // and the grid size is 20.
        foreach (string list in new[] { "dimensions", "plots", "squares", "circles", "lines", "siteBoundaries", "textboxes", "insertedImages" })
            Assert.True(JsonNode.DeepEquals(fixture["Environment"][0][list], first["Environment"][0][list]), list);
        Assert.True(JsonNode.DeepEquals(fixture["TitleBlocks"], first["TitleBlocks"]));
        Assert.True(JsonNode.DeepEquals(fixture["Legend"], first["Legend"]));
        Assert.Equal(20, (int)first["Drawinging"][0]["gridsize"]);

        // A second fresh scene reopens the saved file and must show the same dump.
        PlayerHarness.Start();
        Open(saved);
        Assert.Contains("[Prompt] Opened 'copy'", log);
        Assert.Equal(shown, Commands.Dump("Drawing"));
        SaveAs(PlayerHarness.TempFile("again"));
        JsonNode second = Decrypt(PlayerHarness.TempFile("again.drainage"));
        // lastSaved and the filename ("copy" against "again") may differ; with them removed, the
        // two saves must be equal.
        foreach (JsonNode file in new[] { first, second })
        {
            file.AsObject().Remove("lastSaved");
            file["Drawinging"][0].AsObject().Remove("filename");
        }
        Assert.True(JsonNode.DeepEquals(first, second));
    }

    [Fact]
    public void OpeningADrawingReplacesTheOneOnTheCanvasAndEmptiesTheHistory()
    {
        PlayerHarness.Start();
        Open(FixturePath);
        string shown = Commands.Dump("Drawing");
        // The loop runs once through the Open button and once through the first recent-drawings
        // entry.
        foreach (string button in new[] { "OpenButton", "RecentDrawing1" })
        {
            Vector3 chamber = GameObject.Find("Chamber A").transform.position;
            // Dragging chamber A changes the drawing and adds history before each reopen.
            Commands.Drag(chamber.x, chamber.y, chamber.x + 60f, chamber.y - 60f);
            // Reopening shows the fixture again and leaves nothing to undo, with the Undo button
            // disabled.
            Open(FixturePath, button);
            Assert.Equal(shown, Commands.Dump("Drawing"));
            Assert.False(ActionManager.Instance.CanUndo || GameObject.Find("UndoButton").GetComponent<UnityEngine.UI.Button>().interactable);
        }
    }

    [Fact]
    public void SaveAsksForAPathOnlyWhenItMustAndPromptsOnEmptyDrawingOrBlankName()
    {
        PlayerHarness.Start();
        // An empty scene has no save time, and Ctrl+S only prompts.
        Assert.False(Saver.TryGetTimeSinceLastSave(out _));
        Commands.Run("key LeftControl S");
        Assert.Contains("[Prompt] Drawing is empty! Nothing to Save.", log);

        // Opened from a file of the drawing's own name: Ctrl+S writes it back without the dialog.
        string path = FixtureCopy("FixtureDrawing.drainage");
        Open(path);
        // Over 300 days since the last save, so the time comes from the file's stored save, not
        // from the moment of opening.
        Assert.True(Saver.TryGetTimeSinceLastSave(out TimeSpan sinceFixture));
        Assert.True(sinceFixture > TimeSpan.FromDays(300));
        // A blank answer is queued, and the save below must not use a dialog.
        PlayerHarness.Answer("");
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // dates as "14.12.26"
        Commands.Run("key LeftControl S");
        // The previous culture is restored right after the save.
        System.Globalization.CultureInfo.CurrentCulture = culture;
        Assert.Contains("[Prompt] 'FixtureDrawing' Saved Successfully", log);
        Assert.Equal("FixtureDrawing", (string)Decrypt(path)["Drawinging"][0]["filename"]);
        Assert.True(Saver.TryGetTimeSinceLastSave(out TimeSpan sinceSave));
        // The save time is renewed by the save.
        Assert.True(sinceSave < TimeSpan.FromMinutes(2));

        // A changed name brings the dialog; a path with no name is refused.
        Commands.Run("press DrawingName");
        // Renaming the drawing makes the next Ctrl+S ask for a path.
        Commands.Run("type Renamed");
        Commands.Run("key Return");
        // A path that is only the extension has an empty name: it is refused with a prompt, and no
        // file is written.
        PlayerHarness.Answer(PlayerHarness.TempFile(".drainage"));
        Commands.Run("key LeftControl S");
        Assert.Contains("[Prompt] Please enter a valid drawing name.", log);
        Assert.False(File.Exists(PlayerHarness.TempFile(".drainage")));
        // A proper answer saves under the new name, which is stored in the file.
        PlayerHarness.Answer(PlayerHarness.TempFile("Renamed"));
        Commands.Run("key LeftControl S");
        Assert.Equal("Renamed", (string)Decrypt(PlayerHarness.TempFile("Renamed.drainage"))["Drawinging"][0]["filename"]);

        // A write that fails says so, and the recent list does not get the file.
        SaveAs(PlayerHarness.TempFile("missing/Lost"));
        // The failure prompt names 'Lost', the file name from the path.
        Assert.Contains(log, l => l.StartsWith("[Prompt] Unable To Save 'Lost'"));
        // The recent list under persistentDataPath does not get it.
        Assert.DoesNotContain("Lost", File.ReadAllText(Path.Combine(Application.persistentDataPath, RecentDrawingManager.RecentFileName)));
    }

    [Fact]
    public void OpenPromptsOnAMissingOrCorruptFileAndKeepsTheDrawing()
    {
        PlayerHarness.OpenFixture();
        // Opening a missing path gives a prompt.
        Open(PlayerHarness.TempFile("gone.drainage"));
        Assert.Contains("[Prompt] File not found. Please check the path and try again.", log);
        string corrupt = PlayerHarness.TempFile("corrupt.drainage");
        // It ends in braces, which are not Base64 characters, so the file cannot be read.
        File.WriteAllText(corrupt, "bm90IGEgZHJhd2luZw{{");
        Open(corrupt);
        Assert.Contains("[Prompt] File is corrupted or unreadable.", log);
        // The fixture's three chambers stay on the canvas through both failed opens.
        Assert.Equal(3, GlobalRefs.App.saveManager.DotParent.childCount);
    }

    [Fact]
    public void APlainJsonFileWithoutRunsKeepsEveryPipeAndEmptyPipesAreCleanedUp()
    {
        // Pipes 1-5 chain A to F, listed from the middle; pipes 6-8 branch at H.
        PlayerHarness.Start();
        Open(FixtureCopy("noruns.json", d =>
        {
            // With the Runs list removed, runs have to be built from the pipes' chamber codes.
            d.AsObject().Remove("Runs");
            JsonArray dots = d["Dots"].AsArray(), lines = d["Lines"].AsArray();
            // Seven copies of the third dot, coded D to J.
            foreach (char code in "DEFGHIJ")
            {
                JsonNode dot = dots[2].DeepClone();
                dot["code"] = code.ToString();
                dots.Add(dot);
            }
            JsonNode template = lines[1].DeepClone();
            lines.Clear();
            // Each string is pipe number, from code, to code: "3CD" becomes P3, "Pipe 3", from C
            // to D.
            foreach (string pipe in new[] { "3CD", "1AB", "2BC", "4DE", "5EF", "6GH", "7HI", "8HJ" })
            {
                JsonNode line = template.DeepClone();
                line["code"] = "P" + pipe[0];
                line["Line_Name"] = "Pipe " + pipe[0];
                line["dotCodes"] = new JsonArray(pipe[1].ToString(), pipe[2].ToString());
                lines.Add(line);
            }
        }));
        Transform runs = GlobalRefs.App.saveManager.LineParent;
        // The first run comes out in flow order 1 to 5 even though pipe 3 was listed first, and
        // the branch at H forms a second run.
        Assert.Equal("Pipe 1,Pipe 2,Pipe 3,Pipe 4,Pipe 5", string.Join(",", runs.GetChild(0).Cast<Transform>().Select(t => t.name)));
        Assert.Equal("Pipe 6,Pipe 7,Pipe 8", string.Join(",", runs.GetChild(1).Cast<Transform>().Select(t => t.name)));

        // A pipe in a run whose chambers are missing is removed when the drawing is saved.
        PlayerHarness.Start();
        // The copy is named FixtureDrawing.drainage so that Ctrl+S writes it back without a
        // dialog.
        Open(FixtureCopy("FixtureDrawing.drainage", d =>
        {
            JsonNode line = d["Lines"][1].DeepClone();
            line["code"] = "P9";
            line["Line_Name"] = "Empty Pipe";
            line["dotCodes"] = new JsonArray("Y", "Z");
            d["Lines"].AsArray().Add(line);
            // P9 joins the first run but names chambers Y and Z, which the drawing lacks.
            d["Runs"][0]["lineCodes"].AsArray().Add("P9");
        }));
        Assert.True(Active("Empty Pipe"));
        // Saving removes the empty pipe, while the real pipes stay.
        Commands.Run("key LeftControl S");
        Assert.False(Active("Empty Pipe"));
        Assert.True(Active("Pipe 2"));
    }

    [Fact]
    public void QuitAutoSavesOnlyUnsavedChanges()
    {
        PlayerHarness.Start();
        Open(FixturePath);
        // Quitting right after opening, with nothing changed, leaves no backup folder.
        Commands.Run("quit");
        string folder = Path.Combine(PlayerHarness.DataPath, "AutoSaveBackUp");
        Assert.False(Directory.Exists(folder));

        // keepData keeps the data folder where the backup is looked for.
        PlayerHarness.Start(keepData: true);
        Open(FixturePath);
        Vector3 chamber = GameObject.Find("Chamber A").transform.position;
        // The drag marks the drawing changed.
        Commands.Drag(chamber.x, chamber.y, chamber.x + 60f, chamber.y - 60f);
        Assert.True(Saver.hasUnsavedChanges);
        Commands.Run("quit");
        // There is exactly one backup named after the drawing, and in it chamber A is no longer at
        // the fixture's x of -400.
        string backup = Assert.Single(Directory.GetFiles(folder, "AutoSave_FixtureDrawing_*.drainage"));
        JsonNode moved = Decrypt(backup)["Dots"].AsArray().First(d => (string)d["code"] == "A");
        Assert.NotEqual(-400f, (float)moved["position"]["x"]);
    }

    [Fact]
    public void AMapDrawingReopensOfflineWithItsSavedPictureAndReconnectsToTheMapService()
    {
        // The map base URL points at a local ServiceRunner, and OFFLINE is set before the player
        // starts.
        using var service = new ServiceRunner();
        Environment.SetEnvironmentVariable("MAP_BASE_URL", service.BaseUrl + "/map");
        Environment.SetEnvironmentVariable("OFFLINE", "1");
        PlayerHarness.Start();
        Open(FixtureCopy("map.json", d =>
        {
            // Turns the map on at a location with size 64 by 48, and stores the first inserted
            // image's Base64 as the overlay picture.
            JsonNode info = d["Drawinging"][0];
            info["isGmapenabled"] = true;
            info["lat"] = 52.2;
            info["lon"] = -1.5;
            info["mapSize"] = new JsonObject { ["x"] = 64, ["y"] = 48 };
            d["OverlayIMG_String"] = (string)d["Environment"][0]["insertedImages"][0]["imageBase64"];
        }));
        // Offline, the map shows the saved picture, 4 pixels wide, and asks to reconnect.
        Texture map = GlobalRefs.App.googleMapScript.Display.texture;
        Assert.Equal(4, map.width);
        Assert.Contains("[Prompt] Please reconnect to internet to make changes to map!", log);

        // Once OFFLINE is cleared, the Reconnect button loads the map from the service at the
        // saved 64 by 48 size.
        Environment.SetEnvironmentVariable("OFFLINE", null);
        Commands.Run("press ReferenceMapTab");
        Commands.Run("press ReconnectButton");
        PlayerHarness.FramesUntil(() => GlobalRefs.App.googleMapScript.Display.texture.width == 64);
        Assert.Equal(48, GlobalRefs.App.googleMapScript.Display.texture.height);
    }
}
