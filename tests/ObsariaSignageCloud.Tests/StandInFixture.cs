/*
 * Runs the CloudStandIn server as a separate dotnet process and gives integration tests ways to
 * drive it. The constructor picks a free loopback port, starts the process with that port and a
 * new data folder, and blocks until an HTTP GET reaches it; Dispose kills the process and deletes
 * every folder made by NewDir. Engine connects a ClientEngine to that URL and to the server's
 * trust anchor file, with a Probe for the player's side and a Wire between them that can count,
 * drop or rewrite traffic.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.ClientCore;

namespace Obsaria.Signage.Cloud.Tests;

/// <summary>The cloud stand-in (stubs/CloudStandIn) as a child process on a free loopback port with
/// its own data folder, and engines built against it with short intervals.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// A single client shared by all instances for control calls; engines send through their own
    /// Wire.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Static, so disposing any instance deletes folders made through every instance.
    /// </summary>
    private static readonly ConcurrentBag<string> Dirs = new();
    private readonly Process _process;

    public StandIn()
    {
        Data = NewDir();
        // Port 0 lets the OS pick a free port, which is released at once so the child process can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        // The server's assembly path comes from assembly metadata keyed CloudStandIn; First throws
        // if that entry is absent.
        string dll = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "CloudStandIn").Value!;
        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise dotnet is
        // looked up on PATH.
        _process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            $"\"{dll}\" --port {port} --data \"{Data}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is drained asynchronously so the child cannot block on a full pipe.
        _process.BeginOutputReadLine();
        // Any response, even an error status, counts as up; only a connection failure, which Wait
        // raises as AggregateException, means keep waiting.
        Until(() =>
        {
            try { Http.GetAsync(Url).Wait(); return true; } catch (AggregateException) { return false; }
        }).Wait();
    }

    public string Url { get; }
    public string Data { get; }

    public static string NewDir()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"))).FullName;
        Dirs.Add(dir);
        return dir;
    }

    /// <summary>
    /// Polls every 50 ms and throws TimeoutException at the first failed check after the deadline.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
        }
    }

    /// <summary>Calls a stand-in route; returns its JSON answer, or null when it has none.</summary>
    public async Task<JsonNode?> Call(HttpMethod method, string path, JsonNode? body = null)
    {
        using var request = new HttpRequestMessage(method, Url + path);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        // A failed status throws with path, code and body in the message; an empty body returns
        // null.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{path}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>
    /// Trust anchor from the server's data folder, cache under the state folder; the Probe is both
    /// output-state source and update reporting, and its Warnings queue collects engine warnings.
    /// </summary>
    public ClientEngine Engine(string state, Probe probe, Wire? wire = null, Func<CancellationToken, Task<bool>>? terms = null) =>
        new(new ClientEngineOptions(Url, state, Path.Combine(Data, "trust-anchor.json"), Path.Combine(state, "cache"), "1.2.3",
            1, 1, new SingleOutputInventory(), probe, false, wire ?? new Wire(), probe, 1, "Europe/Berlin", 1, 2, null,
            terms ?? (_ => Task.FromResult(true)), probe.Warnings.Enqueue, null));

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, and that is
        // ignored.
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        foreach (var dir in Dirs)
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}

/// <summary>The player's side the engine reads: output states, an update report, and its warnings.</summary>
public sealed class Probe : IOutputStateSource, IUpdateReporting
{
    public ConcurrentQueue<string> Warnings { get; } = new();
    /// <summary>
    /// Starts as a committed update report; MarkReported clears it and sets Marked, so a test can
    /// tell that the engine delivered it.
    /// </summary>
    public JsonObject? Report { get; set; } = new() { ["kind"] = "update", ["outcome"] = "committed" };
    public bool Marked { get; private set; }
    public IReadOnlyList<OutputStateReport> Snapshot() => [new("ordinal:0", "playing", true, "cmp_1")];
    public JsonObject? PendingReport() => Report;
    public void MarkReported() { Marked = true; Report = null; }
}

/// <summary>The wire between engine and stand-in: counts and records requests, drops those it is
/// told to (a network failure) and can rewrite answers (tampering in transit).</summary>
public sealed class Wire : DelegatingHandler
{
    /// <summary>
    /// Updated with Interlocked because requests may run on several threads at once.
    /// </summary>
    private int _sent;

    public Wire() : base(new HttpClientHandler()) { }

    public int Sent => _sent;
    public ConcurrentQueue<string> Seen { get; } = new();
    public Func<HttpRequestMessage, bool> Drop { get; set; } = _ => false;
    public Func<string, string, string>? Rewrite { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Counted before the drop check, so a dropped request adds to Sent but never appears in
        // Seen.
        Interlocked.Increment(ref _sent);
        string path = request.RequestUri!.AbsolutePath;
        if (Drop(request)) throw new HttpRequestException("dropped by the test");
        var response = await base.SendAsync(request, ct);
        Seen.Enqueue($"{request.Method} {path} {(int)response.StatusCode}");
        // Only JSON answers are rewritten; Rewrite receives the request path and the body text,
        // and its result replaces the content.
        if (Rewrite is not null && response.Content?.Headers.ContentType?.MediaType == "application/json")
        {
            string text = await response.Content.ReadAsStringAsync();
            response.Content = new StringContent(Rewrite(path, text), Encoding.UTF8, "application/json");
        }
        return response;
    }
}
