using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using WorkerServiceTotem.Admin;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Dtos;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Pos;

namespace WorkerServiceTotem.Local;

public static class LocalEndpoints
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
    };

    public static void Map(WebApplication app)
    {
        app.MapGet("/", () => Results.Redirect("/visor"));

        // The visor page is served only from the local copy; without it the operator is sent to
        // activation instead of getting a 404.
        app.MapGet("/visor", (HttpContext ctx, LocalCopyStore copia) =>
            copia.TryGetArchivo("/visor", out var fisico, out var archivo)
                ? Servir(ctx, fisico, archivo)
                : Results.Redirect("/activacion"));

        // The catalog is a POST but answers from the copied file, so the front gets the same
        // catalog it had when the copy was made.
        app.MapPost("/api/v1/totem/catalog", (HttpContext ctx, LocalCopyStore copia) =>
            copia.TryGetArchivo("/api/v1/totem/catalog", out var fisico, out var archivo)
                ? Servir(ctx, fisico, archivo)
                : NoDisponible());

        // Mismos contratos que el host completo (AgentEndpoints): el visor local también los
        // llama en este modo.
        app.MapGet("/healthz", () => Results.Json(new { ok = true }, Json));
        app.MapGet("/api/v1/totem/online", () => Results.Json(new { online = true, localMode = true }, Json));
        // Answers ok without doing anything, so the visor behaves the same as under the full host.
        app.MapPost("/api/v1/web/idle-event", () => Results.Json(new { ok = true }, Json)); // stub en ambos modos

        // Aviso de evento de venta del visor; se registra en el servicio de ventas locales.
        app.MapPost("/api/v1/web/sale-event", async (HttpContext ctx, LocalSaleService ventas) =>
        {
            // A missing, empty or malformed body throws during deserialization; the catch swallows
            // it so the visor always gets ok.
            try
            {
                var evento = await JsonSerializer.DeserializeAsync<SaleEventRequest>(
                        ctx.Request.Body, JsonDefaults.CaseInsensitive)
                    .ConfigureAwait(false);
                // EventType and BuyOrder are passed as null when the body deserializes to null;
                // the sale service decides what to do with them.
                ventas.RegistrarEvento(evento?.EventType, evento?.BuyOrder);
            }
            catch
            {
                // Un aviso ilegible no debe hacer fallar la respuesta.
            }
            return Results.Json(new { ok = true }, Json);
        });

        // Endpoints reales del modo local (contrato en LocalSales.cs; convive con el front copiado).
        app.MapPost("/api/v1/totem/sale/execute", async (LocalSaleExecuteRequest body, LocalSaleService ventas) =>
        {
            // The sale service builds both the body and the status code, so this handler adds no
            // status of its own.
            var r = await ventas.EjecutarAsync(body).ConfigureAwait(false);
            return Responder(r);
        });
        // When the query has no v, version 1 of the verdict is requested.
        app.MapGet("/api/v1/totem/sale/verdict", (string? buyOrder, int? v, LocalSaleService ventas)
            => Responder(ventas.Veredicto(buyOrder, v ?? 1)));
        app.MapGet("/api/v1/totem/sale/print-status", (string? buyOrder, LocalSaleService ventas)
            => Responder(ventas.EstadoImpresion(buyOrder)));

        // Estado del modo de arranque, de la copia local y del código de activación.
        app.MapGet("/kiosk/modo", (IOptions<AgentOptions> o, LocalCopyStore copia) =>
        {
            var dir = o.Value.ResolvedWorkDir;
            // A missing or unreadable mode file counts as web.
            bool local = AutostartModeStore.TryRead(dir) ?? false;
            // The checks run in order and only the first failure is reported: not eligible, then
            // no copy, then no activation code. Elegible is compared with false, so an unknown
            // (null) eligibility passes this check.
            string? cacheError = copia.Elegible == false
                ? "no_elegible"
                : !copia.CopiaLista ? "sin_copia"
                : (LocalActivationStore.TryRead(dir) == null ? "sin_codigo" : null);
            return Results.Json(new
            {
                ok = true,
                modo = new
                {
                    autostartMode = local ? "local" : "web",
                    cacheCodeOk = cacheError == null,
                    cacheCodeError = cacheError,
                    packageVersion = copia.Version,
                    packageOk = copia.CopiaLista,
                    eligible = copia.Elegible,
                },
            }, Json);
        });

        // El operador cambia el modo de arranque (local o web). Exige el código; "local" solo si
        // este tótem tiene la copia y es elegible.
        app.MapPost("/kiosk/modo", async (ModoRequest req, IOptions<AgentOptions> o,
            LocalCopyStore copia, LocalSaleService ventas, LocalSaleSyncService sync,
            DeviceActivityTracker activity, PinPadService pinPad, AdminAutostartModeClient admin,
            ILoggerFactory lf) => await CambiarModoAsync(req, o.Value, copia, ventas, sync, activity,
            pinPad, admin, lf.CreateLogger("ModoLocal")).ConfigureAwait(false));

        // Returns the sale service's lock state as is, with status 200.
        app.MapGet("/kiosk/bloqueo", (LocalSaleService ventas) => Results.Json(ventas.Bloqueo(), Json));

        // Sirve SOLO lo copiado de la copia local. Nada mas: si no esta copiado -> 404 limpio.
        // NUNCA cae a la raiz de la app.
        app.MapFallback("{*ruta}", (HttpContext ctx, LocalCopyStore copia) =>
        {
            // Only GET and HEAD can serve copied files; any other method gets the same 404 as a
            // file that was not copied.
            if (!(HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method)))
            {
                return NoDisponible();
            }

            // A null path is looked up as an empty string, which the store either finds or rejects
            // like any other path.
            return copia.TryGetArchivo(ctx.Request.Path.Value ?? "", out var fisico, out var archivo)
                ? Servir(ctx, fisico, archivo)
                : NoDisponible();
        });
    }

    private static async Task<IResult> CambiarModoAsync(
        ModoRequest req, AgentOptions opt, LocalCopyStore copia, LocalSaleService ventas,
        LocalSaleSyncService sync, DeviceActivityTracker activity, PinPadService pinPad,
        AdminAutostartModeClient admin, Microsoft.Extensions.Logging.ILogger log)
    {
        // The mode is trimmed and lowercased, so " Local " is accepted; a missing body or missing
        // mode becomes empty and gets 400.
        string destino = (req?.Modo ?? "").Trim().ToLowerInvariant();
        if (destino != "local" && destino != "web")
        {
            return Error(400, "modo_invalido", "Modo no válido.");
        }

        // The code is checked before any state is inspected, so without a valid code the caller
        // learns nothing about eligibility or busy state.
        var error = WorkerServiceTotem.Api.AgentEndpoints.ValidarCodigoLocal(req?.Codigo, opt.ResolvedWorkDir);
        if (error is { } denegado)
        {
            log.LogWarning("Cambio a modo {Modo} rechazado ({Motivo}).", destino, denegado.error);
            return Error(denegado.status, denegado.error, denegado.message);
        }

        bool local = destino == "local";
        if (local)
        {
            // An unknown (null) eligibility does not block the switch to local; only an explicit
            // false does.
            if (copia.Elegible == false)
            {
                return Error(409, "no_elegible", "Este tótem no puede usar el modo local.");
            }
            if (!copia.CopiaLista)
            {
                return Error(409, "sin_copia", "Este tótem todavía no tiene la copia local.");
            }
        }

        // Nunca cortar una venta en curso, ni la que está a la espera de su desenlace.
        if (activity.IsBusy || pinPad.HasPendingUncertain || ventas.EnCurso)
        {
            // Checked only after validation, so a valid request can still be turned away here and
            // should be retried.
            return Error(409, "ocupado", "Hay un cobro en curso. Intenta de nuevo en un momento.");
        }

        // Antes de volver a modo web las ventas locales pendientes deben haber llegado a la nube;
        // si no, el tótem sigue en modo local.
        if (!local && !await sync.ListoParaVolverAWebAsync().ConfigureAwait(false))
        {
            // When this check fails, nothing has been written and the startup mode stays local.
            log.LogWarning("Cambio a modo web rechazado: SyveLia no responde (o no recibió las " +
                           "ventas locales pendientes); el tótem sigue en modo local.");
            return Error(503, "sin_nube", "Sin conexión con SyveLia. El tótem sigue en modo local.");
        }

        // The same rule as the GET: no mode file counts as web.
        bool mismoModo = (AutostartModeStore.TryRead(opt.ResolvedWorkDir) ?? false) == local;
        if (mismoModo)
        {
            // Mismo modo: no hay nada que escribir; solo se confirma la URL de inicio.
            return Results.Json(new
            {
                ok = true,
                modo = new { urlInicioKiosco = AutostartUrlResolver.Resolve(opt, local) },
            }, Json);
        }

        // Reemplaza cualquier elección anterior (web ó local) y deja el modo de arranque fijo
        // hasta la próxima vez que se cambie.
        AutostartModeStore.WriteLocal(opt.ResolvedWorkDir, local);
        // The URL is resolved after the write, and the same URL goes into the log and the
        // response.
        string destinoReal = AutostartUrlResolver.Resolve(opt, local);
        log.LogWarning("Modo de arranque: el operador pasó el tótem a modo {Modo} desde el tótem -> {Url}.",
            destino, destinoReal);
        // El cambio ya está guardado en disco; el aviso al Admin sale sin esperar su resultado.
        _ = admin.TrySyncLocalChangeAsync();
        return Results.Json(new { ok = true, modo = new { urlInicioKiosco = destinoReal } }, Json);
    }

    private static IResult Servir(HttpContext ctx, string fisico, ArchivoCopia archivo)
    {
        // sha256 como ETag; no-cache obliga al navegador a revalidar.
        ctx.Response.Headers.CacheControl = "no-cache";
        // Range requests are turned off, so every request gets the whole file.
        return Results.File(
            fisico,
            archivo.ContentType,
            enableRangeProcessing: false,
            entityTag: new EntityTagHeaderValue($"\"{archivo.Sha256}\""));
    }

    /// <summary>
    /// Every path that is not available in local mode gets this same 404 body, whatever the reason.
    /// </summary>
    private static IResult NoDisponible()
        => Results.Json(new { ok = false, motivo = "no_disponible_en_modo_local" }, Json, statusCode: 404);

    // Error con la forma que el front de activación espera (motivo + error).
    private static IResult Error(int status, string motivo, string error)
        => Results.Json(new { ok = false, motivo, error }, Json, statusCode: status);

    // Toda respuesta del modo local trae su propio status.
    private static IResult Responder(LocalSaleService.Respuesta r)
        => Results.Json(r.Cuerpo, Json, statusCode: r.Status);

    public sealed class ModoRequest
    {
        public string? Modo { get; set; }
        public string? Codigo { get; set; }
    }

    private sealed class SaleEventRequest
    {
        public string? EventType { get; set; }
        public string? BuyOrder { get; set; }
    }
}
