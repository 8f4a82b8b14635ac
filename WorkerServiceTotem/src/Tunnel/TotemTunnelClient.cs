using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Network;

namespace WorkerServiceTotem.Tunnel;

/// <summary>
/// Tunnel hacia el Centre. El Service abre una conexión SignalR saliente
/// <c>&lt;Base&gt;/signalr/totem-tunnel?apikey=..&amp;deviceId=..</c>,
/// se autentica con la ApiKey y hace <c>Register</c>; ejecuta los comandos que
/// llegan por <c>ExecuteCommand</c> y responde con <c>CommandResult</c>.
/// </summary>
public sealed class TotemTunnelClient : BackgroundService
{
    // Espera máxima para entregar el CommandResult esperando la reconexión.
    private static readonly TimeSpan ResultDeliveryMaxWait = TimeSpan.FromSeconds(120);

    private readonly AgentOptions _opt;
    private readonly DeviceKeyProvider _deviceKey;
    private readonly CommandDispatcher _dispatcher;
    private readonly CommandDedupStore _dedup;
    private readonly SystemInfo _sysInfo;
    private readonly ILogger<TotemTunnelClient> _log;
    private readonly NetOutageTracker _outages;
    /// <summary>
    /// Guard flag set with Interlocked, not lock, so a re-entrant call returns at once instead of
    /// waiting.
    /// </summary>
    private int _outageFlushRunning; // 0/1: un flush a la vez, nunca re-entrante.
    private volatile bool _outageWarned; // primer fallo de reporte: Warning, el resto no.

    // ConnectionId con el que el hub confirmó el Register vigente. Mientras
    // _conn.ConnectionId == _registeredConnId la conexión está registrada.
    private volatile string? _registeredConnId;
    private HubConnection? _conn;
    private int _reconnectCount;
    // Credencial en uso y racha de Register rechazados por el Centre:
    // >=3 con credencial propia ⇒ fallback.
    private volatile bool _usingDeviceKey;
    private int _registerRejectStreak;
    // CTS de la iteración del tunnel activa (para reconstruir al actualizar la key).
    private CancellationTokenSource? _rebuildCts;

    // ── Entrega garantizada de CommandResult de comandos de DINERO ──
    // Los CommandResult de comandos de dinero que no se pudieron entregar se
    // reenvían tras el próximo Register, hasta 30 min.
    private int _resendRunning; // 0/1: un reenvío a la vez.
    // Error del tunnel a reportar (ReportTunnelError) pendiente: si el canal
    // estaba caído, se deja para el próximo Register (que lo consume).
    private volatile string? _pendingTunnelError;
    // commandIds en ejecución en ESTA vida del Service → re-reportar sin
    // re-ejecutar; ver HandleCommandAsync.
    private readonly ConcurrentDictionary<Guid, Lazy<Task<(bool, string, string?)>>> _running
        = new();
    // commandIds con CommandResult de dinero SIN entregar: se reenvían tras el Register.
    private readonly ConcurrentDictionary<Guid, byte> _undelivered = new();
    private static readonly TimeSpan UndeliveredMaxAge = TimeSpan.FromMinutes(30);

    public TotemTunnelClient(IOptions<AgentOptions> opt, CommandDispatcher dispatcher,
        CommandDedupStore dedup, SystemInfo sysInfo, NetOutageTracker outages, ILogger<TotemTunnelClient> log,
        DeviceKeyProvider deviceKey)
    {
        _outages = outages;
        // Ante cada cambio del registro de cortes, flush inmediato de los reportes
        // pendientes. Si el tunnel no está registrado quedan en cola.
        _outages.Changed += () => _ = FlushNetOutagesAsync();
        _opt = opt.Value;
        _deviceKey = deviceKey;
        _dispatcher = dispatcher;
        _dedup = dedup;
        _sysInfo = sysInfo;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var hubBase = _opt.ResolvedBaseUrl;
        if (string.IsNullOrWhiteSpace(hubBase))
        {
            _log.LogWarning("Tunnel deshabilitado: Ecosystem:CentreBaseUrl vacío.");
            return;
        }

        // ── Recuperación tras reinicio ─────────────────────────────
        // CommandResult de dinero que el dedup store tiene sin entregar se marcan
        // en _undelivered → el primer Register los reenvía.
        foreach (var (id, stored) in _dedup.ListUndelivered(UndeliveredMaxAge))
        {
            _undelivered[id] = 0;
            _log.LogWarning(
                "Tunnel: CommandResult sin entregar de la sesión anterior id={Id} type={Type} buyOrder={BO} — se reenvía al conectar.",
                id, stored.Type, stored.BuyOrder);
        }

        // Esperar la primera sincronización de hora antes de abrir el canal.
        try { await ClockSyncService.EsperarPrimeraHoraAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }
        var pulso = PulsoPresencia.EjecutarAsync(ConexionRegistrada, _log, "Tunnel", stoppingToken);

        // Loop de conexión con reconexión:
        //   · Reconnect automático con InfiniteBackoffPolicy.
        //   · Watchdog (30 s): si la conexión quedó Disconnected, reconstruir.
        while (!stoppingToken.IsCancellationRequested)
        {
            HubConnection? conn = null;
            // CTS scoped a la iteración: se cancela para cortar los reintentos y
            // reconstruir la conexión.
            using var rebuildCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // Stored so ProvisionTunnelKey and SafeRegisterAsync, which run outside this loop, can
            // force a rebuild of the current iteration.
            _rebuildCts = rebuildCts;
            var iteration = rebuildCts.Token;
            try
            {
                // Credencial per-tótem si está disponible; si no, la key general compartida.
                var (tunnelKey, usingDeviceKey) = ResolveTunnelKey();
                _usingDeviceKey = usingDeviceKey;
                // The streak is per connection: each rebuild starts counting again from zero.
                Interlocked.Exchange(ref _registerRejectStreak, 0); // racha por conexión

                var url = $"{hubBase}/signalr/totem-tunnel?apikey={Uri.EscapeDataString(tunnelKey)}" +
                          $"&deviceId={Uri.EscapeDataString(_sysInfo.DeviceId)}";
                conn = new HubConnectionBuilder()
                    .WithUrl(url)
                    .WithAutomaticReconnect(new InfiniteBackoffPolicy())
                    .Build();
                // ServerTimeout is twice the KeepAliveInterval, as SignalR needs, so a live server
                // is not treated as lost between pings.
                conn.ServerTimeout = TimeSpan.FromSeconds(30);
                conn.KeepAliveInterval = TimeSpan.FromSeconds(15);
                conn.HandshakeTimeout = TimeSpan.FromSeconds(15);
                _conn = conn;

                WireHandlers(conn, rebuildCts, usingDeviceKey, stoppingToken);

                // ── Conexión inicial ──────────────────────────────
                // Si Start falla, se reintenta cada 5 s sin tope mientras la
                // iteración no se cancele.
                var started = false;
                for (var startAttempt = 0; !iteration.IsCancellationRequested; startAttempt++)
                {
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        await conn.StartAsync(iteration);
                        sw.Stop();
                        _log.LogInformation("Tunnel conectado a {Url} en {Ms} ms ({Modo}).",
                            hubBase, sw.ElapsedMilliseconds,
                            usingDeviceKey ? "credencial propia" : "key compartida");
                        _outages.SourceUp("tunnel");
                        await SafeRegisterAsync((int)sw.ElapsedMilliseconds, _reconnectCount);
                        started = true;
                        break;
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        // A rejected device key is not retried every 5 s; breaking leaves started
                        // false, so the loop rebuilds and ResolveTunnelKey picks the shared key.
                        if (usingDeviceKey && IsApiKeyRejection(ex))
                        {
                            // El Centre rechazó la credencial propia: marcarla y volver
                            // a la key general en la iteración siguiente.
                            _log.LogWarning(
                                "Tunnel: credencial propia RECHAZADA por el CENTRE ({Err}) — fallback a la key compartida.",
                                ex.Message);
                            _deviceKey.MarkRejected();
                            break;
                        }
                        // Logging rate: the first failure and every 60th (about every 5 minutes at
                        // 5 s) go to Warning, the rest to Debug.
                        if (startAttempt == 0)
                            _log.LogWarning("Tunnel: Start falló ({Err}). Reintentando cada 5s…", ex.Message);
                        else if (startAttempt % 60 == 0)
                            _log.LogWarning("Tunnel: sigue sin conectar tras {N} intentos ({Err}).", startAttempt, ex.Message);
                        else
                            _log.LogDebug("Tunnel: Start falló ({Err}). Reintento en 5s.", ex.Message);
                        try
                        {
                            await Task.Delay(5000, iteration);
                        }
                        catch { break; }
                    }
                }

                // Watchdog: si la conexión quedó caída de forma persistente, reconstruirla
                // (backstop del reconnect automático).
                var notConnectedStreak = 0;
                // Each 30 s tick while Connected repeats Register, which also retries pending
                // errors, resends and outage flushes.
                while (started && !iteration.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(30), iteration); }
                    catch { break; }

                    // Connected → OK y re-Register. Cualquier otro estado 3 veces
                    // seguidas (~90 s) reconstruye.
                    if (conn.State == HubConnectionState.Connected)
                    {
                        notConnectedStreak = 0;
                        await SafeRegisterAsync(0, _reconnectCount);
                    }
                    else if (++notConnectedStreak >= 3)
                    {
                        _log.LogWarning("Tunnel: ~90s sin conexión — reconstruyendo la conexión.");
                        break;
                    }
                }
                // Salida por detención del Service: Unregister best-effort.
                if (stoppingToken.IsCancellationRequested)
                {
                    // Cleared before Unregister so the presence pulse and outage flush stop
                    // treating this connection as registered.
                    _registeredConnId = null;
                    try
                    {
                        await conn.InvokeAsync("Unregister", _sysInfo.Mac, CancellationToken.None);
                    }
                    catch { /* best effort */ }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Tunnel: la iteración del loop falló inesperadamente; se reconstruye en 1s.");
            }
            finally
            {
                // Disposing here also fires Closed; the cancelled rebuildCts keeps that close from
                // being counted as a network outage.
                try { if (conn != null) await conn.DisposeAsync(); } catch { }
                _conn = null;
            }

            if (stoppingToken.IsCancellationRequested) break;
            // The 1 s pause keeps a failing iteration from spinning in a tight rebuild loop.
            try { await Task.Delay(1000, stoppingToken); }
            catch { break; }
        }

        // The pulse runs on stoppingToken for the whole service lifetime and is awaited only once
        // the loop ends.
        await pulso;
    }

    // Conexión con Register CONFIRMADO por el hub; null si no la hay.
    private HubConnection? ConexionRegistrada()
    {
        var conn = _conn;
        var id = conn?.ConnectionId;
        // Registered only if the live connection's id matches the one confirmed by Register; after
        // a reconnect the id changes and this returns null until Register succeeds again.
        return id != null && id == _registeredConnId ? conn : null;
    }

    /// <summary>
    /// Resuelve la ApiKey a usar al (re)conectar el tunnel: la credencial per-tótem
    /// cuando está disponible, la key compartida si no.
    /// </summary>
    private (string Key, bool UsingDeviceKey) ResolveTunnelKey()
    {
        var (key, isDeviceKey) = _deviceKey.Get();
        return isDeviceKey
            ? (key, true)
            : (_deviceKey.GeneralKey, false);
    }

    /// <summary>
    /// Indica si la excepción (o alguna interna) corresponde a un rechazo de la
    /// credencial por parte del Centre.
    /// </summary>
    private static bool IsApiKeyRejection(Exception? ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            var m = e.Message ?? "";
            // Rejections are recognised by substrings of the server message anywhere in the inner
            // exception chain; changing the wording on the Centre side disables the fallback.
            if (m.Contains("Tunnel API key inválida", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("Tunnel MAC mismatch", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("shared_key_disabled", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private void WireHandlers(HubConnection conn, CancellationTokenSource rebuildCts,
        bool usingDeviceKey, CancellationToken stoppingToken)
    {
        conn.On<string, string, string>("ExecuteCommand",
            async (commandId, typeRaw, payloadJson) =>
            {
                var type = typeRaw ?? "";
                var normalizedType = type.Trim().ToLowerInvariant();
                if (normalizedType == "local.refresh")
                {
                    // The returned task is discarded: local.refresh never sends a CommandResult,
                    // and exceptions from it go unobserved.
                    _dispatcher.DispatchAsync(type, payloadJson, stoppingToken); // fire-and-forget: sin CommandResult de vuelta
                    return;
                }
                // net.* y system.screenshare.* corren fuera del handler.
                if (normalizedType.StartsWith("net.") || normalizedType.StartsWith("system.screenshare."))
                {
                    // These types are run off the handler thread, presumably so a long net or
                    // screenshare command does not block later hub invocations; their errors are
                    // caught inside HandleCommandAsync.
                    _ = Task.Run(() => HandleCommandAsync(commandId, type, payloadJson, stoppingToken));
                    return;
                }
                await HandleCommandAsync(commandId, type, payloadJson, stoppingToken);
            });

        // Anclaje de la MAC que envía el hub.
        conn.On<string>("AnchorMac", (string mac) =>
        {
            try { MacHelper.TryAnchor(mac, _log); }
            catch (Exception ex) { _log.LogWarning(ex, "Tunnel: no se pudo anclar la MAC {Mac}.", mac); }
        });

        // Provisioning de la credencial per-tótem: el hub manda la key nueva; se
        // persiste y el cliente se reconecta con ella. El bool retornado es el ack.
        conn.On<string, bool>("ProvisionTunnelKey", (string key) =>
        {
            try
            {
                var newKey = (key ?? "").Trim();
                if (newKey.Length == 0) return false;
                // Persistir, releer y comparar antes de dar el ack.
                TunnelKeyStore.Write(_opt.ResolvedWorkDir, newKey);
                var readBack = TunnelKeyStore.TryRead(_opt.ResolvedWorkDir);
                if (!string.Equals(readBack, newKey, StringComparison.Ordinal))
                    return false;
                _deviceKey.SetProvisioned(newKey);
                _log.LogInformation("Tunnel: credencial per-tótem recibida y persistida (DPAPI). Reconectando con la key nueva.");
                // Reconexión anticipada con la key nueva.
                try { _rebuildCts?.CancelAfter(TimeSpan.FromSeconds(2)); } catch { /* token ya disposed */ }
                return true;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Tunnel: fallo persistiendo la credencial per-tótem — ack=false (el CENTRE reintentará).");
                return false; // ack negativo
            }
        });

        conn.Reconnecting += err =>
        {
            _log.LogWarning("Tunnel reconectando: {Err}", err?.Message);
            _outages.SourceDown("tunnel", "tunnel");
            return Task.CompletedTask;
        };
        conn.Reconnected += async _ =>
        {
            Interlocked.Increment(ref _reconnectCount);
            _log.LogInformation("Tunnel reconectado (#{N}).", _reconnectCount);
            _outages.SourceUp("tunnel");
            await SafeRegisterAsync(0, _reconnectCount);
        };
        conn.Closed += async err =>
        {
            _log.LogWarning("Tunnel cerrado: {Err}", err?.Message);
            // Un cierre provocado por nosotros (reconstrucción o detención) no es
            // un corte de red.
            if (!rebuildCts.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
                _outages.SourceDown("tunnel", "tunnel");
            // Credencial propia rechazada: fallback a la key compartida y reconstruir.
            if (usingDeviceKey && IsApiKeyRejection(err))
            {
                _deviceKey.MarkRejected();
                _log.LogWarning("Tunnel: credencial propia RECHAZADA al cierre — fallback a la key compartida.");
                try { rebuildCts.Cancel(); } catch { }
                return;
            }

            // Reconstruir en 3 s y reportar el error del tunnel al Centre
            // (queda pendiente si el canal está caído).
            try { rebuildCts.CancelAfter(3000); } catch { }
            try { await ReportTunnelErrorAsync(err?.Message ?? "closed"); } catch { }
        };
    }

    private async Task HandleCommandAsync(string commandId, string type, string? payloadJson,
        CancellationToken stoppingToken)
    {
        var isMoneyCommand = CommandDedupStore.IsMoneyType(type);
        var buyOrder = isMoneyCommand ? TryReadBuyOrder(payloadJson) : null;
        try
        {
            // ── Dedup por id estable ────────────────────────────
            // Un id repetido se re-reporta, NUNCA se re-ejecuta:
            //   · en ejecución en esta vida del Service → _running;
            //   · ya registrado en el dedup store → resultado guardado.
            if (!Guid.TryParse(commandId, out var cmdGuid))
            {
                // ID no-UUID: no se puede de-dupear por id — se despacha directo.
                var (successA, resultA, errA) = await _dispatcher.DispatchAsync(type, payloadJson, stoppingToken);
                await SendCommandResultAsync(commandId, null, successA, resultA, errA,
                    isMoneyCommand, buyOrder, stoppingToken);
                return;
            }

            bool success;
            string resultJson;
            string? error;
            // The in-memory check comes first because an in-progress money command already has an
            // InFlight record in the store, which would otherwise be misread as a crash from a
            // previous session.
            if (_running.TryGetValue(cmdGuid, out var runningLazy))
            {
                _log.LogWarning("DEDUP commandId={Id} type={Type} sigue en ejecución — se espera su resultado y se re-reporta (sin ejecutar de nuevo).",
                    cmdGuid, type);
                (success, resultJson, error) = await runningLazy.Value;
            }
            else if (_dedup.TryGet(cmdGuid, out var stored, out var storeDamaged) && stored != null)
            {
                if (stored.Phase == CommandDedupStore.DedupPhase.Completed)
                {
                    _log.LogInformation("DEDUP commandId={Id} type={Type} -> re-completar sin ejecutar.",
                        cmdGuid, type);
                    success = stored.Success;
                    resultJson = stored.ResultJson ?? "{}";
                    error = stored.ErrorMessage;
                }
                else
                {
                    // InFlight de una sesión anterior: el Service se reinició a mitad
                    // de la ejecución → resultado indeterminado, no se ejecuta de nuevo.
                    _log.LogWarning("DEDUP commandId={Id} type={Type} estaba InFlight al reiniciar — reportando indeterminado.",
                        cmdGuid, type);
                    success = false;
                    resultJson = "{}";
                    var interrupted = "Ejecución interrumpida por reinicio del Service. " +
                        "Estado del cobro indeterminado: verificar en POS antes de repetir.";
                    error = interrupted;
                    // Cerrar el registro como Completed con el resultado indeterminado.
                    _dedup.Save(cmdGuid, new CommandDedupStore.StoredResult
                    {
                        Success = false, ResultJson = "", ErrorMessage = interrupted,
                        StoredUtc = DateTime.UtcNow, Phase = CommandDedupStore.DedupPhase.Completed,
                        Type = type, BuyOrder = buyOrder ?? stored.BuyOrder
                    });
                }
            }
            else if (storeDamaged && isMoneyCommand)
            {
                // Registro del comando de dinero dañado: no ejecutar de nuevo,
                // reportar indeterminado.
                _log.LogWarning("DEDUP commandId={Id} type={Type}: registro dañado — se reporta indeterminado, sin ejecutar de nuevo.",
                    cmdGuid, type);
                success = false;
                resultJson = "{}";
                var damaged = "Registro del comando dañado por un apagado del equipo. " +
                    "Estado del cobro indeterminado: verificar en POS antes de repetir.";
                error = damaged;
                _dedup.Save(cmdGuid, new CommandDedupStore.StoredResult
                {
                    Success = false, ResultJson = "", ErrorMessage = damaged,
                    StoredUtc = DateTime.UtcNow, Phase = CommandDedupStore.DedupPhase.Completed,
                    Type = type, BuyOrder = buyOrder
                });
            }
            else if (_dispatcher.IsBlockedByUpdate(type))
            {
                // Update en curso: rechazo inmediato, NO guardado en dedup.
                _log.LogWarning("Tunnel: commandId={Id} type={Type} rechazado con {Err} (update congelado, sin dedup).",
                    cmdGuid, type, "agent_updating");
                success = false;
                resultJson = "{}";
                error = "agent_updating";
            }
            else
            {
                (success, resultJson, error) = await ExecuteTrackedAsync(
                    cmdGuid, type, payloadJson, isMoneyCommand, buyOrder, stoppingToken);
            }

            await SendCommandResultAsync(commandId, cmdGuid, success, resultJson, error,
                isMoneyCommand, buyOrder, stoppingToken);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Tunnel: fallo inesperado procesando commandId={Id} type={Type}",
                commandId, type);
        }
    }

    /// <summary>
    /// Ejecuta el comando registrándolo en _running durante la ejecución y, para
    /// comandos de dinero, con un registro InFlight en el dedup store antes de
    /// despachar; al terminar guarda el resultado como Completed.
    /// </summary>
    private Task<(bool, string, string?)> ExecuteTrackedAsync(
        Guid cmdGuid, string type, string? payloadJson,
        bool isMoneyCommand, string? buyOrder, CancellationToken stoppingToken)
    {
        // GetOrAdd with a Lazy makes two concurrent deliveries of the same id share one dispatch;
        // the factory may run twice under a race, but only the Lazy that wins is ever started, so
        // the command runs once.
        var lazy = _running.GetOrAdd(cmdGuid, _ => new Lazy<Task<(bool, string, string?)>>(async () =>
        {
            try
            {
                if (isMoneyCommand)
                {
                    // The InFlight record is written before dispatching, so a restart mid-payment
                    // leaves evidence and the next duplicate reports indeterminate instead of
                    // charging again.
                    _dedup.Save(cmdGuid, new CommandDedupStore.StoredResult
                    {
                        Success = false, ResultJson = "", ErrorMessage = "in_flight",
                        StoredUtc = DateTime.UtcNow, Phase = CommandDedupStore.DedupPhase.InFlight,
                        Type = type, BuyOrder = buyOrder
                    });
                }
                var (success, resultJson, error) = await _dispatcher.DispatchAsync(type,
                    payloadJson, stoppingToken);
                // An agent_updating rejection is not a command result; keeping it would make every
                // retry after the update replay the rejection instead of executing.
                if (string.Equals(error, "agent_updating", StringComparison.Ordinal))
                {
                    // Rechazado por el update en curso: no es un resultado del
                    // comando → se borra el registro InFlight.
                    if (isMoneyCommand)
                        _dedup.Delete(cmdGuid);
                }
                else
                {
                    _dedup.Save(cmdGuid, new CommandDedupStore.StoredResult
                    {
                        Success = success, ResultJson = resultJson ?? "", ErrorMessage = error ?? "",
                        StoredUtc = DateTime.UtcNow, Phase = CommandDedupStore.DedupPhase.Completed,
                        Type = type, BuyOrder = buyOrder
                    });
                }
                return (success, resultJson ?? "{}", error);
            }
            finally
            {
                // Removal happens in finally, so a failed or cancelled dispatch frees the id; a
                // later duplicate then falls through to the dedup store instead of waiting on a
                // dead task.
                _running.TryRemove(cmdGuid, out var _);
            }
        }));
        return lazy.Value;
    }

    /// <summary>
    /// Envía el CommandResult y, si quedó sin entregar: comandos de DINERO → se
    /// marcan en _undelivered para reenviarse tras el próximo Register; el resto
    /// sólo se loguea.
    /// </summary>
    private async Task SendCommandResultAsync(string commandId, Guid? cmdGuid, bool success,
        string resultJson, string? error, bool isMoneyCommand, string? buyOrder,
        CancellationToken ct)
    {
        var ok = await TryInvokeCommandResultAsync(commandId, success, resultJson, error, ct);
        if (ok)
        {
            if (cmdGuid.HasValue)
            {
                _dedup.MarkDelivered(cmdGuid.Value);
                _undelivered.TryRemove(cmdGuid.Value, out _);
            }
            return;
        }

        if (isMoneyCommand && cmdGuid.HasValue)
        {
            _undelivered[cmdGuid.Value] = 0;
            _log.LogWarning("Tunnel: CommandResult de dinero SIN ENTREGAR id={Id} buyOrder={BO} {Detalle} — se reenvía tras el próximo Register (hasta 30 min).",
                commandId, buyOrder ?? "-", DescribeMoneyResult(success, resultJson, error));
        }
        else
        {
            _log.LogWarning("Tunnel: CommandResult sin entregar id={Id} success={Ok} error={Err}",
                commandId, success, error ?? "-");
        }
    }

    /// <summary>
    /// Reintenta la invocación CommandResult cada 2 s durante hasta
    /// <see cref="ResultDeliveryMaxWait"/> esperando la reconexión del tunnel.
    /// </summary>
    private async Task<bool> TryInvokeCommandResultAsync(string commandId, bool success,
        string resultJson, string? error, CancellationToken ct)
    {
        // TickCount64 is monotonic, so clock corrections from the time sync cannot shorten or
        // extend the 120 s window.
        var deadline = Environment.TickCount64 + (long)ResultDeliveryMaxWait.TotalMilliseconds;
        Exception? last = null;
        var attempts = 0;
        while (true)
        {
            var conn = _conn;
            if (conn != null && conn.State == HubConnectionState.Connected)
            {
                attempts++;
                try
                {
                    await conn.InvokeAsync("CommandResult", commandId, success, resultJson, error ?? "", ct);
                    if (attempts > 1)
                        _log.LogWarning("Tunnel: CommandResult entregado al reintento {N} id={Id}.",
                            attempts, commandId);
                    return true;
                }
                catch (Exception ex)
                {
                    last = ex;
                    if (attempts == 1) // sólo el 1er fallo: el resto reintenta silencioso
                        _log.LogWarning(ex, "Tunnel: fallo enviando CommandResult id={Id}; se reintenta hasta 120 s esperando conexión.",
                            commandId);
                }
            }

            // The deadline is checked even when no connection exists, so a channel that never
            // comes back gives up after about 120 s, polling every 2 s.
            if (ct.IsCancellationRequested || Environment.TickCount64 >= deadline)
            {
                _log.LogWarning(last, "Tunnel: CommandResult NO entregado id={Id} tras {Sec} s (intentos={N}).",
                    commandId, (int)ResultDeliveryMaxWait.TotalSeconds, attempts);
                return false;
            }

            try { await Task.Delay(2000, ct); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Reenvía los CommandResult de comandos de dinero pendientes en _undelivered,
    /// tomando el resultado guardado en el dedup store. Los ya entregados o con
    /// más de 30 min se descartan. Un reenvío a la vez.
    /// </summary>
    private async Task ResendUndeliveredAsync()
    {
        if (_undelivered.IsEmpty) return;
        // CompareExchange lets only one resend run; overlapping Register calls return immediately,
        // leaving the ids for the next Register.
        if (Interlocked.CompareExchange(ref _resendRunning, 1, 0) != 0) return; // ya hay uno en curso
        try
        {
            foreach (var id in _undelivered.Keys)
            {
                // Entries with no Completed, undelivered record have nothing to resend and are
                // dropped from the set.
                if (!_dedup.TryGet(id, out var s) || s == null
                    || s.Phase != CommandDedupStore.DedupPhase.Completed || s.Delivered)
                {
                    _undelivered.TryRemove(id, out _); // entregado o sin resultado que reenviar
                    continue;
                }
                // Age is measured from StoredUtc, when the result was saved; past 30 min the
                // result is logged and never resent.
                if (DateTime.UtcNow - s.StoredUtc > UndeliveredMaxAge)
                {
                    _undelivered.TryRemove(id, out _);
                    _log.LogWarning("Tunnel: CommandResult ABANDONADO (>30 min sin conexión) id={Id} buyOrder={BO} {Detalle} — revisar la venta con el cliente.",
                        id, s.BuyOrder ?? "-", DescribeMoneyResult(s.Success, s.ResultJson ?? "", s.ErrorMessage));
                    continue;
                }

                var conn = _conn;
                if (conn == null || conn.State != HubConnectionState.Connected)
                    return; // canal caído: se reintenta en el próximo Register
                try
                {
                    await conn.InvokeAsync("CommandResult", id.ToString("D"), s.Success,
                        s.ResultJson ?? "{}", s.ErrorMessage ?? "", CancellationToken.None);
                    _dedup.MarkDelivered(id);
                    _undelivered.TryRemove(id, out _);
                    _log.LogWarning("Tunnel: CommandResult reenviado id={Id} type={Type} buyOrder={BO} {Detalle}.",
                        id, s.Type, s.BuyOrder ?? "-", DescribeMoneyResult(s.Success, s.ResultJson ?? "", s.ErrorMessage));
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Tunnel: reenvío de CommandResult falló id={Id}; se reintenta en el próximo Register.", id);
                    return; // los pendientes esperan al próximo Register
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _resendRunning, 0);
        }
    }

    /// <summary>
    /// Resumen del resultado de un comando de dinero para el log: estado, monto,
    /// código de autorización y operación, leídos del JSON del resultado.
    /// </summary>
    private static string DescribeMoneyResult(bool success, string? resultJson, string? error)
    {
        try
        {
            // An empty or whitespace result is parsed as "{}" so the summary still shows success
            // and the error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(resultJson) ? "{}" : resultJson);
            var r = doc.RootElement;
            string S(string n) => r.ValueKind == JsonValueKind.Object && r.TryGetProperty(n, out var p)
                ? p.ToString() : "";
            return $"success={success} estado=[{(S("estado").Length > 0 ? S("estado") : error ?? "-")}]" +
                   $" monto={S("monto")} auth={(S("codigo_autorizacion").Length > 0 ? S("codigo_autorizacion") : "-")}" +
                   $" op={(S("transaccion_tbk").Length > 0 ? S("transaccion_tbk") : "-")}";
        }
        catch
        {
            return $"success={success} error={error ?? "-"}";
        }
    }

    /// <summary>
    /// Orden de compra del comando de dinero: la propiedad "FacturaNo" (sin
    /// distinguir mayúsculas) del objeto "dataVisor" si existe, o de la raíz.
    /// </summary>
    private static string? TryReadBuyOrder(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A dataVisor object takes precedence; FacturaNo at the root is ignored when dataVisor
            // exists.
            var scope = root.TryGetProperty("dataVisor", out var dv) && dv.ValueKind == JsonValueKind.Object
                ? dv : root;
            foreach (var prop in scope.EnumerateObject())
            {
                if (prop.Name.Equals("FacturaNo", StringComparison.OrdinalIgnoreCase) &&
                    prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString();
            }
        }
        catch { }
        return null;
    }

    private async Task SafeRegisterAsync(int connectDurationMs, int reconnectCount)
    {
        var mac = _sysInfo.Mac;
        try
        {
            var conn = _conn;
            // Register is skipped without a live connection; the next Reconnected or watchdog tick
            // calls it again.
            if (conn == null || conn.State != HubConnectionState.Connected) return;
            var version = AgentInfo.GetAgentVersion();
            var hwName = Environment.MachineName;
            var sessionStartUtc = AgentInfo.SessionStartUtc.ToString("o");
            WmiSystemHardware.EnsureInitialized();
            // Sin TunnelApiKey configurada: el Register lo indica al Centre.
            var lockedShared = string.IsNullOrWhiteSpace(_opt.TunnelApiKey);
            var registeredConnId = conn.ConnectionId;
            // The argument order is the positional contract with the hub's Register method;
            // inserting or reordering entries shifts every later parameter.
            await conn.InvokeCoreAsync("Register", [
                mac, version, hwName, sessionStartUtc, WmiSystemHardware.GetSystemProductUuid(),
                // Identidad de hardware (placa base y BIOS).
                WmiSystemHardware.GetBaseBoardSerial(), WmiSystemHardware.GetBiosSerial(), WmiSystemHardware.GetBaseBoardManufacturer(),
                WmiSystemHardware.GetBaseBoardProduct(), WmiSystemHardware.GetBaseBoardPartNumber(), WmiSystemHardware.GetBiosSmbiosVersion(),
                WmiSystemHardware.GetBiosReleaseDate(), WmiSystemHardware.GetBiosVersion(), _opt.TotemId,
                _opt.AgentId ?? "",
                connectDurationMs,
                reconnectCount,
                lockedShared],
                CancellationToken.None);
            // Register confirmado por el hub → racha de rechazos limpia.
            Interlocked.Exchange(ref _registerRejectStreak, 0);
            // The ConnectionId captured before the invoke is stored, so a Register that completes
            // after a reconnect does not mark the new connection as registered.
            _registeredConnId = registeredConnId;
            // Error del tunnel pendiente de reportar (se intentó con el canal caído).
            if (_pendingTunnelError is { } pendingErr)
            {
                _pendingTunnelError = null;
                await ReportTunnelErrorAsync(pendingErr);
            }
            // Reenvío de CommandResult de dinero pendientes.
            await ResendUndeliveredAsync();
            // Cortes de red pendientes de reportar.
            await FlushNetOutagesAsync();
        }
        catch (Exception ex)
        {
            if (_usingDeviceKey && IsApiKeyRejection(ex))
            {
                // Con MAC aún sin resolver no se toca la credencial; si no, tras 3
                // rechazos seguidos se hace fallback a la key compartida.
                if (string.Equals(mac, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogWarning("Tunnel: Register rechazado con MAC aún UNKNOWN (cold boot) — se reintenta en el próximo heartbeat sin tocar la credencial.");
                }
                else
                {
                    var streak = Interlocked.Increment(ref _registerRejectStreak);
                    _log.LogWarning("Tunnel: Register RECHAZADO por el CENTRE con credencial propia ({N}/3): {Err}",
                        streak, ex.Message);
                    // Three consecutive rejections on this connection mark the key rejected and
                    // cancel the iteration so the next one rebuilds with the shared key.
                    if (streak >= 3)
                    {
                        _deviceKey.MarkRejected();
                        _log.LogWarning("Tunnel: credencial propia rechazada en Register de forma persistente — fallback a la key compartida.");
                        try { _rebuildCts?.Cancel(); } catch { /* token ya disposed */ }
                    }
                }
            }
            else
            {
                _log.LogError(ex, "Tunnel: Register falló.");
            }
        }
    }

    // ── Reporte de cortes de red ────────────────────────────────────────
    // ReportNetOutage: reporta al hub los cortes de red listos (NetOutageTracker).
    // Ante un fallo del Invoke se detiene y los pendientes vuelven a la cola.

    /// <summary>
    /// Con la conexión registrada, manda al Centre los cortes de red listos para
    /// reportar. Invocado tras el Register y como suscriptor de
    /// NetOutageTracker.Changed.
    /// </summary>
    private async Task FlushNetOutagesAsync()
    {
        // Un flush a la vez.
        if (Interlocked.CompareExchange(ref _outageFlushRunning, 1, 0) != 0) return;
        try
        {
            // Sólo con la conexión conectada y registrada.
            var conn = _conn;
            // Requires the registered ConnectionId, not just Connected, so outages are never
            // reported on a connection the hub has not yet accepted.
            if (conn == null || conn.State != HubConnectionState.Connected
                || conn.ConnectionId is not { } cid || cid != _registeredConnId) return;

            var ready = _outages.TakeReady();
            for (var i = 0; i < ready.Count; i++)
            {
                var item = ready[i];
                var agoSec = NetOutageTracker.Secs(Stopwatch.GetTimestamp() - item.Start);
                // Duration is at least 1 s, so a sub-second outage is reported as 1.
                var durSec = Math.Max(1, NetOutageTracker.Secs(item.End - item.Start));
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await conn.InvokeAsync("ReportNetOutage", agoSec, durSec, item.Kind, cts.Token);
                    _outages.Complete(item, ok: true, countAttempt: true);
                    _log.LogDebug("Tunnel: corte reportado kind={Kind} dur={Dur}s hace={Ago}s.",
                        item.Kind, durSec, agoSec);
                }
                catch (Exception ex)
                {
                    _outages.Complete(item, ok: false, countAttempt: true);
                    // On failure the current item is completed as not reported and the rest are
                    // returned to the tracker unsent, preserving their order for the next flush.
                    for (var j = i + 1; j < ready.Count; j++) _outages.Complete(ready[j], false, false); // no enviados: vuelven a la cola
                    if (!_outageWarned) // sólo el primero a Warning
                    {
                        _outageWarned = true;
                        _log.LogWarning("Tunnel: no se pudo reportar un corte de red al Centre ({Err}); se reintenta hasta 3 veces por corte.", ex.Message);
                    }
                    return; // ante fallo del Invoke: NO continúa con el resto
                }
            }
        }
        catch { /* best-effort */ }
        finally { Interlocked.Exchange(ref _outageFlushRunning, 0); }
    }

    /// <summary>
    /// Envía al Centre el error del tunnel. Si el canal está caído (o el envío
    /// falla) se deja pendiente para el próximo Register. Best-effort.
    /// </summary>
    private async Task ReportTunnelErrorAsync(string error)
    {
        try
        {
            var conn = _conn;
            if (conn != null && conn.State == HubConnectionState.Connected)
            {
                await conn.InvokeAsync("ReportTunnelError", _sysInfo.Mac, error, CancellationToken.None);
            }
            else
            {
                // Only the latest error is kept; a newer one overwrites any pending one.
                _pendingTunnelError = error;
            }
        }
        catch
        {
            _pendingTunnelError = error;
        }
    }
}
