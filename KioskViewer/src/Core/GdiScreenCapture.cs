using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace KioskViewer.Core;

/// <summary>
/// Captura de la pantalla principal con GDI (CopyFromScreen). Cada bitmap va al
/// ScreenStreamer, que se queda con el más nuevo. Ritmo activo durante 3 s tras
/// la última entrada del Viewer, ritmo idle el resto.
/// </summary>
public sealed class GdiScreenCapture : IScreenCapture
{
    private readonly ScreenStreamer _streamer;
    private CancellationTokenSource? _cts;
    private DateTime _lastActivity = DateTime.MinValue;

    public GdiScreenCapture(ScreenStreamer streamer) => _streamer = streamer;

    public static Rectangle Bounds => Screen.PrimaryScreen.Bounds;

    public void SignalActivity() => _lastActivity = DateTime.UtcNow;

    public Task StartAsync(int fpsIdle, int fpsActive, CancellationToken ct)
    {
        Stop();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                int fps = (DateTime.UtcNow - _lastActivity).TotalSeconds < 3 ? fpsActive : fpsIdle;
                try
                {
                    var r = Bounds;
                    var bmp = new Bitmap(r.Width, r.Height);
                    using (var g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    _streamer.EnqueueRawFrame(bmp);
                }
                catch (Exception ex) { FileLog.Write(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "KioskViewer_video.log"), "[Capture]", ex.Message); }
                try { await Task.Delay(1000 / Math.Clamp(fps, 1, 120), token); }
                catch (OperationCanceledException) { break; }
            }
        });
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }
}
