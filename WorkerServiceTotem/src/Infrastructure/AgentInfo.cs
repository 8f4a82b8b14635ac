using System.Reflection;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Datos de identidad e instancia del Agente Totem que se informan a Admin.
/// La versión se empaqueta en el ensamblado, así nunca queda desfasada respecto
/// del exe que está corriendo.
/// </summary>
public static class AgentInfo
{
    // Tick de referencia tomado al inicializar la clase; mide el tiempo transcurrido
    // sin depender de cambios en el reloj del sistema.
    private static readonly long _startTick = Environment.TickCount64;

    /// <summary>Fecha de arranque del proceso en UTC, derivada de la hora actual menos el tiempo transcurrido desde el arranque.</summary>
    public static DateTime SessionStartUtc
        => DateTime.UtcNow - TimeSpan.FromMilliseconds(Math.Max(0L, Environment.TickCount64 - _startTick));

    /// <summary>
    /// Fecha de arranque del proceso (UTC), capturada al inicializar la clase.
    /// </summary>
    public static readonly DateTime ProcessStartUtc = DateTime.UtcNow;

    /// <summary>
    /// Cached after the first call; concurrent first calls may each compute it, but they all store
    /// the same value.
    /// </summary>
    private static string? _cachedVersion;

    /// <summary>
    /// Versión del agente tomada del ensamblado (AssemblyInformationalVersion, sin el
    /// sufijo "+githash" que le añade el SDK). Si el ensamblado trae el valor
    /// centinela "0.0.0", se informa vacía.
    /// </summary>
    public static string GetAgentVersion()
    {
        // An empty string is cached too, so a missing or sentinel version is not looked up again.
        if (_cachedVersion != null) return _cachedVersion;
        try
        {
            var asm = typeof(AgentInfo).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Quita el sufijo de commit que añade el SDK ("X.Y.Z+githash" → "X.Y.Z").
                var plus = info.IndexOf('+');
                // For example "1.4.2+abc123" becomes "1.4.2"; a value without '+' is only trimmed.
                var v = (plus >= 0 ? info[..plus] : info).Trim();
                _cachedVersion = IsSentinel(v) ? "" : v;
            }
            else _cachedVersion = "";
        }
        catch { _cachedVersion = ""; }
        return _cachedVersion;
    }

    private static bool IsSentinel(string v)
    {
        // Una versión hecha solo de ceros y puntos ("0.0.0") se trata como "sin versión".
        if (string.IsNullOrWhiteSpace(v)) return true;
        foreach (var ch in v)
            if (ch != '0' && ch != '.') return false;
        return true;
    }
}
