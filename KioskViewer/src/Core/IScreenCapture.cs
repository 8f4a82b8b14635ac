using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace KioskViewer.Core;

public interface IScreenCapture
{
    Task StartAsync(int fpsIdle, int fpsActive, CancellationToken ct);
    void Stop();
}

/// <summary>
/// EncodeFrame may return several units per frame, and each one becomes a separate sequenced
/// message.
/// </summary>
public interface IVideoEncoder : System.IDisposable
{
    int Width { get; }
    int Height { get; }
    void Init();
    List<EncodedUnit> EncodeFrame(Bitmap frame, bool forceKeyframe = false);
    void RequestKeyframe();
}
