/*
 * Encodes Bitmap frames to H.264 through a synchronous Media Foundation encoder transform (MFT).
 * Init must run before EncodeFrame: it creates the MFT, sets the output type and then the input
 * type, reads the output buffer requirements and starts streaming. Each EncodeFrame call converts
 * the frame into the shared NV12 buffer and wraps it in a timestamped sample. It feeds the sample
 * to the MFT, then calls DrainOutput, which pulls every ready output and copies it into an
 * EncodedUnit. Each unit is flagged by scanning its NAL headers with IsKeyframe. Dispose signals
 * end of stream and releases the transform and converter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace KioskViewer.Core;

// Encoder H.264 usando Media Foundation, en modo SINCRONICO. No usamos eventos
// (BeginGetEvent): en modo sincronico el bucle es determinista: ProcessInput por frame
// y drenar hasta que el MFT pida mas entrada.
public sealed class H264Encoder : IVideoEncoder, IDisposable
{
    /// <summary>
    /// HRESULT codes compared against hr.Code in DrainOutput: NEED_MORE_INPUT ends a drain, and
    /// STREAM_CHANGE retries the pull.
    /// </summary>
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = -1072861838;
    private const int MF_E_TRANSFORM_STREAM_CHANGE = -1072861855;
    /// <summary>
    /// If either flag is set on the output stream, DrainOutput lets the MFT supply the output
    /// sample instead of allocating one.
    /// </summary>
    private const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    private const int MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;
    /// <summary>
    /// Enumeration flags for MFTEnumEx, limiting results to synchronous transforms.
    /// </summary>
    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x1;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x40;

    public int Width => _width;
    public int Height => _height;

    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly int _bitrate;
    private readonly long _frameDuration; // en unidades de 100ns

    /// <summary>
    /// One NV12 scratch buffer is reused by every EncodeFrame call, so calls must not overlap.
    /// </summary>
    private readonly byte[] _nv12;
    private readonly ColorConverter _converter;

    /// <summary>
    /// Null until Init, and EncodeFrame dereferences it with !, so Init has to come first.
    /// </summary>
    private IMFTransform? _mft;
    private int _inputStreamId;
    private int _outputStreamId;
    private bool _outputProvidesSamples;
    private int _outputBufferSize;

    private long _frameIndex;
    /// <summary>
    /// Set by RequestKeyframe and read and cleared by the next EncodeFrame; volatile so a set from
    /// another thread is observed.
    /// </summary>
    private volatile bool _pendingKeyframe;

    public H264Encoder(int width = 1920, int height = 1080, int fps = 60, int bitrate = 12_000_000)
    {
        // Rounds down to an even size of at least 2, as NV12 halves chroma resolution: 1921
        // becomes 1920 and 1 becomes 2.
        _width = Math.Max(2, width & ~1);
        _height = Math.Max(2, height & ~1);
        _fps = fps;
        _bitrate = bitrate;
        // Integer division, so at 60 fps this is 166,666 units per frame; fps of 0 throws
        // DivideByZeroException here.
        _frameDuration = 10_000_000L / fps;
        _converter = new ColorConverter(_width, _height);
        _nv12 = new byte[_converter.Nv12ByteSize];
    }

    public void Init()
    {
        MediaFoundationStartup.Ensure();

        // MFT H.264 encoder en modo sincronico: se crea una instancia nueva en cada Init.
        _mft = CreateSyncEncoderMft();

        // Low latency.
        MediaFoundationStartup.TrySetLowLatency(_mft);

        _inputStreamId = 0;
        _outputStreamId = 0;

        // Tipo de SALIDA (H264) primero.
        using (IMFMediaType outType = MediaFactory.MFCreateMediaType())
        {
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_bitrate);
            // Pack puts width in the high 32 bits and height in the low 32 bits, so 1920x1080
            // becomes (1920 << 32) | 1080.
            outType.Set(MediaTypeAttributeKeys.FrameSize, Pack((uint)_width, (uint)_height));
            outType.Set(MediaTypeAttributeKeys.FrameRate, Pack((uint)_fps, 1));
            outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            outType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 77u); // Main profile
            // Requests a keyframe every 2*fps frames; errors are swallowed so encoders that reject
            // the attribute still initialize.
            try { outType.Set(MF_MT_MAX_KEYFRAME_SPACING_GUID, (uint)(_fps * 2)); } catch { }
            _mft.SetOutputType(_outputStreamId, outType, 0);
        }

        // Tipo de ENTRADA NV12 (con las mismas dimensiones y framerate que la salida).
        using (IMFMediaType inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, NV12);
            inType.Set(MediaTypeAttributeKeys.FrameSize, Pack((uint)_width, (uint)_height));
            inType.Set(MediaTypeAttributeKeys.FrameRate, Pack((uint)_fps, 1));
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            _mft.SetInputType(_inputStreamId, inType, 0);
        }

        OutputStreamInfo outInfo = _mft.GetOutputStreamInfo(_outputStreamId);
        _outputProvidesSamples =
            (outInfo.Flags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        // Output buffers are at least width*height bytes, for example 2,073,600 at 1920x1080, and
        // are used only when this class allocates output samples.
        _outputBufferSize = Math.Max(outInfo.Size, _width * _height);

        // Both messages must reach the MFT before the first ProcessInput call.
        _mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
        _mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);

        Log($"Init OK: {_width}x{_height} @{_fps}fps {_bitrate / 1000}kbps (outBuf={_outputBufferSize})");
    }

    /// <summary>
    /// Only sets a flag; the flush takes effect at the next EncodeFrame.
    /// </summary>
    public void RequestKeyframe() => _pendingKeyframe = true;
    private static void Log(string m) => FileLog.Write(LogPath, "[H264Enc]", m);

    public List<EncodedUnit> EncodeFrame(Bitmap frame, bool forceKeyframe = false)
    {
        var result = new List<EncodedUnit>();

        if (forceKeyframe || _pendingKeyframe)
        {
            _pendingKeyframe = false;
            try
            {
                // Flushing discards the frames queued inside the MFT, and StartOfStream resumes
                // streaming; a failure is only logged.
                _mft!.ProcessMessage(TMessageType.MessageCommandFlush, UIntPtr.Zero);
                _mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log("flush para IDR fallo (se continua): " + ex.Message);
            }
        }

        _converter.BgraToNv12(frame, _nv12);

        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(_nv12.Length);
        buffer.Lock(out IntPtr ptr, out int _, out int _);
        Marshal.Copy(_nv12, 0, ptr, _nv12.Length);
        buffer.Unlock();
        buffer.CurrentLength = _nv12.Length;

        using IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // The timestamp comes from the frame counter, so frame 3 at 60 fps gets 3 * 166,666 =
        // 499,998.
        sample.SampleTime = _frameIndex * _frameDuration;
        sample.SampleDuration = _frameDuration;
        _frameIndex++;

        _mft!.ProcessInput(_inputStreamId, sample, 0);
        // Draining right after each input means the list can be empty while the encoder is still
        // buffering frames.
        DrainOutput(result);
        return result;
    }

    private void DrainOutput(List<EncodedUnit> result)
    {
        // Counts stream-change retries within one drain; a fifth one throws instead of looping
        // forever.
        int streamChanges = 0;
        while (true)
        {
            IMFSample? allocatedSample = null;
            IMFMediaBuffer? allocatedBuffer = null;
            OutputDataBuffer output = new OutputDataBuffer();
            try
            {
                if (!_outputProvidesSamples)
                {
                    // This side allocates a fresh sample and buffer on every loop pass, sized by
                    // _outputBufferSize.
                    allocatedSample = MediaFactory.MFCreateSample();
                    allocatedBuffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
                    allocatedSample.AddBuffer(allocatedBuffer);
                }

                output = new OutputDataBuffer { StreamID = _outputStreamId, Sample = allocatedSample };
                var hr = _mft!.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);

                // The normal way out: all ready output has been collected.
                if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT)
                    break;

                if (hr.Code == MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    if (++streamChanges > 4)
                        throw new InvalidOperationException("stream change persistente del encoder");
                    continue;
                }

                // Any other failure HRESULT throws here, after the finally block releases the
                // samples.
                hr.CheckError();

                // Copies currentLen bytes, the filled length, not the buffer capacity.
                IMFMediaBuffer dataBuffer = (_outputProvidesSamples ? output.Sample : allocatedSample)!.ConvertToContiguousBuffer();
                dataBuffer.Lock(out IntPtr p, out _, out int currentLen);
                byte[] unit;
                try
                {
                    unit = new byte[currentLen];
                    Marshal.Copy(p, unit, 0, currentLen);
                }
                finally
                {
                    dataBuffer.Unlock();
                    dataBuffer.Dispose();
                }
                result.Add(new EncodedUnit(unit, IsKeyframe(unit)));
            }
            finally
            {
                // Runs on every pass, including continue and break, releasing whichever sample
                // this iteration used.
                if (_outputProvidesSamples)
                    output.Sample?.Dispose();
                allocatedBuffer?.Dispose();
                allocatedSample?.Dispose();
            }
        }
    }

    // Detecta NAL IDR (5) o SPS (7) en el stream Annex-B de la unidad.
    private static bool IsKeyframe(byte[] d)
    {
        // Matches three-byte start codes, so a four-byte 00 00 00 01 is found one byte later; for
        // 00 00 00 01 65 the match is at i=1 and 0x65 & 0x1F = 5 returns true.
        for (int i = 0; i + 4 < d.Length; i++)
        {
            if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1)
            {
                int nt = d[i + 3] & 0x1F;
                if (nt == 5 || nt == 7) return true;
                // Together with the loop's i++, this skips past the start code just matched.
                i += 2;
            }
        }
        return false;
    }

    /// <summary>
    /// Enumerates synchronous encoders that take NV12 and produce H.264, and throws
    /// NotSupportedException if there are none.
    /// </summary>
    private static IMFTransform CreateSyncEncoderMft()
    {
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = NV12 };
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
        MediaFactory.MFTEnumEx(
            TransformCategoryGuids.VideoEncoder,
            MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER,
            input, output,
            out IntPtr pActivates, out uint count);
        if (count == 0 || pActivates == IntPtr.Zero)
            throw new NotSupportedException("No se encontro un MFT encoder H.264 (sync).");
        try
        {
            IMFTransform? mft = null;
            for (uint i = 0; i < count; i++)
            {
                // Cada IMFActivate se libera explicitamente; solo se activa el primero.
                using var activate = new IMFActivate(Marshal.ReadIntPtr(pActivates, (int)i * IntPtr.Size));
                if (mft is null)
                    activate.ActivateObject<IMFTransform>(IID_IMFTransform, out mft);
            }
            return mft!;
        }
        finally { Marshal.FreeCoTaskMem(pActivates); }
    }

    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "KioskViewer_video.log");

    private static readonly Guid MF_MT_MAX_KEYFRAME_SPACING_GUID =
        new Guid("C16EB52B-73A1-476F-8D62-839D6A020652");

    /// <summary>
    /// Combines two 32-bit values into one 64-bit attribute, hi in the upper half.
    /// </summary>
    private static ulong Pack(uint hi, uint lo) => ((ulong)hi << 32) | lo;

    private static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
    private static readonly Guid IID_IMFTransform = new Guid("BF94C121-5B05-4E6F-8000-BA598961414D");

    public void Dispose()
    {
        try
        {
            // End-of-stream errors are ignored so that disposal of the transform and converter
            // still happens.
            _mft?.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero);
            _mft?.ProcessMessage(TMessageType.MessageNotifyEndStreaming, UIntPtr.Zero);
        }
        catch { }
        _mft?.Dispose();
        _converter.Dispose();
        MediaFoundationStartup.Release();
    }
}
