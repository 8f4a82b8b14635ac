using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Update;
using WorkerServiceTotem.Network;
using WorkerServiceTotem.Pos;

namespace WorkerServiceTotem.Admin;

/// <summary>
/// Cliente SignalR Auto-Update. Maneja el ciclo de vida del agente: instala nuevas versiones
/// vía MSI cuando Admin emite la orden <c>InstallUpdate</c>, y reporta progreso + resultado.
/// </summary>
public sealed class AdminUpdateClient : BackgroundService
{
    private readonly AgentOptions _opt;
    private readonly SystemInfo _sysInfo;
    private readonly ILogger<AdminUpdateClient> _log;
    private readonly UpdateOrchestrator _orchestrator;
    private readonly LiveNetMonitor _liveNet;
    private readonly NetOutageTracker _outages;
    private HubConnection? _conn;
    // ConnectionId con el cual el último Register al Admin tuvo éxito. El pulso de presencia solo
    // considera viva la conexión si su ConnectionId actual coincide con este.
    // null = aún no registrado.
    // volatile: lo lee el pulso de presencia desde fuera del ciclo de conexión.
    private volatile string? _registeredConnId;
    // Cuenta cada reconexión automática del hub; se usa en el log de "reconectado".
    private int _reconnectCount;
    // Se ejecuta UNA sola vez en la vida del proceso: en la primera pasada de
    // TryReportLastUpdateResultAsync borra la tarea de rescate del update.
    private int _rescateBorrado;
    private readonly AgentUpdateGate _gate;
    private readonly IServiceProvider _services;
    private readonly WorkerServiceTotem.Infrastructure.DeviceKeyProvider _deviceKey;
    // CTS del ciclo de vida de la conexión ACTUAL (el que enlaza el token del host). Soporta reconstruir la conexión:
    // si llegó una clave de dispositivo nueva hay que reconstruirla para presentar el &devkey= correcto.
    private CancellationTokenSource? _rebuildCts;
    // Avisa por log UNA sola vez cuando el Admin rechaza la identidad del tótem
    // (device_key_required / totem_identity_mismatch). Se resetea cuando un Register pasa,
    // para que el próximo rechazo vuelva a avisarse.
    private bool _identidadAvisada;
    private volatile bool _deteniendo; // el host pidió parar

    public AdminUpdateClient(IOptions<AgentOptions> opt, SystemInfo sysInfo, ILogger<AdminUpdateClient> log,
        LiveNetMonitor liveNet, AgentUpdateGate gate, DeviceActivityTracker activity, PinPadService pinPad,
        NetOutageTracker outages, IServiceProvider services, WorkerServiceTotem.Infrastructure.DeviceKeyProvider deviceKey)
    {
        _deviceKey = deviceKey;
        // Cambió la clave del dispositivo: reconstruye esta conexión en ≤3 s para que presente la clave nueva.
        _deviceKey.Changed += () => { try { _rebuildCts?.CancelAfter(TimeSpan.FromSeconds(3)); } catch { } };
        _outages = outages;
        _services = services;
        _opt = opt.Value;
        _sysInfo = sysInfo;
        _log = log;
        _liveNet = liveNet;
        _gate = gate;
        _orchestrator = new UpdateOrchestrator(
            apiKey: _opt.ApiKey ?? "",
            workDir: _opt.ResolvedWorkDir,
            log: _log,
            getCurrentVersion: AgentInfo.GetAgentVersion,
            reportProgress: ReportProgressAsync,
            reportCompleted: ReportCompletedAsync,
            activity: activity,
            msiFallbackBases: new[] { _opt.ResolvedAdminBaseUrl },
            pinPad: pinPad,
            centreBaseUrl: _opt.ResolvedBaseUrl,
            getMac: () => _sysInfo.Mac,
            freeWindowMaxMinutes: _opt.UpdateFreeWindowMaxMinutes,
            deviceKey: deviceKey);

        // PushAsync del LiveNetMonitor: cada muestra se empuja al Admin por este mismo hub
        // (ReportNetLive). Si la conexión no está arriba, la muestra se descarta.
        _liveNet.PushAsync = (snapshot, ct) => PushNetLiveAsync(snapshot, ct);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string hubBase = _opt.ResolvedAdminBaseUrl;
        if (string.IsNullOrWhiteSpace(hubBase))
        {
            _log.LogWarning("Auto-update deshabilitado: Ecosystem:AdminBaseUrl vacío.");
            return;
        }

        // El pulso de presencia arranca recién cuando la hora quedó verificada al arrancar.
        try { await ClockSyncService.EsperarPrimeraHoraAsync(stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        var pulso = PulsoPresencia.EjecutarAsync(
            // La conexión solo cuenta como viva si no se está deteniendo el host y su ConnectionId
            // actual es el mismo con el que quedó registrada en el Admin.
            () =>
            {
                var c = _conn;
                // Both checks matter: after StopAsync sets _deteniendo the pulse must report no
                // connection even though the socket is still up, and after a silent reconnect the
                // ConnectionId changes, so the connection counts as dead until SafeRegisterAsync
                // records the new id.
                return _deteniendo ? null : (c != null && c.ConnectionId is string cid && cid == _registeredConnId ? c : null);
            },
            _log, "Auto-update", stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            HubConnection? conn = null;
            // A fresh linked CTS per cycle lets a device-key change cancel only the current
            // connection, leaving the host token and the outer loop intact.
            using (var rebuildCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
            {
                _rebuildCts = rebuildCts;
                try
                {
                    conn = BuildConnection(hubBase);
                    _conn = conn; // el pulso consulta el socket vivo de la conexión actual

                    await RunConnectionAsync(conn, hubBase, rebuildCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Auto-update: la conexión falló inesperadamente; se reconstruye.");
                }
                finally
                {
                    // The connection is disposed on every exit from the cycle, including rebuild
                    // and failure, so old sockets and handlers don't pile up across rebuilds.
                    try { if (conn != null) await conn.DisposeAsync().ConfigureAwait(false); } catch { }
                }

                if (stoppingToken.IsCancellationRequested) break;
                // Pausa de seguridad antes de reconstruir la conexión.
                try { await Task.Delay(1000, stoppingToken).ConfigureAwait(false); } catch { break; }
            }
            conn = null;
        }

        // The presence pulse is awaited last so the method does not finish while the pulse task is
        // still running after the host's token is cancelled.
        await pulso.ConfigureAwait(false);
    }

    private HubConnection BuildConnection(string hubBase)
    {
        string qs = $"{hubBase}/signalr/totem-agent-update?apikey={Uri.EscapeDataString(_opt.ApiKey ?? "")}&deviceId={Uri.EscapeDataString(_sysInfo.DeviceId)}";
        var (devKey, devKeyValida) = _deviceKey.Get();
        if (devKeyValida) qs += "&devkey=" + Uri.EscapeDataString(devKey); // clave de dispositivo
        var conn = new HubConnectionBuilder()
            .WithUrl(qs)
            .WithAutomaticReconnect(new WorkerServiceTotem.Infrastructure.InfiniteBackoffPolicy())
            .Build();

        conn.ServerTimeout     = TimeSpan.FromSeconds(30);
        conn.KeepAliveInterval = TimeSpan.FromSeconds(15);
        conn.HandshakeTimeout  = TimeSpan.FromSeconds(15);

        conn.On<string, string, string, string, bool>("InstallUpdate", (orderId, version, msiUrl, sha256, allowDowngrade) =>
        {
            // Fire-and-forget: an install can take minutes, and awaiting it here would block the
            // hub's dispatch of other messages such as CancelInstall for the same order.
            _ = HandleInstallUpdateAsync(orderId, version, msiUrl, sha256, allowDowngrade);
        });

        conn.On<string>("CancelInstall", (orderId) =>
        {
            // Null and surrounding whitespace are normalized so the key matches the trimmed key
            // under which HandleInstallUpdateAsync registered the order in the gate.
            var key = (orderId ?? "").Trim();
            if (string.IsNullOrEmpty(key)) return;
            if (_gate.TryCancel(key))
            {
                _log.LogInformation("[AdminUpdate] CancelInstall recibido orderId={Order}, abortando orchestrator.", key);
            }
            else
            {
                _log.LogInformation("[AdminUpdate] CancelInstall ignorado: orderId={Order} no está en curso.", key);
            }
        });

        conn.On<bool>("AutostartModeChanged", (modoLocal) =>
        {
            HandleAutostartModeChanged(modoLocal);
        });

        conn.On<string>("StartLiveNetMonitor", _ => _liveNet.Subscribe());
        conn.On<string>("StopLiveNetMonitor",  _ => _liveNet.Unsubscribe());

        conn.Reconnecting += err =>
        {
            _log.LogWarning("Auto-update reconectando: {Err}", err?.Message);
            // While stopping, the reconnect triggered by shutdown is not recorded as an Admin
            // outage.
            if (!_deteniendo) _outages.SourceDown("admin", "tunnel", null);
            return Task.CompletedTask;
        };

        conn.Reconnected += async _ =>
        {
            int n = Interlocked.Increment(ref _reconnectCount);
            _log.LogInformation("Auto-update reconectado (#{N}).", n);
            _outages.SourceUp("admin", null); // reconectó el hub: cierra la caída si quedó alguna abierta
            // Reporta el resultado del último update (puede haber cerrado mientras estábamos
            // reconectando) y vuelve a registrarnos en el Admin.
            await TryReportLastUpdateResultAsync().ConfigureAwait(false);
            await SafeRegisterAsync().ConfigureAwait(false);
        };

        conn.Closed += err =>
        {
            // Si el cierre viene de la identidad del tótem (device_key_required / totem_identity_mismatch),
            // se avisa por log UNA sola vez.
            string msg = err?.Message ?? "";
            if (msg.Contains("device_key_required", StringComparison.OrdinalIgnoreCase)
             || msg.Contains("totem_identity_mismatch", StringComparison.OrdinalIgnoreCase))
            {
                // The flag suppresses repeated identity warnings across ~90 s rebuilds;
                // SafeRegisterAsync clears it once a Register succeeds.
                if (!_identidadAvisada) { _identidadAvisada = true; _log.LogWarning("[AdminUpdate] El Admin cerró la conexión por la identidad del tótem ({Err}); se reintenta cada ~90 s.", msg); }
            }
            else
            {
                _log.LogWarning("Auto-update cerrado: {Err}", err?.Message);
            }
            return Task.CompletedTask;
        };

        return conn;
    }

    /// <summary>
    /// Conexión INICIAL al hub: reintenta cada 5 s hasta conectar; luego reporta el resultado del
    /// último update y se registra. Después supervisa la conexión cada 30 s: si está conectada,
    /// vuelve a reportar y registrar; si queda cerrada ~90 s seguidos, sale para que se reconstruya.
    /// </summary>
    private async Task RunConnectionAsync(HubConnection conn, string hubBase, CancellationToken iteration)
    {
        int startAttempt = 0;
        while (!iteration.IsCancellationRequested)
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await conn.StartAsync(iteration).ConfigureAwait(false);
                sw.Stop();
                _log.LogInformation("Auto-update conectado a {Url} en {Ms} ms.", hubBase, sw.ElapsedMilliseconds);
                _outages.SourceUp("admin", null);

                await TryReportLastUpdateResultAsync().ConfigureAwait(false);
                await SafeRegisterAsync().ConfigureAwait(false);
                // The loop is left only after a successful start; register and report failures are
                // handled inside those methods.
                break;
            }
            catch (OperationCanceledException) when (iteration.IsCancellationRequested)
            {
                return; // parada o reconstrucción: salida normal del método
            }
            catch (Exception firstEx)
            {
                // Conexión inicial fallida: reintenta cada 5 s indefinidamente.
                if (startAttempt == 0)
                    _log.LogWarning("Auto-update: Start falló ({Err}). Reintentando cada 5s…", firstEx.Message);
                else if (startAttempt % 60 == 0)
                    _log.LogWarning("Auto-update: sigue sin conectar tras {N} intentos ({Err}).", startAttempt, firstEx.Message);
                else
                    _log.LogDebug("Auto-update: Start falló ({Err}). Reintento en 5s.", firstEx.Message);

                startAttempt++;
                try { await Task.Delay(5000, iteration).ConfigureAwait(false); }
                catch { return; }
            }
        }

        // Supervisor: revisa el estado de la conexión cada 30 s.
        int caidaSeguida = 0; // ventanas seguidas con la conexión cerrada
        while (!iteration.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(30), iteration).ConfigureAwait(false); }
            catch { break; }

            // The Reconnecting state counts neither as healthy nor as down, so the automatic
            // reconnect policy runs without the supervisor rebuilding the connection underneath
            // it.
            if (conn.State == HubConnectionState.Connected)
            {
                caidaSeguida = 0; // conexión sana
                try {
                    await TryReportLastUpdateResultAsync().ConfigureAwait(false);
                } catch { }
                // Registering again every 30 s updates _registeredConnId after any reconnect whose
                // Register failed, and refreshes presence on the Admin side.
                await SafeRegisterAsync().ConfigureAwait(false);
            }
            else if (conn.State == HubConnectionState.Disconnected)
            {
                // 3 ventanas × 30 s ≈ 90 s cerrada: se reconstruye la conexión.
                if (++caidaSeguida >= 3)
                {
                    _log.LogWarning("Auto-update: ~90 s con la conexión cerrada; se reconstruye.");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Avisa al Admin (Unregister) que este agente se detiene, para que lo marque offline de inmediato.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // This is set before Unregister so the pulse and the lockfile recovery treat the process
        // as shutting down from this point on.
        _deteniendo = true; // el pulso deja de considerar viva la conexión
        try
        {
            if (_conn != null && _conn.State == HubConnectionState.Connected)
            {
                var mac = _sysInfo.Mac;
                if (!string.IsNullOrWhiteSpace(mac))
                {
                    // Cota dura de 2 s: si el Admin no responde, sigue el apagado normal.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // Unregister is bounded to 2 s; a slow Admin never delays service shutdown
                    // beyond that, and failure is only logged.
                    cts.CancelAfter(TimeSpan.FromSeconds(2));
                    await _conn.InvokeAsync("Unregister", mac, cts.Token).ConfigureAwait(false);
                    _log.LogInformation("[AdminUpdate] Unregister enviado en shutdown (Offline inmediato en Admin).");
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning("[AdminUpdate] Unregister en shutdown falló (no crítico): {Err}", ex.Message);
        }

        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task SafeRegisterAsync()
    {
        try
        {
            if (_conn is null || _conn.State != HubConnectionState.Connected) return;
            var mac = _sysInfo.Mac;
            // Without a MAC nothing is registered, so _registeredConnId stays unset and the pulse
            // never treats the connection as alive.
            if (string.IsNullOrWhiteSpace(mac)) return;
            // TotemId: si está configurado se envía; si es 0, se envía null.
            int? totemId = _opt.TotemId > 0 ? _opt.TotemId : null;
            string agentId = _opt.AgentId ?? "";
            string version = (AgentInfo.GetAgentVersion() ?? "").Trim();

            // SessionStartUtc = arranque del PROCESO del agente (AgentInfo.SessionStartUtc).
            string session = AgentInfo.SessionStartUtc.ToString("o");

            // The ConnectionId is read before Register is awaited, so the stored id is the one the
            // Admin actually registered; if an automatic reconnect happens during the call, the
            // ids no longer match and the pulse waits for the next Register.
            var connId = _conn.ConnectionId;
            await _conn.InvokeAsync("Register", mac, totemId, agentId, version, session).ConfigureAwait(false);
            // Se guarda con qué ConnectionId quedó registrado, para que el pulso lo compare.
            _registeredConnId = connId;
            _identidadAvisada = false; // el próximo rechazo de identidad vuelve a avisarse
        }
        catch (Exception ex)
        {
            var reason = ex.Message ?? "";
            // totem_identity_mismatch / device_key_required: el Admin rechazó la identidad del tótem.
            // Se avisa por log una sola vez hasta que un Register pase.
            if (reason.Contains("totem_identity_mismatch", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("device_key_required", StringComparison.OrdinalIgnoreCase))
            {
                if (!_identidadAvisada) { _identidadAvisada = true; _log.LogWarning("[AdminUpdate] El Admin rechazó la identidad del tótem en Register ({Err}); se reintenta.", reason); }
            }
            else
            {
                _log.LogError(ex, "[AdminUpdate] Register falló.");
            }
        }
    }

    private async Task HandleInstallUpdateAsync(string orderId, string version, string msiUrl, string sha256, bool allowDowngrade)
    {
        // El gate admite una sola actualización en curso; una orden repetida o concurrente se ignora.
        var key = (orderId ?? "").Trim();
        if (string.IsNullOrEmpty(key)) { _log.LogWarning("[AdminUpdate] HandleInstallUpdate ignorado: orderId vacío."); return; }

        // The gate admits one update at a time. When TryBegin fails, the order is either a
        // duplicate of the running one (SignalR push plus poll) or a different order that the
        // Admin re-delivers after re-registration.
        if (!_gate.TryBegin(key, out var cts))
        {
            if (_gate.IsBusyWithOther(key))
            {
                _log.LogInformation("[AdminUpdate] orderId={Order} en espera: hay otra actualización en curso (el Admin la re-entrega al re-registrar).", key);
            }
            else
            {
                _log.LogInformation("[AdminUpdate] dedup: orderId={Order} ya en curso (SignalR/poll), ignorando re-push.", key);
            }
            return;
        }

        try
        {
            await _orchestrator.ExecuteUpdateAsync(key, version, msiUrl, sha256, allowDowngrade, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            _log.LogInformation("[AdminUpdate] HandleInstallUpdate cancelado por operador. orderId={Order}", key);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[AdminUpdate] HandleInstallUpdate fatal orderId={Order}", key);
            // A fatal error is reported as "failed" so the Admin does not keep the order in
            // progress forever; if the hub is down, nothing is sent.
            try { await ReportCompletedAsync(key, "failed", $"Error fatal en agente: {ex.Message}").ConfigureAwait(false); }
            catch { /* already logged */ }
        }
        finally
        {
            // End runs in finally so the gate is released on success, cancellation or failure;
            // otherwise every later InstallUpdate would be refused as busy.
            _gate.End(key);
        }
    }

    public async Task ReportProgressAsync(string orderId, string state, int percent, string detail)
    {
        // Progress and completion are dropped, not queued, while disconnected; completion is
        // recovered later only through the result and lock files.
        if (_conn is null || _conn.State != HubConnectionState.Connected) return;
        try { await _conn.InvokeAsync("UpdateProgress", orderId, state, percent, detail ?? "").ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning("[AdminUpdate] ReportProgress error: {Err}", ex.Message); }
    }

    /// <summary>
    /// Empuja el snapshot del monitor de red en vivo al Admin. El agente conoce su propia MAC
    /// (SystemInfo) y se la manda junto al mensaje; el Admin lo rutea al subscriber de esa MAC.
    /// Errores no son fatales: la siguiente muestra reintenta.
    /// </summary>
    private async Task PushNetLiveAsync(LiveNetMonitor.LiveSnapshot snapshot, CancellationToken ct)
    {
        if (_conn is null || _conn.State != HubConnectionState.Connected)
        {
            _log.LogWarning("[AdminUpdate] PushNetLive descartado: conexión hub no está Connected (state={State})", _conn?.State);
            return;
        }
        var mac = _sysInfo.Mac;
        if (string.IsNullOrWhiteSpace(mac))
        {
            _log.LogWarning("[AdminUpdate] PushNetLive descartado: SystemInfo.Mac vacío");
            return;
        }
        try
        {
            _log.LogInformation("[AdminUpdate] ReportNetLive enviando mac={Mac}", mac);
            await _conn.InvokeAsync("ReportNetLive", mac, snapshot, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.LogWarning(ex, "[AdminUpdate] ReportNetLive falló"); }
    }

    public async Task ReportCompletedAsync(string orderId, string outcome, string detail)
    {
        if (_conn is null || _conn.State != HubConnectionState.Connected) return;
        try { await _conn.InvokeAsync("UpdateCompleted", orderId, outcome, detail ?? "").ConfigureAwait(false); }
        catch (Exception ex) { _log.LogWarning("[AdminUpdate] ReportCompleted error: {Err}", ex.Message); }
    }

    /// <summary>
    /// El lockfile pertenece a ESTE proceso si su marca del launcher (UTC, <see cref="UpdateLockfile"/>)
    /// coincide con el arranque de este proceso (diferencia menor a 2 s). Si el lockfile no tiene marca,
    /// se considera propio cuando fue escrito después del arranque del proceso (con 2 s de margen).
    /// </summary>
    private static bool EsLanzadorDeEstaInstalacion(UpdateLockfile.LockData lockData)
    {
        var proceso = AgentInfo.ProcessStartUtc;
        // With a launcher mark the two start times must agree within 2 s. For example, a process
        // started at 10:00:00.0 owns a mark of 10:00:01.5 but not one of 10:00:02.5. Without a
        // mark, any lockfile written at or after 09:59:58 counts as ours.
        return lockData.LauncherStartUtc.HasValue
            ? Math.Abs((lockData.LauncherStartUtc.Value - proceso).TotalSeconds) < 2
            : lockData.StartedAtUtc >= proceso.AddSeconds(-2); // lockfile escrito sin marca
    }

    private async Task TryReportLastUpdateResultAsync()
    {
        // Exchange makes the rescue-task deletion run once per process even when the connect path,
        // the supervisor and Reconnected race into this method; the first caller sees 0 and every
        // later caller sees 1.
        if (Interlocked.Exchange(ref _rescateBorrado, 1) == 0)
            UpdateRescueTask.Borrar(_log);

        try
        {
            var store = new UpdateResultStore(_opt.ResolvedWorkDir);
            var lockfile = new UpdateLockfile(_opt.ResolvedWorkDir);
            var res = store.TryRead();
            if (res is not null)
            {
                await ReportAndCleanupAsync(res, store, lockfile).ConfigureAwait(false);
                return;
            }

            var lockData = lockfile.TryRead();
            if (lockData == null) return;

            // Instalación lanzada por este mismo proceso (o el host se está deteniendo):
            // el resultado lo confirma el servicio nuevo.
            if (_deteniendo || EsLanzadorDeEstaInstalacion(lockData))
            {
                _log.LogInformation("[AdminUpdate] Recovery: la instalación orderId={Order} la lanzó este mismo proceso; la confirma el servicio nuevo.", lockData.OrderId);
                return;
            }

            // Huérfano: hay lockfile pero no resultado.
            _log.LogInformation("[AdminUpdate] Recovery: lockfile sin result. orderId={Order} pid={Pid} target={Target}",
                lockData.OrderId, lockData.Pid, lockData.TargetVersion);

            // Si el updater sigue vivo, espera a que escriba el resultado.
            if (lockData.Pid > 0 && UpdateLockfile.IsProcessAlive(lockData.Pid))
            {
                _log.LogInformation("[AdminUpdate] Recovery: updater pid={Pid} vivo, esperando hasta 30s...", lockData.Pid);
                for (int i = 0; i < 30; i++) // poll corto de espera al instalador
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    var late = store.TryRead();
                    if (late is not null)
                    {
                        await ReportAndCleanupAsync(late, store, lockfile).ConfigureAwait(false);
                        return;
                    }
                    if (!UpdateLockfile.IsProcessAlive(lockData.Pid)) break; // murió: se deduce abajo
                }
                var lastEsperanza = store.TryRead();
                if (lastEsperanza is not null)
                {
                    await ReportAndCleanupAsync(lastEsperanza, store, lockfile).ConfigureAwait(false);
                    return;
                }
            }

            // Sin resultado escrito: se deduce comparando la versión actual con la esperada.
            var currentVersion = (AgentInfo.GetAgentVersion() ?? "").Trim();
            var targetVersion = (lockData.TargetVersion ?? "").Trim();
            // An empty current or target version always yields "failed", never "installed". The
            // comparison is exact text ignoring case, so "1.2" and "1.2.0" count as different.
            bool installed = !string.IsNullOrEmpty(currentVersion) && !string.IsNullOrEmpty(targetVersion)
                && string.Equals(currentVersion, targetVersion, StringComparison.OrdinalIgnoreCase);

            _log.LogWarning("[AdminUpdate] Recovery: updater pid={Pid} terminó sin escribir resultado; actual={Cur} target={Target} → {Outcome}. Log msiexec: {Log}",
                lockData.Pid, currentVersion, targetVersion,
                installed ? "installed" : "failed", lockData.MsiLogPath);

            var recoveryDetail = installed
                ? $"Instalación confirmada al reiniciar: el agente arrancó con la versión {targetVersion}."
                : $"El agente reinició con una versión distinta a la esperada (actual {currentVersion}, esperada {targetVersion}): revisar el registro de msiexec en el tótem ({lockData.MsiLogPath}).";

            await ReportCompletedAsync(lockData.OrderId ?? "", installed ? "installed" : "failed", recoveryDetail).ConfigureAwait(false);
            // The lockfile is deleted only after the report is attempted. ReportCompletedAsync
            // returns silently when disconnected, though, so a recovery run while offline still
            // consumes the lockfile.
            lockfile.Delete();
        }
        catch (Exception ex)
        {
            _log.LogWarning("[AdminUpdate] TryReportLastUpdateResult error: {Err}", ex.Message);
        }
    }

    private async Task ReportAndCleanupAsync(UpdateResultStore.UpdateResult result, UpdateResultStore store, UpdateLockfile lockfile)
    {
        var detail = $"exitCode={result.ExitCode} duration={result.DurationMs}ms" +
                     (string.IsNullOrEmpty(result.ErrorMessage) ? "" : $" error={result.ErrorMessage}");
        await ReportCompletedAsync(result.OrderId ?? "", result.Success ? "installed" : "failed", detail).ConfigureAwait(false);
        // The result and lock files are deleted right after the report call, so the same install
        // is not reported again on the next supervisor pass or reconnect.
        store.Delete();
        lockfile.Delete();
        _log.LogInformation("[AdminUpdate] Reportado UpdateCompleted del último update: orderId={Order} success={Ok}", result.OrderId, result.Success);

        // El instalador falló sin reemplazar el servicio: se levanta el congelamiento de la orden.
        if (!result.Success)
        {
            await _orchestrator.LevantarCongelamientoAsync(result.OrderId ?? "",
                "el instalador terminó con error (código " + result.ExitCode + ") sin reemplazar el servicio").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Mensaje push del Admin para actualizar el modo de autoarranque local. Si hay un cambio de
    /// modo hecho en el tótem aún sin confirmar y distinto al recibido, se ignora y se reintenta
    /// sincronizar el cambio local con el Admin.
    /// </summary>
    private void HandleAutostartModeChanged(bool modoLocal)
    {
        try
        {
            // A local mode change that the Admin has not confirmed yet takes priority over a
            // differing push; the push is ignored and the local change is resent. A push that
            // matches the pending value is written normally.
            if (Infrastructure.AutostartModeStore.IsPendingSync(_opt.ResolvedWorkDir)
                && Infrastructure.AutostartModeStore.TryRead(_opt.ResolvedWorkDir) != modoLocal)
            {
                _log.LogInformation("[AdminUpdate] AutostartModeChanged modoLocal={ModoLocal} ignorado: hay un cambio de modo hecho en el tótem sin confirmar; se avisa al Admin.", modoLocal);
                (_services.GetService(typeof(AdminAutostartModeClient)) as AdminAutostartModeClient)?.TrySyncLocalChangeAsync();
                return;
            }
            var previo = Infrastructure.AutostartModeStore.TryRead(_opt.ResolvedWorkDir);
            WorkerServiceTotem.Infrastructure.AutostartModeStore.Write(_opt.ResolvedWorkDir, modoLocal);
            var newUrl = WorkerServiceTotem.Infrastructure.AutostartUrlResolver.Resolve(_opt, modoLocal);
            if (previo != modoLocal)
                _log.LogInformation("[AdminUpdate] AutostartModeChanged modoLocal={ModoLocal} -> {Url}", modoLocal, newUrl);
            else
                _log.LogDebug("[AdminUpdate] AutostartModeChanged sin cambio (modoLocal={ModoLocal}).", modoLocal);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[AdminUpdate] AutostartModeChanged falló (no critico).");
        }
    }
}
