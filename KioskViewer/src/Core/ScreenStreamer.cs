using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using KioskViewer.Protocol;

namespace KioskViewer.Core;
/// <summary>
/// Turns captured bitmaps into encoded video messages: a bounded raw channel feeds one processing
/// loop, which encodes the newest frame and writes to an unbounded output channel gated by viewer
/// acks.
/// </summary>
public sealed class ScreenStreamer : IDisposable
{
    static readonly string LogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "KioskViewer_video.log");
    static void Log(string m) => KioskViewer.Core.FileLog.Write(LogPath, "[Streamer]", m);

    private readonly Func<int, int, IVideoEncoder> _encoderFactory;
    private readonly object _encoderLock = new();
    private volatile IVideoEncoder? _encoder;
    private int _srcW, _srcH;

    // Escalera de reintento de Init() del encoder:
    // nativo -> 16-alineado -> mitad. Si el rung en uso da error durante los
    // primeros frames, _ladderStart avanza la proxima recreacion.
    private int _ladderStart;   // 0=nativo, 1=16-alineado, 2=mitad
    private int _rungInUse;
    private long _framesWithEncoder;
    private DateTime _nextEncoderRetry = DateTime.MinValue;
    private DateTime _lastBacklogLog = DateTime.MinValue;
    private DateTime _lastAckLossLog = DateTime.MinValue;

    // Tope del canal de salida (encode -> _frameChannel): si el encoder produce mucho mas
    // rapido que la red, el canal sin limite acumula frames en memoria y el reader
    // los serializa a un WS que tapona el buffer de envio. Por encima de este
    // tope purgamos el exceso.
    private const int MaxQueuedFrames = 30;

    // Control de flujo por acks: tope de frames enviados sin ack del Viewer.
    // No se aplica hasta que llega el primer ack de este ciclo, para no
    // bloquear a un Viewer que no envia acks.
    private const int MaxInFlight = 3;
    // Failsafe del gate: si el ultimo ack tiene mas de 2 s con la ventana llena,
    // se asume el ack perdido y se libera el gate.
    private const int AckLossGuardMs = 2000;
    private long _lastAckedSeq;      // Interlocked; highest seq acked by viewer
    private volatile bool _ackSupported;
    private long _lastAckTicks;      // Environment.TickCount64 del ultimo ack
    private long _frameSequence;     // monotonic, assigned per encoded frame
    private readonly Channel<VideoFrameMsg> _frameChannel = Channel.CreateUnbounded<VideoFrameMsg>(new UnboundedChannelOptions { SingleReader = false, SingleWriter = true });

    // Raw frame channel - el capture manda bitmaps aca sin bloquear. Lo consume
    // RunProcessingLoopAsync y manda al encoder. "Last value wins": si el encoder
    // esta atrasado y el canal se llena, descartamos el mas viejo (el capture
    // tiene que seguir produciendo frames frescos).
    private readonly Channel<System.Drawing.Bitmap> _rawFrameChannel =
        Channel.CreateBounded<System.Drawing.Bitmap>(new BoundedChannelOptions(2)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        }, dropped => dropped.Dispose());

    private volatile int _currentFpsIdle = 10;
    private volatile int _currentFpsActive = 30;
    private DateTime _lastActivityTime = DateTime.MinValue;
    private string _sessionToken = "";

    public ScreenStreamer(Func<int, int, IVideoEncoder> encoderFactory) => _encoderFactory = encoderFactory;

    /// <summary>Lo llama el capture por cada frame. Sin bloqueos.</summary>
    public void EnqueueRawFrame(System.Drawing.Bitmap bitmap)
    {
        // With DropOldest a bounded TryWrite only fails once the writer is completed; the bitmap
        // is then disposed here because nobody else owns it.
        if (!_rawFrameChannel.Writer.TryWrite(bitmap))
            bitmap.Dispose();
    }

    public void SignalActivity()
    {
        _lastActivityTime = DateTime.UtcNow;
    }

    public void SetSessionToken(string token) => _sessionToken = token;
    public void SetTargetFps(int idle, int active)
    {
        _currentFpsIdle = System.Math.Clamp(idle, 1, 120);
        _currentFpsActive = System.Math.Clamp(active, 1, 120);
    }
    public void RequestKeyframe() => _encoder?.RequestKeyframe();
    public void DrainFrameChannel()
    {
        while (_frameChannel.Reader.TryRead(out _)) { }
    }
    public IAsyncEnumerable<VideoFrameMsg> ReadAllAsync(CancellationToken ct) => _frameChannel.Reader.ReadAllAsync(ct);

    public void OnFrameAck(long seq)
    {
        // Interlocked monotonic max: un ack viejo o fuera de orden no retrocede la ventana.
        long cur;
        // Retries the compare-exchange until it wins or seq is no longer greater, so concurrent
        // acks can only raise the value.
        do {
            cur = System.Threading.Interlocked.Read(ref _lastAckedSeq);
        } while (seq > cur && System.Threading.Interlocked.CompareExchange(ref _lastAckedSeq, seq, cur) != cur);
        // Refreshed even for a stale ack, since any ack shows the viewer is still responding to
        // the loss guard.
        System.Threading.Interlocked.Exchange(ref _lastAckTicks, System.Environment.TickCount64);
        _ackSupported = true;
    }

    public void ResetFlowControl()
    {
        // Anchor the window at the current frame count so the next cycle starts
        // independent of the previous one.
        Interlocked.Exchange(ref _lastAckedSeq, Interlocked.Read(ref _frameSequence));
        _ackSupported = false;
    }

    private bool IsFlowGated()
    {
        if (!_ackSupported) return false;                 // Viewer sin acks
        // Example: sequence 10 and last ack 8 gives 2 in flight, below 3, so encoding goes ahead;
        // at 11 the window is full.
        if (Interlocked.Read(ref _frameSequence) - Interlocked.Read(ref _lastAckedSeq) < MaxInFlight)
            return false;
        // Ventana llena: si el ultimo ack tiene menos de AckLossGuardMs de
        // antiguedad, seguir aplicando el tope.
        if (Environment.TickCount64 - Interlocked.Read(ref _lastAckTicks) <= AckLossGuardMs)
            return true;
        // Sin ack reciente con la ventana llena: asumimos ack perdido y liberamos el gate.
        Interlocked.Exchange(ref _lastAckedSeq, Interlocked.Read(ref _frameSequence));
        Interlocked.Exchange(ref _lastAckTicks, Environment.TickCount64);
        // Throttles the log to one line every 5 s while acks keep getting lost.
        if ((DateTime.UtcNow - _lastAckLossLog).TotalSeconds > 5) {
            _lastAckLossLog = DateTime.UtcNow;
            Log($"{AckLossGuardMs} ms sin ack con la ventana llena: se asume ack perdido y se libera el gate");
        }
        return false;
    }

    public async Task RunProcessingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Active rate for 3 s after the last SignalActivity; the initial MinValue means
                // the loop starts at the idle rate.
                int dynamicFps = (DateTime.UtcNow - _lastActivityTime).TotalSeconds < 3.0
                                    ? _currentFpsActive // Modo de alto refresco
                                    : _currentFpsIdle;  // Modo de ahorro

                // fps is clamped to 1..120, so the interval runs from about 8.3 ms up to 1000 ms;
                // at 30 fps it is about 33.3 ms.
                TimeSpan targetInterval = TimeSpan.FromMilliseconds(1000.0 / dynamicFps);
                DateTime nextFrameTime = DateTime.UtcNow + targetInterval;

                // Flow control: viewer queda atras -> no encodear hasta drenar
                // acks. El failsafe aplicado en IsFlowGated desatasca el stream
                // si los acks se perdieron.
                if (IsFlowGated()) { await Task.Delay(targetInterval, ct); continue; }

                // Espera acotada a un intervalo de frame (+50 ms) por un frame nuevo.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(targetInterval + TimeSpan.FromMilliseconds(50));
                try
                {
                    if (await _rawFrameChannel.Reader.WaitToReadAsync(timeoutCts.Token))
                    {
                        // Drain to the NEWEST raw frame: encoding a stale backlogged
                        // frame shows up as lag on the viewer.
                        System.Drawing.Bitmap? lastBitmap = null;
                        // Every bitmap but the last is disposed, because only the newest gets
                        // encoded.
                        while (_rawFrameChannel.Reader.TryRead(out var bitmap))
                        {
                            lastBitmap?.Dispose();
                            lastBitmap = bitmap;
                        }
                        if (lastBitmap != null)
                        using (lastBitmap)
                        {
                            // Encoder lazy: arranca con el size físico real del primer frame.
                            // Se recrea tras errores de Init() y con tamano nuevo de captura.
                            var enc = EnsureEncoder(lastBitmap.Width, lastBitmap.Height);
                            if (enc != null)
                            {
                                // Backlog cap del canal de salida: si el reader (serializacion
                                // a WS) no drena al ritmo que el encoder produce, el canal sin
                                // limite acumula frames en memoria. Drop de todo y resync con
                                // IDR: los frames viejos ya no tienen valor visual. Chequeo solo
                                // con frame fresco en mano.
                                if (_frameChannel.Reader.CanCount && _frameChannel.Reader.Count > MaxQueuedFrames)
                                {
                                    DrainFrameChannel();
                                    // After dropping queued frames, the next unit sent has to be a
                                    // keyframe or the viewer cannot decode what follows.
                                    enc.RequestKeyframe();
                                    if ((DateTime.UtcNow - _lastBacklogLog).TotalSeconds > 5)
                                    {
                                        _lastBacklogLog = DateTime.UtcNow;
                                        Log($"backlog > {MaxQueuedFrames} frames (enlace lento): cola purgada + resync IDR");
                                    }
                                }
                                foreach (var unit in enc.EncodeFrame(lastBitmap, false))
                                {
                                    var msg = new VideoFrameMsg
                                    {
                                        SessionToken = _sessionToken,
                                        TimestampUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                        SequenceNumber = Interlocked.Increment(ref _frameSequence),
                                        Data = unit.Data,
                                        IsKeyframe = unit.IsKeyframe,
                                        Width = enc.Width,
                                        Height = enc.Height,
                                        Codec = 1
                                    };
                                    // The output channel is unbounded, so TryWrite only fails once
                                    // it is completed at Dispose.
                                    _frameChannel.Writer.TryWrite(msg);
                                }
                                // Counts frames since the encoder was created; the catch uses it
                                // to decide whether the current rung failed early.
                                _framesWithEncoder++;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Timeout sin frame nuevo: se sigue esperando en la proxima vuelta.
                }

                // Rate limit: esperar hasta nextFrameTime.
                var remaining = nextFrameTime - DateTime.UtcNow;
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Log("error de encode: " + ex.Message + " -> se recreara el encoder");
                Console.WriteLine($"[ScreenStreamer] Error: {ex.Message}");
                // Init failed on the rung in use early on => drop that rung in the next recreation.
                if (_encoder != null && _framesWithEncoder < 30)
                    _ladderStart = Math.Min(_rungInUse + 1, 2);
                // El encoder se recreara lazy en el siguiente frame.
                DisposeEncoder();
                // Short pause so a failure that repeats does not spin the loop; cancellation
                // during the delay ends the loop.
                try { await Task.Delay(100, ct); } catch { break; }
            }
        }
    }

    private IVideoEncoder? EnsureEncoder(int srcW, int srcH)
    {
        var cur = _encoder;
        // The encoder is reused only while the source size is unchanged; any size change rebuilds
        // it and resets the ladder to native.
        if (cur != null && srcW == _srcW && srcH == _srcH) return cur;
        if (cur != null)
        {
            Log($"tamano de captura cambio {_srcW}x{_srcH} -> {srcW}x{srcH}: recreando encoder");
            _ladderStart = 0;
            DisposeEncoder();
        }
        // Cooldown tras fallo total de Init: evita reintentar en cada frame con el mismo error.
        if (DateTime.UtcNow < _nextEncoderRetry) return null;

        var (encW, encH) = ComputeEncodeSize(srcW, srcH);
        // Escalera: tamano calculado -> mismo tamano alineado a 16 -> mitad alineada a 16.
        var rungs = new[] { (w: encW, h: encH, label: "nativo"),
                            (w: Align16Down(encW), h: Align16Down(encH), label: "16-alineado"),
                            (w: Align16Down(encW / 2), h: Align16Down(encH / 2), label: "mitad") };
        // Starts at the rung the failure history chose; later rungs are still tried if that one
        // also fails.
        for (int i = Math.Min(_ladderStart, rungs.Length - 1); i < rungs.Length; i++)
        {
            var r = rungs[i];
            try
            {
                var enc = _encoderFactory(r.w, r.h);
                // A half-built encoder is disposed before rethrowing so the next rung does not
                // leak it.
                try { enc.Init(); }
                catch { try { enc.Dispose(); } catch { } throw; }
                // Published under the lock so DisposeEncoder cannot read and clear it halfway
                // through.
                lock (_encoderLock) { _encoder = enc; }
                _srcW = srcW; _srcH = srcH;
                _rungInUse = i;
                _framesWithEncoder = 0;
                _nextEncoderRetry = DateTime.MinValue;
                Log($"encoder listo ({r.label}): captura {srcW}x{srcH} -> encode {enc.Width}x{enc.Height}");
                return enc;
            }
            catch (Exception ex)
            {
                Log($"encoder Init fallo ({r.label}, {r.w}x{r.h}): {ex.Message}");
            }
        }
        // All rungs failed: wait 2 s before the next attempt.
        _nextEncoderRetry = DateTime.UtcNow.AddSeconds(2);
        return null;
    }

    /// <summary>Resize to <=1920x1080 keeping aspect, dims rounded to even (encoders
    /// require even dims). Returns the source dims if already <= limit.</summary>
    private static (int w, int h) ComputeEncodeSize(int srcW, int srcH)
    {
        int srcLong = Math.Max(srcW, srcH), srcShort = Math.Min(srcW, srcH);
        const int limLong = 1920;
        const int limShort = 1080;
        // Example: 3840x2160 gives scale min(0.5, 0.5) = 0.5, so 1920x1080; for portrait 1080x1920
        // the long and short sides swap roles and nothing is scaled.
        double scale = Math.Min(1.0, Math.Min((double)limLong / srcLong, (double)limShort / srcShort));
        // & ~1 clears the low bit so the size is even, and Max keeps it at least 2 for tiny
        // sources.
        int encW = Math.Max(2, ((int)Math.Round(srcW * scale)) & ~1);
        int encH = Math.Max(2, ((int)Math.Round(srcH * scale)) & ~1);
        return (encW, encH);
    }

    // Alinea hacia abajo a multiplo de 16 (minimo 16).
    private static int Align16Down(int v) => Math.Max(16, v & ~15);

    /// <summary>Drop the encoder so the next frame recreates it.</summary>
    private void DisposeEncoder()
    {
        IVideoEncoder? e;
        // Swapped out under the lock so the encoder is disposed only once even if callers race.
        lock (_encoderLock) { e = _encoder; _encoder = null; }
        try { e?.Dispose(); } catch (Exception ex) { Log("dispose encoder: " + ex.Message); }
    }

    public void Dispose()
    {
        // Completing both writers ends ReadAllAsync for consumers and makes later EnqueueRawFrame
        // calls dispose their bitmap.
        _frameChannel.Writer.TryComplete();
        _rawFrameChannel.Writer.TryComplete();
        DisposeEncoder();
    }
}
