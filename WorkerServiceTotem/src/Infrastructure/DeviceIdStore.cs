/*
 * Gives the process one device identifier: a GUID read from device.id in the work directory, or a
 * new one written there when the file is missing or unreadable. The result is cached in a static
 * field after the first call.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace WorkerServiceTotem.Infrastructure;

public static class DeviceIdStore
{
    private const string FileName = "device.id";

    private static string? _cached;
    private static readonly object _lock = new();

    private static string PathFor(string workDir) => Path.Combine(workDir, FileName);

    public static string? TryRead(string workDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workDir)) return null;

            var path = PathFor(workDir);
            if (!File.Exists(path)) return null;

            var text = File.ReadAllText(path).Trim();
            // Accepts any GUID form and returns the lowercase hyphenated D format; other content
            // or any I/O error yields null.
            return Guid.TryParse(text, out var guid)
                ? guid.ToString("D")      
                : null;
        }
        catch { return null; }
    }

    public static string GetOrCreate(string workDir, ILogger log)
    {
        var cached = _cached;
        // Fast path without the lock, checked again inside so concurrent first callers create only
        // one GUID. After the first call the cached value is returned whatever workDir is passed.
        if (cached != null) return cached;

        lock (_lock)
        {
            if (_cached != null) return _cached;

            var existing = TryRead(workDir);
            if (existing != null)
            {
                _cached = existing;
                return existing;
            }

            var yaExistia = !string.IsNullOrWhiteSpace(workDir) && File.Exists(PathFor(workDir));
            var fresh = Guid.NewGuid().ToString("D");

            if (yaExistia)
                log.LogWarning("device.id vacío/corrupto — regenerando {DeviceId}. Durante la coexistencia el server re-asocia por MAC.", fresh);
            else
                log.LogInformation("device.id no existía — generado {DeviceId} (primera instalación del tótem).", fresh);

            try { Write(workDir, fresh); }
            catch (Exception ex)
            {
                // A failed write still keeps the new id for this process, so a later run would
                // generate a different one.
                log.LogWarning(ex, "No se pudo persistir device.id; se usa en memoria esta sesión.");
            }

            _cached = fresh;
            return fresh;
        }
    }


    private static void Write(string workDir, string id)
    {
        if (string.IsNullOrWhiteSpace(workDir))
            throw new InvalidOperationException("WorkDir vacío: no hay dónde persistir el device.id.");

        Directory.CreateDirectory(workDir);

        var path = PathFor(workDir);
        var tmp = path + ".tmp";
        // Writes to a .tmp file and then moves it over the target, so the target is only replaced
        // by a fully written file.
        File.WriteAllText(tmp, id);
        File.Move(tmp, path, overwrite: true);
    }
}
