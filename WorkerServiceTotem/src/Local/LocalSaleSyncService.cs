// El despachador de la cola local.
//
// Un BackgroundService que, cuando hay ventas en `local/ventas/`, las sube —una por una,
// por orden de antigüedad— a POST /api/v1/agent/local-sales. Lo demás —imprimir el voucher,
// el "imprimiendo"— lo sigue haciendo el LocalVoucherService; este servicio SOLO sube.
//
// Por qué es un servicio aparte y no va en el mismo loop: si se subiera dentro del de la impresora,
// mientras corre el POST el siguiente voucher esperaría. Un servicio aparte deja que el agente siga
// imprimiendo sin enterarse de que estamos hablando con el centro.
//
// Se despierta de dos maneras: a la hora del primer intento (al arrancar y tras cada venta nueva) y,
// si no queda nada pendiente, cada minuto; si el centro está caído, con una espera que va creciendo.
// El timer es la red: una venta que se guardó cuando no había red se sube en cuanto vuelve, aunque no
// pase nada más en el puesto.

using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Infrastructure;

namespace WorkerServiceTotem.Local;

public sealed class LocalSaleSyncService : BackgroundService
{
    private readonly AgentOptions _opt;
    private readonly DeviceKeyProvider _deviceKey;
    private readonly LocalSaleQueue _cola;
    private readonly ILogger<LocalSaleSyncService> _log;
    private readonly HttpClient _http;

    // Semáforo de un puesto: UNA subida a la vez por cola local. Si no hubiera, el loop y una subida
    // pedida desde afuera podrían tomar la misma venta a la vez y mandarla DOS veces al centro.
    private readonly SemaphoreSlim _envio = new(1, 1);
    /// <summary>
    /// Holds at most one pending wake-up. Extra Despertar calls while one is already pending
    /// collapse into it, because the loop drains the whole queue on each pass anyway.
    /// </summary>
    private readonly SemaphoreSlim _despertar = new(0, 1);
    private int _fallosSeguidos;
    private static readonly TimeSpan PrimerIntento = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SinPendientes = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Backoff steps in seconds, indexed by consecutive failures minus one. The first failure waits
    /// 5 s, the second 15 s, and from the sixth on it stays at 300 s.
    /// </summary>
    private static readonly int[] EsperasSeg = { 5, 15, 30, 60, 120, 300 };

    // El tope de UN envío. El default de un HttpClient son 100 s: si el centro aceptara la conexión y
    // se quedara mudo (ni responde ni cierra), el consumidor quedaría congelado ahí. 15 s es de sobra
    // para ir y volver, y si se pasa se trata igual que una falla de red: la venta se queda en la cola.
    private static readonly TimeSpan TopeEnvio = TimeSpan.FromSeconds(15);

    // El tope de la subida previa a volver a la web (ListoParaVolverAWebAsync): si pasado este tiempo
    // todavía queda algo en la cola, no se vuelve.
    private static readonly TimeSpan TopeVolverAWeb = TimeSpan.FromSeconds(150);

    // El tope de la consulta a /healthz del centro.
    private static readonly TimeSpan TopeSalud = TimeSpan.FromSeconds(8);

    public LocalSaleSyncService(IOptions<AgentOptions> opt, LocalSaleQueue cola,
        ILogger<LocalSaleSyncService> log, DeviceKeyProvider deviceKey)
    {
        _opt = opt.Value;
        _deviceKey = deviceKey;
        _cola = cola;
        _log = log;
        // The handler recycles pooled connections every 5 minutes, so a long-lived client still
        // picks up DNS changes for the central server.
        _http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        {
            // This timeout also bounds the /healthz call, since that call uses the same client;
            // its own 8 s token is the tighter limit there.
            Timeout = TopeEnvio,
        };
    }

    /// <summary>Llamar cada vez que se guarda una venta: que la suba ya, sin esperar al timer.</summary>
    public void Despertar()
    {
        try { _despertar.Release(); }
        catch (SemaphoreFullException) { } // ya había un despertar pedido
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var espera = PrimerIntento;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // This returns either on a Despertar or when the wait expires; the queue is walked
                // the same way in both cases.
                await _despertar.WaitAsync(espera, ct).ConfigureAwait(false);
                // DateTime.MaxValue means this pass has no time limit; only the printing flag or a
                // failure stops it early.
                var quedanPorCausaDeRed = await SubirAsync(DateTime.MaxValue, ct).ConfigureAwait(false);
                // The backoff applies only when items remain because of a failure. Otherwise the
                // next routine pass is one minute away, or sooner if Despertar is called.
                espera = quedanPorCausaDeRed ? Espera() : SinPendientes;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "LOCAL_SALE_SYNC_FAIL excepción subiendo la cola — se reintenta.");
                // _fallosSeguidos is not incremented here, so the wait uses whatever failure count
                // the last pass left.
                espera = Espera();
            }
        }
    }

    /// <summary>Sube lo que haya en la cola (hasta <see cref="TopeVolverAWeb"/>) y, si no quedó nada,
    /// pregunta al centro si está arriba. <c>true</c> solo si la cola quedó vacía y el centro responde.</summary>
    public async Task<bool> ListoParaVolverAWebAsync()
    {
        // This uses CancellationToken.None: the deadline is the only limit, and it is checked
        // between sales, not during one POST. Worst case is about 150 s plus one 15 s send.
        var quedan = await SubirAsync(DateTime.UtcNow + TopeVolverAWeb, CancellationToken.None).ConfigureAwait(false);
        if (quedan)
            return false;

        try
        {
            using var cts = new CancellationTokenSource(TopeSalud);
            using var resp = await _http.GetAsync(_opt.ResolvedBaseUrl + "/healthz",
                HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: _fallosSeguidos = 3 gives EsperasSeg[2] = 30 s. A count of 0 is clamped to index 0,
    /// which is 5 s.
    /// </summary>
    private TimeSpan Espera()
        => TimeSpan.FromSeconds(EsperasSeg[Math.Clamp(_fallosSeguidos - 1, 0, EsperasSeg.Length - 1)]);

    /// <summary>Recorre la cola y sube cada venta. Devuelve <c>true</c> si quedó algo pendiente.</summary>
    private async Task<bool> SubirAsync(DateTime hastaUtc, CancellationToken ct)
    {
        // Serialises the loop with ListoParaVolverAWebAsync, so the two can never send the same
        // entry at once.
        await _envio.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var quedan = false;
            foreach (var entrada in _cola.Listar())
            {
                // The walk stops at the first entry still being printed, not just skips it. Later
                // entries wait too, which keeps the upload order oldest first.
                if (entrada.Datos.Imprimiendo || DateTime.UtcNow >= hastaUtc)
                    return true;

                var venta = entrada.Datos.Venta;
                var envio = await EnviarAsync(venta, ct).ConfigureAwait(false);
                if (envio.Ok)
                {
                    _cola.Borrar(entrada);
                    // One accepted sale proves the server is reachable, so the backoff resets even
                    // if earlier entries in this pass failed with 500 or 409.
                    _fallosSeguidos = 0;
                    _log.LogInformation("LOCAL_SALE_SYNCED buyOrder={BO} total={Total} idSales={Id} duplicado={Dup}",
                        venta.BuyOrder, venta.Total, envio.IdSales, envio.Duplicado);
                }
                else if (envio.Definitivo)
                {
                    // A rejection marked non-retryable moves the entry out of the queue, so it
                    // never blocks the sales behind it. The failure counter is left unchanged.
                    _cola.Apartar(entrada, envio.Motivo);
                    _log.LogWarning("LOCAL_SALE_SYNC_FAIL buyOrder={BO} total={Total} definitivo: {Motivo} — la venta queda en local\\ventas\\apartadas (revisar).",
                        venta.BuyOrder, venta.Total, envio.Motivo);
                }
                else
                {
                    _fallosSeguidos++;
                    if (_fallosSeguidos == 1)
                        _log.LogWarning("LOCAL_SALE_SYNC_FAIL buyOrder={BO}: {Motivo} — la venta sigue en la cola y se reintenta.",
                            venta.BuyOrder, envio.Motivo);
                    else
                        _log.LogInformation("LOCAL_SALE_SYNC_FAIL buyOrder={BO} intento={N}: {Motivo} — se reintenta en {Seg} s.",
                            venta.BuyOrder, _fallosSeguidos, envio.Motivo, (int)Espera().TotalSeconds);

                    // Un 500 o un 409 es de ESTA venta: se sigue con las demás. Otra falla (red, centro
                    // caído) corta la vuelta: las siguientes fallarían igual.
                    if (envio.Motivo.StartsWith("HTTP 500", StringComparison.Ordinal)
                        || envio.Motivo.StartsWith("HTTP 409", StringComparison.Ordinal))
                        quedan = true;
                    else
                        return true;
                }
            }
            // True here means only per-sale 500/409 failures remain. The caller still applies the
            // backoff to them.
            return quedan;
        }
        finally
        {
            _envio.Release();
        }
    }

    private async Task<Envio> EnviarAsync(LocalSale venta, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _opt.ResolvedBaseUrl + "/api/v1/agent/local-sales")
            {
                Content = new StringContent(JsonSerializer.Serialize(venta), Encoding.UTF8, "application/json"),
            };
            req.AddDeviceAuth(_deviceKey);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Passes every response, including errors, to the device key provider before the body
            // is read.
            await _deviceKey.ObserveAsync(resp).ConfigureAwait(false);

            RespuestaCentre? respuesta = null;
            try
            {
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                respuesta = JsonSerializer.Deserialize<RespuestaCentre>(json, JsonDefaults.CaseInsensitive);
            }
            catch { /* cuerpo vacío o no-JSON: decide el status */ }

            // Success needs both a 2xx status and an explicit ok=true. A 2xx with an empty or
            // unparsable body counts as a retryable failure.
            if (resp.IsSuccessStatusCode && respuesta?.Ok == true)
                return new Envio(true, false, "", respuesta.IdSales, respuesta.Duplicado);

            // Example: status 409 with error "dup" and message "ya existe" gives "HTTP 409 dup: ya
            // existe". SubirAsync matches on the "HTTP 409" prefix.
            var motivo = "HTTP " + ((int)resp.StatusCode).ToString()
                + (string.IsNullOrWhiteSpace(respuesta?.Error) ? "" : " " + respuesta?.Error)
                + (string.IsNullOrWhiteSpace(respuesta?.Message) ? "" : ": " + respuesta?.Message);
            // A failure is permanent only if the body says reintentable=false. A missing field, or
            // a body that could not be read, means retry.
            return new Envio(false, respuesta?.Reintentable == false, motivo, 0, false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Exceptions are turned into a retryable failure only when this is not a shutdown.
            // During shutdown the cancellation propagates and ExecuteAsync exits.
            return new Envio(false, false, "sin respuesta: " + ex.Message, 0, false);
        }
    }

    private sealed record Envio(bool Ok, bool Definitivo, string Motivo, long IdSales, bool Duplicado);

    private sealed class RespuestaCentre
    {
        public bool? Ok { get; set; }
        public bool Duplicado { get; set; }
        public long IdSales { get; set; }
        public bool? Reintentable { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }
}
