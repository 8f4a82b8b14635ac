using System.Globalization;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Calcula la URL que se abre al iniciar sesión, respetando el modo de publicación
/// actual en vez de asumir siempre el modo local.
/// </summary>
public static class AutostartUrlResolver
{
    /// <summary>URL que debe abrir el autostart, resuelta según el modo de publicación.</summary>
    public static string Resolve(AgentOptions opt, bool modoLocal)
        => modoLocal ? Local(opt, "/visor") : opt.ResolvedBaseUrl;

    /// <summary>Arma una URL local sobre el puerto de <i>LocalApiPort</i>.</summary>
    public static string Local(AgentOptions opt, string ruta)
        => "http://127.0.0.1:" + opt.LocalApiPort
               .ToString(CultureInfo.InvariantCulture) + ruta;
}
