/*
 * Sends printer data as RAW jobs through the Windows spooler instead of a serial line, keeping the
 * serial class's method signatures so callers can use either transport the same way. InitCommPort
 * opens a printer handle by name and keeps it in _h. SendBytes, and SendCommand after encoding
 * text as code page 850, wrap each buffer in one StartDoc, StartPage, Write, EndPage, EndDoc
 * sequence on that handle, then poll the job until the spooler reports it printed, gone, failed or
 * timed out. Status never comes from the printer itself: ReadOutBuffer always fails, and
 * QueryStatus maps spooler status and attribute bits to paper, cover, printer and printing flags.
 * InitCommPort must succeed before sends or queries, and CloseCommPort releases the handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace WorkerServiceTotem.Printer;

/// <summary>
/// Printer transport for units with NO serial port: the printer is plugged in
/// by USB and installed as a Windows printer. Jobs go as RAW data through the
/// Windows spooler, the printer handle stays open between jobs, and the
/// printer state is read from the spooler instead of from the printer.
/// </summary>
public sealed class cUsbRawPrinterPort : cSerialCommPortBaudRate
{
    /// <summary>
    /// Holds the trimmed name given to InitCommPort; it is kept even when opening fails, so
    /// messages can still show it.
    /// </summary>
    public string PrinterName { get; private set; } = "";
    /// <summary>
    /// Spooler handle from OpenPrinter; IntPtr.Zero means not open, and every send, status query
    /// and job call checks or uses it.
    /// </summary>
    private IntPtr _h = IntPtr.Zero;

    /// <summary>
    /// Encoding for text commands (code page 850).
    /// </summary>
    private static readonly Encoding Cp850 = Encoding.GetEncoding(850);

    public cUsbRawPrinterPort() { }

    /// <summary>
    /// <paramref name="sComPort_"/> carries the printer name as installed in Windows.
    /// If it cannot be opened, the error lists the installed printers.
    /// </summary>
    public override bool InitCommPort(string sComPort_, int baudRate_, ref string sMessage_)
    {
        // Closing first releases any handle from an earlier InitCommPort, so reinitialising with
        // another name does not keep the old handle open.
        CloseCommPort();
        // Null becomes empty and surrounding spaces are removed, so a name padded in configuration
        // still matches the installed queue.
        PrinterName = (sComPort_ ?? "").Trim();
        if (PrinterName.Length == 0)
        {
            sMessage_ = "No se configuró el nombre de la impresora USB.";
            return false;
        }
        // A false return and a zero handle both count as failure, and _h is forced back to zero so
        // later calls see the port as closed.
        if (!OpenPrinter(PrinterName, out _h, IntPtr.Zero) || _h == IntPtr.Zero)
        {
            // The error code is read right after the failed call, before ListInstalled makes
            // further spooler calls that replace the last Win32 error.
            int err = Marshal.GetLastWin32Error();
            _h = IntPtr.Zero;
            // The physical printers found are appended so the message shows which names would
            // open; an empty list gets its own wording.
            var installed = ListInstalled();
            sMessage_ = $"La impresora USB '{PrinterName}' no está instalada en Windows (error {err})." +
                        (installed.Count > 0 ? $" Instaladas: {string.Join(", ", installed)}." : " No hay impresoras instaladas.");
            return false;
        }
        return true;
    }

    public override bool CloseCommPort()
    {
        // Calling this twice is harmless: the handle is zeroed after the first close, and the
        // method returns true either way.
        if (_h != IntPtr.Zero)
        {
            try { ClosePrinter(_h); } catch { /* close is best-effort */ }
            _h = IntPtr.Zero;
        }
        return true;
    }

    /// <summary>
    /// Text is converted with code page 850, the encoding the serial base class sets, so both
    /// transports send the same bytes for the same command; null sends nothing and returns true.
    /// </summary>
    public override bool SendCommand(string sCommand_, ref string sMessage_)
        => SendBytes(Cp850.GetBytes(sCommand_ ?? ""), ref sMessage_);

    /// <summary>
    /// One whole RAW job through the spooler; then waits until the spooler
    /// reports it delivered.
    /// </summary>
    public override bool SendBytes(byte[] data_, ref string sMessage_)
    {
        // Empty or null data is treated as success without creating a job, as in the serial base
        // class.
        if (data_ == null || data_.Length == 0) return true;
        if (_h == IntPtr.Zero) { sMessage_ = "Impresora USB no abierta."; return false; }

        // Datatype RAW makes the spooler pass the bytes to the printer as they are instead of
        // rendering them.
        var doc = new DOC_INFO_1 { pDocName = "SyveLia", pOutputFile = null, pDatatype = "RAW" };
        // StartDocPrinter returns the job id used later to poll and delete the job; zero or less
        // means the spooler refused it.
        int job = StartDocPrinter(_h, 1, ref doc);
        if (job <= 0)
        {
            sMessage_ = $"El spooler no aceptó el trabajo (StartDocPrinter, error {Marshal.GetLastWin32Error()}).";
            return false;
        }
        // ok stays false unless the page started and every byte was accepted; for example, 120 of
        // 128 bytes written still counts as failure.
        bool ok = false;
        // The finally ends the document whenever StartDocPrinter succeeded, so a failed page start
        // or write does not leave the document open on the handle.
        try
        {
            if (!StartPagePrinter(_h))
                sMessage_ = $"El spooler no aceptó el trabajo (StartPagePrinter, error {Marshal.GetLastWin32Error()}).";
            else
            {
                ok = WritePrinter(_h, data_, data_.Length, out int written) && written == data_.Length;
                if (!ok) sMessage_ = $"No se pudo escribir en la impresora USB (WritePrinter, error {Marshal.GetLastWin32Error()}).";
                // EndPagePrinter runs only when a page was started, whatever WritePrinter
                // returned.
                EndPagePrinter(_h);
            }
        }
        finally { EndDocPrinter(_h); }

        // The ended but failed job is deleted so no partial data stays queued; the message set
        // above is kept for the caller.
        if (!ok) { TryDeleteJob(job); return false; }   // retirar el trabajo rechazado de la cola
        // Reaching here only means the spooler took the bytes; the result reflects what then
        // happened to the job.
        return WaitJobDelivered(job, ref sMessage_);
    }

    /// <summary>
    /// Por USB no hay lectura directa de la impresora: el estado lo informa el spooler.
    /// </summary>
    public override bool ReadOutBuffer(ref byte sCommand_, ref string sMessage_, int timeoutMs = 1000)
    {
        // Always false, so a caller expecting a status byte sees no response; for this transport
        // QueryStatus gives the state.
        sMessage_ = "El estado por USB lo informa el spooler de Windows, no la impresora.";
        return false;
    }

    /// <summary>
    /// Estado de la impresora según el spooler de Windows: papel, tapa,
    /// impresora disponible e impresión sin errores.
    /// </summary>
    public bool QueryStatus(out bool paperOk, out bool coverClosed, out bool printerOk, out bool printingOk, out string detail)
    {
        // All flags start false, so a closed handle or failed spooler read reports every condition
        // as bad.
        paperOk = coverClosed = printerOk = printingOk = false;
        detail = "";
        if (_h == IntPtr.Zero) { detail = "Impresora USB no abierta."; return false; }
        if (!TryGetPrinterInfo(out var status, out var attributes))
        { detail = $"No se pudo leer el estado en el spooler (error {Marshal.GetLastWin32Error()})."; return false; }
        // The printer counts as offline if the status has the offline, not-available or
        // server-unknown bit, or the queue carries the work-offline attribute.
        bool offline = (status & (PRINTER_STATUS_OFFLINE | PRINTER_STATUS_NOT_AVAILABLE | PRINTER_STATUS_SERVER_UNKNOWN)) != 0
                    || (attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0;
        paperOk      = (status & (PRINTER_STATUS_PAPER_OUT | PRINTER_STATUS_PAPER_JAM | PRINTER_STATUS_PAPER_PROBLEM)) == 0;
        coverClosed  = (status & PRINTER_STATUS_DOOR_OPEN) == 0;
        // A jam clears both paperOk and printingOk; for status 0x8 with no attributes, paperOk and
        // printingOk are false while coverClosed and printerOk stay true.
        printingOk  = (status & (PRINTER_STATUS_ERROR | PRINTER_STATUS_PAPER_JAM | PRINTER_STATUS_USER_INTERVENTION)) == 0;
        // A paused queue clears only printerOk, while ERROR and USER_INTERVENTION clear both
        // printerOk and printingOk.
        printerOk   = !offline && (status & (PRINTER_STATUS_PAUSED | PRINTER_STATUS_ERROR | PRINTER_STATUS_USER_INTERVENTION)) == 0;
        detail = DescribePrinter(status, attributes);
        // True means the status was read, not that the printer is ready; callers must check the
        // four flags.
        return true;
    }

    /// <summary>
    /// Printers installed in Windows (local + connections), only physical ones;
    /// used for diagnostics.
    /// </summary>
    public static List<string> ListInstalled()
    {
        var names = new List<string>();
        try
        {
            // The first call passes no buffer only to learn how many bytes level 2 needs; its
            // false return is expected and ignored.
            EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 2, IntPtr.Zero, 0, out int need, out _);
            // A need of zero means no queues or a failed query, and gives an empty list.
            if (need <= 0) return names;
            IntPtr buf = Marshal.AllocHGlobal(need);
            try
            {
                // The second call fills the buffer; records and the strings they point to live in
                // the same block, so all strings are copied before it is freed.
                if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 2, buf, need, out _, out int count)) return names;
                int size = Marshal.SizeOf<PRINTER_INFO_2>();
                for (int i = 0; i < count; i++)
                {
                    // Record i starts at i times the marshalled struct size from the start of the
                    // buffer.
                    var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buf + i * size);
                    // Null pointers become null or empty strings so EsFisica can test them without
                    // dereferencing.
                    string? name = info.pPrinterName == IntPtr.Zero ? null : Marshal.PtrToStringUni(info.pPrinterName);
                    string port = info.pPortName != IntPtr.Zero ? Marshal.PtrToStringUni(info.pPortName) ?? "" : "";
                    string driver = info.pDriverName != IntPtr.Zero ? Marshal.PtrToStringUni(info.pDriverName) ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(name) && EsFisica(name, port, driver))
                        names.Add(name!);
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { /* printer diagnostic only */ }
        // Any exception returns the names collected so far, since the list only feeds messages.
        return names;
    }

    /// <summary>
    /// Excluye las colas que no son impresoras físicas: puertos PORTPROMPT/NUL/FILE/SHRFAX,
    /// OneNote, XPS, PDF/"Print to PDF" y fax.
    /// </summary>
    private static bool EsFisica(string name, string port, string driver)
    {
        // Port, name and driver are upper-cased so matches ignore case; for example a queue on
        // port "file:" is excluded, and so is any queue whose name contains FAX.
        string p = (port ?? "").Trim().ToUpperInvariant();
        string n = (name ?? "").ToUpperInvariant();
        string d = (driver ?? "").ToUpperInvariant();
        if (p.StartsWith("PORTPROMPT") || p.StartsWith("NUL") || p.StartsWith("FILE")
            || p.StartsWith("SHRFAX") || (p.Contains("ONENOTE")) || (p.Contains("XPS")) || (p.Contains("PDF")))
            return false;
        if (n.Contains("ONENOTE") || n.Contains("PRINT TO PDF") || n.Contains("XPS DOCUMENT") || n.Contains("FAX")
            || d.Contains("ONENOTE") || d.Contains("PRINT TO PDF") || d.Contains("XPS") || d.Contains("FAX"))
            return false;
        // Anything not matched above counts as physical, including queues with empty port and
        // driver.
        return true;
    }

    /// <summary>
    /// Sigue el trabajo en el spooler hasta que se imprime, sale de la cola, falla o
    /// vence el tiempo; en error o tiempo vencido lo retira de la cola.
    /// </summary>
    private bool WaitJobDelivered(int job, ref string sMessage_)
    {
        // The stopwatch bounds the whole wait to JobTimeoutMs from the first poll.
        var sw = Stopwatch.StartNew();
        while (true)
        {
            // Once the job can no longer be read, the spooler has finished with it, which counts
            // as delivered.
            if (!TryGetJobStatus(job, out uint st)) return true;             // trabajo resuelto = delivered
            if ((st & JOB_STATUS_PRINTED) != 0) return true;                 // confirmación en la impresora
            // A job already marked deleted returns false without another delete call.
            if ((st & JOB_STATUS_DELETED) != 0) { sMessage_ = "El trabajo fue eliminado de la cola de impresión."; return false; }
            // Any error bit ends the wait at once; the job is deleted so it does not stay in the
            // queue after the caller has been told it failed.
            if ((st & (JOB_STATUS_PAPEROUT | JOB_STATUS_ERROR | JOB_STATUS_OFFLINE | JOB_STATUS_BLOCKED_DEVQ | JOB_STATUS_USER_INTERVENTION)) != 0)
                { sMessage_ = $"La impresora USB no recibió el trabajo: {DescribeJob(st)}. Se retiró de la cola."; TryDeleteJob(job); return false; }
            // With 7000 ms and 50 ms polls the loop checks about 140 times, and the message shows
            // 7 s.
            if (sw.ElapsedMilliseconds > JobTimeoutMs)
                { sMessage_ = $"La impresora USB no tomó el trabajo en {JobTimeoutMs / 1000} s (apagada, desconectada o sin papel). Se retiró de la cola."; TryDeleteJob(job); return false; }
            Thread.Sleep(JobPollMs);
        }
    }

    /// <summary>
    /// Estado del trabajo (JOB_INFO_1) según el spooler; false si ya no está en la cola.
    /// </summary>
    private bool TryGetJobStatus(int job, out uint status)
    {
        status = 0;
        // Size query first; a need of zero or less means the job is no longer in the queue, so
        // false is returned and WaitJobDelivered treats it as delivered.
        GetJob(_h, job, 1, IntPtr.Zero, 0, out int need);
        if (need <= 0) return false;
        IntPtr buf = Marshal.AllocHGlobal(need);
        try
        {
            if (!GetJob(_h, job, 1, buf, need, out _)) return false;
            // Only Status is used; it is read by its offset, so JOB_INFO_1 must keep the native
            // level 1 layout.
            status = Marshal.PtrToStructure<JOB_INFO_1>(buf).Status;
            return true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>Retira el trabajo de la cola (JOB_CONTROL_DELETE).</summary>
    private void TryDeleteJob(int job)
    {
        // Command 5 with level 0 and no buffer asks the spooler to delete the job; its result is
        // ignored.
        try { SetJob(_h, job, 0, IntPtr.Zero, JOB_CONTROL_DELETE); }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Status y Attributes de la impresora según el spooler (PRINTER_INFO_2).
    /// </summary>
    private bool TryGetPrinterInfo(out uint status, out uint attributes)
    {
        status = 0; attributes = 0;
        // Same two-call pattern as TryGetJobStatus: ask for the size, allocate, then read level 2
        // into the buffer.
        GetPrinter(_h, 2, IntPtr.Zero, 0, out int need);
        if (need <= 0) return false;
        IntPtr buf = Marshal.AllocHGlobal(need);
        try
        {
            if (!GetPrinter(_h, 2, buf, need, out _)) return false;
            var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buf);
            status = info.Status;
            attributes = info.Attributes;
            return true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static string DescribePrinter(uint status, uint attributes)
    {
        var reasons = new List<string>();
        // The work-offline attribute and the offline status bit produce a single "offline" entry.
        if ((attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 || (status & PRINTER_STATUS_OFFLINE) != 0) reasons.Add("offline");
        if ((status & PRINTER_STATUS_NOT_AVAILABLE) != 0)     reasons.Add("no disponible");
        if ((status & PRINTER_STATUS_PAPER_OUT) != 0)         reasons.Add("sin papel");
        if ((status & PRINTER_STATUS_PAPER_JAM) != 0)         reasons.Add("papel atascado");
        if ((status & PRINTER_STATUS_PAPER_PROBLEM) != 0)     reasons.Add("problema de papel");
        if ((status & PRINTER_STATUS_DOOR_OPEN) != 0)         reasons.Add("tapa abierta");
        if ((status & PRINTER_STATUS_ERROR) != 0)             reasons.Add("error");
        if ((status & PRINTER_STATUS_USER_INTERVENTION) != 0) reasons.Add("requiere intervención");
        if ((status & PRINTER_STATUS_PAUSED) != 0)            reasons.Add("cola en pausa");
        // For example status 0x10 gives "sin papel (spooler 0x10)" and status 0 gives "lista
        // (spooler 0x0)"; the hex value is always appended.
        return reasons.Count > 0 ? string.Join(" | ", reasons) + $" (spooler 0x{status:X})" : $"lista (spooler 0x{status:X})";
    }

    private static string DescribeJob(uint st)
    {
        var r = new List<string>();
        if ((st & JOB_STATUS_OFFLINE) != 0)           r.Add("impresora offline");
        if ((st & JOB_STATUS_PAPEROUT) != 0)          r.Add("sin papel");
        if ((st & JOB_STATUS_ERROR) != 0)             r.Add("error de impresión");
        if ((st & JOB_STATUS_BLOCKED_DEVQ) != 0)      r.Add("cola bloqueada");
        if ((st & JOB_STATUS_USER_INTERVENTION) != 0) r.Add("requiere intervención");
        // Without any of the five named bits the raw value is shown, for example "estado 0x8".
        return r.Count > 0 ? string.Join(" | ", r) : $"estado 0x{st:X}";
    }

    // ---- winspool.drv -------------------------------------------------------------

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>
    /// SetLastError on these imports lets Marshal.GetLastWin32Error report the spooler's reason in
    /// the messages built above.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    /// <summary>
    /// dwWritten reports how many bytes the spooler accepted, which SendBytes compares against the
    /// array length.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    /// <summary>
    /// GetPrinter, EnumPrinters and GetJob are each called twice: once with a null buffer to get
    /// the size, then with an allocated buffer.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(int flags, string name, int level, IntPtr pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);

    [DllImport("winspool.drv", EntryPoint = "GetJobW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetJob(IntPtr hPrinter, int jobId, int level, IntPtr pJob, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetJob(IntPtr hPrinter, int jobId, int level, IntPtr pJob, int command);

    /// <summary>
    /// Sequential Unicode layout marshals the three strings as wide-character pointers in the order
    /// DOC_INFO_1 expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        public string pDocName;
        public string pOutputFile;
        public string pDatatype;
    }

    /// <summary>
    /// JOB_INFO_1 de WinSpool (nivel 1): identidad y estado del trabajo.
    /// </summary>
    private struct JOB_INFO_1
    {
        /// <summary>
        /// Field order and types mirror the native structure so that Status lands at the right
        /// offset.
        /// </summary>
        public uint JobId;
        public IntPtr pPrinterName;
        public IntPtr pMachineName;
        public IntPtr pUserName;
        public IntPtr pDocument;
        public IntPtr pDatatype;
        public IntPtr pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    /// <summary>
    /// PRINTER_INFO_2 de WinSpool: se leen Status y Attributes, y al enumerar
    /// también nombre, puerto y driver.
    /// </summary>
    private struct PRINTER_INFO_2
    {
        /// <summary>
        /// Field order must match the native PRINTER_INFO_2, since names, Attributes and Status are
        /// all read by position.
        /// </summary>
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    /// <summary>PRINTER_INFO_4 de WinSpool (nivel 4).</summary>
    private struct PRINTER_INFO_4
    {
        public IntPtr pPrinterName;
        public IntPtr pServerName;
        public uint Attributes;
    }

    /// <summary>
    /// Combined with OR so one enumeration covers local queues and printer connections.
    /// </summary>
    private const int PRINTER_ENUM_LOCAL = 0x00000002;
    private const int PRINTER_ENUM_CONNECTIONS = 0x00000004;

    private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;

    /// <summary>
    /// Bit masks tested with &amp; against the printer Status; several can be set at once.
    /// </summary>
    private const uint PRINTER_STATUS_PAUSED          = 0x00000001;
    private const uint PRINTER_STATUS_ERROR           = 0x00000002;
    private const uint PRINTER_STATUS_PAPER_JAM       = 0x00000008;
    private const uint PRINTER_STATUS_PAPER_OUT       = 0x00000010;
    private const uint PRINTER_STATUS_PAPER_PROBLEM   = 0x00000040;
    private const uint PRINTER_STATUS_OFFLINE         = 0x00000080;
    private const uint PRINTER_STATUS_NOT_AVAILABLE   = 0x00001000;
    private const uint PRINTER_STATUS_USER_INTERVENTION = 0x00100000;
    private const uint PRINTER_STATUS_DOOR_OPEN       = 0x00400000;
    private const uint PRINTER_STATUS_SERVER_UNKNOWN  = 0x00800000;

    /// <summary>
    /// Bit masks tested against the job Status while waiting for delivery.
    /// </summary>
    private const uint JOB_STATUS_ERROR          = 0x00000002;
    private const uint JOB_STATUS_OFFLINE        = 0x00000020;
    private const uint JOB_STATUS_PAPEROUT       = 0x00000040;
    private const uint JOB_STATUS_PRINTED        = 0x00000080;
    private const uint JOB_STATUS_DELETED        = 0x00000100;
    private const uint JOB_STATUS_BLOCKED_DEVQ   = 0x00000200;
    private const uint JOB_STATUS_USER_INTERVENTION = 0x00000400;

    private const int JOB_CONTROL_DELETE = 5;
    /// <summary>
    /// Longest wait for a job to leave the queue before it is deleted and reported as not taken.
    /// </summary>
    private const int JobTimeoutMs = 7000;
    private const int JobPollMs = 50;

    private struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }
}
