/*
 * Keeps a copy of the totem's files on disk, addressed by content: each file is stored under its
 * lowercase SHA-256 name in "objetos", and downloads not yet applied wait in "preparacion". Armar
 * checks a manifest: every listed hash must exist and the page, config and catalog routes must be
 * present, and then it parses the config and builds a price index. Aplicar, under a lock,
 * validates the manifest, moves staged files into objetos, writes vigente.json, swaps the current
 * copy and deletes objects that neither the new nor the previous copy uses. Eligibility is kept
 * separately and written to disk only when it changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Local;

/// <summary>El manifiesto firmado: la receta del tótem (spec &sect;4.1).</summary>
public sealed class ManifiestoCopia
{
    public string Version { get; set; } = "";
    public DateTime GeneradoUtc { get; set; }
    public List<ArchivoCopia> Archivos { get; set; } = new();

    public DateTime AplicadoUtc { get; set; }
    public string? Tema { get; set; }
    public int IdTotem { get; set; }
}

/// <summary>Un archivo del manifiesto.</summary>
public sealed class ArchivoCopia
{
    public string Ruta { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Tamano { get; set; }
    public string ContentType { get; set; } = "";
}

/// <summary>
/// Config del tótem, solo lo que el Agente 2 usa desde la copia. El JSON trae
/// más campos; se leen los que hacen falta y el resto se ignora.
/// </summary>
public sealed class LocalConfig
{
    public string? Moneda { get; set; }
    public PuertoImpresora? Impresora { get; set; }
    public PuertoPos? Pos { get; set; }

    public string? TipoVoucher { get; set; }

    public string? MarcaPie { get; set; }

    public string? ValidacionPrecio { get; set; }

    public TextosBloqueo? BloqueoSinPapel { get; set; }

    public sealed class TextosBloqueo
    {
        public string? Reason { get; set; }
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
    }

    public sealed class PuertoImpresora
    {
        public int? ComPort { get; set; }
        public int? BaudRate { get; set; }
        public string? Mode { get; set; }
        public string? UsbPrinterName { get; set; }
    }

    public sealed class PuertoPos
    {
        public int? ComPort { get; set; }
        public int? BaudRate { get; set; }
    }
}

/// <summary>
/// Copia autocontenida del tótem en disco: manifiesto firmado + archivos
/// (contenidos direccionables por SHA). Provee el contenido al resto del
/// Agente 2 (spec &sect;4).
/// </summary>
public sealed class LocalCopyStore
{
    public const string RutaPagina = "/visor";
    public const string RutaConfig = "/kc-local/config.json";
    public const string RutaCatalogo = "/api/v1/totem/catalog";

    /// <summary>
    /// _dir is the root under the work directory, _objetos holds the files of applied copies, and
    /// _preparacion holds staged files that no applied manifest has claimed yet.
    /// </summary>
    private readonly string _dir, _objetos, _preparacion;
    private readonly ILogger<LocalCopyStore> _log;
    /// <summary>
    /// Replaced as a whole only inside Aplicar under _gate and read without a lock, so a reader
    /// sees either the old copy or the new one, never a mix.
    /// </summary>
    private volatile Copia? _vigente;
    private volatile Elegibilidad? _elegibilidad;
    private readonly object _gate = new();

    /// <summary>
    /// Estado inicial: la elegibilidad y la copia vigente guardadas en disco.
    /// Rearmar la copia puede fallar (archivos faltantes) y queda en <c>null</c>
    /// en ese caso, con el motivo en el log.
    /// </summary>
    public LocalCopyStore(IOptions<AgentOptions> opt, ILogger<LocalCopyStore> log)
    {
        _log = log;
        var dir = Path.Combine(opt.Value.ResolvedWorkDir, "local", "copia");
        _dir = dir;
        _objetos = Path.Combine(dir, "objetos");
        _preparacion = Path.Combine(dir, "preparacion");
        try
        {
            _elegibilidad = LocalFiles.LeerJson<Elegibilidad>(Path.Combine(dir, "elegibilidad.json"));
            var m = LocalFiles.LeerJson<ManifiestoCopia>(Path.Combine(dir, "vigente.json"));
            if (m is not null)
            {
                // vigente.json is only written after its files have moved into objetos, so at
                // startup only objetos counts.
                _vigente = Armar(m, incluirPreparacion: false, out var motivo);
                if (_vigente is null)
                    _log.LogWarning("LOCAL_COPY_FAIL motivo={Motivo} — la copia guardada no se puede usar; queda sin copia hasta el próximo manifiesto.", motivo);
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "LOCAL_COPY_FAIL motivo=lectura — no se pudo leer la copia guardada."); }
    }

    public bool CopiaLista => _vigente is not null;
    public string? Version => _vigente?.Manifiesto.Version;
    public LocalConfig? Config => _vigente?.Config;
    public IReadOnlyDictionary<(int id, int extra), long>? Precios => _vigente?.Precios;
    public bool? Elegible => _elegibilidad?.Elegible;

    /// <summary>Archivo por ruta dentro de la copia vigente.</summary>
    public bool TryGetArchivo(string ruta, [NotNullWhen(true)] out string? fisico, [NotNullWhen(true)] out ArchivoCopia? archivo)
    {
        fisico = null; archivo = null;
        var c = _vigente;
        // Reading _vigente once into a local keeps the lookup and the result on the same copy.
        // Route matching ignores case, so "/VISOR" finds "/visor".
        if (c is null || !c.PorRuta.TryGetValue(ruta, out archivo)) return false;
        // Files of an applied copy always live in objetos, because Aplicar moved them there before
        // publishing it.
        fisico = Path.Combine(_objetos, archivo.Sha256);
        return true;
    }

    /// <summary>El nombre de un contenido direccionable es exactamente su
    /// sha256 en minúsculas.</summary>
    internal static bool EsSha256(string? s) =>
        s is { Length: 64 } && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Returns true when the object is in either folder, whether it is applied or only staged.
    /// </summary>
    internal bool TieneObjeto(string sha) =>
        File.Exists(Path.Combine(_objetos, sha)) ||
        File.Exists(Path.Combine(_preparacion, sha));

    internal string RutaPreparacion(string sha)
    {
        // Creates the staging folder on demand; the caller writes the content to the returned
        // path.
        Directory.CreateDirectory(_preparacion);
        return Path.Combine(_preparacion, sha);
    }

    /// <summary>Borra de preparacion los archivos que no figuran en el manifiesto.</summary>
    internal void LimpiarPreparacion(IEnumerable<string> shasDelManifiesto)
    {
        try
        {
            if (!Directory.Exists(_preparacion)) return;
            // Hashes are compared ignoring case, as in Limpiar.
            var keep = new HashSet<string>(shasDelManifiesto, StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.GetFiles(_preparacion))
                if (!keep.Contains(Path.GetFileName(f)))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>Graba el motivo y avisa solo si cambió, para no repetir cada vuelta.</summary>
    internal bool GuardarElegibilidad(bool elegible, string? motivo)
    {
        var actual = _elegibilidad;
        // The same flag and reason return false without writing, so the caller can report only
        // transitions.
        if (actual is not null && actual.Elegible == elegible && actual.Motivo == motivo) return false;
        var e = new Elegibilidad { Elegible = elegible, Motivo = motivo, Utc = DateTime.UtcNow };
        _elegibilidad = e;
        // Memory is updated before the write, so a failed write still counts as a change and
        // returns true.
        try { LocalFiles.EscribirJson(Path.Combine(_dir, "elegibilidad.json"), e); }
        catch (Exception ex) { _log.LogWarning(ex, "LOCAL_COPY no se pudo guardar la elegibilidad del tótem."); }
        return true;
    }

    /// <summary>
    /// Aplica un manifiesto nuevo: solo si todos los archivos están en
    /// objetos o en preparacion. Devuelve null si se aplicó, o el motivo si no.
    /// </summary>
    internal string? Aplicar(ManifiestoCopia m)
    {
        lock (_gate)
        {
            // Everything is validated before any file moves, so a rejected manifest leaves the
            // disk untouched.
            var nueva = Armar(m, incluirPreparacion: true, out var motivo);
            if (nueva is null) return motivo;
            try
            {
                // Los que estaban en preparacion\ pasan a objetos\.
                Directory.CreateDirectory(_objetos);
                // Distinct, because two routes may share one hash.
                foreach (var sha in nueva.Shas.Distinct())
                {
                    var f = Path.Combine(_preparacion, sha);
                    // Overwrites an existing object; the same hash means the same content.
                    if (File.Exists(f)) File.Move(f, Path.Combine(_objetos, sha), true);
                }
                // Written only after the moves, so the saved manifest never points at files that
                // exist only in staging.
                LocalFiles.EscribirJson(Path.Combine(_dir, "vigente.json"), m);
            }
            catch (Exception ex) { return "aplicar: " + ex.Message; }
            var anterior = _vigente;
            _vigente = nueva;
            // The previous copy's files are kept as well, so a path that TryGetArchivo just
            // returned for the old copy still exists; anything older is deleted.
            Limpiar(nueva, anterior);
            return null;
        }
    }

    private Copia? Armar(ManifiestoCopia m, bool incluirPreparacion, out string motivo)
    {
        motivo = "";
        // With duplicate routes, TryAdd keeps the first entry.
        var porRuta = new Dictionary<string, ArchivoCopia>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in m.Archivos)
        {
            // The first bad entry rejects the whole manifest.
            if (!EsSha256(a.Sha256) || string.IsNullOrWhiteSpace(a.Ruta)) { motivo = "manifiesto_invalido"; return null; }
            if (!File.Exists(Path.Combine(_objetos, a.Sha256)) &&
                !(incluirPreparacion && File.Exists(Path.Combine(_preparacion, a.Sha256)))) { motivo = "falta " + a.Ruta; return null; }
            porRuta.TryAdd(a.Ruta, a);
        }
        // A copy is usable only with the page, the config and the catalog; any extra files are
        // optional.
        if (!porRuta.ContainsKey(RutaPagina) || !porRuta.TryGetValue(RutaConfig, out var cfgArchivo) ||
            !porRuta.TryGetValue(RutaCatalogo, out var catArchivo)) { motivo = "manifiesto_incompleto"; return null; }
        try
        {
            var cfg = JsonSerializer.Deserialize<LocalConfig>(LeerObjeto(cfgArchivo.Sha256), JsonDefaults.Tolerant);
            if (cfg is null) { motivo = "config_ilegible"; return null; }
            // Parse errors in the config or the catalog land in the catch below as copia_ilegible.
            return new Copia(m, porRuta, cfg, IndicePrecios(LeerObjeto(catArchivo.Sha256)));
        }
        catch (Exception ex) { motivo = "copia_ilegible: " + ex.Message; return null; }
    }

    private byte[] LeerObjeto(string sha)
    {
        var f = Path.Combine(_objetos, sha);
        // Prefers objetos and falls back to staging; if the file is in neither, ReadAllBytes
        // throws, which Armar catches.
        return File.ReadAllBytes(File.Exists(f) ? f : Path.Combine(_preparacion, sha));
    }

    /// <summary>items[{id,extra,price}] del catálogo, indexado por (id, extra).</summary>
    private static Dictionary<(int, int), long> IndicePrecios(byte[] catalogoJson)
    {
        // A root that is not an object, or one without an items array, yields an empty index
        // rather than an error.
        var idx = new Dictionary<(int, int), long>();
        using var doc = JsonDocument.Parse(catalogoJson);
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array) return idx;
        // Items missing any of the three integers are skipped, and so are prices like 12.5.
        // Duplicate (id, extra) pairs keep the first. Example: {"id":5,"extra":0,"price":1500}
        // gives (5,0) → 1500.
        foreach (var it in items.EnumerateArray())
            if (it.ValueKind == JsonValueKind.Object &&
                it.TryGetProperty("id", out var id) && id.TryGetInt32(out var pid) &&
                it.TryGetProperty("extra", out var ex) && ex.TryGetInt32(out var eid) &&
                it.TryGetProperty("price", out var pr) && pr.TryGetInt64(out var precio))
                idx.TryAdd((pid, eid), precio);
        return idx;
    }

    private void Limpiar(Copia nueva, Copia? anterior)
    {
        try
        {
            var keep = new HashSet<string>(nueva.Shas, StringComparer.OrdinalIgnoreCase);
            if (anterior is not null) keep.UnionWith(anterior.Shas);
            // If objetos does not exist, GetFiles throws and the outer catch ends the cleanup.
            foreach (var f in Directory.GetFiles(_objetos))
                if (!keep.Contains(Path.GetFileName(f)))
                    try { File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>La Copia ya rearmada con sus rutas.</summary>
    private sealed record Copia(ManifiestoCopia Manifiesto,
                                Dictionary<string, ArchivoCopia> PorRuta,
                                LocalConfig Config,
                                Dictionary<(int id, int extra), long> Precios)
    {
        /// <summary>
        /// Can repeat a hash when several routes share content.
        /// </summary>
        public IEnumerable<string> Shas => Manifiesto.Archivos.Select(a => a.Sha256);
    }

    /// <summary>
    /// Persisted as elegibilidad.json and reloaded by the constructor.
    /// </summary>
    private sealed class Elegibilidad
    {
        public bool Elegible { get; set; }
        public string? Motivo { get; set; }
        public DateTime Utc { get; set; }
    }
}
