using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Drivers;
using WorkerServiceTotem.Dtos;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Local;

namespace WorkerServiceTotem.Pos;

/// <summary>
/// Venta, anulación y prueba con el PinPad (driver <see cref="IM30"/>). Una operación a la vez en
/// el puerto. Una venta cuyo desenlace no se conoce (se cortó tras aceptar la orden) queda
/// PENDIENTE en disco hasta que la consulta de Última Venta (0250/0260) la resuelve; el veredicto
/// de una venta local se escribe con <see cref="LocalUncertainStore.GuardarVeredicto"/>.
/// </summary>
public sealed class PinPadService : IDisposable
{
    private const int DefaultBaudRate = 115200;
    internal const string EstadoAprobada = "Transacción Aprobada";
    internal const string EstadoAnulacionAprobada = "Anulación aprobada";
    private static readonly TimeSpan IntervaloVerificacion = TimeSpan.FromSeconds(15);

    // Etapas del driver en que la orden nunca fue aceptada por el terminal: no hubo cobro.
    private static readonly HashSet<string> EtapasSinCobro = new(StringComparer.Ordinal)
    {
        "write_frame_exception", "wait_ack_timeout_or_no_ack", "wait_ack_nak", "read_ack_exception"
    };

    private readonly AgentOptions _opt;
    private readonly DeviceActivityTracker _activity;
    private readonly ILogger<PinPadService> _log;
    private readonly SemaphoreSlim _puerto = new(1, 1);
    private readonly IM30 _im30 = new();
    private readonly string _archivoPendiente;
    private readonly Timer _verificador;
    private PendingSale? _pendiente;

    public PinPadService(IOptions<AgentOptions> opt, DeviceActivityTracker activity, ILogger<PinPadService> log)
    {
        _opt = opt.Value;
        _activity = activity;
        _log = log;
        _im30.OnLog = (paso, msg) => _log.LogDebug("IM30 [{Paso}] {Msg}", paso, msg);
        _im30.OnWarn = (paso, msg) => _log.LogWarning("IM30 [{Paso}] {Msg}", paso, msg);
        _archivoPendiente = Path.Combine(_opt.ResolvedWorkDir, "pos", "venta-pendiente.json");
        _pendiente = LocalFiles.LeerJson<PendingSale>(_archivoPendiente);
        if (_pendiente != null)
            _log.LogWarning("POS: venta pendiente de verificar al arrancar buyOrder={BO}.", _pendiente.BuyOrder);
        _verificador = new Timer(_ => _ = VerificarPendienteAsync(), null, TimeSpan.FromSeconds(3), IntervaloVerificacion);
    }

    /// <summary>Hay una venta incierta esperando la consulta de Última Venta.</summary>
    public bool HasPendingUncertain => Volatile.Read(ref _pendiente) != null;

    public bool HasPendingUncertainFor(string buyOrder)
        => Volatile.Read(ref _pendiente) is { } p && string.Equals(p.BuyOrder, (buyOrder ?? "").Trim(), StringComparison.Ordinal);

    public async Task<PinPadChileDto> SaleAsync(SaleRequest req, CancellationToken ct)
    {
        // Solo el túnel puede pedir la venta de prueba (SaleCycleTestSkipPinPad no viaja en el JSON).
        if (req.SaleCycleTestSkipPinPad)
            return SaleCycleTestTransbankPinPadBuilder.TryBuildApproved(req.DataVisor) ?? ErrorMonto();

        var buyOrder = (req.DataVisor?.FacturaNo ?? "").Trim();
        if (buyOrder.Length == 0)
            return new PinPadChileDto { estado = "Falta la orden de compra (FacturaNo).", iret_code = -1 };
        var monto = Monto(req.DataVisor?.Total);
        if (monto <= 0) return ErrorMonto();

        var (com, baud) = Puerto(req.ComPort, req.BaudRate);
        await _puerto.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var _ = _activity.BeginPosOperation();
            // Con una venta anterior sin verificar no se cobra otra: primero la Última Venta.
            if (_pendiente != null && !await Task.Run(VerificarPendienteBloqueado).ConfigureAwait(false))
                return new PinPadChileDto
                {
                    estado = $"Verificando pago anterior (orden {_pendiente.BuyOrder}). Intenta de nuevo en un momento.",
                    iret_code = -1, transaccion = buyOrder, com_port = com, baud_rate = baud
                };

            if (Abrir(com, baud) is { } sinAcceso)
            {
                sinAcceso.transaccion = buyOrder;
                return sinAcceso;
            }

            int ticket = Ticket(buyOrder);
            string data = ""; int rc = 99;
            var sw = Stopwatch.StartNew();
            bool ok = await Task.Run(() => _im30.SendSale(monto, "", ticket, 0, "", "", "", ref data, ref rc)).ConfigureAwait(false);
            var dto = ok ? Mapear0210(data, rc) : new PinPadChileDto();
            dto.transaccion = buyOrder;
            dto.productos = req.DataVisor?.CartDto;
            dto.pos_elapsed_ms = sw.ElapsedMilliseconds;
            dto.com_port = com;
            dto.baud_rate = baud;
            dto.pos_last_step = _im30.LastIntermediateCode;
            if (ok)
            {
                dto.estado = rc == 0 ? EstadoAprobada : Rechazo(rc);
                _log.LogInformation("POS venta buyOrder={BO} monto={M} rc={Rc} estado={Estado}", buyOrder, monto, rc, dto.estado);
                return dto;
            }

            var etapa = _im30.LastFailureStage ?? "desconocida";
            dto.iret_code = 99;
            dto.pos_fail_stage = etapa;
            RecuperarEnlace(etapa, com);
            if (EtapasSinCobro.Contains(etapa))
            {
                dto.estado = $"Sin Acceso al Pinpad (COM{com}, {etapa}). iRetCode: 99";
                return dto;
            }
            // La orden fue aceptada y no llegó el desenlace: pudo cobrarse.
            GuardarPendiente(new PendingSale { BuyOrder = buyOrder, Amount = monto, Ticket = ticket, Trigger = etapa, SinceUtc = DateTime.UtcNow,
                ComPort = com, BaudRate = baud, ModoLocal = req.ModoLocal });
            dto.estado = $"Sin respuesta del terminal ({etapa}). iRetCode: 99";
            _log.LogWarning("POS venta INCIERTA buyOrder={BO} monto={M} etapa={Etapa}: se verifica con la Última Venta.", buyOrder, monto, etapa);
            return dto;
        }
        finally { _puerto.Release(); }
    }

    public async Task<PinPadChileDto> RefundAsync(RefundRequest req, CancellationToken ct)
    {
        var (com, baud) = Puerto(req.ComPort, req.BaudRate);
        await _puerto.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var _ = _activity.BeginPosOperation();
            if (Abrir(com, baud) is { } sinAcceso) return sinAcceso;
            string data = ""; int rc = 99;
            bool ok;
            try { ok = await Task.Run(() => _im30.SendAnnulment(req.Operation, ref data, ref rc)).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // El driver deja pasar las excepciones de escritura/lectura de la anulación.
                _im30.ForceResetPort();
                return new PinPadChileDto { estado = $"Sin Acceso al Pinpad (COM{com}, {ex.GetType().Name}). iRetCode: 99", iret_code = 99, com_port = com, baud_rate = baud };
            }
            if (!ok)
            {
                var etapa = _im30.LastFailureStage ?? "desconocida";
                RecuperarEnlace(etapa, com);
                return new PinPadChileDto { estado = $"Sin respuesta del terminal ({etapa}). iRetCode: 99", iret_code = 99, pos_fail_stage = etapa, com_port = com, baud_rate = baud };
            }
            // 1210|rc|comercio|terminal|autorización|operación
            var f = data.Split('|');
            var dto = new PinPadChileDto
            {
                response = data,
                estado = rc == 0 ? EstadoAnulacionAprobada : Rechazo(rc),
                iret_code = rc,
                codigo_comercio = Campo(f, 2),
                codigo_autorizacion = Campo(f, 4),
                transaccion_tbk = Campo(f, 5),
                com_port = com,
                baud_rate = baud
            };
            _log.LogInformation("POS anulación operación={Op} rc={Rc}", req.Operation, rc);
            return dto;
        }
        finally { _puerto.Release(); }
    }

    public async Task<PosTestResult> TestConnectionAsync(PosTestRequest req, CancellationToken ct)
    {
        var (com, baud) = Puerto(req.ComPort, req.BaudRate);
        await _puerto.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var _ = _activity.BeginPosOperation();
            bool abierto = Abrir(com, baud) == null;
            bool ping = false;
            if (abierto)
            {
                string data = ""; int rc = 99;
                ping = await Task.Run(() => _im30.PinPadPool(ref data, ref rc)).ConfigureAwait(false);
                if (!ping) RecuperarEnlace(_im30.LastFailureStage ?? "", com);
            }
            return new PosTestResult(abierto && ping, com, baud, abierto, ping, com > 0 ? _im30.LastOpenDiag : null, abierto ? _im30.LastPingDiag : null,
                ping ? null : (abierto ? _im30.LastFailureStage : "open"));
        }
        finally { _puerto.Release(); }
    }

    public sealed record PosTestResult(bool Ok, int ComPort, int BaudRate, bool Opened, bool PingAck,
        string? OpenDiag, string? PingDiag, string? FailStage);

    /// <summary>Veredicto de una venta incierta, tal como lo guarda <see cref="LocalUncertainStore"/>.</summary>
    public sealed class PendingVerdict
    {
        public string BuyOrder { get; set; } = "";
        public bool Charged { get; set; }
        public bool Unverifiable { get; set; }
        public string? Reason { get; set; }
        public long Amount { get; set; }
        public int OperationNumber { get; set; }
        public string? AuthCode { get; set; }
        public string? CardLast4 { get; set; }
        public string? Response { get; set; }
        public string? Trigger { get; set; }
    }

    private sealed class PendingSale
    {
        public string BuyOrder { get; set; } = "";
        public int Amount { get; set; }
        public int Ticket { get; set; }
        public string Trigger { get; set; } = "";
        public DateTime SinceUtc { get; set; }
        public int ComPort { get; set; }
        public int BaudRate { get; set; }
        public bool ModoLocal { get; set; }
    }

    // ── Verificación por Última Venta ─────────────────────────────────────

    private async Task VerificarPendienteAsync()
    {
        if (_pendiente == null || !await _puerto.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            using var _ = _activity.BeginPosOperation();
            VerificarPendienteBloqueado();
        }
        catch (Exception ex) { _log.LogWarning(ex, "POS: la verificación de la venta pendiente falló."); }
        finally { _puerto.Release(); }
    }

    /// <summary>Con el puerto tomado: consulta la Última Venta y, si responde, resuelve la pendiente.
    /// Devuelve true si ya no queda pendiente.</summary>
    private bool VerificarPendienteBloqueado()
    {
        var p = _pendiente;
        if (p == null) return true;
        var (com, baud) = (p.ComPort, p.BaudRate);
        if (Abrir(com, baud) != null) return false;
        string data = ""; int rc = 99;
        if (!_im30.SendLastSale(ref data, ref rc))
        {
            RecuperarEnlace(_im30.LastFailureStage ?? "", com);
            return false;
        }
        // 0260 con el mismo formato del 0210: el ticket (campo 4) dice si la última venta es la nuestra.
        var f = data.Split('|');
        bool nuestra = rc == 0 && int.TryParse(Campo(f, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) && t == p.Ticket
                       && int.TryParse(Campo(f, 6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m == p.Amount;
        var v = new PendingVerdict
        {
            BuyOrder = p.BuyOrder, Charged = nuestra, Unverifiable = rc != 0, Amount = p.Amount, Trigger = p.Trigger, Response = data,
            Reason = nuestra ? null : rc == 0 ? "ultima_venta_es_otra" : "ultima_venta_rc_" + rc.ToString("00", CultureInfo.InvariantCulture),
        };
        if (nuestra)
        {
            v.AuthCode = Campo(f, 5);
            v.CardLast4 = Campo(f, 7);
            v.OperationNumber = int.TryParse(Campo(f, 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out var op) ? op : 0;
        }
        _log.LogWarning("POS venta pendiente buyOrder={BO} resuelta por Última Venta: cobrada={Charged} ({Reason}).", p.BuyOrder, v.Charged, v.Reason ?? "ticket y monto coinciden");
        if (p.ModoLocal) LocalUncertainStore.GuardarVeredicto(_opt.ResolvedWorkDir, v);
        GuardarPendiente(null);
        return true;
    }

    private void GuardarPendiente(PendingSale? p)
    {
        Volatile.Write(ref _pendiente, p);
        try
        {
            if (p == null) File.Delete(_archivoPendiente);
            else LocalFiles.EscribirJson(_archivoPendiente, p);
        }
        catch (Exception ex) { _log.LogError(ex, "POS: no se pudo guardar la venta pendiente en {Archivo}.", _archivoPendiente); }
    }

    // ── Puerto ────────────────────────────────────────────────────────────

    private (int Com, int Baud) Puerto(int? com, int? baud)
        => (com ?? _opt.PosComPort ?? 0, baud is > 0 ? baud.Value : _opt.PosBaudRate is > 0 ? _opt.PosBaudRate.Value : DefaultBaudRate);

    /// <summary>Abre el puerto pedido (cerrando otro si estaba abierto); null si quedó abierto.</summary>
    private PinPadChileDto? Abrir(int com, int baud)
    {
        if (com <= 0)
            return new PinPadChileDto { estado = "Sin Acceso al Pinpad (sin puerto COM configurado). iRetCode: 99", iret_code = 99, pos_fail_stage = "open" };
        if (_im30.CommPort != com || _im30.BaudRate != baud) _im30.PinpadClose();
        _im30.CommPort = com;
        _im30.BaudRate = baud;
        PuertosEnUso.RegistrarTerminal(com);
        if (_im30.PinpadOpen()) return null;
        _log.LogWarning("POS: no se pudo abrir COM{Com}: {Diag}", com, _im30.LastOpenDiag);
        return new PinPadChileDto { estado = $"Sin Acceso al Pinpad (COM{com}: {_im30.LastOpenDiag}). iRetCode: 99", iret_code = 99, pos_fail_stage = "open", com_port = com, baud_rate = baud };
    }

    private void RecuperarEnlace(string etapa, int com)
    {
        if (!IM30.EsEnlaceMuerto(etapa)) return;
        _log.LogWarning("POS: enlace muerto en COM{Com} ({Etapa}); se reinicia el puerto.", com, etapa);
        _im30.ForceResetPort();
        var r = SerialDeviceRecovery.TryRestartPort(com);
        if (r != null) _log.LogWarning("POS: reinicio del dispositivo de COM{Com}: {Resultado}", com, r);
    }

    // ── Formato ───────────────────────────────────────────────────────────

    /// <summary>0210|rc|comercio|terminal|comprobante|autorización|monto|últimos4|operación|tipo|
    /// fecha contable|cuenta|marca|fecha|hora|cuerpo del voucher</summary>
    private static PinPadChileDto Mapear0210(string data, int rc)
    {
        var f = data.Split('|');
        return new PinPadChileDto
        {
            response = data,
            iret_code = rc,
            codigo_comercio = Campo(f, 2),
            comprobante = Campo(f, 4),
            codigo_autorizacion = Campo(f, 5),
            monto = int.TryParse(Campo(f, 6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? m : 0,
            ultimos_cuatro_digitos = Campo(f, 7),
            transaccion_tbk = Campo(f, 8),
            tipo = Campo(f, 9),
            fecha_contable = Campo(f, 10),
            cuenta = Campo(f, 11),
            marca = Campo(f, 12),
            fecha_tbk = Campo(f, 13),
            hora_tbk = Campo(f, 14),
        };
    }

    private static string Campo(string[] f, int i) => i < f.Length ? f[i] : "";

    private static string Rechazo(int rc) => $"{PosResponseCodes.Describe(rc)}. iRetCode: {rc:00}";

    private static PinPadChileDto ErrorMonto() => new() { estado = PosResponseCodes.Describe(72), iret_code = 72 };

    /// <summary>Parte entera del total ("1500,00" → 1500); 0 si no es un entero positivo.</summary>
    private static int Monto(string? total)
    {
        var t = (total ?? "").Trim();
        var sep = t.IndexOfAny([',', '.']);
        if (sep >= 0) t = t[..sep];
        return int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var m) ? m : 0;
    }

    /// <summary>Número de boleta de 6 dígitos para el terminal: los últimos 6 dígitos del buyOrder.</summary>
    private static int Ticket(string buyOrder)
    {
        var d = new string(buyOrder.Where(char.IsAsciiDigit).ToArray());
        if (d.Length > 6) d = d[^6..];
        return d.Length > 0 ? int.Parse(d, CultureInfo.InvariantCulture) : (int)((uint)buyOrder.GetHashCode() % 1_000_000);
    }

    public void Dispose()
    {
        _verificador.Dispose();
        try { _im30.PinpadClose(); } catch { }
        _im30.Dispose();
    }
}
