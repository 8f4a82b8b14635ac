using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using KioskViewer.Protocol;

namespace KioskViewer.Transport;

/// <summary>
/// Canal de mensajes sobre un Stream (TCP en modo LAN): frames de PipeProtocol
/// directamente sobre el stream.
/// </summary>
public sealed class StreamMessageChannel : IMessageChannel, IAsyncDisposable
{
    /// <summary>Puerto TCP del agente en modo LAN (viewer y agente usan el mismo).</summary>
    public const int LanPort = 47800;

    private readonly Stream _stream;
    private readonly IDisposable? _owner;
    // Un solo escritor a la vez: dos frames no pueden intercalarse en el stream.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public StreamMessageChannel(Stream stream, IDisposable? owner = null)
    {
        _stream = stream;
        _owner = owner;
    }

    public async ValueTask SendAsync<T>(MessageType type, T message, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct);
        try { await PipeProtocol.WriteFrameAsync(_stream, type, message, ct); }
        finally { _sendLock.Release(); }
    }

    public async ValueTask<(MessageType, byte[])> ReceiveAsync(CancellationToken ct) =>
        await PipeProtocol.ReadFrameAsync(_stream, ct);

    public ValueTask DisposeAsync()
    {
        try { _stream.Dispose(); } catch { }
        _owner?.Dispose();
        return default;
    }
}
