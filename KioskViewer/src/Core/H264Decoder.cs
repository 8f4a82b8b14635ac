using System;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace KioskViewer.Core;

// Decoder H.264 usando Media Foundation, en modo SINCRONICO como H264Encoder: ProcessInput por
// unidad Annex-B y drenar hasta que el MFT pida mas entrada. Salida NV12 recortada al tamano del
// frame (el MFT puede entregar alto alineado a 16, p.ej. 1088 para 1080).
public sealed class H264Decoder : IDisposable
{
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = -1072861838;
    private const int MF_E_TRANSFORM_STREAM_CHANGE = -1072861855;
    private const int MF_E_NO_MORE_TYPES = -1072875847;
    private const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    private const int MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;
    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x1;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x40;

    private IMFTransform? _mft;
    private bool _outputProvidesSamples;
    private int _outputBufferSize;
    private int _outWidth, _outHeight; // tamano del tipo de salida actual (0 = aun desconocido)
    private long _frameIndex;

    public void Init()
    {
        MediaFoundationStartup.Ensure();
        _mft = CreateSyncDecoderMft();
        MediaFoundationStartup.TrySetLowLatency(_mft);

        using (IMFMediaType inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            _mft.SetInputType(0, inType, 0);
        }
        SetNv12OutputType();

        _mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
        _mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
        Log("Init OK");
    }

    /// <summary>Decodifica una unidad; devuelve el ultimo frame NV12 (width x height) que salio,
    /// o null si el MFT todavia no entrego ninguno.</summary>
    public byte[]? Decode(byte[] unit, int width, int height)
    {
        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(unit.Length);
        buffer.Lock(out IntPtr ptr, out int _, out int _);
        Marshal.Copy(unit, 0, ptr, unit.Length);
        buffer.Unlock();
        buffer.CurrentLength = unit.Length;

        using IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = _frameIndex++;
        _mft!.ProcessInput(0, sample, 0);

        byte[]? last = null;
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
                    allocatedSample = MediaFactory.MFCreateSample();
                    allocatedBuffer = MediaFactory.MFCreateMemoryBuffer(_outputBufferSize);
                    allocatedSample.AddBuffer(allocatedBuffer);
                }
                output = new OutputDataBuffer { StreamID = 0, Sample = allocatedSample };
                var hr = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);

                if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT)
                    break;

                // El decoder avisa el tamano real del stream: se vuelve a fijar la salida NV12.
                if (hr.Code == MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    if (++streamChanges > 4)
                        throw new InvalidOperationException("stream change persistente del decoder");
                    SetNv12OutputType();
                    continue;
                }

                hr.CheckError();

                IMFMediaBuffer dataBuffer = (_outputProvidesSamples ? output.Sample : allocatedSample)!.ConvertToContiguousBuffer();
                dataBuffer.Lock(out IntPtr p, out _, out int currentLen);
                try
                {
                    var raw = new byte[currentLen];
                    Marshal.Copy(p, raw, 0, currentLen);
                    last = Crop(raw, width, height);
                }
                finally
                {
                    dataBuffer.Unlock();
                    dataBuffer.Dispose();
                }
            }
            finally
            {
                if (_outputProvidesSamples)
                    output.Sample?.Dispose();
                allocatedBuffer?.Dispose();
                allocatedSample?.Dispose();
            }
        }
        return last;
    }

    // Copia el rectangulo width x height de un NV12 de _outWidth x _outHeight.
    private byte[] Crop(byte[] raw, int width, int height)
    {
        int srcW = _outWidth > 0 ? _outWidth : width;
        int srcH = _outHeight > 0 ? _outHeight : height;
        if (srcW == width && srcH == height) return raw;
        var nv12 = new byte[width * height * 3 / 2];
        for (int y = 0; y < height; y++)
            Buffer.BlockCopy(raw, y * srcW, nv12, y * width, width);
        for (int y = 0; y < height / 2; y++)
            Buffer.BlockCopy(raw, srcW * srcH + y * srcW, nv12, width * height + y * width, width);
        return nv12;
    }

    private void SetNv12OutputType()
    {
        for (int i = 0; ; i++)
        {
            var hr = _mft!.GetOutputAvailableType(0, i, out IMFMediaType? type);
            if (hr.Code == MF_E_NO_MORE_TYPES)
                throw new NotSupportedException("El decoder H.264 no ofrece salida NV12.");
            hr.CheckError();
            using (type)
            {
                if (type!.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12) continue;
                _mft.SetOutputType(0, type, 0);
                // Antes del primer frame el tipo puede no traer tamano.
                try
                {
                    ulong size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                    _outWidth = (int)(size >> 32);
                    _outHeight = (int)(size & 0xFFFFFFFF);
                }
                catch { _outWidth = _outHeight = 0; }
                break;
            }
        }
        OutputStreamInfo info = _mft.GetOutputStreamInfo(0);
        _outputProvidesSamples =
            (info.Flags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        _outputBufferSize = Math.Max(info.Size, _outWidth * _outHeight * 3 / 2);
    }

    private static IMFTransform CreateSyncDecoderMft()
    {
        var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
        var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 };
        MediaFactory.MFTEnumEx(
            TransformCategoryGuids.VideoDecoder,
            MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER,
            input, output,
            out IntPtr pActivates, out uint count);
        if (count == 0 || pActivates == IntPtr.Zero)
            throw new NotSupportedException("No se encontro un MFT decoder H.264 (sync).");
        try
        {
            IMFTransform? mft = null;
            for (uint i = 0; i < count; i++)
            {
                using var activate = new IMFActivate(Marshal.ReadIntPtr(pActivates, (int)i * IntPtr.Size));
                if (mft is null)
                    activate.ActivateObject<IMFTransform>(IID_IMFTransform, out mft);
            }
            return mft!;
        }
        finally { Marshal.FreeCoTaskMem(pActivates); }
    }

    private static void Log(string m) => FileLog.Write(LogPath, "[H264Dec]", m);
    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "KioskViewer_video.log");
    private static readonly Guid IID_IMFTransform = new Guid("BF94C121-5B05-4E6F-8000-BA598961414D");

    public void Dispose()
    {
        try
        {
            _mft?.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero);
            _mft?.ProcessMessage(TMessageType.MessageNotifyEndStreaming, UIntPtr.Zero);
        }
        catch { }
        _mft?.Dispose();
        MediaFoundationStartup.Release();
    }
}
