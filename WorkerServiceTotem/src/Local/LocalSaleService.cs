using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Dtos;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Pos;
using WorkerServiceTotem.Printer;
using WorkerServiceTotem.Tunnel;

namespace WorkerServiceTotem.Local;

// Lógica del modo Local: cobro en el PinPad → venta a la cola sync →
// tickets y vaucher impresos. Si la venta falla después del cobro, se
// registra igual.
public sealed class LocalSaleService : BackgroundService
{
    // Espera máxima a que la impresión termine ANTES de responder al visor.
    // Si excede, responde ya y la impresión sigue en segundo plano.
    private static readonly TimeSpan EsperaImpresion = TimeSpan.FromSeconds(8);
    // Hasta cuándo un resultado positivo reciente de GetStatusAsync sirve
    // para no repreguntar por la impresora.
    private static readonly TimeSpan ImpresoraOkVigente = TimeSpan.FromSeconds(60);
    // Espera máxima del estado de la impresora antes de cobrar (sin respuesta
    // en este plazo se cobra igual) e intervalo de consulta vigilando el papel.
    private static readonly TimeSpan ChequeoImpresora = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SondeoPapel = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan Recuerdo = TimeSpan.FromMinutes(30);
    // Carrito incierto sin veredicto: pasado este plazo se descarta.
    private static readonly TimeSpan CarritoHuerfano = TimeSpan.FromHours(24);

    // Formato del buyOrder: solo caracteres seguros (entra a rutas de archivo).
    private static readonly Regex BuyOrderFormato = new(
        @"^[0-9A-Za-z-]{8,64}$", RegexOptions.Compiled);

    // Línea iRetCode 99 del POS.
    private static readonly Regex Rc99 = new(
        @"iRetCode:\s*99", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private const string EstadoAprobada = "Transacción Aprobada";
    private const string MedioTransbank = "TransBank";
    private const string TipoDedup = "local-sale";
    private const string MotivoSinPapel = "paper-out";
    // Prefijo del mensaje de error de impresión de tickets.
    private const string TicketsFallidos = "tickets_first_failed: ";
    private const string TextoActualizando =
        "El terminal se está actualizando. Intenta de nuevo en un momento.";
    private const string TextoInterrumpido =
        "Ejecución interrumpida por reinicio del Service. Estado del cobro indeterminado: verificar en POS antes de repetir.";

    private readonly AgentOptions _opt;
    private readonly PinPadService _pinPad;
    private readonly PrinterService _printer;
    private readonly CommandDedupStore _dedup;
    private readonly DeviceActivityTracker _activity;
    private readonly SystemInfo _sys;
    private readonly LocalCopyStore _copia;
    private readonly LocalSaleQueue _cola;
    private readonly LocalSaleSyncService _sync;
    private readonly ILogger<LocalSaleService> _log;

    // buyOrder → cobro en vuelo: varias llamadas del mismo buyOrder
    // comparten un solo cobro.
    private readonly ConcurrentDictionary<string, Lazy<Task<PinPadChileDto>>> _cobros = new(StringComparer.Ordinal);
    // buyOrder → venta en vuelo, con la respuesta al visor.
    private readonly ConcurrentDictionary<string, Lazy<Task<Respuesta>>> _ventas = new(StringComparer.Ordinal);
    // buyOrder → impresión de la venta aprobada. La marca de tiempo es del
    // alta, para podar tras un rato.
    private readonly ConcurrentDictionary<string, (Task<ResultadoImpresion> Tarea, DateTime DesdeUtc)> _impresiones = new(StringComparer.Ordinal);
    // Veredicto de reconciliación ya aplicado por buyOrder.
    private readonly ConcurrentDictionary<string, VeredictoVisor> _veredictos = new(StringComparer.Ordinal);
    // Hito SALE_CLICK por buyOrder.
    private readonly ConcurrentDictionary<string, DateTime> _clics = new(StringComparer.Ordinal);
    // Veredictos de cobros inciertos esperando ser procesados.
    private readonly Channel<LocalSaleVerdict> _porProcesar = Channel.CreateUnbounded<LocalSaleVerdict>(
        new UnboundedChannelOptions { SingleReader = true });

    // Marca (TickCount64) del último estado OK de la impresora.
    private long _impresoraOkTicks;
    // Bloqueo local por papel agotado confirmado por la impresora: el visor
    // no cierra ventas hasta reponer el rollo. Interlocked.
    private int _sinPapel;
    // Avisos de papel agotado recibidos: el vigía descarta una lectura pedida antes del último.
    private int _avisosSinPapel;

    public LocalSaleService(
        IOptions<AgentOptions> opt,
        PinPadService pinPad,
        PrinterService printer,
        CommandDedupStore dedup,
        DeviceActivityTracker activity,
        SystemInfo sys,
        LocalCopyStore copia,
        LocalSaleQueue cola,
        LocalSaleSyncService sync,
        ILogger<LocalSaleService> log)
    {
        _opt = opt.Value;
        _pinPad = pinPad;
        _printer = printer;
        _dedup = dedup;
        _activity = activity;
        _sys = sys;
        _copia = copia;
        _cola = cola;
        _sync = sync;
        _log = log;
        LocalUncertainStore.VeredictoNuevo += v => _porProcesar.Writer.TryWrite(v);
    }

    internal static bool EsBuyOrderValido(string? buyOrder)
        => buyOrder != null && BuyOrderFormato.IsMatch(buyOrder);

    // Hay venta local en vuelo (cobro, venta o impresión sin terminar).
    public bool EnCurso => !_ventas.IsEmpty || !_cobros.IsEmpty
        || _impresiones.Values.Any(i => !i.Tarea.IsCompleted);

    private bool SinPapel => Volatile.Read(ref _sinPapel) == 1;

    // Id determinístico del buyOrder para el dedup (no es un uso criptográfico).
#pragma warning disable CA5351
    private static Guid DedupId(string buyOrder)
    {
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("local-sale:" + buyOrder));
        return new Guid(bytes);
    }
#pragma warning restore CA5351

    // Cobro compartido (dedup). Devuelve el dto y si la llamada es una
    // repetición de un cobro ya hecho o en vuelo (nunca dos cobros).
    public async Task<(PinPadChileDto Dto, bool Repetida)> CobrarAsync(SaleRequest req)
    {
        if (req != null)
        {
            req.SaleCycleTestSkipPinPad = false;
        }
        // Clave de dedup = buyOrder del DataVisor.FacturaNo. Una llamada sin orden identificable no puede deduplicarse.
        var key = (req?.DataVisor?.FacturaNo ?? "").Trim();
        if (req == null || key.Length == 0)
        {
            var dto = await _pinPad.SaleAsync(req ?? new SaleRequest(), CancellationToken.None).ConfigureAwait(false);
            return (SinAutorizacionDePrueba(dto, key), false);
        }
        var id = DedupId(key);
        if (_dedup.TryGet(id, out var previo) && previo != null)
        {
            if (previo.Phase == CommandDedupStore.DedupPhase.Completed)
            {
                _log.LogWarning(
                    "DEDUP local buyOrder={BO}: la venta ya se ejecutó — se devuelve el resultado guardado sin cobrar de nuevo.",
                    key);
                PinPadChileDto? guardado = null;
                try
                {
                    guardado = JsonSerializer.Deserialize<PinPadChileDto>(previo.ResultJson ?? "");
                }
                catch
                {
                }
                return (guardado ?? new PinPadChileDto
                {
                    estado = previo.ErrorMessage ?? "Venta ya procesada.",
                    iret_code = -1
                }, true);
            }
            // A non-Completed dedup record with no charge in flight here means the record outlived
            // the process that started it; charging again could bill the card twice, so the
            // outcome is reported as indeterminate instead.
            if (!_cobros.ContainsKey(key))
            {
                // El servicio se reinició en mitad de este cobro: puede haberse cobrado sin que quede registrado. No se vuelve a cobrar; se responde el estado indeterminado para que se verifique en el POS.
                _log.LogWarning(
                    "DEDUP local buyOrder={BO} estaba en curso al reiniciar el servicio — estado del cobro indeterminado.",
                    key);
                return (new PinPadChileDto
                {
                    estado = TextoInterrumpido,
                    iret_code = 99,
                    pos_fail_stage = "service_restart"
                }, true);
            }
        }
        // Declared first so the lambda's closure and the reference comparison after GetOrAdd both
        // refer to this same instance.
        Lazy<Task<PinPadChileDto>> cobro = null!;
        cobro = new Lazy<Task<PinPadChileDto>>(async () =>
        {
            // The InFlight record is written before the PIN pad is touched, so a restart
            // mid-charge leaves evidence that a charge may have happened. A not-charged verdict
            // left by an earlier try of this buyOrder is dropped, so Veredicto reads this charge.
            _veredictos.TryRemove(key, out _);
            _dedup.Save(id, new CommandDedupStore.StoredResult { Success = false, ResultJson = "", ErrorMessage = "in_flight", StoredUtc = DateTime.UtcNow, Phase = CommandDedupStore.DedupPhase.InFlight, Type = TipoDedup, BuyOrder = key });
            var dto = SinAutorizacionDePrueba(
                await _pinPad.SaleAsync(req, CancellationToken.None).ConfigureAwait(false),
                key);
            var aprobada = EsAprobada(dto);
            _dedup.Save(id, new CommandDedupStore.StoredResult
            {
                Success = aprobada,
                ResultJson = JsonSerializer.Serialize(dto),
                ErrorMessage = aprobada ? "" : (dto.estado ?? ""),
                StoredUtc = DateTime.UtcNow,
                Phase = CommandDedupStore.DedupPhase.Completed,
                Type = TipoDedup,
                BuyOrder = key,
                Delivered = true
            });
            return dto;
        });
        var task = _cobros.GetOrAdd(key, cobro);
        try
        {
            var dto = await task.Value.ConfigureAwait(false);
            // The shared flag comes from reference equality: only the caller whose own Lazy won
            // GetOrAdd sees false, so a concurrent caller for the same buyOrder is reported as a
            // repetition and never triggers a second charge.
            return (dto, !ReferenceEquals(task, cobro));
        }
        finally
        {
            // Deja que la próxima llamada pase por el dedup (Completed).
            _cobros.TryRemove(new KeyValuePair<string, Lazy<Task<PinPadChileDto>>>(key, task));
        }
    }

    public async Task<Respuesta> EjecutarAsync(LocalSaleExecuteRequest body)
    {
        // Llegada de la llamada, antes de tomar la venta en vuelo.
        var llegadaUtc = DateTime.UtcNow;
        var medio = (body?.MedioPago ?? "").Trim();
        var gratis = string.Equals(medio, "GRATIS", StringComparison.OrdinalIgnoreCase);
        var buyOrder = (body?.BuyOrder ?? "").Trim();
        if (body == null || !EsBuyOrderValido(buyOrder) || (body.Amount <= 0 && !gratis))
        {
            return Rechazo(new { success = false, printed = "no_enviado", message = "buy_order_and_amount_required" });
        }
        // Con el papel agotado confirmado el visor no cierra ventas.
        if (SinPapel)
        {
            var (bloqT, bloqS) = TextosSinPapel();
            return Rechazo(new { success = false, printed = "no_enviado", message = "visor_blocked", lockedReason = MotivoSinPapel, data = new { reason = MotivoSinPapel, title = bloqT, subtitle = bloqS } });
        }
        if (!string.Equals(medio, MedioTransbank, StringComparison.OrdinalIgnoreCase))
        {
            return Rechazo(new { success = false, printed = "no_enviado", message = "medio_pago_no_soportado", medioPago = body.MedioPago ?? "" });
        }
        // Si varias llamadas del mismo buyOrder entran juntas, GetOrAdd
        // garantiza UNA sola ejecución.
        var lazy = _ventas.GetOrAdd(buyOrder, _ => new Lazy<Task<Respuesta>>(
            () => VenderAsync(body, buyOrder, llegadaUtc)));
        try
        {
            return await lazy.Value.ConfigureAwait(false);
        }
        finally
        {
            _ventas.TryRemove(new KeyValuePair<string, Lazy<Task<Respuesta>>>(buyOrder, lazy));
        }
    }

    private async Task<Respuesta> VenderAsync(LocalSaleExecuteRequest body, string buyOrder, DateTime llegadaUtc)
    {
        var items = body.Items ?? new List<CartDto>();
        var totalFinal = (long)Math.Round(body.Amount);
        var config = _copia.Config;
        // Price, printer and update checks run only for a buyOrder with no dedup record; a retried
        // buyOrder skips them so it can reach CobrarAsync and get the stored or in-flight result
        // instead of a fresh rejection.
        if (!_dedup.TryGet(DedupId(buyOrder), out _))
        {
            // Sin copia de la configuración no se puede validar: rechazo sin cobrar.
            if (config == null)
            {
                return Rechazo(new { success = false, printed = "no_enviado", message = "catalog_unavailable", data = new { totalExpected = 0L, totalReceived = totalFinal } });
            }
            var (precioCheck, monto) = ValidarPrecio(items, totalFinal, config, buyOrder);
            if (precioCheck != null)
            {
                return precioCheck;
            }
            // ValidarPrecio returns the client amount whenever it allows charging, so totalFinal
            // keeps its value here; the 0 it returns on rejection is never reached.
            totalFinal = monto;
            // Impresora no lista → no se cobra.
            var preflightImp = await ChequearImpresoraAsync(config, buyOrder).ConfigureAwait(false);
            if (preflightImp != null)
            {
                return preflightImp;
            }
            if (_activity.IsUpdateFrozen)
            {
                _log.LogWarning("LOCAL_SALE rechazada sin cobrar buyOrder={BO}: el agente se está actualizando.", buyOrder);
                return Ok(new { success = false, data = Datos(false, "", TextoActualizando, "live", false, false, false) });
            }
        }
        var req = new SaleRequest
        {
            ComPort = config?.Pos?.ComPort,
            BaudRate = config?.Pos?.BaudRate,
            ModoLocal = true,
            DataVisor = new DataVisor
            {
                Total = totalFinal.ToString(CultureInfo.InvariantCulture),
                FacturaNo = buyOrder,
                CartDto = items
            }
        };
        // Clic del visor si se registró antes de la llamada; si no, la llegada.
        var clicUtc = _clics.TryGetValue(buyOrder, out var visto) && visto < llegadaUtc
            ? visto
            : llegadaUtc;
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        (PinPadChileDto Dto, bool Repetida) cobrado;
        using (_activity.BeginPosOperation())
        {
            cobrado = await CobrarAsync(req).ConfigureAwait(false);
        }
        if (cobrado.Repetida)
        {
            // Repetición: se sirve el resultado de la venta, con su estado real de impresión.
            return RespuestaRepetida(buyOrder, cobrado.Dto);
        }
        var dto = cobrado.Dto;
        var resultJson = JsonSerializer.Serialize(dto);
        // Prefers the POS-reported latency; the local stopwatch also covers dedup and lock
        // overhead.
        var posMs = (int)(dto.pos_elapsed_ms ?? reloj.ElapsedMilliseconds);
        if (EsAprobada(dto))
        {
            var aprobadaUtc = DateTime.UtcNow;
            var venta = new LocalSale
            {
                BuyOrder = buyOrder,
                Mac = _sys.Mac,
                DeviceId = _sys.DeviceId,
                FechaUtc = aprobadaUtc,
                Total = totalFinal,
                Items = items,
                Pos = new LocalSalePos { ResultJson = resultJson },
                Pasos = new LocalSalePasos { ClicUtc = clicUtc, AprobadoUtc = aprobadaUtc, PosLatenciaMs = posMs }
            };
            var trama = dto.response;
            var impresion = IniciarImpresion(venta, trama, config, guardarEnDedup: true);
            // Se espera la impresión, pero con tope.
            var primero = await Task.WhenAny(impresion, Task.Delay(EsperaImpresion)).ConfigureAwait(false);
            if (!ReferenceEquals(primero, impresion))
            {
                // printDeferred=true with isPrintValid=true: the ticket outcome is still unknown,
                // and the visor can query it later through EstadoImpresion or Veredicto.
                return Ok(new { success = true, data = Datos(true, resultJson, "", "live", true, true, true) });
            }
            var resultado = await impresion.ConfigureAwait(false);
            return Ok(new { success = true, data = Datos(true, resultJson, resultado.Error, "live", resultado.TicketsOk, true, false) });
        }
        var estado = (dto.estado ?? "").Trim();
        // Only a 99 outcome other than lack of PIN pad access is treated as uncertain; its cart is
        // kept for reconciliation, while every other non-approval is a plain rejection.
        if (EsIncierto(estado))
        {
            GuardarIncierta(buyOrder, totalFinal, items, clicUtc, estado, posMs);
        }
        else
        {
            _log.LogInformation(
                "LOCAL_SALE rechazada buyOrder={BO} monto={M} estado={Estado}",
                buyOrder, totalFinal, estado);
        }
        return Ok(new { success = false, data = Datos(false, resultJson, dto.estado ?? "Transacción rechazada.", "live", false, false, false) });
    }

    // Cada repetición sirve el estado REAL de impresión de la venta.
    private Respuesta RespuestaRepetida(string buyOrder, PinPadChileDto dto)
    {
        var resultJson = JsonSerializer.Serialize(dto);
        // No aprobada: nada que imprimir.
        if (!EsAprobada(dto))
        {
            return Ok(new { success = false, data = Datos(false, resultJson, dto.estado ?? "Transacción rechazada.", "cached", false, false, false) });
        }
        // Impresión todavía en curso: diferida.
        if (_impresiones.TryGetValue(buyOrder, out var impr) && !impr.Tarea.IsCompleted)
        {
            return Ok(new { success = true, data = Datos(true, resultJson, "", "cached", true, true, true) });
        }
        var error = _dedup.TryGet(DedupId(buyOrder), out var d) ? (d?.ErrorMessage ?? "") : "";
        // With no in-flight print, the ticket state comes from the dedup error text: anything
        // starting with TicketsFallidos means tickets were missing, while a voucher-only error
        // still counts as tickets OK.
        return Ok(new { success = true, data = Datos(true, resultJson, error, "cached", !error.StartsWith(TicketsFallidos, StringComparison.Ordinal), true, false) });
    }

    // Validación del monto contra la copia: suma Precio × cantidad de los
    // ítems cobrables. Modo por config.ValidacionPrecio: "off" no valida,
    // "observe" cobra igual con log, cualquier otro rechaza antes de cobrar.
    // Devuelve null como rechazo si se puede cobrar.
    private (Respuesta? Rechazo, long MontoFinal) ValidarPrecio(List<CartDto> items, long cliente, LocalConfig config, string buyOrder)
    {
        var modo = (config.ValidacionPrecio ?? "").Trim().ToLowerInvariant();
        if (modo == "off")
        {
            return (null, cliente);
        }
        var precios = _copia.Precios;
        var catalogoVacio = precios == null || precios.Count == 0;
        long copia = 0;
        var cierto = true;
        var motivo = "";
        foreach (var it in items)
        {
            // Extras 2 and 3 are left out of the expected amount and never mark it uncertain.
            if (it == null || it.extra == 2 || it.extra == 3)
            {
                continue; // ítem nulo o extra 2/3: no entran al monto
            }
            // Un extra distinto de 0/1 no tiene precio conocido: no se puede confirmar el monto.
            if (it.extra != 0 && it.extra != 1)
            {
                cierto = false;
                if (motivo.Length == 0)
                {
                    motivo = "unknown_extra";
                }
                continue;
            }
            // Id numérico + extra → precio del catálogo.
            if (!int.TryParse((it.id ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numId) ||
                precios == null || !precios.TryGetValue((numId, it.extra), out var precio))
            {
                cierto = false;
                // Assigned unconditionally, unlike unknown_extra, so the last unresolved item
                // decides the reason; an empty catalog always reports catalog_unavailable.
                motivo = catalogoVacio ? "catalog_unavailable" : "unresolved_item";
                continue;
            }
            // Negative quantities count as zero; for example two units at 1500 add 3000.
            copia += precio * Math.Max(0, it.quantity);
        }
        // Charging needs every priced item resolved AND an exact match; for example a cart of 2 ×
        // 1500 must arrive as exactly 3000.
        if (cierto && copia == cliente)
        {
            return (null, cliente);
        }
        if (modo == "observe")
        {
            _log.LogInformation(
                "LOCAL_PRICE_CHECK observe buyOrder={BO} cliente={C} copia={S} motivo={M}",
                buyOrder, cliente, copia, motivo);
            return (null, cliente);
        }
        _log.LogWarning(
            "LOCAL_SALE rechazada sin cobrar buyOrder={BO}: el precio no coincide con la copia (cliente={C} copia={S} motivo={M}).",
            buyOrder, cliente, copia, motivo);
        var motivoMsg = motivo == "catalog_unavailable" ? "catalog_unavailable" : "amount_mismatch";
        return (Rechazo(new
        {
            success = false,
            printed = "no_enviado",
            message = motivoMsg,
            data = new { totalExpected = copia, totalReceived = cliente }
        }), 0);
    }

    // Antes de cobrar se chequea que la impresora esté lista. Un estado OK
    // reciente evita la consulta. Sin respuesta a tiempo se cobra igual;
    // impresora no lista → 400 sin cobrar.
    private async Task<Respuesta?> ChequearImpresoraAsync(LocalConfig config, string buyOrder)
    {
        var okTick = Interlocked.Read(ref _impresoraOkTicks);
        // TickCount64 is monotonic, so changes to the wall clock cannot extend or shorten the 60 s
        // validity window; 0 means no OK state is recorded.
        if (okTick != 0 && Environment.TickCount64 - okTick < (long)ImpresoraOkVigente.TotalMilliseconds)
        {
            return null;
        }
        var tarea = _printer.GetStatusAsync(EstadoImpresora(config), CancellationToken.None);
        var primero = await Task.WhenAny(tarea, Task.Delay(ChequeoImpresora)).ConfigureAwait(false);
        // A timeout or a faulted status call both let the sale proceed: an unknown printer state
        // does not block charging, only a confirmed not-ready state does.
        if (!ReferenceEquals(primero, tarea) || !tarea.IsCompletedSuccessfully)
        {
            _log.LogInformation(
                "LOCAL_SALE buyOrder={BO}: la impresora no contestó en 2 s antes de cobrar (inconcluso): se cobra igual.",
                buyOrder);
            return null;
        }
        var printer = tarea.Result;
        if (printer.status)
        {
            MarcarImpresoraOk();
            return null;
        }
        var motivoImp = string.IsNullOrWhiteSpace(printer.sMessage) ? "impresora no responde" : printer.sMessage.Trim();
        // Papel agotado → bloqueo local del visor hasta reponer el rollo.
        var sinPapel = EsSinPapel(motivoImp);
        if (sinPapel)
        {
            EncenderBloqueo(motivoImp);
        }
        _log.LogWarning(
            "LOCAL_SALE rechazada sin cobrar buyOrder={BO}: impresora no lista ({Msg}).",
            buyOrder, motivoImp);
        return Rechazo(new
        {
            success = false,
            printed = "no_enviado",
            message = sinPapel ? "printer_paper_out" : "printer_unavailable"
        });
    }

    // Cobro incierto: se guarda el carrito y se espera el veredicto de la
    // Última Venta del terminal; si ya estaba, se procesa.
    private void GuardarIncierta(string buyOrder, long monto, List<CartDto> items, DateTime clicUtc, string estado, int posMs)
    {
        var workDir = _opt.ResolvedWorkDir;
        var guardado = LocalUncertainStore.GuardarCarrito(workDir, new LocalSaleUncertain
        {
            BuyOrder = buyOrder,
            Mac = _sys.Mac,
            DeviceId = _sys.DeviceId,
            Total = monto,
            Items = items,
            ClicUtc = clicUtc,
            InciertoUtc = DateTime.UtcNow,
            InciertoError = estado,
            PosLatenciaMs = posMs
        });
        _log.LogWarning(
            "LOCAL_SALE_INCIERTA buyOrder={BO} monto={M} carrito={Carrito} — se espera el veredicto de la Última Venta del terminal; no se informa al Centre.",
            buyOrder, monto, guardado ? "guardado" : "NO GUARDADO");
        // The verdict may already be on disk before the cart is saved; without this read it would
        // wait for the next restart to be processed.
        var veredicto = LocalUncertainStore.LeerVeredicto(workDir, buyOrder);
        if (veredicto != null)
        {
            _porProcesar.Writer.TryWrite(veredicto);
        }
    }

    // Encola la venta y arranca su impresión en segundo plano.
    private Task<ResultadoImpresion> IniciarImpresion(LocalSale venta, string trama, LocalConfig? config, bool guardarEnDedup)
    {
        venta.Impresion.TicketsTotal = TicketsTotal(venta.Items, config);
        var archivo = new LocalSaleFile { Venta = venta, Imprimiendo = true };
        // The sale is queued before printing starts, so a charged sale is recorded even if
        // printing hangs or the process stops.
        if (!_cola.Guardar(archivo))
        {
            // Falla transitoria de disco: un reintento inmediato.
            Thread.Sleep(500);
            if (!_cola.Guardar(archivo))
            {
                _log.LogError(
                    "LOCAL_SALE_QUEUE_WRITE_FAIL buyOrder={BO} total={Total} — la venta se cobró y se imprime, pero no quedó en la cola: no subirá al Centre (registrarla a mano).",
                    venta.BuyOrder, venta.Total);
            }
        }
        _log.LogInformation("LOCAL_SALE_QUEUED buyOrder={BO} total={Total} via={Via} tickets={N}", venta.BuyOrder, venta.Total, venta.Pos.UltimaVenta != null ? "ultima_venta" : "0210", venta.Impresion.TicketsTotal);
        // The print marker is taken synchronously, before Task.Run, so activity tracking sees the
        // print as soon as this method returns.
        var marca = _activity.BeginPrint();
        var tarea = Task.Run(async () =>
        {
            using (marca)
            {
                return await ImprimirAsync(archivo, trama, config, guardarEnDedup).ConfigureAwait(false);
            }
        });
        // Overwrites any previous entry for the same buyOrder, so status queries follow the latest
        // print.
        _impresiones[venta.BuyOrder] = (tarea, DateTime.UtcNow);
        Podar();
        return tarea;
    }

    // Tickets primero, después el vaucher. Cada ticket impreso se guarda en la cola.
    private async Task<ResultadoImpresion> ImprimirAsync(LocalSaleFile archivo, string trama, LocalConfig? config, bool guardarEnDedup)
    {
        var venta = archivo.Venta;
        var imp = venta.Impresion;
        var general = EsTicketGeneral(config);
        var pie = config?.MarcaPie ?? "";
        try
        {
            if (imp.TicketsTotal > 0)
            {
                var reloj = System.Diagnostics.Stopwatch.StartNew();
                if (general)
                {
                    // Un solo documento con todos los ítems.
                    var p = await ImprimirTextoAsync(
                        LocalTicketText.BuildTicketsFirstText(venta.Items, config?.Moneda, pie), config).ConfigureAwait(false);
                    if (p.Bret) imp.TicketsImpresos = 1; else imp.TicketsError = MensajeDe(p);
                }
                else
                {
                    // Una etiqueta de canje por unidad de cada ítem imprimible.
                    foreach (var it in Imprimibles(venta.Items))
                    {
                        // A quantity of 0 or less still prints one label, matching the count in
                        // TicketsTotal.
                        for (var i = 0; i < Math.Max(1, it.quantity); i++)
                        {
                            var p = await ImprimirTextoAsync(
                                LocalTicketText.BuildTicketCanjeUnitText(it.name, it.summary, pie), config).ConfigureAwait(false);
                            if (!p.Bret) { imp.TicketsError = MensajeDe(p); break; }
                            imp.TicketsImpresos++;
                            // Saved after every unit so a restart knows exactly how many tickets
                            // came out and nothing is reprinted.
                            _cola.Guardar(archivo);
                        }
                        if (imp.TicketsError != null) break;
                    }
                }
                venta.Pasos.TicketsUtc = DateTime.UtcNow;
                venta.Pasos.TicketsLatenciaMs = (int)reloj.ElapsedMilliseconds;
            }
            // The voucher is printed only when every ticket printed; after a ticket failure the
            // voucher is skipped and not marked as attempted.
            if (imp.TicketsImpresos >= imp.TicketsTotal && LocalTicketText.HasVoucherBody(trama))
            {
                imp.VoucherIntentado = true;
                // Persisting VoucherIntentado before printing lets recovery at startup tell an
                // attempted voucher from one never sent.
                _cola.Guardar(archivo); // intentado ≠ impreso
                var reloj = System.Diagnostics.Stopwatch.StartNew();
                var v = await ImprimirTextoAsync(
                    LocalTicketText.BuildVoucherText(trama), config).ConfigureAwait(false);
                imp.VoucherImpreso = v.Bret;
                if (!v.Bret) imp.VoucherError = MensajeDe(v);
                venta.Pasos.VoucherUtc = DateTime.UtcNow;
                venta.Pasos.VoucherLatenciaMs = (int)reloj.ElapsedMilliseconds;
            }
        }
        catch (Exception ex)
        {
            // Un fallo de impresión no invalida el cobro, pero se registra con su motivo.
            if (imp.TicketsImpresos < imp.TicketsTotal)
            {
                imp.TicketsError ??= ex.Message;
            }
            else if (imp.VoucherIntentado && !imp.VoucherImpreso)
            {
                imp.VoucherError ??= ex.Message;
            }
            _log.LogWarning(ex, "LOCAL_SALE_PRINT excepción buyOrder={BO}", venta.BuyOrder);
        }
        // Cleared only after every stage has finished or failed, so Imprimiendo=true on disk means
        // printing was interrupted.
        archivo.Imprimiendo = false;
        _cola.Guardar(archivo);
        var err = ErrorDeImpresion(imp, general);
        if (guardarEnDedup)
        {
            GuardarErrorEnDedup(venta.BuyOrder, err);
        }
        _sync.Despertar();
        var ticketsOk = imp.TicketsImpresos >= imp.TicketsTotal;
        if (err.Length == 0)
        {
            _log.LogInformation(
                "LOCAL_SALE_PRINTED buyOrder={BO} tickets={X}/{N} voucher={V}",
                venta.BuyOrder, imp.TicketsImpresos, imp.TicketsTotal, imp.VoucherImpreso);
        }
        else
        {
            _log.LogWarning(
                "LOCAL_SALE_PRINT_FAIL buyOrder={BO} tickets={X}/{N} — {Error}",
                venta.BuyOrder, imp.TicketsImpresos, imp.TicketsTotal, err);
        }
        return new ResultadoImpresion(ticketsOk, err);
    }

    // Imprime un texto; si la impresora informa falta de papel se enciende
    // el bloqueo, y una impresión correcta marca la impresora como OK.
    private async Task<PrinterResult> ImprimirTextoAsync(string texto, LocalConfig? config)
    {
        var puerto = config?.Impresora;
        var request = new PrintRequest
        {
            PrintText = texto,
            ComPort = puerto?.ComPort,
            BaudRate = puerto?.BaudRate,
            Mode = puerto?.Mode,
            UsbPrinterName = puerto?.UsbPrinterName
        };
        var r = await _printer.PrintAsync(request, CancellationToken.None).ConfigureAwait(false);
        // PaperOutAfterPrint locks even after a successful print; a failure locks only if its
        // message confirms paper out.
        if (r.PaperOutAfterPrint || (!r.Bret && EsSinPapel(r.Message)))
        {
            EncenderBloqueo(r.Message ?? "papel agotado");
        }
        else if (r.Bret)
        {
            MarcarImpresoraOk();
        }
        return r;
    }

    // Mensaje del error de impresión: tickets faltantes o vaucher fallido.
    private static string ErrorDeImpresion(LocalSaleImpresion imp, bool general) =>
        imp.TicketsImpresos < imp.TicketsTotal
            ? TicketsFallidos + "printer.tickets_first: " + (general
                ? imp.TicketsError
                : imp.TicketsImpresos.ToString(CultureInfo.InvariantCulture) + "/" + imp.TicketsTotal.ToString(CultureInfo.InvariantCulture) + " imprimieron - err: " + imp.TicketsError)
            : imp.VoucherIntentado && !imp.VoucherImpreso ? "voucher: " + imp.VoucherError : "";

    // Anota el error de impresión en el resultado de dedup de una venta aprobada.
    private void GuardarErrorEnDedup(string buyOrder, string error)
    {
        var id = DedupId(buyOrder);
        // Only a completed, successful charge gets the print error; a failed or in-flight record
        // is left unchanged.
        if (_dedup.TryGet(id, out var previo) && previo is { Phase: CommandDedupStore.DedupPhase.Completed, Success: true })
        {
            previo.ErrorMessage = error;
            _dedup.Save(id, previo);
        }
    }

    // Tipo de voucher "2": un solo ticket general con todos los ítems.
    private static bool EsTicketGeneral(LocalConfig? config)
    {
        return string.Equals((config?.TipoVoucher ?? "").Trim(), "2", StringComparison.Ordinal);
    }

    private static List<CartDto> Imprimibles(List<CartDto> items)
    {
        return items.Where(it => it != null && !LocalTicketText.IsExtraNonPrintable(it)).ToList();
    }

    private static int TicketsTotal(List<CartDto> items, LocalConfig? config)
    {
        var imprimibles = Imprimibles(items);
        // A cart with nothing printable needs 0 tickets, even in general-ticket mode.
        if (imprimibles.Count == 0) return 0;
        return EsTicketGeneral(config)
            ? 1
            : imprimibles.Sum(it => Math.Max(1, it.quantity));
    }

    private static string MensajeDe(PrinterResult r) =>
        string.IsNullOrWhiteSpace(r.Message) ? "Error de impresión." : r.Message.Trim();

    // Trama del POS de una venta archivada: la de la Última Venta, o la del resultado del cobro.
    private static string? TramaDe(LocalSale venta)
    {
        if (venta.Pos.UltimaVenta != null)
        {
            return venta.Pos.UltimaVenta.Response;
        }
        try
        {
            return JsonSerializer.Deserialize<PinPadChileDto>(venta.Pos.ResultJson ?? "")?.response;
        }
        catch
        {
            return null;
        }
    }

    // Veredicto de un cobro para el visor; v es el número de consulta.
    // Mientras no hay desenlace se responde inconcluyente.
    public Respuesta Veredicto(string buyOrder, int v)
    {
        Respuesta Cobro(bool settled, bool ticketsOk) => Ok(new
        {
            success = true,
            inconcluyente = false,
            charged = true,
            settled,
            approved = true,
            imprinted = settled && ticketsOk,
            noVerificable = false,
            razon = ""
        });
        var id = (buyOrder ?? "").Trim();
        if (id.Length == 0)
        {
            return Rechazo(new { success = false, printed = "no_enviado", message = "buyorder_required" });
        }
        // An invalid buyOrder, one still pending reconciliation on the PIN pad, or one whose
        // verdict is stored but not yet processed all answer inconclusive rather than guessing.
        if (!EsBuyOrderValido(id) || _pinPad.HasPendingUncertainFor(id) || LocalUncertainStore.TieneVeredicto(_opt.ResolvedWorkDir, id))
        {
            return Ok(new { success = true, inconcluyente = true });
        }
        var tarea = _impresiones.TryGetValue(id, out var impr) ? impr.Tarea : null;
        if (!_veredictos.TryGetValue(id, out var c))
        {
            var encola = _cola.Buscar(id);
            if (encola != null)
            {
                // The queue is checked before dedup because it also holds sales recorded from a
                // reconciliation verdict, which never write to dedup.
                return Cobro(!encola.Imprimiendo, encola.Venta.Impresion.TicketsImpresos >= encola.Venta.Impresion.TicketsTotal);
            }
            if (_dedup.TryGet(DedupId(id), out var d) && d != null && d.Success && d.Phase == CommandDedupStore.DedupPhase.Completed)
            {
                return Cobro(tarea == null || tarea.IsCompleted, !(d.ErrorMessage ?? "").StartsWith(TicketsFallidos, StringComparison.Ordinal));
            }
            // Requiring v >= 2 keeps the first query from declaring a restart-cut charge
            // unverifiable before the rest of the state has settled.
            if (d != null && d.Phase == CommandDedupStore.DedupPhase.InFlight && !_cobros.ContainsKey(id) && v >= 2)
            {
                // Cobro en curso que nadie sigue en este proceso: quedó
                // cortado por un reinicio y no se puede verificar.
                _log.LogWarning(
                    "LOCAL_SALE_INCIERTA buyOrder={BO} cobro en curso a las {Utc:HH:mm:ss} UTC cortado por un reinicio del agente: NO VERIFICABLE (verificar en el POS con el cliente).",
                    id, d.StoredUtc);
                return Ok(new
                {
                    success = true,
                    inconcluyente = false,
                    charged = false,
                    settled = true,
                    approved = false,
                    imprinted = false,
                    noVerificable = true,
                    razon = "servicio_reiniciado"
                });
            }
            return Ok(new { success = true, inconcluyente = true });
        }
        if (c.Charged)
        {
            // Reported as settled only once this process's print task has succeeded; after pruning
            // or a restart it remains not settled.
            return Cobro(tarea != null && tarea.IsCompletedSuccessfully, tarea != null && tarea.IsCompletedSuccessfully && tarea.Result.TicketsOk);
        }
        // The first query for an unverifiable verdict still answers inconclusive, just like the
        // restart-cut case above.
        if (c.Unverifiable && v < 2)
        {
            return Ok(new { success = true, inconcluyente = true });
        }
        return Ok(new
        {
            success = true,
            inconcluyente = false,
            charged = false,
            settled = true,
            approved = false,
            imprinted = false,
            noVerificable = c.Unverifiable,
            razon = c.Reason
        });
    }

    public Respuesta EstadoImpresion(string buyOrder)
    {
        var id = (buyOrder ?? "").Trim();
        if (id.Length == 0)
        {
            return Rechazo(new { success = false, printed = "no_enviado", message = "buyorder_required" });
        }
        if (_impresiones.TryGetValue(id, out var impr) && impr.Tarea.IsCompletedSuccessfully)
        {
            return Ok(new
            {
                success = true,
                deferred = false,
                ticketOk = impr.Tarea.Result.TicketsOk
            });
        }
        // Venta que no se imprimió en este proceso: se busca en la cola.
        if (!_impresiones.ContainsKey(id))
        {
            var encola = _cola.Buscar(id);
            if (encola is { Imprimiendo: false })
            {
                return Ok(new
                {
                    success = true,
                    deferred = false,
                    ticketOk = encola.Venta.Impresion.TicketsImpresos >= encola.Venta.Impresion.TicketsTotal
                });
            }
        }
        // En curso o sin rastro en este proceso.
        return Ok(new { success = true, inconcluyente = true });
    }

    public void RegistrarEvento(string eventType, string buyOrder)
    {
        var id = (buyOrder ?? "").Trim();
        if (id.Length == 0 || !string.Equals((eventType ?? "").Trim(), "SALE_CLICK", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // TryAdd keeps the first click, so repeated clicks do not move the start of the sale
        // later.
        _clics.TryAdd(id, DateTime.UtcNow);
        Podar();
    }

    // Consulta del visor: bloqueo local por papel agotado.
    public object Bloqueo()
    {
        if (!SinPapel)
        {
            return new { success = true, data = new { reason = "", title = "", subtitle = "" } };
        }
        var (titulo, sinPapelSubtitle) = TextosSinPapel();
        return new { success = true, data = new { reason = MotivoSinPapel, title = titulo, subtitle = sinPapelSubtitle } };
    }

    // Textos del bloqueo por papel agotado desde la copia; vacíos si no vienen.
    private (string Titulo, string Subtitle) TextosSinPapel()
    {
        var bloqueo = _copia.Config?.BloqueoSinPapel;
        return (bloqueo?.Title ?? "", bloqueo?.Subtitle ?? "");
    }

    private void EncenderBloqueo(string motivo)
    {
        // Clears the OK mark first so the pre-charge check queries the printer again instead of
        // trusting a stale OK.
        Interlocked.Exchange(ref _impresoraOkTicks, 0);
        Interlocked.Increment(ref _avisosSinPapel);
        // Exchange makes only the first caller start the watcher, so concurrent paper-out reports
        // never start a second one.
        if (Interlocked.Exchange(ref _sinPapel, 1) == 1)
        {
            return; // ya había bloqueo activo; el vigía ya está corriendo
        }
        _log.LogWarning(
            "LOCAL_PAPER_OUT la impresora confirmó falta de papel ({Motivo}): el visor local queda bloqueado hasta reponer el rollo.",
            motivo);
        _ = Task.Run(VigilarPapelAsync);
    }

    // Vigía del rollo: consulta la impresora cada SondeoPapel y levanta el
    // bloqueo cuando vuelve a haber papel.
    private async Task VigilarPapelAsync()
    {
        while (SinPapel)
        {
            await Task.Delay(SondeoPapel).ConfigureAwait(false);
            var avisos = Volatile.Read(ref _avisosSinPapel);
            try
            {
                var printer = await _printer
                    .GetStatusAsync(EstadoImpresora(_copia.Config), CancellationToken.None)
                    .ConfigureAwait(false);
                // Only paper presence lifts the lock; printer.status alone is not enough, so a
                // failing printer with paper still unlocks it but is not marked OK. A paper-out
                // report that came in during the query wins over its reading.
                if (!printer.iPaperOK || avisos != Volatile.Read(ref _avisosSinPapel))
                {
                    continue;
                }
                Interlocked.Exchange(ref _sinPapel, 0);
                if (printer.status)
                {
                    MarcarImpresoraOk();
                }
                _log.LogInformation("LOCAL_PAPER_OK la impresora volvió a tener papel: se levanta el bloqueo del visor local.");
            }
            catch (Exception ex)
            {
                _log.LogInformation(ex, "LOCAL_PAPER consulta de la impresora fallida; se reintenta.");
            }
        }
    }

    private void MarcarImpresoraOk() => Interlocked.Exchange(ref _impresoraOkTicks, Environment.TickCount64);

    private static PrinterStatusRequest EstadoImpresora(LocalConfig? config)
    {
        var puerto = config?.Impresora;
        return new PrinterStatusRequest
        {
            ComPort = puerto?.ComPort,
            BaudRate = puerto?.BaudRate,
            Mode = puerto?.Mode,
            UsbPrinterName = puerto?.UsbPrinterName
        };
    }

    // "sin papel" confirmado, sin la variante de tapa abierta ni la ambigua "o sin papel".
    private static bool EsSinPapel(string? mensaje)
    {
        var m = mensaje ?? "";
        // For example "Tapa abierta o sin papel" does not lock, while "Impresora sin papel" does.
        return m.IndexOf("sin papel", StringComparison.OrdinalIgnoreCase) >= 0
            && m.IndexOf("tapa abierta", StringComparison.OrdinalIgnoreCase) < 0
            && m.IndexOf("o sin papel", StringComparison.OrdinalIgnoreCase) < 0;
    }

    // Recuperación al arrancar y luego procesamiento de los veredictos.
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yields so host startup does not block on the synchronous disk recovery below.
        await Task.Yield();
        try
        {
            RecuperarAlArrancar();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "LOCAL_SALE recuperación al arrancar incompleta.");
        }
        try
        {
            await foreach (var v in _porProcesar.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    ProcesarVeredicto(v);
                }
                catch (Exception ex)
                {
                    // A failed verdict is not requeued in this process; it stays on disk and
                    // RecuperarAlArrancar requeues it on the next start.
                    _log.LogWarning(ex,
                        "LOCAL_SALE_VERDICT_FAIL buyOrder={BO} — queda guardado y se reintenta al reiniciar el servicio.",
                        v.BuyOrder);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // Al arrancar: cierra las impresiones interrumpidas, reencola los
    // veredictos pendientes y descarta los carritos huérfanos.
    private void RecuperarAlArrancar()
    {
        var workDir = _opt.ResolvedWorkDir;
        var generalInit = EsTicketGeneral(_copia.Config);
        foreach (var entrada in _cola.Listar())
        {
            if (!entrada.Datos.Imprimiendo)
            {
                continue;
            }
            var venta = entrada.Datos.Venta;
            var imp = venta.Impresion;
            if (imp.TicketsImpresos < imp.TicketsTotal)
            {
                imp.TicketsError ??= "interrumpido";
            }
            else if (!imp.VoucherImpreso
                     && (imp.VoucherIntentado || LocalTicketText.HasVoucherBody(TramaDe(venta))))
            {
                imp.VoucherIntentado = true;
                imp.VoucherError ??= "interrumpido";
            }
            entrada.Datos.Imprimiendo = false;
            _cola.Guardar(entrada.Datos);
            // Solo las ventas cobradas en línea guardan su resultado en el dedup.
            if (venta.Pos.UltimaVenta == null)
            {
                GuardarErrorEnDedup(venta.BuyOrder, ErrorDeImpresion(imp, generalInit));
            }
            _log.LogWarning(
                "LOCAL_SALE_PRINT_INTERRUMPIDA buyOrder={BO} tickets={X}/{N} — el servicio se detuvo a mitad de la impresión: la venta se sube con lo que salió (no se reimprime).",
                venta.BuyOrder, imp.TicketsImpresos, imp.TicketsTotal);
        }
        foreach (var v in LocalUncertainStore.Veredictos(workDir))
        {
            _porProcesar.Writer.TryWrite(v);
        }
        foreach (var un in LocalUncertainStore.Carritos(workDir))
        {
            // A cart is kept while it is younger than CarritoHuerfano (24 h), while the PIN pad
            // still has a pending reconciliation for it, or while a verdict for it is waiting on
            // disk.
            if (DateTime.UtcNow - un.InciertoUtc < CarritoHuerfano
                || _pinPad.HasPendingUncertainFor(un.BuyOrder)
                || LocalUncertainStore.TieneVeredicto(workDir, un.BuyOrder))
            {
                continue;
            }
            LocalUncertainStore.Borrar(workDir, un.BuyOrder);
            _log.LogWarning(
                "LOCAL_SALE_INCIERTA sin veredicto buyOrder={BO} monto={M} del {Utc:yyyy-MM-dd HH:mm} UTC — se descarta su carrito (revisar con el cliente).",
                un.BuyOrder, un.Total, un.InciertoUtc);
        }
        _sync.Despertar();
    }

    // Veredicto de la reconciliación de un cobro incierto. No cobró: se
    // libera el buyOrder (salvo no verificable). Cobró: la venta se registra
    // desde el carrito guardado y se imprimen sus comprobantes.
    private void ProcesarVeredicto(LocalSaleVerdict v)
    {
        var workDir = _opt.ResolvedWorkDir;
        var buyOrder = v.BuyOrder;
        if (!v.Charged)
        {
            _veredictos[buyOrder] = new VeredictoVisor(false, v.Unverifiable, v.Reason ?? "", DateTime.UtcNow);
            if (!v.Unverifiable)
            {
                // Deleting the dedup record lets the same buyOrder be charged again, because the
                // card was confirmed not charged; an unverifiable outcome keeps it blocked.
                _dedup.Delete(DedupId(buyOrder));
            }
            _log.LogWarning(
                "LOCAL_SALE_VERDICT buyOrder={BO} {Desenlace} motivo={Motivo}",
                buyOrder, v.Unverifiable ? "NO VERIFICABLE (no se sube; verificar con el cliente)" : "no cobró", v.Reason ?? "-");
            LocalUncertainStore.Borrar(workDir, buyOrder);
            Podar();
            return;
        }
        // Ya hay venta en cola: no se duplica.
        if (_cola.Buscar(buyOrder) != null)
        {
            LocalUncertainStore.Borrar(workDir, buyOrder);
            return;
        }
        var carrito = LocalUncertainStore.LeerCarrito(workDir, buyOrder);
        if (carrito == null)
        {
            _log.LogWarning(
                "LOCAL_SALE_VERDICT buyOrder={BO} cobró (monto={M} auth={Auth} op={Op}) pero no está el carrito de esa venta: no se puede registrar (revisar con el cliente).",
                buyOrder, v.Amount, v.AuthCode ?? "-", v.OperationNumber);
            LocalUncertainStore.Borrar(workDir, buyOrder);
            return;
        }
        // The verdict is recorded for the visor before printing starts, so Veredicto reports it as
        // charged from this point on.
        _veredictos[buyOrder] = new VeredictoVisor(true, false, "", DateTime.UtcNow);
        _log.LogWarning(
            "LOCAL_SALE_VERDICT buyOrder={BO} cobró (Última Venta monto={M} auth={Auth} op={Op}): se registra y se imprimen sus comprobantes.",
            buyOrder, v.Amount, v.AuthCode ?? "-", v.OperationNumber);
        var venta = new LocalSale
        {
            BuyOrder = buyOrder,
            Mac = carrito.Mac,
            DeviceId = carrito.DeviceId,
            FechaUtc = carrito.InciertoUtc,
            Total = carrito.Total,
            Items = carrito.Items,
            Pos = new LocalSalePos
            {
                UltimaVenta = new LocalSaleUltimaVenta
                {
                    Response = v.Response,
                    AuthCode = v.AuthCode,
                    CardLast4 = v.CardLast4,
                    Amount = v.Amount,
                    OperationNumber = v.OperationNumber > 0 ? v.OperationNumber : null
                }
            },
            Pasos = new LocalSalePasos
            {
                ClicUtc = carrito.ClicUtc,
                PosLatenciaMs = carrito.PosLatenciaMs,
                InciertoUtc = carrito.InciertoUtc,
                InciertoError = carrito.InciertoError,
                VeredictoUtc = v.VeredictoUtc
            }
        };
        // guardarEnDedup is false because this path never created a successful Completed dedup
        // record.
        IniciarImpresion(venta, v.Response, _copia.Config, guardarEnDedup: false);
        LocalUncertainStore.Borrar(workDir, buyOrder);
    }

    // Poda clics, veredictos e impresiones terminadas más viejos que Recuerdo.
    private void Podar()
    {
        var limite = DateTime.UtcNow - Recuerdo;
        foreach (var c in _clics)
        {
            if (c.Value < limite)
            {
                _clics.TryRemove(c.Key, out _);
            }
        }
        foreach (var v in _veredictos)
        {
            if (v.Value.Utc < limite)
            {
                _veredictos.TryRemove(v.Key, out _);
            }
        }
        foreach (var i in _impresiones)
        {
            // Only finished prints are pruned; a print running longer than Recuerdo stays so
            // EnCurso and status queries still see it.
            if (i.Value.DesdeUtc < limite && i.Value.Tarea.IsCompleted)
            {
                _impresiones.TryRemove(i.Key, out _);
            }
        }
    }

    public sealed record Respuesta(int Status, object Cuerpo);
    private sealed record ResultadoImpresion(bool TicketsOk, string Error);
    private sealed record VeredictoVisor(bool Charged, bool Unverifiable, string Reason, DateTime Utc);

    private static bool EsAprobada(PinPadChileDto dto) =>
        string.Equals((dto.estado ?? "").Trim(), EstadoAprobada, StringComparison.OrdinalIgnoreCase);

    // Una aprobación con autorización de prueba ('TEST-…') no se acepta como cobro.
    private PinPadChileDto SinAutorizacionDePrueba(PinPadChileDto dto, string buyOrder)
    {
        // Only approvals are checked; an approval whose authorization starts with TEST- becomes a
        // plain rejection with iret_code -1 and is stored as such in dedup.
        if (!EsAprobada(dto) || !(dto.codigo_autorizacion ?? "").TrimStart().StartsWith("TEST-", StringComparison.OrdinalIgnoreCase))
        {
            return dto;
        }
        _log.LogError(
            "LOCAL_SALE buyOrder={BO}: resultado con autorización de prueba fuera del túnel — no se acepta como cobro.",
            buyOrder);
        return new PinPadChileDto
        {
            estado = "Transacción rechazada.",
            iret_code = -1
        };
    }

    // Código 99 del POS, salvo la falta de acceso al PinPad.
    private static bool EsIncierto(string estado) =>
        Rc99.IsMatch(estado) && estado.IndexOf("Sin Acceso al Pinpad", StringComparison.OrdinalIgnoreCase) < 0;

    private static Respuesta Ok(object cuerpo) => new Respuesta(200, cuerpo);

    private static Respuesta Rechazo(object cuerpo) => new Respuesta(400, cuerpo);

    // Datos de la respuesta de una venta, con los textos del desenlace.
    private static object Datos(bool success, string resultJson, string errorMessage, string source, bool isPrintValid, bool printDispatched, bool printDeferred)
    {
        var (titulo, subtitulo) = LocalSaleDesenlace.De(success, errorMessage, string.Equals(source, "cached", StringComparison.Ordinal));
        return new
        {
            executionId = Guid.NewGuid(),
            success,
            resultJson,
            errorMessage,
            source,
            originalExecutionId = (Guid?)null,
            isPrintValid,
            printDispatched,
            printDeferred,
            title = titulo,
            subtitle = subtitulo
        };
    }
}
