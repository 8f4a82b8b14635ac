namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Persistencia local del modo de publicación en JSON, en la carpeta de trabajo del
/// agente, para que sobreviva a un reinicio sin red ni Admin.
/// </summary>
public static class AutostartModeStore
{
    private const string FileName = "autostart_mode.json";
    private static readonly object Gate = new();

    /// <summary>Modelo persistido en <c>autostart_mode.json</c>.</summary>
    private sealed class ModeDto
    {
        /// <summary>true=IIS del equipo, false=Totem Service (host de Admin).</summary>
        public bool UseLocalIis { get; set; }
        /// <summary>
        /// Set only by WriteLocal; Write clears it and LocalChangeUtc because it always stores a
        /// new object.
        /// </summary>
        public bool PendingSync { get; set; }
        public DateTime? LocalChangeUtc { get; set; }
    }

    /// <summary>Lee el modo guardado (true=IIS local, false=Totem Service); null si no existe.</summary>
    public static bool? TryRead(string workDir) => ReadDto(workDir)?.UseLocalIis;

    /// <summary>true si hay un cambio local todavía no sincronizado contra Admin.</summary>
    public static bool IsPendingSync(string workDir) => ReadDto(workDir)?.PendingSync ?? false;

    /// <summary>Guarda el modo desde el sync con Admin, sin cambio local pendiente.</summary>
    public static void Write(string workDir, bool modoLocal)
    {
        WriteDto(workDir, new ModeDto { UseLocalIis = modoLocal });
    }

    /// <summary>
    /// Guarda el nuevo modo y deja marcado que todavía falta sincronizarlo con Admin.
    /// </summary>
    public static void WriteLocal(string workDir, bool modoLocal)
    {
        WriteDto(workDir, new ModeDto
        {
            UseLocalIis = modoLocal,
            PendingSync = true,
            LocalChangeUtc = DateTime.UtcNow
        });
    }

    /// <summary>Ruta completa de <c>autostart_mode.json</c> dentro de la carpeta de trabajo.</summary>
    private static string PathFor(string workDir) => System.IO.Path.Combine(workDir, FileName);

    /// <summary>Lee y deserializa el modo guardado; null si el archivo no existe o no se puede leer.</summary>
    private static ModeDto? ReadDto(string workDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workDir)) return null;
            var p = PathFor(workDir);
            // The lock serializes access only within this process; other processes can still read
            // the file at the same time.
            lock (Gate)
            {
                if (!System.IO.File.Exists(p)) return null;
                return System.Text.Json.JsonSerializer.Deserialize<ModeDto>(
                    System.IO.File.ReadAllText(p), JsonDefaults.CaseInsensitive);
            }
        }
        catch { return null; }
    }

    /// <summary>Serializa y persiste el modo en <c>autostart_mode.json</c>, creando la carpeta si falta.</summary>
    private static void WriteDto(string workDir, ModeDto dto)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workDir)) return;
            System.IO.Directory.CreateDirectory(workDir);
            lock (Gate)
            {
                // Unlike ArchivoSeguro, this writes in place, so a power cut mid-write can leave a
                // truncated file that ReadDto then reads as null.
                System.IO.File.WriteAllText(PathFor(workDir), System.Text.Json.JsonSerializer.Serialize(dto));
            }
        }
        catch { /* best-effort */ }
    }
}
