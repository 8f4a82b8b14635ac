using System.Text.Json;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Local;

// Escritura/lectura atómica de los archivos locales de venta.
internal static class LocalFiles
{
    // Se escribe a un .tmp con Flush(true) y luego se renombra sobre el destino.
    public static void EscribirJson<T>(string path, T valor)
    {
        PathHelper.EnsureDirectoryForFile(path);
        // The .tmp file sits beside the target, so the move stays in the same directory and
        // replaces the target whole.
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(JsonSerializer.SerializeToUtf8Bytes(valor));
            // Flush(true) pushes the data to disk before the rename, so a power loss never leaves
            // a half-written target.
            fs.Flush(true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    // Archivo ausente o ilegible: devuelve null (el llamador decide el motivo).
    public static T? LeerJson<T>(string path) where T : class
    {
        try
        {
            // A file that exists but fails to parse also returns null, just as a missing one does.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonDefaults.CaseInsensitive)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
