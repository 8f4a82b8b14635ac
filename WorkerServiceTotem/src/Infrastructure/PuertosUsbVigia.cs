using System.Collections.Concurrent;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Vigía de los puertos USB seriales del kiosko.
///
/// QUÉ HACE
/// Revisa cada <see cref="Intervalo"/> los puertos COM que usan el terminal y la impresora
/// y ANOTA cuándo desaparecen y cuándo vuelven. Cada desconexión ocurrida fuera de una venta
/// o impresión se informa al Admin (estados "volvio" y "sigue_ausente").
///
/// QUÉ NO HACE: NO reinicia ni reabre el puerto; solo observa e informa.
/// </summary>
public sealed class PuertosUsbVigia : BackgroundService
{
    /// <summary>Cada cuánto se revisa.</summary>
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(2);
    /// <summary>Margen antes de la primera revisión.</summary>
    private static readonly TimeSpan EsperaInicial = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Tiempo sin actividad de los dispositivos para que una ausencia no se atribuya a
    /// una venta o impresión en curso.
    /// </summary>
    private static readonly TimeSpan CalmaTrasUso = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Tras este tiempo de ausencia, y sin que hubiera uso reciente, se lanza una
    /// sola alerta ("sigue_ausente").
    /// </summary>
    private static readonly TimeSpan AvisoSigueAusente = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Options are read once in the constructor; later configuration changes are not seen by this
    /// watcher.
    /// </summary>
    private readonly AgentOptions _opt;
    /// <summary>Esperas entre reintentos del informe.</summary>
    private static readonly TimeSpan[] ReintentosEnvio =
    {
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30),
    };
    /// <summary>
    /// One client for the whole service life, disposed in Dispose; the 10 s timeout bounds each
    /// report attempt, and a timeout is logged and retried like any other failure.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly DeviceKeyProvider _deviceKey;
    private readonly SystemInfo _sys;
    private readonly DeviceActivityTracker _actividad;
    private readonly ILogger<PuertosUsbVigia> _log;

    /// <summary>Última ausencia del terminal: tick en que empezó y tick en que volvió
    /// (Environment.TickCount64); <see cref="long.MinValue"/> si aún no hubo ninguna.</summary>
    public static (long DesdeTick, long Id) UltimaAusenciaTerminal =>
        (Volatile.Read(ref _terminalAusenteDesdeTick), Volatile.Read(ref _terminalVolvioTick));
    /// <summary>Inicio de la última ausencia del terminal (Environment.TickCount64);
    /// <see cref="long.MinValue"/> = ninguna todavía.</summary>
    private static long _terminalAusenteDesdeTick = long.MinValue;
    /// <summary>Momento en que el terminal volvió tras esa ausencia.</summary>
    private static long _terminalVolvioTick = long.MinValue;

    // Ausencias en curso, por puerto: tick de la primera ausencia de la racha.
    private readonly Dictionary<int, Ausencia> _ausentes = new();
    /// <summary>
    /// One record per port that is currently missing, removed as soon as the port shows up again.
    /// </summary>
    private sealed class Ausencia
    {
        /// <summary>
        /// Environment.TickCount64 value of the first failed pass, so a run of misses keeps its
        /// original start time.
        /// </summary>
        public long DesdeTick;
        public bool Armada;      // la ausencia cuenta: no hubo uso reciente
        public bool AvisadoSigue;
    }
    // Cuál es USB y qué puertos se vieron presentes (para no informar COMs que ya
    // faltaban antes de empezar a vigilarlos).
    private readonly Dictionary<int, bool> _esUsb = new();
    private readonly HashSet<int> _vistos = new();
    /// <summary>
    /// Ports used in the last pass; a difference from the current ones resets all tracking.
    /// </summary>
    private int _terminalVisto, _impresoraVista;

    // Informes de desconexión pendientes de enviar al Admin.
    private readonly System.Threading.Channels.Channel<Informe> _cola =
        System.Threading.Channels.Channel.CreateUnbounded<Informe>(new()
        {
            SingleReader = true,
        });
    /// <summary>
    /// Registered as a hosted service; the dependencies come from the host's container.
    /// </summary>
    public PuertosUsbVigia(IOptions<AgentOptions> opt, SystemInfo sys,
        DeviceActivityTracker actividad, ILogger<PuertosUsbVigia> log,
        DeviceKeyProvider deviceKey)
    {
        _opt = opt.Value;
        _deviceKey = deviceKey;
        _sys = sys;
        _actividad = actividad;
        _log = log;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TotemAgent-Puertos/1");
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // This must run before the loop, because Revisar reads PuertosEnUso.Terminal and
            // Impresora on every pass.
            PuertosEnUso.Inicializar(_opt.ResolvedWorkDir);
            // El envío, aparte: un envío lento no puede comerse la revisión.
            _ = Task.Run(() => EnviarColaAsync(ct), ct);
            // Delay before the first pass; cancellation here is caught below as a normal stop.
            await Task.Delay(EsperaInicial, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                // A failing pass is only logged at debug level and the loop keeps going; one bad
                // WMI or port query does not stop the watch.
                try { Revisar(); }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "Puertos: pasada fallida (no crítico).");
                }
                await Task.Delay(Intervalo, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Puertos: la vigilancia de puertos se detuvo (no crítico).");
        }
    }

    private void Revisar()
    {
        int terminal = PuertosEnUso.Terminal;
        int impresora = PuertosEnUso.Impresora;
        // When neither device has a known port, nothing is queried at all.
        if (terminal <= 0 && impresora <= 0) return;

        var presentes = PuertosPresentes();
        if (terminal != _terminalVisto || impresora != _impresoraVista)
        {
            // Cambiaron los puertos en uso: se empieza de cero con los nuevos.
            _terminalVisto = terminal;
            _impresoraVista = impresora;
            // Absences recorded for the old ports would produce reports for COMs that are no
            // longer watched.
            _ausentes.Clear();
            _esUsb.Clear();
            _vistos.Clear();
            _log.LogInformation("Puertos: se vigilan {T} y {I}.",
                terminal > 0 ? $"COM{terminal} del terminal{(EsUsb(terminal, presentes.Contains(terminal)) ? "" : " (no es USB: no se vigila)")}" : "el terminal sin puerto conocido",
                impresora > 0 ? $"COM{impresora} de la impresora{(EsUsb(impresora, presentes.Contains(impresora)) ? "" : " (no es USB: no se vigila)")}" : "la impresora sin puerto conocido");
        }
        // A single reading serves both devices in this pass: any activity in the last 10 s marks
        // both as busy.
        bool ocupado = !_actividad.QuietFor(CalmaTrasUso);
        if (terminal > 0) Seguir("terminal", terminal, presentes.Contains(terminal), ocupado);
        // When both devices share one COM, it is followed once, under the terminal role.
        if (impresora > 0 && impresora != terminal)
            Seguir("impresora", impresora, presentes.Contains(impresora), ocupado);
    }

    private void Seguir(string rol, int com, bool presente, bool ocupado)
    {
        // The EsUsb answer is cached per port, so WMI is queried at most once until the ports
        // change.
        if (!EsUsb(com, presente)) return; // un puerto de placa (ACPI/PCI) no se vigila
        long ahora = Environment.TickCount64;
        if (presente)
        {
            _vistos.Add(com);
            // The terminal's last absence is published even when it fell during use and no report
            // is sent.
            if (_ausentes.Remove(com, out var a))
            {
                if (rol == "terminal")
                {
                    // Última ausencia del terminal, para quien la consulte.
                    Volatile.Write(ref _terminalAusenteDesdeTick, a.DesdeTick);
                    Volatile.Write(ref _terminalVolvioTick, ahora);
                }
                // An absence that began during use and came back before it was armed is never
                // reported.
                if (!a.Armada) return; // ausencia durante uso: no se informa
                // Whole seconds, never less than 1: a return after 400 ms reports 1, and after
                // 2600 ms reports 3.
                int desdeVolvio = Math.Max(1, (int)Math.Round((ahora - a.DesdeTick) / 1000d));
                Informar(rol, com, "volvio", desdeVolvio, a.DesdeTick);
            }
            return;
        }
        // Ausente. Solo cuenta lo que se vio presente antes.
        if (!_vistos.Contains(com)) return;
        if (_ausentes.TryGetValue(com, out var au))
        {
            if (!au.Armada)
            {
                // Ausencia empezada durante uso: se arma cuando ya no hay uso.
                if (ocupado) return;
                au.Armada = true;
            }
            // At most one "sigue_ausente" alert per absence. With a 2 s pass, the alert comes 60
            // to 62 s after DesdeTick, counted from the start of the absence even if it was armed
            // later.
            if (!au.AvisadoSigue && ahora - au.DesdeTick >= (long)AvisoSigueAusente.TotalMilliseconds)
            {
                au.AvisadoSigue = true;
                // Truncated to whole seconds, for example 61 900 ms gives 61.
                Informar(rol, com, "sigue_ausente", (int)((ahora - au.DesdeTick) / 1000L), au.DesdeTick);
            }
        }
        else _ausentes[com] = new Ausencia { DesdeTick = ahora, Armada = !ocupado };
    }

    private void Informar(string rol, int com, string estado, int segundos, long id)
    {
        _log.LogWarning("PUERTO_DESCONECTADO rol={Rol} COM{Com} {Estado} tras {Seg} s — el {Disp} desapareció de Windows fuera de una venta o impresión.",
            rol, com, estado == "volvio" ? "volvió" : "sigue ausente", segundos, rol == "terminal" ? "terminal" : "impresora");
        // The channel is unbounded, so TryWrite does not fail for lack of room; the report id is
        // the tick at which the absence started.
        _cola.Writer.TryWrite(new Informe(rol, com, estado, segundos, id));
    }

    private async Task EnviarColaAsync(CancellationToken ct)
    {
        try
        {
            // Reports are sent one at a time in queue order, so a report being retried holds back
            // the ones behind it.
            await foreach (var inf in _cola.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                await EnviarAsync(inf, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Puertos: el envío de informes se detuvo (no crítico).");
        }
    }

    private async Task EnviarAsync(Informe inf, CancellationToken ct)
    {
        string baseUrl = _opt.ResolvedAdminBaseUrl;
        // With no Admin URL the report is dropped without any attempt.
        if (string.IsNullOrWhiteSpace(baseUrl)) return;
        for (int intento = 0; ; intento++)
        {
            try
            {
                // The request is rebuilt on every attempt, because an HttpRequestMessage cannot be
                // sent twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/agent/usb");
                req.AddDeviceAuth(_deviceKey);
                var body = new
                {
                    mac = MacHelper.GetPrimaryMac(),
                    deviceId = _sys.DeviceId,
                    rol = inf.Rol,
                    com = "COM" + inf.Com,
                    estado = inf.Estado,
                    segundos = inf.Segundos,
                    id = inf.Id,
                };
                req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body),
                    System.Text.Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
                // Any non-success status counts as a failure and is retried like a network error.
                if (resp.IsSuccessStatusCode) return;
                _log.LogInformation("Puertos: el Admin respondió HTTP {Status} al informe de desconexión.", (int)resp.StatusCode);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _log.LogInformation(ex, "Puertos: no se pudo informar la desconexión al Admin.");
            }
            // At most 4 attempts, with waits of 10, 20 and 30 s between them; after that the
            // report is dropped.
            if (intento >= ReintentosEnvio.Length) return;
            await Task.Delay(ReintentosEnvio[intento], ct).ConfigureAwait(false);
        }
    }

    private sealed record Informe(string Rol, int Com, string Estado, int Segundos, long Id);

    /// <summary>Números de los COM presentes según Windows.</summary>
    private static HashSet<int> PuertosPresentes()
    {
        var set = new HashSet<int>();
        foreach (string n in SerialPort.GetPortNames())
        {
            string s = (n ?? "").Trim();
            // Names that do not parse as COM plus a number are skipped.
            if (s.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(s.AsSpan(3), out int num)) set.Add(num);
        }
        return set;
    }

    /// <summary>
    /// ¿Este COM lo pone un USB?
    ///
    /// Se consulta una vez por puerto en WMI (Win32_PnPEntity): los COM de placa (PNPDeviceID
    /// que empieza por ACPI\) y los de tarjeta PCI (PCI\) no son USB. Si no se puede saber,
    /// se da por USB.
    /// </summary>
    private bool EsUsb(int com, bool presente)
    {
        if (_esUsb.TryGetValue(com, out bool hecho)) return hecho;
        // A missing port is treated as USB without being cached, so it is checked against WMI on
        // the first pass where it is present.
        if (!presente) return true; // aún no se sabe: en la siguiente pasada se acierta
        bool? usb = null;
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (var obj in s.Get())
            using (obj)
            {
                var m = ComEnNombre.Match(obj["Name"] as string ?? "");
                // The number taken from "(COMn)" in the device name must match exactly, so COM1
                // does not match COM10.
                if (!m.Success || !int.TryParse(m.Groups[1].Value, out int n) || n != com) continue;
                string pnp = (obj["PNPDeviceID"] as string ?? "").ToUpperInvariant();
                usb = !pnp.StartsWith("ACPI\\") && !pnp.StartsWith("PCI\\");
                break;
            }
        }
        catch { /* WMI inaccesible: se da por USB */ }
        // When no entry is found or WMI throws, the port is cached as USB and is watched.
        _esUsb[com] = usb ?? true;
        return _esUsb[com];
    }

    private static readonly Regex ComEnNombre = new(@"\(COM(\d+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }
}

/// <summary>Pulso de presencia por SignalR cada 3 s sobre la conexión registrada,
/// mientras esté conectada. Si un envío falla, se avisa una sola vez.</summary>
internal static class PulsoPresencia
{
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan TopeEnvio = TimeSpan.FromSeconds(2);

    public static async Task EjecutarAsync(
        Func<Microsoft.AspNetCore.SignalR.Client.HubConnection?> conexionRegistrada,
        ILogger log, string canal, CancellationToken ct)
    {
        bool avisado = false;
        try
        {
            using var timer = new PeriodicTimer(Intervalo);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    var conn = conexionRegistrada();
                    // While there is no connection, or it is not Connected, the tick is skipped
                    // without logging anything.
                    if (conn is null || conn.State != Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected)
                        continue;
                    // Each send is limited to 2 s, so a stuck send cannot overlap the next 3 s
                    // tick.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TopeEnvio);
                    await conn.SendAsync("Pulso", cts.Token).WaitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // Only the first failure is logged, and later failures stay silent even after
                    // pulses start going out again.
                    if (!avisado)
                    {
                        avisado = true;
                        log.LogWarning("{Canal}: el pulso de presencia no salió ({Err}). No se vuelve a avisar.", canal, ex.Message);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
