/*
 * Resolves the agent's totem id by posting its MAC, an optional device id, the agent id, the
 * version and the machine name to the Centre, with the request signed through the device key
 * provider. A reply may carry a MAC that the agent anchors locally. A positive totem id is also
 * pushed into the worker log context before being returned. A blank MAC, an empty base URL, a
 * non-success status, an unusable body or any exception all yield 0, so callers must read 0 as
 * "unresolved".
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Centre;

/// <summary>
/// Cliente para POST /api/v1/agent/identity/resolve del Centre. Resuelve el TotemId del agente
/// a partir de su MAC ya detectada.
/// Es best effort y nunca lanza hacia fuera: devuelve 0 ante cualquier error.
/// </summary>
public sealed class CentreIdentityClient
{
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(8);
    private readonly HttpClient _http;
    private readonly AgentOptions _opt;
    private readonly DeviceKeyProvider _deviceKey;
    private readonly ILogger<CentreIdentityClient> _log;

    public CentreIdentityClient(
        HttpClient http,
        IOptions<AgentOptions> opt,
        ILogger<CentreIdentityClient> log,
        DeviceKeyProvider deviceKey)
    {
        _http = http;
        // The injected HttpClient's timeout is overwritten with 8 seconds. HttpClient only accepts
        // this change before its first request, so each instance of this class needs a client that
        // has not been used yet.
        _http.Timeout = HttpTimeout;
        _opt = opt.Value;
        _deviceKey = deviceKey;
        _log = log;
    }

    /// <summary>
    /// TotemId resuelto para la MAC, o 0 si no hay base configurada / error / sin TotemId.
    /// </summary>
    public async Task<int> ResolveTotemIdAsync(string mac, string? deviceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mac)) return 0;
        // ResolvedBaseUrl is already trimmed and stripped of trailing slashes, so appending the
        // path gives exactly one slash. An empty value means no Centre is configured, and no
        // request is made.
        var baseUrl = _opt.ResolvedBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl)) return 0;

        try
        {
            var body = new ResolveIdentityRequest
            {
                Mac = mac,
                DeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId,
                AgentId = (_opt.AgentId ?? "").Trim(),
                AgentVersion = AgentInfo.GetAgentVersion(),
                MachineName = Environment.MachineName
            };
            var url = baseUrl + "/api/v1/agent/identity/resolve";
            using var httpReq = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body)
            };
            // Device auth headers must be added before sending. ObserveAsync sees every response,
            // failed ones included, because it runs before the status check.
            httpReq.AddDeviceAuth(_deviceKey);
            using var resp = await _http.SendAsync(httpReq, ct).ConfigureAwait(false);
            await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("Centre identity/resolve HTTP {Status} para MAC {Mac}", (int)resp.StatusCode, mac);
                return 0;
            }

            // TotemId is a non-nullable int, so a reply without that field deserializes to 0 and
            // is rejected by the check below.
            var parsed = await resp.Content.ReadFromJsonAsync<ResolveIdentityResponse>(JsonDefaults.Tolerant, ct)
                .ConfigureAwait(false);
            // Si el Centre devuelve anchoredMac, el agente la ancla localmente.
            if (!string.IsNullOrWhiteSpace(parsed?.Data?.AnchoredMac))
            {
                try { MacHelper.TryAnchor(parsed!.Data!.AnchoredMac, _log); } catch { /* best effort */ }
            }
            if (parsed == null || parsed.Ok != true || parsed.Data == null || parsed.Data.TotemId <= 0)
            {
                _log.LogInformation("Centre identity/resolve sin TotemId para MAC {Mac} (error={Error})",
                    mac, parsed?.Error ?? "-");
                return 0;
            }

            WorkerLogContext.SetTotemId(parsed.Data.TotemId);
            _log.LogInformation("Centre identity/resolve OK: MAC {Mac} -> TotemId {TotemId}", mac, parsed.Data.TotemId);
            return parsed.Data.TotemId;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Centre identity/resolve excepcion para MAC {Mac}", mac);
            return 0;
        }
    }

    // ---------- DTOs locales ----------

    private sealed class ResolveIdentityRequest
    {
        [JsonPropertyName("mac")] public string? Mac { get; set; }
        [JsonPropertyName("deviceId")] public string? DeviceId { get; set; }
        [JsonPropertyName("agentId")] public string? AgentId { get; set; }
        [JsonPropertyName("agentVersion")] public string? AgentVersion { get; set; }
        [JsonPropertyName("machineName")] public string? MachineName { get; set; }
    }

    private sealed class ResolveIdentityResponse
    {
        [JsonPropertyName("ok")] public bool? Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("data")] public ResolveIdentityData? Data { get; set; }
    }

    private sealed class ResolveIdentityData
    {
        [JsonPropertyName("totemId")] public int TotemId { get; set; }
        [JsonPropertyName("anchoredMac")] public string? AnchoredMac { get; set; }
    }
}
