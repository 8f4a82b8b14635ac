using System.Diagnostics;
using System.Text.Json;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Update;

/// <summary>
/// Marca de "instalación en curso" en <c>{WorkDir}\updates\update.lock</c>: la orden, el MSI, su log y
/// el PID del proceso <c>--apply-update</c>, para que el próximo arranque sepa qué reportar.
/// </summary>
public sealed class UpdateLockfile
{
    private readonly string _path;

    public UpdateLockfile(string workDir) => _path = Path.Combine(workDir, "updates", "update.lock");

    public sealed class LockData
    {
        public string? OrderId { get; set; }
        public string? TargetVersion { get; set; }
        public int Pid { get; set; }
        public DateTime StartedAtUtc { get; set; }
        public DateTime? LauncherStartUtc { get; set; }
        public string? MsiPath { get; set; }
        public string? MsiLogPath { get; set; }
        public string? ResultFile { get; set; }
    }

    public LockData? TryRead()
    {
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<LockData>(File.ReadAllText(_path)) : null; }
        catch { return null; }
    }

    public void Write(LockData data)
    {
        PathHelper.EnsureDirectoryForFile(_path);
        ArchivoSeguro.EscribirTexto(_path, JsonSerializer.Serialize(data));
    }

    public void Delete()
    {
        try { File.Delete(_path); } catch { }
    }

    public static bool IsProcessAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch { return false; }
    }
}
