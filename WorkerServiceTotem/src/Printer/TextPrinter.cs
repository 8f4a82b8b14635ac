/*
 * Drives a receipt printer, either on a serial port or as a named USB printer, through one shared
 * EscPOSPrinter object: it checks the printer's status and prints text reports and tickets.
 * GetPrinterStatus and RunTmPrintJob take the same lock. On each attempt they initialize the
 * connection, do their work and close the connection in a finally block, so only one operation
 * uses the printer at a time. PrintTextReport removes marker lines from the text to choose a
 * layout style, then passes a buffer-building callback to RunTmPrintJob. RunTmPrintJob handles
 * initialization, sending, retries and timing, and limits retries so content already sent is not
 * printed again and a retry before sending stays inside a fixed deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using WorkerServiceTotem.Dtos;

namespace WorkerServiceTotem.Printer
{
    /// <summary>
    /// Holds one target for its whole lifetime: a COM port and baud rate, or a USB printer name.
    /// The constructor fixes these settings and every status check and print job reads them.
    /// </summary>
    public class TextPrinter
    {
        /// <summary>
        /// Both GetPrinterStatus and RunTmPrintJob take this lock, so a status poll and a print job
        /// never interleave commands on _tmPrinter or overwrite each other's _sMessage.
        /// </summary>
        private readonly object _printerLock = new object();
        /// <summary>
        /// Set once by the resolver in the constructor. Wherever the baud rate is used, a value of
        /// zero or less is replaced by DefaultBaudRate.
        /// </summary>
        private readonly string _printerComPort;
        private readonly int _printerBaudRate;
        /// <summary>
        /// One printer object reused by every call. Each attempt initializes it again and closes
        /// its connection afterwards.
        /// </summary>
        private readonly EscPOSPrinter _tmPrinter;
        /// <summary>
        /// Never null after construction, because a null argument becomes a serial target with no
        /// port or baud.
        /// </summary>
        private readonly PrinterTarget _target;

        private readonly Action<string> _log;
        private readonly Action<string> _warn;
        /// <summary>
        /// Message buffer that every printer call shares through ref parameters. Each attempt
        /// clears it first, and failure reasons are read from it after the calls.
        /// </summary>
        private string _sMessage;

        /// <summary>
        /// Used whenever the resolved baud rate is zero or negative.
        /// </summary>
        private const int DefaultBaudRate = 9600;

        // El refresco de estado consulta la impresora periódicamente. Si la impresora no responde, cada consulta
        // espera el timeout de lectura; se usa un tope corto para no bloquear el hilo del poll.
        private const int StatusProbeReadTimeoutMs = 300;

        /// Pausa antes del 2º intento SOLO si el port se liberó sin enviar datos (Print fail sin ContentSent, o Init fail).
        private const int EventTicketPreContentRetryDelayMs = 500;

        /// Espera del Centre a que termine la impresión.
        private const int CentrePrintWaitMs = 10000;

        /// Reserva para el envío del contenido y el transporte de la respuesta.
        private const int ContentAndTransportReserveMs = 7000;

        /// Tope desde el inicio del trabajo para que un reintento previo al contenido siga dentro de la espera del Centre.
        private const int PreContentRetryDeadlineMs = CentrePrintWaitMs - ContentAndTransportReserveMs;

        /// <summary>
        /// Builds a non-USB target with no requested port or baud and leaves the resolver to handle
        /// the missing values. The cast selects the nullable-int overload.
        /// </summary>
        public TextPrinter(Action<string> log = null) : this((int?)null, null, log) { }

        /// <summary>
        /// Wraps the requested serial settings in a non-USB target. No warn callback is passed, so
        /// warnings go to the log callback.
        /// </summary>
        public TextPrinter(int? requestedComPort, int? requestedBaudRate, Action<string> log = null)
            : this(new PrinterTarget(false, requestedComPort, requestedBaudRate, null), log) { }

        /// <summary>
        /// Resolves the serial port and baud rate once, even for a USB target, so TargetLog and the
        /// status check can read them later.
        /// </summary>
        public TextPrinter(PrinterTarget target, Action<string> log = null, Action<string> warn = null)
        {
            _log = log;
            _warn = warn;
            _sMessage = string.Empty;
            _tmPrinter = new EscPOSPrinter();
            _target = target ?? new PrinterTarget(false, null, null, null);

            PrinterSerialSettingsResolver.Resolve(_target.ComPort, _target.BaudRate, out _printerComPort, out _printerBaudRate);
        }

        /// <summary>Error de configuracion del destino (null = configuración OK).</summary>
        private string TargetConfigError()
        {
            // A USB target only needs a printer name, while a serial target needs a port that is
            // still non-blank after normalization. Returns the message to show, or null when the
            // target can be used.
            if (_target.IsUsb)
            {
                if (string.IsNullOrWhiteSpace(_target.UsbPrinterName))
                {
                    return "No se configuró la impresora USB (nombre de la impresora en Windows): Equipos → Ficha → Hardware.";
                }
                return null;
            }

            // Checks the normalized value, so a port that normalizes to blank counts as not
            // configured.
            if (string.IsNullOrWhiteSpace(PrinterSerialSettingsResolver.NormalizeComPortValue(_printerComPort)))
            {
                return "No se configuró un puerto COM de impresora válido.";
            }

            return null;
        }

        /// <summary>Rotulo del destino para los logs (COM1/9600 o el nombre USB).</summary>
        private string TargetLog => _target.IsUsb
            ? _target.Label
            : $"COM={PrinterSerialSettingsResolver.NormalizeComPortValue(_printerComPort)} BAUD={(_printerBaudRate > 0 ? _printerBaudRate : DefaultBaudRate)}";

        /// <summary>
        /// Checks the printer up to two times and returns the first result where the status call
        /// reports a reply, whatever its flags say. A check that fails to initialize, throws or
        /// gets no reply is stored in last, and a second check runs after a 300 ms pause. If both
        /// checks fail, the second failure is returned.
        /// </summary>
        public PrinterStatusDto GetPrinterStatus()
        {
            lock (_printerLock)
            {
                // Sondeo de consulta de estado: lectura CORTA para que la impresora apagada no bloquee el hilo del poll.
                _tmPrinter.StatusReadTimeoutMs = StatusProbeReadTimeoutMs;

                // Same baud fallback as print jobs: zero or less becomes 9600.
                int baudRate = _printerBaudRate > 0 ? _printerBaudRate : DefaultBaudRate;
                string comPort = PrinterSerialSettingsResolver.NormalizeComPortValue(_printerComPort);
                // Result returned if neither attempt replaces it.
                PrinterStatusDto last = SinComunicacion("Impresora Apagada o Puerto Inhabilitado");

                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    // The flags start false on each attempt, so a failed call cannot leave behind
                    // a reading from the previous check.
                    bool paperOk = false, paperLowOk = false, coverClosed = false, feedOk = false, printingOk = false, printerOk = false;

                    try
                    {
                        // Cleared so a message from the previous attempt is not reported as the
                        // reason for this one.
                        _sMessage = string.Empty;

                        bool init = InitializePrinter(baudRate, comPort, ref _sMessage);
                        if (!init)
                        {
                            // Uses the initialization message when there is one, otherwise the
                            // generic text.
                            last = SinComunicacion(string.IsNullOrWhiteSpace(_sMessage) ? "Impresora Apagada o Puerto Inhabilitado" : _sMessage);
                        }
                        else
                        {
                            bool ok = _tmPrinter.GetPrinterStatus(ref paperOk, ref paperLowOk, ref coverClosed,
                                                                  ref feedOk, ref printingOk,
                                                                  ref printerOk, ref _sMessage);

                            // Low paper and cover state are not part of flagsOk. When only those
                            // two are false, status stays true, no problem list is built, and the
                            // message is the call's own text or OK.
                            bool flagsOk = paperOk && feedOk && printingOk && printerOk;
                            bool statusOk = ok && flagsOk;

                            // La impresora respondió pero reporta problemas: se listan los flags en falso.
                            if (ok && !flagsOk)
                            {
                                // Example: with paperOk and printerOk false and everything else
                                // true, the message becomes "Sin Papel | Error General". The list
                                // replaces any message the status call wrote.
                                var problems = new List<string>();
                                if (!paperOk) problems.Add("Sin Papel");
                                if (!paperLowOk) problems.Add("Papel Bajo");
                                if (!coverClosed) problems.Add("Tapa Abierta");
                                if (!feedOk) problems.Add("Alimentación");
                                if (!printingOk) problems.Add("Error Impresión");
                                if (!printerOk) problems.Add("Error General");
                                _sMessage = string.Join(" | ", problems);
                            }

                            // statusId is always 0 here, and the timestamp is in UTC.
                            var dto = new PrinterStatusDto
                            {
                                sMessage = string.IsNullOrWhiteSpace(_sMessage) ? "OK" : _sMessage,
                                iPaperOK = paperOk,
                                iCoverClosed = coverClosed,
                                iPrinterOK = printerOk,
                                iPaperLowOK = paperLowOk,
                                iPapernoFeedButton = feedOk,
                                iPrintingOK = printingOk,
                                status = statusOk,
                                statusId = 0,
                                LastUpdated = DateTime.UtcNow
                            };

                            // Returns as soon as the printer has answered, even if it reports
                            // problems, so the second check is only used when there was no reply.
                            if (ok)
                            {
                                return dto; // la impresora respondió: se devuelve su estado
                            }

                            // No reply: keep this DTO, with whatever flags the call left, as the
                            // result in case the second check also fails.
                            last = dto;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged as a warning with the attempt number, and the exception text
                        // becomes the message of a no-communication result.
                        SafeWarn($"TextPrinter => GetPrinterStatus EX (attempt {attempt}/{2}) {TargetLog}: {ex.Message}");
                        last = SinComunicacion(ex.Message);
                    }
                    finally
                    {
                        // Closes the connection after every check, including the one that returns,
                        // because finally runs before the return leaves the method.
                        try { _tmPrinter.CloseComm(ref _sMessage); } catch { }
                    }

                    if (attempt < 2)
                    {
                        // Pauses only between the two checks, reusing the check's read timeout as
                        // the delay.
                        Thread.Sleep(StatusProbeReadTimeoutMs);
                    }
                }

                return last;
            }
        }

        /// <summary>
        /// All flags false and status false. Used for any check that never got a readable reply.
        /// </summary>
        private static PrinterStatusDto SinComunicacion(string mensaje)
        {
            return new PrinterStatusDto
            {
                sMessage = mensaje,
                iPaperOK = false,
                iCoverClosed = false,
                iPrinterOK = false,
                iPaperLowOK = false,
                iPapernoFeedButton = false,
                iPrintingOK = false,
                status = false,
                statusId = 0,
                LastUpdated = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Turns text containing marker lines into one print job. Errors before the job starts,
        /// such as an empty report, are caught here and returned as a failed result carrying the
        /// exception message. Errors inside the job are handled by RunTmPrintJob.
        /// </summary>
        public PrinterResult PrintTextReport(string report)
        {
            // Placeholder result, replaced either by RunTmPrintJob's result or in the catch below.
            var result = new PrinterResult { Bret = false, Message = "Sin ejecutar" };

            try
            {
                // Text that is only whitespace is rejected too, and the catch below turns the
                // exception into the result message.
                if (string.IsNullOrWhiteSpace(report))
                    throw new ArgumentException("No se recibió contenido de reporte para imprimir.");

                // Refresca la fecha y hora impresas con la hora real del momento de imprimir.
                if (!string.IsNullOrEmpty(report))
                {
                    // Uses local time at the moment of printing: the date as day/month/four-digit
                    // year and the time on a 24-hour clock with seconds.
                    var now = DateTime.Now;
                    report = report
                        .Replace("[[NOW_FECHA]]", now.ToString("dd/MM/yyyy"))
                        .Replace("[[NOW_HORA]]", now.ToString("HH:mm:ss"));
                }

                // Solo normalizamos saltos de línea.
                string normalized = report.Replace("\r\n", "\n");
                // Splits only on LF, after every CRLF has become LF. Any CR left alone inside a
                // line is removed in the loop.
                var sourceLines = normalized.Split('\n');

                bool isReprintStyle = false;
                bool isTestPrintStyle = false;
                bool isReportServiceStyle = false;
                // Tickets con formato compactado.
                bool isTicketCanjeStyle = false;
                bool isTicketEventoStyle = false;

                var lines = new System.Collections.Generic.List<string>(sourceLines.Length);
                // Each marker is matched against the trimmed line, ordinally and case-sensitively,
                // and only its first occurrence is removed. A repeated marker line stays in the
                // text because its flag is already set. The flags are independent, so several
                // styles can be set at once.
                foreach (var rawLine in sourceLines)
                {
                    // Removes any CR that was not part of a CRLF pair.
                    var line = (rawLine ?? string.Empty).Replace("\r", string.Empty);

                    if (!isReprintStyle && string.Equals(line.Trim(), "[[ADMIN_REPRINT_V1]]", StringComparison.Ordinal))
                    {
                        isReprintStyle = true;
                        continue;
                    }

                    if (!isTestPrintStyle && string.Equals(line.Trim(), "[[ADMIN_TEST_PRINT_V1]]", StringComparison.Ordinal))
                    {
                        isTestPrintStyle = true;
                        continue;
                    }

                    if (!isReportServiceStyle && string.Equals(line.Trim(), "[[ADMIN_REPORT_SERVICE_V1]]", StringComparison.Ordinal))
                    {
                        isReportServiceStyle = true;
                        continue;
                    }

                    if (!isTicketCanjeStyle && string.Equals(line.Trim(), "[[TICKET_CANJE_V1]]", StringComparison.Ordinal))
                    {
                        isTicketCanjeStyle = true;
                        continue;
                    }

                    if (!isTicketEventoStyle && string.Equals(line.Trim(), "[[TICKET_EVENTO_V1]]", StringComparison.Ordinal))
                    {
                        isTicketEventoStyle = true;
                        continue;
                    }

                    lines.Add(line);
                }

                // Los estilos ADMIN (prueba/reporte) usan directSend. Los demás reintentan solo antes de enviar contenido.
                bool experimentalDirectSend = isTestPrintStyle || isReportServiceStyle;
                // Test and report-service jobs send the buffer directly and may retry after a
                // failed send. Every other style may retry only while no content has reached the
                // printer.
                bool retryBeforeContent = !(isTestPrintStyle || isReportServiceStyle);

                // The lambda only builds commands on _tmPrinter. RunTmPrintJob calls it after
                // initializing the printer on each attempt, so a retry runs the whole build again.
                result = RunTmPrintJob(
                    "PrintTextReport",
                    () =>
                    {
                        // Every build starts with a printer reset and logo 1, before any settings
                        // specific to the style.
                        _tmPrinter.ResetPrinter(ref _sMessage);
                        _tmPrinter.PrintLogo(1);

                        // Style order: report-service first, then the compact ticket styles, then
                        // the plain layout, which also handles reprint and test print.
                        if (isReportServiceStyle)
                        {
                            _tmPrinter.setFontType(0, ref _sMessage);
                            _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                            _tmPrinter.setCharSize(1, 1, ref _sMessage);

                            foreach (var rawLine in lines)
                            {
                                var line = rawLine ?? string.Empty;
                                var trimmed = line.Trim();

                                // Section titles are printed trimmed and emphasized at char size
                                // (1, 2). Formatting then returns to (1, 1) and not emphasized for
                                // the next line.
                                if (trimmed.IndexOf("REPORTE DE TRANSACCIONES", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    trimmed.IndexOf("DETALLE DE PRODUCTOS", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    _tmPrinter.setEmphasizedMode(1, ref _sMessage);
                                    _tmPrinter.setCharSize(1, 2, ref _sMessage);
                                    _tmPrinter.WriteLine(trimmed, ref _sMessage);
                                    _tmPrinter.setCharSize(1, 1, ref _sMessage);
                                    _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                                    continue;
                                }

                                // Total lines are printed untrimmed, keeping their spacing, and
                                // are only emphasized.
                                if (trimmed.StartsWith("TOTAL CAPTURAS", StringComparison.OrdinalIgnoreCase) ||
                                    trimmed.StartsWith("TOTAL:", StringComparison.OrdinalIgnoreCase) ||
                                    trimmed.StartsWith("TOTALES", StringComparison.OrdinalIgnoreCase))
                                {
                                    _tmPrinter.setEmphasizedMode(1, ref _sMessage);
                                    _tmPrinter.WriteLine(line, ref _sMessage);
                                    _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                                    continue;
                                }

                                _tmPrinter.WriteLine(line, ref _sMessage);
                            }
                        }
                        else if (isTicketCanjeStyle || isTicketEventoStyle)
                        {
                            // Estilo compactado: una línea "[[DW]]" abre texto de doble ancho; "[[/DW]]" vuelve a normal.
                            _tmPrinter.setFontType(0, ref _sMessage);
                            _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                            _tmPrinter.setCharSize(1, 1, ref _sMessage);
                            // Double width starts off, so each ticket begins in normal width.
                            _tmPrinter.setDoubleWidth(0, ref _sMessage);

                            foreach (var rawLine in lines)
                            {
                                var line = rawLine ?? string.Empty;
                                var trimmed = line.Trim();

                                // Marker lines are never printed. They only switch double width on
                                // or off for the lines after them.
                                if (string.Equals(trimmed, "[[DW]]", StringComparison.Ordinal))
                                {
                                    _tmPrinter.setDoubleWidth(1, ref _sMessage);
                                    continue;
                                }

                                if (string.Equals(trimmed, "[[/DW]]", StringComparison.Ordinal))
                                {
                                    _tmPrinter.setDoubleWidth(0, ref _sMessage);
                                    continue;
                                }

                                // QR del ticket de eventos: las líneas [[QR]]<data>[[/QR]] se imprimen como gráfico (Print2DBarcode).
                                if (isTicketEventoStyle && trimmed.StartsWith("[[QR]]", StringComparison.Ordinal) && trimmed.EndsWith("[[/QR]]", StringComparison.Ordinal) && trimmed.Length > "[[QR]][[/QR]]".Length)
                                {
                                    // Example: "[[QR]]abc[[/QR]]" has length 16, so the substring
                                    // starts at 6 and takes 16 - 6 - 7 = 3 characters, "abc". The
                                    // length check above guarantees something between the tags,
                                    // but if that is only spaces the trimmed data is empty and the
                                    // line is dropped without printing.
                                    var qrData = trimmed.Substring("[[QR]]".Length, trimmed.Length - "[[QR]]".Length - "[[/QR]]".Length).Trim();
                                    if (qrData.Length > 0)
                                    {
                                        // Sends the text built so far before the QR, so the lines
                                        // above and below the code stay in order. Because this
                                        // goes through FlushBuffer, it also marks content as sent
                                        // for the retry logic.
                                        PrintQrInTicket(qrData);
                                    }
                                    continue;
                                }

                                _tmPrinter.WriteLine(line, ref _sMessage);
                            }

                            // Ends with double width off, even when a [[DW]] had no matching
                            // [[/DW]].
                            _tmPrinter.setDoubleWidth(0, ref _sMessage);
                        }
                        else
                        {
                            // Plain layout, used for reprint, test print and unmarked text.
                            _tmPrinter.setFontType(0, ref _sMessage);
                            _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                            _tmPrinter.setCharSize(1, 1, ref _sMessage);

                            foreach (var rawLine in lines)
                            {
                                var line = rawLine ?? string.Empty;

                                // In reprint tickets the header word is printed emphasized at size
                                // (2, 2) and key fields emphasized at (1, 2). A line that matches
                                // neither falls through to the plain WriteLine below.
                                if (isReprintStyle)
                                {
                                    var trimmed = line.Trim();
                                    if (string.Equals(trimmed, "REIMPRESION", StringComparison.OrdinalIgnoreCase))
                                    {
                                        _tmPrinter.setEmphasizedMode(1, ref _sMessage);
                                        _tmPrinter.setCharSize(2, 2, ref _sMessage);
                                        _tmPrinter.WriteLine("REIMPRESION", ref _sMessage);
                                        _tmPrinter.setCharSize(1, 1, ref _sMessage);
                                        _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                                        continue;
                                    }

                                    // Field prefixes are matched on the trimmed line, but the
                                    // untrimmed line is printed so its indentation is kept.
                                    if (trimmed.StartsWith("Fecha y hora:", StringComparison.OrdinalIgnoreCase) ||
                                        trimmed.StartsWith("Id-Compra:", StringComparison.OrdinalIgnoreCase) ||
                                        trimmed.StartsWith("Medio de Pago:", StringComparison.OrdinalIgnoreCase) ||
                                        trimmed.StartsWith("Cantidad:", StringComparison.OrdinalIgnoreCase) ||
                                        trimmed.StartsWith("Total:", StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(trimmed, "Productos:", StringComparison.OrdinalIgnoreCase))
                                    {
                                        _tmPrinter.setEmphasizedMode(1, ref _sMessage);
                                        _tmPrinter.setCharSize(1, 2, ref _sMessage);
                                        _tmPrinter.WriteLine(line, ref _sMessage);
                                        _tmPrinter.setCharSize(1, 1, ref _sMessage);
                                        _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                                        continue;
                                    }
                                }

                                // Only reached when the reprint branch did not already handle the
                                // line, since both flags can be set together.
                                if (isTestPrintStyle)
                                {
                                    var trimmed = line.Trim();
                                    if (string.Equals(trimmed, "TEST PRINT", StringComparison.OrdinalIgnoreCase))
                                    {
                                        _tmPrinter.setEmphasizedMode(1, ref _sMessage);
                                        _tmPrinter.setCharSize(2, 2, ref _sMessage);
                                        _tmPrinter.WriteLine("TEST PRINT", ref _sMessage);
                                        _tmPrinter.setCharSize(1, 1, ref _sMessage);
                                        _tmPrinter.setEmphasizedMode(0, ref _sMessage);
                                        continue;
                                    }
                                }

                                _tmPrinter.WriteLine(line, ref _sMessage);
                            }

                            // Test prints end with a blank line, a caption and a sample QR.
                            // PrintQrInTicket flushes the text first and throws on failure, and
                            // RunTmPrintJob catches that.
                            if (isTestPrintStyle)
                            {
                                _tmPrinter.WriteLine(string.Empty, ref _sMessage);
                                _tmPrinter.WriteLine("          QR de prueba (qr-demo.example)", ref _sMessage);
                                PrintQrInTicket("https://www.qr-demo.example");
                            }
                        }
                    },
                    retryOnlyBeforeContent: retryBeforeContent,
                    maxAttempts: 2,
                    retryDelayMs: isTicketEventoStyle ? EventTicketPreContentRetryDelayMs : 250,
                    directSend: experimentalDirectSend);
            }
            catch (Exception ex)
            {
                // Reached mainly for errors raised outside RunTmPrintJob, such as the empty-report
                // check, because RunTmPrintJob catches exceptions thrown during its attempts.
                result.Bret = false;
                result.Message = ex.Message;
                // Logs the full exception, including the stack trace, through the normal log
                // rather than the warning callback.
                SafeLog($"TextPrinter => PrintTextReport EX: {ex}");
            }

            return result;
        }

        /// <summary>
        /// Sends the contents of sStringout straight to the port and always empties the buffer
        /// afterwards, even on failure, so a later flush does not send the same text again.
        /// ContentSent is set before the send, so a failed or partial send still counts as content
        /// sent and blocks retries that require nothing to have been sent.
        /// </summary>
        private bool FlushBuffer()
        {
            try
            {
                _tmPrinter.ContentSent = true;
                // Returns false without sending when there is no port object. An empty string is
                // sent when the buffer is null.
                return _tmPrinter.sCommPort != null && _tmPrinter.sCommPort.SendCommand(_tmPrinter.sStringout ?? "", ref _sMessage);
            }
            catch (Exception ex)
            {
                _sMessage = ex.Message;
                return false;
            }
            finally
            {
                try { _tmPrinter.sStringout = ""; } catch { }
            }
        }

        private static string TruncateForLog(string text, int maxLen)
        {
            // Example: a 350-character message with maxLen 300 becomes its first 300 characters
            // followed by "... (len=350)". Null, empty text or a limit of zero or less gives an
            // empty string.
            if (string.IsNullOrEmpty(text) || maxLen <= 0)
            {
                return string.Empty;
            }

            if (text.Length <= maxLen)
            {
                return text;
            }

            return text.Substring(0, maxLen) + $"... (len={text.Length})";
        }

        /// <summary>No reintentes a ciegas: poco papel o tapa abierta no se arreglan con otro envío.</summary>
        private static bool LooksLikePhysicalPrinterProblem(string message)
        {
            // Matches lowercased substrings, so a message about paper out, the cover, a false
            // paper or cover flag, or an error detected before sending counts as a physical
            // problem. For initialization failures a true result only skips the pause before
            // retrying. For send failures it also stops the retry.
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var lowered = message.ToLowerInvariant();
            return lowered.Contains("sin papel")
                || lowered.Contains("tapa")
                || lowered.Contains("cover")
                || lowered.Contains("paperok: false")
                || lowered.Contains("paperlowok: false")
                || lowered.Contains("coverclosed: false")
                || lowered.Contains("error de impresora detectado antes de enviar datos");
        }

        private void SafeLog(string message)
        {
            // Any exception from the callback is swallowed, so logging cannot break a status check
            // or a print job.
            try { _log?.Invoke(message); } catch { }
        }

        /// <summary>
        /// Validates the target, closes any connection still open, resets the printer object and
        /// opens it again. USB uses InitPrinter(1, 0, printer name), serial uses InitPrinter(0,
        /// baud, port). Returns false with a reason in sMessage when the target cannot be used.
        /// </summary>
        private bool InitializePrinter(int baudRate, string comPort, ref string sMessage)
        {
            if (_target.IsUsb)
            {
                string cfgErr = TargetConfigError();
                if (cfgErr != null)
                {
                    sMessage = cfgErr;
                    return false;
                }

                sMessage = string.Empty;
                try { _tmPrinter.CloseComm(ref sMessage); } catch { }
                _tmPrinter.ResetPrinter(ref sMessage);
                return _tmPrinter.InitPrinter(1, 0, _target.UsbPrinterName, ref sMessage);
            }

            comPort = PrinterSerialSettingsResolver.NormalizeComPortValue(comPort);
            // Serial path: a port that normalizes to blank fails before anything is opened.
            if (string.IsNullOrWhiteSpace(comPort))
            {
                sMessage = "Puerto COM de impresora no configurado o no válido.";
                return false;
            }

            sMessage = string.Empty;

            // Errors from closing are ignored, so only the result and message of InitPrinter
            // decide success.
            try { _tmPrinter.CloseComm(ref sMessage); } catch { }

            _tmPrinter.ResetPrinter(ref sMessage);
            return _tmPrinter.InitPrinter(0, baudRate, comPort, ref sMessage);
        }

        /// <summary>
        /// Runs one print job under the printer lock, with up to maxAttempts attempts. Each attempt
        /// initializes the printer, calls buildBuffer, optionally cuts, then either flushes the
        /// buffer directly or calls SendBuffertoPrt. The finally block closes the connection after
        /// every attempt. With retryOnlyBeforeContent, a retry happens only while ContentSent is
        /// false and PreContentRetryFitsCentreWait agrees. Otherwise most failures retry after
        /// retryDelayMs.
        /// </summary>
        private PrinterResult RunTmPrintJob(
            string jobName,
            Action buildBuffer,
            bool cutPaper = true,
            int cutType = 1,
            int feedLines = 5,
            int maxAttempts = 2,
            int retryDelayMs = 250,
            bool directSend = false,
            bool retryOnlyBeforeContent = false)
        {
            // A count of zero or less still makes one attempt, and a negative delay means no
            // pause.
            if (maxAttempts < 1)
            {
                maxAttempts = 1;
            }

            if (retryDelayMs < 0)
            {
                retryDelayMs = 0;
            }

            // Started before waiting for the lock, so time spent behind a status poll or another
            // job counts toward the deadline for retries before content is sent.
            var jobClock = Stopwatch.StartNew();

            lock (_printerLock)
            {
                int baudRate = _printerBaudRate > 0 ? _printerBaudRate : DefaultBaudRate;
                string comPort = PrinterSerialSettingsResolver.NormalizeComPortValue(_printerComPort);

                // A configuration error fails the job immediately, with no attempt and no retry.
                string cfgErr = TargetConfigError();
                if (cfgErr != null)
                {
                    SafeLog($"TextPrinter => {jobName}: {cfgErr}");
                    return new PrinterResult { Bret = false, Message = cfgErr };
                }

                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    _sMessage = string.Empty;

                    try
                    {
                        bool init = InitializePrinter(baudRate, comPort, ref _sMessage);
                        if (!init)
                        {
                            string initMsg = string.IsNullOrWhiteSpace(_sMessage) ? "InitPrinter falló." : _sMessage;
                            SafeWarn($"TextPrinter => {jobName}: Init FAIL (attempt {attempt}/{maxAttempts}) {TargetLog}. Msg={TruncateForLog(initMsg, 300)}");

                            // Only-before-content mode: nothing has been sent yet, so retry if the
                            // deadline allows, otherwise give up now with the initialization
                            // message.
                            if (attempt < maxAttempts && retryOnlyBeforeContent)
                            {
                                if (PreContentRetryFitsCentreWait(jobClock, retryDelayMs, jobName))
                                {
                                    ReleasePortForRetry(jobName, attempt, maxAttempts, retryDelayMs, "Init FAIL");
                                    continue;
                                }
                                return new PrinterResult { Bret = false, Message = initMsg };
                            }

                            // Other modes: pause before the next attempt unless the message looks
                            // physical or the delay is zero. The next attempt runs either way, and
                            // the last attempt returns the failure.
                            if (attempt < maxAttempts && !LooksLikePhysicalPrinterProblem(initMsg) && retryDelayMs > 0)
                            {
                                Thread.Sleep(retryDelayMs);
                            }

                            if (attempt == maxAttempts)
                            {
                                return new PrinterResult { Bret = false, Message = initMsg };
                            }
                            continue;
                        }

                        // Any exception thrown while building, such as a failed flush before a QR,
                        // goes to the catch below with ContentSent as the flush left it.
                        buildBuffer?.Invoke();
                        // The cut uses cutType 1 and 5 feed lines unless the caller passes other
                        // values.
                        if (cutPaper)
                        {
                            _tmPrinter.CutPaper(cutType, feedLines, ref _sMessage);
                        }

                        // Direct send does not use SendBuffertoPrt or its result object, so
                        // PaperOutAfterPrint is never reported on this path.
                        if (directSend)
                        {
                            // Envío directo del buffer al puerto, sin consultar estado.
                            if (FlushBuffer())
                            {
                                return new PrinterResult { Bret = true, Message = "OK" };
                            }

                            string directFailMsg = string.IsNullOrWhiteSpace(_sMessage)
                                ? "Error enviando a la impresora (envío directo)."
                                : _sMessage;
                            SafeWarn($"TextPrinter => {jobName}: DirectSend FAIL (attempt {attempt}/{maxAttempts}) {TargetLog}. Msg={TruncateForLog(directFailMsg, 400)}");

                            // FlushBuffer has already set ContentSent, so in only-before-content
                            // mode this only logs and then fails. Other modes retry after a pause
                            // unless the message looks physical or the delay is zero.
                            if (attempt < maxAttempts && retryOnlyBeforeContent)
                            {
                                LogNoRetryAfterContent(jobName);
                            }
                            else if (attempt < maxAttempts && !LooksLikePhysicalPrinterProblem(directFailMsg) && retryDelayMs > 0)
                            {
                                Thread.Sleep(retryDelayMs);
                                continue;
                            }

                            return new PrinterResult { Bret = false, Message = directFailMsg };
                        }

                        var printResult = _tmPrinter.SendBuffertoPrt(ref _sMessage);
                        // Se prioriza _sMessage (motivo del fallo) sobre printResult.sMessage.
                        string printMsg = !string.IsNullOrWhiteSpace(_sMessage)
                            ? _sMessage
                            : (!string.IsNullOrWhiteSpace(printResult?.sMessage)
                                ? printResult.sMessage
                                : (printResult != null && printResult.status ? "OK" : "Error de impresión"));

                        // Success can still carry a warning. When the printer object reports paper
                        // out after printing, the result stays successful and has
                        // PaperOutAfterPrint set so callers can tell.
                        if (printResult != null && printResult.status)
                        {
                            if (_tmPrinter.PaperOutAfterPrint)
                            {
                                // Se emitió el ticket pero el rollo quedó vacío: avisar (reponer) sin abortar.
                                SafeWarn($"TextPrinter => {jobName}: PAPEL AGOTADO al terminar {TargetLog}: el ticket salió y el rollo quedó vacío (reponer papel).");
                                return new PrinterResult { Bret = true, PaperOutAfterPrint = true, Message = "OK · papel agotado al terminar" };
                            }
                            return new PrinterResult { Bret = true, Message = "OK" };
                        }

                        SafeWarn($"TextPrinter => {jobName}: Print FAIL (attempt {attempt}/{maxAttempts}) {TargetLog}. Msg={TruncateForLog(printMsg ?? "", 400)}");

                        // Retries only if the printer object still reports no content sent and the
                        // deadline allows. Otherwise execution falls through to the failure return
                        // below.
                        if (attempt < maxAttempts && retryOnlyBeforeContent)
                        {
                            if (!_tmPrinter.ContentSent && PreContentRetryFitsCentreWait(jobClock, retryDelayMs, jobName))
                            {
                                ReleasePortForRetry(jobName, attempt, maxAttempts, retryDelayMs, "Print FAIL");
                                continue;
                            }
                            LogNoRetryAfterContent(jobName);
                        }
                        else if (attempt < maxAttempts)
                        {
                            // Other modes: a message that looks physical, or a zero delay, ends
                            // the job with the failure instead of retrying.
                            if (!LooksLikePhysicalPrinterProblem(printMsg ?? "") && retryDelayMs > 0)
                            {
                                Thread.Sleep(retryDelayMs);
                                continue;
                            }
                        }

                        return new PrinterResult { Bret = false, Message = printMsg };
                    }
                    catch (Exception ex)
                    {
                        // ToString keeps the stack trace for the log, while the returned message
                        // uses only ex.Message.
                        string exMsg = ex.ToString();
                        SafeWarn($"TextPrinter => {jobName}: EX (attempt {attempt}/{maxAttempts}) {TargetLog}. {TruncateForLog(exMsg, 800)}");

                        // In only-before-content mode there is no retry once content has gone out,
                        // because a second attempt could print the ticket twice.
                        if (attempt < maxAttempts && retryOnlyBeforeContent)
                        {
                            if (!_tmPrinter.ContentSent && PreContentRetryFitsCentreWait(jobClock, retryDelayMs, jobName))
                            {
                                ReleasePortForRetry(jobName, attempt, maxAttempts, retryDelayMs, "EX");
                                continue;
                            }

                            if (_tmPrinter.ContentSent)
                            {
                                LogNoRetryAfterContent(jobName);
                            }
                            return new PrinterResult { Bret = false, Message = ex.Message };
                        }

                        // Other modes retry any exception after the pause, without the
                        // physical-problem check. A zero delay makes the exception final.
                        if (attempt < maxAttempts && retryDelayMs > 0)
                        {
                            Thread.Sleep(retryDelayMs);
                            continue;
                        }

                        return new PrinterResult { Bret = false, Message = ex.Message };
                    }
                    finally
                    {
                        // Runs on every exit from the attempt, including continue and return, so
                        // the connection is closed before the next attempt or job.
                        try { _tmPrinter.CloseComm(ref _sMessage); } catch { }
                    }
                }

                return new PrinterResult { Bret = false, Message = "Error de impresión (estado inesperado)." };
            }
        }

        /// <summary>
        /// Closes the port object, when there is one, before the pause, so the port is released
        /// during the wait. The finally block's CloseComm still runs after the continue that
        /// follows.
        /// </summary>
        private void ReleasePortForRetry(string jobName, int attempt, int maxAttempts, int retryDelayMs, string cause)
        {
            try
            {
                if (_tmPrinter.sCommPort != null)
                {
                    _tmPrinter.sCommPort.CloseCommPort();
                }
            }
            catch { }

            // The log names the attempt about to run. For example, after attempt 1 of 2 it logs
            // "REINTENTO 2/2".
            SafeLog($"TextPrinter => {jobName}: REINTENTO {attempt + 1}/{maxAttempts} tras {cause} sin contenido enviado (puerto liberado, pausa {retryDelayMs}ms).");
            if (retryDelayMs > 0)
            {
                Thread.Sleep(retryDelayMs);
            }
        }

        /// <summary>
        /// Indica si un reintento previo al envío de contenido cabe todavía dentro de la espera del Centre.
        /// </summary>
        private bool PreContentRetryFitsCentreWait(Stopwatch jobClock, int retryDelayMs, string jobName)
        {
            // The deadline is 10000 - 7000 = 3000 ms from the start of the job. Example with the
            // 500 ms event-ticket delay: 2400 ms elapsed gives 2900, so the retry runs. 2600 ms
            // elapsed gives 3100, so the retry is refused with a warning.
            long elapsed = jobClock.ElapsedMilliseconds;
            if (elapsed + retryDelayMs <= PreContentRetryDeadlineMs)
            {
                return true;
            }

            SafeWarn($"TextPrinter => {jobName}: SIN REINTENTO: {elapsed}ms desde el inicio; el 2º intento no cabe en la espera del Centre (tope {PreContentRetryDeadlineMs}ms).");
            return false;
        }

        private void LogNoRetryAfterContent(string jobName)
        {
            // Only writes a warning. Callers still return the failure themselves.
            SafeWarn($"TextPrinter => {jobName}: SIN REINTENTO: el contenido ya se empezó a enviar a la impresora (no se duplica).");
        }

        private void SafeWarn(string message)
        {
            // Warnings go to the log callback when no warn callback was given, and exceptions from
            // either callback are swallowed.
            try { var w = _warn ?? _log; w?.Invoke(message); } catch { }
        }

        /// <summary>
        /// Imprime un QR dentro del ticket. Si hay texto pendiente en _tmPrinter.sStringout, se envía antes del QR.
        /// </summary>
        private void PrintQrInTicket(string qrData)
        {
            // Flushing first keeps the text printed before the QR. If the flush or the barcode
            // call fails, this throws with the printer's message, or a fixed text when the message
            // is blank, and RunTmPrintJob's catch handles it.
            if (!string.IsNullOrEmpty(_tmPrinter.sStringout) && !FlushBuffer())
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(_sMessage)
                    ? "Error enviando texto previo al QR."
                    : _sMessage);
            }

            // Only the boolean result is checked. Whatever the call writes into _sMessage becomes
            // the exception text.
            if (!_tmPrinter.Print2DBarcode(qrData, ref _sMessage))
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(_sMessage)
                    ? "Error imprimiendo QR del ticket."
                    : _sMessage);
            }
        }
    }
}
