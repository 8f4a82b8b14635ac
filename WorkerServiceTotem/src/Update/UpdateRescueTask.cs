using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace WorkerServiceTotem.Update;

/// <summary>
/// Tarea programada de Windows que vuelve a arrancar el servicio si un upgrade lo deja detenido:
/// se programa antes de lanzar el instalador y la borra el proceso siguiente (o quien levanta el
/// congelamiento).
/// </summary>
public static class UpdateRescueTask
{
    private const string TaskName = "TotemAgentUpdateRescue";
    private const string ServiceName = "TotemAgent";

    public static void Programar(string workDir, ILogger log)
    {
        if (!OperatingSystem.IsWindows())
        {
            log.LogInformation("[Update] Tarea de rescate: solo en Windows; no se programa.");
            return;
        }
        // Dentro de 10 minutos, como SYSTEM: "sc start" no hace nada si el servicio ya corre.
        var at = DateTime.Now.AddMinutes(10).ToString("HH:mm");
        Schtasks($"/Create /F /TN {TaskName} /SC ONCE /ST {at} /RU SYSTEM /RL HIGHEST /TR \"sc.exe start {ServiceName}\"", log);
    }

    public static void Borrar(ILogger log)
    {
        if (!OperatingSystem.IsWindows()) return;
        Schtasks($"/Delete /F /TN {TaskName}", log);
    }

    private static void Schtasks(string args, ILogger log)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
            if (p == null) return;
            var err = p.StandardError.ReadToEnd();
            if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return; }
            if (p.ExitCode != 0) log.LogInformation("[Update] schtasks {Args} salió con {Code}: {Err}", args, p.ExitCode, err.Trim());
        }
        catch (Exception ex) { log.LogWarning("[Update] schtasks {Args} falló: {Err}", args, ex.Message); }
    }
}
