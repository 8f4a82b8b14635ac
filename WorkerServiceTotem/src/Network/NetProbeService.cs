/*
 * Polls the server's /healthz endpoint every five seconds and reports outages to NetOutageTracker
 * under the source "probe". It starts only after the first clock sync and counts failures only
 * once a probe has succeeded. The second consecutive failure opens an outage dated from the first
 * failed probe. The next success closes it at that probe's start.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Network;

/// <summary>
/// Detecta caídas de red aunque el túnel no avise.
/// </summary>
public sealed class NetProbeService : BackgroundService
{
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Plazo = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A single failed probe never opens an outage.
    /// </summary>
    private const int FallasParaCorte = 2;

    private readonly AgentOptions _opt;
    private readonly NetOutageTracker _tracker;
    private readonly ILogger<NetProbeService> _log;
    private readonly HttpClient _http;

    public NetProbeService(IOptions<AgentOptions> opt, NetOutageTracker tracker, ILogger<NetProbeService> log)
    {
        // Connect and total timeouts are both three seconds, so a probe ends before the next
        // five-second tick; pooled connections are replaced every two minutes.
        _http = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            ConnectTimeout = Plazo,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        { Timeout = Plazo };
        _opt = opt.Value;
        _tracker = tracker;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var baseUrl = _opt.ResolvedBaseUrl;
        // With no base URL the service ends without probing.
        if (string.IsNullOrWhiteSpace(baseUrl)) return;
        var url = baseUrl + "/healthz";

        try { await ClockSyncService.EsperarPrimeraHoraAsync(stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        var fallas = 0;
        long primeraFalla = 0;
        var enCorte = false;
        var huboRespuesta = false;

        using var timer = new PeriodicTimer(Intervalo);
        try
        {
            do
            {
                // Taken before the request, so outage edges fall on probe starts rather than after
                // a timeout.
                var inicio = Stopwatch.GetTimestamp();
                bool ok = await ProbarAsync(url, stoppingToken).ConfigureAwait(false);
                // A probe cut short by shutdown returns false and must not count as a failure.
                if (stoppingToken.IsCancellationRequested) break;

                if (ok)
                {
                    if (enCorte)
                    {
                        _tracker.SourceUp("probe", inicio);
                        _log.LogDebug("Sonda: el Centre volvió a responder.");
                    }
                    fallas = 0;
                    enCorte = false;
                    huboRespuesta = true;
                }
                else if (huboRespuesta)
                {
                    // Example: failures at 0 s and 5 s call SourceDown at 5 s with start 0; a
                    // success at 20 s closes a 20-second outage.
                    if (fallas == 0) primeraFalla = inicio;
                    fallas++;
                    if (!enCorte && fallas >= FallasParaCorte)
                    {
                        enCorte = true;
                        _tracker.SourceDown("probe", "probe", primeraFalla);
                        _log.LogDebug("Sonda: el Centre no responde ({N} fallas seguidas).", fallas);
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other error ends the loop for good; it is only logged.
            _log.LogWarning(ex, "Sonda de red detenida por un error inesperado.");
        }
    }

    private async Task<bool> ProbarAsync(string url, CancellationToken ct)
    {
        try
        {
            // With no usable network interface the probe fails without sending a request.
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;
            using var r = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Any status below 500, including 4xx, counts as the server answering.
            return (int)r.StatusCode < 500;
        }
        catch
        {
            // Timeouts, connection errors and cancellation all count as failure.
            return false;
        }
    }

    public override void Dispose()
    {
        // The client was created by this service, so it is disposed here.
        _http.Dispose();
        base.Dispose();
    }
}
