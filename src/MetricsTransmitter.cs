/*
 * Records usage sessions for a licensed install and reports them to HTTP endpoints. It keeps a
 * queue of sessions in a JSON file under persistentDataPath, so records survive crashes and
 * offline periods. At startup the file is loaded and sessions left open by an earlier run are
 * closed; the component then polls until an active license matching this device appears and opens
 * a new session. Update adds active time and paces saves and sync attempts. SynchroniseMetrics
 * sends a start and then an end for each queued session, deletes the session once both succeed,
 * and then sends a heartbeat for the live session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public sealed class MetricsTransmitter : MonoBehaviour
{
    [Header("DrainPlan References")]
    [SerializeField] private LicenseManager licenseManager;
    [SerializeField] private UpdateManager updateManager;

    /// <summary>
    /// BuildUrl trims any trailing slash from this and appends the function name.
    /// </summary>
    [SerializeField]
    private string productionBaseUrl = "https://functions.drainplan.example";

    [SerializeField]
    private string emulatorBaseUrl = "http://127.0.0.1:5001/YOUR_PROJECT_ID/us-central1";

    [Header("Backend")]
    [SerializeField] private bool useLocalEmulator;

    [Header("Build")]
    [Tooltip("Enable this only in the separate legacy DrainPlan build.")]
    [SerializeField] private bool isLegacyBuild;

    [Header("Timing")]
    [SerializeField] private float heartbeatIntervalSeconds = 105f;
    [SerializeField] private float retryIntervalSeconds = 30f;
    [SerializeField] private float localSaveIntervalSeconds = 30f;

    [Header("Limits")]
    [SerializeField] private int requestTimeoutSeconds = 4;
    /// <summary>
    /// TrimStoredSessions clamps this to 10–100.
    /// </summary>
    [SerializeField] private int maximumStoredSessions = 50;
    /// <summary>
    /// Caps how many sessions may have a start or end accepted in one sync pass; a session whose
    /// start and end both succeed in the same pass counts once.
    /// </summary>
    [SerializeField] private int maximumSessionsPerSync = 5;

    [Header("Debug")]
    [SerializeField] private bool verboseLogging;

    private const string MetricsFileName = "drainplan_metrics_queue.json";
    private const float LicensePollIntervalSeconds = 2f;
    /// <summary>
    /// Caps each frame's share of active time, so a 30-second hitch adds only 2 seconds.
    /// </summary>
    private const float MaximumCountedFrameSeconds = 2f;

    private MetricsFile metricsFile;
    /// <summary>
    /// The live session. The same object is also an entry in metricsFile.sessions, so its changes
    /// are written by every save.
    /// </summary>
    private SessionRecord currentSession;
    private string metricsFilePath;
    /// <summary>
    /// Guards the whole sync pass, so at most one SynchroniseMetrics runs at a time.
    /// </summary>
    private bool networkRequestRunning;
    private bool applicationIsQuitting;
    private bool sessionStarted;
    private float heartbeatTimer;
    private float retryTimer;
    private float localSaveTimer;

    private void Awake()
    {
        // The path has to be set before loading. No session has started yet, so any open session
        // that recovery finds was left by an earlier run.
        metricsFilePath = Path.Combine(Application.persistentDataPath, MetricsFileName);
        LoadMetricsFile();
        RecoverInterruptedSessions();
        TrimStoredSessions();
    }

    private IEnumerator Start()
    {
        // Waiting one frame puts the reference lookup and the license poll after the first frame.
        yield return null;
        ResolveReferences();
        yield return WaitForLicensedSoftware();
    }

    private void Update()
    {
        if (!sessionStarted || currentSession == null || applicationIsQuitting)
        {
            return;
        }

        // Unscaled time keeps counting when Time.timeScale is changed.
        float frameSeconds = Mathf.Clamp(Time.unscaledDeltaTime, 0f, MaximumCountedFrameSeconds);
        currentSession.activeSeconds += frameSeconds;
        heartbeatTimer += frameSeconds;
        retryTimer += frameSeconds;
        localSaveTimer += frameSeconds;

        // A periodic save lets RecoverInterruptedSessions later date a crashed session from
        // lastLocalSeenAt.
        if (localSaveTimer >= localSaveIntervalSeconds)
        {
            localSaveTimer = 0f;
            UpdateCurrentLocalState();
            SaveMetricsFile();
        }

        // A heartbeat starts a sync only on the frame it falls due; while it stays unsent, the
        // retry interval paces the attempts.
        bool heartbeatDue = heartbeatTimer >= heartbeatIntervalSeconds
            && heartbeatTimer - frameSeconds < heartbeatIntervalSeconds;
        // The retry timer is reset at the top of each sync pass, so this fires at most once per
        // retry interval.
        bool retryDue = retryTimer >= retryIntervalSeconds;

        if ((heartbeatDue || retryDue) && !networkRequestRunning)
        {
            StartCoroutine(SynchroniseMetrics());
        }
    }

    private void OnApplicationPause(bool isPaused)
    {
        if (isPaused)
        {
            UpdateCurrentLocalState();
            SaveMetricsFile();
            return;
        }

        // With heartbeatTimer exactly at its interval, the next frame's heartbeatDue check is
        // false, because timer minus frameSeconds is not below the interval. retryTimer being due
        // starts the sync instead, and that pass sends the heartbeat because heartbeatTimer is at
        // or above the interval.
        heartbeatTimer = heartbeatIntervalSeconds;
        retryTimer = retryIntervalSeconds;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            UpdateCurrentLocalState();
            SaveMetricsFile();
            return;
        }

        // Regaining focus only forces a retry, so a heartbeat is sent only if one was already due.
        retryTimer = retryIntervalSeconds;
    }

    private void OnApplicationQuit()
    {
        applicationIsQuitting = true;
        // The session is closed as a normal end and saved; it is sent on a later run's sync.
        EndCurrentSession(true);
    }

    /// <summary>
    /// Polls every 2 real-time seconds until TryGetActiveLicense succeeds, opens exactly one
    /// session, and stops. The loop also ends once the application is quitting.
    /// </summary>
    private IEnumerator WaitForLicensedSoftware()
    {
        while (!applicationIsQuitting)
        {
            LicenseStore.LocalLicense license;
            if (TryGetActiveLicense(out license))
            {
                BeginNewSession(license);
                yield break;
            }

            yield return new WaitForSecondsRealtime(LicensePollIntervalSeconds);
        }
    }

    private void ResolveReferences()
    {
        if (licenseManager == null)
        {
            licenseManager = FindFirstObjectByType<LicenseManager>();
        }

        if (updateManager == null)
        {
            updateManager = FindFirstObjectByType<UpdateManager>();
        }
    }

    /// <summary>
    /// Succeeds only when the manager exists and is active, the stored license loads, it has both a
    /// key and an identifier, and that identifier matches this device ignoring case. Any other
    /// outcome returns false, and the poll tries again later.
    /// </summary>
    private bool TryGetActiveLicense(out LicenseStore.LocalLicense license)
    {
        license = null;

        if (licenseManager == null || !licenseManager.isActive)
        {
            return false;
        }

        try
        {
            license = LicenseStore.Load();
        }
        catch (Exception exception)
        {
            LogWarning("Could not read the local licence: " + exception.Message);
            return false;
        }

        if (license == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(license.licenseKey)
            || string.IsNullOrWhiteSpace(license.uniqueIdentifier))
        {
            return false;
        }

        if (!string.Equals(
            license.uniqueIdentifier,
            SystemInfo.deviceUniqueIdentifier,
            StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private void BeginNewSession(LicenseStore.LocalLicense license)
    {
        // Guards against opening a second session while one is already live.
        if (sessionStarted)
        {
            return;
        }

        long now = GetUnixMilliseconds();

        currentSession = new SessionRecord
        {
            sessionID = Guid.NewGuid().ToString("N"),
            licenseHash = CreatePrivacyHash("drainplan-license:", license.licenseKey),
            deviceHash = CreatePrivacyHash("drainplan-device:", license.uniqueIdentifier),
            appVersion = GetCurrentAppVersion(),
            unityVersion = Application.unityVersion,
            operatingSystem = SystemInfo.operatingSystem,
            isLegacyBuild = isLegacyBuild,
            startedAt = now,
            lastLocalSeenAt = now,
            endedAt = 0,
            activeSeconds = 0,
            durationSeconds = 0,
            endedNormally = false,
            startSent = false
        };

        // The record is added before trimming. TrimStoredSessions never removes an open session,
        // so the new one always stays.
        metricsFile.sessions.Add(currentSession);
        sessionStarted = true;
        heartbeatTimer = 0f;
        // A due retry timer makes the next Update start a sync, which sends this session's start.
        retryTimer = retryIntervalSeconds;
        localSaveTimer = 0f;
        TrimStoredSessions();
        SaveMetricsFile();

        Log("Created session " + currentSession.sessionID);

        if (!networkRequestRunning)
        {
            StartCoroutine(SynchroniseMetricsAfterStartupDelay());
        }
    }

    /// <summary>
    /// Has no effect once the session has ended. Duration is active time rounded to whole seconds,
    /// so 104.6 becomes 105.
    /// </summary>
    private void UpdateCurrentLocalState()
    {
        if (currentSession == null || currentSession.endedAt > 0)
        {
            return;
        }

        currentSession.lastLocalSeenAt = GetUnixMilliseconds();
        currentSession.durationSeconds = Mathf.Max(
            0,
            Mathf.RoundToInt((float)currentSession.activeSeconds));
    }

    private void EndCurrentSession(bool endedNormally)
    {
        if (currentSession == null || currentSession.endedAt > 0)
        {
            return;
        }

        UpdateCurrentLocalState();
        currentSession.endedAt = GetUnixMilliseconds();
        currentSession.endedNormally = endedNormally;
        currentSession.durationSeconds = Mathf.Max(
            0,
            Mathf.RoundToInt((float)currentSession.activeSeconds));

        // Clearing these stops Update from counting time. The ended record stays in the queue
        // until its end is accepted.
        sessionStarted = false;
        currentSession = null;
        TrimStoredSessions();
        SaveMetricsFile();
    }

    /// <summary>
    /// Closes each open record from an earlier run as an abnormal end. endedAt becomes the later of
    /// startedAt and the last local save, so the end time is at most one save interval or focus
    /// change behind the real one.
    /// </summary>
    private void RecoverInterruptedSessions()
    {
        if (metricsFile == null || metricsFile.sessions == null)
        {
            return;
        }

        bool changed = false;

        foreach (SessionRecord session in metricsFile.sessions)
        {
            if (session == null || session.endedAt > 0)
            {
                continue;
            }

            session.endedAt = Math.Max(session.startedAt, session.lastLocalSeenAt);
            session.durationSeconds = Math.Max(
                0,
                (int)Math.Round(session.activeSeconds));
            session.endedNormally = false;
            changed = true;
            Log("Recovered interrupted session " + session.sessionID);
        }

        if (changed)
        {
            SaveMetricsFile();
        }
    }

    private IEnumerator SynchroniseMetricsAfterStartupDelay()
    {
        // Realtime waits are unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(2f);

        if (!applicationIsQuitting && !networkRequestRunning)
        {
            yield return SynchroniseMetrics();
        }
    }

    /// <summary>
    /// Editor context-menu action. Putting both timers at their thresholds makes the pass also send
    /// a heartbeat if the live session's start has already been sent.
    /// </summary>
    [ContextMenu("Metrics / Force Sync Now")]
    private void ForceSyncNow()
    {
        retryTimer = retryIntervalSeconds;
        heartbeatTimer = heartbeatIntervalSeconds;

        if (!networkRequestRunning)
        {
            StartCoroutine(SynchroniseMetrics());
        }
    }

    [ContextMenu("Metrics / Clear Local Queue")]
    private void ClearLocalQueue()
    {
        // Refused during play, because the running component would write the queue back on its
        // next save.
        if (Application.isPlaying)
        {
            Debug.LogWarning("[MetricsTransmitter] Stop Play Mode before clearing the queue.");
            return;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(metricsFilePath))
            {
                metricsFilePath = Path.Combine(
                    Application.persistentDataPath,
                    MetricsFileName);
            }

            if (File.Exists(metricsFilePath))
            {
                File.Delete(metricsFilePath);
            }

            // Also removes a temporary file left by an interrupted SaveMetricsFile.
            string temporaryFilePath = metricsFilePath + ".tmp";

            if (File.Exists(temporaryFilePath))
            {
                File.Delete(temporaryFilePath);
            }

            metricsFile = new MetricsFile();
            currentSession = null;
            sessionStarted = false;
            Debug.Log("[MetricsTransmitter] Local metrics queue cleared.");
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[MetricsTransmitter] Could not clear queue: " + exception.Message);
        }
    }

    [ContextMenu("Metrics / Print Queue State")]
    private void PrintQueueState()
    {
        int sessionCount = metricsFile != null && metricsFile.sessions != null
            ? metricsFile.sessions.Count
            : 0;

        Debug.Log(
            "[MetricsTransmitter] Stored sessions: "
            + sessionCount
            + ", pending requests: "
            + CountPendingRequests());
    }

    /// <summary>
    /// Log and LogWarning print only with verboseLogging, so without it failures leave no trace in
    /// the console.
    /// </summary>
    private void Log(string message)
    {
        if (!verboseLogging)
        {
            return;
        }

        Debug.Log("[MetricsTransmitter] " + message);
    }

    private void LogWarning(string message)
    {
        if (!verboseLogging)
        {
            return;
        }

        Debug.LogWarning("[MetricsTransmitter] " + message);
    }

    [Serializable]
    private class MetricsFile
    {
        public List<SessionRecord> sessions = new List<SessionRecord>();
    }

    [Serializable]
    private class SessionRecord
    {
        public string sessionID;
        public string licenseHash;
        public string deviceHash;
        public string appVersion;
        public string unityVersion;
        public string operatingSystem;
        public bool isLegacyBuild;
        public long startedAt;
        public long lastLocalSeenAt;
        public long endedAt;
        public double activeSeconds;
        public int durationSeconds;
        public bool endedNormally;
        public bool startSent;
    }

    [Serializable]
    private class SessionStartPayload
    {
        public string sessionID;
        public string licenseHash;
        public string deviceHash;
        public string appVersion;
        public string unityVersion;
        public string operatingSystem;
        public bool isLegacyBuild;
        public long startedAt;
        public int pendingOfflineSyncs;
    }

    [Serializable]
    private class HeartbeatPayload
    {
        public string sessionID;
        public int durationSeconds;
        public string appVersion;
        public string operatingSystem;
        public int pendingOfflineSyncs;
    }

    [Serializable]
    private class SessionEndPayload
    {
        public string sessionID;
        public long endedAt;
        public int durationSeconds;
        public bool endedNormally;
    }

    private IEnumerator SynchroniseMetrics()
    {
        if (networkRequestRunning)
        {
            yield break;
        }

        // Reset even when offline, so a missing connection is only retried after a full retry
        // interval.
        retryTimer = 0f;

        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            yield break;
        }

        networkRequestRunning = true;

        int sessionsProcessed = 0;
        int index = 0;

        // Sessions are handled in list order, and any failed request ends the loop. A session's
        // end is therefore never sent before its start, and later sessions wait behind a failing
        // one.
        while (index < metricsFile.sessions.Count)
        {
            if (sessionsProcessed >= maximumSessionsPerSync)
            {
                break;
            }

            SessionRecord session = metricsFile.sessions[index];

            if (session == null)
            {
                // Null entries are dropped without advancing index, because the next entry has
                // moved into this slot.
                metricsFile.sessions.RemoveAt(index);
                continue;
            }

            bool madeChange = false;

            if (!session.startSent)
            {
                bool startSucceeded = false;

                yield return SendSessionStart(
                    session,
                    success => startSucceeded = success);

                if (!startSucceeded)
                {
                    break;
                }

                session.startSent = true;
                madeChange = true;
                // Saved at once, so a crash after this point does not resend the start.
                SaveMetricsFile();
            }

            // The live session, still open, is skipped here and gets a heartbeat below instead.
            if (session.endedAt > 0 && session.startSent)
            {
                bool endSucceeded = false;

                yield return SendSessionEnd(
                    session,
                    success => endSucceeded = success);

                if (!endSucceeded)
                {
                    break;
                }

                metricsFile.sessions.RemoveAt(index);
                // Offsets the index++ below so the entry that moved into this slot is not skipped.
                index--;
                madeChange = true;
                SaveMetricsFile();
            }

            if (madeChange)
            {
                sessionsProcessed++;
            }

            index++;
        }

        // A heartbeat needs the start to have been accepted and must be due. On failure
        // heartbeatTimer stays at or above the interval, so the next retry pass tries again.
        if (currentSession != null
            && currentSession.startSent
            && currentSession.endedAt == 0
            && heartbeatTimer >= heartbeatIntervalSeconds)
        {
            UpdateCurrentLocalState();

            bool heartbeatSucceeded = false;

            yield return SendHeartbeat(
                currentSession,
                success => heartbeatSucceeded = success);

            if (heartbeatSucceeded)
            {
                heartbeatTimer = 0f;
            }
        }

        networkRequestRunning = false;
    }

    private IEnumerator SendSessionStart(
        SessionRecord session,
        Action<bool> completed)
    {
        string json = JsonUtility.ToJson(new SessionStartPayload
        {
            sessionID = session.sessionID,
            licenseHash = session.licenseHash,
            deviceHash = session.deviceHash,
            appVersion = session.appVersion,
            unityVersion = session.unityVersion,
            operatingSystem = session.operatingSystem,
            isLegacyBuild = session.isLegacyBuild,
            startedAt = session.startedAt,
            pendingOfflineSyncs = CountPendingRequests()
        });

        yield return PostJson(
            BuildUrl("recordSessionStart"),
            json,
            completed);
    }

    private IEnumerator SendHeartbeat(
        SessionRecord session,
        Action<bool> completed)
    {
        string json = JsonUtility.ToJson(new HeartbeatPayload
        {
            sessionID = session.sessionID,
            durationSeconds = session.durationSeconds,
            appVersion = session.appVersion,
            operatingSystem = session.operatingSystem,
            pendingOfflineSyncs = CountPendingRequests()
        });

        yield return PostJson(
            BuildUrl("recordSessionHeartbeat"),
            json,
            completed);
    }

    private IEnumerator SendSessionEnd(
        SessionRecord session,
        Action<bool> completed)
    {
        string json = JsonUtility.ToJson(new SessionEndPayload
        {
            sessionID = session.sessionID,
            endedAt = session.endedAt,
            durationSeconds = session.durationSeconds,
            endedNormally = session.endedNormally
        });

        yield return PostJson(
            BuildUrl("recordSessionEnd"),
            json,
            completed);
    }

    /// <summary>
    /// Succeeds only when the transport succeeded and the status is 2xx; the response body is
    /// ignored. The callback runs once, after the request has been disposed, and reports false on
    /// any failure.
    /// </summary>
    private IEnumerator PostJson(
        string url,
        string json,
        Action<bool> completed)
    {
        bool succeeded = false;

        using (UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
        {
            byte[] body = Encoding.UTF8.GetBytes(json);

            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = Mathf.Clamp(requestTimeoutSeconds, 2, 15);

            yield return request.SendWebRequest();

            succeeded = request.result == UnityWebRequest.Result.Success
                && request.responseCode >= 200
                && request.responseCode < 300;

            if (!succeeded)
            {
                LogWarning(
                    "Request failed silently. HTTP "
                    + request.responseCode
                    + ", "
                    + request.error);
            }
        }

        if (completed != null)
        {
            completed(succeeded);
        }
    }

    private string BuildUrl(string functionName)
    {
        string baseUrl = useLocalEmulator ? emulatorBaseUrl : productionBaseUrl;
        return baseUrl.TrimEnd('/') + "/" + functionName;
    }

    /// <summary>
    /// Each unsent start counts one and each ended session counts one for its pending end. An ended
    /// session whose start was never sent therefore counts two. The total is clamped to 100.
    /// </summary>
    private int CountPendingRequests()
    {
        int count = 0;

        foreach (SessionRecord session in metricsFile.sessions)
        {
            if (session == null)
            {
                continue;
            }

            if (!session.startSent)
            {
                count++;
            }

            if (session.endedAt > 0)
            {
                count++;
            }
        }

        return Mathf.Clamp(count, 0, 100);
    }

    private void LoadMetricsFile()
    {
        // A missing file leaves an empty queue. Unreadable JSON is moved aside and the queue
        // starts empty.
        metricsFile = new MetricsFile();

        if (!File.Exists(metricsFilePath))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(metricsFilePath, Encoding.UTF8);
            MetricsFile loaded = JsonUtility.FromJson<MetricsFile>(json);

            if (loaded != null)
            {
                metricsFile = loaded;
            }

            // Covers JSON that parses but has no sessions array.
            if (metricsFile.sessions == null)
            {
                metricsFile.sessions = new List<SessionRecord>();
            }
        }
        catch (Exception exception)
        {
            LogWarning("Metrics queue could not be read: " + exception.Message);
            TryPreserveCorruptFile();
            metricsFile = new MetricsFile();
        }
    }

    private void SaveMetricsFile()
    {
        try
        {
            if (metricsFile == null)
            {
                metricsFile = new MetricsFile();
            }

            if (metricsFile.sessions == null)
            {
                metricsFile.sessions = new List<SessionRecord>();
            }

            string json = JsonUtility.ToJson(metricsFile, false);
            string temporaryPath = metricsFilePath + ".tmp";

            // The temporary file is written in full before the real file is overwritten. Any
            // exception is only logged, leaving whatever file was there before.
            File.WriteAllText(temporaryPath, json, Encoding.UTF8);
            File.Copy(temporaryPath, metricsFilePath, true);
            File.Delete(temporaryPath);
        }
        catch (Exception exception)
        {
            LogWarning("Metrics queue could not be saved: " + exception.Message);
        }
    }

    private void TrimStoredSessions()
    {
        if (metricsFile == null || metricsFile.sessions == null)
        {
            return;
        }

        int limit = Mathf.Clamp(maximumStoredSessions, 10, 100);

        // Oldest first by startedAt, with null entries treated as 0 and sorted to the front.
        metricsFile.sessions.Sort((left, right) =>
        {
            long leftValue = left == null ? 0 : left.startedAt;
            long rightValue = right == null ? 0 : right.startedAt;
            return leftValue.CompareTo(rightValue);
        });

        // Removes the earliest null or ended entry until the count fits; an ended session is
        // dropped even if its end was never sent. Example: limit 50 with 52 entries removes the
        // two oldest ended ones. Open sessions are never removed, so the list can stay above the
        // limit.
        while (metricsFile.sessions.Count > limit)
        {
            int removableIndex = -1;

            for (int index = 0; index < metricsFile.sessions.Count; index++)
            {
                SessionRecord session = metricsFile.sessions[index];

                if (session == null || session.endedAt > 0)
                {
                    removableIndex = index;
                    break;
                }
            }

            if (removableIndex < 0)
            {
                break;
            }

            metricsFile.sessions.RemoveAt(removableIndex);
        }
    }

    private void TryPreserveCorruptFile()
    {
        try
        {
            if (!File.Exists(metricsFilePath))
            {
                return;
            }

            // The UTC timestamp suffix keeps successive corrupt files from overwriting each other.
            // Any failure is swallowed so loading continues with an empty queue.
            string preservedPath = metricsFilePath + ".corrupt-"
                + DateTime.UtcNow.ToString("yyyyMMddHHmmss");

            File.Move(metricsFilePath, preservedPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers UpdateManager's version, then Application.version, and otherwise "0.0.0", trimming
    /// whichever is used.
    /// </summary>
    private string GetCurrentAppVersion()
    {
        ResolveReferences();

        if (updateManager != null)
        {
            string version = updateManager.GetCurrentVersion();

            if (!string.IsNullOrWhiteSpace(version))
            {
                return version.Trim();
            }
        }

        if (!string.IsNullOrWhiteSpace(Application.version))
        {
            return Application.version.Trim();
        }

        return "0.0.0";
    }

    private static string CreatePrivacyHash(string prefix, string value)
    {
        string source = prefix + NullToEmpty(value).Trim();

        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            byte[] hashBytes = sha256.ComputeHash(bytes);
            // Two lowercase hex characters per byte, giving a 64-character string.
            StringBuilder builder = new StringBuilder(hashBytes.Length * 2);

            foreach (byte hashByte in hashBytes)
            {
                builder.Append(hashByte.ToString("x2"));
            }

            return builder.ToString();
        }
    }

    private static string NullToEmpty(object value)
    {
        return value == null ? string.Empty : value.ToString();
    }

    private static long GetUnixMilliseconds()
    {
        // Milliseconds since the Unix epoch in UTC.
        return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
    }
}
