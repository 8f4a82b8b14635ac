using System.Net.Http;
using System.Net.Http.Headers;

namespace WorkerServiceTotem.Infrastructure;

public static class HttpRequestMessageExtensions
{
    /// <summary>
    /// The general key header; DeviceKeyProvider adds its X-Totem-* headers alongside it.
    /// </summary>
    public const string ApiKeyHeaderName = "X-Api-Key";

    /// <summary>Clave general del servidor (siempre presente).</summary>
    public static void AddApiKey(this HttpRequestMessage req, string apiKey)
    {
        // A null key is sent as an empty header value, so the header is always present.
        req.Headers.TryAddWithoutValidation(ApiKeyHeaderName, apiKey ?? "");
    }

    /// <summary>
    /// Identidad individual del tótem sobre un HttpRequestMessage (clave general y, si existe,
    /// clave propia + DeviceId + MAC).
    /// </summary>
    public static void AddDeviceAuth(this HttpRequestMessage req, DeviceKeyProvider deviceKey)
    {
        // Thin wrapper so call sites can read like AddApiKey; all the logic lives in
        // DeviceKeyProvider.Apply.
        deviceKey.Apply(req);
    }
}
