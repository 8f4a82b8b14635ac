using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Evita que Windows suspenda los puertos USB (terminal e impresora por adaptador serie): apaga la
/// suspensión selectiva USB del plan de energía activo, con corriente y con batería.
/// </summary>
public static class UsbPowerGuard
{
    // Subgrupo "Configuración USB" y "Suspensión selectiva de USB" de powercfg.
    private const string UsbSubgroup = "2a737441-1930-4402-8d77-b2bebba308a3";
    private const string SelectiveSuspend = "48e6b7a6-50f5-4782-a5d4-53bb8f07e226";

    public static void Apply(ILogger log)
    {
        if (!OperatingSystem.IsWindows())
        {
            log.LogInformation("UsbPowerGuard: solo en Windows; no se toca la energía USB.");
            return;
        }
        try
        {
            bool ok = Powercfg($"/SETACVALUEINDEX SCHEME_CURRENT {UsbSubgroup} {SelectiveSuspend} 0", log)
                    & Powercfg($"/SETDCVALUEINDEX SCHEME_CURRENT {UsbSubgroup} {SelectiveSuspend} 0", log)
                    & Powercfg("/SETACTIVE SCHEME_CURRENT", log);
            if (ok) log.LogInformation("UsbPowerGuard: suspensión selectiva USB desactivada.");
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "UsbPowerGuard: no se pudo desactivar la suspensión selectiva USB.");
        }
    }

    private static bool Powercfg(string args, ILogger log)
    {
        using var p = Process.Start(new ProcessStartInfo("powercfg.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        });
        if (p == null) return false;
        var err = p.StandardError.ReadToEnd();
        if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return false; }
        if (p.ExitCode != 0) log.LogWarning("UsbPowerGuard: powercfg {Args} salió con {Code}: {Err}", args, p.ExitCode, err.Trim());
        return p.ExitCode == 0;
    }
}
