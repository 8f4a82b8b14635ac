using System;
using System.Collections.Generic;
using System.IO;
using WorkerServiceTotem.Dtos;

namespace WorkerServiceTotem.Local;

/// <summary>
/// Los casos de venta INCIERTA del PinPad y su descarga: el carrito (<c>{buyOrder}.json</c>, se escribe al
/// iniciar un cobro con PinPad — sobrevive un corte) y el veredicto (<c>{buyOrder}.veredicto.json</c>,
/// se escribe si la venta queda incierta). El reconcile al arranque cruza los dos y arma la fila a subir; la
/// cola misma (<see cref="LocalSaleQueue"/>) no sabe que estos archivos existen.
/// </summary>
public static class LocalUncertainStore
{
    private const string SufijoVeredicto = ".veredicto.json";

    /// <summary>
    /// Se dispara al guardar un veredicto.
    /// </summary>
    public static event Action<LocalSaleVerdict>? VeredictoNuevo;

    // ── Archivos: {localWorkDir}\local\inciertos\{buyOrder}.json + {buyOrder}.veredicto.json ──
    private static string Dir(string workDir) => Path.Combine(workDir, "local", "inciertos");
    private static string ArchivoCarrito(string workDir, string buyOrder) => Path.Combine(Dir(workDir), buyOrder + ".json");
    private static string ArchivoVeredicto(string workDir, string buyOrder) => Path.Combine(Dir(workDir), buyOrder + SufijoVeredicto);

    // ──────────────────────── Crear ────────────────────────

    /// <summary>Guarda el veredicto de una venta con PinPad y avisa por <see cref="VeredictoNuevo"/>.
    /// El carrito NO se escribe aquí: lo guarda el llamador con <c>GuardarCarrito</c>.</summary>
    public static void GuardarVeredicto(string workDir, WorkerServiceTotem.Pos.PinPadService.PendingVerdict v)
    {
        // Invalid buy orders are dropped before building a file path from them, so no file is
        // written and no event is raised.
        if (!LocalSaleService.EsBuyOrderValido(v.BuyOrder)) return;
        var verdicto = new LocalSaleVerdict
        {
            BuyOrder = v.BuyOrder,
            Charged = v.Charged,
            Unverifiable = v.Unverifiable,
            Reason = v.Reason,
            Amount = v.Amount,
            OperationNumber = v.OperationNumber,
            AuthCode = v.AuthCode,
            CardLast4 = v.CardLast4,
            Response = v.Response,
            Trigger = v.Trigger,
            VeredictoUtc = DateTime.UtcNow
        };
        // Write errors are swallowed, and the event still fires even if the file was never saved.
        try { LocalFiles.EscribirJson(ArchivoVeredicto(workDir, v.BuyOrder), verdicto); } catch { /* un intento; el reconcile resolverá */ }
        // A subscriber that throws cannot stop the verdict from being saved.
        try { VeredictoNuevo?.Invoke(verdicto); } catch { }
    }

    // ──────────────────────── Crudo (para el reconcile) ────────────────────────

    // Volcado crudo del carrito — para el reconcile de al arranque.
    internal static bool GuardarCarrito(string workDir, LocalSaleUncertain venta)
    {
        // Returns false instead of throwing. The caller decides whether a cart that could not be
        // saved should block the charge.
        try { LocalFiles.EscribirJson(ArchivoCarrito(workDir, venta.BuyOrder), venta); return true; } catch { return false; }
    }

    internal static LocalSaleUncertain? LeerCarrito(string workDir, string buyOrder) => LocalFiles.LeerJson<LocalSaleUncertain>(ArchivoCarrito(workDir, buyOrder));
    internal static LocalSaleVerdict? LeerVeredicto(string workDir, string buyOrder) => LocalFiles.LeerJson<LocalSaleVerdict>(ArchivoVeredicto(workDir, buyOrder));
    internal static bool TieneVeredicto(string workDir, string buyOrder) => File.Exists(ArchivoVeredicto(workDir, buyOrder));

    // Todos los veredictos que quedaron escritos, para el reconcile (al arranque).
    internal static List<LocalSaleVerdict> Veredictos(string workDir)
    {
        var lista = new List<LocalSaleVerdict>();
        try
        {
            if (!Directory.Exists(Dir(workDir))) return lista;
            // A file that cannot be read, or whose buy order is invalid, is skipped. Any directory
            // error returns whatever was collected so far.
            foreach (var f in Directory.GetFiles(Dir(workDir), "*.veredicto.json"))
            {
                var v = LocalFiles.LeerJson<LocalSaleVerdict>(f);
                if (v != null && LocalSaleService.EsBuyOrderValido(v.BuyOrder)) lista.Add(v);
            }
        }
        catch { /* sin carpeta o ilegible — nada */ }
        return lista;
    }

    internal static List<LocalSaleUncertain> Carritos(string workDir)
    {
        var lista = new List<LocalSaleUncertain>();
        try
        {
            if (!Directory.Exists(Dir(workDir))) return lista;
            foreach (var f in Directory.GetFiles(Dir(workDir), "*.json"))
            {
                // The "*.json" pattern also matches verdict files, so they are filtered out here
                // by suffix.
                if (f.EndsWith(SufijoVeredicto, StringComparison.OrdinalIgnoreCase)) continue;
                var v = LocalFiles.LeerJson<LocalSaleUncertain>(f);
                if (v != null && LocalSaleService.EsBuyOrderValido(v.BuyOrder)) lista.Add(v);
            }
        }
        catch { /* ignorar */ }
        return lista;
    }

    internal static void Borrar(string workDir, string buyOrder)
    {
        // The two deletes are independent: failing to delete the cart does not stop the verdict
        // from being deleted.
        try { File.Delete(ArchivoCarrito(workDir, buyOrder)); } catch { }
        try { File.Delete(ArchivoVeredicto(workDir, buyOrder)); } catch { }
    }
}
