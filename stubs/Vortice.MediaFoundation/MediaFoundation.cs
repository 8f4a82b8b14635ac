// Stand-in for the Vortice.MediaFoundation package (Media Foundation is not served and does not
// exist on this machine). Only the types and members KioskViewer calls. The two transforms it
// enumerates, the H.264 encoder and decoder, hand the work on to Debian's libavcodec (LibAv.cs).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

/// <summary>
/// Imitates part of Vortice.MediaFoundation. Attributes live in a dictionary and buffers in
/// unmanaged memory, and a sample's contiguous buffer is a new copy of all its buffers.
/// IMFTransform reduces ProcessInput and ProcessOutput to byte-array Input and Output calls, which
/// the libavcodec encoder and decoder implement. MFTEnumEx yields at most one activator: a GCHandle
/// to a factory delegate, which IMFActivate.ActivateObject calls. MFStartup must run before a
/// transform is used, because it loads libavcodec.
/// </summary>
public readonly struct Result
{
    public Result(int code) => Code = code;
    public int Code { get; }
    public void CheckError()
    {
        if (Code < 0) throw new COMException($"HRESULT 0x{Code:X8}", Code);
    }
}

public enum TMessageType
{
    MessageCommandFlush = 0,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndStreaming = 0x10000001,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

public enum ProcessOutputFlags { None = 0 }

public enum VideoInterlaceMode { Progressive = 2 }

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
}

public class IMFAttributes : IDisposable
{
    private readonly Dictionary<Guid, object> _values = new();
    public void Set<T>(Guid key, T value) where T : notnull => _values[key] = value;
    public Guid GetGUID(Guid key) => (Guid)Get(key);
    public uint GetUInt32(Guid key) => (uint)Get(key);
    public ulong GetUInt64(Guid key) => (ulong)Get(key);
    internal bool Has(Guid key) => _values.ContainsKey(key);
    private object Get(Guid key) =>
        _values.TryGetValue(key, out var v) ? v : throw new COMException("MF_E_ATTRIBUTENOTFOUND", unchecked((int)0xC00D36E6));
    public virtual void Dispose() { }
}

public sealed class IMFMediaType : IMFAttributes { }

public sealed class IMFMediaBuffer : IDisposable
{
    private IntPtr _data;
    internal IMFMediaBuffer(int maxLength)
    {
        MaxLength = maxLength;
        _data = Marshal.AllocHGlobal(Math.Max(1, maxLength));
    }
    public int MaxLength { get; }
    public int CurrentLength { get; set; }
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        if (_data == IntPtr.Zero) throw new ObjectDisposedException(nameof(IMFMediaBuffer));
        buffer = _data; maxLength = MaxLength; currentLength = CurrentLength;
    }
    /// <summary>
    /// This does nothing here, and Lock takes no lock, so calls need not pair. Media Foundation
    /// buffers count locks and expect each Lock to be matched by an Unlock.
    /// </summary>
    public void Unlock() { }
    internal byte[] ToArray()
    {
        var a = new byte[CurrentLength];
        Marshal.Copy(_data, a, 0, a.Length);
        return a;
    }
    internal static IMFMediaBuffer From(byte[] data, int length)
    {
        var b = new IMFMediaBuffer(length);
        Marshal.Copy(data, 0, b._data, length);
        b.CurrentLength = length;
        return b;
    }
    public void Dispose()
    {
        if (_data != IntPtr.Zero) Marshal.FreeHGlobal(_data);
        _data = IntPtr.Zero;
    }
}

public sealed class IMFSample : IMFAttributes
{
    internal readonly List<IMFMediaBuffer> Buffers = new();
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public void AddBuffer(IMFMediaBuffer buffer) => Buffers.Add(buffer);
    // The caller owns what this returns, so it is always a new buffer.
    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        var all = new List<byte>();
        foreach (var b in Buffers) all.AddRange(b.ToArray());
        return IMFMediaBuffer.From(all.ToArray(), all.Count);
    }
    public override void Dispose()
    {
        foreach (var b in Buffers) b.Dispose();
    }
}

/// <summary>A transform that libavcodec does; see LibAv.cs.</summary>
public abstract class IMFTransform : IDisposable
{
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    public const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
    public const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;

    public IMFAttributes Attributes { get; } = new();
    protected IMFMediaType? InputType { get; private set; }
    protected IMFMediaType? OutputType { get; private set; }

    public virtual void SetInputType(int inputStreamID, IMFMediaType type, int flags) => InputType = type;
    public virtual void SetOutputType(int outputStreamID, IMFMediaType type, int flags) => OutputType = type;
    public IMFMediaType GetOutputCurrentType(int outputStreamID) =>
        OutputType ?? throw new COMException("MF_E_TRANSFORM_TYPE_NOT_SET", unchecked((int)0xC00D6D60));
    public virtual Result GetOutputAvailableType(int outputStreamID, int typeIndex, out IMFMediaType? type)
    {
        type = null;
        return new Result(MF_E_NO_MORE_TYPES);
    }
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) =>
        new() { Flags = MFT_OUTPUT_STREAM_PROVIDES_SAMPLES, Size = OutputSize };
    public abstract void ProcessMessage(TMessageType message, UIntPtr param);
    public void ProcessInput(int inputStreamID, IMFSample sample, int flags)
    {
        using var b = sample.ConvertToContiguousBuffer();
        Input(b.ToArray(), sample.SampleTime, sample.SampleDuration);
    }

    // Writes into the caller's sample when it gave one, otherwise hands out a new sample.
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer output, out int status)
    {
        status = 0;
        int hr = Output(out byte[]? data);
        if (hr < 0 || data is null) return new Result(hr);
        if (output.Sample is null)
        {
            output.Sample = new IMFSample();
            output.Sample.AddBuffer(IMFMediaBuffer.From(data, data.Length));
            return new Result(0);
        }
        var target = output.Sample.Buffers[0];
        if (target.MaxLength < data.Length) return new Result(unchecked((int)0x8007007A)); // buffer too small
        target.Lock(out IntPtr p, out _, out _);
        Marshal.Copy(data, 0, p, data.Length);
        target.CurrentLength = data.Length;
        return new Result(0);
    }

    protected abstract int OutputSize { get; }
    protected abstract void Input(byte[] data, long time, long duration);
    protected abstract int Output(out byte[]? data);
    public abstract void Dispose();
}

public sealed class IMFActivate : IDisposable
{
    private readonly GCHandle _handle;
    public IMFActivate(IntPtr nativePtr) => _handle = GCHandle.FromIntPtr(nativePtr);
    public Result ActivateObject<T>(Guid riid, out T? obj) where T : class
    {
        // The riid is ignored here, while Media Foundation uses it to choose the interface it
        // returns.
        obj = ((Func<IMFTransform>)_handle.Target!)() as T;
        return new Result(0);
    }
    public void Dispose() => _handle.Free();
}

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false)
    {
        LibAv.Load();
        return new Result(0);
    }
    /// <summary>
    /// This does nothing here, unlike Media Foundation, which shuts the platform down; the
    /// libraries that Load opened stay loaded.
    /// </summary>
    public static Result MFShutdown() => new(0);
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSample MFCreateSample() => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);

    // The only transforms here are libavcodec's H.264 encoder (NV12 in) and decoder (H.264 in).
    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
        out IntPtr activates, out uint count)
    {
        Func<IMFTransform>? create = null;
        if (category == TransformCategoryGuids.VideoEncoder && inputType?.GuidSubtype == VideoFormatGuids.NV12
            && outputType?.GuidSubtype == VideoFormatGuids.H264)
            create = () => new LibAvH264Encoder();
        else if (category == TransformCategoryGuids.VideoDecoder && inputType?.GuidSubtype == VideoFormatGuids.H264
            && (outputType is null || outputType.Value.GuidSubtype == VideoFormatGuids.NV12))
            create = () => new LibAvH264Decoder();
        count = create is null ? 0u : 1u;
        activates = IntPtr.Zero;
        if (create is null) return;
        activates = Marshal.AllocCoTaskMem(IntPtr.Size);
        Marshal.WriteIntPtr(activates, GCHandle.ToIntPtr(GCHandle.Alloc(create)));
    }
}
