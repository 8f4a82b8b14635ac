using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using WorkerServiceTotem.Admin;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Local;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Lanza Chrome en modo kiosko cada logon de CONSOLA, desde el servicio (SYSTEM, Services
/// Session 0) vía token de la sesión de consola.
/// Vigila los logons continuamente y verifica el proceso de Chrome tras lanzarlo.
/// Idempotente: no-op sin usuario de consola o si ya hay un Chrome kiosko vivo.
/// Salvaguarda de centro accidental: antes de abrir el centro, consulta /healthz del
/// centro; si no responde se va a la pantalla local del tótem /activacion.
/// </summary>
public sealed class KioskAutostartService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Ten minutes from machine boot is the window in which a service start counts as part of the
    /// machine starting up.
    /// </summary>
    private static readonly TimeSpan ArranqueConEquipo = TimeSpan.FromMinutes(10); // Environment.TickCount64 es "desde el arranque del equipo".

    private readonly AgentOptions _opt;
    private readonly AdminAutostartModeClient _autostartMode;
    private readonly LocalCopyStore _copia;
    private readonly ILogger<KioskAutostartService> _log;

    public KioskAutostartService(
        IOptions<AgentOptions> opt,
        AdminAutostartModeClient autostartMode,
        LocalCopyStore copia,
        ILogger<KioskAutostartService> log)
    {
        _opt = opt.Value;
        _autostartMode = autostartMode;
        _copia = copia;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_opt.ResolvedBaseUrl))
            {
                _log.LogWarning("KioskAutostart deshabilitado: Agent:BaseUrl vacío.");
                return;
            }

            // Defensa antes del primer logon: un Run legacy que abra el centro de cara al tótem nunca debe ganar al servicio.
            SyveLiaAutostartHelper.RemoveLegacyLocalVisorAutostart(
                msg => _log.LogInformation("{Msg}", msg),
                msg => _log.LogWarning("{Msg}", msg));

            // The result is discarded; only the call is awaited before the watch loop starts.
            await _autostartMode.GetModoLocalAsync(stoppingToken).ConfigureAwait(false);

            await WatchConsoleLogonsAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Apagado normal.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "KioskAutostart falló (no crítico).");
        }
    }

    /// <summary>
    /// Vigilante continuo: mientras haya usuario de consola y no exista ningún Chrome kiosko
    /// vigente, intenta lanzarlo sobre la sesión de consola. Si el servicio arranca con la sesión
    /// ya abierta lejos del arranque del equipo, no lanza hasta el próximo logon. En un logon
    /// posterior reintenta en cada tick hasta verificar el proceso de Chrome.
    /// </summary>
    private async Task WatchConsoleLogonsAsync(CancellationToken ct)
    {
        var serviceUptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var estadoInicial = serviceUptime < ArranqueConEquipo; // equipo recién arrancado
        // "¿Ya lanzado para el logon en curso?"
        var lanzadoEsteLogon = !estadoInicial && SessionLauncher.HasConsoleUser();

        if (lanzadoEsteLogon)
            _log.LogInformation("KioskAutostart: el servicio arrancó con la sesión ya abierta (instalación, actualización o reinicio del servicio); el kiosko se abrirá en el próximo inicio del equipo.");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!SessionLauncher.HasConsoleUser())
                {
                    // Resetting when nobody is on the console is what arms the launch for the next
                    // logon.
                    lanzadoEsteLogon = false; // no hay consola: al próximo logon, listo para lanzar
                }
                else if (!lanzadoEsteLogon)
                {
                    if (KioskChromeProfile.IsKioskRunning())
                        lanzadoEsteLogon = true; // kiosko vigente para este logon: nada que hacer
                    else
                        lanzadoEsteLogon = await TryLaunchVerifiedAsync(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "KioskAutostart: fallo en el vigilante de logon (reintenta).");
            }

            // Waiting 10 s between ticks bounds both retry rate and logon detection latency.
            try { await Task.Delay(Tick, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Consulta puntual del centro (/healthz, dos intentos). Best-effort: no debe retrasar
    /// el arranque del kiosko local.
    /// </summary>
    private async Task<bool> CentreRespondeAsync(CancellationToken ct)
    {
        var baseUrl = _opt.ResolvedBaseUrl;
        // Returning true here means an empty base URL leaves the URL from AutostartUrlResolver as
        // it is.
        if (string.IsNullOrWhiteSpace(baseUrl)) return true; // sin URL de centro: no se fuerza la carga local
        if (!NetworkInterface.GetIsNetworkAvailable()) return false; // sin red: carga local
        for (int intento = 1; intento <= 2; intento++)
        {
            try
            {
                // 4 s timeout per try, 2 tries and a 2 s pause mean a check takes about 10 s at
                // most before the local page is chosen.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                using var resp = await http.GetAsync(baseUrl + "/healthz", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode) return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return true; }
            catch { }

            if (intento < 2)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return true; }
            }
        }

        return false;
    }

    /// <summary>
    /// Un intento de arranque con verificación de proceso: lanza Chrome kiosko sobre la sesión
    /// de consola y espera (≤10 s) a que aparezca su proceso. true = el kiosko está
    /// vigente (lanzado o sin camino de lanzamiento); false = el lanzamiento o la permanencia
    /// fallaron (el llamador reintenta mientras haya usuario de consola).
    /// </summary>
    private async Task<bool> TryLaunchVerifiedAsync(CancellationToken ct)
    {
        // A null value (no stored mode) is treated as not local.
        bool? modoLocal = AutostartModeStore.TryRead(_opt.ResolvedWorkDir);
        string url = AutostartUrlResolver.Resolve(_opt, modoLocal.GetValueOrDefault());
        // Salvaguarda anti-centro-accidental: sin modo local, el centro vale sólo si responde
        // a /healthz; caído o desconectado, carga local /activacion.
        if (modoLocal == true && !_copia.CopiaLista)
        {
            url = AutostartUrlResolver.Local(_opt, "/activacion");
            _log.LogInformation("KioskAutostart: modo local sin copia lista; se abre la pantalla local del tótem ({Url}).", url);
        }
        else if (modoLocal != true && !await CentreRespondeAsync(ct).ConfigureAwait(false))
        {
            url = AutostartUrlResolver.Local(_opt, "/activacion");
            _log.LogInformation("KioskAutostart: SyveLia aún no responde; se abre la carga local del tótem ({Url}).", url);
        }

        // La línea de comandos del lanzamiento la construye SyveLiaAutostartHelper.
        if (!SyveLiaAutostartHelper.TryBuildKioskLaunch(url, out var exe, out var cmdLine,
                msg => _log.LogWarning("{Msg}", msg)))
        {
            // Returning true stops retries for this logon, so a missing browser does not produce a
            // warning every 10 s.
            return true; // sin camino de lanzamiento: no forzar nada.
        }

        var pid = SessionLauncher.LaunchInActiveSession(exe, cmdLine, out var session, out var razon);
        if (pid == 0)
        {
            _log.LogWarning("KioskAutostart: no se pudo lanzar Chrome en consola ({Reason}); reintenta.", razon);
            return false;
        }

        // Hasta 10 s para que aparezca el proceso.
        for (int i = 0; i < 10 && !ct.IsCancellationRequested; i++)
        {
            if (KioskChromeProfile.IsKioskRunning())
            {
                _log.LogInformation("Inicio automático de Kiosk: Chrome lanzado en sesión {S} (PID {Pid}) → {Url}", session, pid, url);
                return true;
            }
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }

        // Lanzó pero no consta su proceso. No marcar como aplicado.
        _log.LogWarning("KioskAutostart: Chrome lanzado (PID {Pid}) pero el proceso no aparece; reintenta.", pid);
        return false;
    }
}
