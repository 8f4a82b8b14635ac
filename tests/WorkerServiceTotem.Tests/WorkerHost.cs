using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace WorkerServiceTotem.Tests;

/// <summary>
/// The worker as the README starts it: the central-server stand-in, the PIN-pad stand-in on a socat
/// pty pair (COM5 in the worker's working directory) and the spooler stand-in (PrinterMode USB).
/// </summary>
public sealed class WorkerHost : IDisposable
{
    public CentreStandIn Centre { get; } = new();
    public string Dir { get; } = Directory.CreateTempSubdirectory("totem-").FullName;
    public string JobsDir => Path.Combine(Dir, "jobs");
    public string WorkDir => Path.Combine(Dir, "work");
    public string BaseUrl { get; }
    public HttpClient Http => Centre.Http;
    public ConcurrentQueue<string> PinPadLog { get; } = new();
    private readonly List<Process> _procs = new();

    public WorkerHost()
    {
        var root = CentreStandIn.RepoRoot;
        File.Copy(Path.Combine(root, "WorkerServiceTotem/appsettings.json"), Path.Combine(Dir, "appsettings.json"));
        Start("socat", $"pty,raw,echo=0,link={Dir}/COM5 pty,raw,echo=0,link={Dir}/pinpad", Dir, null);
        CentreStandIn.WaitUntil(() => File.Exists(Path.Combine(Dir, "pinpad")), TimeSpan.FromSeconds(10));
        Start("dotnet", $"\"{Built("stubs/PinPad", "PinPad.dll")}\" {Dir}/pinpad", Dir, PinPadLog);
        CentreStandIn.WaitUntil(() => PinPadLog.Any(l => l.Contains("listening")), TimeSpan.FromSeconds(20));

        // A failed install left by an earlier process: the next start must report it.
        WorkerServiceTotem.Update.UpdateResultStore.Write(new WorkerServiceTotem.Update.UpdateResultStore(WorkDir).Path,
            new() { OrderId = "order-before-restart", Success = false, ExitCode = 1603, DurationMs = 4200, ErrorMessage = "msiexec 1603" });

        var port = CentreStandIn.FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        // The apphost, as `dotnet run` starts it: the update relaunches this same executable.
        Start(Built("WorkerServiceTotem", "WorkerServiceTotem"), "", Dir, null, new()
        {
            ["Agent__WorkDir"] = WorkDir, ["Agent__LocalApiPort"] = port.ToString(),
            ["Agent__AdminBaseUrl"] = Centre.BaseUrl, ["Ecosystem__CentreBaseUrl"] = Centre.BaseUrl,
            ["Agent__PosComPort"] = "5", ["Agent__PrinterMode"] = "USB", ["Agent__PrinterUsbName"] = "ESCPOS-StandIn",
            ["WINSPOOL_STUB_DIR"] = JobsDir,
        });
        CentreStandIn.WaitUntil(() => Http.GetAsync(BaseUrl + "/health").Result.IsSuccessStatusCode, TimeSpan.FromSeconds(60));
        CentreStandIn.WaitUntil(() => Centre.Reports("tunnel-register").Count > 0, TimeSpan.FromSeconds(30));
    }

    public JsonNode Get(string path) => JsonNode.Parse(Http.GetStringAsync(BaseUrl + path).Result)!;

    public JsonNode Post(string path, object body, string? baseUrl = null)
    {
        var resp = Http.PostAsJsonAsync((baseUrl ?? BaseUrl) + path, body).Result;
        return JsonNode.Parse(resp.Content.ReadAsStringAsync().Result)!;
    }

    /// <summary>Sends a command to the worker through the stand-in's tunnel hub and returns its CommandResult.</summary>
    public JsonNode Command(string type, object? payload = null, string? id = null, int wait = 50)
        => Post("/control/command", new { type, payload, id, wait }, Centre.BaseUrl);

    private static string Built(string project, string dll) =>
        Directory.GetFiles(Path.Combine(CentreStandIn.RepoRoot, project, "bin"), dll, SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

    private void Start(string exe, string args, string cwd, ConcurrentQueue<string>? log, Dictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(exe, args) { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) log?.Enqueue(e.Data); };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _procs.Add(p);
    }

    public void Dispose()
    {
        for (int i = _procs.Count - 1; i >= 0; i--) { try { _procs[i].Kill(true); _procs[i].WaitForExit(5000); } catch { } }
        Centre.Dispose();
    }
}

[CollectionDefinition("worker")]
public sealed class WorkerCollection : ICollectionFixture<WorkerHost> { }
