/*
 * Starts a child dotnet process that runs Services.dll from the stubs build folder matching this
 * test build's configuration and framework, passes it a port, and blocks until its first output
 * line begins "Services listening". After that, a background thread drains the rest of its output.
 * Sessions returns the "sessions" member of the JSON that GET /sessions gives back, and Dispose
 * stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

/// <summary>Runs the services stand-in (stubs/Services) on a free loopback port for one test.</summary>
public sealed class ServiceRunner : IDisposable
{
    static readonly HttpClient Http = new HttpClient();
    readonly Process process;

    public int Port { get; }
    public string BaseUrl => "http://127.0.0.1:" + Port;

    public ServiceRunner(int port = 0)
    {
        // A port of 0 means one is picked with FreePort.
        Port = port != 0 ? port : FreePort();
        // tests/bin/<Configuration>/net10.0 → stubs/Services/bin/<Configuration>/net10.0
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        string dll = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "stubs", "Services", "bin",
            output.Parent.Name, output.Name, "Services.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port}")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        });
        // A null line means the child closed its output before announcing itself.
        string first = process.StandardOutput.ReadLine();
        if (first == null || !first.StartsWith("Services listening"))
            throw new InvalidOperationException("services stand-in did not start: " + first);
        // Reading on keeps the redirected pipe from filling, which would stall the child; as a
        // background thread it does not keep the test process alive.
        new System.Threading.Thread(() => { while (process.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The sessions the service has kept.</summary>
    public JsonElement Sessions()
    {
        string json = Http.GetStringAsync(BaseUrl + "/sessions").Result;
        return JsonDocument.Parse(json).RootElement.GetProperty("sessions");
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
