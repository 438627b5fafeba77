/*
 * Tests the licence panel and the metrics sessions through the running player, with a local
 * ServiceRunner whose address is passed in METRICS_BASE_URL. A licence is written encrypted under
 * a device ID to LicenseStore.FilePath, and the scene is then restarted with keepData so it reads
 * that file. Sessions are sent only after the LicenseManager is marked active; large
 * Engine.Frame(2f) steps move the player's timers forward, and FramesUntil waits for requests that
 * arrive over the network.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LicenceAndMetricsTests : IDisposable
{
    const string Key = "ABCD-EFGH-IJKL-1234";

    /// <summary>
    /// xUnit builds a new instance for each test, so the variable is cleared before and after every
    /// test.
    /// </summary>
    public LicenceAndMetricsTests() => Environment.SetEnvironmentVariable("METRICS_BASE_URL", null);

    public void Dispose() => Environment.SetEnvironmentVariable("METRICS_BASE_URL", null);

    /// <summary>Stores a licence for this device as the licence step of the program would.</summary>
    static void StoreLicence(string deviceId)
    {
        var licence = new LicenseStore.LocalLicense { licenseKey = Key, uniqueIdentifier = deviceId };
        // The JSON is encrypted with the same device ID that must later decrypt it.
        File.WriteAllText(LicenseStore.FilePath, LicenseCrypto.Encrypt(JsonUtility.ToJson(licence), deviceId));
    }

    static string ShownKey() => GameObject.Find("LicenseKeyText").GetComponent<TextMeshProUGUI>().text;

    /// <summary>
    /// Nothing is sent until the licence is active, as the inactive-licence test shows.
    /// </summary>
    static void Activate() => UnityEngine.Object.FindFirstObjectByType<LicenseManager>().isActive = true;

    [Fact]
    public void PanelShowsNoLicenceWithoutAStoredOne()
    {
        PlayerHarness.Start();
        Assert.Equal("No license found", ShownKey());
        Assert.False(GameObject.Find("LicenseVisibilityToggle").GetComponent<Toggle>().interactable);
        Assert.False(GameObject.Find("CopyLicenseButton").GetComponent<Button>().interactable);
    }

    [Fact]
    public void PanelMasksTheStoredKeyRevealsItAndCopiesIt()
    {
        PlayerHarness.Start();
        // Written, then read back on restart: all groups but the last are masked, giving
        // "****-****-****-1234".
        StoreLicence(SystemInfo.deviceUniqueIdentifier);
        PlayerHarness.Start(keepData: true);
        Assert.Equal("****-****-****-1234", ShownKey());

        Commands.Run("press LicenseVisibilityToggle");
        Assert.Equal(Key, ShownKey());

        // Cleared first so the copied key can only come from the button.
        GUIUtility.systemCopyBuffer = "";
        Commands.Run("press CopyLicenseButton");
        Assert.Equal(Key, GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void AnotherDevicesLicenceIsNotReadAsThisDevices()
    {
        PlayerHarness.Start();
        StoreLicence("another-device");
        // The file cannot be read with this device's ID, so the panel falls back to "No license
        // found".
        Assert.ThrowsAny<Exception>(() => LicenseStore.Load());
        PlayerHarness.Start(keepData: true);
        Assert.Equal("No license found", ShownKey());
    }

    [Fact]
    public void SessionStartHeartbeatAndEndReachTheService()
    {
        using var service = new ServiceRunner();
        Environment.SetEnvironmentVariable("METRICS_BASE_URL", service.BaseUrl);
        PlayerHarness.Start();
        StoreLicence(SystemInfo.deviceUniqueIdentifier);
        Activate();
        // FramesUntil stops after 10 seconds without failing; the assertions that follow report
        // the failure.
        PlayerHarness.FramesUntil(() => service.Sessions().GetArrayLength() == 1);
        JsonElement session = service.Sessions()[0];
        // Both hashes are 64 characters long, and the key's last group does not appear in them.
        Assert.Equal(64, session.GetProperty("licenseHash").GetString().Length);
        Assert.DoesNotContain("1234", session.GetProperty("licenseHash").GetString());
        Assert.Equal(64, session.GetProperty("deviceHash").GetString().Length);

        for (int i = 0; i < 60; i++) Engine.Frame(2f);
        PlayerHarness.FramesUntil(() => service.Sessions()[0].GetProperty("heartbeats").GetInt32() == 1);
        Assert.Equal(1, service.Sessions()[0].GetProperty("heartbeats").GetInt32());

        // Quitting does not mark the session ended at once; the next start sends the end, flagged
        // as normal.
        Commands.Run("quit");
        Assert.False(service.Sessions()[0].GetProperty("ended").GetBoolean());
        PlayerHarness.Start(keepData: true);
        Activate();
        PlayerHarness.FramesUntil(() => service.Sessions()[0].GetProperty("ended").GetBoolean());
        Assert.True(service.Sessions()[0].GetProperty("endedNormally").GetBoolean());
    }

    [Fact]
    public void UnsentSessionWaitsInTheQueueUntilTheServiceIsBack()
    {
        // Nothing listens on this port yet, so the session start cannot be delivered.
        int port = ServiceRunner.FreePort();
        Environment.SetEnvironmentVariable("METRICS_BASE_URL", "http://127.0.0.1:" + port);
        PlayerHarness.Start();
        StoreLicence(SystemInfo.deviceUniqueIdentifier);
        Activate();
        Commands.Run("frames 30");
        string queue = File.ReadAllText(PlayerHarness.TempFile("drainplan_metrics_queue.json"));
        // The undelivered start waits in the queue file with startSent false.
        Assert.Contains("\"startSent\":false", queue);

        using var service = new ServiceRunner(port);
        for (int i = 0; i < 16; i++) Engine.Frame(2f);
        PlayerHarness.FramesUntil(() => service.Sessions().GetArrayLength() == 1);
        // Once the service listens on the same port, the queued start arrives exactly once.
        Assert.Equal(1, service.Sessions().GetArrayLength());
    }

    [Fact]
    public void NothingIsSentWhileTheLicenceIsInactive()
    {
        using var service = new ServiceRunner();
        Environment.SetEnvironmentVariable("METRICS_BASE_URL", service.BaseUrl);
        PlayerHarness.Start();
        StoreLicence(SystemInfo.deviceUniqueIdentifier);
        // No Activate call here, so 120 large frames send nothing.
        for (int i = 0; i < 120; i++) Engine.Frame(2f);
        Assert.Equal(0, service.Sessions().GetArrayLength());
    }

    [Fact]
    public void WhileTheServiceRefusesAHeartbeatIsTriedOncePerRetryInterval()
    {
        int port;
        using (var service = new ServiceRunner())
        {
            port = service.Port;
            Environment.SetEnvironmentVariable("METRICS_BASE_URL", service.BaseUrl);
            PlayerHarness.Start();
            StoreLicence(SystemInfo.deviceUniqueIdentifier);
            Activate();
            // Waits until the start is recorded as sent; the using block then disposes the service
            // and frees the port.
            PlayerHarness.FramesUntil(() => File.Exists(PlayerHarness.TempFile("drainplan_metrics_queue.json"))
                && File.ReadAllText(PlayerHarness.TempFile("drainplan_metrics_queue.json")).Contains("\"startSent\":true"));
        }

        // The service now refuses: every request is answered 503, and counted.
        var refusing = new HttpListener();
        refusing.Prefixes.Add("http://127.0.0.1:" + port + "/");
        refusing.Start();
        int attempts = 0;
        var answerer = new Thread(() =>
        {
            try
            {
                // GetContext blocks until a request arrives; after refusing.Stop it throws, and
                // the catch ends the thread so Join can return.
                while (true)
                {
                    HttpListenerContext context = refusing.GetContext();
                    Interlocked.Increment(ref attempts);
                    context.Response.StatusCode = 503;
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        });
        answerer.Start();
        try
        {
            // After 53 large frames exactly one refused heartbeat has arrived, and 16 more frames
            // bring exactly one more.
            for (int i = 0; i < 53; i++) Engine.Frame(2f);
            Assert.Equal(1, AttemptsAfterSmallFrames(() => attempts));

            for (int i = 0; i < 16; i++) Engine.Frame(2f);
            Assert.Equal(2, AttemptsAfterSmallFrames(() => attempts));
        }
        finally
        {
            // Stopping first wakes the blocked GetContext, otherwise Join would wait forever.
            refusing.Stop();
            answerer.Join();
        }
    }

    /// <summary>Runs small frames until an attempt more arrives (or 10 s pass), then about a second more.</summary>
    static int AttemptsAfterSmallFrames(Func<int> attempts)
    {
        int before = attempts();
        var until = DateTime.UtcNow.AddSeconds(10);
        // Waits with 10 ms sleeps until the count changes or 10 seconds pass, then about a second
        // more (60 frames of 15 ms) so that any extra attempt is counted.
        while (attempts() == before && DateTime.UtcNow < until) { Engine.Frame(); Thread.Sleep(10); }
        for (int i = 0; i < 60; i++) { Engine.Frame(); Thread.Sleep(15); }
        return attempts();
    }
}
