/*
 * Keeps the device clock near server time. A hosted loop reads the Date header of a /healthz
 * response from the Admin or Centre base URL and compares it with local UTC. When the gap reaches
 * 120 s, it waits for idle hardware, measures again and sets the Windows clock through
 * SystemClock. At startup it retries for up to 25 s, then completes a shared signal that
 * EsperarPrimeraHoraAsync awaits, so other code can hold off until a first reading succeeds or is
 * given up. After that it re-measures hourly, or every two minutes while no server answers, and
 * every measured pass posts the rounded offset and correction result to the Admin.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Pos;

namespace WorkerServiceTotem.Infrastructure;

public sealed class ClockSyncService : BackgroundService
{
    /// <summary>
    /// Caps the busy wait before a correction at 20 rounds of EsperaOcupado, about ten minutes in
    /// all.
    /// </summary>
    private const int MaxEsperasOcupado = 20;

    private readonly AgentOptions _opt;
    private readonly DeviceKeyProvider _deviceKey;
    private readonly SystemInfo _sys;
    private readonly DeviceActivityTracker _actividad;
    private readonly PinPadService _pinPad;
    private readonly ILogger<ClockSyncService> _log;
    private readonly HttpClient _http;

    /// <summary>
    /// Used only for time measurement. Its certificate check is SoloErrorDeFecha, which accepts
    /// certificates whose only fault is the validity period that a wrong local clock can produce.
    /// Reports go through _http with default validation.
    /// </summary>
    private readonly HttpClient _httpHora;

    public ClockSyncService(IOptions<AgentOptions> opt, SystemInfo sys, DeviceActivityTracker actividad, PinPadService pinPad, ILogger<ClockSyncService> log,
        DeviceKeyProvider deviceKey)
    {
        _http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        {
            Timeout = TimeSpan.FromSeconds(8),
        };
        _httpHora = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),

            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = SoloErrorDeFecha
            },
        })
        {
            Timeout = TimeSpan.FromSeconds(8),
        };

        _opt = opt.Value;
        _deviceKey = deviceKey;
        _sys = sys;
        _actividad = actividad;
        _pinPad = pinPad;
        _log = log;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AgentVersion.UserAgent);
        _httpHora.DefaultRequestHeaders.UserAgent.ParseAdd(AgentVersion.UserAgent);
    }

    private static readonly TimeSpan ArranqueTope = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan ArranqueReintento = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Set to true once a pass finds the clock within tolerance or corrects it; nothing in this
    /// class sets it back to false.
    /// </summary>
    public static volatile bool HoraVerificada;
    /// <summary>
    /// Completed when the startup measurement ends by success, timeout, cancellation or disabled
    /// configuration. TrySetResult makes repeat completions harmless, and continuations run
    /// asynchronously so waiters don't resume on this service's thread.
    /// </summary>
    private static readonly TaskCompletionSource PrimeraHora =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static bool SoloErrorDeFecha(object sender, X509Certificate? certificado, X509Chain? cadena,
        System.Net.Security.SslPolicyErrors errores)
    {
        if (errores == System.Net.Security.SslPolicyErrors.None) return true;

        // Any error besides chain errors, such as a name mismatch, is refused, as is a chain with
        // no status entries to inspect.
        if (errores != System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors
            || cadena == null || cadena.ChainStatus.Length == 0)
            return false;

        // Accepted only if no chain status carries a flag other than the two time-validity ones.
        return cadena.ChainStatus.All(s =>
            (s.Status & ~(X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested)) == 0);
    }

    public static async Task EsperarPrimeraHoraAsync(CancellationToken ct)
    {
        // Waits at most ArranqueTope. A timeout returns normally so callers go on without a first
        // reading, while cancellation still throws.
        try { await PrimeraHora.Task.WaitAsync(ArranqueTope, ct); }
        catch (TimeoutException) { }
    }

    private static readonly TimeSpan ReintentoSinMedida = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Periodo = TimeSpan.FromHours(1);
    private static readonly TimeSpan Tolerancia = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan RttMaximoConfiable = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan EsperaOcupado = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // With neither URL there is nothing to measure against, so the startup signal is released
        // at once and waiters don't stall for the full 25 s.
        if (string.IsNullOrWhiteSpace(_opt.ResolvedAdminBaseUrl) && string.IsNullOrWhiteSpace(_opt.ResolvedBaseUrl))
        {
            _log.LogWarning("ClockSync deshabilitado: sin URL del Admin ni del Centre.");
            PrimeraHora.TrySetResult();
            return;
        }

        // The finally below completes PrimeraHora on every exit from the startup loop,
        // cancellation included.
        var arranque = Stopwatch.StartNew();
        Medida? primera = null;
        try
        {
            // Retries every 3 s until a reading lands or 25 s have passed since start. Failures
            // other than cancellation are logged and retried.
            while (primera == null && arranque.Elapsed < ArranqueTope)
            {
                try { primera = await MedirYCorregirAsync(ct); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                { _log.LogInformation(ex, "ClockSync: fallo en la primera medida (no crítico)."); }
                if (primera == null) await Task.Delay(ArranqueReintento, ct);
            }
        }
        catch (OperationCanceledException) { return; }
        finally { PrimeraHora.TrySetResult(); }

        // The first periodic pass comes an hour later after a good startup reading, or two minutes
        // later if none was obtained.
        try { await Task.Delay(primera != null ? Periodo : ReintentoSinMedida, ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Defaults to the short retry; only a pass that returned a measurement earns the full
            // hour.
            var espera = ReintentoSinMedida;
            try
            {
                if (await MedirYCorregirAsync(ct) != null)
                    espera = Periodo;                 
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log.LogInformation(ex, "ClockSync: fallo en la pasada (no crítico).");
            }

            try { await Task.Delay(espera, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<Medida?> MedirYCorregirAsync(CancellationToken ct)
    {
        var m = await MedirAsync(ct);
        if (m == null)
        {
            _log.LogInformation("ClockSync: sin medida (ningún servidor alcanzable).");
            return null;
        }

        // A positive value means the device is behind. For example, server 10:05:00 against device
        // 10:03:00 gives +120 s, which meets Tolerancia.
        var desfase = m.ServerUtc - m.DeviceUtc;
        var corregido = false;

        if (desfase.Duration() >= Tolerancia)
        {
            var esperas = 0;
            // Holds off while POS or print work runs or the pin pad has a pending uncertain
            // result, for up to 20 × 30 s, then proceeds regardless. Cancellation here returns the
            // first measure without correcting or reporting.
            while (esperas < MaxEsperasOcupado && (_actividad.IsBusy || _pinPad.HasPendingUncertain))
            {
                esperas++;
                try { await Task.Delay(EsperaOcupado, ct); }
                catch (OperationCanceledException) { return m; }
            }

            // Re-measures because the first reading may be minutes old after the wait; if no
            // server answers, the earlier reading is reused.
            var m2 = await MedirAsync(ct);        
            var d = m2 ?? m;
            desfase = d.ServerUtc - d.DeviceUtc;

            if (desfase.Duration() >= Tolerancia)
            {
                var antes  = DateTime.Now;
                // Adds the time elapsed since the reading to the server time, so the clock is set
                // to the current server time rather than the moment of measurement.
                var ajusteUtc = d.ServerUtc + (DateTime.UtcNow - d.DeviceUtc);
                if (SystemClock.TrySetUtc(ajusteUtc, out var err))
                {
                    corregido = true;
                    _log.LogWarning("RELOJ corregido: el equipo iba {Sentido} {Dur} ({Seg} s). Hora local antes {Antes:yyyy-MM-dd HH:mm:ss}, ahora {Ahora:yyyy-MM-dd HH:mm:ss}. Referencia {Fuente}, rtt {Rtt} ms.",
                        desfase > TimeSpan.Zero ? "atrasado" : "adelantado", Humano(desfase.Duration()),
                        (long)Math.Round(desfase.TotalSeconds), antes, DateTime.Now, d.Fuente, (int)d.Rtt.TotalMilliseconds);
                }
                else
                    _log.LogWarning("RELOJ desfasado {Sentido} {Dur} ({Seg} s) y NO se pudo corregir: {Error}",
                        desfase > TimeSpan.Zero ? "atrasado" : "adelantado", Humano(desfase.Duration()), (long)Math.Round(desfase.TotalSeconds), err ?? "-");
            }

            m = d;
        }
        else
        {
            _log.LogInformation("ClockSync: reloj dentro de tolerancia (desfase {Seg:F1} s, rtt {Rtt} ms, {Fuente}).",
                desfase.TotalSeconds, (int)m.Rtt.TotalMilliseconds, m.Fuente);
        }

        // Uses the latest offset; a failed correction leaves the flag as it was.
        if (corregido || desfase.Duration() < Tolerancia)
            HoraVerificada = true;

        // Sent even when correction failed, in which case corrected is false and the offset is the
        // uncorrected one.
        await ReportarAsync((int)Math.Round(desfase.TotalSeconds), corregido, ct);
        return m;
    }

    private async Task<Medida?> MedirAsync(CancellationToken ct)
    {
        // Admin is tried before Centre; empty URLs are skipped and the first usable answer wins.
        foreach (var baseUrl in new[] { _opt.ResolvedAdminBaseUrl, _opt.ResolvedBaseUrl })
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) continue;
            // Only cancellation of ct escapes; an HttpClient timeout or network error is logged
            // and the next URL is tried.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/healthz");
                var sw = Stopwatch.StartNew();
                // ResponseHeadersRead ends the timing once headers arrive, so body transfer does
                // not inflate the round trip.
                using var resp = await _httpHora.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                var rtt = sw.Elapsed;
                var device = DateTime.UtcNow;

                // A missing Date header or a round trip over 5 s makes this source unusable, and
                // the next one is tried.
                if (resp.Headers.Date is not DateTimeOffset fecha) continue;          
                if (rtt > RttMaximoConfiable) continue;                               

                // Treats the header as stamped midway through the round trip, so an rtt of 400 ms
                // adds 200 ms to the header time. The HTTP Date header has whole-second
                // resolution, so each reading carries up to a second of error.
                var server = fecha.UtcDateTime + TimeSpan.FromTicks(rtt.Ticks / 2);
                return new Medida(server, device, rtt, baseUrl);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { _log.LogInformation(ex, "ClockSync: {Base} no respondió.", baseUrl); }
        }
        return null;
    }

    private async Task ReportarAsync(int desfaseSec, bool corregido, CancellationToken ct)
    {
        // Reports only to the Admin, and nothing is sent without its URL. Any failure is logged
        // and never propagates, so the pass still returns its measurement.
        var baseUrl = _opt.ResolvedAdminBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/agent/clock");
            req.AddDeviceAuth(_deviceKey);
            var payload = new
            {
                mac         = MacHelper.GetPrimaryMac(),
                device_id   = _sys.DeviceId,
                offset_sec  = desfaseSec,
                corrected   = corregido,
            };
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct);
            await _deviceKey.ObserveAsync(resp);
            if (!resp.IsSuccessStatusCode)
                _log.LogInformation("ClockSync: el Admin respondió HTTP {Status} al reporte del reloj.", (int)resp.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { _log.LogInformation(ex, "ClockSync: no se pudo reportar al Admin."); }
    }

    /// <summary>
    /// Truncates to whole units: 45 min stays in minutes, 90 min gives "1 h 30 min" and 50 h gives
    /// "2 d 2 h".
    /// </summary>
    private static string Humano(TimeSpan d)
    {
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} min";
        if (d.TotalHours < 48)   return $"{(int)d.TotalHours} h {d.Minutes} min";
        return $"{(int)d.TotalDays} d {d.Hours} h";
    }

    public override void Dispose()
    {
        _http.Dispose();
        _httpHora.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// ServerUtc is the header time plus half the round trip, DeviceUtc is local UTC when the
    /// headers arrived, and Fuente is the base URL that answered.
    /// </summary>
    private sealed record Medida(DateTime ServerUtc, DateTime DeviceUtc, TimeSpan Rtt, string Fuente);
}
