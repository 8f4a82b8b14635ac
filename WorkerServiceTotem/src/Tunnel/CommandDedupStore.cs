using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Tunnel;

/// <summary>
/// Registro en disco de los comandos ejecutados, uno por id en <c>{WorkDir}\dedup\{id}.json</c>
/// (escritura atómica, como <see cref="ArchivoSeguro"/>): un id repetido se re-reporta, nunca se
/// re-ejecuta, y un registro InFlight sobrevive a un corte de luz.
/// </summary>
public sealed class CommandDedupStore
{
    /// <summary>Tipos de comando que mueven dinero (venta y anulación con el PinPad).</summary>
    public const string SaleType = "pos.sale";
    public const string RefundType = "pos.refund";

    private readonly string _dir;
    private readonly ILogger<CommandDedupStore> _log;
    private readonly object _lock = new();

    public CommandDedupStore(IOptions<AgentOptions> opt, ILogger<CommandDedupStore> log)
    {
        _dir = Path.Combine(opt.Value.ResolvedWorkDir, "dedup");
        _log = log;
    }

    public enum DedupPhase { InFlight, Completed }

    public sealed class StoredResult
    {
        public bool Success { get; set; }
        public string? ResultJson { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime StoredUtc { get; set; }
        public DedupPhase Phase { get; set; }
        public string? Type { get; set; }
        public string? BuyOrder { get; set; }
        public bool Delivered { get; set; }
    }

    public static bool IsMoneyType(string type)
    {
        var t = (type ?? "").Trim();
        return string.Equals(t, SaleType, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, RefundType, StringComparison.OrdinalIgnoreCase);
    }

    public bool TryGet(Guid id, out StoredResult? result) => TryGet(id, out result, out _);

    /// <summary>damaged: el registro existe pero no se puede leer (p. ej. un corte a mitad).</summary>
    public bool TryGet(Guid id, out StoredResult? result, out bool damaged)
    {
        result = null;
        damaged = false;
        var path = PathFor(id);
        lock (_lock)
        {
            if (!File.Exists(path)) return false;
            try { result = JsonSerializer.Deserialize<StoredResult>(File.ReadAllText(path)); }
            catch (Exception ex) { _log.LogWarning("DEDUP registro ilegible {Id}: {Err}", id, ex.Message); }
        }
        damaged = result == null;
        return result != null;
    }

    public void Save(Guid id, StoredResult result)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                ArchivoSeguro.EscribirTexto(PathFor(id), JsonSerializer.Serialize(result));
            }
            catch (Exception ex) { _log.LogError(ex, "DEDUP no se pudo guardar {Id}.", id); }
        }
    }

    public void Delete(Guid id)
    {
        lock (_lock)
        {
            try { File.Delete(PathFor(id)); } catch { }
        }
    }

    public void MarkDelivered(Guid id)
    {
        if (TryGet(id, out var r) && r is { Delivered: false })
        {
            r.Delivered = true;
            Save(id, r);
        }
    }

    /// <summary>Resultados de dinero completados y no entregados, más nuevos que maxAge.</summary>
    public IEnumerable<(Guid, StoredResult)> ListUndelivered(TimeSpan maxAge)
    {
        var lista = new List<(Guid, StoredResult)>();
        string[] archivos;
        lock (_lock) archivos = Directory.Exists(_dir) ? Directory.GetFiles(_dir, "*.json") : [];
        foreach (var f in archivos)
        {
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(f), out var id)) continue;
            if (TryGet(id, out var r) && r is { Phase: DedupPhase.Completed, Delivered: false }
                && IsMoneyType(r.Type ?? "") && DateTime.UtcNow - r.StoredUtc < maxAge)
                lista.Add((id, r));
        }
        return lista;
    }

    private string PathFor(Guid id) => Path.Combine(_dir, id.ToString("D") + ".json");
}
