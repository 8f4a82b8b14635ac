/*
 * Drives a card payment terminal over a serial port. It opens, closes and resets the port, and
 * wraps each request as STX, the ASCII payload, ETX and an XOR check byte. After sending, it waits
 * for the terminal's ACK, then reads, splits, checks and acknowledges the reply frames. The port
 * operations (ping, sale, annulment, last-sale query and settlement) each take _ioLock, so on one
 * instance they run one at a time over the shared PinPadPort. Most of them first drain and ACK
 * frames left from earlier exchanges, clear the buffers, write the request and poll BytesToRead in
 * 100 ms steps. Every failure ends in FinishFailure, which records a stage in LastFailureStage and
 * turns a non-positive code into 99.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WorkerServiceTotem.Pos;

namespace WorkerServiceTotem.Drivers
{
    /// <summary>
    /// Driver serie del PinPad IM30.
    ///
    /// Protocolo:
    ///   • Trama: STX(0x02) + payload + ETX(0x03) + LRC. Ver BuildFrameBytes / PrepararTrama.
    ///   • LRC: XOR de los bytes del payload + ETX al armar (ver CalcCRC).
    ///   • Venta: 0200 → ACK → 0900 intermedios → 0210 (RetCode 00 = aprobada / otro = no aprobada).
    ///     La respuesta puede llegar en varias lecturas; SplitFrames arma las tramas completas.
    /// </summary>

    public class IM30 : IDisposable
    {
        /// <summary>
        /// Up to 4 open attempts. After a transient failure the wait starts at 400 ms and doubles,
        /// so the sleeps are 400, 800 and 1600 ms (2.8 s in all) before the fourth attempt. A
        /// failure on that fourth attempt ends the loop without sleeping.
        /// </summary>
        private const int OpenRetryMaxAttempts = 4;
        private const int OpenRetryInitialBackoffMs = 400;

        /// <summary>
        /// The frame delimiters as chars are used when scanning received text (SplitFrames and the
        /// STX check during the ACK wait). Outgoing frames write the same values as bytes in
        /// BuildFrameBytes.
        /// </summary>
        private const char Stx = '\u0002';
        private const char Etx = '\u0003';

        /// <summary>Paso de polling de los bucles de espera.</summary>
        private const int PollSleepMs = 100;

        /// <summary>Reintentos del WAIT_ACK (~2 s con PollSleepMs=100).</summary>
        private const int AckWaitRetries = 20;

        /// <summary>Reintentos del WAIT_ACK de operaciones administrativas.</summary>
        private const int AckWaitRetriesAdmin = 50;

        /// <summary>Tope de la espera de respuesta de venta (~95 s con PollSleepMs=100).</summary>
        private const int SaleResponseRetries = 950;

        /// <summary>Tiempo máximo de espera del ACK de la orden de venta.</summary>
        private const int SaleAckWaitMs = 6000;

        /// <summary>Reenvíos máximos de la orden de venta cuando el terminal responde NAK.</summary>
        private const int SaleNakResends = 2;

        /// <summary>Reintentos del WAIT_RESP de operaciones administrativas (1200 anulación, 0500 cierre).</summary>
        private const int AdminResponseRetries = 600;

        /// <summary>Reintentos del WAIT_RESP de consulta de última venta (~10 s).</summary>
        private const int LastSaleResponseRetries = 100;

        /// <summary>Gracia, en ms desde el último 0900 con Code 92/93, que se le da al 0210.</summary>
        private const int FinalIntermediateGraceMs = 10000;

        /// <summary>Stages de timeout de la venta cuando el último intermedio fue Code 92/93 (ver TimeoutStage).</summary>
        public const string StageDeclinedNoResponse = "declined_no_response";
        /// <summary>
        /// TimeoutStage returns this when the last intermediate code was 92. It is public like
        /// StageDeclinedNoResponse, so callers can compare LastFailureStage with it.
        /// </summary>
        public const string StageReaderNotConnected = "reader_not_connected";
        /// <summary>
        /// OpenCommPort reads both values on every open, building the name "COM" + CommPort and
        /// setting BaudRate. They must therefore be set before PinpadOpen, and a later change only
        /// takes effect at the next open.
        /// </summary>
        public int CommPort;
        public int BaudRate;

        /// <summary>Callbacks para loguear/warnear (paso, mensaje). Si no se conectan, el driver
        /// no escribe nada.</summary>
        public Action<string, string> OnLog;
        /// <summary>
        /// OnWarn receives the stale-0210 verdicts from DrainAndAckStaleFrames and the daily
        /// link-recovery counts from CountLinkRecovery. Exceptions thrown by the callback are
        /// swallowed at both call sites.
        /// </summary>
        public Action<string, string> OnWarn;

        /// <summary>Código intermedio (0900) recibido durante la última venta, null si ninguno.</summary>
        public int? LastIntermediateCode { get; private set; }

        /// <summary>Momento (UTC) del último código intermedio recibido — null si ninguno.</summary>
        public DateTime? LastIntermediateAtUtc { get; private set; }

        /// <summary>Lista de los puertos serie presentes en el SO para el diagnóstico de Open.
        /// Nunca lanza: devuelve "?" + tipo de excepción si GetPortNames falla.</summary>
        private static string PuertosPresentes()
        {
            // The joined list only goes into LastOpenDiag after a failed open, e.g. "COM1,COM3".
            try { return string.Join(",", SerialPort.GetPortNames()); }
            catch (Exception e) { return "?" + e.GetType().Name; }
        }

        /// <summary>Puertos COM presentes en el SO, ordenados por el número que sigue al prefijo
        /// "COM" (COM2 antes que COM10); los que no tienen sufijo numérico van al final. Nunca
        /// lanza: lista vacía si GetPortNames falla.</summary>
        public static string[] PuertosEnumerados()
        {
            try
            {
                // "COM2" sorts on 2 and "COM10" on 10, so COM2 comes first. A name whose text
                // after the first three characters is not a number gets int.MaxValue and goes
                // last, with ties ordered by name ignoring case. ToArray runs the whole query
                // inside the try, so an exception while sorting also yields the empty array.
                return SerialPort.GetPortNames()
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(p => int.TryParse(p.AsSpan(3), out int n) ? n : int.MaxValue)
                    .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>Acota y aplana un texto para incluirlo en el diagnóstico de una sola línea
        /// (OpenDiag/PingDiag) sin reventar el log ni meter saltos de línea.</summary>
        private static string Acota(string s, int max)
        {
            // Null, empty or whitespace text yields "", so the diagnostic keeps its quotes with
            // nothing between them.
            if (string.IsNullOrWhiteSpace(s))
            {
                return "";
            }
            s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Example: a 120-character message with max 90 becomes its first 90 characters plus
            // "…", 91 characters in all.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        /// <summary>
        /// Opens the port under _ioLock only when it is not already open, then checks IsOpen again
        /// instead of trusting OpenCommPort's return value. True means the port is open now,
        /// whether it was opened here or before. The details of a failed open stay in LastOpenDiag.
        /// </summary>
        public bool PinpadOpen()
        {
            lock (_ioLock)
            {
                 {
                    write_log("PinPadOpen", "Open Com Port");
                    if (!PinPadPort.IsOpen)
                    {
                        OpenCommPort();
                    }

                    if (!PinPadPort.IsOpen)
                    {
                        write_log("PinPadOpen", "Can't open com port");
                        return false;
                    }
                    else
                    {
                        // Logging BytesToRead right after the open shows whether the terminal
                        // already had data waiting, which the next operation's drain will consume.
                        write_log("PinPadOpen", "Port opened successfully. PortName=" + PinPadPort.PortName + " BaudRate=" + PinPadPort.BaudRate.ToString() + " BytesToRead=" + SafeBytesToRead().ToString());
                        return true;
                    }                
                }
            }
        }

        /// <summary>
        /// Closes the port under _ioLock. The result is true whenever the port ends up closed,
        /// including when it was never open.
        /// </summary>
        public bool PinpadClose()
        {
            lock (_ioLock)
            {
                {
                    write_log("PinPadClose", "Closing Com Port");
                    if (PinPadPort.IsOpen)
                    {
                        try
                        {
                            PinPadPort.Close();
                        }
                        catch (Exception ex)
                        {
                            // Si Close falla, se descarta la instancia y se fuerzan los
                            // finalizadores para soltar el handle del COM.
                            write_log("PinPadClose", "Close ex=" + ex.GetType().Name + ": " + ex.Message + " — se descarta la instancia y se libera el handle.");
                            try { PinPadPort.Dispose(); } catch { }
                            // The new SerialPort starts with default settings. OpenCommPort
                            // reapplies the name, speed, parity, data bits and stop bits on every
                            // open, so those defaults never reach the terminal.
                            PinPadPort = new SerialPort();
                            LiberarHandleRetenido();
                            return true;
                        }
                    }

                    // After a Close that did not throw, this check decides the result. The path
                    // where Close threw has already returned true above.
                    if (PinPadPort.IsOpen)
                    {
                        write_log("PinPadClose", "Can't close Com Port");
                        return false;
                    }
                    else
                    {
                        write_log("PinPadClose", "Port closed successfully.");
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Indica los stages en que el enlace serie quedó muerto (puerto caído o fallo de escritura).
        /// </summary>
        public static bool EsEnlaceMuerto(string stage) =>
            stage == "port_lost"
            || stage == "write_frame_exception"
            || stage == "write_validation_exception";

        /// <summary>
        /// Fuerza el cierre del puerto serie y recrea la instancia de SerialPort cuando el PinPad
        /// deja de responder. La reapertura con reintentos + backoff la hace OpenCommPort.
        /// </summary>
        public void ForceResetPort()
        {
            // Holding _ioLock keeps the reset from cutting into a sale or other port operation on
            // another thread: a running operation finishes first, and operations that arrive later
            // wait for the reset.
            lock (_ioLock)
            {
                write_log("ForceResetPort", "Forzando reset del puerto serie por timeout/error irrecuperable.");
                try
                {
                    if (PinPadPort != null)
                    {
                        if (PinPadPort.IsOpen)
                        {
                            // Pending bytes from the unresponsive terminal are discarded before
                            // Close. Each call has its own catch, so one failure does not skip the
                            // later steps.
                            try { PinPadPort.DiscardInBuffer(); } catch { }
                            try { PinPadPort.DiscardOutBuffer(); } catch { }
                            try { PinPadPort.Close(); } catch (Exception clost) { write_log("ForceResetPort", "Close ex=" + clost.Message); }
                        }

                        try { PinPadPort.Dispose(); } catch { }
                    }

                    // The old instance is disposed and replaced rather than reopened.
                    // LiberarHandleRetenido then runs pending finalizers before the next
                    // OpenCommPort.
                    PinPadPort = new SerialPort();
                    LiberarHandleRetenido();
                    write_log("ForceResetPort", "Puerto cerrado, instancia recreada. Esperando liberación del OS.");
                }
                catch (Exception ex)
                {
                    write_log("ForceResetPort", "Excepción al resetear: " + ex.Message);
                    // Even when the reset throws, PinPadPort is replaced, so later calls have a
                    // fresh instance to configure.
                    try { PinPadPort = new SerialPort(); } catch { }
                }
                finally
                {
                    // The 800 ms pause runs on every path while _ioLock is held, so an operation
                    // queued on the lock starts at least 800 ms later. The port stays closed until
                    // PinpadOpen is called.
                    Thread.Sleep(800);
                    write_log("ForceResetPort", "Reset completado. La reapertura con backoff la hace OpenCommPort.");
                }
            }
        }

        /// <summary>Fuerza la recolección y los finalizadores pendientes para soltar un handle del
        /// COM que quedó retenido por una instancia descartada.</summary>
        private void LiberarHandleRetenido()
        {
            // Collect, wait for finalizers, then collect again. The first pass queues unreachable
            // objects such as a discarded SerialPort for finalization, the wait lets those
            // finalizers run, and the second pass reclaims what they freed. The calling thread
            // blocks for the whole sequence, and its duration is logged.
            DateTime startedUtc = DateTime.UtcNow;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            write_log("LiberarHandle", "Finalizadores forzados en " + ElapsedMs(startedUtc).ToString() + " ms para soltar un handle del COM retenido.");
        }

        /// <summary>
        /// Ping entry point: it runs SendTest under _ioLock. SendTest does not take the lock
        /// itself.
        /// </summary>
        public bool PinPadPool(ref string TrxRespData, ref int RetCode) {
            lock (_ioLock)
            {
                return SendTest(ref TrxRespData, ref RetCode);
            }
        }
        /// <summary>
        /// Runs one sale. It drains stale frames, sends 0200, waits up to SaleAckWaitMs for ACK and
        /// resends on NAK. It then reads frames until a 0210 with a matching check byte arrives,
        /// sending ACK or NAK for each frame other than a 0900. It returns true once a 0210 return
        /// code is parsed, whatever its value, and false with LastFailureStage set otherwise.
        /// </summary>
        public bool SendSale(int iamount_, string scard_, int iTicketNo, int iTipAmount, string scommercecode, string sCommerceName, string scuit, ref string TrxRespData, ref int RetCode)
        {
            lock (_ioLock)
            {
                DateTime startedUtc = DateTime.UtcNow;
                TrxRespData = string.Empty;
                // 99 is the default failure code. It stays unless a return code is parsed from the
                // 0210.
                RetCode = 99;
                LastFailureStage = null;
                // The intermediate state is reset for each sale, so TimeoutStage and the grace
                // window react only to 0900 frames from this sale.
                LastIntermediateCode = null;
                LastIntermediateAtUtc = null;

                write_log("SendSale", "START amount=" + iamount_.ToString("000000000") + " ticket=" + iTicketNo.ToString("000000") + " com=" + CommPort.ToString() + " baud=" + BaudRate.ToString() + " portOpen=" + PinPadPort.IsOpen.ToString() + " preBytes=" + SafeBytesToRead().ToString());

                // Draining before ClearBuffers lets an unread 0210 from an earlier cycle be ACKed
                // and reported through OnWarn before the buffers are wiped.
                DrainAndAckStaleFrames("SendSale");

                // Example: amount 1500 and ticket 42 give "0200|000001500|000042|1|1".
                string data = "0200|" + iamount_.ToString("000000000") + "|" + iTicketNo.ToString("000000") + "|1|1";
                byte lrc = CalcCRC(data, true);
                byte[] frame = BuildFrameBytes(data, lrc);

                // The buffers are cleared after the drain and right before the write, so later
                // bytes belong to this exchange.
                ClearBuffers("SendSale");
                write_log("SendSale", "TX logical=" + data + " frameLen=" + frame.Length.ToString() + " hex=" + BytesToHex(frame, frame.Length, 1));

                bool ackOk = false;
                int nakResends = 0;
                // Holds an STX that arrived in place of the ACK. It seeds pendingData so the reply
                // frame it starts is not lost.
                string ackExceso = string.Empty; // inicio de trama que llegó sin ACK previo
                // WriteSaleFrame has already recorded write_frame_exception through FinishFailure,
                // so returning false here is all that is left to do.
                if (!WriteSaleFrame("SendSale", frame, attempt: 1, startedUtc, ref TrxRespData, ref RetCode))
                {
                    return false;
                }

                // The ACK window is measured from the last write, and each NAK resend resets
                // ackWaitStartedUtc. Three writes can therefore wait up to about 18 s in total.
                DateTime ackWaitStartedUtc = DateTime.UtcNow;
                while (!ackOk)
                {
                    // The time left sets the poll count: 6000 ms left gives WaitForData 61
                    // retries, and 250 ms left gives 3.
                    long ackRemainingMs = SaleAckWaitMs - (long)(DateTime.UtcNow - ackWaitStartedUtc).TotalMilliseconds;
                    if (ackRemainingMs <= 0)
                    {
                        break;
                    }

                    // Si en lugar del ACK llega un STX, la trama de respuesta vino sin ACK previo:
                    // la orden se da por aceptada y el STX se antepone a la lectura de la respuesta.
                    int ackWaitRetriesUsed = WaitForData((int)(ackRemainingMs / PollSleepMs) + 1, PollSleepMs);
                    int ackBytesPending = SafeBytesToRead();
                    long ackElapsedMs = (long)(DateTime.UtcNow - ackWaitStartedUtc).TotalMilliseconds;
                    write_log("SendSale", "WAIT_ACK elapsedMs=" + ackElapsedMs.ToString() + " retries=" + ackWaitRetriesUsed.ToString() + " bytes=" + ackBytesPending.ToString());

                    // 0 means the window ran out with nothing received, and -1 means the port
                    // could not be read. Both stop the wait here and end below as
                    // wait_ack_timeout_or_no_ack.
                    if (ackBytesPending <= 0)
                    {
                        break;
                    }

                    byte ackSignal;
                    try
                    {
                        ackSignal = (byte)PinPadPort.ReadByte();
                    }
                    catch (Exception readAckEx)
                    {
                        write_log("SendSale", "FAIL stage=read_ack ex=" + readAckEx.GetType().Name + ": " + readAckEx.Message);
                        return FinishFailure("SendSale", startedUtc, "read_ack_exception", ref TrxRespData, ref RetCode);
                    }

                    // Throughout this driver, the byte value 6 is ACK and 21 is NAK, both when
                    // writing and when comparing.
                    if (ackSignal == 6)
                    {
                        ackOk = true;
                        write_log("SendSale", "WAIT_ACK ok elapsedMs=" + ackElapsedMs.ToString() + " byte=ACK");
                    }
                    else if (ackSignal == 21)
                    {
                        // SaleNakResends = 2 allows two resends, so the third NAK fails the sale
                        // with wait_ack_nak.
                        if (nakResends >= SaleNakResends)
                        {
                            write_log("SendSale", "WAIT_ACK nak sin más reenvíos elapsedMs=" + ackElapsedMs.ToString());
                            return FinishFailure("SendSale", startedUtc, "wait_ack_nak", ref TrxRespData, ref RetCode);
                        }

                        nakResends++;
                        write_log("SendSale", "WAIT_ACK nak elapsedMs=" + ackElapsedMs.ToString() + " — el terminal no aceptó la orden; reenvío #" + nakResends.ToString());
                        if (!WriteSaleFrame("SendSale", frame, attempt: nakResends + 1, startedUtc, ref TrxRespData, ref RetCode))
                        {
                            return false;
                        }

                        ackWaitStartedUtc = DateTime.UtcNow;
                        continue;
                    }
                    else if (ackSignal == 0x02)
                    {
                        ackOk = true;
                        ackExceso = Stx.ToString();
                        write_log("SendSale", "WAIT_ACK trama sin ACK previo elapsedMs=" + ackElapsedMs.ToString() + " — orden aceptada, se sigue.");
                    }
                    else
                    {
                        // Any other byte is dropped, and reading continues within the same ACK
                        // window.
                        write_log("SendSale", "WAIT_ACK byte suelto ignorado elapsedMs=" + ackElapsedMs.ToString() + " byte=" + ByteToHex(ackSignal));
                    }
                }

                if (!ackOk)
                {
                    return FinishFailure("SendSale", startedUtc, "wait_ack_timeout_or_no_ack", ref TrxRespData, ref RetCode);
                }

                DateTime responseWaitStartedUtc = DateTime.UtcNow;
                write_log("SendSale", "WAIT_RESP start");

                // Presupuesto de la espera: arranca en SaleResponseRetries (95 s) y, tras un 0900
                // con Code 92/93, se acota a FinalIntermediateGraceMs desde ese intermedio.
                long sendSaleBudgetMs = SaleResponseRetries * (long)PollSleepMs;
                string responseData = string.Empty;
                bool responseOk = false;
                // pendingData carries an incomplete frame at the end of one read into the next
                // one. It starts with the STX kept from the ACK wait, if any.
                string pendingData = ackExceso;
                int crcRetries = 0;
                while (!responseOk)
                {
                    // The time left is recomputed on each pass. budgetStage is also the failure
                    // stage on timeout, so after a 92 or 93 the sale ends as reader_not_connected
                    // or declined_no_response instead of wait_response_timeout.
                    long remainingMs = sendSaleBudgetMs - (long)(DateTime.UtcNow - responseWaitStartedUtc).TotalMilliseconds;
                    string budgetStage = TimeoutStage();
                    if (budgetStage != "wait_response_timeout" && LastIntermediateAtUtc.HasValue)
                    {
                        // Example: with the 95 000 ms budget, a Code 93 received 30 s into the
                        // wait caps the rest at 10 s from that intermediate. The wait then ends
                        // near 40 s unless the 0210 comes first. A later numeric code other than
                        // 92/93 replaces the 93 and lifts the cap again.
                        remainingMs = Math.Min(remainingMs, FinalIntermediateGraceMs - (long)(DateTime.UtcNow - LastIntermediateAtUtc.Value).TotalMilliseconds);
                    }
                    if (remainingMs <= 0)
                    {
                        return FinishFailure("SendSale", startedUtc, budgetStage, ref TrxRespData, ref RetCode);
                    }

                    // The +1 keeps at least one poll even when under 100 ms remain.
                    int retriesLeft = (int)(remainingMs / PollSleepMs) + 1;
                    int waitRetriesUsed = WaitForData(retriesLeft, PollSleepMs);
                    int pendingData_ = SafeBytesToRead();
                    write_log("SendSale", "WAIT_RESP end elapsedMs=" + ElapsedMs(responseWaitStartedUtc).ToString() + " retries=" + waitRetriesUsed.ToString() + " bytes=" + pendingData_.ToString());

                    if (pendingData_ <= 0)
                    {
                        // -1 means the port could not be read and is reported as port_lost, which
                        // EsEnlaceMuerto treats as a dead link. 0 means the budget ran out.
                        return FinishFailure("SendSale", startedUtc, pendingData_ < 0 ? "port_lost" : budgetStage, ref TrxRespData, ref RetCode);
                    }

                    // The leftover from the previous read goes first, so a frame split across two
                    // reads is joined again before SplitFrames runs.
                    string rawResponse = pendingData + ReadAllAvailable("SendSale");
                    pendingData = string.Empty;
                    if (string.IsNullOrEmpty(rawResponse))
                    {
                        return FinishFailure("SendSale", startedUtc, "wait_response_empty_after_bytes", ref TrxRespData, ref RetCode);
                    }
                    write_log("SendSale", "RX len=" + rawResponse.Length.ToString() + " hex=" + StrToHex(rawResponse, 0));
                    // SplitFrames moves any incomplete frame at the end into pendingData, and the
                    // complete frames before it are handled in order.
                    foreach (string responseFrame in SplitFrames(rawResponse, "SendSale", out pendingData))
                    {
                        // SplitFrames returns text with no STX as one chunk. That chunk is counted
                        // as a link recovery and skipped.
                        if (responseFrame.Length == 0 || responseFrame[0] != Stx)
                        {
                            // Bytes sin start byte: se descartan y se sigue esperando la respuesta.
                            write_log("SendSale", "STRAY_BYTES len=" + responseFrame.Length.ToString() + " hex=" + StrToHex(responseFrame, 0) + " — ignorados, se sigue esperando 0210.");
                            CountLinkRecovery("SendSale", "bytes_sueltos");
                            continue;
                        }

                        // La función son los 4 caracteres que siguen al STX.
                        string responseFunction = responseFrame.Length >= 5 ? responseFrame.Substring(1, 4) : "";
                        if (responseFunction == "0900")
                        {
                            // Intermedio del terminal: se registra el código y, si es 92/93, la
                            // espera del 0210 pasa a acotarse por FinalIntermediateGraceMs.
                            string responseCode = responseFrame.Length >= 8 ? responseFrame.Substring(6, 2) : "";
                            // A non-numeric code leaves LastIntermediateCode and its timestamp
                            // unchanged, so it neither starts nor restarts the grace window.
                            int? intermediateCode = int.TryParse(responseCode, out int parsedCode) ? parsedCode : null;
                            if (intermediateCode != null)
                            {
                                LastIntermediateCode = intermediateCode;
                                LastIntermediateAtUtc = DateTime.UtcNow;
                            }
                            string stepLabel = intermediateCode != null ? PosIntermediateSteps.Describe(intermediateCode.Value) : "sin código";
                            string sendSaleElapsedMs = ElapsedMs(responseWaitStartedUtc).ToString();
                            // This flag only shapes the log text. The real cap is applied at the
                            // top of the loop through TimeoutStage.
                            bool willEndBudget = intermediateCode is 92 or 93;
                            write_log("SendSale", "INTERMEDIATE code=" + responseCode + " " + stepLabel + " elapsedMs=" + sendSaleElapsedMs + (willEndBudget ? " · el terminal cerró la venta: gracia de " + FinalIntermediateGraceMs + " ms para el 0210" : ""));

                            continue;
                        }

                        // The check byte is the last character. Everything before it, from STX
                        // through ETX, goes to CalcCRC without adding another ETX.
                        string ackFrame = responseFrame.Substring(0, responseFrame.Length - 1);
                        char ackLrc = responseFrame[responseFrame.Length - 1];
                        char calcCrc = Convert.ToChar(CalcCRC(ackFrame, false));
                        bool crcIsOk = calcCrc == ackLrc;
                        write_log("SendSale", "CRC calc=" + StrToHex(calcCrc.ToString(), 0) + " recv=" + StrToHex(ackLrc.ToString(), 0) + " ok=" + crcIsOk.ToString());

                        // The validation byte is sent for every checked frame, including ones that
                        // are not 0210, before its function is looked at.
                        byte validation = crcIsOk ? (byte)6 : (byte)21;
                        try
                        {
                            var ackBytes = new byte[] { validation };
                            PinPadPort.Write(ackBytes, 0, 1);
                            write_log("SendSale", "TX validation=" + (crcIsOk ? "ACK" : "NAK") + " hex=" + BytesToHex(ackBytes, 1, 1));
                        }
                        catch (Exception writeValEx)
                        {
                            write_log("SendSale", "FAIL stage=write_validation ex=" + writeValEx.GetType().Name + ": " + writeValEx.Message);
                            return FinishFailure("SendSale", startedUtc, "write_validation_exception", ref TrxRespData, ref RetCode);
                        }

                        if (!crcIsOk)
                        {
                            // El NAK enviado arriba pide al terminal que retransmita la trama.
                            if (responseFunction != "0210")
                            {
                                write_log("SendSale", "CRC_FAIL_NON_SALE func=" + responseFunction + " len=" + responseFrame.Length.ToString() + " — NAK enviado, se sigue esperando 0210.");
                                continue;
                            }

                            crcRetries++;
                            write_log("SendSale", "CRC_FAIL_SALE #" + crcRetries.ToString() + " len=" + responseFrame.Length.ToString() + " — NAK enviado, se espera la retransmisión del 0210.");
                            CountLinkRecovery("SendSale", "0210_corrupto");

                            // crcRetries counts across the whole wait, not just in a row. The
                            // first two bad 0210 frames get a NAK and the wait goes on; the third
                            // returns crc_invalid.
                            if (crcRetries < 3)
                            {
                                continue;
                            }

                            return FinishFailure("SendSale", startedUtc, "crc_invalid", ref TrxRespData, ref RetCode);
                        }

                        // Only a 0210 with a matching check byte ends the wait. Other frames were
                        // already ACKed above and are skipped.
                        if (responseFunction != "0210")
                        {
                            write_log("SendSale", "UNEXPECTED_FRAME func=" + responseFunction + " len=" + responseFrame.Length.ToString() + " — no es respuesta de venta; descartado, se sigue esperando 0210.");
                            continue;
                        }

                        // The break leaves any further frames from the same read unexamined, and
                        // the DiscardInBuffer below also drops bytes still buffered.
                        responseData = responseFrame;
                        responseOk = true;
                        break;
                    }
                }

                // Eight characters are needed to reach the code at indices 6–7.
                if (responseData.Length < 8)
                {
                    return FinishFailure("SendSale", startedUtc, "response_too_short_for_retcode", ref TrxRespData, ref RetCode);
                }

                // Example: a 0210 whose code field is "05" gives RetCode 5 and a true return.
                // Transport success and approval are separate results.
                string retCodeRaw = responseData.Substring(6, 2);
                if (!Int32.TryParse(retCodeRaw, out int rc))
                {
                    write_log("SendSale", "FAIL stage=parse_retcode raw=" + retCodeRaw + " responseLen=" + responseData.Length.ToString());
                    return FinishFailure("SendSale", startedUtc, "parse_retcode_failed", ref TrxRespData, ref RetCode);
                }

                RetCode = rc;
                write_log("SendSale", "PARSE retCodeRaw=" + retCodeRaw + " retCode=" + RetCode.ToString());

                if (RetCode == 0)
                {
                    if (responseData.Length < 4)
                    {
                        return FinishFailure("SendSale", startedUtc, "response_too_short_for_payload", ref TrxRespData, ref RetCode);
                    }
                    // Substring(1, Length - 3) strips the STX at the front and the ETX plus check
                    // byte at the end. A 20-character frame yields its 17 characters starting at
                    // index 1.
                    TrxRespData = responseData.Substring(1, responseData.Length - 3);
                }
                else
                {
                    TrxRespData = responseData.Length >= 4 ? responseData.Substring(1, responseData.Length - 3) : string.Empty;
                }

                try
                {
                    // The buffers are cleared after the exchange. The 1 s sleep below delays the
                    // return while _ioLock is still held, so the next operation starts at least 1
                    // s later.
                    PinPadPort.DiscardInBuffer();
                    PinPadPort.DiscardOutBuffer();
                }
                catch { }

                Thread.Sleep(1000);

                write_log("SendSale", "END transportOk=True retCode=" + RetCode.ToString() + " respLen=" + responseData.Length.ToString() + " dataLen=" + (TrxRespData?.Length ?? 0).ToString() + " totalElapsedMs=" + ElapsedMs(startedUtc).ToString() + " data=" + TrxRespData);
                return true;
            }
        }
        /// <summary>
        /// Annuls an earlier operation by number. It drains stale frames, checks the number and
        /// sends 1200 with it as six digits, writing up to three times and waiting about 2 s each
        /// time for an ACK. It then makes one read of the reply, whose check byte decides between
        /// ACK and NAK. True means a return code was parsed into RetCode.
        /// </summary>
        public bool SendAnnulment(int operationNumber, ref string TrxRespData, ref int RetCode)
        {
            lock (_ioLock)
            {
                DateTime startedUtc = DateTime.UtcNow;
                TrxRespData = string.Empty;
                RetCode = 99;
                LastFailureStage = null;

                DrainAndAckStaleFrames("SendAnnulment");

                // The field is six digits wide, so 1 to 999999 are accepted; 42 is sent as
                // "1200|000042|". The check runs after the drain. It sets LastFailureStage
                // directly, without FinishFailure, and RetCode stays 99.
                if (operationNumber < 1 || operationNumber > 999999)
                {
                    LastFailureStage = "validate_operation_number";
                    write_log("SendAnnulment", "FAIL stage=validate_operation_number value=" + operationNumber.ToString());
                    return false;
                }

                string operationNumberText = operationNumber.ToString("000000");
                string data = "1200|" + operationNumberText + "|";
                byte[] frame = PrepararTrama("SendAnnulment", data);

                bool ackOk = false;
                // Silence and a byte other than ACK both lead to another write on the next
                // attempt. After three attempts without an ACK, the method fails.
                for (int attempt = 1; attempt <= 3 && !ackOk; attempt++)
                {
                    PinPadPort.Write(frame, 0, frame.Length);
                    write_log("SendAnnulment", "TX attempt=" + attempt.ToString() + " sent.");

                    int retriesUsed = WaitForData(AckWaitRetries, PollSleepMs);
                    int pendingData = SafeBytesToRead();
                    write_log("SendAnnulment", "WAIT_ACK attempt=" + attempt.ToString() + " retries=" + retriesUsed.ToString() + " bytes=" + pendingData.ToString());

                    if (pendingData > 0)
                    {
                        byte ackSignal = (byte)PinPadPort.ReadByte();
                        if (ackSignal == 6)
                        {
                            ackOk = true;
                            write_log("SendAnnulment", "WAIT_ACK ok byte=ACK");
                        }
                        else
                        {
                            write_log("SendAnnulment", "WAIT_ACK not_ack byte=" + ByteToHex(ackSignal));
                        }
                    }
                }

                if (!ackOk)
                {
                    return FinishFailure("SendAnnulment", startedUtc, "wait_ack_timeout_or_no_ack", ref TrxRespData, ref RetCode);
                }

                // 600 retries at 100 ms give about 60 s for the reply.
                int responseBytes = EsperarRespuesta("SendAnnulment", AdminResponseRetries);
                if (responseBytes <= 0)
                {
                    return FinishFailure("SendAnnulment", startedUtc, NoDataStage(responseBytes), ref TrxRespData, ref RetCode);
                }

                // All the buffered text is treated as one frame, and nine characters is the
                // shortest reply accepted here.
                string rawResponse = ReadAllAvailable("SendAnnulment");
                if (string.IsNullOrEmpty(rawResponse) || rawResponse.Length < 9)
                {
                    return FinishFailure("SendAnnulment", startedUtc, "response_too_short", ref TrxRespData, ref RetCode);
                }

                // The validation byte goes out before the result is checked, so the terminal gets
                // a NAK for a bad check byte before the method returns crc_invalid.
                bool crcOk = CrcRespuestaOk("SendAnnulment", rawResponse);
                EnviarValidacion("SendAnnulment", crcOk);
                if (!crcOk)
                {
                    return FinishFailure("SendAnnulment", startedUtc, "crc_invalid", ref TrxRespData, ref RetCode);
                }

                if (!TryRetCode(rawResponse, out int retCode))
                {
                    return FinishFailure("SendAnnulment", startedUtc, "parse_retcode_failed", ref TrxRespData, ref RetCode);
                }

                RetCode = retCode;
                // The same trimming as in SendSale: STX removed at the front, ETX and the check
                // byte at the end. The 1 s sleep below runs while _ioLock is held.
                TrxRespData = rawResponse.Substring(1, rawResponse.Length - 3);

                Thread.Sleep(1000);

                write_log("SendAnnulment", "END transportOk=True retCode=" + RetCode.ToString() + " respLen=" + rawResponse.Length.ToString() + " totalElapsedMs=" + ElapsedMs(startedUtc).ToString() + " data=" + TrxRespData);
                return true;
            }
        }

        /// <summary>
        /// Consulta la última venta (función 0250, respuesta 0260).
        /// </summary>
        public bool SendLastSale(ref string TrxRespData, ref int RetCode)
        {
            // Queries the last sale with 0250 and accepts only a 0260 reply. Write and read errors
            // end through FinishFailure as write_frame_exception, read_ack_exception or
            // write_validation_exception.
            lock (_ioLock)
            {
                DateTime startedUtc = DateTime.UtcNow;
                TrxRespData = string.Empty;
                RetCode = 99;

                write_log("SendLastSale", "START com=" + CommPort.ToString() + " baud=" + BaudRate.ToString() + " portOpen=" + (PinPadPort?.IsOpen ?? false).ToString() + " preBytes=" + SafeBytesToRead().ToString());

                DrainAndAckStaleFrames("SendLastSale");

                string data = "0250|";
                byte[] frame = PrepararTrama("SendLastSale", data);

                bool ackOk = false;
                for (int attempt = 1; attempt <= 3 && !ackOk; attempt++)
                {
                    try { PinPadPort.Write(frame, 0, frame.Length); }
                    catch (Exception writeEx)
                    {
                        write_log("SendLastSale", "FAIL stage=write_frame attempt=" + attempt.ToString() + " ex=" + writeEx.GetType().Name + ": " + writeEx.Message);
                        return FinishFailure("SendLastSale", startedUtc, "write_frame_exception", ref TrxRespData, ref RetCode);
                    }
                    write_log("SendLastSale", "TX attempt=" + attempt.ToString() + " sent.");

                    int retriesUsed = WaitForData(AckWaitRetries, PollSleepMs);
                    int pendingData = SafeBytesToRead();
                    write_log("SendLastSale", "WAIT_ACK attempt=" + attempt.ToString() + " retries=" + retriesUsed.ToString() + " bytes=" + pendingData.ToString());

                    if (pendingData > 0)
                    {
                        byte ackSignal;
                        try { ackSignal = (byte)PinPadPort.ReadByte(); }
                        catch (Exception readAckEx)
                        {
                            write_log("SendLastSale", "FAIL stage=read_ack attempt=" + attempt.ToString() + " ex=" + readAckEx.GetType().Name + ": " + readAckEx.Message);
                            return FinishFailure("SendLastSale", startedUtc, "read_ack_exception", ref TrxRespData, ref RetCode);
                        }
                        if (ackSignal == 6)
                        {
                            ackOk = true;
                            write_log("SendLastSale", "WAIT_ACK ok byte=ACK");
                        }
                        else
                        {
                            write_log("SendLastSale", "WAIT_ACK not_ack byte=" + ByteToHex(ackSignal));
                        }
                    }
                }

                if (!ackOk)
                {
                    return FinishFailure("SendLastSale", startedUtc, "wait_ack_timeout_or_no_ack", ref TrxRespData, ref RetCode);
                }

                // LastSaleResponseRetries = 100 gives about 10 s for the reply.
                int responseBytes = EsperarRespuesta("SendLastSale", LastSaleResponseRetries);
                if (responseBytes <= 0)
                {
                    return FinishFailure("SendLastSale", startedUtc, NoDataStage(responseBytes), ref TrxRespData, ref RetCode);
                }

                string rawResponse = ReadAllAvailable("SendLastSale");
                if (string.IsNullOrEmpty(rawResponse) || rawResponse.Length < 8)
                {
                    return FinishFailure("SendLastSale", startedUtc, "response_too_short", ref TrxRespData, ref RetCode);
                }

                bool crcOk = CrcRespuestaOk("SendLastSale", rawResponse);
                // The ACK or NAK is sent before the function is checked, so a frame of another
                // function with a matching check byte is still ACKed and then rejected.
                byte validation = crcOk ? (byte)6 : (byte)21;
                try { PinPadPort.Write(new byte[] { validation }, 0, 1); }
                catch (Exception writeValEx)
                {
                    write_log("SendLastSale", "FAIL stage=write_validation ex=" + writeValEx.GetType().Name + ": " + writeValEx.Message);
                    return FinishFailure("SendLastSale", startedUtc, "write_validation_exception", ref TrxRespData, ref RetCode);
                }
                write_log("SendLastSale", "TX validation=" + (crcOk ? "ACK" : "NAK"));
                if (!crcOk)
                {
                    return FinishFailure("SendLastSale", startedUtc, "crc_invalid", ref TrxRespData, ref RetCode);
                }

                string responseFunction = rawResponse.Length >= 5 ? rawResponse.Substring(1, 4) : "";
                if (responseFunction != "0260")
                {
                    write_log("SendLastSale", "UNEXPECTED_FRAME func=" + responseFunction + " len=" + rawResponse.Length.ToString() + " — no es 0260.");
                    // The stage includes the function received, e.g. "unexpected_frame_0210". A
                    // missing function gives "unexpected_frame_".
                    return FinishFailure("SendLastSale", startedUtc, "unexpected_frame_" + responseFunction, ref TrxRespData, ref RetCode);
                }

                if (!TryRetCode(rawResponse, out int retCode))
                {
                    return FinishFailure("SendLastSale", startedUtc, "parse_retcode_failed", ref TrxRespData, ref RetCode);
                }

                RetCode = retCode;
                TrxRespData = rawResponse.Substring(1, rawResponse.Length - 3);
                write_log("SendLastSale", "END transportOk=True retCode=" + RetCode.ToString() + " totalElapsedMs=" + ElapsedMs(startedUtc).ToString() + " data=" + TrxRespData);
                return true;
            }
        }

        /// <summary>
        /// Cierre de lote (función 0500).
        /// </summary>
        public bool Settlement(ref string TrxRespData, ref int RetCode)
        {
            // Closes the batch with 0500: one write, about 5 s for the ACK (AckWaitRetriesAdmin
            // 50), then about 60 s for the reply. No stale-frame drain runs first, but
            // PrepararTrama still clears both buffers before the write.
            lock (_ioLock)
            {
                DateTime startedUtc = DateTime.UtcNow;
                TrxRespData = string.Empty;
                RetCode = 99;

                write_log("Settlement", "START com=" + CommPort.ToString() + " baud=" + BaudRate.ToString() + " portOpen=" + PinPadPort.IsOpen.ToString() + " preBytes=" + SafeBytesToRead().ToString());

                string data = "0500|1";
                byte[] frame = PrepararTrama("Settlement", data);

                PinPadPort.Write(frame, 0, frame.Length);
                int retriesUsed = WaitForData(AckWaitRetriesAdmin, PollSleepMs);
                int pendingData = SafeBytesToRead();
                write_log("Settlement", "WAIT_ACK retries=" + retriesUsed.ToString() + " bytes=" + pendingData.ToString());

                // There is a single attempt with no resend. Silence or -1 fails with
                // wait_ack_timeout, and any byte other than ACK fails with wait_ack_not_ack.
                if (pendingData <= 0)
                {
                    return FinishFailure("Settlement", startedUtc, "wait_ack_timeout", ref TrxRespData, ref RetCode);
                }

                byte ackSignal = (byte)PinPadPort.ReadByte();
                if (ackSignal != 6)
                {
                    write_log("Settlement", "FAIL stage=wait_ack not_ack byte=" + ByteToHex(ackSignal));
                    return FinishFailure("Settlement", startedUtc, "wait_ack_not_ack", ref TrxRespData, ref RetCode);
                }

                int responseBytes = EsperarRespuesta("Settlement", AdminResponseRetries);
                if (responseBytes <= 0)
                {
                    return FinishFailure("Settlement", startedUtc, NoDataStage(responseBytes), ref TrxRespData, ref RetCode);
                }

                string rawResponse = ReadAllAvailable("Settlement");
                // Two characters is the least the check needs: one data character plus the check
                // byte. The length needed for the return code is only checked after the ACK or NAK
                // has been sent.
                if (string.IsNullOrEmpty(rawResponse) || rawResponse.Length < 2)
                {
                    return FinishFailure("Settlement", startedUtc, "response_too_short", ref TrxRespData, ref RetCode);
                }

                bool crcOk = CrcRespuestaOk("Settlement", rawResponse);
                EnviarValidacion("Settlement", crcOk);
                if (!crcOk)
                {
                    return FinishFailure("Settlement", startedUtc, "crc_invalid", ref TrxRespData, ref RetCode);
                }

                if (rawResponse.Length < 8)
                {
                    return FinishFailure("Settlement", startedUtc, "response_too_short_for_retcode", ref TrxRespData, ref RetCode);
                }

                if (!TryRetCode(rawResponse, out int retCode))
                {
                    return FinishFailure("Settlement", startedUtc, "parse_retcode_failed", ref TrxRespData, ref RetCode);
                }

                RetCode = retCode;
                // Solo con RetCode 0 se devuelve el payload de la respuesta.
                TrxRespData = RetCode == 0 ? rawResponse.Substring(1, rawResponse.Length - 3) : string.Empty;

                write_log("Settlement", "END transportOk=True retCode=" + RetCode.ToString() + " respLen=" + rawResponse.Length.ToString() + " totalElapsedMs=" + ElapsedMs(startedUtc).ToString() + " data=" + TrxRespData);
                return true;
            }
        }


        /// <summary>
        /// Builds the frame and clears both buffers in one step, so the caller's Write must follow
        /// it. Anything the terminal sent before this call is discarded.
        /// </summary>
        private byte[] PrepararTrama(string step, string payload)
        {
            byte lrc = CalcCRC(payload, true);
            byte[] frame = BuildFrameBytes(payload, lrc);

            ClearBuffers(step);
            write_log(step, "TX logical=" + payload + " frameLen=" + frame.Length.ToString() + " hex=" + BytesToHex(frame, frame.Length, 1));

            return frame;
        }

        /// <summary>
        /// Returns the byte count after the wait: -1 if the port could not be read and 0 on
        /// timeout. Callers map both cases through NoDataStage.
        /// </summary>
        private int EsperarRespuesta(string step, int reintentos)
        {
            write_log(step, "WAIT_RESP start");
            int retriesUsed = WaitForData(reintentos, PollSleepMs);
            int bytesToRead = SafeBytesToRead();
            write_log(step, "WAIT_RESP end retries=" + retriesUsed.ToString() + " bytes=" + bytesToRead.ToString());
            return bytesToRead;
        }

        /// <summary>
        /// Takes the last character as the received check byte and recomputes over everything
        /// before it. Callers check a minimum length first, so the index and Substring stay in
        /// range.
        /// </summary>
        private bool CrcRespuestaOk(string step, string rawResponse)
        {
            write_log(step, "RX len=" + rawResponse.Length.ToString() + " hex=" + StrToHex(rawResponse, 0));

            char recvLrc = rawResponse[rawResponse.Length - 1];
            char calcCrc = Convert.ToChar(CalcCRC(rawResponse.Substring(0, rawResponse.Length - 1), false));
            bool crcOk = calcCrc == recvLrc;

            write_log(step, "CRC calc=" + StrToHex(calcCrc.ToString(), 0) + " recv=" + StrToHex(recvLrc.ToString(), 0) + " ok=" + crcOk.ToString());
            return crcOk;
        }

        /// <summary>
        /// Writes a single ACK (6) or NAK (21), then logs it. Exceptions from Write go to the
        /// caller.
        /// </summary>
        private void EnviarValidacion(string step, bool crcOk)
        {
            byte validation = crcOk ? (byte)6 : (byte)21;
            PinPadPort.Write(new byte[] { validation }, 0, 1);
            write_log(step, "TX validation=" + (crcOk ? "ACK" : "NAK") + " hex=" + BytesToHex(new byte[] { validation }, 1, 1));
        }

        /// <summary>
        /// Reads the two characters at indices 6–7, just after STX, the four-digit function and
        /// '|'. The string must have at least eight characters.
        /// </summary>
        private static bool TryRetCode(string rawResponse, out int retCode)
        {
            return Int32.TryParse(rawResponse.Substring(6, 2), out retCode);
        }

        /// <summary>
        /// Applies the configured name and speed with 8N1 framing each time, then tries Open up to
        /// four times. UnauthorizedAccessException and IOException are retried with backoff.
        /// FileNotFoundException, though an IOException, fails at once like every other exception.
        /// The outcome and elapsed time go into LastOpenDiag.
        /// </summary>
        private bool OpenCommPort()
        {
            PinPadPort.PortName = "COM" + CommPort.ToString();
            PinPadPort.BaudRate = BaudRate;
            PinPadPort.Parity = Parity.None;
            PinPadPort.DataBits = 8;
            PinPadPort.StopBits = StopBits.One;

            write_log("OpenCommPort", "COM Configurado: " + CommPort.ToString() + " BaudRate: " + BaudRate.ToString());


            // Reintentos con backoff exponencial ante fallos transitorios (puerto todavía tomado
            // por un handle que se está liberando).
            DateTime openStartedUtc = DateTime.UtcNow;
            int backoffMs = OpenRetryInitialBackoffMs;
            for (int openAttempt = 1; openAttempt <= OpenRetryMaxAttempts; openAttempt++)
            {
                try
                {
                    PinPadPort.Open();
                    LastOpenDiag = "ok attempt=" + openAttempt + " ms=" + ElapsedMs(openStartedUtc);
                    write_log("OpenCommPort", "Open OK attempt=" + openAttempt.ToString() + " PortName=" + PinPadPort.PortName + " IsOpen=" + PinPadPort.IsOpen.ToString());
                    return true;
                }
                catch (Exception ex) when ((ex is UnauthorizedAccessException || ex is IOException) && !(ex is FileNotFoundException))
                {
                    bool exhausted = openAttempt >= OpenRetryMaxAttempts;
                    write_log("OpenCommPort", "Open transient fail attempt=" + openAttempt.ToString() + "/" + OpenRetryMaxAttempts.ToString() + " ex=" + ex.GetType().Name + ": " + ex.Message + (exhausted ? " — backoff agotado." : " — backoff " + backoffMs.ToString() + "ms y reintento."));
                    // Finalizers are forced only once, after the first transient failure. Later
                    // attempts rely on the backoff sleep alone.
                    if (openAttempt == 1)
                    {
                        LiberarHandleRetenido();
                    }
                    if (exhausted)
                    {
                        LastOpenDiag = "fail ex=" + ex.GetType().Name + " attempts=" + openAttempt + " ms=" + ElapsedMs(openStartedUtc) + " msg=\"" + Acota(ex.Message, 90) + "\" com=[" + PuertosPresentes() + "] (transient)";
                        return false;
                    }
                    Thread.Sleep(backoffMs);
                    backoffMs *= 2;
                }
                catch (Exception ex)
                {
                    LastOpenDiag = "fail ex=" + ex.GetType().Name + " attempt=" + openAttempt + " ms=" + ElapsedMs(openStartedUtc) + " msg=\"" + Acota(ex.Message, 90) + "\" com=[" + PuertosPresentes() + "] (fatal)";
                    write_log("OpenCommPort", "Open failed (no transitorio, sin reintento): " + ex.GetType().Name + ": " + ex.Message);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the 0100 ping up to three times, clearing the buffers before each resend, and
        /// succeeds on the first ACK. No reply frame follows, so RetCode stays 99 even on success.
        /// LastPingDiag records ok, nak or silence with timings.
        /// </summary>
        private bool SendTest(ref string TrxRespData, ref int RetCode)
        {
            DateTime startedUtc = DateTime.UtcNow;
            TrxRespData = string.Empty;
            RetCode = 99;

            write_log("SendTest", "START com=" + CommPort.ToString() + " baud=" + BaudRate.ToString() + " portOpen=" + PinPadPort.IsOpen.ToString() + " preBytes=" + SafeBytesToRead().ToString());

            DrainAndAckStaleFrames("SendTest");

            // Ping 0100: el terminal responde solo con un ACK.
            string data = "0100";
            // Worked check byte: '0','1','0','0' are 0x30, 0x31, 0x30 and 0x30, which XOR to 0x01,
            // and XOR with ETX gives 0x02. The frame is therefore 02 30 31 30 30 03 02.
            byte lrc = CalcCRC(data, true);
            byte[] frame = BuildFrameBytes(data, lrc);

            ClearBuffers("SendTest");
            write_log("SendTest", "TX logical=" + data + " frameLen=" + frame.Length.ToString() + " hex=" + BytesToHex(frame, frame.Length, 1));

            bool ackOk = false;
            bool sawNak = false;

            for (int attempt = 1; attempt <= 3 && !ackOk; attempt++)
            {
                if (attempt > 1)
                {
                    ClearBuffers("SendTest");
                    write_log("SendTest", "TX retry attempt=" + attempt.ToString() + " logical=" + data);
                }

                try
                {
                    PinPadPort.Write(frame, 0, frame.Length);
                    write_log("SendTest", "TX attempt=" + attempt.ToString() + " sent");
                }
                catch (Exception writeEx)
                {
                    LastPingDiag = "fail reason=write_ex ex=" + writeEx.GetType().Name + " ms=" + ElapsedMs(startedUtc);
                    write_log("SendTest", "FAIL stage=write_frame attempt=" + attempt.ToString() + " ex=" + writeEx.GetType().Name + ": " + writeEx.Message);
                    return FinishFailure("SendTest", startedUtc, "write_frame", ref TrxRespData, ref RetCode);
                }

                int retriesUsed = WaitForData(AckWaitRetries, PollSleepMs);
                int pendingData = SafeBytesToRead();
                write_log("SendTest", "WAIT_ACK attempt=" + attempt.ToString() + " retries=" + retriesUsed.ToString() + " bytes=" + pendingData.ToString() + " elapsedMs=" + ElapsedMs(startedUtc));

                // Silence on one attempt leads straight to the next write. A -1 from an unreadable
                // port also counts as silence here.
                if (pendingData <= 0)
                {
                    write_log("SendTest", "WAIT_ACK timeout attempt=" + attempt.ToString());
                    continue;
                }

                byte ackSignal;
                try
                {
                    ackSignal = (byte)PinPadPort.ReadByte();
                }
                catch (Exception readAckEx)
                {
                    LastPingDiag = "fail reason=read_ex ex=" + readAckEx.GetType().Name + " ms=" + ElapsedMs(startedUtc);
                    write_log("SendTest", "FAIL stage=read_ack attempt=" + attempt.ToString() + " ex=" + readAckEx.GetType().Name + ": " + readAckEx.Message);
                    return FinishFailure("SendTest", startedUtc, "read_ack_exception", ref TrxRespData, ref RetCode);
                }
                if (ackSignal == 6)
                {
                    ackOk = true;
                    LastPingDiag = "ok attempt=" + attempt.ToString() + " ms=" + ElapsedMs(startedUtc);
                }
                else
                {
                    // Once any attempt gets a NAK, sawNak stays true, so the final diagnostic says
                    // nak even if a later attempt was silent.
                    if (ackSignal == 21)
                    {
                        sawNak = true;
                    }
                    write_log("SendTest", "WAIT_ACK " + (ackSignal == 21 ? "nak" : "unexpected") + " attempt=" + attempt.ToString() + " byte=" + ByteToHex(ackSignal));
                }
            }

            if (!ackOk)
            {
                // "attempts=3" is fixed text. The loop only ends without an ACK after all three
                // attempts.
                LastPingDiag = "fail reason=" + (sawNak ? "nak" : "silence") + " attempts=3 ms=" + ElapsedMs(startedUtc);
                return FinishFailure("SendTest", startedUtc, "wait_ack_no_ack", ref TrxRespData, ref RetCode);
            }

            write_log("SendTest", "END transportOk=True retCode=" + RetCode.ToString() + " totalElapsedMs=" + ElapsedMs(startedUtc).ToString() + " result=ACK_ONLY");
            return true;
        }

        /// <summary>
        /// Drena las tramas que el IM30 haya dejado en el buffer serie antes de una operación
        /// nueva (p. ej. un 0210 de una operación anterior). Cada trama completa se reconoce con
        /// ACK y se loguea; un 0210 huérfano además se avisa por OnWarn. El drenaje está acotado
        /// a 2500 ms.
        /// </summary>
        private void DrainAndAckStaleFrames(string step)
        {
            // With nothing waiting there is nothing to drain. A -1 from an unreadable port also
            // returns here.
            int initialBytes = SafeBytesToRead();
            write_log(step, "PREBUFFER bytes=" + initialBytes.ToString());
            if (initialBytes <= 0)
            {
                return;
            }

            DateTime drainStartedUtc = DateTime.UtcNow;
            StringBuilder staleData = new StringBuilder();
            int drainedFrames = 0;

            // Each pass reads everything available and ACKs each complete frame it finds. It keeps
            // the text after the last complete frame, then waits up to 400 ms for more. The 2500
            // ms check limits how long the passes go on.
            while (ElapsedMs(drainStartedUtc) < 2500)
            {
                while (SafeBytesToRead() > 0)
                {
                    try { staleData.Append(PinPadPort.ReadExisting()); }
                    catch (Exception readEx) { write_log(step, "STALE_DRAIN read failed ex=" + readEx.GetType().Name + ": " + readEx.Message); return; }
                }

                string drainedAll = staleData.ToString();
                int searchOffset = 0;
                while (true)
                {
                    // A frame runs from STX to ETX plus the one character after it. Without that
                    // trailing check byte, the frame is left for the next pass.
                    int idx0210 = drainedAll.IndexOf('\u0002', searchOffset);
                    int idx0210an = idx0210 >= 0 ? drainedAll.IndexOf('\u0003', idx0210 + 1) : -1;
                    if (idx0210 < 0 || idx0210an < 0 || drainedAll.Length <= idx0210an + 1)
                    {
                        break;
                    }

                    // Example: STX at index 0 and ETX at index 3 give Substring(0, 5), the frame
                    // plus its check byte.
                    string stale = drainedAll.Substring(idx0210, idx0210an - idx0210 + 2);
                    string ackPayload = stale.Substring(0, stale.Length - 1);
                    // The check result is only logged; the frame is ACKed whether or not it
                    // matches.
                    bool crcOk = Convert.ToChar(CalcCRC(ackPayload, false)) == stale[stale.Length - 1];
                    string staleFields = stale.Length >= 4 ? stale.Substring(1, stale.Length - 3) : "";
                    string[] parts = staleFields.Split('|');
                    // parts[1] is logged as rc. For 0210 frames it is compared with "00" to tell
                    // an approval from another result.
                    string staleFunction = parts.Length > 0 ? parts[0] : "";
                    string staleAmount = parts.Length > 1 ? parts[1] : "";
                    try
                    {
                        PinPadPort.Write(new byte[] { 6 }, 0, 1);
                    }
                    catch (Exception ackStaleEx)
                    {
                        write_log(step, "STALE_DRAIN ack failed ex=" + ackStaleEx.GetType().Name + ": " + ackStaleEx.Message);
                        return;
                    }

                    drainedFrames++;
                    write_log(step, "STALE_FRAME drained#" + drainedFrames.ToString() + " func=" + staleFunction + " rc=" + staleAmount + " lrcOk=" + crcOk.ToString() + " payload=" + staleFields + " hex=" + StrToHex(stale, 0));
                    if (staleFunction == "0210")
                    {
                        // The payload in the warning is cut to 200 characters.
                        string verdict = (staleAmount == "00" ? "STALE_0210 APROBACIÓN SIN CAPTURAR (el ciclo que la originó ya terminó)" : "STALE_0210 rc=" + staleAmount) + " payload=" + (staleFields.Length > 200 ? staleFields.Substring(0, 200) : staleFields);
                        write_log(step, "STALE_FRAME *** " + verdict);
                        try { OnWarn?.Invoke(step, verdict); } catch { }
                    }

                    // Moves past ETX and the check byte to look for the next frame.
                    searchOffset = idx0210an + 2;
                }

                // Text up to the end of the last complete frame is removed, and whatever follows
                // stays for the next pass.
                if (searchOffset > 0)
                {
                    staleData.Clear();
                    staleData.Append(drainedAll.Substring(searchOffset));
                }

                int idle = 0;
                // The idle wait reuses two constants: it waits up to OpenRetryInitialBackoffMs
                // (400) ms in steps of AckWaitRetriesAdmin (50) ms, and stops early once a byte
                // arrives.
                while (SafeBytesToRead() == 0 && idle < OpenRetryInitialBackoffMs)
                {
                    const int IdleSleepMs = AckWaitRetriesAdmin;
                    Thread.Sleep(IdleSleepMs);
                    idle += IdleSleepMs;
                }

                if (SafeBytesToRead() == 0) // done — no more stale data
                    break;
            }

            // A leftover is only logged. Each caller clears the serial buffers right after this
            // method, through ClearBuffers or PrepararTrama.
            if (staleData.Length > 0)
            {
                write_log(step, "STALE_DRAIN leftover (sin frame completo, se descarta) len=" + staleData.Length.ToString() + " hex=" + StrToHex(staleData.ToString(), 0));
            }
            write_log(step, "STALE_DRAIN end frames=" + drainedFrames.ToString() + " elapsedMs=" + ElapsedMs(drainStartedUtc).ToString());
        }

    /// <summary>
        /// Extrae tramas completas (0x02 ... 0x03 LRC) de una cadena recibida. Una trama
        /// incompleta al final se devuelve en <paramref name="leftover"/> para anteponerla a la
        /// próxima lectura. Si el dato no tiene ningún STX, se devuelve tal cual para que el
        /// caller decida y loguee.
        /// </summary>
        private List<string> SplitFrames(string data, string step, out string leftover)
        {
            // Example: STX "A" ETX "L" STX "B" gives one frame (STX "A" ETX "L") and the leftover
            // STX "B". Text before an STX or between frames is dropped without logging.
            List<string> frames = new List<string>();
            leftover = string.Empty;

            int offset = 0;
            while (true)
            {
                int stxIndex = data.IndexOf(Stx, offset);
                if (stxIndex < 0) break;
                int etxIndex = data.IndexOf(Etx, stxIndex + 1);
                // A frame needs the check byte after ETX, so ETX as the last character still
                // counts as incomplete.
                if (etxIndex < 0 || data.Length <= etxIndex + 1)
                {
                    // trama incompleta al final: la guardamos para la próxima lectura
                    leftover = data.Substring(stxIndex);
                    break;
                }
                frames.Add(data.Substring(stxIndex, etxIndex - stxIndex + 2));
                offset = etxIndex + 2;
            }

            // If the data is only a started frame, the list is empty and leftover holds that
            // frame, so the caller handles no frame and waits for more data.
            if (frames.Count == 0 && leftover.Length == 0)
            {
                // No hay STX: devolver tal cual para diagnóstico del caller.
                frames.Add(data);
                return frames;
            }

            // Logs only when the split mattered: several frames in one read, or an incomplete
            // tail.
            if (frames.Count > 1 || leftover.Length > 0)
            {
                write_log(step, "RX frames=" + frames.Count.ToString() + " leftoverLen=" + leftover.Length.ToString());
            }
            return frames;
        }

        /// <summary>
        /// Failures are only logged, so the operation goes on to its write even if clearing failed.
        /// </summary>
        private void ClearBuffers(string step)
        {
            try
            {
                PinPadPort.DiscardInBuffer();
                PinPadPort.DiscardOutBuffer();
                write_log(step, "BUFFERS cleared");
            }
            catch (Exception ex)
            {
                write_log(step, "BUFFERS clear failed ex=" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Polls until bytes arrive, the port becomes unreadable (-1 is not 0) or maxRetries+1
        /// sleeps have passed; maxRetries 20 allows up to 21 sleeps, about 2.1 s. The count
        /// returned is for logging, and callers read BytesToRead again to decide what to do.
        /// </summary>
        private int WaitForData(int maxRetries, int sleepMs)
        {
            int retriesUsed = 0;
            while (SafeBytesToRead() == 0 && retriesUsed <= maxRetries)
            {
                retriesUsed++;
                Thread.Sleep(sleepMs);
            }

            return retriesUsed;
        }

        /// <summary>
        /// Lee todos los bytes disponibles en el buffer serie, esperando PollSleepMs entre
        /// lecturas mientras sigan llegando datos.
        /// </summary>
        private string ReadAllAvailable(string step)
        {
            // Reads until a 100 ms pause passes with nothing new, so a reply arriving in bursts
            // with shorter gaps comes back as one string.
            StringBuilder rawData = new StringBuilder();
            int loops = 0;
            // A -1 also enters the loop, and a failing read then ends it through the catch.
            while (SafeBytesToRead() != 0)
            {
                loops++;
                // Si la lectura falla, se devuelve lo acumulado hasta ahí.
                try { rawData.Append(PinPadPort.ReadExisting()); }
                catch (Exception readEx) { write_log(step, "RX read failed loop=" + loops.ToString() + " ex=" + readEx.GetType().Name + ": " + readEx.Message); break; }
                Thread.Sleep(PollSleepMs);
            }

            write_log(step, "RX complete loops=" + loops.ToString() + " len=" + rawData.Length.ToString());
            return rawData.ToString();
        }


        /// <summary>
        /// The wait and read loops rely on this value: -1 is treated as a lost port (port_lost
        /// through NoDataStage) and 0 as no data.
        /// </summary>
        private int SafeBytesToRead()
        {
            try { return PinPadPort.BytesToRead; }
            catch
            {
                // Puerto cerrado o inaccesible: -1 en lugar de propagar la excepción.
                return -1;
            }
        }

        private static long ElapsedMs(DateTime startedUtc)
        {
            return (long)(DateTime.UtcNow - startedUtc).TotalMilliseconds;
        }

        private static string ByteToHex(byte value)
        {
            return "0x" + value.ToString("X2");
        }

        /// <summary>
        /// FinishFailure sets it, and so does the annulment number check directly. SendSale and
        /// SendAnnulment clear it at the start. EsEnlaceMuerto classifies these values.
        /// </summary>
        public string LastFailureStage { get; private set; }

        /// <summary>
        /// "-" until the first open or ping. OpenCommPort and SendTest then overwrite them with
        /// one-line summaries.
        /// </summary>
        public string LastOpenDiag { get; private set; } = "-";
        public string LastPingDiag { get; private set; } = "-";


        /// <summary>
        /// Escribe una trama de venta (0200) y devuelve false si falla la escritura, en vez de
        /// propagar la excepción del puerto serie.
        /// </summary>
        private bool WriteSaleFrame(string step, byte[] frame, int attempt, DateTime startedUtc, ref string trxRespData, ref int retCode)
        {
            // Used for the first sale write and for each NAK resend; attempt is only logged. A
            // failure is recorded as write_frame_exception, which EsEnlaceMuerto treats as a dead
            // link.
            try
            {
                PinPadPort.Write(frame, 0, frame.Length);
                write_log(step, "TX attempt=" + attempt.ToString() + " sent.");
                return true;
            }
            catch (Exception writeEx)
            {
                write_log(step, "FAIL stage=write_frame attempt=" + attempt.ToString() + " ex=" + writeEx.GetType().Name + ": " + writeEx.Message);
                return FinishFailure(step, startedUtc, "write_frame_exception", ref trxRespData, ref retCode);
            }
        }

        /// <summary>
        /// Every failure path ends here. It empties the response text and records the stage. It
        /// turns a code of 0 or below into 99, so a false result never comes with code 0, but a
        /// positive code that was already parsed is kept.
        /// </summary>
        private bool FinishFailure(string step, DateTime startedUtc, string stage, ref string trxRespData, ref int retCode)
        {
            trxRespData = string.Empty;
            LastFailureStage = stage;
            if (retCode <= 0)
            {
                retCode = 99;
            }
            write_log(step, "END transportOk=False stage=" + stage + " retCode=" + retCode.ToString() + " totalElapsedMs=" + ElapsedMs(startedUtc).ToString() + " bytesRemaining=" + SafeBytesToRead().ToString());
            return false;
        }

        /// <summary>
        /// For payload "0100" the frame is 02 30 31 30 30 03 followed by the check byte: body
        /// length plus 3 bytes. ASCII encoding turns any non-ASCII character into '?', and a null
        /// payload gives an empty body.
        /// </summary>
        private static byte[] BuildFrameBytes(string payload, byte lrc)
        {
            byte[] body = Encoding.ASCII.GetBytes(payload ?? "");
            byte[] frame = new byte[body.Length + 3];
            frame[0] = 0x02;
            Array.Copy(body, 0, frame, 1, body.Length);
            frame[body.Length + 1] = 0x03;
            frame[body.Length + 2] = lrc;
            return frame;
        }


        /// <summary>
        /// len limits how many bytes are shown. way 1 adds the prefix "--&gt; " for outgoing data,
        /// and any other value adds "&lt;-- ".
        /// </summary>
        private static string BytesToHex(byte[] data, int len, int way)
        {
            string hex = BitConverter.ToString(data, 0, len).Replace("-", " ");
            return (way == 1 ? "--> " : "<-- ") + hex;
        }

        /// <summary>
        /// Every call in this driver passes 0, so received text and check bytes are logged with
        /// "&lt;-- ".
        /// </summary>
        private string StrToHex(String Data, int way)
        {
            byte[] Look = Encoding.Default.GetBytes(Data);
            if (way == 1) return "--> " + BitConverter.ToString(Look).Replace("-", " ");
            return "<-- " + BitConverter.ToString(Look).Replace("-", " ");
        }

        /// <summary>
        /// LRC del protocolo IM30: XOR de cada byte (UTF-16) del mensaje, y del ETX si IncETX es true.
        /// </summary>
        private byte CalcCRC(string Message, bool IncETX)
        {            
            // For the ASCII text used here, each UTF-16 code unit has a high byte of 0, so the
            // result equals the XOR of the ASCII codes; for "0100" that is 0x01, or 0x02 with ETX.
            byte[] Data = Encoding.Unicode.GetBytes(Message);
            byte CRC = 0;

            for (int i = 0; i <= Data.GetUpperBound(0); i++)
                CRC = (byte)(CRC ^ Data[i]);
            if (IncETX)
                CRC = (byte)(CRC ^ 3);

            return CRC;
        }

        /// <summary>Stage cuando no llegan datos: port_lost si el puerto no se pudo leer,
        /// wait_response_timeout en otro caso.</summary>
        private static string NoDataStage(int bytes)
        {
            // bytes is a SafeBytesToRead result: -1 means the port could not be read and 0 means
            // silence.
            return bytes < 0 ? "port_lost" : "wait_response_timeout";
        }

        /// <summary>Stage del timeout de la espera del 0210 según el último código intermedio
        /// recibido (92/93); sin intermedio de cierre, wait_response_timeout.</summary>
        private string TimeoutStage() => LastIntermediateCode switch
        {
            92 => StageReaderNotConnected,
            93 => StageDeclinedNoResponse,
            _ => "wait_response_timeout",
        };

        /// <summary>Contador diario de tramas descartadas o pedidas de nuevo al terminal. Avisa por
        /// OnWarn en la primera del día y luego cada 10.</summary>
        private static readonly object _recoverySync = new object();
        /// <summary>
        /// These are static, so all IM30 instances in the process share one count. The count resets
        /// when the UTC date changes.
        /// </summary>
        private static DateTime _recoveryDay = DateTime.MinValue;
        private static int _recoveryCount;

        /// <summary>
        /// Increments under _recoverySync and calls OnWarn outside the lock. Warnings go out at
        /// counts 1, 10, 20, 30… within a UTC day; the 7th recovery is silent and the 10th warns.
        /// </summary>
        private void CountLinkRecovery(string step, string kind)
        {
            int n;
            DateTime day = DateTime.UtcNow.Date;
            lock (_recoverySync)
            {
                if (_recoveryDay != day) { _recoveryDay = day; _recoveryCount = 0; }
                n = ++_recoveryCount;
            }
            if (n != 1 && n % 10 != 0) return;
            try
            {
                OnWarn?.Invoke(step, "POS_LINK_RECOVERIES hoy=" + n + " ultima=" + kind + " — tramas cortadas o corruptas que se pidieron de nuevo al terminal (si crece, revisar el cable USB).");
            }
            catch { }
        }

        /// <summary>
        /// Callback exceptions are swallowed, so a failing logger cannot abort a serial exchange.
        /// With no OnLog set, nothing is written.
        /// </summary>
        public void write_log(string sStep, string sMessage)
        {
            try { OnLog?.Invoke(sStep, sMessage); } catch { }
        }

        /// <summary>
        /// PinpadClose's failure path and ForceResetPort replace this instance, and Dispose sets it
        /// to null. Every operation reaches the terminal through whichever instance is current.
        /// </summary>
        SerialPort PinPadPort = new SerialPort();

        /// <summary>
        /// A per-instance lock that serializes open, close, reset, ping, sale, annulment, last sale
        /// and settlement. CountLinkRecovery's counter uses a separate static lock.
        /// </summary>
        readonly object _ioLock = new object();

   

        public IM30()
        {
        }

        /// <summary>
        /// _disposed makes a second call do nothing. The buffers are discarded and the port closed
        /// before it is disposed, and each step that can throw has its own catch.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (PinPadPort != null)
                {
                    if (PinPadPort.IsOpen)
                    {
                        try { PinPadPort.DiscardInBuffer(); } catch { }
                        try { PinPadPort.DiscardOutBuffer(); } catch { }
                        try { PinPadPort.Close(); } catch { }
                    }
                    PinPadPort.Dispose();
                    // From here on PinPadPort is null.
                    PinPadPort = null;
                }
            }
            catch { }
            GC.SuppressFinalize(this);
        }

        private bool _disposed;
    }
}
