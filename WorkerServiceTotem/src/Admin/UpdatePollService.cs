/*
 * Polls the admin server over HTTP for a pending agent update order, runs it, and reports how it
 * went. ExecuteAsync waits a startup delay and then loops: it first resends any install result
 * still saved on disk, then asks the check endpoint for an order. An order goes through the shared
 * AgentUpdateGate and then to the UpdateOrchestrator. The orchestrator reports progress and
 * completion through callbacks that post forms to the same admin base URL. One HttpClient serves
 * every request.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Pos;
using WorkerServiceTotem.Update;

namespace WorkerServiceTotem.Admin;

/// <summary>
/// Canal de actualización del plano de control: el propio agente hace poll HTTP al Admin.
/// La orden se entrega al próximo poll, sin conexión persistente.
/// </summary>
public sealed class UpdatePollService : BackgroundService
{
    /// <summary>
    /// The delay starts only after a cycle finishes, so the real period is 60 seconds plus the
    /// cycle time, which includes a whole awaited update.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);

    private readonly AgentOptions _opt;
    private readonly SystemInfo _sysInfo;
    private readonly AgentUpdateGate _gate;
    private readonly ILogger<UpdatePollService> _log;
    private readonly UpdateOrchestrator _orchestrator;
    /// <summary>
    /// Shared by the check GET and every report POST; each request is cut off after 30 seconds.
    /// </summary>
    private readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public UpdatePollService(
        Microsoft.Extensions.Options.IOptions<AgentOptions> opt,
        SystemInfo sysInfo,
        AgentUpdateGate gate,
        ILogger<UpdatePollService> log,
        DeviceActivityTracker activity,
        PinPadService pinPad,
        DeviceKeyProvider deviceKey)
    {
        _opt = opt.Value;
        _sysInfo = sysInfo;
        _gate = gate;
        _log = log;
        // ReportProgressAsync and ReportCompletedAsync are handed over as callbacks, so the
        // orchestrator's reports go out over this class's HTTP posts. A null ApiKey becomes an
        // empty string.
        _orchestrator = new UpdateOrchestrator(
            _opt.ApiKey ?? "",
            _opt.ResolvedWorkDir,
            _log,
            AgentInfo.GetAgentVersion,
            ReportProgressAsync,
            ReportCompletedAsync,
            activity,
            new[] { _opt.ResolvedAdminBaseUrl },
            pinPad,
            _opt.ResolvedBaseUrl,
            () => _sysInfo.Mac,
            _opt.UpdateFreeWindowMaxMinutes,
            deviceKey);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var baseUrl = _opt.ResolvedAdminBaseUrl;
        // With no admin URL the service ends here and never polls; the post helper makes the same
        // check on its own.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            _log.LogWarning("[UpdatePoll] deshabilitado: Ecosystem:AdminBaseUrl vacío.");
            return;
        }

        // Cancellation during the startup wait ends the service before the first cycle.
        try { await Task.Delay(StartupDelay, stoppingToken).ConfigureAwait(false); }
        catch { return; }

        // The earlier result is reported before a new order is fetched, so the admin learns how
        // the last install ended first. Each step catches its own errors, so a failure only skips
        // that step for this cycle.
        while (!stoppingToken.IsCancellationRequested)
        {
            // 1) Reportar el resultado de una instalación previa que no llegó a reportarse.
            try { await ReportLastUpdateResultAsync(baseUrl, stoppingToken).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug("[UpdatePoll] reporte de resultado previo falló: {Err}", ex.Message); }

            // 2) Consultar si hay una orden pendiente y tomarla.
            try { await PollOnceAsync(baseUrl, stoppingToken).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning("[UpdatePoll] ciclo de check falló: {Err}", ex.Message); }

            try { await Task.Delay(PollInterval, stoppingToken).ConfigureAwait(false); }
            catch { break; }
        }
    }

    private async Task PollOnceAsync(string baseUrl, CancellationToken ct)
    {
        var mac = _sysInfo.Mac;
        // Without a MAC the device cannot be identified, so the cycle is skipped without a log.
        if (string.IsNullOrWhiteSpace(mac)) return;

        // El MAC va URL-codificado y se manda también el deviceId para identificar al equipo.
        var url = $"{baseUrl}/api/v1/agent-update/check?mac={Uri.EscapeDataString(mac)}&deviceId={Uri.EscapeDataString(_sysInfo.DeviceId)}";
        CheckResponse? resp;
        try
        {
            using var r = await _http.GetAsync(url, ct).ConfigureAwait(false);
            // A status that is not a success is dropped without a log; the next cycle tries again.
            if (!r.IsSuccessStatusCode) return;
            var raw = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Case-insensitive options let JSON names in any casing fill the lowercase properties.
            resp = JsonSerializer.Deserialize<CheckResponse>(raw, JsonDefaults.CaseInsensitive);
        }
        catch (Exception ex) { _log.LogDebug("[UpdatePoll] check falló: {Err}", ex.Message); return; }

        // An order is acted on only when the reply is ok, says an update exists, and carries an
        // orderId.
        if (resp == null || !resp.ok || !resp.hasUpdate || string.IsNullOrWhiteSpace(resp.orderId)) return;

        // Ya tiene esa versión: no repetir (defensa contra órdenes superadas).
        var cur = (AgentInfo.GetAgentVersion() ?? "").Trim();
        // For example, a running "1.4.2" and an offered " 1.4.2 " match after trimming, so nothing
        // is done. An unknown running version never blocks the order.
        if (!string.IsNullOrEmpty(cur) && string.Equals(cur, (resp.version ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return;

        // El gate serializa la orden con los demás canales de entrega: si otro ya la tomó,
        // aquí no hay nada que hacer.
        if (!_gate.TryBegin(resp.orderId, out var gateCts))
        {
            // Tells apart a different order holding the gate from this same order already running
            // on another channel.
            if (_gate.IsBusyWithOther(resp.orderId))
                _log.LogInformation("[UpdatePoll] orderId={Order} en espera: hay otra actualización en curso.", resp.orderId);
            else
                _log.LogInformation("[UpdatePoll] orderId={Order} ya en curso (otro canal), ignorando.", resp.orderId);
            return;
        }

        try
        {
            _log.LogInformation("[UpdatePoll] tomando orden por canal de rescate HTTP orderId={Order} ver={Ver}", resp.orderId, resp.version);
            // El CTS del gate + el de parada del host; el `finally` libera el gate.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(gateCts.Token, ct);
            // Missing fields are passed on as empty strings. The call is awaited, so polling stops
            // until the update ends.
            await _orchestrator.ExecuteUpdateAsync(
                resp.orderId, resp.version ?? "", resp.msiUrl ?? "", resp.sha256 ?? "", resp.allowDowngrade, linked.Token).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.LogError(ex, "[UpdatePoll] ExecuteUpdate fatal orderId={Order}", resp.orderId); }
        finally
        {
            // The gate is released on success, on failure and on cancellation, so a later order
            // can start.
            _gate.End(resp.orderId);
        }
    }

    private async Task ReportLastUpdateResultAsync(string baseUrl, CancellationToken ct)
    {
        // Reads the result saved in the work directory, which is left behind by an install that
        // could not report it itself.
        var store = new UpdateResultStore(_opt.ResolvedWorkDir);
        var result = store.TryRead();
        if (result == null || string.IsNullOrWhiteSpace(result.OrderId)) return;

        // On failure the stored error message is sent; when it is blank a generic text is used.
        var detailToReport = result.Success
            ? "Instalación confirmada por el canal de rescate HTTP."
            : (string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Falló la instalación." : result.ErrorMessage);

        var ok = await PostAsync(baseUrl, "report", new Dictionary<string, string>
        {
            ["orderId"] = result.OrderId,
            ["outcome"] = result.Success ? "installed" : "failed",
            ["detail"]  = detailToReport,
            ["version"] = (AgentInfo.GetAgentVersion() ?? "").Trim()
        }, ct).ConfigureAwait(false);

        // The file is deleted only after the admin accepts the report. Otherwise it is sent again
        // every cycle until one post succeeds.
        if (ok)
        {
            store.Delete();
            _log.LogInformation("[UpdatePoll] resultado de upgrade previo reportado por HTTP orderId={Order} success={Ok}", result.OrderId, result.Success);
        }
    }

    /// <summary>
    /// Progress is sent without waiting on the caller's token; a failed post is only logged.
    /// </summary>
    private Task ReportProgressAsync(string orderId, string state, int percent, string detail)
        => PostFireAndForget("progress", new Dictionary<string, string>
        {
            ["orderId"] = orderId, ["state"] = state ?? "", ["percent"] = percent.ToString(),
            ["detail"] = detail ?? ""
        });

    /// <summary>
    /// A null outcome is reported as "failed". The running version is sent with it so the admin can
    /// check what got installed.
    /// </summary>
    private Task ReportCompletedAsync(string orderId, string outcome, string detail)
        => PostFireAndForget("report", new Dictionary<string, string>
        {
            ["orderId"] = orderId, ["outcome"] = outcome ?? "failed", ["detail"] = detail ?? "",
            ["version"] = (AgentInfo.GetAgentVersion() ?? "").Trim()
        });

    /// <summary>
    /// Uses CancellationToken.None, so reports are not stopped by host shutdown; only the 30-second
    /// client timeout limits them.
    /// </summary>
    private async Task PostFireAndForget(string path, Dictionary<string, string> form)
    {
        var baseUrl = _opt.ResolvedAdminBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return;
        try { await PostAsync(baseUrl, path, form, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug("[UpdatePoll] post {Path} falló: {Err}", path, ex.Message); }
    }

    /// <summary>
    /// Returns true only for a success status. Network errors and timeouts are logged and returned
    /// as false instead of thrown.
    /// </summary>
    private async Task<bool> PostAsync(string baseUrl, string path, Dictionary<string, string> form, CancellationToken ct)
    {
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var r = await _http.PostAsync($"{baseUrl}/api/v1/agent-update/{path}", content, ct).ConfigureAwait(false);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex) { _log.LogDebug("[UpdatePoll] post {Path} falló: {Err}", path, ex.Message); return false; }
    }

    // Modelo de respuesta de GET /check.
    private sealed class CheckResponse
    {
        /// <summary>
        /// Lowercase property names mirror the JSON fields of the check reply.
        /// </summary>
        public bool ok { get; set; }
        public bool hasUpdate { get; set; }
        public string? orderId { get; set; }
        public string? version { get; set; }
        public string? msiUrl { get; set; }
        public string? sha256 { get; set; }
        /// <summary>
        /// Passed to the orchestrator, which decides whether an older version may be installed.
        /// </summary>
        public bool allowDowngrade { get; set; }
    }
}
