/*
 * Drives an ESC/POS thermal printer over either a serial COM port (mode 0) or a raw USB printer
 * port (mode 1). Formatting commands and text are collected in the sStringout buffer until
 * SendBuffertoPrt or Print2DBarcode sends them. InitPrinter must run first: it picks the port
 * class, opens it, queues a reset, checks that the printer answers a status query and selects a
 * character table, and leaves the instance initialized only if all of that succeeds.
 * GetPrinterStatus answers from the USB port's own query or from DLE EOT status bytes read back on
 * serial, and both send methods use it to decide whether the output went through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using QRCoder;

using WorkerServiceTotem.Dtos;

namespace WorkerServiceTotem.Printer
{
    /// <summary>
    /// Impresora termica ESC/POS por puerto COM o como impresora USB (RAW).
    /// </summary>
    public class EscPOSPrinter
    {
        /// <summary>
        /// Set by InitPrinter to the final outcome of opening and probing the printer. SetCharSet,
        /// WriteLine, SendBuffertoPrt and Print2DBarcode refuse to work while it is false, and
        /// CloseComm only closes the port when it is true.
        /// </summary>
        public bool iInitialized;
        /// <summary>
        /// 0 opens a serial COM port and 1 a USB raw printer port; any other value makes
        /// InitPrinter fail. GetPrinterStatus and SetCharSet branch on this value.
        /// </summary>
        public int iCommMode;
        /// <summary>
        /// InitPrinter replaces this with a cSerialCommPortBaudRate or a cUsbRawPrinterPort to
        /// match the mode, so this default only lasts until the first initialization.
        /// </summary>
        public cSerialCommPortBaudRate sCommPort;

        /// <summary>True once content was sent to the printer.</summary>
        public bool ContentSent { get; set; }

        /// <summary>True after SendBuffertoPrt when the printer reported paper-out.</summary>
        public bool PaperOutAfterPrint { get; private set; }

        /// <summary>
        /// Static, so one sink receives log lines from every instance.
        /// </summary>
        public static Action<string, string>? LogSink { get; set; }

        /// <summary>
        /// Pending output. The formatting methods and WriteLine append ESC/POS bytes here as chars,
        /// and nothing reaches the printer until SendBuffertoPrt or Print2DBarcode sends it.
        /// </summary>
        public string sStringout = "";

        /// <summary>
        /// Timeout passed to ReadOutBuffer while waiting for the status byte after the DLE EOT 1
        /// and DLE EOT 2 queries; the paper query passes its own 1000.
        /// </summary>
        public int StatusReadTimeoutMs = 1000;

        public EscPOSPrinter()
        {
            iInitialized = false;
            sCommPort = new cSerialCommPortBaudRate();
        }

        public bool InitPrinter(int iCommMode_, int baudRate_, string sCommData_, ref string sMessage_)
        {
            // Any earlier buffer is discarded, so the reset queued below is the first thing sent
            // after a reinitialization.
            sStringout = "";
            iCommMode = iCommMode_;

            Write_log("InitPrinter", "Opening Com Port " + sCommData_);
            bool result;
            switch (iCommMode)
            {
                case 0:
                {
                    // Serial mode receives only the port number; for example, " 3 " becomes
                    // "COM3".
                    string port = "COM" + (sCommData_ ?? "").Trim();
                    Write_log("InitPrinter", "COM port is " + port);
                    // If an earlier USB initialization left a USB port in place, a serial port
                    // object replaces it.
                    if (sCommPort is cUsbRawPrinterPort)
                    {
                        sCommPort = new cSerialCommPortBaudRate();
                    }

                    result = sCommPort.InitCommPort(port, baudRate_, ref sMessage_);
                    break;
                }
                case 1:
                {
                    string printerName = (sCommData_ ?? "").Trim();
                    Write_log("InitPrinter", "USB printer is '" + printerName + "'");
                    if (sCommPort is not cUsbRawPrinterPort)
                    {
                        sCommPort = new cUsbRawPrinterPort();
                    }

                    // USB mode passes the printer name and 0 as the baud rate.
                    result = sCommPort.InitCommPort(printerName, 0, ref sMessage_);
                    break;
                }
                default:
                    sMessage_ = "Parámetros incorrectos. No se pudo inicializar la impresora.";
                    result = false;
                    break;
            }

            Write_log("InitPrinter", "Open CommPort Result: " + result.ToString() + " Message: " + sMessage_);
            ContentSent = false;
            if (result)
            {
                // This must be true before SetCharSet below, which rejects an uninitialized
                // printer. It must also be true before CloseComm on the failure paths, which only
                // closes the port when this flag is set.
                iInitialized = true;
                // This only queues ESC @ and ESC R 0 in sStringout; they go out with the first
                // buffer that is sent.
                ResetPrinter(ref sMessage_);

                Write_log("InitPrinter", "Requesting Simple Status");
                bool paperOK = true, coverClosed = true, printingOK = true, papernoFeedButton = true, paperLowOK = true, printerOK = true;
                string questionSt = "";
                // An open port alone does not show that a printer is answering, so a real status
                // query is made here.
                bool resultInit = GetPrinterStatus(ref paperOK, ref paperLowOK, ref coverClosed, ref papernoFeedButton, ref printingOK, ref printerOK, ref questionSt);
                Write_log("InitPrinter", "Simple Status Result: " + resultInit.ToString());

                if (!resultInit)
                {
                    // The status query's own message is used when it left one; otherwise a generic
                    // "not responding" text is reported.
                    sMessage_ = string.IsNullOrWhiteSpace(questionSt)
                        ? "La impresora no responde al estado (apagada o puerto equivocado)."
                        : questionSt;
                    // The port is closed quietly, so an exception while closing cannot replace the
                    // status error being reported.
                    try { CloseComm(ref questionSt); } catch { }
                    result = false;
                }
                else
                {
                    // ESC t 2 selects character code table 2. It is sent immediately on serial and
                    // queued in the buffer on USB (see SetCharSet).
                    result = SetCharSet(2, ref sMessage_);
                    if (!result) { try { CloseComm(ref questionSt); } catch { } }
                }
            }

            // The final state reflects the whole sequence, so a failed status probe or
            // character-set command leaves the instance uninitialized.
            iInitialized = result;
            return result;
        }

        public bool setFontType(int iFontType_, ref string sMessage_)
        {
            // ESC M n selects font n. Like the other formatting setters, this only appends to the
            // buffer and always returns true, without checking initialization.
            sStringout += "\u001bM" + (char)iFontType_;
            return true;
        }

        public bool GetSimpleStatus()
        {
            // The full status is reduced to one flag. The result is true only if the query
            // succeeded and the paper, feed-button, printing and printer flags are all true; the
            // paper-low and cover flags are ignored.
            bool paperOk = true, paperLowOK = true, coverClosed = true, papernoFeedButton = true, printingOkInMsg = true, printerOkInMsg = true;
            string msg = "";
            bool resultNv = GetPrinterStatus(ref paperOk, ref paperLowOK, ref coverClosed, ref papernoFeedButton, ref printingOkInMsg, ref printerOkInMsg, ref msg);
            if (resultNv && (!paperOk || !papernoFeedButton || !printingOkInMsg || !printerOkInMsg))
            {
                resultNv = false;
            }
            return resultNv;
        }

        public bool GetPrinterStatus(ref bool iPaperOK_, ref bool iPaperLowOK_, ref bool iCoverClosed_, ref bool iPapernoFeedButton_, ref bool iPrintingOK_, ref bool iPrinterOK_, ref string sMessage_)
        {
            // All flags start as true, and each path below only changes the ones it can observe.
            // As a result, on USB the feed-button and paper-low flags always stay true.
            iPaperOK_ = true;
            iPaperLowOK_ = true;
            iCoverClosed_ = true;
            iPapernoFeedButton_ = true;
            iPrintingOK_ = true;
            iPrinterOK_ = true;
            Write_log("GetPrinterStatus", "Asking for Printer Status");
            bool result;
            if (iCommMode == 1)
            {
                // In mode 1, a port object that is not a USB port means USB was never set up, so
                // every flag is reported false.
                if (sCommPort is not cUsbRawPrinterPort usbUsb)
                {
                    iPrinterOK_ = iPrintingOK_ = iCoverClosed_ = iPapernoFeedButton_ = iPaperLowOK_ = iPaperOK_ = false;
                    sMessage_ = "Impresora USB no inicializada.";
                    return false;
                }

                // The USB port answers from its own status query rather than from ESC/POS status
                // bytes.
                bool qok = usbUsb.QueryStatus(out bool paperOkDrv, out bool coverClosedHw, out bool printerOkDrv, out bool printingOkDrv, out string msgQ);
                Write_log("GetPrinterStatus", "Spooler status: " + msgQ);
                if (!qok)
                {
                    iPrinterOK_ = iPrintingOK_ = iCoverClosed_ = iPapernoFeedButton_ = iPaperLowOK_ = iPaperOK_ = false;
                    sMessage_ = msgQ;
                    return false;
                }

                iPaperOK_ = paperOkDrv;
                iCoverClosed_ = coverClosedHw;
                iPrinterOK_ = printerOkDrv;
                iPrintingOK_ = printingOkDrv;
                return true;
            }

            try
            {
                // DLE EOT 1 asks for the printer status, and one reply byte is read back.
                bool success = sCommPort.SendCommand("\x10\x04\x01", ref sMessage_);
                Write_log("GetPrinterStatus", "Printer Response: " + success.ToString() + ". Message: " + sMessage_);
                if (!success)
                {
                    iPaperOK_ = false;
                    iPaperLowOK_ = false;
                    iCoverClosed_ = false;
                    iPapernoFeedButton_ = false;
                    iPrintingOK_ = false;
                    iPrinterOK_ = false;
                    result = false;
                }
                else
                {
                    Write_log("GetPrinterStatus", "Reading status response data");
                    byte value = 0;
                    bool readSuccess = sCommPort.ReadOutBuffer(ref value, ref sMessage_, StatusReadTimeoutMs);
                    if (!readSuccess)
                    {
                        Write_log("GetPrinterStatus", "No data in response");
                        iPrinterOK_ = false;
                        result = false;
                    }
                    else
                    {
                        int iValue = Convert.ToInt32(value);
                        // A set bit 3 (value 8) means offline, and a zero byte is also treated as
                        // offline. For example, 0x12 has bit 3 clear and counts as online, while
                        // 0x1A has it set and triggers the offline-cause query.
                        bool isOnline = iValue != 0 && ((~iValue) & 8) > 0;
                        Write_log("GetPrinterStatus", "Is Printer Online: " + isOnline.ToString());
                        if (!isOnline)
                        {
                            try
                            {
                                // DLE EOT 2 asks why the printer is offline.
                                sCommPort.SendCommand("\x10\x04\x02", ref sMessage_);
                            }
                            catch (Exception exSend0x20)
                            {
                                Write_log("GetPrinterStatus", "SendCommand offline-cause ex: " + exSend0x20.Message);
                                // The early returns keep whatever flags were already decided, and
                                // the method returns false.
                                result = false;
                                return result;
                            }
                            try
                            {
                                if (!sCommPort.ReadOutBuffer(ref value, ref sMessage_, StatusReadTimeoutMs)) { iPrinterOK_ = false; return false; }
                                iValue = Convert.ToInt32(value);
                                // Each flag is true when its bit is clear: bit 2 (4) for the
                                // cover, bit 3 (8) for the feed button, bit 5 (32) for printing
                                // and bit 6 (64) for the printer. For example, the reply 0x24 sets
                                // bits 2 and 5, so iCoverClosed_ and iPrintingOK_ become false.
                                iCoverClosed_ = ((~iValue) & 4) > 0;
                                iPapernoFeedButton_ = ((~iValue) & 8) > 0;
                                iPrintingOK_ = ((~iValue) & 32) > 0;
                                iPrinterOK_ = ((~iValue) & 64) > 0;
                                Write_log("GetPrinterStatus", "CoverClosed: " + iCoverClosed_.ToString());
                                Write_log("GetPrinterStatus", "iPapernoFeedButton_: " + iPapernoFeedButton_.ToString());
                                Write_log("GetPrinterStatus", "iPrintingOK_: " + iPrintingOK_.ToString());
                                Write_log("GetPrinterStatus", "iPrinterOK_: " + iPrinterOK_.ToString());
                            }
                            catch (Exception exRead0x20)
                            {
                                Write_log("GetPrinterStatus", "ReadOutBuffer offline-cause ex: " + exRead0x20.Message);
                                result = false;
                                return result;
                            }
                        }
                        // Paper is checked whether or not the printer reported itself online.
                        Write_log("GetPrinterStatus", "Asking paper status.");
                        try
                        {
                            // DLE EOT 4 asks for the paper sensor status.
                            sCommPort.SendCommand("\x10\x04\x04", ref sMessage_);
                        }
                        catch (Exception exSend0x04)
                        {
                            Write_log("GetPrinterStatus", "SendCommand paper-status ex: " + exSend0x04.Message);
                            result = false;
                            return result;
                        }
                        try
                        {
                            if (!sCommPort.ReadOutBuffer(ref value, ref sMessage_, 1000)) { iPrinterOK_ = false; return false; }
                            iValue = Convert.ToInt32(value);
                            // A set bit 3 (8) clears iPaperLowOK_, and a set bit 5 (32) clears
                            // iPaperOK_. For example, the reply 0x0C clears only iPaperLowOK_.
                            iPaperLowOK_ = ((~iValue) & 8) > 0;
                            iPaperOK_ = ((~iValue) & 32) > 0;
                            Write_log("GetPrinterStatus", "iPaperLowOK_: " + iPaperLowOK_.ToString());
                            Write_log("GetPrinterStatus", "iPaperOK_: " + iPaperOK_.ToString());
                        }
                        catch (Exception exRead0x04)
                        {
                            Write_log("GetPrinterStatus", "ReadOutBuffer paper-status ex: " + exRead0x04.Message);
                            result = false;
                            return result;
                        }
                        Write_log("GetPrinterStatus", "Verification ends.");
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception from the port makes the query return false, with the flags
                // as they were last set.
                Write_log("GetPrinterStatus", "Error while asking printer status: " + ex.Message);
                result = false;
            }

            return result;
        }

        public bool setEmphasizedMode(int iEnable_, ref string sMessage_)
        {
            sStringout += "\u001bG" + (char)iEnable_;
            return true;
        }

        public bool setDoubleWidth(int iEnable_, ref string sMessage_)
        {
            // GS ! keeps the width in bits 4 to 6, so an input of 1 gives 0x10 (double width,
            // normal height). This replaces any height set earlier by setCharSize. The checked
            // multiply throws OverflowException for huge inputs, and nothing here catches it.
            iEnable_ = checked(16 * iEnable_);
            sStringout += "\u001d!" + (char)iEnable_;
            return true;
        }

        /// <summary>
        /// Selects ESC/POS character size (GS ! n), each multiplier clamped to 1-8.
        /// </summary>
        public bool setCharSize(int widthMultiplier, int heightMultiplier, ref string sMessage_)
        {
            try
            {
                if (widthMultiplier < 1) widthMultiplier = 1;
                if (widthMultiplier > 8) widthMultiplier = 8;
                if (heightMultiplier < 1) heightMultiplier = 1;
                if (heightMultiplier > 8) heightMultiplier = 8;

                // Width minus one goes in the high nibble and height minus one in the low nibble.
                // For example, width 2 and height 3 give (1 << 4) | 2 = 0x12; out-of-range values
                // such as 0 or 12 are first clamped to 1 and 8.
                int encoded = ((widthMultiplier - 1) << 4) | (heightMultiplier - 1);
                sStringout += "\u001d!" + (char)encoded;
                return true;
            }
            catch (Exception e)
            {
                sMessage_ = e.Message;
                return false;
            }
        }

        /// <summary>
        /// ESC @ (inicializar impresora) seguido de ESC R 0 (juego de caracteres internacional).
        /// </summary>
        public bool ResetPrinter(ref string sMessage_)
        {
            // This is appended to the buffer rather than sent, so the reset is transmitted ahead
            // of whatever is written next.
            sStringout += "\u001b@" + "\x001bR\x0000";
            return true;
        }

        /// <summary>
        /// Imprime un codigo QR como imagen raster.
        /// </summary>
        public bool Print2DBarcode(string sCodeData_, ref string sMessage_)
        {
            // Null becomes empty and surrounding whitespace is removed, so data made only of
            // whitespace is rejected.
            string data = (sCodeData_ ?? string.Empty).Trim();
            if (data.Length == 0)
            {
                sMessage_ = "QR sin contenido.";
                return false;
            }

            if (!iInitialized || sCommPort == null)
            {
                sMessage_ = "La impresora no está inicializada.";
                return false;
            }

            Write_log("Print2DBarcode", "QR raster (" + data.Length + " chars): " + data);
            bool proceed;
            try
            {
                // This is set before any byte goes out, so it is true even when a send below
                // fails.
                ContentSent = true;
                // Buffered text goes out before the QR, so the buffer cleared below was sent.
                proceed = (sStringout.Length == 0 || sCommPort.SendCommand(sStringout, ref sMessage_)) && SendQrRaster(data, ref sMessage_);
            }
            catch (Exception e)
            {
                sMessage_ = "QR: " + e.Message;
                proceed = false;
            }

            Write_log("Print2DBarcode", "QR enviado: " + proceed + (proceed ? "" : " (" + sMessage_ + ")"));
            if (proceed)
            {
                // A successful send only counts as success if, afterwards, the printer still
                // reports the paper, feed, printing and printer flags as OK.
                proceed = GetSimpleStatus();
            }

            if (proceed)
            {
                // The buffer is kept unless both the send and the status check succeeded.
                sStringout = "";
            }

            return proceed;
        }

        /// <summary>
        /// Genera el QR como imagen raster de 1 bit y la envia con GS v 0,
        /// 6 puntos por modulo en ancho y alto, centrada (ESC a 1).
        /// Al final se restaura ESC a 0 (izquierda).
        /// </summary>
        private bool SendQrRaster(string data, ref string sMessage_)
        {
            // The generator, the QR data and the stream are disposed in nested finally blocks,
            // innermost first.
            QRCoder.QRCodeGenerator gen = new QRCoder.QRCodeGenerator();
            try
            {
                // Error correction level M.
                QRCoder.QRCodeData qrData = gen.CreateQrCode(data, QRCoder.QRCodeGenerator.ECCLevel.M);
                try
                {
                    List<System.Collections.BitArray> matrix = qrData.ModuleMatrix;
                    int n = matrix.Count;
                    int cellH = 6; // dots per module height

                    // Each module = 6 dots wide and 6 dots high.
                    int symWidth = n * 6;
                    // For example, a 25-module symbol is 150 x 150 dots, so each raster row needs
                    // (150 + 7) / 8 = 19 bytes, the last of them only partly used.
                    int symHeight = n * cellH;

                    // 1 bpp bitmap: bytes per raster row.
                    int bytesPerRow = (symWidth + 7) / 8;

                    MemoryStream ms = new MemoryStream();
                    try
                    {
                        ms.Write(new byte[] { 0x1B, 0x61, 0x01 }); // ESC a 1 (centered)
                        // GS v 0 with mode byte 0 is followed by the width in bytes and the height
                        // in dots, each as a little-endian 16-bit pair. For the 25-module example
                        // this gives xL=19, xH=0, yL=150, yH=0.
                        ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0x00,
                                               (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8),
                                               (byte)(symHeight & 0xFF),   (byte)(symHeight >> 8) });

                        byte[] row = new byte[bytesPerRow];
                        for (int r = 0; r < n; r++)
                        {
                            // One row buffer is reused for every module row, so it must be zeroed
                            // before the next row is packed.
                            Array.Clear(row, 0, row.Length);

                            for (int c = 0; c < n; c++)
                            {
                                // Light modules leave their dots at 0, so nothing is printed for
                                // them.
                                if (!matrix[r][c])
                                {
                                    continue;
                                }

                                // Each module occupies 6 bits in row r.
                                int startBit = c * 6;
                                for (int bit = 0; bit < 6; bit++)
                                {
                                    int col    = startBit + bit;
                                    int bByte  = col >> 3;
                                    // Dots are packed most significant bit first; for example, dot
                                    // 10 lands in byte 1 at shift 5.
                                    int bShift = 7 - (col & 7);
                                    row[bByte] |= (byte)(1 << bShift);
                                }
                            }

                            // Repeat the same row 6 times for the 6-dot vertical element.
                            for (int rep = 0; rep < cellH; rep++)
                            {
                                // Each module row is written cellH times, so the data adds up to
                                // bytesPerRow times symHeight bytes, which matches the height
                                // declared in the header.
                                ms.Write(row, 0, row.Length);
                            }
                        }

                        ms.Write(new byte[] { 0x0A, 0x1B, 0x61, 0x00 }); // lf + ESC a 0 (restore left)

                        Write_log("SendQrRaster", "QR " + n + "x" + n + " módulos, " + symWidth + " px, " + ms.Length + " bytes");
                        // The image is sent as raw bytes straight to the port and never passes
                        // through sStringout.
                        return sCommPort!.SendBytes(ms.ToArray(), ref sMessage_);
                    }
                    finally
                    {
                        if (ms != null)
                        {
                            ms.Dispose();
                        }
                    }
                }
                finally
                {
                    if (qrData != null)
                    {
                        qrData.Dispose();
                    }
                }
            }
            finally
            {
                if (gen != null)
                {
                    gen.Dispose();
                }
            }
        }

        /// <summary>
        /// GS V: corte de papel.
        /// </summary>
        public bool CutPaper(int iCutType_, int iFeedLines_, ref string sMessage_)
        {
            // Adding 65 turns type 0 into 'A' and type 1 into 'B', the GS V forms that take a feed
            // byte. Like the other setters, this is only buffered.
            iCutType_ = checked(iCutType_ + 65);
            sStringout = sStringout + "\u001dV" + (char)iCutType_ + (char)iFeedLines_;
            return true;
        }

        public bool PrintLogo(int LogoNum_ = 1)
        {
            // FS p n 0 prints the stored NV image n at normal scale; it is only buffered.
            sStringout = sStringout + "\u001cp" + (char)LogoNum_ + "\0";
            return true;
        }

        public bool CloseComm(ref string sMessage_)
        {
            if (iInitialized)
            {
                // Nothing is closed if initialization never succeeded, and the method returns true
                // either way.
                sCommPort.CloseCommPort();
            }

            return true;
        }

        /// <summary>
        /// Send Buffer to Printer.
        /// </summary>
        public PrinterStatusDto SendBuffertoPrt(ref string sMessage_)
        {
            // This is cleared first, so the value from an earlier print never carries over.
            PaperOutAfterPrint = false;
            if (!iInitialized)
            {
                sMessage_ = "La impresora no está inicializada.";
                return new PrinterStatusDto { status = false };
            }

            // Estado ANTES de mandar nada. Si la impresora no responde o reporta error,
            // el buffer no se transmite.
            bool statusPre_paperOk = true, statusPre_paperLow = true, statusPre_cover = true;
            bool statusPre_feed = true, statusPre_printOk = true, statusPre_printerOk = true;
            string statusPre_msg = "";
            // In this check before sending, low paper and an open cover are listed in the message
            // if reported, but they do not on their own block sending.
            bool statusPre_comm = GetPrinterStatus(ref statusPre_paperOk, ref statusPre_paperLow,
                ref statusPre_cover, ref statusPre_feed, ref statusPre_printOk, ref statusPre_printerOk, ref statusPre_msg);
            if (!statusPre_comm || !statusPre_paperOk || !statusPre_feed || !statusPre_printOk || !statusPre_printerOk)
            {
                // The buffer is dropped, so the ticket has to be built again before a retry.
                sStringout = "";
                string pre;
                if (!statusPre_comm)
                {
                    pre = "sin comunicación con la impresora";
                }
                else
                {
                    var preList = new List<string>();
                    if (!statusPre_paperOk) preList.Add("Sin Papel");
                    if (!statusPre_paperLow) preList.Add("Papel Bajo");
                    if (!statusPre_cover) preList.Add("Tapa Abierta");
                    if (!statusPre_feed) preList.Add("Alimentación");
                    if (!statusPre_printOk) preList.Add("Error Impresión");
                    if (!statusPre_printerOk) preList.Add("Error General");
                    pre = string.Join(" | ", preList);
                }
                return new PrinterStatusDto
                {
                    status = false,
                    sMessage = "Error de impresora detectado ANTES de enviar datos: " + pre + "."
                };
            }

            // These flags stay false if the send fails, so the returned DTO then reports every
            // flag as false.
            bool paperOk = false, paperLowOK = false, coverClosed = false, papernoFeedButton = false, printingOK = false, printerOk = false;
            string qstMsg = string.Empty;
            bool result = false;

            ContentSent = true;
            // The whole buffer is sent in a single call.
            result = sCommPort.SendCommand(sStringout, ref sMessage_);
            if (result)
            {
                // Tras enviar, se consulta el estado para reportar en sMessage los
                // indicadores en falso (por ejemplo falta de papel).
                bool statusOk = GetPrinterStatus(ref paperOk, ref paperLowOK, ref coverClosed, ref papernoFeedButton, ref printingOK, ref printerOk, ref qstMsg);
                // A ticket still counts as good with low paper or an open cover, as long as the
                // other flags are OK.
                bool ticketOk = statusOk && paperOk
                                && papernoFeedButton && printingOK
                                && printerOk;
                // The buffer is cleared whatever the status says, because its data was already
                // sent.
                sStringout = "";
                Dictionary<string, bool> statuses = new Dictionary<string, bool>
                {
                    { "PaperOK", paperOk },
                    { "PaperLowOK", paperLowOK },
                    { "CoverClosed", coverClosed },
                    { "PapernoFeedButton", papernoFeedButton },
                    { "PrintingOK", printingOK },
                    { "PrinterOK", printerOk },
                };
                // This overwrites what the send put in sMessage_ with the false flags, followed by
                // the status query's message.
                sMessage_ = ConcatenateFalseStatuses(statuses, qstMsg);
                // Paper-out only counts when the status query itself succeeded.
                PaperOutAfterPrint = statusOk && !paperOk;

                // Si el ticket no quedo bien y no es falta de papel, reset minimo <esc>@.
                if (!ticketOk && !PaperOutAfterPrint)
                {
                    try
                    {
                        string unusedReset = "";
                        // ESC @ is sent directly, not through the buffer. Its message goes to a
                        // throwaway string, so sMessage_ keeps the status text.
                        sCommPort.SendCommand("\x1b@", ref unusedReset);
                    }
                    catch { }
                }
            }
            else
            {
                sStringout = "";
            }

            return new PrinterStatusDto
            {
                status = result,
                sMessage = sMessage_,
                iCoverClosed = coverClosed,
                iPaperLowOK = paperLowOK,
                iPrinterOK = printerOk,
                iPapernoFeedButton = papernoFeedButton,
                iPaperOK = paperOk,
                iPrintingOK = printingOK
            };
        }

        /// <summary>
        /// Only the false entries are listed, in insertion order, and the extra message is appended
        /// after them. For example, PaperOK and PrinterOK false with an empty message give
        /// "PaperOK: False PrinterOK: False" after Trim.
        /// </summary>
        private static string ConcatenateFalseStatuses(Dictionary<string, bool> statuses, string sMessage)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, bool> entry in statuses)
            {
                if (!entry.Value) // Check if the boolean value is false
                {
                    sb.Append(entry.Key).Append(": ").Append(entry.Value).Append(' ');
                }
            }

            sb.Append(sMessage);

            return sb.ToString().Trim();
        }

        public bool SetCharSet(int iCharSet, ref string sMessage_)
        {
            if (!iInitialized)
            {
                sMessage_ = "La impresora no está inicializada.";
                return false;
            }

            // ESC t n selects character code table n.
            string sCommand = "\x001bt" + (char)iCharSet;
            // On serial the command is sent at once; otherwise it is queued for the next buffer
            // send.
            if (iCommMode == 0)
            {
                return sCommPort.SendCommand(sCommand, ref sMessage_);
            }

            sStringout += sCommand;
            return true;
        }

        public bool WriteLine(string sCommand_, ref string sMessage_)
        {
            if (!iInitialized)
            {
                sMessage_ = "La impresora no esta inicializada.";
                return false;
            }

            // Unlike the formatting setters, this requires initialization, and each call ends the
            // line with CR LF.
            sStringout = sStringout + sCommand_ + "\r\n";
            return true;
        }

        /// <summary>
        /// Writes Internal Logs.
        /// </summary>
        public void Write_log(string sModule, string sMessage)
        {
            try
            {
                // Exceptions thrown by the sink are swallowed, so a logging failure never
                // interrupts printer work.
                LogSink?.Invoke(sModule, sMessage);
            }
            catch
            {
            }
        }
    }
}
