using System.Security.Cryptography;
using System.Text;

namespace WorkerServiceTotem.Tunnel;

/// <summary>
/// Persistencia cifrada de la credencial del túnel: se guarda CIFRADA con DPAPI
/// (scope LocalMachine) en <c>tunnel.key</c> dentro del directorio de trabajo.
/// </summary>
public static class TunnelKeyStore
{
    private const string FileName = "tunnel.key";

    private static string PathFor(string workDir) =>
        Path.Combine(workDir, FileName);

    /// <summary>Lee la credencial en claro (null si no hay almacén o no es legible).</summary>
    public static string? TryRead(string workDir)
    {
        return TryRead(workDir, out _);
    }

    /// <summary>
    /// Lee la credencial y reporta si el blob DPAPI <c>tunnel.key</c> existe pero no
    /// pudo leerse. <paramref name="ilegible"/> es true cuando el archivo existe y no
    /// se obtuvo de él una credencial.
    /// </summary>
    public static string? TryRead(string workDir, out bool ilegible)
    {
        ilegible = false;
        try
        {
            // A blank workDir counts as no store, so ilegible stays false.
            if (string.IsNullOrWhiteSpace(workDir)) return null;
            string path = PathFor(workDir);
            if (!File.Exists(path)) return null;
            // From here on any failure, including bad Base64, a blob from another machine or an
            // empty decrypted value, returns null with ilegible left true.
            ilegible = true; // el blob existe; asumimos ilegible hasta desproteger OK
            byte[] enc = Convert.FromBase64String(File.ReadAllText(path).Trim());
            byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.LocalMachine);
            string key = Encoding.UTF8.GetString(plain).Trim();
            if (string.IsNullOrWhiteSpace(key)) return null;
            ilegible = false; // pudo desprotegerse: el blob NO es ilegible
            return key;
        }
        catch
        {
            // No se puede leer o desproteger el blob.
            return null;
        }
    }

    /// <summary>Guarda la credencial cifrada con DPAPI.</summary>
    public static void Write(string workDir, string key)
    {
        if (string.IsNullOrWhiteSpace(workDir))
            throw new InvalidOperationException("WorkDir vacío: no hay dónde persistir la credencial del túnel.");

        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Credencial vacía.", nameof(key));

        Directory.CreateDirectory(workDir);
        byte[] plain = Encoding.UTF8.GetBytes(key.Trim());
        // LocalMachine scope lets any account on this machine decrypt the blob, and the blob
        // cannot be decrypted on another machine.
        byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        // Escritura atómica: archivo temporal y luego reemplazo del definitivo.
        string path = PathFor(workDir);
        string tmp = path + ".tmp";
        // Stored as Base64 text, which TryRead trims before decoding. If writing the .tmp fails,
        // the previous tunnel.key is left untouched.
        File.WriteAllText(tmp, Convert.ToBase64String(enc));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Borra la credencial (p.ej. reinstalación: limpiar estado viejo).</summary>
    public static void Delete(string workDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workDir)) return;
            string path = PathFor(workDir);
            if (File.Exists(path)) File.Delete(path);
            string tmp = path + ".tmp";
            // Also removes a .tmp left by an interrupted Write.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
        catch
        {
            // best-effort
        }
    }
}
