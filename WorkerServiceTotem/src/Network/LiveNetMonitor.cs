/*
 * Runs a background sampler whose lifetime is reference-counted by subscribers. The first
 * Subscribe starts a loop that, every two seconds, reads the active adapter, the WiFi info and one
 * gateway ping, builds a LiveSnapshot and hands it to the PushAsync callback. The last Unsubscribe
 * cancels that loop. _subs, _cts and _loop are changed under _gate by Subscribe and Unsubscribe. A
 * failure inside a tick is only logged, so just cancellation or an exception escaping a tick ends
 * the loop. DisposeAsync stops the loop and then waits for it to finish.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace WorkerServiceTotem.Network;

/// <summary>
/// Monitor de red "en vivo": mientras hay al menos un suscriptor, muestrea el adaptador activo,
/// la señal WiFi y el ping al gateway, y empuja cada tick mediante <see cref="PushAsync"/>.
/// Sin suscriptores el loop termina y no queda ningún costo.
/// </summary>
public sealed class LiveNetMonitor : IAsyncDisposable
{
    /// <summary>Intervalo entre muestras.</summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Timeout for the gateway ping, kept below the two-second tick so a silent gateway cannot
    /// stretch one tick past the next.
    /// </summary>
    private const int GatewayPingTimeoutMs = 1000;

    private readonly ILogger<LiveNetMonitor> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Count of active subscribers: going from 0 to 1 starts the loop and going from 1 to 0 stops
    /// it.
    /// </summary>
    private int _subs;
    /// <summary>
    /// Non-null only while a loop is running; StopLoop sets this and _loop back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public LiveNetMonitor(ILogger<LiveNetMonitor> log) => _log = log;

    /// <summary>Tick de medición a empujar; lo asigna <c>Program.cs</c> tras construir el cliente SignalR.</summary>
    public Func<LiveSnapshot, CancellationToken, Task>? PushAsync { get; set; }

    public void Subscribe()
    {
        lock (_gate)
        {
            _subs++;
            // Only the first subscriber starts a loop, so two Subscribe calls give subs=2 and
            // still one loop.
            if (_subs == 1)
                StartLoop();
            _log.LogInformation("LiveNetMonitor: subscribe (subs={Subs})", _subs);
        }
    }

    public void Unsubscribe()
    {
        lock (_gate)
        {
            // Extra Unsubscribe calls are ignored, so the count never drops below zero and a later
            // Subscribe still restarts the loop.
            if (_subs <= 0)
                return;
            _subs--;
            _log.LogInformation("LiveNetMonitor: unsubscribe (subs={Subs})", _subs);
            if (_subs == 0)
                StopLoop();
        }
    }

    private void StartLoop()
    {
        // Each start gets its own token source, and the token is captured here, so the loop keeps
        // watching its own token after _cts is replaced or cleared.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => LoopAsync(ct));
    }

    private void StopLoop()
    {
        // Cancel only signals the loop; StopLoop does not wait, and the loop exits at its next
        // awaited call that observes the token.
        try { _cts?.Cancel(); } catch { /* ignore */ }
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        _log.LogInformation("LiveNetMonitor: loop arrancado");
        try
        {
            using var timer = new PeriodicTimer(TickInterval);
            // Samples once right away, so a new subscriber gets data without waiting the first
            // two-second interval.
            await SampleOnceAsync(ct).ConfigureAwait(false);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await SampleOnceAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogError(ex, "LiveNetMonitor: loop terminado por excepcion inesperada");
        }
        finally
        {
            _log.LogInformation("LiveNetMonitor: loop detenido");
        }
    }

    private async Task SampleOnceAsync(CancellationToken ct)
    {
        try
        {
            var adapter = NetworkDiagnosticService.GetActiveAdapter();
            var wifi = NetworkDiagnosticService.GetWifiInfo();
            NetworkDiagnosticService.PingStatistics? gwPing = null;
            // The gateway ping runs only when an adapter with a gateway exists; otherwise
            // GatewayPing stays null in the snapshot.
            if (adapter is not null && !string.IsNullOrEmpty(adapter.Gateway))
            {
                try
                {
                    gwPing = await NetworkDiagnosticService
                        .PingHostAsync(adapter.Gateway, 1, GatewayPingTimeoutMs, ct)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // ignorado: el tick igual se empuja sin ping del gateway.
                }
            }

            // Link speed is reported as 0 when no active adapter was found.
            var snap = new LiveSnapshot(
                DateTimeOffset.UtcNow,
                adapter?.LinkSpeedBps ?? 0,
                wifi,
                gwPing);

            // Reads the callback once into a local, so a reassignment of PushAsync between the
            // null check and the call cannot be seen.
            var push = PushAsync;
            if (push is not null)
            {
                try
                {
                    await push(snap, ct).ConfigureAwait(false);
                    _log.LogInformation(
                        "LiveNetMonitor: tick pushed (rssi={Rssi} dBm, gwAvg={GwAvg} ms)",
                        wifi?.RssiDbm,
                        gwPing?.AverageMs);
                }
                catch (Exception ex)
                {
                    // A failed push loses only this tick; the loop keeps running.
                    _log.LogWarning(ex, "LiveNetMonitor: push fallo");
                }
            }
            else
            {
                _log.LogWarning(
                    "LiveNetMonitor: tick descartado (PushAsync es null — AdminUpdateClient no registró el callback)");
            }
        }
        catch (Exception ex)
        {
            // Keeps exceptions from the adapter or WiFi reads from ending the loop.
            _log.LogWarning(ex, "LiveNetMonitor: tick fallo");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Captured before StopLoop clears _loop, so the running loop can still be awaited.
        var loop = _loop;
        StopLoop();
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); } catch { /* ignore */ }
        }
    }

    /// <summary>Una medición del LAN; <paramref name="GatewayPing"/> es null si no hubo gateway o falló el ping en este tick.</summary>
    public sealed record LiveSnapshot(
        [property: JsonPropertyName("ts")] DateTimeOffset Timestamp,
        [property: JsonPropertyName("adapterLinkBps")] long AdapterLinkBps,
        [property: JsonPropertyName("wifi")] NetworkDiagnosticService.WifiInfo? Wifi,
        [property: JsonPropertyName("gatewayPing")] NetworkDiagnosticService.PingStatistics? GatewayPing);
}
