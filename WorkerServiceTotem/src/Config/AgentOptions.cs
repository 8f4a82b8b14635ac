/*
 * Holds the agent settings bound from configuration and derives normalized values from them. These
 * are the expanded work directory, the base URLs without trailing slashes, and the speed-test
 * concurrency clamped to 1..8. Validate checks only the Centre base URL and the API key.
 */
namespace WorkerServiceTotem.Config;

public sealed record AgentOptions
{
    public string CentreBaseUrl { get; init; } = "";
    public string[] AllowedWebOrigins { get; init; } = Array.Empty<string>();
    public string ApiKey { get; init; } = "";
    public string TunnelApiKey { get; init; } = "";
    public string AgentId { get; init; } = "";
    public int TotemId { get; init; }
    public int LocalApiPort { get; init; } = 19500;
    public string WorkDir { get; init; } = "%ProgramData%\\TotemAgent";
    public int SpeedTestParallel { get; init; } = 1;
    public int? PosComPort { get; init; }
    public int? PosBaudRate { get; init; }
    public int? PrinterComPort { get; init; }
    public int? PrinterBaudRate { get; init; }
    /// <summary>ESCPOS_SERIAL | WINDOWS_PRINT. Vacío => inferido por PosComPort/PrinterComPort (compat).</summary>
    public string PrinterMode { get; init; } = "";
    /// <summary>Cola Windows (WINDOWS_PRINT). Vacío => impresora por defecto del sistema.</summary>
    public string PrinterUsbName { get; init; } = "";
    public int UpdateFreeWindowMaxMinutes { get; init; } = 60;
    public string AdminBaseUrl { get; init; } = "";

    /// <summary>
    /// A blank WorkDir falls back to the default path. Either way, environment variables such as
    /// %ProgramData% are expanded at every read.
    /// </summary>
    public string ResolvedWorkDir
        => string.IsNullOrWhiteSpace(WorkDir)
            ? Environment.ExpandEnvironmentVariables("%ProgramData%\\TotemAgent")
            : Environment.ExpandEnvironmentVariables(WorkDir);

    /// <summary>
    /// A null value gives an empty string. Surrounding spaces are trimmed first and then every
    /// trailing slash is removed, so a value ending in "//" loses both.
    /// </summary>
    public string ResolvedBaseUrl => (CentreBaseUrl ?? "").Trim().TrimEnd('/');

    public string ResolvedAdminBaseUrl => (AdminBaseUrl ?? "").Trim().TrimEnd('/');

    /// <summary>
    /// Concurrencia por tanda. Acotado a 1..8.
    /// Si Agent:SpeedTestParallel es 0 u omitido se usa secuencial (1).
    /// </summary>
    public int ResolvedSpeedTestParallel
        => Math.Clamp(SpeedTestParallel <= 0 ? 1 : SpeedTestParallel, 1, 8);

    /// <summary>
    /// Throws InvalidOperationException on the first missing value, checking the base URL before
    /// the API key.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ResolvedBaseUrl))
            throw new InvalidOperationException("Falta Ecosystem:CentreBaseUrl en appsettings.json");
        if (string.IsNullOrWhiteSpace(ApiKey))
            throw new InvalidOperationException("Falta Agent:ApiKey en appsettings.json");
    }
}
