/*
 * Converts the optional COM port and baud values of a request into the port text and number used
 * for printer setup, keeping only positive values and reducing the port text to its digits.
 */
using System;
using System.Linq;

namespace WorkerServiceTotem.Printer;

public static class PrinterSerialSettingsResolver
{
    public static void Resolve(
        int? requestedComPort,
        int? requestedBaudRate,
        out string comPort,
        out int baudRate)
    {
        // Only positive numbers count: ComPort 3 gives "3", while null, 0 or -1 give an empty
        // port, and the baud rate likewise becomes 0.
        string? fromApiCom = requestedComPort is > 0 ? requestedComPort.Value.ToString() : null;
        int fromApiBaud = requestedBaudRate is > 0 ? requestedBaudRate.Value : 0;
        comPort = NormalizeComPortValue(fromApiCom ?? string.Empty);
        baudRate = fromApiBaud > 0 ? fromApiBaud : 0;
    }

    public static string NormalizeComPortValue(string raw)
    {
        string t = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(t))
        {
            return string.Empty;
        }

        t = t.ToUpperInvariant();
        if (t.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            t = t.Substring(3).Trim();
        }

        // Digits are kept only when there are some: " com4 " yields "4" and "COM 4A" yields "4",
        // but "USB" has no digits and is returned as "USB".
        string digits = new string(t.Where(char.IsDigit).ToArray());
        return string.IsNullOrWhiteSpace(digits) ? t : digits;
    }
}
