using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Tunnel;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// "A prueba de errores": fuente única de la identidad por tótem (clave propia + DeviceId + MAC).
/// Carga perezosa con reintento: la instalación desatendida escribe tunnel.key recién al final de
/// la instalación, así que el arranque puede ocurrir antes; mientras no esté disponible se siguen
/// usando las cabeceras de clave general. Cuando el servidor rechaza la clave propia se
/// borra tunnel.key y se vuelve a la clave general.
/// </summary>
public sealed class DeviceKeyProvider
{
    /// <summary>
    /// Header names are public constants so other code and the server can match them; ObserveAsync
    /// keys off KeyHeader being present on the request.
    /// </summary>
    public const string KeyHeader      = "X-Totem-Key";
    public const string DeviceIdHeader = "X-Totem-DeviceId";
    public const string MacHeader      = "X-Totem-Mac";
    public const string AuthHeader     = "X-Totem-Auth";

    private readonly AgentOptions _opt;
    private readonly Microsoft.Extensions.Logging.ILogger<DeviceKeyProvider> _log;

    /// <summary>
    /// Guards _loaded, _rejected and _key together; the events in SetProvisioned and MarkRejected
    /// are raised outside the lock so a subscriber that calls Get cannot deadlock.
    /// </summary>
    private readonly object _lock = new();
    private bool _loaded;
    /// <summary>
    /// Once set, Get returns no key until SetProvisioned clears it, even if tunnel.key or
    /// Agent:TunnelApiKey still holds one, because _loaded stays true and Cargar is not run again.
    /// </summary>
    private bool _rejected;
    private string? _key;

    // Un aviso por causa durante toda la vida del servicio (no se repite en cada petición).
    private int _avisoShared;
    private int _avisoRechazo;

    /// <summary>Se dispara cuando cambia la clave provista (aprovisionamiento) o se invalida por rechazo.</summary>
    public event Action? Changed;

    public DeviceKeyProvider(IOptions<AgentOptions> opt, Microsoft.Extensions.Logging.ILogger<DeviceKeyProvider> log)
    {
        _opt = opt.Value;
        _log = log;
    }

    /// <summary>Clave general del servidor (Agent:ApiKey): el mismo secreto que se envía como X-Api-Key.</summary>
    public string GeneralKey => _opt.ApiKey ?? "";

    /// <summary>
    /// Clave propia vigente (tunnel.key descifrado o Agent:TunnelApiKey). La clave materializada en
    /// <see cref="SetProvisioned"/> tiene prioridad sobre la leída del archivo, para que el
    /// aprovisionamiento se aplique de inmediato aunque el guardado a disco falle. Segundo
    /// valor = ¿se dispone de identidad individual en esta petición?
    /// </summary>
    public (string? key, bool hasKey) Get()
    {
        lock (_lock)
        {
            // Rejection wins over any cached key, so a refused key is never sent again in this
            // process.
            if (_rejected)
                return (null, false);

            // Lazy load with retry: a null result is not cached, so a tunnel.key written later by
            // the installation is picked up on the next call.
            if (!_loaded)
            {
                _key = Cargar();
                _loaded = _key is not null;
            }

            return (_key, _key is not null);
        }
    }

    /// <summary>Materializa la clave entregada por el aprovisionamiento (prioridad sobre el archivo, hasta el próximo arranque).</summary>
    public void SetProvisioned(string key)
    {
        lock (_lock)
        {
            _key = key;
            _loaded = true;
            _rejected = false;
        }

        Notificar();
    }

    /// <summary>El servidor invalidó la clave individual: se borra tunnel.key y se vuelve a la clave general.</summary>
    public void MarkRejected()
    {
        lock (_lock)
        {
            // _loaded is set true so a later Get does not reload the key from a file that is about
            // to be deleted.
            _rejected = true;
            _key = null;
            _loaded = true;
        }

        // File deletion runs outside the lock to keep disk I/O from blocking request threads
        // waiting in Get.
        TunnelKeyStore.Delete(_opt.ResolvedWorkDir);
        Notificar();
    }

    /// <summary>
    /// Aplica la identidad a una petición sobre el HttpClient de servicio: siempre la clave
    /// general en X-Api-Key y, si hay clave propia, el trío completo
    /// de identidad (clave + DeviceId + MAC observada en ESTA salida).
    /// </summary>
    public void Apply(HttpRequestMessage req)
    {
        // The general key goes on every request, whether or not an individual key exists.
        req.AddApiKey(_opt.ApiKey);

        var (key, hasKey) = Get();
        if (!hasKey)
            return;

        // TryAddWithoutValidation does not reject the value, so a key with odd characters is still
        // sent.
        req.Headers.TryAddWithoutValidation(KeyHeader, key);
        try
        {
            var deviceId = DeviceIdStore.GetOrCreate(_opt.ResolvedWorkDir, _log);
            if (!string.IsNullOrWhiteSpace(deviceId))
                req.Headers.TryAddWithoutValidation(DeviceIdHeader, deviceId);

            var mac = MacHelper.GetPrimaryMac();
            // The MAC is omitted rather than sent as the literal "UNKNOWN".
            if (!string.IsNullOrWhiteSpace(mac) && !string.Equals(mac, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
                req.Headers.TryAddWithoutValidation(MacHeader, mac);
        }
        catch
        {
            // Identidad best-effort: sin DeviceId ni MAC la petición sigue con la clave.
        }
    }

    /// <summary>
    /// Observa la respuesta de una petición de servicio (sólo las marcadas con X-Totem-Key) para
    /// detectar los dos fallos de "clave correcta, identidad inválida" y avisar UNA vez en el log:
    /// cabecera X-Totem-Auth: shared (el servidor atendió con la general) y, en 401/403, cuerpo
    /// totem_key_required / totem_identity_mismatch.
    /// </summary>
    public async Task ObserveAsync(HttpResponseMessage resp)
    {
        try
        {
            var req = resp.RequestMessage;
            // Only requests that carried the individual key are observed; requests sent with the
            // general key alone never trigger these warnings.
            if (req is null || !req.Headers.Contains(KeyHeader))
                return;

            if (resp.Headers.TryGetValues(AuthHeader, out var vals)
                && string.Equals(vals.FirstOrDefault(), "shared", StringComparison.OrdinalIgnoreCase))
            {
                // A "shared" response returns early, so on that response the 401/403 body check
                // never runs.
                if (Interlocked.Exchange(ref _avisoShared, 1) == 0)
                    _log.LogWarning(
                        "TOTEM_AUTH: el servidor no verificó la clave individual y atendió con la general ({Ruta}).",
                        req.RequestUri?.AbsolutePath);
                return;
            }

            var estado = (int)resp.StatusCode;
            if (estado != 401 && estado != 403)
                return;
            // Cheap check before reading the body; after the first warning, rejection bodies are
            // no longer buffered.
            if (Volatile.Read(ref _avisoRechazo) != 0)
                return;

            // Buffering lets the caller still read the body after this method has consumed it;
            // 4096 caps the buffer size.
            await resp.Content.LoadIntoBufferAsync(4096).ConfigureAwait(false);
            var cuerpo = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // totem_key_required is checked first, so a body containing both codes reports that
            // one.
            string? codigo = cuerpo.Contains("totem_key_required", StringComparison.Ordinal)
                ? "totem_key_required"
                : cuerpo.Contains("totem_identity_mismatch", StringComparison.Ordinal) ? "totem_identity_mismatch" : null;
            if (codigo is not null && Interlocked.Exchange(ref _avisoRechazo, 1) == 0)
                _log.LogWarning(
                    "TOTEM_AUTH: el servidor rechazó la identidad individual ({Codigo}, HTTP {Status}, {Ruta}).",
                    codigo, estado, req.RequestUri?.AbsolutePath);
        }
        catch
        {
            // Observabilidad best-effort: nunca afecta a la petición de negocio.
        }
    }

    private string? Cargar()
    {
        var workDir = _opt.ResolvedWorkDir;
        var keyFile = TunnelKeyStore.TryRead(workDir, out bool decryptFailure);

        // A plaintext key in configuration takes priority over tunnel.key; when they differ it is
        // re-saved encrypted so the file matches.
        var legacy = (_opt.TunnelApiKey ?? "").Trim();
        if (legacy.Length > 0)
        {
            var guardada = true;
            if (!string.Equals(keyFile, legacy, StringComparison.Ordinal))
            {
                try { TunnelKeyStore.Write(workDir, legacy); }
                catch (Exception ex)
                {
                    guardada = false;
                    _log.LogWarning(ex, "Clave individual: no se pudo guardar cifrada la de Agent:TunnelApiKey; no quitarla todavía del appsettings.");
                }
            }

            if (guardada)
                _log.LogWarning("Clave individual: Agent:TunnelApiKey viene en claro en appsettings.json; ya está guardada cifrada en tunnel.key. Quitar ese valor del appsettings.");
            // The configured key is used even when saving failed, so the device keeps its
            // identity.
            return legacy; // sigue valiendo aunque no haya podido guardarse
        }

        // With a file that cannot be decrypted, keyFile is null here and the general key is used.
        if (decryptFailure)
            _log.LogWarning("Clave individual: tunnel.key existe pero no se puede descifrar (archivo dañado o de otro equipo). Se sigue con la clave general; hay que reprovisionar el tótem desde el Admin.");

        return keyFile;
    }

    private void Notificar()
    {
        try { Changed?.Invoke(); } catch { /* un suscriptor nunca debe romper el proveedor */ }
    }
}
