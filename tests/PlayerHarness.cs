using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the player's scene afresh for a test, in its own persistentDataPath, and answers the file
/// dialog stand-in from the test's lines.
/// </summary>
public static class PlayerHarness
{
    public static string DataPath { get; private set; }

    /// <summary>Starts the scene; keepData starts it again on the last run's persistentDataPath.</summary>
    public static void Start(bool keepData = false)
    {
        Engine.Reset();
        if (!keepData || DataPath == null)
            DataPath = Path.Combine(Path.GetTempPath(), "drainplan-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataPath);
        Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", DataPath);
        SceneBuilder.Build();
        Engine.Frame();
    }

    /// <summary>The lines the file dialog reads next.</summary>
    public static void Answer(params string[] lines)
    {
        Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
    }

    public static string TempFile(string name) => Path.Combine(DataPath, name);

    /// <summary>Starts the scene and opens tests/Data/drawing.json (or the drawing at path, holding that
    /// many chambers) through File › Open, as a user would.</summary>
    public static void OpenFixture(string path = null, int chambers = 3)
    {
        Start();
        Commands.Run("press FileButton");
        Answer(path ?? Fixture("drawing.json"));
        Commands.Run("press OpenButton");
        FramesUntil(() => GlobalRefs.App.saveManager.DotParent.childCount == chambers && !GlobalRefs.App.saveManager.isLoading);
        Engine.Frames(5);
    }

    /// <summary>The path of a data file from tests/Data, copied beside the test assembly.</summary>
    public static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>Runs frames until the condition holds (coroutines waiting on I/O), at most a few seconds.</summary>
    public static void FramesUntil(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < until)
        {
            Engine.Frame();
            System.Threading.Thread.Sleep(5);
        }
    }
}
