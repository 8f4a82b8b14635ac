using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Pos;

namespace WorkerServiceTotem.Update;

/// <summary>
/// Orquesta el ciclo completo de una orden de actualización recibida del hub central:
///   descarga MSI → verifica SHA-256 → espera a que el tótem quede libre y congela la venta →
///   spawn desacoplado del propio ejecutable con <c>--apply-update</c> (sobrevive a la muerte
///   del servicio al hacer msiexec upgrade) → reporta progreso.
///
/// Si el instalador no llega a detener el servicio, la vigilancia levanta el congelamiento
/// para que el tótem siga vendiendo.
/// </summary>
public sealed class UpdateOrchestrator
{
    private readonly string _apiKey;
    /// <summary>Proveedor de la llave por-device; si está, autentica hacia el Centre
    /// con ella (y observa sus respuestas). Fallback ApiKey.</summary>
    private readonly DeviceKeyProvider? _deviceKey;
    private readonly string _workDir;
    private readonly ILogger _log;
    private readonly Func<string> _getCurrentVersion;
    private readonly Func<string, string, int, string, Task> _reportProgress;
    private readonly Func<string, string, string, Task> _reportCompleted;
    /// <summary>Actividad del tótem; se congela con FreezeForUpdate mientras corre el update.</summary>
    private readonly DeviceActivityTracker? _activity;
    /// <summary>Terminal POS: un cobro pendiente de reconciliar (rc99) también frena el update.</summary>
    private readonly PinPadService? _pinPad;
    /// <summary>Base URL del Centre (<c>Ecosystem:CentreBaseUrl</c>) — autoridad del
    /// congelamiento entre totems (<c>GET /api/v1/agent/update-window</c>).</summary>
    private readonly string _centreBaseUrl;
    /// <summary>Resuelve la MAC del equipo para consultar y
    /// marcar la ventana de actualización en el Centre. Función para leer siempre el valor
    /// vigente (cambia en runtime).</summary>
    private readonly Func<string> _getMac;
    /// <summary>Espera máxima a que el tótem quede libre antes de abortar el update.</summary>
    private readonly TimeSpan _freeWindowMaxWait;

    /// <summary>Autoridad central de descarga del MSI; último host candidato.</summary>
    private const string CentralMsiAuthority = "https://backoffice.central.example";

    /// <summary>
    /// Hosts de reserva para descargar el MSI, probados en orden después del host de la orden;
    /// al final va <see cref="CentralMsiAuthority"/>. El SHA-256 de la orden se verifica sea
    /// cual sea el origen.
    /// </summary>
    private readonly IReadOnlyList<string> _msiFallbackBases;

    /// <summary>Segundos de la marca "updating" que se avisa al Centre.</summary>
    private const int CentreUpdatingSeconds = 150;

    /// <summary>Prefijo de los motivos de espera cuando el Centre no se alcanza.</summary>
    private const string CentreUnavailablePrefix = "el Centre no responde";

    public UpdateOrchestrator(
        string apiKey,
        string workDir,
        ILogger log,
        Func<string> getCurrentVersion,
        Func<string, string, int, string, Task> reportProgress,
        Func<string, string, string, Task> reportCompleted,
        DeviceActivityTracker? activity = null,
        IReadOnlyList<string>? msiFallbackBases = null,
        PinPadService? pinPad = null,
        string? centreBaseUrl = null,
        Func<string>? getMac = null,
        int freeWindowMaxMinutes = 60,
        DeviceKeyProvider? deviceKey = null)
    {
        _apiKey = apiKey ?? "";
        _deviceKey = deviceKey;
        _workDir = workDir ?? throw new ArgumentNullException(nameof(workDir));
        _log = log;
        _getCurrentVersion = getCurrentVersion ?? (() => "");
        _reportProgress = reportProgress ?? ((_, _, _, _) => Task.CompletedTask);
        _reportCompleted = reportCompleted ?? ((_, _, _) => Task.CompletedTask);
        _activity = activity;
        _pinPad = pinPad;
        // Trailing slashes are removed so the joined API paths never contain "//".
        _centreBaseUrl = (centreBaseUrl ?? "").Trim().TrimEnd('/');
        _getMac = getMac ?? (() => "");
        // A zero or negative value falls back to 60 minutes.
        _freeWindowMaxWait = TimeSpan.FromMinutes(freeWindowMaxMinutes > 0 ? freeWindowMaxMinutes : 60);
        // Mirrors recibidos y, al final, la autoridad central.
        _msiFallbackBases = new List<string>(msiFallbackBases ?? Array.Empty<string>())
        {
            CentralMsiAuthority
        };
    }

    /// <summary>
    /// Cliente exclusivo del Centre para la consulta/aviso de ventana de actualización.
    /// Estático/reusado con timeout corto: si el Centre no responde, la consulta devuelve
    /// un motivo de espera y se sigue esperando hasta el tope.
    /// </summary>
    private static readonly HttpClient CentreHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Tiempo sin actividad que se exige tras un cobro o impresión antes de aplicar.
    /// </summary>
    private static readonly TimeSpan QuietWindow = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Cadencia del sondeo de disponibilidad (actividad local, terminal POS y Centre).
    /// </summary>
    private static readonly TimeSpan FreeWindowPoll = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Cada cuánto se re-reporta "esperando" mientras el tótem está ocupado
    /// (se ve progreso de la orden; no se re-reporta cada <see cref="FreeWindowPoll"/>).
    /// </summary>
    private static readonly TimeSpan FreeWindowReportEvery = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Tope de espera a que termine una actividad que entró antes del congelamiento;
    /// pasado, se aplica igual.
    /// </summary>
    private static readonly TimeSpan PostFreezeMaxWait = TimeSpan.FromSeconds(150);

    /// <summary>
    /// Velocidad del poll del tope post-congelamiento.
    /// </summary>
    private static readonly TimeSpan PostFreezePoll = TimeSpan.FromMilliseconds(500);

    /// <summary>Gracia tras la salida del instalador antes de dar por vivo el servicio.</summary>
    private static readonly TimeSpan InstallerGrace = TimeSpan.FromSeconds(60);

    /// <summary>Tope de espera a que el instalador detenga el servicio.</summary>
    private static readonly TimeSpan InstallerMaxWait = TimeSpan.FromMinutes(5);

    /// <summary>Tope de espera a que Windows Installer termine una instalación en curso.</summary>
    private static readonly TimeSpan InstallerExecuteMaxWait = TimeSpan.FromMinutes(4);

    public async Task ExecuteUpdateAsync(string orderId, string targetVersion, string msiUrl, string sha256Expected, bool allowDowngrade, CancellationToken ct)
    {
        bool frozen = false;
        bool updaterSpawned = false;
        try
        {
            _log.LogInformation("[Update] InstallUpdate recibida orderId={Order} targetVersion={Ver}",
                orderId, targetVersion);

            await SafeReportAsync(orderId, "Received", 2, "Orden recibida del servidor.").ConfigureAwait(false);

            string current = (_getCurrentVersion() ?? "").Trim();
            string targetTrim = (targetVersion ?? "").Trim();
            await SafeReportAsync(orderId, "Validating", 5,
                string.IsNullOrEmpty(current)
                    ? $"Validando versión target {targetTrim}..."
                    : $"Validando: actual v{current} → target v{targetTrim}").ConfigureAwait(false);

            // Validación 1: TargetVersion debe parsearse como versión válida
            if (!Version.TryParse(targetTrim, out var target))
            {
                await ReportFailedAsync(orderId, $"Versión target '{targetVersion}' no tiene formato X.Y.Z.W.").ConfigureAwait(false);
                return;
            }

            // Validación 2: comparar contra la versión actual. Nunca reinstalar la misma versión
            // (mata el servicio y puede dejarlo parado si la nueva falla). Una versión menor solo
            // se aplica cuando es un retroceso autorizado explícitamente.
            //
            // Si la versión actual no parsea (raro: uninitialized binary), seguimos.
            bool isDowngrade = false;
            // If the current version does not parse, the order proceeds with no downgrade check
            // and isDowngrade stays false.
            if (Version.TryParse(current, out var currentV))
            {
                // The same version is never reinstalled: that would stop the service and could
                // leave it stopped if the install fails.
                if (target == currentV)
                {
                    await ReportSupersededAsync(orderId,
                        $"El tótem ya está en la versión '{current}'. No hay cambios que aplicar.").ConfigureAwait(false);
                    return;
                }
                if (target < currentV)
                {
                    if (!allowDowngrade)
                    {
                        await ReportSupersededAsync(orderId,
                            $"El tótem ya está en una versión más nueva (v{current}); no se aplica un retroceso a v{targetTrim} no autorizado.").ConfigureAwait(false);
                        return;
                    }
                    isDowngrade = true;
                }
            }

            // Preparar carpeta segura: <workDir>/updates/<orderId>/.
            // Se reusa entre reintentos: si el MSI ya existe Y su SHA-256 coincide con
            // lo esperado, skipeamos la descarga. Si el SHA no coincide (corrupción
            // o payload viejo cacheado), se re-descarga.
            await SafeReportAsync(orderId, "Preparing", 8, "Preparando carpeta de actualización...").ConfigureAwait(false);
            var workSub = Path.Combine(_workDir, "updates", SafeFolderName(orderId));
            Directory.CreateDirectory(workSub);

            var msiPath = Path.Combine(workSub, "Totem.Agent.Setup.msi");
            var msiLogPath = Path.Combine(workSub, "msiexec.log");

            bool useCachedMsi = false;
            if (File.Exists(msiPath))
            {
                long cachedSize = 0;
                try { cachedSize = new FileInfo(msiPath).Length; } catch { }
                await SafeReportAsync(orderId, "Verifying", 88,
                    cachedSize > 0
                        ? $"Validando MSI en caché local ({FormatBytes(cachedSize)})..."
                        : "Validando MSI en caché local...").ConfigureAwait(false);
                try
                {
                    var existingHash = await ComputeFileSha256Async(msiPath, ct).ConfigureAwait(false);
                    // An empty hash never matches, so a cached file whose hash cannot be taken is
                    // downloaded again.
                    if (!string.IsNullOrEmpty(existingHash)
                        && string.Equals(existingHash, (sha256Expected ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        useCachedMsi = true;
                        _log.LogInformation("[Update] MSI cacheado válido en {Path} ({Bytes} bytes). Saltando descarga.", msiPath, cachedSize);
                    }
                    else
                    {
                        _log.LogInformation("[Update] MSI cacheado con SHA distinto. Re-descargando.");
                        TryDelete(msiPath);
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning("[Update] Error validando MSI cacheado: {Err}", ex.Message);
                    TryDelete(msiPath);
                }
            }

            if (!useCachedMsi)
            {
                await SafeReportAsync(orderId, "Downloading", 10, "Iniciando descarga del MSI...").ConfigureAwait(false);
                // Descargar el MSI con failover por múltiples hosts: el host de la orden y,
                // después, los de reserva. El SHA-256 de la orden decide si el payload sirve.
                MsiDownloader.DownloadResult result;
                using (var dl = new MsiDownloader(_apiKey))
                {
                    // Host de la orden y, después, los de reserva.
                    var candidates = MsiDownloader.BuildCandidateUrls(msiUrl, _msiFallbackBases);
                    result = await dl.DownloadWithFallbackAsync(
                        candidates, msiPath,
                        p =>
                        {
                            // Mapear bytes descargados sobre 10..85% (rango [Downloading]).
                            int pct = 10 + (int)(p.Percent * 75 / 100);
                            // Note viene poblado por el downloader en eventos meta
                            // (retry / failover-host). Si no hay note, se arma el detail.
                            string detail = p.Note ?? BuildDownloadDetail(p);
                            // Progress is reported without awaiting it, so a slow or failing
                            // report never holds up the download callback.
                            try { _ = _reportProgress(orderId, "Downloading", pct, detail); } catch { }
                        },
                        ct,
                        (failedUrl, err) =>
                        {
                            _log.LogWarning("[Update] Descarga MSI falló en {Url} ({Err}); probando el siguiente host candidato.",
                                failedUrl, err);
                        }).ConfigureAwait(false);
                }
                _log.LogInformation("[Update] Descarga ok desde {Url}: {Bytes} bytes en {Ms}ms. SHA-256={Sha}",
                    result.UsedUrl, result.TotalBytes, result.DurationMs, result.Sha256Hex);

                await SafeReportAsync(orderId, "Verifying", 88,
                    $"Verificando integridad ({FormatBytes(result.TotalBytes)} en {FormatDurationMs(result.DurationMs)})...").ConfigureAwait(false);
                // The hash from the order is checked whichever host served the file, fallbacks
                // included; a mismatch deletes the file so the next attempt never takes it from
                // the cache.
                if (!string.Equals(result.Sha256Hex, (sha256Expected ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // El MSI descargado no corresponde a esta orden: reportar fallo y descartarlo.
                    await ReportFailedAsync(orderId,
                        $"SHA-256 no coincide. Esperado={sha256Expected} Calculado={result.Sha256Hex}").ConfigureAwait(false);
                    TryDelete(msiPath);
                    return;
                }
            }

            await SafeReportAsync(orderId, "Verified", 92,
                useCachedMsi
                    ? "Integridad verificada desde caché local (SHA-256 OK)."
                    : "Integridad verificada (SHA-256 OK).").ConfigureAwait(false);

            // Espera a que el tótem quede libre y el Centre confirme la ventana de
            // actualización ANTES de congelar la venta.
            bool success = await WaitForFreeWindowAsync(orderId, ct).ConfigureAwait(false);
            if (!success)
            {
                return; // el helper ya reportó el estado final (failed)
            }

            // Congelamiento: la venta se detiene y se avisa al Centre ("updating").
            frozen = true;
            _activity?.FreezeForUpdate();
            await NotifyCentreUpdatingAsync(CentreUpdatingSeconds).ConfigureAwait(false);

            // Lo que entró antes del congelamiento se deja terminar (tope: PostFreezeMaxWait).
            await WaitPostFreezeIdleAsync(orderId, ct).ConfigureAwait(false);

            // Último chequeo justo antes de spawnear: si apareció actividad, levanta el
            // congelamiento (vuelve a vender), espera de nuevo la ventana libre y reintenta.
            while (true)
            {
                string? ocupacionDeUltimoMomento = await ProbeLastCheckAsync(ct).ConfigureAwait(false);
                // A null probe means local activity, the POS terminal and the Centre all report
                // free at this instant; any reason sends the loop back to selling before it
                // freezes again, so the loop can repeat until the free-window wait fails or is
                // cancelled.
                if (ocupacionDeUltimoMomento == null) break;
                _log.LogInformation("[Update] orderId={Order}: antes de aplicar apareció actividad ({Motivo}); se pospone y se espera de nuevo la ventana libre.",
                    orderId, ocupacionDeUltimoMomento);
                frozen = false;
                _activity?.UnfreezeForUpdate();
                await NotifyCentreUpdatingAsync(0).ConfigureAwait(false);
                success = await WaitForFreeWindowAsync(orderId, ct).ConfigureAwait(false);
                if (!success) return;

                frozen = true;
                _activity?.FreezeForUpdate();
                await NotifyCentreUpdatingAsync(CentreUpdatingSeconds).ConfigureAwait(false);
                await WaitPostFreezeIdleAsync(orderId, ct).ConfigureAwait(false);
            }

            // Path del propio exe: el updater desacoplado es el mismo binario en modo
            // `--apply-update` (runner-mode via CLI arg).
            string selfExe = Environment.ProcessPath ?? "";
            if (string.IsNullOrWhiteSpace(selfExe) || !File.Exists(selfExe))
            {
                await ReportFailedAsync(orderId,
                    $"No se pudo resolver el ejecutable propio para el updater desacoplado (ProcessPath='{selfExe}').").ConfigureAwait(false);
                return;
            }

            await SafeReportAsync(orderId, "Launching", 95, "Iniciando instalador (msiexec)...").ConfigureAwait(false);

            var resultStore = new UpdateResultStore(_workDir);
            // The result file is cleared before the spawn so the watch reads only what this
            // installer writes, never a result left by an earlier order.
            resultStore.Delete();

            var psi = new ProcessStartInfo(selfExe)
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("--apply-update");
            psi.ArgumentList.Add("--order-id");
            psi.ArgumentList.Add(orderId);
            psi.ArgumentList.Add("--msi");
            psi.ArgumentList.Add(msiPath);
            psi.ArgumentList.Add("--result-file");
            psi.ArgumentList.Add(resultStore.Path);
            psi.ArgumentList.Add("--log-file");
            psi.ArgumentList.Add(msiLogPath);
            if (isDowngrade)
            {
                psi.ArgumentList.Add("--downgrade");
            }

            var updateLockfile = new UpdateLockfile(_workDir);
            var lockData = new UpdateLockfile.LockData
            {
                OrderId = orderId,
                TargetVersion = targetTrim,
                Pid = 0,
                StartedAtUtc = DateTime.UtcNow,
                LauncherStartUtc = AgentInfo.ProcessStartUtc,
                MsiPath = msiPath,
                MsiLogPath = msiLogPath,
                ResultFile = resultStore.Path
            };
            // The lock file is written before the start with Pid 0 and rewritten with the real pid
            // afterwards, so a service that dies during the start still leaves a record of the
            // order, the MSI and the result file.
            updateLockfile.Write(lockData);
            // Scheduled before the spawn so that, with the lock file, it exists before an upgrade
            // can stop this service; every path that lifts the freeze removes it again.
            UpdateRescueTask.Programar(_workDir, _log);
            // Renews the "updating" mark just before the spawn so its CentreUpdatingSeconds (150
            // s) count from the installer start, not from the freeze.
            await NotifyCentreUpdatingAsync(CentreUpdatingSeconds).ConfigureAwait(false);

            Process? updaterProcess = Process.Start(psi);
            // Set right after the start call, even when it returns null, so the finally block
            // leaves the freeze to the installer watch, which also covers a process it cannot
            // observe.
            updaterSpawned = true;
            if (updaterProcess != null)
            {
                try
                {
                    lockData.Pid = updaterProcess.Id;
                    updateLockfile.Write(lockData);
                }
                catch { }
                _log.LogInformation("[Update] Updater (desacoplado) spawned pid={Pid} orderId={Order}", updaterProcess.Id, orderId);
            }

            // Fire-and-forget: the watch lifts the freeze if the service is still alive after the
            // installer exits or after the time cap; if the upgrade stops the service first, the
            // watch dies with it.
            _ = Task.Run(() => VigilarInstaladorAsync(updaterProcess, orderId));

            await SafeReportAsync(
                orderId,
                "Installing",
                98,
                isDowngrade
                    ? $"Aplicando retroceso a v{targetTrim} (se desinstala la versión actual primero); el servicio se detendrá en breve."
                    : $"Instalando v{targetTrim} — el servicio se detendrá en breve para aplicar el upgrade.").ConfigureAwait(false);
            _log.LogInformation("[Update] Updater lanzado. orderId={Order}. El servicio quedará detenido por msiexec en breve.", orderId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation deletes the whole order folder, cached MSI included, so a later retry
            // downloads it again.
            _log.LogInformation("[Update] orderId={Order} cancelado por operador, limpiando workdir.", orderId);
            try
            {
                var workSub = Path.Combine(_workDir, "updates", SafeFolderName(orderId));
                if (Directory.Exists(workSub))
                {
                    Directory.Delete(workSub, true);
                }
            }
            catch { }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[Update] Error en orderId={Order}", orderId);
            try
            {
                await ReportFailedAsync(orderId, "Error: " + ex.Message).ConfigureAwait(false);
            }
            catch { }
        }
        finally
        {
            // Only a freeze that never reached the installer is lifted here; once the updater is
            // spawned, lifting belongs to the installer watch, because a successful msiexec
            // upgrade stops this service and must find sales still frozen.
            if (frozen && !updaterSpawned)
            {
                UpdateRescueTask.Borrar(_log);
                _activity?.UnfreezeForUpdate();
                _log.LogWarning("[Update] orderId={Order}: congelamiento levantado (el instalador no llegó a lanzarse).", orderId);
                await NotifyCentreUpdatingAsync(0).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Espera a que el tótem quede libre (ver <see cref="ProbeBusyReasonAsync"/>) para lanzar
    /// el MSI, reportando el motivo de espera a la orden en cada cambio y cada
    /// <see cref="FreeWindowReportEvery"/>.
    /// </summary>
    /// <returns>
    /// <c>true</c> si el tótem quedó libre y la actualización debe aplicarse; <c>false</c> si se
    /// cumplió el tope de espera (el helper ya reportó el estado final: failed).
    /// </returns>
    private async Task<bool> WaitForFreeWindowAsync(string orderId, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        string? lastReason = null;
        DateTime lastReportUtc = DateTime.MinValue;
        DateTime lastCentreWarnUtc = DateTime.MinValue;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            string? reason = await ProbeBusyReasonAsync(ct).ConfigureAwait(false);

            if (reason == null)
            {
                _log.LogInformation(
                    "[Update] Tótem libre; aplicando la actualización. orderId={Order} (esperó {Sec}s)",
                    orderId, (int)sw.Elapsed.TotalSeconds);
                await SafeReportAsync(orderId, "Verified", 94, "Tótem libre; aplicando la actualización.").ConfigureAwait(false);
                return true;
            }

            // Centre outages are logged at most once a minute, while the order still gets the
            // reason on each change or every FreeWindowReportEvery.
            if (reason.StartsWith(CentreUnavailablePrefix, StringComparison.Ordinal)
                && DateTime.UtcNow - lastCentreWarnUtc >= TimeSpan.FromMinutes(1))
            {
                lastCentreWarnUtc = DateTime.UtcNow;
                _log.LogWarning("[Update] orderId={Order}: {Reason}; se sigue esperando.", orderId, reason);
            }

            // The cap is checked after a probe, so the last busy reason goes into the failure
            // report; with freeWindowMaxMinutes 60 the order fails after about an hour.
            if (sw.Elapsed >= _freeWindowMaxWait)
            {
                await ReportFailedAsync(orderId,
                    $"El tótem no quedó libre en {(int)_freeWindowMaxWait.TotalMinutes} min (último motivo: {reason}). Reintentar más tarde.").ConfigureAwait(false);
                return false;
            }

            if (!string.Equals(reason, lastReason, StringComparison.Ordinal)
                || DateTime.UtcNow - lastReportUtc >= FreeWindowReportEvery)
            {
                if (!string.Equals(reason, lastReason, StringComparison.Ordinal))
                    _log.LogInformation("[Update] orderId={Order}: esperando a que el tótem quede libre: {Reason}", orderId, reason);
                lastReason = reason;
                lastReportUtc = DateTime.UtcNow;
                await SafeReportAsync(orderId, "WaitingIdle", 93, "Esperando a que el tótem quede libre: " + reason).ConfigureAwait(false);
            }
            await Task.Delay(FreeWindowPoll, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Qué está ocupando ahora mismo el tótem, o <c>null</c> si está libre para aplicar la
    /// actualización. Fuentes, en orden:
    /// <list type="bullet">
    ///   <item><description>Cobros/impresiones en curso o recién terminados (<see cref="DeviceActivityTracker"/>, ventana <see cref="QuietWindow"/>).</description></item>
    ///   <item><description>Cobro del terminal POS pendiente de reconciliar (rc99).</description></item>
    ///   <item><description>Ventana de actualización del Centre.</description></item>
    /// </list>
    /// </summary>
    private async Task<string?> ProbeBusyReasonAsync(CancellationToken ct)
    {
        if (_activity != null)
        {
            if (_activity.IsBusy)
            {
                return _activity.DescribeBusy() + " en curso";
            }
            // Even when nothing is in progress, the window must have stayed quiet for QuietWindow
            // (8 s) after the last payment or print.
            if (!_activity.QuietFor(QuietWindow))
            {
                return "cobro o impresión recién terminados";
            }
        }

        if (_pinPad != null && _pinPad.HasPendingUncertain)
        {
            return "cobro por reconciliar (rc99)";
        }

        // Último, porque es un consenso de red (máx 5 s): solo se consulta cuando
        // lo anterior decía que estaba libre.
        return await ProbeCentreUpdateWindowAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Chequeo justo antes de lanzar el instalador: como <see cref="ProbeBusyReasonAsync"/>
    /// pero sin exigir la ventana de quietud.
    /// </summary>
    private async Task<string?> ProbeLastCheckAsync(CancellationToken ct)
    {
        if (_activity != null && _activity.IsBusy)
        {
            return _activity.DescribeBusy() + " en curso";
        }

        if (_pinPad != null && _pinPad.HasPendingUncertain)
        {
            return "cobro por reconciliar (rc99)";
        }

        return await ProbeCentreUpdateWindowAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Autentica la petición al Centre con la llave por-device o, si no hay, con la ApiKey.</summary>
    private void Autenticar(HttpRequestMessage req)
    {
        if (_deviceKey != null)
        {
            req.AddDeviceAuth(_deviceKey);
            return;
        }
        req.AddApiKey(_apiKey);
    }

    /// <summary>
    /// Consulta <c>GET {centre}/api/v1/agent/update-window?mac=...</c>: el Centre decide si
    /// el negocio está libre para actualizar.
    /// </summary>
    /// <returns>
    /// <c>null</c> si el Centre dice que está libre; si no, el motivo de la espera. Si el
    /// Centre no se alcanza, el motivo empieza por <see cref="CentreUnavailablePrefix"/>.
    /// </returns>
    private async Task<string?> ProbeCentreUpdateWindowAsync(CancellationToken ct)
    {
        string mac = (_getMac() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(_centreBaseUrl))
        {
            return CentreUnavailablePrefix + " (Ecosystem:CentreBaseUrl vacío)";
        }
        if (mac.Length == 0)
        {
            return CentreUnavailablePrefix + " (MAC sin resolver)";
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                _centreBaseUrl + "/api/v1/agent/update-window?mac=" + Uri.EscapeDataString(mac));
            Autenticar(req);
            using var resp = await CentreHttp.SendAsync(req, ct).ConfigureAwait(false);
            if (_deviceKey != null)
            {
                await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
            }
            if (!resp.IsSuccessStatusCode)
            {
                return $"{CentreUnavailablePrefix} (HTTP {(int)resp.StatusCode})";
            }
            var window = await resp.Content.ReadFromJsonAsync<UpdateWindowResponse>(JsonDefaults.CaseInsensitive, ct).ConfigureAwait(false);
            if (window == null)
            {
                return CentreUnavailablePrefix + " (respuesta vacía)";
            }
            if (window.Free)
            {
                return null;
            }
            // A non-free response with no reason still yields a non-null reason, so it is never
            // read as free.
            return string.IsNullOrWhiteSpace(window.Reason) ? "el Centre reporta actividad en curso" : window.Reason.Trim();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return $"{CentreUnavailablePrefix} ({ex.GetType().Name}: {ex.Message})";
        }
    }

    /// <summary>
    /// Avisa al Centre <c>POST /api/v1/agent/updating</c> que el tótem está actualizando
    /// durante <paramref name="seconds"/> segundos (0 levanta la marca; se reintenta 3 veces).
    /// </summary>
    private async Task NotifyCentreUpdatingAsync(int seconds)
    {
        string mac = (_getMac() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(_centreBaseUrl) || mac.Length == 0)
        {
            _log.LogWarning("[Update] No se avisó al Centre 'updating' (CentreBaseUrl o MAC vacíos).");
            return;
        }

        // Lifting the mark (seconds 0) is tried up to 3 times, 2 s apart; setting it is tried
        // once, since a lost set is refreshed by the next notify.
        int intentos = seconds <= 0 ? 3 : 1;
        for (int intento = 1; intento <= intentos; intento++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _centreBaseUrl + "/api/v1/agent/updating")
                {
                    Content = JsonContent.Create(new { mac, seconds })
                };
                Autenticar(req);
                // No token is passed, so a cancelled order can still lift the mark in the finally
                // block.
                using var resp = await CentreHttp.SendAsync(req).ConfigureAwait(false);
                if (_deviceKey != null)
                {
                    await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
                }
                if (resp.IsSuccessStatusCode)
                {
                    _log.LogInformation("[Update] Centre avisado: updating {Sec}s mac={Mac}.", seconds, mac);
                    return;
                }
                _log.LogWarning("[Update] Aviso 'updating {Sec}' al Centre respondió HTTP {Status} (intento {N}/{Total}).",
                    seconds, (int)resp.StatusCode, intento, intentos);
            }
            catch (Exception ex)
            {
                _log.LogWarning("[Update] Aviso 'updating {Sec}' al Centre falló ({Err}) (intento {N}/{Total}).",
                    seconds, ex.Message, intento, intentos);
            }

            if (intento < intentos)
            {
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
        }

        if (seconds <= 0)
        {
            // When lifting fails, the Centre keeps the mark until it expires on its own, at most
            // CentreUpdatingSeconds after the last set.
            _log.LogWarning("[Update] No se pudo levantar la marca 'updating' en el Centre: retendrá cobros hasta que venza (≤{Sec} s).",
                CentreUpdatingSeconds);
        }
    }

    /// <summary>¿Hay una instalación de Windows Installer en curso (mutex global _MSIExecute)?</summary>
    private static bool InstalacionEnCurso()
    {
        try
        {
            // If the global _MSIExecute mutex exists, Windows Installer is busy; it is only opened
            // to test, then disposed at once.
            if (Mutex.TryOpenExisting("Global\\_MSIExecute", out var mutex))
            {
                mutex.Dispose();
                return true;
            }
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // If the mutex exists but access to it is denied, the installer counts as busy; any
            // other error counts as not busy.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Vigila el updater desacoplado: si el servicio sigue vivo tras su salida (o tras
    /// <see cref="InstallerMaxWait"/>), espera a que Windows Installer termine y levanta el
    /// congelamiento para que el tótem siga vendiendo.
    /// </summary>
    private async Task VigilarInstaladorAsync(Process? updater, string orderId)
    {
        try
        {
            Task tope = Task.Delay(InstallerMaxWait);
            string detalle;
            if (updater != null)
            {
                Task salida = updater.WaitForExitAsync();
                Task primera = await Task.WhenAny(salida, tope).ConfigureAwait(false);
                if (primera == salida)
                {
                    var resultado = new UpdateResultStore(_workDir).TryRead();
                    // If the installer wrote a failure result, the freeze is lifted without the
                    // grace period; otherwise the service gets InstallerGrace (60 s) to be stopped
                    // by the upgrade.
                    if (resultado != null && !resultado.Success)
                    {
                        detalle = $"el instalador terminó con error (código {resultado.ExitCode}) sin detener el servicio";
                    }
                    else
                    {
                        await Task.Delay(InstallerGrace).ConfigureAwait(false);
                        detalle = $"el instalador terminó (código {updater.ExitCode}) y el servicio sigue vivo {(int)InstallerGrace.TotalSeconds} s después";
                    }
                }
                else
                {
                    detalle = $"el instalador lleva {(int)InstallerMaxWait.TotalMinutes} min sin detener el servicio";
                }
            }
            else
            {
                await tope.ConfigureAwait(false);
                detalle = $"el instalador no se pudo observar y el servicio sigue vivo {(int)InstallerMaxWait.TotalMinutes} min después";
            }

            var esperaMsi = Stopwatch.StartNew();
            // Before selling resumes, an install still running is given up to
            // InstallerExecuteMaxWait (4 min), polled every 5 s.
            while (InstalacionEnCurso() && esperaMsi.Elapsed < InstallerExecuteMaxWait)
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            // The wait is added to the detail only when it lasted at least one 5 s poll.
            if (esperaMsi.Elapsed >= TimeSpan.FromSeconds(5))
            {
                detalle += $"; se esperó {(int)esperaMsi.Elapsed.TotalSeconds} s a que Windows Installer terminara"
                    + (InstalacionEnCurso() ? " (sigue instalando: se descongela por tope)" : "");
            }

            await LevantarCongelamientoAsync(orderId, detalle).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[Update] orderId={Order}: la vigilancia del instalador falló (no crítico).", orderId);
        }
    }

    /// <summary>Levanta el congelamiento de actualización, si está activo, y avisa al Centre.</summary>
    public async Task LevantarCongelamientoAsync(string orderId, string motivo)
    {
        // Does nothing when no freeze is active, so calls from the watch and from elsewhere can
        // overlap.
        if (_activity == null || !_activity.IsUpdateFrozen)
        {
            return;
        }
        _log.LogWarning("[Update] orderId={Order}: {Motivo}; se levanta el congelamiento para que el tótem siga vendiendo.",
            orderId, motivo);
        // The rescue task is removed before unfreezing and notifying, since the install it covers
        // has ended or been given up.
        UpdateRescueTask.Borrar(_log);
        _activity.UnfreezeForUpdate();
        await NotifyCentreUpdatingAsync(0).ConfigureAwait(false);
    }

    /// <summary>
    /// Tras congelar, espera a que termine lo que entró antes del congelamiento
    /// (tope <see cref="PostFreezeMaxWait"/>; pasado, se aplica igual).
    /// </summary>
    private async Task WaitPostFreezeIdleAsync(string orderId, CancellationToken ct)
    {
        // Returns at once when nothing was running at the time of the freeze.
        if (_activity == null || !_activity.IsBusy)
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        _log.LogInformation("[Update] orderId={Order}: {Busy} entró antes del congelamiento; se espera a que termine.",
            orderId, _activity.DescribeBusy());
        await SafeReportAsync(orderId, "Verified", 94,
            "Tótem congelado; terminando " + _activity.DescribeBusy() + " antes de aplicar.").ConfigureAwait(false);

        while (_activity.IsBusy)
        {
            // Past the cap the update goes ahead even with the activity still in progress.
            if (sw.Elapsed >= PostFreezeMaxWait)
            {
                _log.LogWarning("[Update] orderId={Order}: tope post-congelamiento ({Sec}s) con {Busy} aún en curso; se aplica igual.",
                    orderId, (int)PostFreezeMaxWait.TotalSeconds, _activity.DescribeBusy());
                return;
            }
            await Task.Delay(PostFreezePoll, ct).ConfigureAwait(false);
        }
    }

    private async Task SafeReportAsync(string orderId, string state, int percent, string detail)
    {
        try
        {
            await _reportProgress(orderId, state, percent, detail ?? "").ConfigureAwait(false);
        }
        catch { }
    }

    private async Task ReportFailedAsync(string orderId, string detail)
    {
        _log.LogWarning("[Update] {Order} FAILED: {Detail}", orderId, detail);
        try
        {
            await _reportCompleted(orderId, "failed", detail ?? "").ConfigureAwait(false);
        }
        catch { }
    }

    private async Task ReportSupersededAsync(string orderId, string detail)
    {
        _log.LogInformation("[Update] {Order} SUPERSEDED: {Detail}", orderId, detail);
        try
        {
            await _reportCompleted(orderId, "superseded", detail ?? "").ConfigureAwait(false);
        }
        catch { }
    }

    private static async Task<string> ComputeFileSha256Async(string path, CancellationToken ct)
    {
        var buffer = new byte[81920];
        using var sha = SHA256.Create();
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        int read;
        while ((read = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, read, null, 0);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // The hash is lowercase hex; the comparison above ignores case, so an uppercase hash in
        // the order still matches.
        return Convert.ToHexStringLower(sha.Hash ?? Array.Empty<byte>());
    }

    /// <summary>
    /// Replaces every character not valid in a file name with '_', so an order id such as "a/b"
    /// becomes the single folder "a_b"; blank ids share "unknown".
    /// </summary>
    private static string SafeFolderName(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return "unknown";
        }
        var invalid = Path.GetInvalidFileNameChars();
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }
        return new string(chars);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
        {
            return "0 KB";
        }
        // Values under 1 MB are shown in KB with no decimals, larger ones in MB with one; for
        // example 5,242,880 bytes shows as "5.0 MB".
        double kb = bytes / 1024d;
        if (kb < 1024d)
        {
            return kb.ToString("N0") + " KB";
        }
        return (kb / 1024d).ToString("N1") + " MB";
    }

    private static string FormatDurationMs(long ms)
    {
        if (ms >= 1000)
        {
            return (ms / 1000d).ToString("N1") + "s";
        }
        return ms + "ms";
    }

    private static string BuildDownloadDetail(MsiDownloader.DownloadProgress p)
    {
        string detail = "Descargando " + FormatBytes(p.BytesRead);
        if (p.TotalBytes > 0)
        {
            detail += " / " + FormatBytes(p.TotalBytes);
        }
        if (p.BytesPerSec > 0)
        {
            detail += " · " + FormatBytes(p.BytesPerSec) + "/s";
        }
        if (p.EtaSeconds >= 0)
        {
            detail += " · ~" + FormatEta(p.EtaSeconds);
        }
        if (p.Attempt > 1)
        {
            detail += " · reintento " + p.Attempt;
        }
        return detail;
    }

    private static string FormatEta(int seconds)
    {
        if (seconds < 60)
        {
            return seconds + " s";
        }
        if (seconds >= 3600)
        {
            // For example 3725 s gives "1 h 2 min"; seconds are dropped past an hour.
            return (seconds / 3600) + " h " + (seconds % 3600 / 60) + " min";
        }
        return (seconds / 60) + " min " + (seconds % 60) + " s";
    }

    /// <summary>Respuesta de <c>GET /api/v1/agent/update-window</c>.</summary>
    private sealed class UpdateWindowResponse
    {
        public bool Free { get; set; }
        public string? Reason { get; set; }
    }
}
