using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;

namespace WorkerServiceTotem.Printer
{    public class cSerialCommPortBaudRate
    {
        private SerialPort mySerialPort;

        /// <summary>
        /// Transmission drain bounds: minimum wait time, maximum wait time so
        /// close never hangs (e.g. printer unplugged mid-print), and the settle
        /// margin after BytesToWrite hits 0 for the UART to finish.
        /// </summary>
        private const int DrainTimeoutMinMs = 3000;
        private const int DrainTimeoutMaxMs = 60000;
        private const int FifoFlushMarginMs = 50;

        public virtual SerialPort sSerialPort
        {
            get
            {
                return mySerialPort;
            }
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            set
            {
                mySerialPort = value;
            }
        }

        public cSerialCommPortBaudRate()
        {
            sSerialPort = new System.IO.Ports.SerialPort();
        }

        public virtual bool InitCommPort(string sComPort_, int baudRate_, ref string sMessage_)
        {
            // Cerrar un puerto ya abierto antes de reabrir: SerialPort.Open sobre
            // uno abierto lanza InvalidOperationException.
            try { if (sSerialPort.IsOpen) sSerialPort.Close(); } catch { /* reinit best-effort */ }
            sSerialPort.PortName = sComPort_;
            sSerialPort.BaudRate = baudRate_;
            sSerialPort.ReadTimeout = 2000;
            sSerialPort.WriteTimeout = 2000;
            sSerialPort.DtrEnable = true;
            sSerialPort.DataBits = 8;
            sSerialPort.StopBits = StopBits.One;
            sSerialPort.Parity = Parity.None;
            sSerialPort.Encoding = Encoding.GetEncoding(850);
            try
            {
                sSerialPort.Open();
                return true;
            }
            catch (Exception ex)
            {
                sMessage_ = ex.Message;
                return false;
            }
        }

        public virtual bool CloseCommPort()
        {
            try
            {
                if (sSerialPort != null)
                {
                    // Esperar a que se transmita lo pendiente antes de cerrar el puerto.
                    int drainBytes = 0;
                    // BytesToWrite is read before draining so the wait scales with what is still
                    // queued; an unusable port gives 0 and the minimum wait.
                    try { if (sSerialPort.IsOpen) drainBytes = sSerialPort.BytesToWrite; } catch { /* port may be unusable on unplug — drain is best-effort */ }
                    DrainOutBuffer(drainBytes);
                    // Orden: descargar buffers → cerrar puerto → dispose.
                    // DiscardOutBuffer/DiscardInBuffer sobre puerto cerrado
                    // o dispuesto lanza InvalidOperationException; envuelto en try/catch.
                    try { if (sSerialPort.IsOpen) { sSerialPort.DiscardInBuffer(); sSerialPort.DiscardOutBuffer(); } }
                    catch { /* port may already be wound down */ }
                    try { if (sSerialPort.IsOpen) sSerialPort.Close(); }
                    catch { /* idempotent close — port may already be closing */ }
                    try { sSerialPort.Dispose(); }
                    catch { /* discard path — already closed, nothing to release */ }
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Dejar un puerto limpio (no dispuesto) para el próximo InitCommPort.
                sSerialPort = new SerialPort();
            }
        }

        public virtual bool SendCommand(string sCommand_, ref string sMessage_)
        {
            // Dropping stale input first means a later ReadOutBuffer only sees bytes that arrive
            // after this command.
            sSerialPort.DiscardInBuffer();
            sSerialPort.DiscardOutBuffer();
            sSerialPort.Write(sCommand_);

            // Esperar a que el buffer de salida se vacíe antes de devolver.
            DrainOutBuffer((sCommand_ ?? "").Length);
            return true;
        }

        /// <summary>
        /// Envía bytes crudos por el puerto serie y espera a que salgan.
        /// </summary>
        public virtual bool SendBytes(byte[] data_, ref string sMessage_)
        {
            if (data_ == null || data_.Length == 0) return true;
            sSerialPort.DiscardInBuffer();
            sSerialPort.DiscardOutBuffer();
            sSerialPort.Write(data_, 0, data_.Length);
            DrainOutBuffer(data_.Length);
            return true;
        }

        /// <summary>
        /// Tiempo máximo de drenaje: tiempo en el cable (10 bits × bytes ÷ baud)
        /// + 500 ms, acotado entre el mínimo y el máximo.
        /// </summary>
        private int DrainTimeoutFor(int bytes)
        {
            // Falls back to 9600 when the port is null or reports no positive baud rate; a null
            // port makes the lifted comparison false.
            int baud = sSerialPort?.BaudRate > 0 ? sSerialPort.BaudRate : 9600;
            // 10 bits per byte: 8 data bits plus start and stop bits, matching the 8N1 framing set
            // in InitCommPort. Example: 1000 bytes at 9600 baud gives 1041 + 500 = 1541 ms, raised
            // to the 3000 ms minimum; 100000 bytes gives 104666 ms, capped at 60000.
            long wireMs = (Math.Max(0, bytes) * 10L * 1000L) / baud + 500L;
            return (int)Math.Clamp(wireMs, DrainTimeoutMinMs, DrainTimeoutMaxMs);
        }

        /// <summary>
        /// Espera a que BytesToWrite llegue a 0 (con tope de tiempo) y luego un
        /// margen para que el UART termine de transmitir.
        /// </summary>
        private void DrainOutBuffer(int pendingBytes)
        {
            try
            {
                if (sSerialPort == null || !sSerialPort.IsOpen) return;
                int drainMs = DrainTimeoutFor(pendingBytes);
                var sw = Stopwatch.StartNew();
                while (sSerialPort.BytesToWrite > 0 && sw.ElapsedMilliseconds < drainMs)
                    Thread.Sleep(5);
                Thread.Sleep(FifoFlushMarginMs);
            }
            catch
            {
                // Drenaje best-effort del buffer de salida.
            }
        }

        /// <summary>
        /// A non-positive timeout falls back to 1000 ms. A ReadByte timeout, or the checked cast
        /// throwing on a -1 end-of-stream value, both return false with the reason in sMessage_.
        /// </summary>
        public virtual bool ReadOutBuffer(ref byte sCommand_, ref string sMessage_, int timeoutMs = 1000) { sSerialPort.ReadTimeout = timeoutMs > 0 ? timeoutMs : 1000; try { sCommand_ = checked((byte)sSerialPort.ReadByte()); } catch (Exception ex) { sMessage_ = "Sin respuesta de la impresora (puerto serie o tiempo de espera). " + ex.Message; return false; } return true; }
    }
}
