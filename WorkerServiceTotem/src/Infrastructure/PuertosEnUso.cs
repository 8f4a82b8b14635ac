using System.Text.Json;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// AUD-16 (T-15): los COM reales de la terminal y la impresora, persistidos en
/// puertos.json para que otros procesos puedan leerlos sin IPC.
/// </summary>
internal static class PuertosEnUso
{
    private sealed class Datos { public int Terminal { get; set; } public int Impresora { get; set; } }
    private static readonly object _lock = new();
    private const string Archivo = "puertos.json";

    private static string? _ruta;
    private static int _terminal;
    private static int _impresora;

    public static int Terminal => Volatile.Read(ref _terminal);
    public static int Impresora => Volatile.Read(ref _impresora);

    /// <summary>Carga la ruta y el valor previo (por si el agente se reinicia) y fija la
    /// ruta para las escrituras posteriores.</summary>
    public static void Inicializar(string workDir)
    {
        lock (_lock)
        {
            // Only the first call fixes the path; a later workDir is ignored.
            if (_ruta != null) return;
            _ruta = Path.Combine(workDir, Archivo);
            try
            {
                if (File.Exists(_ruta))
                {
                    var prev = JsonSerializer.Deserialize<Datos>(File.ReadAllText(_ruta));
                    if (prev != null)
                    {
                        // Values registered before Inicializar win over those in the file. The
                        // file fills only ports still unset.
                        if (_terminal <= 0 && prev.Terminal > 0) _terminal = prev.Terminal;
                        if (_impresora <= 0 && prev.Impresora > 0) _impresora = prev.Impresora;
                    }
                }
            }
            catch { }
            // Rewrites the file even when nothing changed, so the merged values persist.
            Guardar();
        }
    }

    public static void RegistrarTerminal(int com) => Registrar(ref _terminal, com);
    public static void RegistrarImpresora(int com) => Registrar(ref _impresora, com);

    private static void Registrar(ref int campo, int com)
    {
        // Negative ports are ignored and zero is accepted. An unchanged value skips the write.
        if (com < 0 || Volatile.Read(ref campo) == com) return;
        lock (_lock)
        {
            campo = com;
            Guardar();
        }
    }

    private static void Guardar()
    {
        // Before Inicializar, registered ports stay in memory only and are written when
        // Inicializar runs.
        if (_ruta == null) return;
        try { ArchivoSeguro.EscribirTexto(_ruta, JsonSerializer.Serialize(new Datos { Terminal = _terminal, Impresora = _impresora })); }
        catch { }
    }
}
