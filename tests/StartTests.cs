/*
 * Starts the scene with a log hook that records every line and runs five frames. It then checks
 * that nothing logged begins with "Exception" or "Error", that the frame settings changed, and
 * that every public static field of GlobalRefs holds an object.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheSceneStartsWithoutErrors_AppliesThePerformanceSettings_FillsGlobalRefs()
    {
        var lines = new List<string>();
        System.Action<string> previous = Engine.OnLog;
        Engine.OnLog = line => { lines.Add(line); previous?.Invoke(line); };
        // Starting from 1 makes the later check for 0 show that startup set it.
        QualitySettings.vSyncCount = 1;
        try
        {
            PlayerHarness.Start();
            Engine.Frames(5);
        }
        finally
        {
            Engine.OnLog = previous;
        }

        Assert.DoesNotContain(lines, l => l.StartsWith("Exception") || l.StartsWith("Error"));
        Assert.Equal((0, 60, true), (QualitySettings.vSyncCount, Application.targetFrameRate, Application.runInBackground));
        Assert.True(GlobalRefs.IsReady);
        Assert.Equal(Object.FindFirstObjectByType<UIServiceHub>(), GlobalRefs.App);
        foreach (FieldInfo field in typeof(GlobalRefs).GetFields(BindingFlags.Public | BindingFlags.Static))
            Assert.True((Object)field.GetValue(null) != null, "GlobalRefs." + field.Name + " is empty");
    }
}
