using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Resolve a MAC "primaria" con ANCLAJE EXPLICITO (BEF-09).
/// <para>
/// Orden: (1) <c>mac.anchor</c> en WorkDir, escrito al anclar la MAC desde el Centre
/// (<see cref="TryAnchor"/>), que sobrevive a reinicios y auto-actualizaciones;
/// (2) la MAC ya resuelta en memoria; (3) deteccion automatica.
/// </para>
/// </summary>
public static class MacHelper
{
    private static readonly object _lock = new();
    private static string? _mac;
    /// <summary>
    /// Set only by TryAnchor and Initialize. Once set, GetPrimaryMac returns it ahead of any
    /// detected MAC.
    /// </summary>
    private static string? _anchored;
    private static string? _workDir;
    private const string AnchorFileName = "mac.anchor";

    /// <summary>Hay un ancla del Centre activa.</summary>
    public static bool IsAnchored => _anchored != null;

    /// <summary>MAC detectada en vivo, sin tener en cuenta el ancla ni la MAC en memoria.</summary>
    public static string GetLiveMac()
    {
        return DetectFirstPhysicalMac();
    }
        
    /// <summary>
    /// Fija la MAC con la que el Centre ancla esta tablet. A partir de aqui la deteccion
    /// automatica no puede sobrescribirla: sustituye la MAC en memoria y se escribe en
    /// WorkDir (mac.anchor), que sobrevive a reinicios y auto-actualizaciones.
    /// Devuelve true si el ancla cambia por este comando.
    /// </summary>
    public static bool TryAnchor(string mac, ILogger? log)
    {
        var norm = NormalizeMac(mac);
        if (norm == null) return false;
        lock (_lock)
        {
            // Mismo ancla que ya esta en memoria → no hay nada que cambiar.
            if (string.Equals(_anchored, norm, StringComparison.OrdinalIgnoreCase)) return false;
            var antes = _mac;
            _anchored = norm;
            _mac = norm;
            // Before Initialize, _workDir is null and WriteAnchor throws. The anchor then lives
            // only in memory.
            try { WriteAnchor(_workDir, norm); }
            catch (Exception ex)
            {
                // No fatal: el ancla queda activa en memoria para esta sesión.
                log?.LogWarning(ex, "No se pudo persistir mac.anchor; la MAC {Mac} queda anclada solo en memoria esta sesión.", norm);
            }
            // Logged only when the reported MAC actually changes, not on every new anchor.
            if (!string.Equals(antes, norm, StringComparison.OrdinalIgnoreCase))
                log?.LogInformation("MAC anclada por el Centre: {Mac} (antes se reportaba {Antes}).", norm, antes ?? "-");
            return true;
        }
    }

    /// <summary>
    /// Lee el ancla persistida en WorkDir. Devuelve null si no existe, esta corrupta o
    /// el fichero es ilegible: en cualquier caso el llamador decide fallback a deteccion.
    /// </summary>
    private static string? TryReadAnchor(string? workDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workDir)) return null;
            var path = Path.Combine(workDir, AnchorFileName);
            if (!File.Exists(path)) return null;
            // NormalizeMac ignora los separadores.
            return NormalizeMac(File.ReadAllText(path).Trim());
        }
        catch { return null; }
    }

    /// <summary>
    /// Escribe el ancla como texto plano con formato canónico upper con guiones. Atomico
    /// mediante tmp + move para no dejar mac.anchor a medias si el proceso muere a la mitad.
    /// </summary>
    private static void WriteAnchor(string? workDir, string mac)
    {
        if (string.IsNullOrWhiteSpace(workDir)) throw new InvalidOperationException("WorkDir vacío: no hay dónde persistir mac.anchor.");
        Directory.CreateDirectory(workDir);
        var path = Path.Combine(workDir, AnchorFileName);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, mac);
        // A crash before the move leaves the previous mac.anchor intact; overwrite replaces an
        // existing anchor.
        File.Move(tmp, path, overwrite: true);
    }
    /// <summary>
    /// Inicializa WorkDir: borra el mac.txt legado y carga en memoria el mac.anchor
    /// persistido; si no hay ancla, detecta la MAC.
    /// </summary>
    public static void Initialize(string workDir)
    {
        lock (_lock)
        {
            _workDir = workDir;
            TryDeleteStaleMacFile(workDir);
            var anchored = TryReadAnchor(workDir);
            // A persisted anchor replaces any MAC already held in memory.
            if (anchored != null)
            {
                // Ya anclado por el Centre: el agente arranca reportando esa MAC sin
                // pasar por detección automática.
                _anchored = anchored;
                _mac = anchored;
                return;
            }
            // No anclado: se detecta si aún no hay una MAC válida en memoria.
            if (_mac == null || _mac == "UNKNOWN")
                _mac = DetectFirstPhysicalMac();
        }
    }


    /// <summary>
    /// MAC persistente resuelta: anclaje Centre &gt; MAC en memoria &gt; detección
    /// automática válida &gt; "UNKNOWN".
    /// </summary>
    public static string GetPrimaryMac()
    {
        // Lectura rápida sin lock; si no hay valor válido, se resuelve bajo lock.
        var anchored = _anchored;
        // The anchor wins over everything, without taking the lock.
        if (anchored != null) return anchored;
        var m = _mac;
        if (m != null && m != "UNKNOWN") return m;

        lock (_lock)
        {
            if (_mac != null && _mac != "UNKNOWN") return _mac;
            var detected = DetectFirstPhysicalMac();
            // "UNKNOWN" is never cached, so each later call retries detection.
            if (detected != "UNKNOWN") _mac = detected;
            return detected;
        }
    }

    /// <summary>Quita separadores y formatea como XX-XX-XX-XX-XX-XX; devuelve null si no
    /// quedan 12 caracteres alfanuméricos.</summary>
    public static string? NormalizeMac(string? mac)
    {
        try
        {
            // Only letters and digits are kept, and they are not checked as hex. Example:
            // "aa:bb:cc:dd:ee:ff" becomes "AA-BB-CC-DD-EE-FF".
            var raw = new string((mac ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (raw.Length != 12) return null;
            return string.Join("-", Enumerable.Range(0, 6).Select(i => raw.Substring(i * 2, 2)));
        }
        catch { return null; }
    }

    /// <summary>
    /// Borra el mac.txt legado de WorkDir, si existe.
    /// </summary>
    private static void TryDeleteStaleMacFile(string? workDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workDir)) return;
            var legacyMac = Path.Combine(workDir, "mac.txt");
            if (File.Exists(legacyMac))
                File.Delete(legacyMac);
        }
        catch { }
    }

    /// <summary>
    /// Detecta la MAC de un adaptador físico. Prioriza Ethernet sobre cualquier otro
    /// adaptador; si no hay Ethernet, usa el primero con una dirección válida
    /// (≠ 000000000000).
    /// </summary>
    private static string DetectFirstPhysicalMac()
    {
        try
        {
            string? fallback = null;
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    // Loopback and tunnel adapters are skipped, as are addresses that are not 6
                    // bytes long or are all zero.
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                    var bytes = ni.GetPhysicalAddress()?.GetAddressBytes();
                    if (bytes == null || bytes.Length != 6) continue;
                    if (bytes.All(b => b == 0)) continue;

                    // An Ethernet adapter returns at once. Otherwise the first valid adapter in
                    // enumeration order is kept.
                    var mac = string.Join("-", bytes.Select(b => b.ToString("X2")));

                    // Ethernet = prioridad absoluta
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        return mac;

                    // Guardar el primer adaptador no-Ethernet como fallback
                    fallback ??= mac;
                }
                catch { }
            }

            if (fallback != null) return fallback;
        }
        catch { }

        // Also returned when the adapter enumeration itself throws.
        return "UNKNOWN";
    }
}
