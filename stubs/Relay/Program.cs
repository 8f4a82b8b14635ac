// STAND-IN: the viewer relay server. This repository does not hold it; this small program pairs a
// viewer with a registered agent and forwards their frames. Not the real server.
// Every WebSocket binary message is one PipeProtocol frame. An agent sends RegisterAgent and gets
// RegisterAck; a viewer sends RequestSession and gets SessionResult (Paired, AgentOffline or
// AgentBusy), the agent gets PairAgent, and from then on messages go 1:1 both ways. Closing either
// side closes the other, and the agent registers again for its next session.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using KioskViewer.Protocol;
using MessagePack;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Relay");
var agents = new ConcurrentDictionary<string, Peer>(StringComparer.OrdinalIgnoreCase);

app.UseWebSockets();
app.Map("/{**path}", async ctx =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
    var first = await peer.ReceiveAsync(ctx.RequestAborted);
    if (first is null) return;
    var (type, payload) = PeerFrame.Parse(first);

    if (type == MessageType.RegisterAgent)
    {
        var id = MessagePackSerializer.Deserialize<RegisterAgentMsg>(payload).AgentId;
        agents[id] = peer;
        log.LogInformation("agente {Id} registrado", id);
        await peer.SendAsync(MessageType.RegisterAck, new RegisterAckMsg { Ok = true });
        // Until paired its messages have nowhere to go; once paired they go to the viewer.
        while (await peer.ReceiveAsync(ctx.RequestAborted) is { } frame)
            if (peer.Partner is { } viewer) await viewer.SendRawAsync(frame);
        agents.TryRemove(new KeyValuePair<string, Peer>(id, peer));
        log.LogInformation("agente {Id} desconectado", id);
        await (peer.Partner?.CloseAsync() ?? Task.CompletedTask);
    }
    else if (type == MessageType.RequestSession)
    {
        var id = MessagePackSerializer.Deserialize<RequestSessionMsg>(payload).AgentId;
        if (!agents.TryGetValue(id, out var agent))
        {
            await peer.SendAsync(MessageType.SessionResult, new SessionResultMsg { Status = SessionStatus.AgentOffline });
            await peer.CloseAsync();
            return;
        }
        if (Interlocked.CompareExchange(ref agent.Partner, peer, null) != null)
        {
            await peer.SendAsync(MessageType.SessionResult, new SessionResultMsg { Status = SessionStatus.AgentBusy });
            await peer.CloseAsync();
            return;
        }
        var sessionId = Guid.NewGuid().ToString("N");
        peer.Partner = agent;
        log.LogInformation("sesion {Session}: viewer -> agente {Id}", sessionId, id);
        await peer.SendAsync(MessageType.SessionResult, new SessionResultMsg { Status = SessionStatus.Paired, SessionId = sessionId });
        await agent.SendAsync(MessageType.PairAgent, new PairAgentMsg { SessionId = sessionId });
        while (await peer.ReceiveAsync(ctx.RequestAborted) is { } frame)
            await agent.SendRawAsync(frame);
        log.LogInformation("sesion {Session} terminada", sessionId);
        await agent.CloseAsync();
    }
    else await peer.CloseAsync();
});

app.Run();

static class PeerFrame
{
    public static (MessageType, byte[]) Parse(byte[] frame)
    {
        using var ms = new MemoryStream(frame);
        return PipeProtocol.ReadFrameAsync(ms, CancellationToken.None).GetAwaiter().GetResult();
    }
}

sealed class Peer(WebSocket ws)
{
    private readonly SemaphoreSlim _send = new(1, 1);
    public Peer? Partner;

    public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        try
        {
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) { await CloseAsync(); return null; }
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            return ms.ToArray();
        }
        catch { return null; }
    }

    public async Task SendAsync<T>(MessageType type, T message)
    {
        using var ms = new MemoryStream();
        await PipeProtocol.WriteFrameAsync(ms, type, message, CancellationToken.None);
        await SendRawAsync(ms.ToArray());
    }

    public async Task SendRawAsync(byte[] frame)
    {
        await _send.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None); }
        catch { }
        finally { _send.Release(); }
    }

    // Sends the close frame without waiting for the other side's answer.
    public async Task CloseAsync()
    {
        await _send.WaitAsync();
        try { if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "fin", CancellationToken.None); }
        catch { }
        finally { _send.Release(); }
    }
}
