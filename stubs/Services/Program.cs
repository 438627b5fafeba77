// Stand-in for the usage-metrics and map-image services, on http://127.0.0.1:<port>/.
//   dotnet run --project stubs/Services -- --port N
// Metrics: POST <any base>/recordSessionStart, /recordSessionHeartbeat, /recordSessionEnd with
//   MetricsTransmitter's JSON bodies; sessions are kept in memory; GET /sessions dumps them.
// Map images: GET <any path>?center=lat,lon&zoom=Z&size=WxH&maptype=T answers a blank PNG of that
//   size (times scale when given); there is no map art.
// One line per request goes to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using StbImageWriteSharp;

public static class Program
{
    private sealed class Session
    {
        public string sessionID { get; set; }
        public string licenseHash { get; set; }
        public string deviceHash { get; set; }
        public string appVersion { get; set; }
        public string unityVersion { get; set; }
        public string operatingSystem { get; set; }
        public bool isLegacyBuild { get; set; }
        public long startedAt { get; set; }
        public int pendingOfflineSyncs { get; set; }
        public int heartbeats { get; set; }
        // Server time (Unix milliseconds) of the last heartbeat, 0 before the first.
        public long lastHeartbeatAt { get; set; }
        public int durationSeconds { get; set; }
        public bool ended { get; set; }
        public long endedAt { get; set; }
        public bool endedNormally { get; set; }
    }

    private sealed class BadRequest : Exception
    {
        public BadRequest(string message)
            : base(message)
        {
        }
    }

    private static readonly object gate = new object();
    private static readonly List<Session> sessions = new List<Session>();
    private static readonly Dictionary<string, Session> sessionsById = new Dictionary<string, Session>();

    public static int Main(string[] args)
    {
        int port = 5001;

        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length)
            {
                if (!int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
                {
                    Console.Error.WriteLine("--port needs a number from 1 to 65535");
                    return 2;
                }

                i++;
            }
            else
            {
                Console.Error.WriteLine("usage: Services [--port N]");
                return 2;
            }
        }

        string prefix = "http://127.0.0.1:" + port + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);

        try
        {
            listener.Start();
        }
        catch (HttpListenerException exception)
        {
            Console.Error.WriteLine("Cannot listen on " + prefix + ": " + exception.Message);
            return 1;
        }

        Console.WriteLine("Services listening on " + prefix);

        while (listener.IsListening)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => Handle(context));
        }

        return 0;
    }

    private static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath.TrimEnd('/');
        string name = path.Substring(path.LastIndexOf('/') + 1);

        try
        {
            if (request.HttpMethod == "POST" && (name == "recordSessionStart" || name == "recordSessionHeartbeat" || name == "recordSessionEnd"))
            {
                HandleMetrics(context, name);
            }
            else if (request.HttpMethod == "GET" && path == "/sessions")
            {
                string json;

                lock (gate)
                {
                    json = JsonSerializer.Serialize(new Dictionary<string, object> { { "sessions", sessions } });
                }

                Console.WriteLine("sessions -> 200");
                Answer(context, 200, "application/json", Encoding.UTF8.GetBytes(json));
            }
            else if (request.HttpMethod == "GET" && (request.QueryString["size"] != null || request.QueryString["center"] != null))
            {
                HandleMap(context);
            }
            else
            {
                Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " -> 404");
                AnswerJson(context, 404, false, "not found");
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " -> 500 (" + exception.Message + ")");
            try
            {
                AnswerJson(context, 500, false, exception.Message);
            }
            catch (Exception)
            {
            }
        }
    }

    private static void HandleMetrics(HttpListenerContext context, string name)
    {
        string body;

        using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        string sessionId = "?";

        try
        {
            JsonElement root;

            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    root = document.RootElement.Clone();
                }
            }
            catch (JsonException)
            {
                throw new BadRequest("body is not JSON");
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new BadRequest("body is not a JSON object");
            }

            sessionId = RequiredString(root, "sessionID");
            string detail;

            lock (gate)
            {
                if (name == "recordSessionStart")
                {
                    detail = RecordStart(root, sessionId);
                }
                else if (name == "recordSessionHeartbeat")
                {
                    detail = RecordHeartbeat(root, sessionId);
                }
                else
                {
                    detail = RecordEnd(root, sessionId);
                }
            }

            Console.WriteLine(name + " session=" + sessionId + detail + " -> 200");
            AnswerJson(context, 200, true, null, sessionId);
        }
        catch (BadRequest exception)
        {
            Console.WriteLine(name + " session=" + sessionId + " -> 400 (" + exception.Message + ")");
            AnswerJson(context, 400, false, exception.Message);
        }
    }

    // A repeated start of a known session is acknowledged and changes nothing.
    private static string RecordStart(JsonElement root, string sessionId)
    {
        Session session = new Session
        {
            sessionID = sessionId,
            licenseHash = RequiredString(root, "licenseHash"),
            deviceHash = RequiredString(root, "deviceHash"),
            appVersion = OptionalString(root, "appVersion"),
            unityVersion = OptionalString(root, "unityVersion"),
            operatingSystem = OptionalString(root, "operatingSystem"),
            isLegacyBuild = OptionalBool(root, "isLegacyBuild"),
            startedAt = RequiredLong(root, "startedAt"),
            pendingOfflineSyncs = (int)OptionalLong(root, "pendingOfflineSyncs")
        };

        if (sessionsById.ContainsKey(sessionId))
        {
            return " (already started)";
        }

        sessions.Add(session);
        sessionsById[sessionId] = session;
        return "";
    }

    private static string RecordHeartbeat(JsonElement root, string sessionId)
    {
        int duration = (int)RequiredLong(root, "durationSeconds");
        long pending = OptionalLong(root, "pendingOfflineSyncs");
        Session session = Known(sessionId);

        if (duration < 0)
        {
            throw new BadRequest("durationSeconds is negative");
        }

        session.heartbeats++;
        session.lastHeartbeatAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        session.durationSeconds = duration;
        session.pendingOfflineSyncs = (int)pending;
        return " duration=" + duration;
    }

    private static string RecordEnd(JsonElement root, string sessionId)
    {
        long endedAt = RequiredLong(root, "endedAt");
        int duration = (int)RequiredLong(root, "durationSeconds");
        bool endedNormally = RequiredBool(root, "endedNormally");
        Session session = Known(sessionId);

        if (duration < 0)
        {
            throw new BadRequest("durationSeconds is negative");
        }

        session.ended = true;
        session.endedAt = endedAt;
        session.durationSeconds = duration;
        session.endedNormally = endedNormally;
        return " duration=" + duration + " normal=" + (endedNormally ? "true" : "false");
    }

    private static Session Known(string sessionId)
    {
        Session session;

        if (!sessionsById.TryGetValue(sessionId, out session))
        {
            throw new BadRequest("unknown session");
        }

        return session;
    }

    private static void HandleMap(HttpListenerContext context)
    {
        System.Collections.Specialized.NameValueCollection query = context.Request.QueryString;
        string center = query["center"];
        string zoom = query["zoom"];
        string size = query["size"];
        string mapType = query["maptype"] ?? "roadmap";
        string scale = query["scale"];
        string line = "map center=" + center + " zoom=" + zoom + " size=" + size + " maptype=" + mapType;

        int width;
        int height;
        int factor = 1;
        string problem = null;

        if (!ParseSize(size, out width, out height))
        {
            problem = "size must be WxH";
        }
        else if (!ParseCenter(center))
        {
            problem = "center must be lat,lon";
        }
        else if (zoom != null && !int.TryParse(zoom, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            problem = "zoom must be a whole number";
        }
        else if (scale != null && !(int.TryParse(scale, NumberStyles.Integer, CultureInfo.InvariantCulture, out factor) && factor >= 1 && factor <= 4))
        {
            problem = "scale must be 1 to 4";
        }

        if (problem != null)
        {
            Console.WriteLine(line + " -> 400 (" + problem + ")");
            AnswerJson(context, 400, false, problem);
            return;
        }

        width *= factor;
        height *= factor;
        // Every byte is 255, so the PNG is plain opaque white, whereas a real map-image service
        // answers with map imagery.
        byte[] pixels = new byte[width * height * 4];

        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = 255;
        }

        byte[] png;

        using (MemoryStream stream = new MemoryStream())
        {
            new ImageWriter().WritePng(pixels, width, height, ColorComponents.RedGreenBlueAlpha, stream);
            png = stream.ToArray();
        }

        Console.WriteLine(line + " -> 200");
        Answer(context, 200, "image/png", png);
    }

    private static bool ParseCenter(string center)
    {
        if (string.IsNullOrWhiteSpace(center))
        {
            return false;
        }

        string[] parts = center.Split(',');
        double lat;
        double lon;
        return parts.Length == 2
            && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lon)
            && lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180;
    }

    private static bool ParseSize(string size, out int width, out int height)
    {
        width = 0;
        height = 0;

        if (string.IsNullOrWhiteSpace(size))
        {
            return false;
        }

        string[] parts = size.ToLowerInvariant().Split('x');
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out height)
            && width >= 1 && height >= 1 && width <= 4096 && height <= 4096;
    }

    private static string RequiredString(JsonElement root, string name)
    {
        JsonElement value;

        if (!root.TryGetProperty(name, out value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new BadRequest(name + " is missing");
        }

        return value.GetString();
    }

    private static string OptionalString(JsonElement root, string name)
    {
        JsonElement value;

        if (!root.TryGetProperty(name, out value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw new BadRequest(name + " is not a string");
        }

        return value.GetString();
    }

    private static long RequiredLong(JsonElement root, string name)
    {
        JsonElement value;
        long number;

        if (!root.TryGetProperty(name, out value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out number))
        {
            throw new BadRequest(name + " is missing or not a whole number");
        }

        return number;
    }

    private static long OptionalLong(JsonElement root, string name)
    {
        JsonElement value;

        return root.TryGetProperty(name, out value) ? RequiredLong(root, name) : 0;
    }

    private static bool RequiredBool(JsonElement root, string name)
    {
        JsonElement value;

        if (!root.TryGetProperty(name, out value) || (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False))
        {
            throw new BadRequest(name + " is missing or not true/false");
        }

        return value.GetBoolean();
    }

    private static bool OptionalBool(JsonElement root, string name)
    {
        JsonElement value;

        return root.TryGetProperty(name, out value) && RequiredBool(root, name);
    }

    private static void AnswerJson(HttpListenerContext context, int status, bool ok, string error, string sessionId = null)
    {
        Dictionary<string, object> answer = new Dictionary<string, object> { { "ok", ok } };

        if (sessionId != null)
        {
            answer["sessionID"] = sessionId;
        }

        if (error != null)
        {
            answer["error"] = error;
        }

        Answer(context, status, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer)));
    }

    private static void Answer(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        HttpListenerResponse response = context.Response;
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }
}
