// Part of the Media Foundation stand-in: the H.264 transforms, done by Debian's libavcodec 59
// (libx264 to encode) through FFmpeg.AutoGen. FFmpeg.AutoGen is generated for a newer FFmpeg, so
// AVCodecContext is never written directly (its layout differs); options go through av_opt_set*.
// Only the leading AVFrame/AVPacket fields are touched, which both versions lay out alike.
using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Vortice.MediaFoundation;

/// <summary>
/// Runs this stub's H.264 encoder and decoder transforms on libavcodec through FFmpeg.AutoGen.
/// Load, which MediaFactory.MFStartup calls, sets the library versions once and turns a missing
/// library into a COMException. Open hands a new codec context to an option callback that sets
/// everything through av_opt_set*, then opens the context. The encoder opens libx264 on its first
/// input after creation or a flush, taking the size, rate, bitrate and profile from the output
/// type, and it drops the context on flush or end of streaming. The decoder opens on SetInputType,
/// reuses one AVFrame, and interleaves planar 4:2:0 chroma into NV12.
/// </summary>
internal static unsafe class LibAv
{
    private static readonly object _lock = new();
    private static bool _loaded;

    public static void Load()
    {
        lock (_lock)
        {
            if (_loaded) return;
            // Bare names, so dlopen finds the installed libraries on any architecture.
            ffmpeg.RootPath = "";
            ffmpeg.LibraryVersionMap["avcodec"] = 59;
            ffmpeg.LibraryVersionMap["avutil"] = 57;
            try { ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR); }
            catch (Exception ex) when (ex is DllNotFoundException or NotSupportedException or EntryPointNotFoundException)
            {
                throw new COMException("libavcodec59/libavutil57 no disponibles: " + ex.Message, unchecked((int)0x80004005));
            }
            _loaded = true;
        }
    }

    public static void Check(int ret, string what)
    {
        if (ret < 0) throw new COMException($"{what}: error libav {ret}", unchecked((int)0x80004005));
    }

    public static AVCodecContext* Open(AVCodec* codec, Action<IntPtr> options)
    {
        if (codec == null) throw new COMException("codec H.264 no disponible en libavcodec", unchecked((int)0x80004005));
        var ctx = ffmpeg.avcodec_alloc_context3(codec);
        options((IntPtr)ctx);
        int ret = ffmpeg.avcodec_open2(ctx, codec, null);
        if (ret < 0) ffmpeg.avcodec_free_context(&ctx);
        Check(ret, "avcodec_open2");
        return ctx;
    }

    public static void Free(ref IntPtr ctx)
    {
        var c = (AVCodecContext*)ctx;
        if (c != null) ffmpeg.avcodec_free_context(&c);
        ctx = IntPtr.Zero;
    }

    public static (int w, int h) Unpack(ulong v) => ((int)(v >> 32), (int)(v & 0xFFFFFFFF));
}

/// <summary>NV12 samples in, Annex-B H.264 units out. A flush starts a new stream, so the next
/// unit is a keyframe with its SPS/PPS.</summary>
internal sealed unsafe class LibAvH264Encoder : IMFTransform
{
    private IntPtr _ctx;
    private int _width, _height;

    protected override int OutputSize => _width * _height;

    public override void SetOutputType(int outputStreamID, IMFMediaType type, int flags)
    {
        base.SetOutputType(outputStreamID, type, flags);
        (_width, _height) = LibAv.Unpack(type.GetUInt64(MediaTypeAttributeKeys.FrameSize));
    }

    public override void ProcessMessage(TMessageType message, UIntPtr param)
    {
        if (message is TMessageType.MessageCommandFlush or TMessageType.MessageNotifyEndStreaming)
            LibAv.Free(ref _ctx);
    }

    private void EnsureOpen()
    {
        if (_ctx != IntPtr.Zero) return;
        var t = GetOutputCurrentType(0);
        var (fps, den) = LibAv.Unpack(t.GetUInt64(MediaTypeAttributeKeys.FrameRate));
        uint profile = t.Has(MediaTypeAttributeKeys.Mpeg2Profile) ? t.GetUInt32(MediaTypeAttributeKeys.Mpeg2Profile) : 77u;
        _ctx = (IntPtr)LibAv.Open(ffmpeg.avcodec_find_encoder_by_name("libx264"), c =>
        {
            void* p = (void*)c;
            LibAv.Check(ffmpeg.av_opt_set_image_size(p, "video_size", _width, _height, 0), "video_size");
            LibAv.Check(ffmpeg.av_opt_set_pixel_fmt(p, "pixel_format", AVPixelFormat.AV_PIX_FMT_NV12, 0), "pixel_format");
            LibAv.Check(ffmpeg.av_opt_set_q(p, "time_base", new AVRational { num = den, den = fps }, 0), "time_base");
            if (t.Has(MediaTypeAttributeKeys.AvgBitrate))
                ffmpeg.av_opt_set_int(p, "b", t.GetUInt32(MediaTypeAttributeKeys.AvgBitrate), 0);
            ffmpeg.av_opt_set_int(p, "g", fps * 2, 0);
            ffmpeg.av_opt_set_int(p, "bf", 0, 0);
            ffmpeg.av_opt_set(p, "preset", "ultrafast", ffmpeg.AV_OPT_SEARCH_CHILDREN);
            ffmpeg.av_opt_set(p, "tune", "zerolatency", ffmpeg.AV_OPT_SEARCH_CHILDREN);
            ffmpeg.av_opt_set(p, "profile", profile == 66 ? "baseline" : profile == 100 ? "high" : "main", ffmpeg.AV_OPT_SEARCH_CHILDREN);
        });
    }

    protected override void Input(byte[] data, long time, long duration)
    {
        EnsureOpen();
        int ySize = _width * _height;
        if (data.Length < ySize * 3 / 2) throw new COMException("muestra NV12 incompleta", unchecked((int)0x80070057));
        var frame = ffmpeg.av_frame_alloc();
        try
        {
            frame->width = _width;
            frame->height = _height;
            frame->format = (int)AVPixelFormat.AV_PIX_FMT_NV12;
            frame->pts = duration > 0 ? time / duration : time;
            LibAv.Check(ffmpeg.av_frame_get_buffer(frame, 0), "av_frame_get_buffer");
            for (int y = 0; y < _height; y++)
                Marshal.Copy(data, y * _width, (IntPtr)(frame->data[0] + y * frame->linesize[0]), _width);
            for (int y = 0; y < _height / 2; y++)
                Marshal.Copy(data, ySize + y * _width, (IntPtr)(frame->data[1] + y * frame->linesize[1]), _width);
            LibAv.Check(ffmpeg.avcodec_send_frame((AVCodecContext*)_ctx, frame), "avcodec_send_frame");
        }
        finally { ffmpeg.av_frame_free(&frame); }
    }

    protected override int Output(out byte[]? data)
    {
        data = null;
        if (_ctx == IntPtr.Zero) return MF_E_TRANSFORM_NEED_MORE_INPUT;
        var pkt = ffmpeg.av_packet_alloc();
        try
        {
            int ret = ffmpeg.avcodec_receive_packet((AVCodecContext*)_ctx, pkt);
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF) return MF_E_TRANSFORM_NEED_MORE_INPUT;
            LibAv.Check(ret, "avcodec_receive_packet");
            data = new byte[pkt->size];
            Marshal.Copy((IntPtr)pkt->data, data, 0, pkt->size);
            return 0;
        }
        finally { ffmpeg.av_packet_free(&pkt); }
    }

    public override void Dispose() => LibAv.Free(ref _ctx);
}

/// <summary>Annex-B H.264 in, tight NV12 out. When a frame's size differs from the output type
/// set, the transform answers MF_E_TRANSFORM_STREAM_CHANGE and keeps the frame until the caller
/// sets the output type again.</summary>
internal sealed unsafe class LibAvH264Decoder : IMFTransform
{
    private IntPtr _ctx;
    private AVFrame* _frame;
    private bool _pending;
    private int _width, _height;       // size of the output type the caller set
    private int _newWidth, _newHeight; // size the stream has

    protected override int OutputSize => Math.Max(1, _width * _height * 3 / 2);

    public override void SetInputType(int inputStreamID, IMFMediaType type, int flags)
    {
        base.SetInputType(inputStreamID, type, flags);
        if (_ctx != IntPtr.Zero) return;
        _ctx = (IntPtr)LibAv.Open(ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264), c =>
        {
            ffmpeg.av_opt_set_int((void*)c, "threads", 1, 0);
            ffmpeg.av_opt_set((void*)c, "flags", "low_delay", 0);
        });
        _frame = ffmpeg.av_frame_alloc();
    }

    public override Result GetOutputAvailableType(int outputStreamID, int typeIndex, out IMFMediaType? type)
    {
        type = null;
        if (typeIndex > 0) return new Result(MF_E_NO_MORE_TYPES);
        type = new IMFMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        if (_newWidth > 0) type.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)_newWidth << 32) | (uint)_newHeight);
        return new Result(0);
    }

    public override void SetOutputType(int outputStreamID, IMFMediaType type, int flags)
    {
        base.SetOutputType(outputStreamID, type, flags);
        (_width, _height) = type.Has(MediaTypeAttributeKeys.FrameSize)
            ? LibAv.Unpack(type.GetUInt64(MediaTypeAttributeKeys.FrameSize)) : (0, 0);
    }

    public override void ProcessMessage(TMessageType message, UIntPtr param)
    {
        if (message == TMessageType.MessageCommandFlush && _ctx != IntPtr.Zero)
        {
            ffmpeg.avcodec_flush_buffers((AVCodecContext*)_ctx);
            _pending = false;
        }
    }

    protected override void Input(byte[] data, long time, long duration)
    {
        var pkt = ffmpeg.av_packet_alloc();
        try
        {
            LibAv.Check(ffmpeg.av_new_packet(pkt, data.Length), "av_new_packet");
            Marshal.Copy(data, 0, (IntPtr)pkt->data, data.Length);
            LibAv.Check(ffmpeg.avcodec_send_packet((AVCodecContext*)_ctx, pkt), "avcodec_send_packet");
        }
        finally { ffmpeg.av_packet_free(&pkt); }
    }

    protected override int Output(out byte[]? data)
    {
        data = null;
        if (!_pending)
        {
            int ret = ffmpeg.avcodec_receive_frame((AVCodecContext*)_ctx, _frame);
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF) return MF_E_TRANSFORM_NEED_MORE_INPUT;
            LibAv.Check(ret, "avcodec_receive_frame");
            _pending = true;
        }
        (_newWidth, _newHeight) = (_frame->width, _frame->height);
        if (_newWidth != _width || _newHeight != _height) return MF_E_TRANSFORM_STREAM_CHANGE;
        var fmt = (AVPixelFormat)_frame->format;
        if (fmt != AVPixelFormat.AV_PIX_FMT_YUV420P && fmt != AVPixelFormat.AV_PIX_FMT_YUVJ420P)
            throw new COMException("formato de salida no soportado: " + fmt, unchecked((int)0x80004005));
        int w = _width, h = _height, ySize = w * h;
        data = new byte[ySize * 3 / 2];
        for (int y = 0; y < h; y++)
            Marshal.Copy((IntPtr)(_frame->data[0] + y * _frame->linesize[0]), data, y * w, w);
        for (int y = 0; y < h / 2; y++)
        {
            byte* u = _frame->data[1] + y * _frame->linesize[1], v = _frame->data[2] + y * _frame->linesize[2];
            int o = ySize + y * w;
            for (int x = 0; x < w / 2; x++) { data[o + 2 * x] = u[x]; data[o + 2 * x + 1] = v[x]; }
        }
        ffmpeg.av_frame_unref(_frame);
        _pending = false;
        return 0;
    }

    public override void Dispose()
    {
        var f = _frame;
        if (f != null) ffmpeg.av_frame_free(&f);
        _frame = null;
        LibAv.Free(ref _ctx);
    }
}
