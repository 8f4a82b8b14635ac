using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Local;

/// <summary>
/// Mantiene la copia local sincronizada con el Centre. Al minuto de arrancar y luego cada diez minutos
/// pregunta la elegibilidad y el manifiesto. Si hay versión nueva, baja a preparación cada objeto que
/// no tenga ya y después la aplica. Los avisos del Centre se agrupan en una ventana de cinco segundos.
///
/// Cualquier falla conserva la copia vigente sin tocarla.
/// </summary>
public sealed class LocalCopyService : BackgroundService
{
    static readonly TimeSpan PrimerIntento = TimeSpan.FromMinutes(1);
    static readonly TimeSpan Periodo = TimeSpan.FromMinutes(10);
    static readonly TimeSpan AgrupacionAvisos = TimeSpan.FromSeconds(5);
    static readonly TimeSpan TopeManifiesto = TimeSpan.FromSeconds(60);
    static readonly TimeSpan TopeArchivo = TimeSpan.FromSeconds(60);
    /// <summary>
    /// 32 MiB is 33,554,432 bytes. That is the largest Tamano an entry may declare.
    /// </summary>
    const long TamanoMaximo = 32L * 1024 * 1024;
    const string ArchivoVencido = "archivo_vencido";
    static readonly string[] Tipos = ["pagina", "datos", "config", "estatico", "imagen"];

    private readonly AgentOptions _opt;
    private readonly DeviceKeyProvider _deviceKey;
    private readonly SystemInfo _sys;
    private readonly LocalCopyStore _copia;
    private readonly ILogger<LocalCopyService> _log;
    private readonly HttpClient _http;
    /// <summary>Aviso del Centre: los avisos que llegan juntos se resuelven con un único chequeo.</summary>
    private readonly SemaphoreSlim _aviso = new(0, 1);
    /// <summary>Última falla registrada: se informa como advertencia sólo cuando cambia.</summary>
    private string? _ultimaFalla;

    public LocalCopyService(IOptions<AgentOptions> opt, SystemInfo sys, LocalCopyStore copia, ILogger<LocalCopyService> log, DeviceKeyProvider deviceKey)
    {
        _opt = opt.Value;
        _deviceKey = deviceKey;
        _sys = sys; _copia = copia; _log = log;
        // The client has no timeout of its own, because each request sets its limit through a
        // linked token. Pooled connections are renewed every five minutes.
        _http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SyveLia-Totem/1");
    }

    /// <summary>Aviso liviano del Centre => un solo <see cref="SemaphoreSlim.Release()"/>, con exceso
    /// absorbido.</summary>
    public void Avisar(string? motivo)
    {
        _log.LogInformation("LOCAL_COPY aviso del Centre ({Motivo}): se pide el manifiesto.", motivo ?? "-");
        try { _aviso.Release(); }
        catch (SemaphoreFullException) { /* ya hay un aviso pendiente: chequeo único */ }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var espera = PrimerIntento;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A false result means the wait ran out, and the check runs anyway. The first pass
                // waits one minute, and every later pass waits the ten-minute period.
                if (await _aviso.WaitAsync(espera, ct).ConfigureAwait(false))
                {
                    // Los avisos que llegan dentro de la ventana se absorben en este mismo chequeo.
                    await Task.Delay(AgrupacionAvisos, ct).ConfigureAwait(false);
                    // Wait(0) takes back a Release that arrived during the grouping window, so
                    // that notice does not start a second check right after this one.
                    _aviso.Wait(0);
                }

                var falla = await IntentarAsync(ct).ConfigureAwait(false);
                // Un archivo vencido se reintenta una vez con el manifiesto nuevo.
                if (falla == ArchivoVencido) falla = await IntentarAsync(ct).ConfigureAwait(false);
                Registrar(falla);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "LOCAL_COPY_FAIL motivo=excepcion — se conserva la copia vigente.");
            }
            // Every pass after the first one waits the full period, whether or not the last pass
            // failed.
            espera = Periodo;
        }
    }

    void Registrar(string? falla)
    {
        // Success clears the last failure, so the next failure is logged as a warning again even
        // if it repeats an older reason.
        if (falla is null) { _ultimaFalla = null; return; }
        if (falla != _ultimaFalla)
            _log.LogWarning("LOCAL_COPY_FAIL motivo={Motivo} — se conserva la copia vigente ({Version}).", falla, _copia.Version ?? "sin copia");
        else
            _log.LogInformation("LOCAL_COPY_FAIL motivo={Motivo} — se conserva la copia vigente ({Version}).", falla, _copia.Version ?? "sin copia");
        _ultimaFalla = falla;
    }

    /// <returns>null si la copia quedó en línea con el manifiesto; si no, el motivo para el log y el
    /// reintento.</returns>
    private async Task<string?> IntentarAsync(CancellationToken ct)
    {
        var baseUrl = _opt.ResolvedBaseUrl;
        var mac = _sys.Mac;
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(mac))
            return "sin_identidad";

        Manifiesto? env;
        using (var req = new HttpRequestMessage(HttpMethod.Get,
            $"{baseUrl}/api/v1/agent/local-copy/manifest?mac={Uri.EscapeDataString(mac)}&deviceId={Uri.EscapeDataString(_sys.DeviceId)}"))
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            req.AddDeviceAuth(_deviceKey);
            cts.CancelAfter(TopeManifiesto);

            try
            {
                using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
                await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
                var cuerpo = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

                // A body that cannot be parsed becomes null. A failed status is still reported by
                // its HTTP code, and a success status then ends as respuesta_invalida.
                try { env = JsonSerializer.Deserialize<Manifiesto>(cuerpo, JsonDefaults.Tolerant); }
                catch { env = null; }

                if (!resp.IsSuccessStatusCode)
                    return $"http_{(int)resp.StatusCode}" + (string.IsNullOrWhiteSpace(env?.Error) ? "" : ":" + env!.Error);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return $"sin_respuesta: {ex.Message}";
            }
        }

        if (env is not { Ok: true, Data: { } d })
            return "respuesta_invalida";

        if (!d.Elegible)
        {
            if (_copia.GuardarElegibilidad(false, d.Motivo))
                _log.LogInformation("LOCAL_COPY tótem no elegible para el modo local (motivo={Motivo}): no se ofrece el cambio.", d.Motivo ?? "-");
            // A tótem that is not eligible counts as success. That clears the last failure and
            // leaves the current copy alone.
            return null;
        }
        if (_copia.GuardarElegibilidad(true, null))
            _log.LogInformation("LOCAL_COPY tótem elegible para el modo local.");

        var archivos = d.Archivos ?? [];
        // The first invalid entry in manifest order is reported, so repeated checks give the same
        // reason.
        var validacion = archivos.FirstOrDefault(a => !EsValido(a)); // orden determinístico
        if (validacion is not null) return $"manifiesto_invalido: {validacion.Ruta ?? "(sin ruta)"}";
        // The declared version must equal the hash recomputed from the entries. This binds every
        // path to its SHA-256 before anything is downloaded.
        if (!string.Equals(Version(archivos), d.Version, StringComparison.OrdinalIgnoreCase))
            return "version_no_coincide";

        // The version is compared before any download, so an up-to-date copy costs only the
        // manifest request.
        if (string.Equals(d.Version, _copia.Version, StringComparison.OrdinalIgnoreCase))
            return null; // ya está al día

        // Preparation is given the hashes of this manifest before the downloads start.
        _copia.LimpiarPreparacion(archivos.Select(a => a.Sha256));

        // Las páginas, datos y config bajan primero; una imagen que falla se omite sin frenar la copia.
        int bajados = 0; long bytes = 0;
        // OrderBy is stable. Within each group, files keep their manifest order, with estatico and
        // imagen last.
        var pendientes = archivos
            .OrderBy(a => a.Tipo is "pagina" or "datos" or "config" ? 0 : 1)
            .ToList();
        foreach (var a in pendientes)
        {
            // An object already held under its hash is not downloaded again, so files shared
            // between versions are reused.
            if (_copia.TieneObjeto(a.Sha256)) continue;
            var fallaArchivo = await BajarAsync(a, ct).ConfigureAwait(false);
            if (fallaArchivo is { } f)
            {
                if (a.Tipo != "imagen") return f;
                // pendientes is a separate list, so removing the entry here is allowed. The
                // applied copy then does not list the skipped image.
                archivos.Remove(a);
                _log.LogInformation("LOCAL_COPY imagen omitida {Ruta}: {Falla}", a.Ruta, f);
                continue;
            }
            bajados++;
            bytes += a.Tamano;
        }

        var falla = _copia.Aplicar(new ManifiestoCopia
        {
            // With an image skipped the version is that of the files applied, so the next check
            // sees it differ from the manifest and fetches the missing image again.
            Version = Version(archivos),
            GeneradoUtc = d.GeneradoUtc,
            AplicadoUtc = DateTime.UtcNow,
            Tema = d.Tema,
            IdTotem = d.IdTotem,
            Archivos = archivos.Select(a => new ArchivoCopia { Ruta = a.Ruta, Tipo = a.Tipo, Sha256 = a.Sha256, Tamano = a.Tamano, ContentType = a.ContentType }).ToList()
        });
        if (falla is not null) return falla;

        _log.LogInformation("LOCAL_COPY_OK version={Version} tema={Tema} archivos={N} bajados={Bajados} bytes={Bytes}",
            _copia.Version, d.Tema, archivos.Count, bajados, bytes);
        return null;
    }

    /// <summary>Baja un objeto a preparación verificando longitud exacta y huella SHA-256. Lo generado
    /// por el Centre y las imágenes viajan con autenticación de dispositivo.</summary>
    private async Task<string?> BajarAsync(ArchivoManifiesto a, CancellationToken ct)
    {
        var url = a.Url ?? string.Empty;
        // Only paths relative to the Centre are downloaded. An absolute URL passes EsValido but
        // fails here, and that failure stops the copy unless the file is an image.
        if (!url.StartsWith('/')) return $"descarga {a.Ruta}: origen externo {url}";

        var generado = a.Tipo is "pagina" or "datos" or "config";
        var destino = _copia.RutaPreparacion(a.Sha256);
        var tmp = destino + ".tmp";

        using var req = new HttpRequestMessage(HttpMethod.Get, _opt.ResolvedBaseUrl + url);
        if (generado || a.Tipo == "imagen") req.AddDeviceAuth(_deviceKey);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(TopeArchivo);
        try
        {
            try
            {
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
                // Un 404 de lo generado significa que el Centre ya publicó una generación nueva.
                if (resp.StatusCode == HttpStatusCode.NotFound && generado) return ArchivoVencido;
                if (!resp.IsSuccessStatusCode) return $"descarga {a.Ruta}: HTTP {(int)resp.StatusCode}";

                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long total = 0;
                await using (var origen = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
                {
                    await using var archivo = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                    var buffer = new byte[81920];
                    int leidos;
                    while ((leidos = await origen.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        total += leidos;
                        // Reading stops as soon as the count passes the declared size, so an
                        // oversized body is never written in full.
                        if (total > a.Tamano) return $"descarga {a.Ruta}: más bytes que los del manifiesto";
                        sha.AppendData(buffer, 0, leidos);
                        await archivo.WriteAsync(buffer.AsMemory(0, leidos), cts.Token).ConfigureAwait(false);
                    }
                }
                // Short bodies are caught here, after the read ends. A zero-byte file is valid
                // when the manifest says 0.
                if (total != a.Tamano) return $"descarga {a.Ruta}: tamaño {total} (manifiesto {a.Tamano})";
                if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()), a.Sha256, StringComparison.OrdinalIgnoreCase))
                    return $"descarga {a.Ruta}: la huella SHA-256 no coincide";

                // The move happens only after the length and hash checks pass, so the destination
                // only ever holds verified content under its own hash.
                File.Move(tmp, destino, true);
                return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return $"descarga {a.Ruta}: sin respuesta en {(int)TopeArchivo.TotalSeconds} s";
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return $"descarga {a.Ruta}: {ex.Message}"; }
        }
        finally
        {
            // This always runs. After a successful move the .tmp file no longer exists, and a
            // failed delete is ignored.
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>Validación por ítem del manifiesto: <see cref="Tipos"/> es el contrato cerrado; la URL
    /// es relativa al Centre o absoluta http/https.</summary>
    private static bool EsValido(ArchivoManifiesto a)
    {
        var url = a.Url ?? "";
        // Ruta must start with '/' and have at least one more character, so "/" alone is rejected.
        if (a.Ruta is not { Length: > 1 } ruta || ruta[0] != '/' ||
            a.Tipo is null || !Tipos.Contains(a.Tipo) ||
            !LocalCopyStore.EsSha256(a.Sha256) ||
            a.Tamano < 0 || a.Tamano > TamanoMaximo || string.IsNullOrWhiteSpace(a.ContentType))
            return false;

        // A URL starting with "//" is rejected, because it would name another host.
        return (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal))
            || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Versión determinística: líneas "ruta\tsha256" ordenadas por ruta (ordinal) y luego
    /// SHA-256 en hex minúscula del UTF-8.</summary>
    private static string Version(IEnumerable<ArchivoManifiesto> archivos)
    {
        var sb = new StringBuilder();
        foreach (var a in archivos.OrderBy(a => a.Ruta, StringComparer.Ordinal))
            sb.Append(a.Ruta).Append('\t').Append(a.Sha256).Append('\n');
        // With one entry "/a" and hash H, the input is "/a\tH\n" in UTF-8. The result is 64
        // lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    private sealed class Manifiesto
    {
        public bool? Ok { get; set; }
        public string? Error { get; set; }
        public ManifiestoData? Data { get; set; }
    }

    private sealed class ManifiestoData
    {
        public int IdTotem { get; set; }
        public bool Elegible { get; set; }
        public string? Motivo { get; set; }
        public string? Version { get; set; }
        public DateTime GeneradoUtc { get; set; }
        public string? Tema { get; set; }
        public List<ArchivoManifiesto>? Archivos { get; set; }
    }

    private sealed class ArchivoManifiesto
    {
        public string? Ruta { get; set; }
        public string? Tipo { get; set; }
        public string? Sha256 { get; set; }
        public long Tamano { get; set; }
        public string? ContentType { get; set; }
        public string? Url { get; set; }
    }
}
