using System.Diagnostics;
using Microsoft.Win32;

namespace WorkerServiceTotem.Update;

/// <summary>
/// Modo <c>--apply-update --order-id X --msi P --result-file P --log-file P [--downgrade]</c>
/// (lo lanza <see cref="UpdateOrchestrator"/>): corre msiexec con log detallado, espera y deja el
/// resultado con el formato de <see cref="UpdateResultStore"/>. En un retroceso primero se
/// desinstala la versión actual. Corre antes de Serilog y Kestrel; devuelve el código de salida.
/// </summary>
public static class UpdateApplier
{
    private const string Flag = "--apply-update";

    public static bool IsApplyUpdateInvocation(string[] args)
        => args.Any(a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));

    public static int Run(string[] args)
    {
        string? Arg(string name)
        {
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
        var orderId = Arg("--order-id") ?? "";
        var msi = Arg("--msi") ?? "";
        var resultFile = Arg("--result-file") ?? "";
        var logFile = Arg("--log-file") ?? Path.Combine(Path.GetTempPath(), "totem-update.log");
        bool downgrade = args.Any(a => string.Equals(a, "--downgrade", StringComparison.OrdinalIgnoreCase));

        var sw = Stopwatch.StartNew();
        int code;
        string? error = null;
        try
        {
            if (!File.Exists(msi)) throw new FileNotFoundException("No existe el MSI", msi);
            if (downgrade && FindInstalledProductCode() is { } product)
            {
                // Retroceso: msiexec no instala una versión menor encima; se quita la actual primero.
                code = Msiexec($"/x {product} /qn /norestart /l*v \"{logFile}.uninstall.log\"");
                if (code is not (0 or 3010)) error = $"La desinstalación de la versión actual falló (msiexec {code}).";
            }
            else code = 0;
            if (error == null)
            {
                code = Msiexec($"/i \"{msi}\" /qn /norestart /l*v \"{logFile}\"");
                if (code is not (0 or 3010)) error = $"msiexec terminó con código {code}; ver {logFile}.";
            }
        }
        catch (Exception ex)
        {
            code = -1;
            error = $"No se pudo ejecutar el instalador: {ex.GetType().Name}: {ex.Message}";
        }

        var result = new UpdateResultStore.UpdateResult
        {
            OrderId = orderId, Success = error == null, ExitCode = code, DurationMs = sw.ElapsedMilliseconds, ErrorMessage = error
        };
        try { if (resultFile.Length > 0) UpdateResultStore.Write(resultFile, result); }
        catch (Exception ex) { Console.Error.WriteLine("apply-update: no se pudo escribir el resultado: " + ex.Message); }
        Console.WriteLine($"apply-update orderId={orderId} success={result.Success} exitCode={code} {error}");
        return result.Success ? 0 : (code == 0 ? 1 : code);
    }

    private static int Msiexec(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("msiexec.exe", args) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException("msiexec no arrancó.");
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>ProductCode del producto instalado en la carpeta de este ejecutable (registro Uninstall).</summary>
    private static string? FindInstalledProductCode()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var dir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (root == null) continue;
            foreach (var name in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(name);
                var loc = k?.GetValue("InstallLocation") as string;
                if (name.StartsWith('{') && !string.IsNullOrWhiteSpace(loc)
                    && string.Equals(Path.TrimEndingDirectorySeparator(loc), dir, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }
        return null;
    }
}
