using System;
using System.Threading;
using System.Threading.Tasks;
using KioskViewer.Core;
using KioskViewer.Protocol;
using MessagePack;

namespace KioskViewer.Agent;

/// <summary>
/// Una sesión con un Viewer ya autenticado: captura y vídeo a pedido, entrada,
/// combinaciones, ventanas y portapapeles. Termina cuando el canal se cae o llega
/// SessionEnd.
/// </summary>
internal sealed class AgentSession : IDisposable
{
    private readonly IMessageChannel _channel;
    private readonly string? _sasToken;
    private readonly int _workerPort;
    private readonly ClipboardSync _clipboard;
    private ScreenStreamer? _streamer;
    private GdiScreenCapture? _capture;
    private CancellationTokenSource? _captureCts;
    private Task? _processing;

    public AgentSession(IMessageChannel channel, string? sasToken, int workerPort)
    {
        _channel = channel;
        _sasToken = sasToken;
        _workerPort = workerPort;
        _clipboard = new ClipboardSync((type, msg) => _channel.SendAsync(type, msg, CancellationToken.None).AsTask());
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (true)
        {
            var (type, payload) = await _channel.ReceiveAsync(ct);
            if (type == MessageType.SessionEnd) return;
            // Un mensaje que falla no corta la sesión.
            try { await HandleAsync(type, payload, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AgentProgram.Log($"{type}: {ex.Message}");
            }
        }
    }

    private async Task HandleAsync(MessageType type, byte[] payload, CancellationToken ct)
    {
        switch (type)
        {
            case MessageType.StartCapture:
                StartCapture(MessagePackSerializer.Deserialize<StartCaptureMsg>(payload), ct);
                var screen = GdiScreenCapture.Bounds;
                await _channel.SendAsync(MessageType.AgentReady, new AgentReadyMsg
                {
                    ScreenWidth = screen.Width,
                    ScreenHeight = screen.Height,
                    TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                }, ct);
                break;
            case MessageType.StopCapture:
                StopCapture();
                break;
            case MessageType.FrameAck:
                _streamer?.OnFrameAck(MessagePackSerializer.Deserialize<FrameAckMsg>(payload).SequenceNumber);
                break;
            case MessageType.MouseMove:
                var move = MessagePackSerializer.Deserialize<MouseMoveMsg>(payload);
                Activity();
                InputInjector.MouseMove(move.RelX, move.RelY);
                break;
            case MessageType.MouseClick:
                Activity();
                InputInjector.MouseClick(MessagePackSerializer.Deserialize<MouseClickMsg>(payload));
                break;
            case MessageType.MouseScroll:
                Activity();
                InputInjector.MouseScroll(MessagePackSerializer.Deserialize<MouseScrollMsg>(payload));
                break;
            case MessageType.KeyPress:
                var down = MessagePackSerializer.Deserialize<KeyPressMsg>(payload);
                Activity();
                InputInjector.Key(down.VirtualKeyCode, down.ScanCode, down.IsExtendedKey, false);
                break;
            case MessageType.KeyRelease:
                var up = MessagePackSerializer.Deserialize<KeyReleaseMsg>(payload);
                Activity();
                InputInjector.Key(up.VirtualKeyCode, up.ScanCode, up.IsExtendedKey, true);
                break;
            case MessageType.KeyCombo:
                Activity();
                var combo = MessagePackSerializer.Deserialize<KeyComboMsg>(payload).Combo;
                var result = await InputInjector.ComboAsync(combo, _sasToken, _workerPort);
                AgentProgram.Log($"combo {combo}: {(result.Ok ? "ok" : "fallo")} {result.Message}");
                break;
            case MessageType.WindowListRequest:
                WindowListMsg list;
                try { list = WindowManager.ListWindows(); }
                catch (Exception ex) { AgentProgram.Log("ventanas: " + ex.Message); list = new WindowListMsg(); }
                await _channel.SendAsync(MessageType.WindowListResponse, list, ct);
                break;
            case MessageType.CloseWindow:
                await _channel.SendAsync(MessageType.ActionResult,
                    WindowManager.CloseWindow(MessagePackSerializer.Deserialize<CloseWindowMsg>(payload).Hwnd), ct);
                break;
            case MessageType.KillProcess:
                await _channel.SendAsync(MessageType.ActionResult,
                    WindowManager.KillProcess(MessagePackSerializer.Deserialize<KillProcessMsg>(payload).Pid), ct);
                break;
            case MessageType.ClipboardText:
            case MessageType.ClipboardFiles:
            case MessageType.ClipboardFileChunk:
            case MessageType.ClipboardFilesEnd:
                _clipboard.HandleIncoming(type, payload);
                break;
        }
    }

    private void Activity()
    {
        _streamer?.SignalActivity();
        _capture?.SignalActivity();
    }

    private void StartCapture(StartCaptureMsg msg, CancellationToken ct)
    {
        StopCapture();
        int fps = Math.Clamp(msg.TargetFpsActive, 1, 60);
        var streamer = new ScreenStreamer((w, h) => new H264Encoder(w, h, fps));
        streamer.SetSessionToken(msg.SessionToken);
        streamer.SetTargetFps(msg.TargetFpsIdle, msg.TargetFpsActive);
        _captureCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _captureCts.Token;
        _processing = streamer.RunProcessingLoopAsync(token);
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var frame in streamer.ReadAllAsync(token))
                    await _channel.SendAsync(MessageType.VideoFrame, frame, token);
            }
            catch { /* fin de captura o canal caído */ }
        });
        _capture = new GdiScreenCapture(streamer);
        _capture.StartAsync(msg.TargetFpsIdle, msg.TargetFpsActive, token);
        _streamer = streamer;
    }

    private void StopCapture()
    {
        _capture?.Stop();
        _captureCts?.Cancel();
        // El encoder se libera recién cuando el bucle de proceso salió.
        try { _processing?.Wait(2000); } catch { }
        _streamer?.Dispose();
        _capture = null;
        _streamer = null;
        _processing = null;
    }

    public void Dispose()
    {
        StopCapture();
        _clipboard.Dispose();
    }
}
