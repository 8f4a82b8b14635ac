using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Recuperación de SOFTWARE para dispositivos seriales: busca el dispositivo de clase Ports
/// que publica el COM indicado y lo reinicia con pnputil desde PowerShell, sin exigir un
/// movimiento físico del cable.
/// </summary>
public static class SerialDeviceRecovery
{
    private static readonly object _sync = new object();
    private static DateTime _lastAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// The limit is global across all ports, so a restart of the printer blocks one of the terminal
    /// within the same minute.
    /// </summary>
    private const int MinIntervalMs = 60000; // tope anti-bucle: un intento por minuto
    private const int TimeoutMs = 20000;

    /// <summary>
    /// Reinicia el dispositivo que publica el COM indicado.
    /// Devuelve null si se salta por el tope anti-bucle; si no, un resumen corto del resultado
    /// (salida de PowerShell, NOTFOUND, timeout o excepción) con los ms que tardó.
    /// </summary>
    public static string? TryRestartPort(int comPort)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            // The time is recorded before the attempt, so an attempt that fails also counts toward
            // the one-minute limit.
            if ((now - _lastAttemptUtc).TotalMilliseconds < MinIntervalMs) return null;
            _lastAttemptUtc = now;
        }

        // Busca el puerto cuyo nombre lleva '(COMn)' y lo reinicia con pnputil.
        string comTag = "COM" + comPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var psCommand =
            "$ErrorActionPreference='Stop';" +
            $"$d = Get-PnpDevice -Class Ports -PresentOnly | Where-Object {{ $_.FriendlyName -like '*({comTag})*' }} | Select-Object -First 1;" +
            "if (-not $d) { 'NOTFOUND'; exit }" +
            "$r = & pnputil /restart-device $d.InstanceId 2>&1;" +
            "'RC=' + $LASTEXITCODE + ' ID=' + $d.InstanceId";

        var sw = Stopwatch.StartNew();
        try
        {
            // Inner double quotes are escaped so the whole script reaches PowerShell as a single
            // -Command argument.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + psCommand.Replace("\"", "\\\"") + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p == null) return "fail no-process";

            // Both streams are read asynchronously before the wait, so a full pipe buffer cannot
            // stall PowerShell until the timeout.
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            var stderrTask = p.StandardError.ReadToEndAsync();

            // The 20 s limit includes PowerShell startup; on timeout the whole process tree,
            // pnputil included, is killed.
            if (!p.WaitForExit(TimeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return "fail timeout ms=" + sw.ElapsedMilliseconds;
            }

            string stdout = "";
            // Waits at most 2 s more for the output; if it does not arrive, the result reads "sin
            // salida".
            try { if (Task.WaitAll(new[] { stdoutTask, stderrTask }, 2000)) stdout = stdoutTask.Result; } catch { }
            string txt = (stdout ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Cut to 120 characters, so the summary stays short enough for a single log line.
            if (txt.Length > 120) txt = txt.Substring(0, 120);
            return (txt.Length == 0 ? "sin salida" : txt) + " ms=" + sw.ElapsedMilliseconds;
        }
        catch (Exception ex)
        {
            return "fail ex=" + ex.GetType().Name + " ms=" + sw.ElapsedMilliseconds;
        }
    }
}
