using System.Text.Json;
using Microsoft.Extensions.Logging;
using WorkerServiceTotem.Dtos;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Local;
using WorkerServiceTotem.Network;
using WorkerServiceTotem.Pos;

namespace WorkerServiceTotem.Tunnel;

/// <summary>
/// Ejecuta los comandos del túnel con el servicio que ya hace cada trabajo. Nunca lanza: un error
/// vuelve como Success=false con su mensaje.
/// </summary>
public sealed class CommandDispatcher
{
    public const string LocalRefreshType = "local.refresh";
    public const string ScreenShareStartType = "system.screenshare.start";
    public const string ScreenShareStopType = "system.screenshare.stop";

    private readonly LocalCopyService _copia;
    private readonly NetworkDiagnosticService _red;
    private readonly ScreenShareController _pantalla;
    private readonly PinPadService _pinPad;
    private readonly DeviceActivityTracker _activity;
    private readonly ILogger<CommandDispatcher> _log;

    public CommandDispatcher(LocalCopyService copia, NetworkDiagnosticService red, ScreenShareController pantalla,
        PinPadService pinPad, DeviceActivityTracker activity, ILogger<CommandDispatcher> log)
    {
        _copia = copia;
        _red = red;
        _pantalla = pantalla;
        _pinPad = pinPad;
        _activity = activity;
        _log = log;
    }

    /// <summary>Los comandos de dinero esperan mientras una actualización tiene tomado el equipo.</summary>
    public bool IsBlockedByUpdate(string type) => CommandDedupStore.IsMoneyType(type) && _activity.IsUpdateFrozen;

    public async Task<(bool Success, string ResultJson, string? Error)> DispatchAsync(string type, string? payloadJson, CancellationToken ct)
    {
        var t = (type ?? "").Trim().ToLowerInvariant();
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
            var p = doc.RootElement;
            switch (t)
            {
                case LocalRefreshType:
                    _copia.Avisar(Texto(p, "motivo") ?? "tunnel");
                    return (true, "{}", null);
                case NetworkDiagnosticService.DiagnoseType:
                    return (true, await _red.DiagnoseAsync(ct).ConfigureAwait(false), null);
                case NetworkDiagnosticService.SpeedTestType:
                    long? bytes = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("bytes", out var b) && b.TryGetInt64(out var n) ? n : null;
                    return (true, await _red.SpeedTestAsync(bytes, ct).ConfigureAwait(false), null);
                case ScreenShareStartType:
                {
                    var (ok, err) = _pantalla.Start(Texto(p, "relayUrl"), Texto(p, "password"), Texto(p, "id"));
                    return (ok, JsonSerializer.Serialize(new { ok }), err);
                }
                case ScreenShareStopType:
                    _pantalla.Stop();
                    return (true, JsonSerializer.Serialize(new { ok = true }), null);
                case CommandDedupStore.SaleType when _activity.IsUpdateFrozen:
                case CommandDedupStore.RefundType when _activity.IsUpdateFrozen:
                    return (false, "{}", "agent_updating");
                case CommandDedupStore.SaleType:
                {
                    var req = p.Deserialize<SaleRequest>(JsonDefaults.CaseInsensitive) ?? new SaleRequest();
                    // Solo el túnel puede pedir la venta de prueba (el flag no viaja en SaleRequest).
                    req.SaleCycleTestSkipPinPad = p.ValueKind == JsonValueKind.Object
                        && p.EnumerateObject().Any(x => x.NameEquals("saleCycleTestSkipPinPad") && x.Value.ValueKind == JsonValueKind.True);
                    var dto = await _pinPad.SaleAsync(req, ct).ConfigureAwait(false);
                    bool ok = string.Equals((dto.estado ?? "").Trim(), PinPadService.EstadoAprobada, StringComparison.OrdinalIgnoreCase);
                    return (ok, JsonSerializer.Serialize(dto), ok ? null : dto.estado);
                }
                case CommandDedupStore.RefundType:
                {
                    var req = p.Deserialize<RefundRequest>(JsonDefaults.CaseInsensitive) ?? new RefundRequest();
                    var dto = await _pinPad.RefundAsync(req, ct).ConfigureAwait(false);
                    bool ok = string.Equals((dto.estado ?? "").Trim(), PinPadService.EstadoAnulacionAprobada, StringComparison.OrdinalIgnoreCase);
                    return (ok, JsonSerializer.Serialize(dto), ok ? null : dto.estado);
                }
                default:
                    return (false, "{}", $"Tipo de comando desconocido: {type}");
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Tunnel: el comando {Type} falló.", type);
            return (false, "{}", ex.Message);
        }
    }

    private static string? Texto(JsonElement p, string nombre)
    {
        if (p.ValueKind != JsonValueKind.Object) return null;
        foreach (var x in p.EnumerateObject())
            if (string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase) && x.Value.ValueKind == JsonValueKind.String)
                return x.Value.GetString();
        return null;
    }
}
