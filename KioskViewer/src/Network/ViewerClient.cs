using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using KioskViewer.Core;
using KioskViewer.Protocol;
using MessagePack;

namespace KioskViewer.Network;

/// <summary>
/// Lado Viewer de una sesión: bucle de lectura del canal, decodifica cada
/// VideoFrame a NV12 (y lo confirma con FrameAck) y reparte el resto de
/// mensajes del agente en eventos. Los eventos llegan desde el hilo de lectura.
/// </summary>
public sealed class ViewerClient : IAsyncDisposable
{
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "KioskViewer_video.log");

    private readonly IMessageChannel _channel;
    private readonly CancellationTokenSource _cts = new();
    private Task _readLoop = Task.CompletedTask;
    private H264Decoder? _decoder;
    private int _disconnected;

    public event Action<byte[], int, int>? OnNv12Decoded;
    public event Action<MessageType, byte[]>? OnClipboardMessage;
    public event Action<int, int>? OnAgentReady;
    public event Action<WindowListMsg>? OnWindowList;
    public event Action<ActionResultMsg>? OnActionResult;
    public event Action? OnDisconnected;

    /// <summary>Motivo que dio el otro extremo con SessionEnd (null si el canal sólo se cayó).</summary>
    public string? EndReason { get; private set; }
    /// <summary>Se decodificó al menos un frame en esta sesión.</summary>
    public bool FrameSeen { get; private set; }

    public ViewerClient(IMessageChannel channel) => _channel = channel;

    public Task SendCommandAsync<T>(MessageType type, T message, CancellationToken ct = default) =>
        _channel.SendAsync(type, message, ct).AsTask();

    public void Start(CancellationToken ct)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        _readLoop = Task.Run(() => ReadLoopAsync(linked.Token));
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = await _channel.ReceiveAsync(ct);
                switch (type)
                {
                    case MessageType.VideoFrame:
                        await HandleFrameAsync(MessagePackSerializer.Deserialize<VideoFrameMsg>(payload), ct);
                        break;
                    case MessageType.AgentReady:
                        var ready = MessagePackSerializer.Deserialize<AgentReadyMsg>(payload);
                        OnAgentReady?.Invoke(ready.ScreenWidth, ready.ScreenHeight);
                        break;
                    case MessageType.WindowListResponse:
                        OnWindowList?.Invoke(MessagePackSerializer.Deserialize<WindowListMsg>(payload));
                        break;
                    case MessageType.ActionResult:
                        OnActionResult?.Invoke(MessagePackSerializer.Deserialize<ActionResultMsg>(payload));
                        break;
                    case MessageType.ClipboardText:
                    case MessageType.ClipboardFiles:
                    case MessageType.ClipboardFileChunk:
                    case MessageType.ClipboardFilesEnd:
                        OnClipboardMessage?.Invoke(type, payload);
                        break;
                    case MessageType.SessionEnd:
                        var reason = MessagePackSerializer.Deserialize<SessionEndMsg>(payload).Reason;
                        EndReason = string.IsNullOrWhiteSpace(reason) ? "El equipo remoto terminó la sesión." : reason;
                        return;
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FileLog.Write(LogPath, "[Viewer]", "canal cerrado: " + ex.Message);
        }
        catch { }
        finally
        {
            if (Interlocked.Exchange(ref _disconnected, 1) == 0)
                OnDisconnected?.Invoke();
        }
    }

    private async Task HandleFrameAsync(VideoFrameMsg frame, CancellationToken ct)
    {
        try
        {
            // Tras un error el decoder se recrea, y sólo desde un keyframe.
            if (_decoder == null && frame.IsKeyframe)
            {
                _decoder = new H264Decoder();
                _decoder.Init();
            }
            byte[]? nv12 = _decoder?.Decode(frame.Data, frame.Width, frame.Height);
            if (nv12 != null)
            {
                FrameSeen = true;
                OnNv12Decoded?.Invoke(nv12, frame.Width, frame.Height);
            }
        }
        catch (Exception ex)
        {
            FileLog.Write(LogPath, "[Viewer]", "decode fallo (se espera keyframe): " + ex.Message);
            _decoder?.Dispose();
            _decoder = null;
        }
        // El ack libera la ventana de control de flujo del agente.
        await SendCommandAsync(MessageType.FrameAck, new FrameAckMsg { SequenceNumber = frame.SequenceNumber }, ct);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await _channel.DisposeAsync();
        try { await _readLoop; } catch { }
        _decoder?.Dispose();
        _decoder = null;
        _cts.Dispose();
    }
}
