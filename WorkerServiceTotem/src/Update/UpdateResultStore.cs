using System.Text.Json;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Update;

/// <summary>
/// Resultado del instalador en <c>{WorkDir}\updates\last-result.json</c>: lo escribe el proceso
/// <c>--apply-update</c> y lo lee (y reporta) el servicio que arranca después.
/// </summary>
public sealed class UpdateResultStore
{
    public UpdateResultStore(string workDir) => Path = System.IO.Path.Combine(workDir, "updates", "last-result.json");

    public string Path { get; }

    public sealed class UpdateResult
    {
        public string? OrderId { get; set; }
        public bool Success { get; set; }
        public int ExitCode { get; set; }
        public long DurationMs { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public UpdateResult? TryRead()
    {
        try { return File.Exists(Path) ? JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(Path)) : null; }
        catch { return null; }
    }

    /// <summary>Escritura atómica; la usa el modo --apply-update (también con la ruta que le pasan).</summary>
    public static void Write(string path, UpdateResult result)
    {
        PathHelper.EnsureDirectoryForFile(path);
        ArchivoSeguro.EscribirTexto(path, JsonSerializer.Serialize(result));
    }

    public void Delete()
    {
        try { File.Delete(Path); } catch { }
    }
}
