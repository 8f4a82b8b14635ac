// STAND-IN: the central server and the admin server that command the totems. This repository does
// not hold them; this small program answers the worker's hubs and HTTP routes from what it is
// given (control API under /control) and from what the worker sends. Not the real servers.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR(o => o.EnableDetailedErrors = true);
builder.Services.AddSingleton<CentreState>();
var app = builder.Build();
var state = app.Services.GetRequiredService<CentreState>();
// Carpeta de la copia local: por omisión la de prueba que acompaña al stand-in (local-copy/).
state.LocalCopyDir = Path.GetFullPath(app.Configuration["LocalCopyDir"] is { Length: > 0 } d ? d : "local-copy", AppContext.BaseDirectory);
var apiKey = app.Configuration["ApiKey"] ?? "";

app.MapHub<TunnelHub>("/signalr/totem-tunnel");
app.MapHub<AgentUpdateHub>("/signalr/totem-agent-update");

// ── Rutas que llama el worker ──────────────────────────────────────────────
bool KeyOk(HttpContext ctx) => ctx.Request.Headers["X-Api-Key"].ToString() == apiKey;
IResult Unauthorized() => Results.Json(new { ok = false, error = "api_key_invalida" }, statusCode: 401);

// Las rutas que lo usan son RequestDelegate: la respuesta se escribe aquí.
async Task Store(HttpContext ctx, string kind, bool checkKey = true)
{
    if (checkKey && !KeyOk(ctx)) { await Unauthorized().ExecuteAsync(ctx); return; }
    JsonNode? node;
    if (ctx.Request.HasFormContentType)
        node = new JsonObject((await ctx.Request.ReadFormAsync()).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value.ToString()))));
    else
    {
        var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        try { node = JsonNode.Parse(body); } catch { node = JsonValue.Create(body); }
    }
    state.Record(kind, node);
    // Un informe final (por el hub o por HTTP) cierra la orden vigente.
    if (kind == "report" && state.CurrentOrder?.OrderId == node?["orderId"]?.ToString()) state.CurrentOrder = null;
    await Results.Json(new { ok = true }).ExecuteAsync(ctx);
}

app.MapGet("/healthz", () => Results.Json(new { ok = true }));
app.MapPost("/api/v1/ingest/worker-logs", (HttpContext ctx) => Store(ctx, "logs"));
foreach (var kind in new[] { "arranque", "clock", "usb", "updating", "uninstall" })
    app.MapPost("/api/v1/agent/" + kind, (HttpContext ctx) => Store(ctx, kind));
app.MapPost("/api/v1/agent-update/progress", (HttpContext ctx) => Store(ctx, "progress", checkKey: false));
app.MapPost("/api/v1/agent-update/report", (HttpContext ctx) => Store(ctx, "report", checkKey: false));

app.MapGet("/api/v1/agent/update-window", (HttpContext ctx) =>
    !KeyOk(ctx) ? Unauthorized() : Results.Json(new { free = state.UpdateBusyReason == null, reason = state.UpdateBusyReason }));

app.MapGet("/api/v1/agent-update/check", (string? mac) =>
{
    var o = state.CurrentOrder;
    return o == null
        ? Results.Json(new { ok = true, hasUpdate = false })
        : Results.Json(new { ok = true, hasUpdate = true, orderId = o.OrderId, version = o.Version, msiUrl = o.MsiUrl, sha256 = o.Sha256, allowDowngrade = o.AllowDowngrade });
});
app.MapGet("/api/v1/agent-update/msi/{orderId}", (string orderId) =>
    state.Orders.TryGetValue(orderId, out var o) ? Results.File(o.Msi, "application/octet-stream", orderId + ".msi") : Results.NotFound());

app.MapGet("/api/v1/agent/autostart-mode", (HttpContext ctx, string? mac) =>
    !KeyOk(ctx) ? Unauthorized() : Results.Json(new { ok = true, useLocalIis = state.AutostartLocal.GetValueOrDefault(mac ?? "") }));
app.MapPost("/api/v1/agent/autostart-mode", async (HttpContext ctx) =>
{
    if (!KeyOk(ctx)) return Unauthorized();
    var body = await ctx.Request.ReadFromJsonAsync<JsonObject>();
    var mac = body?["mac"]?.GetValue<string>() ?? "";
    var local = body?["useLocalIis"]?.GetValue<bool>() ?? false;
    state.AutostartLocal[mac] = local;
    state.Record("autostart-mode", body);
    return Results.Json(new { ok = true, useLocalIis = local });
});

app.MapPost("/api/v1/agent/local-sales", async (HttpContext ctx) =>
{
    if (!KeyOk(ctx)) return Unauthorized();
    var venta = await ctx.Request.ReadFromJsonAsync<JsonObject>();
    var buyOrder = venta?["BuyOrder"]?.ToString() ?? venta?["buyOrder"]?.ToString() ?? "";
    if (buyOrder.Length == 0)
        return Results.Json(new { ok = false, error = "sin_buy_order", reintentable = false }, statusCode: 400);
    if (state.RefusedSales.ContainsKey(buyOrder))
        return Results.Json(new { ok = false, error = "rechazada", message = "venta rechazada por el centro", reintentable = false }, statusCode: 422);
    bool duplicado = !state.Sales.TryAdd(buyOrder, venta!);
    if (!duplicado) state.Record("local-sales", venta);
    return Results.Json(new { ok = true, duplicado, idSales = state.Sales.Keys.ToList().IndexOf(buyOrder) + 1 });
});

// Prueba de velocidad: bytes generados al vuelo (no se guardan).
app.MapGet("/api/v1/agent/speedtest", async (HttpContext ctx, long? bytes) =>
{
    long total = Math.Clamp(bytes ?? 1_048_576, 1, 256L * 1024 * 1024);
    ctx.Response.ContentType = "application/octet-stream";
    ctx.Response.ContentLength = total;
    var buf = new byte[81920];
    Random.Shared.NextBytes(buf);
    for (long sent = 0; sent < total; sent += buf.Length)
        await ctx.Response.Body.WriteAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, total - sent)));
});

// Copia local: manifiesto armado desde la carpeta que se le dio, y los archivos mismos.
app.MapGet("/api/v1/agent/local-copy/manifest", (HttpContext ctx) =>
{
    if (!KeyOk(ctx)) return Unauthorized();
    var dir = state.LocalCopyDir;
    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        return Results.Json(new { ok = false, error = "sin_copia" }, statusCode: 404);
    var types = new FileExtensionContentTypeProvider();
    var archivos = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(f =>
    {
        var ruta = "/" + Path.GetRelativePath(dir, f).Replace('\\', '/');
        var ext = Path.GetExtension(f).ToLowerInvariant();
        // Páginas: .html o sin extensión fuera de /api (p. ej. /visor); datos: .json o bajo /api.
        var tipo = ruta.EndsWith("/config.json", StringComparison.OrdinalIgnoreCase) ? "config"
            : ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp" ? "imagen"
            : ext == ".json" || ruta.StartsWith("/api/") ? "datos"
            : ext is ".html" or ".htm" or "" ? "pagina"
            : "estatico";
        using var fs = File.OpenRead(f);
        return new
        {
            ruta, tipo, sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(),
            tamano = new FileInfo(f).Length,
            contentType = tipo == "pagina" ? "text/html; charset=utf-8" : tipo is "datos" or "config" ? "application/json"
                : types.TryGetContentType(f, out var ct) ? ct : "application/octet-stream",
            url = "/api/v1/agent/local-copy/files" + ruta,
        };
    }).ToList();
    var sb = new StringBuilder();
    foreach (var a in archivos.OrderBy(a => a.ruta, StringComparer.Ordinal)) sb.Append(a.ruta).Append('\t').Append(a.sha256).Append('\n');
    var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    return Results.Json(new { ok = true, data = new { idTotem = 1, elegible = state.LocalEligible, version, generadoUtc = DateTime.UtcNow, tema = Path.GetFileName(dir.TrimEnd('/')), archivos } });
});
app.MapGet("/api/v1/agent/local-copy/files/{**ruta}", (string ruta) =>
{
    if (state.FailingFiles.TryRemove("/" + ruta, out _)) return Results.StatusCode(503);
    var dir = Path.GetFullPath(state.LocalCopyDir);
    var f = Path.GetFullPath(Path.Combine(dir, ruta));
    return f.StartsWith(dir) && File.Exists(f) ? Results.File(f, "application/octet-stream") : Results.NotFound();
});

// ── API de control para pruebas (solo 127.0.0.1) ──────────────────────────
app.MapGet("/control/reports/{kind}", (string kind) => Results.Json(state.Reports.GetValueOrDefault(kind)?.ToArray() ?? []));
app.MapGet("/control/tunnels", () => Results.Json(state.Tunnels.Values));

// Envía un comando al tótem conectado y espera su CommandResult (wait segundos, 30 por omisión).
app.MapPost("/control/command", async (CommandRequest req, IHubContext<TunnelHub> hub) =>
{
    var target = state.Tunnels.Values.OrderByDescending(t => t.ConnectedUtc).FirstOrDefault();
    if (target == null) return Results.Json(new { ok = false, error = "sin_totem_conectado" }, statusCode: 409);
    var id = req.Id ?? Guid.NewGuid().ToString("D");
    var tcs = state.PendingCommands.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));
    var payload = req.Payload is null ? "" : req.Payload.Value.ValueKind == JsonValueKind.String ? req.Payload.Value.GetString() : req.Payload.Value.GetRawText();
    await hub.Clients.Client(target.ConnectionId).SendAsync("ExecuteCommand", id, req.Type, payload);
    var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(req.Wait ?? 30)));
    return done == tcs.Task ? Results.Json(tcs.Task.Result) : Results.Json(new { id, pending = true }, statusCode: 202);
});
app.MapPost("/control/anchor-mac", async (string mac, IHubContext<TunnelHub> hub) =>
{
    foreach (var t in state.Tunnels.Values) await hub.Clients.Client(t.ConnectionId).SendAsync("AnchorMac", mac);
    return Results.Json(new { ok = true, sent = state.Tunnels.Count });
});
app.MapPost("/control/provision-key", async (string key, IHubContext<TunnelHub> hub) =>
{
    var t = state.Tunnels.Values.OrderByDescending(t => t.ConnectedUtc).FirstOrDefault();
    if (t == null) return Results.Json(new { ok = false, error = "sin_totem_conectado" }, statusCode: 409);
    state.ProvisionedKeys[key] = t.DeviceId;
    var ack = await hub.Clients.Client(t.ConnectionId).InvokeAsync<bool>("ProvisionTunnelKey", key, CancellationToken.None);
    return Results.Json(new { ok = true, ack });
});

// Orden de actualización: el cuerpo es el MSI; sha256 se calcula si no se da (darlo mal sirve para probar el rechazo).
app.MapPost("/control/update", async (HttpContext ctx, string version, string? sha256, bool? allowDowngrade, IHubContext<AgentUpdateHub> hub) =>
{
    using var ms = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(ms);
    var orderId = Guid.NewGuid().ToString("N");
    var order = new UpdateOrder(orderId, version, $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/v1/agent-update/msi/{orderId}",
        sha256 ?? Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant(), allowDowngrade ?? false, ms.ToArray());
    state.Orders[orderId] = order;
    state.CurrentOrder = order;
    await hub.Clients.All.SendAsync("InstallUpdate", order.OrderId, order.Version, order.MsiUrl, order.Sha256, order.AllowDowngrade);
    return Results.Json(new { ok = true, orderId, order.Version, order.MsiUrl, order.Sha256, pushedTo = state.AgentUpdateClients.Count });
});
app.MapPost("/control/cancel-update/{orderId}", async (string orderId, IHubContext<AgentUpdateHub> hub) =>
{
    if (state.CurrentOrder?.OrderId == orderId) state.CurrentOrder = null;
    await hub.Clients.All.SendAsync("CancelInstall", orderId);
    return Results.Json(new { ok = true });
});
app.MapPost("/control/update-window", (string? busyReason) => { state.UpdateBusyReason = string.IsNullOrWhiteSpace(busyReason) ? null : busyReason; return Results.Json(new { ok = true }); });
app.MapPost("/control/autostart-mode", async (bool local, IHubContext<AgentUpdateHub> hub) =>
{
    await hub.Clients.All.SendAsync("AutostartModeChanged", local);
    return Results.Json(new { ok = true });
});
app.MapPost("/control/live-net/{action}", async (string action, IHubContext<AgentUpdateHub> hub) =>
{
    await hub.Clients.All.SendAsync(action == "start" ? "StartLiveNetMonitor" : "StopLiveNetMonitor", "control");
    return Results.Json(new { ok = true });
});
app.MapPost("/control/local-copy", (string dir, bool? elegible) =>
{
    state.LocalCopyDir = Path.GetFullPath(dir);
    state.LocalEligible = elegible ?? true;
    return Results.Json(new { ok = true, dir = state.LocalCopyDir });
});
app.MapPost("/control/refuse-sale", (string buyOrder) => { state.RefusedSales[buyOrder] = true; return Results.Json(new { ok = true }); });
app.MapPost("/control/fail-file", (string ruta) => { state.FailingFiles[ruta] = true; return Results.Json(new { ok = true }); });

app.Run();

public sealed record CommandRequest(string Type, JsonElement? Payload, string? Id, int? Wait);
public sealed record UpdateOrder(string OrderId, string Version, string MsiUrl, string Sha256, bool AllowDowngrade, byte[] Msi);
public sealed record TunnelInfo(string ConnectionId, string DeviceId, string Mac, int TotemId, string AgentId, string Version, DateTime ConnectedUtc);

public sealed class CentreState
{
    public ConcurrentDictionary<string, ConcurrentQueue<JsonNode?>> Reports { get; } = new();
    public ConcurrentDictionary<string, TunnelInfo> Tunnels { get; } = new();
    public ConcurrentDictionary<string, string> AgentUpdateClients { get; } = new();
    public ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> PendingCommands { get; } = new();
    public ConcurrentDictionary<string, string> ProvisionedKeys { get; } = new();
    public ConcurrentDictionary<string, UpdateOrder> Orders { get; } = new();
    public ConcurrentDictionary<string, bool> AutostartLocal { get; } = new();
    public ConcurrentDictionary<string, JsonObject> Sales { get; } = new();
    public ConcurrentDictionary<string, bool> RefusedSales { get; } = new();
    public ConcurrentDictionary<string, bool> FailingFiles { get; } = new();
    public volatile UpdateOrder? CurrentOrder;
    public volatile string? UpdateBusyReason;
    public volatile string LocalCopyDir = "";
    public volatile bool LocalEligible = true;

    public void Record(string kind, JsonNode? node)
    {
        Reports.GetOrAdd(kind, _ => new()).Enqueue(new JsonObject { ["utc"] = DateTime.UtcNow, ["data"] = node?.DeepClone() });
        Console.WriteLine($"[centre] {kind}: {node?.ToJsonString()}");
    }
}

/// <summary>Túnel de comandos Centre → tótem.</summary>
public sealed class TunnelHub(CentreState state, IConfiguration cfg) : Hub
{
    private string DeviceId => Context.GetHttpContext()?.Request.Query["deviceId"].ToString() ?? "";

    public void Register(string mac, string version, string hwName, string sessionStartUtc, string productUuid,
        string baseBoardSerial, string biosSerial, string baseBoardManufacturer, string baseBoardProduct,
        string baseBoardPartNumber, string biosSmbiosVersion, string biosReleaseDate, string biosVersion,
        int totemId, string agentId, int connectDurationMs, int reconnectCount, bool lockedShared)
    {
        var key = Context.GetHttpContext()?.Request.Query["apikey"].ToString() ?? "";
        if (key != cfg["TunnelApiKey"] && key != cfg["ApiKey"] && !state.ProvisionedKeys.ContainsKey(key))
            throw new HubException("Tunnel API key inválida");
        state.Tunnels[Context.ConnectionId] = new TunnelInfo(Context.ConnectionId, DeviceId, mac, totemId, agentId, version, DateTime.UtcNow);
        state.Record("tunnel-register", JsonSerializer.SerializeToNode(new { mac, version, hwName, sessionStartUtc, productUuid, totemId, agentId, deviceId = DeviceId, connectDurationMs, reconnectCount, lockedShared }));
    }

    public void Unregister(string mac)
    {
        state.Tunnels.TryRemove(Context.ConnectionId, out _);
        state.Record("tunnel-unregister", JsonValue.Create(mac));
    }

    public void CommandResult(string id, bool ok, string resultJson, string error)
    {
        JsonNode? result;
        try { result = string.IsNullOrEmpty(resultJson) ? null : JsonNode.Parse(resultJson); } catch { result = JsonValue.Create(resultJson); }
        var node = new JsonObject { ["id"] = id, ["ok"] = ok, ["result"] = result, ["error"] = error };
        state.Record("command-results", node);
        if (state.PendingCommands.TryRemove(id, out var tcs)) tcs.TrySetResult(node);
    }

    public void ReportNetOutage(int agoSec, int durSec, string kind) =>
        state.Record("net-outage", JsonSerializer.SerializeToNode(new { agoSec, durSec, kind, deviceId = DeviceId }));

    public void ReportTunnelError(string mac, string error) =>
        state.Record("tunnel-error", JsonSerializer.SerializeToNode(new { mac, error }));

    public void Pulso() { }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        state.Tunnels.TryRemove(Context.ConnectionId, out _);
        return Task.CompletedTask;
    }
}

/// <summary>Hub del Admin: órdenes de actualización, modo de arranque y monitor de red en vivo.</summary>
public sealed class AgentUpdateHub(CentreState state, IConfiguration cfg) : Hub
{
    public override Task OnConnectedAsync()
    {
        var key = Context.GetHttpContext()?.Request.Query["apikey"].ToString() ?? "";
        if (key != cfg["ApiKey"]) throw new HubException("API key inválida");
        state.AgentUpdateClients[Context.ConnectionId] = Context.GetHttpContext()?.Request.Query["deviceId"].ToString() ?? "";
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        state.AgentUpdateClients.TryRemove(Context.ConnectionId, out _);
        return Task.CompletedTask;
    }

    public void Register(string mac, int? totemId, string agentId, string version, string session) =>
        state.Record("agent-register", JsonSerializer.SerializeToNode(new { mac, totemId, agentId, version, session }));

    public void Unregister(string mac) => state.Record("agent-unregister", JsonValue.Create(mac));

    public void UpdateProgress(string orderId, string stateName, int percent, string detail) =>
        state.Record("progress", JsonSerializer.SerializeToNode(new { orderId, state = stateName, percent, detail }));

    public void UpdateCompleted(string orderId, string outcome, string detail)
    {
        if (state.CurrentOrder?.OrderId == orderId) state.CurrentOrder = null;
        state.Record("report", JsonSerializer.SerializeToNode(new { orderId, outcome, detail }));
    }

    public void ReportNetLive(string mac, JsonElement snapshot) =>
        state.Record("net-live", JsonSerializer.SerializeToNode(new { mac, snapshot }));

    public void Pulso() { }
}
