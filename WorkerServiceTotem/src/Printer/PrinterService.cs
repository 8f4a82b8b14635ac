/*
 * Offers status and print operations. Each one works out which printer to use from the request and
 * the configured defaults, records its port in PuertosEnUso, and runs a newly built TextPrinter on
 * a worker thread while holding a one-permit semaphore. Results are stamped with the target's
 * connection details before they are returned. Status calls remember the last outcome, so a
 * failure or a recovery is logged once per change instead of on every poll.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Dtos;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Printer;

/// <summary>
/// Orquestador de la impresora termica.
/// Todo el acceso a la impresora se serializa con un SemaphoreSlim de capacidad 1 y cada
/// operacion corre en Task.Run, porque el acceso al puerto es bloqueante.
/// </summary>
public sealed class PrinterService
{
    private readonly AgentOptions _opt;
    private readonly ILogger<PrinterService> _log;
    private readonly DeviceActivityTracker _activity;
    /// <summary>
    /// Null until the first status call; it is only used to detect changes between the failing and
    /// working states.
    /// </summary>
    private bool? _lastStatusOk;

    /// <summary>
    /// A new TextPrinter is built for each operation, and it logs information and warnings through
    /// this service's logger.
    /// </summary>
    private TextPrinter NewPrinter(PrinterTarget target) =>
        new(
            target,
            m => _log.LogInformation("{Msg}", m),
            m => _log.LogWarning("{Msg}", m));
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PrinterService(IOptions<AgentOptions> opt, ILogger<PrinterService> log, DeviceActivityTracker activity)
    {
        _opt = opt.Value;
        _log = log;
        _activity = activity;
    }

    private PrinterTarget Resolve(string? reqMode, int? reqCom, int? reqBaud, string? reqUsb)
    {
        // Request values are passed together with the configured defaults, and
        // PrinterTarget.Resolve decides how they combine.
        var target = PrinterTarget.Resolve(reqMode, reqCom, reqBaud, reqUsb,
            _opt.PrinterMode, _opt.PrinterComPort, _opt.PrinterBaudRate, _opt.PrinterUsbName);

        // Registrar el puerto que usa la impresora.
        if (target.IsUsb)
        {
            PuertosEnUso.RegistrarImpresora(0); // USB: no tiene puerto serie.
        }
        else if (target.ComPort is int cp && cp > 0)
        {
            // A serial port is only registered when its number is positive.
            PuertosEnUso.RegistrarImpresora(cp);
        }

        return target;
    }

    private static void Stamp(PrinterResult r, PrinterTarget t)
    {
        // USB targets report no COM port or baud rate, and serial targets report no USB name, so
        // callers only see the fields that apply.
        r.ComPort = t.IsUsb ? null : t.ComPort;
        r.BaudRate = t.IsUsb ? null : t.BaudRate;
        r.Mode = t.Mode;
        r.UsbPrinterName = t.IsUsb ? t.UsbPrinterName : null;
    }

    private static void Stamp(PrinterStatusDto st, PrinterTarget t)
    {
        st.comPort = t.IsUsb ? null : t.ComPort;
        st.baudRate = t.IsUsb ? null : t.BaudRate;
        st.mode = t.Mode;
        st.usbPrinterName = t.IsUsb ? t.UsbPrinterName : null;
    }

    /// <summary>Status de la impresora.</summary>
    public async Task<PrinterStatusDto> GetStatusAsync(PrinterStatusRequest? req, CancellationToken ct)
    {
        var target = Resolve(req?.Mode, req?.ComPort, req?.BaudRate, req?.UsbPrinterName);

        // If ct is cancelled during the wait, WaitAsync throws before the try block, so a permit
        // that was never taken is not released.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The blocking port work runs on the thread pool; ct can stop the task from starting
            // but does not interrupt a query that is already running.
            var st = await Task.Run(() => NewPrinter(target).GetPrinterStatus(), ct).ConfigureAwait(false);
            Stamp(st, target);

            var priorOk = _lastStatusOk;
            _lastStatusOk = st.status;

            // For example, a result of false after null logs a warning, false after false logs
            // nothing, and true after false logs a recovery.
            if (st.status is false && priorOk is not false)
            {
                _log.LogWarning("PRINTER_STATUS_FAIL {Target} msg={Msg} papel={Papel} tapaCerrada={Tapa}",
                    target.Label, st.sMessage, st.iPaperOK, st.iCoverClosed);
            }
            else if (st.status is true && priorOk is false)
            {
                _log.LogInformation("PRINTER_STATUS_OK {Target} — la impresora volvió a responder.", target.Label);
            }

            return st;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Imprime el texto recibido.</summary>
    public async Task<PrinterResult> PrintAsync(PrintRequest req, CancellationToken ct)
    {
        // Empty text is rejected before the target is resolved, so such a request registers no
        // port and never takes the semaphore.
        if (req is null || string.IsNullOrWhiteSpace(req.PrintText))
        {
            return new PrinterResult { Bret = false, Message = "Texto a imprimir vacío o ausente (campo printText)." };
        }

        var target = Resolve(req.Mode, req.ComPort, req.BaudRate, req.UsbPrinterName);
        // Print activity is marked for the whole call, including the time spent waiting for the
        // semaphore.
        using var _ = _activity.BeginPrint();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var result = await Task.Run(() => NewPrinter(target).PrintTextReport(req.PrintText), ct).ConfigureAwait(false);
            Stamp(result, target);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }
}
