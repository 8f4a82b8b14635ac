using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Admin;

/// <summary>
/// Consulta al Admin el modo de arranque del dispositivo (interfaz local o modo web).
/// En cada arranque del servicio se llama al endpoint del Admin, que devuelve el modo
/// efectivo del dispositivo. Si quedó un cambio hecho LOCALMENTE en el tótem pendiente
/// de sincronizar, se empuja hacia el Admin y manda el valor local. Con el Admin caído o
/// inalcanzable NO cambia el modo: se usa el último modo recordado.
/// </summary>
public sealed class AdminAutostartModeClient {
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly AgentOptions _opt;
    private readonly DeviceKeyProvider _deviceKey;
    private readonly ILogger<AdminAutostartModeClient> _log;

    public AdminAutostartModeClient(HttpClient http, IOptions<AgentOptions> opt,
        ILogger<AdminAutostartModeClient> log, DeviceKeyProvider deviceKey) {
        _http = http;
        // Five seconds caps how long a start waits on an unresponsive Admin before using the
        // remembered mode.
        _http.Timeout = HttpTimeout; // fail-open rápido si el Admin no responde
        _opt = opt.Value;
        _deviceKey = deviceKey;
        _log = log;
    }

    /// <summary>
    /// Modo efectivo a aplicar en este arranque. Si hay un cambio local PENDIENTE se
    /// sincroniza hacia el Admin y se devuelve el valor local; en otro caso el Admin
    /// devuelve el modoLocal configurado para este dispositivo, que se recuerda, o se
    /// cae al último valor recordado.
    /// </summary>
    public async Task<bool> GetModoLocalAsync(CancellationToken ct = default) {
        var baseUrl = _opt.ResolvedAdminBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) {
            _log.LogInformation("Admin autostart-mode: Ecosystem:AdminBaseUrl vacio; uso el último modo recordado.");
            return LastKnownOrDefault();
        }

        var workDir = _opt.ResolvedWorkDir;
        if (AutostartModeStore.IsPendingSync(workDir)) {
            // El local manda: empujarlo en vez de pisarlo con el valor viejo del Admin.
            var pendiente = AutostartModeStore.TryRead(workDir) ?? false;
            // The sync result is ignored on purpose: the pending local value is returned whether
            // or not the Admin accepted it, and a failed push stays pending for a later retry.
            await TrySyncLocalChangeAsync(ct).ConfigureAwait(false);
            return pendiente;
        }

        try {
            var mac = MacHelper.GetPrimaryMac();
            // The MAC is escaped because it goes into the query string.
            var url = baseUrl + "/api/v1/agent/autostart-mode?mac=" + Uri.EscapeDataString(mac);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.AddDeviceAuth(_deviceKey);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Every response is passed to the device key provider before the status check, so
            // error responses are observed too.
            await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) {
                _log.LogWarning("Admin autostart-mode HTTP {Status}; uso el último modo recordado.", (int)resp.StatusCode);
                return LastKnownOrDefault();
            }
            var r = await resp.Content.ReadFromJsonAsync<AutostartModeResponse>(
                JsonDefaults.CaseInsensitive, ct).ConfigureAwait(false);
            // A missing or null ok is treated as a refusal, the same as ok=false.
            if (r is null || r.Ok != true) {
                _log.LogInformation("Admin autostart-mode respuesta sin ok; uso el último modo recordado (error={Error}).", r?.Error ?? "-");
                return LastKnownOrDefault();
            }
            // The Admin value is remembered so the next start can fall back to it if the Admin is
            // unreachable.
            AutostartModeStore.Write(workDir, r.ModoLocal);
            _log.LogInformation("Admin autostart-mode: modoLocal={ModoLocal} (confirmado y recordado).", r.ModoLocal);
            return r.ModoLocal;
        } catch (Exception ex) {
            _log.LogWarning(ex, "Admin autostart-mode excepcion; uso el último modo recordado.");
            return LastKnownOrDefault();
        }
    }

    /// <summary>
    /// Empuja hacia el Admin el cambio de modo hecho en el tótem mientras no había
    /// conexión. POST /api/v1/agent/autostart-mode con el modo pendiente; solo si el
    /// Admin confirma el mismo valor se guarda como confirmado. Sin conexión o sin
    /// confirmación devuelve false para reintentar.
    /// </summary>
    public async Task<bool> TrySyncLocalChangeAsync(CancellationToken ct = default) {
        var workDir = _opt.ResolvedWorkDir;
        // True means there is nothing left to push, so callers can treat it the same as a
        // successful sync.
        if (!AutostartModeStore.IsPendingSync(workDir)) return true; // nada que empujar

        var modoPendiente = AutostartModeStore.TryRead(workDir) ?? false;

        var baseUrl = _opt.ResolvedAdminBaseUrl;
        // Without an Admin URL the push cannot happen, so it reports not synced and the local mode
        // keeps priority.
        if (string.IsNullOrWhiteSpace(baseUrl)) return false;

        try {
            var mac = MacHelper.GetPrimaryMac();
            var url = baseUrl + "/api/v1/agent/autostart-mode";
            var payload = System.Text.Json.JsonSerializer.Serialize(new { mac, useLocalIis = modoPendiente, source = "activacion_local" });
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.AddDeviceAuth(_deviceKey);
            req.Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) {
                _log.LogWarning("Modo de arranque: el Admin respondió HTTP {Status}; el modo elegido en el tótem sigue mandando y se reintenta.", (int)resp.StatusCode);
                return false;
            }
            var r = await resp.Content.ReadFromJsonAsync<AutostartModeResponse>(
                JsonDefaults.CaseInsensitive, ct).ConfigureAwait(false);
            // Only an explicit ok=true echoing the same mode counts as confirmation. A body
            // without useLocalIis deserializes as false, so it confirms only a pending false.
            if (r?.Ok != true || r.ModoLocal != modoPendiente) {
                _log.LogWarning("Modo de arranque: el Admin no confirmó el modo (error={Error}); se reintenta.", r?.Error ?? "-");
                return false;
            }
            // The confirmed value is written only after the Admin echoes it back, so an
            // unconfirmed push never overwrites the stored pending state.
            AutostartModeStore.Write(workDir, modoPendiente);
            _log.LogInformation("Modo de arranque: el Admin confirmó modoLocal={ModoLocal}.", modoPendiente);
            return true;
        } catch (Exception ex) {
            _log.LogWarning("Modo de arranque: sin conexión con el Admin ({Err}); el modo elegido en el tótem sigue mandando y se reintenta.", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Fallback order is the remembered mode first, then false (web mode) on a device that has
    /// never stored one.
    /// </summary>
    private bool LastKnownOrDefault() {
        var last = AutostartModeStore.TryRead(_opt.ResolvedWorkDir);
        if (last is { } m) {
            _log.LogInformation("Admin autostart-mode: último modo recordado modoLocal={ModoLocal}.", m);
            return m;
        }
        _log.LogInformation("Admin autostart-mode: sin modo recordado; arranque inicial en modo web.");
        return false;
    }

    /// <summary>Respuesta de /api/v1/agent/autostart-mode (el modo efectivo del dispositivo).</summary>
    private sealed class AutostartModeResponse {
        /// <summary>
        /// Ok is nullable so an absent field can be told apart from an explicit false.
        /// </summary>
        [JsonPropertyName("ok")] public bool? Ok { get; set; }
        /// <summary>
        /// The wire name useLocalIis maps to ModoLocal, and true means local mode.
        /// </summary>
        [JsonPropertyName("useLocalIis")] public bool ModoLocal { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
