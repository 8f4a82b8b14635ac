using System.Text.Json;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Guarda en el propio totem el hash SHA-256 del codigo de activacion que el Centre le envio.
/// <para>
/// El codigo en claro no se guarda nunca; solo el hash y el largo del codigo, en WorkDir.
/// </para>
/// </summary>
public static class LocalActivationStore
{
    private const string FileName = "activation_code.json";
    private static readonly object Gate = new();

    /// <summary>Lo que se persiste. <c>Hash</c> es el SHA-256 en hex minusculas de los
    /// <c>Len</c> digitos del codigo; el codigo en claro no se guarda nunca.</summary>
    public sealed class Cache
    {
        public string Hash { get; set; } = "";
        public int Len { get; set; }
        public DateTime SavedUtc { get; set; }
    }

    private static string PathFor(string workDir) => Path.Combine(workDir, FileName);

    /// <summary>Lee la cache o null si no hay / esta corrupta / es ilegible.</summary>
    public static Cache? TryRead(string workDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workDir)) return null;
            lock (Gate)
            {
                var p = PathFor(workDir);
                if (!File.Exists(p)) return null;
                var c = JsonSerializer.Deserialize<Cache>(File.ReadAllText(p), JsonDefaults.CaseInsensitive);
                // A hash that is not 64 characters long, or a length outside 3..20, is treated the
                // same as no file.
                if (c is null || c.Hash.Length != 64 || c.Len is < 3 or > 20) return null;
                return c;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Guarda el hash (en cualquier caso de hex) y el largo del codigo. Solo escribe si cambio.
    /// </summary>
    public static bool Write(string workDir, string hash, int len)
    {
        // A null hash becomes empty and fails the length check. Uppercase hex is accepted and
        // stored in lowercase.
        var h = (hash ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(workDir) || h.Length != 64) return false;
        if (len is < 3 or > 20) return false;
        // Every character must be 0-9 or a-f, so a non-hex hash is rejected before any disk
        // access.
        foreach (var c in h)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                return false;

        try
        {
            var actual = TryRead(workDir);
            // An identical hash and length return true without rewriting, so SavedUtc keeps the
            // time of the first save.
            if (actual is not null && actual.Hash == h && actual.Len == len) return true;
            Directory.CreateDirectory(workDir);
            lock (Gate)
            {
                File.WriteAllText(PathFor(workDir),
                    JsonSerializer.Serialize(new Cache { Hash = h, Len = len, SavedUtc = DateTime.UtcNow }));
            }
            // Any IO or serialization error returns false instead of throwing.
            return true;
        }
        catch { return false; }
    }
}
