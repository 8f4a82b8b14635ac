using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Net.WebSockets;
using KioskViewer.Protocol;

namespace KioskViewer.Transport;

/// <summary>
/// Canal de mensajes sobre WebSocket cliente. Mismo framing de PipeProtocol
/// (cada mensaje ya trae su length-prefix internamente).
/// </summary>
public sealed class WsMessageChannel : IMessageChannel, IAsyncDisposable
{
    private const int MaxMessageBytes = 5_000_000;
    private readonly WebSocket _ws;
    private readonly Channel<byte[]> _sendQueue = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly Task _sendPump;
    private readonly CancellationTokenSource _cts = new();

    public WsMessageChannel(WebSocket ws)
    {
        _ws = ws;
        // A single pump is the only caller of _ws.SendAsync, so at most one send is outstanding at
        // a time, as WebSocket requires.
        _sendPump = Task.Run(() => SendPumpAsync(_cts.Token));
    }

    public async ValueTask SendAsync<T>(MessageType type, T message, CancellationToken ct)
    {
        // Reutilizamos el framing de PipeProtocol escribiendo a un MemoryStream.
        using var ms = new System.IO.MemoryStream();
        await PipeProtocol.WriteFrameAsync(ms, type, message, ct);
        byte[] bytes = ms.ToArray();
        // With 64 frames queued, this waits for the pump to free a slot or for ct to cancel.
        await _sendQueue.Writer.WriteAsync(bytes, ct);
    }

    private async Task SendPumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var bytes in _sendQueue.Reader.ReadAllAsync(ct))
            {
                await _ws.SendAsync(bytes, WebSocketMessageType.Binary, endOfMessage: true, ct);
            }
        }
        // A failed send closes the queue with its error, so the next SendAsync throws it instead
        // of queuing for a pump that has stopped; after DisposeAsync the queue is already closed.
        catch (Exception ex) { _sendQueue.Writer.TryComplete(ex); }
    }

    public async ValueTask<(MessageType, byte[])> ReceiveAsync(CancellationToken ct)
    {
        // Acumular fragmentos hasta completar el mensaje WS (máximo MaxMessageBytes).
        var buffer = new byte[16 * 1024];
        using var ms = new System.IO.MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new System.IO.IOException("WebSocket cerrado por el otro extremo.");
            ms.Write(buffer, 0, result.Count);
            // Checked after each fragment, so up to MaxMessageBytes plus one 16 KB buffer is held
            // before rejecting.
            if (ms.Length > MaxMessageBytes)
                throw new System.IO.InvalidDataException($"Mensaje WS demasiado grande: {ms.Length}");
        } while (!result.EndOfMessage);

        // Rewinds so the frame is decoded from its first byte.
        ms.Position = 0;
        return await PipeProtocol.ReadFrameAsync(ms, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the pump at once, so messages still waiting in the queue are
        // never sent.
        _cts.Cancel();
        _sendQueue.Writer.TryComplete();
        // Awaiting the pump before closing keeps its SendAsync from overlapping CloseAsync on the
        // socket.
        try { await _sendPump; } catch { }
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch { }
        _ws.Dispose();
        _cts.Dispose();
    }
}
