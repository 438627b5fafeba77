/*
 * Drives the sample buttons of the started player scene. Each test queues answers with
 * PlayerHarness.Answer and presses a button by name through Commands.Run. It then checks either
 * the Text of a named output object or the files written to disk. An empty answer is treated as a
 * cancel, and failed reads are expected to leave earlier output unchanged.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartAndSamplesTests
{
    static Text Output(string name) => GameObject.Find(name).GetComponent<Text>();

    [Fact]
    public void OpenTextShowsTheFileAndAFailedReadLeavesTheText()
    {
        PlayerHarness.Start();
        string path = PlayerHarness.TempFile("note.txt");
        File.WriteAllText(path, "drain run A");
        PlayerHarness.Answer(path);
        Commands.Run("press OpenTextButton");
        // The text appears only after some frames, so frames are stepped until it is no longer
        // empty.
        PlayerHarness.FramesUntil(() => Output("OpenTextOutput").text != "");
        Assert.Equal("drain run A", Output("OpenTextOutput").text);

        PlayerHarness.Answer(PlayerHarness.TempFile("missing.txt"));
        Commands.Run("press OpenTextButton");
        // There is no new text to wait for here, so ten frames pass before the check that the old
        // text survived.
        Commands.Run("frames 10");
        Assert.Equal("drain run A", Output("OpenTextOutput").text);
    }

    [Fact]
    public void OpenSeveralJoinsTheTextsInOrderAndSkipsAFailedOne()
    {
        PlayerHarness.Start();
        string first = PlayerHarness.TempFile("a.txt"), second = PlayerHarness.TempFile("b.txt");
        File.WriteAllText(first, "one;");
        File.WriteAllText(second, "two");
        // The answers are second, a missing file, then first, so the expected "two" + "one;" =
        // "twoone;" shows that the order is kept and that the missing file adds nothing.
        PlayerHarness.Answer(second + ";" + PlayerHarness.TempFile("gone.txt") + ";" + first);
        Commands.Run("press OpenTextMultipleButton");
        PlayerHarness.FramesUntil(() => Output("OpenTextMultipleOutput").text != "");
        Assert.Equal("twoone;", Output("OpenTextMultipleOutput").text);
    }

    [Fact]
    public void SaveImageWritesARedPngAndCancelWritesNothing()
    {
        PlayerHarness.Start();
        string path = PlayerHarness.TempFile("sample");
        PlayerHarness.Answer(path);
        Commands.Run("press SaveImageButton");
        var texture = new Texture2D(2, 2);
        // The save answer has no extension, so the file is expected at path + ".png", and
        // LoadImage resizes the 2×2 texture to the image's 100×100.
        Assert.True(texture.LoadImage(File.ReadAllBytes(path + ".png")));
        Assert.Equal(100, texture.width);
        Assert.Equal(100, texture.height);
        Assert.Equal(Color.red, texture.GetPixel(50, 50));

        PlayerHarness.Answer("");
        Commands.Run("press SaveImageButton");
        // An empty answer must leave the first save as the only .png in DataPath.
        Assert.Single(Directory.GetFiles(PlayerHarness.DataPath, "*.png"));
    }

    [Fact]
    public void SaveTextWritesTheSampleSentenceAndCancelWritesNothing()
    {
        PlayerHarness.Start();
        string path = PlayerHarness.TempFile("out.txt");
        PlayerHarness.Answer("");
        Commands.Run("press SaveTextButton");
        Assert.False(File.Exists(path));

        PlayerHarness.Answer(path);
        Commands.Run("press SaveTextButton");
        Assert.Equal("Example text created by StandaloneFileBrowser", File.ReadAllText(path));
    }
}
