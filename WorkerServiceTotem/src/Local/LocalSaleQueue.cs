using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Local;

/// <summary>
/// Cola en disco de las ventas locales: un archivo por venta en <c>{WorkDir}\local\ventas\{buyOrder}.json</c>
/// (escritura atómica con <see cref="LocalFiles"/>). Lo que el Centre rechaza para siempre se aparta a
/// <c>local\ventas\apartadas</c>. No toca <c>local\inciertos</c>.
/// </summary>
public sealed class LocalSaleQueue
{
    private readonly string _dir;
    private readonly string _apartadas;
    private readonly ILogger<LocalSaleQueue> _log;
    private readonly object _lock = new();

    public LocalSaleQueue(IOptions<AgentOptions> opt, ILogger<LocalSaleQueue> log)
    {
        _dir = Path.Combine(opt.Value.ResolvedWorkDir, "local", "ventas");
        _apartadas = Path.Combine(_dir, "apartadas");
        _log = log;
    }

    public sealed record Entry(string Archivo, LocalSaleFile Datos);

    /// <summary>Inserta o reemplaza la venta por su buyOrder. false si no se pudo escribir.</summary>
    public bool Guardar(LocalSaleFile venta)
    {
        try
        {
            if (!LocalSaleService.EsBuyOrderValido(venta.Venta.BuyOrder)) return false;
            lock (_lock) LocalFiles.EscribirJson(Archivo(venta.Venta.BuyOrder), venta);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "LOCAL_QUEUE no se pudo guardar buyOrder={BO}.", venta.Venta.BuyOrder);
            return false;
        }
    }

    /// <summary>Las ventas en cola, la más antigua primero.</summary>
    public IEnumerable<Entry> Listar()
    {
        List<Entry> lista = new();
        lock (_lock)
        {
            if (!Directory.Exists(_dir)) return lista;
            foreach (var f in Directory.GetFiles(_dir, "*.json"))
                if (LocalFiles.LeerJson<LocalSaleFile>(f) is { } d) lista.Add(new Entry(f, d));
        }
        return lista.OrderBy(e => e.Datos.Venta.FechaUtc).ThenBy(e => e.Datos.Venta.BuyOrder, StringComparer.Ordinal).ToList();
    }

    public LocalSaleFile? Buscar(string buyOrder)
    {
        if (!LocalSaleService.EsBuyOrderValido(buyOrder)) return null;
        lock (_lock) return LocalFiles.LeerJson<LocalSaleFile>(Archivo(buyOrder));
    }

    public void Borrar(Entry entrada)
    {
        lock (_lock)
        {
            try { File.Delete(entrada.Archivo); }
            catch (Exception ex) { _log.LogWarning(ex, "LOCAL_QUEUE no se pudo borrar {Archivo}.", entrada.Archivo); }
        }
    }

    /// <summary>Aparta la venta con su motivo: queda en <c>apartadas</c> y sale de la cola.</summary>
    public void Apartar(Entry entrada, string motivo)
    {
        lock (_lock)
        {
            try
            {
                entrada.Datos.Motivo = motivo;
                LocalFiles.EscribirJson(Path.Combine(_apartadas, Path.GetFileName(entrada.Archivo)), entrada.Datos);
                File.Delete(entrada.Archivo);
                _log.LogWarning("LOCAL_QUEUE venta apartada buyOrder={BO} motivo={Motivo}", entrada.Datos.Venta.BuyOrder, motivo);
            }
            catch (Exception ex) { _log.LogError(ex, "LOCAL_QUEUE no se pudo apartar {Archivo}.", entrada.Archivo); }
        }
    }

    private string Archivo(string buyOrder) => Path.Combine(_dir, buyOrder + ".json");
}
