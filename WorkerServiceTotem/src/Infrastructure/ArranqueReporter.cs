using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Detector de apagados de golpe. Windows deja en el registro System el evento 41 de
/// Kernel-Power en el arranque siguiente a un apagado sin cerrar, con los datos del
/// botón de encendido o del bugcheck.
///
/// Cómo informa: al arrancar (con delay de 60 s y esperando a que la hora quede
/// verificada) lee el visor de eventos en busca de eventos 41 posteriores al último
/// ya leído y hace POST a /api/v1/agent/arranque. Con cualquier error, el agente
/// sigue como si nada.
/// </summary>
public sealed class ArranqueReporter : BackgroundService
{
    /// <summary>
    /// Bugcheck is 0 when the event has no parseable BugcheckCode; Boton reflects the power-button
    /// fields.
    /// </summary>
    private sealed record Evento41(long RecordId, long Bugcheck, bool Boton);

    private readonly AgentOptions _opt;
    private readonly DeviceKeyProvider _deviceKey;
    private readonly SystemInfo _sys;
    private readonly ILogger<ArranqueReporter> _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private const string ArchivoEstado = "arranque.json";
    private const string ConsultaEventos41 =
        "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41)]]";
    // Como máximo se leen los eventos 41 más recientes.
    private const int MaxEventosLeidos = 50;
    private static readonly TimeSpan EsperaTrasArranque = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan EsperaHora = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan EsperaHoraMax = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Six waits, so at most seven attempts in about 33.5 minutes of waiting in total.
    /// </summary>
    private static readonly TimeSpan[] Reintentos =
        { TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
          TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15) };

    public ArranqueReporter(IOptions<AgentOptions> opt, SystemInfo sys, ILogger<ArranqueReporter> log, DeviceKeyProvider deviceKey)
    {
        _opt = opt.Value;
        _deviceKey = deviceKey;
        _sys = sys;
        _log = log;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TotemAgent-Arranque/1");
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Delay tras arrancar; luego se espera a que ClockSyncService verifique la hora.
            await Task.Delay(EsperaTrasArranque, ct).ConfigureAwait(false);

            var esperaHora = System.Diagnostics.Stopwatch.StartNew();
            // Waits in 5 s steps for at most 10 minutes; after that the report still goes out,
            // only without a session start time.
            while (!ClockSyncService.HoraVerificada && esperaHora.Elapsed < EsperaHoraMax)
                await Task.Delay(EsperaHora, ct).ConfigureAwait(false);
            if (!ClockSyncService.HoraVerificada)
                _log.LogInformation("Arranque: la hora no se verificó en {Min} min; se informa sin hora de sesión.", (int)EsperaHoraMax.TotalMinutes);

            var estado = LeerEstado();
            if (estado is null)
            {
                // Primer arranque sin estado: NO se reporta la historia, solo se
                // toma la referencia y el próximo arranque informa lo que pasó después.
                var ultimoInicial = UltimoRecordId41();
                GuardarEstado(new Estado { UltimoRecordId41 = ultimoInicial });
                _log.LogInformation(
                    "Arranque: referencia de apagados de Windows tomada (RecordId {Id}); se informa desde el próximo apagado sin cerrar.",
                    ultimoInicial);
                return;
            }

            var ultimoActual = UltimoRecordId41();
            // RecordIds only grow within one log, so a smaller latest id means the log was cleared
            // and the saved reference is stale.
            if (ultimoActual < estado.UltimoRecordId41)
            {
                // El log de System se vació/rotó: la referencia antigua ya no significa nada.
                GuardarEstado(new Estado { UltimoRecordId41 = ultimoActual });
                _log.LogInformation("Arranque: el registro de eventos de Windows se vació; nueva referencia (RecordId {Id}).", ultimoActual);
                return;
            }

            // Only events newer than the saved reference are read, which keeps an event from being
            // reported twice.
            var nuevos = LeerEventos41(estado.UltimoRecordId41);
            if (nuevos.Count == 0)
            {
                _log.LogInformation("Arranque: el equipo se apagó normalmente antes de este arranque (sin eventos 41 nuevos).");
                return;
            }

            // The list is newest first, so index 0 is the most recent abrupt shutdown; the cause
            // is taken from it alone.
            var ultimo = nuevos[0];
            // A bugcheck takes priority over the power button; with neither, the cause is a power
            // cut.
            var causa = ultimo.Bugcheck != 0 ? "pantallazo"
                      : ultimo.Boton ? "boton"
                      : "corte";
            var bugcheck = ultimo.Bugcheck != 0 ? "0x" + ultimo.Bugcheck.ToString("X", CultureInfo.InvariantCulture) : null;
            _log.LogWarning(
                "APAGADO_DE_GOLPE causa={Causa} eventos={N}{Bug} — Windows registró que el equipo se apagó sin cerrar antes de este arranque.",
                causa, nuevos.Count, bugcheck is null ? "" : " bugcheck=" + bugcheck);

            int intento = 0;
            while (true)
            {
                var ok = await InformarAsync(causa, nuevos.Count, bugcheck, ct).ConfigureAwait(false);
                if (ok)
                {
                    // The reference only advances after a successful report; saving it earlier
                    // would lose the event if reporting failed.
                    GuardarEstado(new Estado { UltimoRecordId41 = ultimo.RecordId });
                    return;
                }
                // intento counts retries made, so the log reports intento + 1 attempts, including
                // the first one.
                if (intento >= Reintentos.Length)
                {
                    // Sin estado guardado: el próximo arranque vuelve a leer los mismos eventos e informa.
                    _log.LogWarning("APAGADO_DE_GOLPE no se pudo informar al Admin tras {N} intentos; se informará en el próximo arranque.", intento + 1);
                    return;
                }
                await Task.Delay(Reintentos[intento], ct).ConfigureAwait(false);
                intento++;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Arranque: no se pudo revisar cómo terminó la sesión anterior (no crítico).");
        }
    }

    // RecordId más reciente entre los eventos 41 de Kernel-Power; 0 si no hay ninguno.
    private static long UltimoRecordId41()
    {
        var q = new EventLogQuery("System", PathType.LogName, ConsultaEventos41) { ReverseDirection = true };
        using var reader = new EventLogReader(q);
        using var rec = reader.ReadEvent();
        return rec?.RecordId ?? 0;
    }

    // Eventos 41 más recientes que `desde`, del más nuevo al más viejo, con bugcheck y señales
    // del botón de poder; como máximo MaxEventosLeidos.
    private static List<Evento41> LeerEventos41(long desde)
    {
        var lista = new List<Evento41>();
        var q = new EventLogQuery("System", PathType.LogName, ConsultaEventos41) { ReverseDirection = true };
        using var reader = new EventLogReader(q);
        for (int i = 0; i < MaxEventosLeidos; i++)
        {
            using var rec = reader.ReadEvent();
            if (rec is null) break;
            var id = rec.RecordId ?? 0;
            // Reading newest first, the first event at or below the reference ends the scan,
            // because everything after it is older.
            if (id <= desde) break;
            var datos = DatosDelEvento(rec.ToXml());
            long bugcheck = 0;
            if (datos.TryGetValue("BugcheckCode", out var bc) &&
                long.TryParse(bc, NumberStyles.Integer, CultureInfo.InvariantCulture, out var codigo))
                bugcheck = codigo;
            // A PowerButtonTimestamp of "0" or empty means no press was recorded.
            bool boton = (datos.TryGetValue("PowerButtonTimestamp", out var pbt) && pbt != "0" && pbt.Length > 0)
                      || (datos.TryGetValue("LongPowerButtonPressDetected", out var lp) && string.Equals(lp, "true", StringComparison.OrdinalIgnoreCase));
            lista.Add(new Evento41(id, bugcheck, boton));
        }
        return lista;
    }

    // <Data Name="X">valor</Data> del XML del evento, sin depender del formato de la plantilla.
    private static Dictionary<string, string> DatosDelEvento(string xml)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var doc = XDocument.Parse(xml);
            foreach (var el in doc.Descendants().Where(x => x.Name.LocalName == "Data"))
            {
                var name = (string?)el.Attribute("Name");
                // Later Data elements with the same name overwrite earlier ones; a malformed XML
                // string yields an empty dictionary.
                if (!string.IsNullOrEmpty(name)) d[name] = (el.Value ?? "").Trim();
            }
        }
        catch { }
        return d;
    }

    private async Task<bool> InformarAsync(string causa, int eventos, string? bugcheck, CancellationToken ct)
    {
        var baseUrl = _opt.ResolvedAdminBaseUrl;
        // Without an Admin URL this counts as a failed attempt, so the retry loop still runs
        // through all its waits.
        if (string.IsNullOrWhiteSpace(baseUrl)) return false;
        try
        {
            // HttpRequestMessage: la autenticación del dispositivo se agrega sobre la petición completa.
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/agent/arranque");
            req.AddDeviceAuth(_deviceKey);
            req.Content = new StringContent(JsonSerializer.Serialize(new
            {
                mac = MacHelper.GetPrimaryMac(),
                deviceId = _sys.DeviceId,
                causa,
                eventos,
                bugcheck,
                // Fecha de arranque del agente; null si no se pudo verificar la hora.
                sesionInicio = ClockSyncService.HoraVerificada ? AgentInfo.SessionStartUtc : (DateTime?)null,
            }), System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Observa la respuesta del Admin para la clave del dispositivo.
            await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return true;
            _log.LogInformation("Arranque: el Admin respondió HTTP {Status} al informe del apagado.", (int)resp.StatusCode);
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogInformation(ex, "Arranque: no se pudo informar el apagado al Admin.");
            return false;
        }
    }

    private Estado? LeerEstado()
    {
        try
        {
            var path = Path.Combine(_opt.ResolvedWorkDir, ArchivoEstado);
            if (!File.Exists(path)) return null;
            // A file containing JSON "null" also returns null, which is then treated as a first
            // start.
            return JsonSerializer.Deserialize<Estado>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Arranque: {Archivo} ilegible; se toma una referencia nueva.", ArchivoEstado);
            return null;
        }
    }

    private void GuardarEstado(Estado e)
    {
        try
        {
            Directory.CreateDirectory(_opt.ResolvedWorkDir);
            ArchivoSeguro.EscribirTexto(Path.Combine(_opt.ResolvedWorkDir, ArchivoEstado), JsonSerializer.Serialize(e));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Arranque: no se pudo guardar {Archivo}.", ArchivoEstado);
        }
    }

    private sealed class Estado
    {
        public long UltimoRecordId41 { get; set; }
    }

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }
}
