using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Network;

/// <summary>
/// Diagnóstico de red hacia el Centre (comandos net.* del túnel) y las mediciones del LAN que usa
/// <see cref="LiveNetMonitor"/>: adaptador activo, Wi-Fi y ping.
/// </summary>
public sealed class NetworkDiagnosticService
{
    public const string DiagnoseType = "net.diagnose";
    public const string SpeedTestType = "net.speedtest";
    private const long SpeedTestDefaultBytes = 5 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly AgentOptions _opt;
    private readonly ILogger<NetworkDiagnosticService> _log;

    public NetworkDiagnosticService(HttpClient http, IOptions<AgentOptions> opt, ILogger<NetworkDiagnosticService> log)
    {
        _http = http;
        _opt = opt.Value;
        _log = log;
    }

    public sealed record AdapterInfo(string Name, string Description, string Type, string Mac, string Ipv4, string Gateway, long LinkSpeedBps);
    public sealed record WifiInfo(string Ssid, int SignalPercent, int RssiDbm);
    public sealed record PingStatistics(string Host, int Sent, int Received, int Lost, long? MinMs, double? AverageMs, long? MaxMs);

    /// <summary>La interfaz arriba, no loopback, que tiene gateway por defecto.</summary>
    public static AdapterInfo? GetActiveAdapter()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var props = ni.GetIPProperties();
            var gw = props.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gw == null) continue;
            var ip = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
            return new AdapterInfo(ni.Name, ni.Description, ni.NetworkInterfaceType.ToString(),
                ni.GetPhysicalAddress().ToString(), ip?.ToString() ?? "", gw.ToString(), Math.Max(0, ni.Speed));
        }
        return null;
    }

    /// <summary>Señal de la interfaz Wi-Fi conectada (netsh wlan); null fuera de Windows o sin Wi-Fi.</summary>
    public static WifiInfo? GetWifiInfo()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh", "wlan show interfaces")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
            });
            if (p == null) return null;
            var txt = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            var signal = Regex.Match(txt, @"^\s*(Signal|Señal)\s*:\s*(\d+)%", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!signal.Success) return null;
            var ssid = Regex.Match(txt, @"^\s*SSID\s*:\s*(.+)$", RegexOptions.Multiline);
            int pct = int.Parse(signal.Groups[2].Value);
            // Calidad de Windows (0–100 %) a dBm: 0 % ≈ -100 dBm, 100 % ≈ -50 dBm.
            return new WifiInfo(ssid.Success ? ssid.Groups[1].Value.Trim() : "", pct, pct / 2 - 100);
        }
        catch { return null; }
    }

    public static async Task<PingStatistics> PingHostAsync(string host, int count, int timeoutMs, CancellationToken ct)
    {
        using var ping = new Ping();
        var rtts = new List<long>();
        int sent = 0;
        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            sent++;
            try
            {
                var r = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken: ct).ConfigureAwait(false);
                if (r.Status == IPStatus.Success) rtts.Add(r.RoundtripTime);
            }
            catch (PingException) { }
        }
        return new PingStatistics(host, sent, rtts.Count, sent - rtts.Count,
            rtts.Count > 0 ? rtts.Min() : null, rtts.Count > 0 ? rtts.Average() : null, rtts.Count > 0 ? rtts.Max() : null);
    }

    /// <summary>Camino al Centre: adaptador y gateway, ping al gateway, DNS del host del Centre y
    /// GET /healthz, con tiempos. JSON para el CommandResult.</summary>
    public async Task<string> DiagnoseAsync(CancellationToken ct)
    {
        var baseUrl = _opt.ResolvedBaseUrl;
        var adapter = GetActiveAdapter();
        PingStatistics? gw = adapter is null ? null : await PingHostAsync(adapter.Gateway, 4, 1000, ct).ConfigureAwait(false);

        var host = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host : "";
        object dns;
        var sw = Stopwatch.StartNew();
        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            dns = new { ok = true, host, ms = sw.ElapsedMilliseconds, addresses = addrs.Select(a => a.ToString()).ToArray() };
        }
        catch (Exception ex) { dns = new { ok = false, host, ms = sw.ElapsedMilliseconds, error = ex.Message }; }

        object http;
        sw.Restart();
        try
        {
            using var resp = await _http.GetAsync(baseUrl + "/healthz", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var headersMs = sw.ElapsedMilliseconds;
            await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            http = new { ok = resp.IsSuccessStatusCode, url = baseUrl + "/healthz", status = (int)resp.StatusCode, headersMs, totalMs = sw.ElapsedMilliseconds };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            http = new { ok = false, url = baseUrl + "/healthz", totalMs = sw.ElapsedMilliseconds, error = ex.Message };
        }
        _log.LogInformation("NET diagnóstico hacia {Base} terminado.", baseUrl);
        return JsonSerializer.Serialize(new { adapter, wifi = GetWifiInfo(), gatewayPing = gw, dns, http }, JsonOpts);
    }

    /// <summary>Prueba de velocidad contra el Centre: <see cref="AgentOptions.ResolvedSpeedTestParallel"/>
    /// descargas a la vez de <paramref name="bytes"/> cada una.</summary>
    public async Task<string> SpeedTestAsync(long? bytes, CancellationToken ct)
    {
        long size = bytes is > 0 ? bytes.Value : SpeedTestDefaultBytes;
        int parallel = _opt.ResolvedSpeedTestParallel;
        var url = $"{_opt.ResolvedBaseUrl}/api/v1/agent/speedtest?bytes={size}";
        var sw = Stopwatch.StartNew();
        var transfers = await Task.WhenAll(Enumerable.Range(0, parallel).Select(async _ =>
        {
            var t = Stopwatch.StartNew();
            try
            {
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var buf = new byte[81920];
                long total = 0;
                int n;
                while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0) total += n;
                return new { ok = true, bytes = total, ms = t.ElapsedMilliseconds, error = (string?)null };
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return new { ok = false, bytes = 0L, ms = t.ElapsedMilliseconds, error = (string?)ex.Message };
            }
        })).ConfigureAwait(false);
        var seconds = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        long received = transfers.Sum(x => x.bytes);
        return JsonSerializer.Serialize(new
        {
            ok = transfers.All(x => x.ok), parallel, bytesPerTransfer = size, totalBytes = received,
            seconds, mbps = received * 8 / seconds / 1_000_000, transfers
        }, JsonOpts);
    }

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
}
