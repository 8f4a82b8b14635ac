// Stand-in for the Vortice.Direct3D11 / Vortice.DXGI 3.8 packages (Direct3D 11 is a renderer, and
// the real packages have no net48 build). Only the types and members D3DVideoView uses. There is
// no GPU here: creating a device fails with a clear exception, so the control takes its own GDI
// path, and nothing past device creation is ever reached.
using System;

namespace SharpGen.Runtime
{
    public readonly struct Result
    {
        public Result(int code) => Code = code;
        public int Code { get; }
        public void CheckError()
        {
            // A negative code throws InvalidOperationException in this stub, whereas SharpGen's
            // own Result.CheckError throws SharpGenException.
            if (Code < 0) throw new InvalidOperationException($"HRESULT 0x{Code:X8}");
        }
    }
}

namespace Vortice
{
    public struct RawRect
    {
        public RawRect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left, Top, Right, Bottom;
    }
}

namespace Vortice.Direct3D
{
    public enum DriverType { Hardware = 1 }
    public enum FeatureLevel { Level_11_0 = 0xb000 }
}

namespace Vortice.DXGI
{
    public enum Format : uint { Unknown = 0, B8G8R8A8_UNorm = 87, NV12 = 103 }
    [Flags] public enum SwapChainFlags : uint { None = 0 }
    [Flags] public enum PresentFlags : uint { None = 0 }
    [Flags] public enum Usage : uint { RenderTargetOutput = 0x20 }
    public enum SwapEffect { FlipDiscard = 4 }

    public struct SampleDescription
    {
        public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; }
        public uint Count, Quality;
    }

    public struct Rational
    {
        public Rational(uint numerator, uint denominator) { Numerator = numerator; Denominator = denominator; }
        public uint Numerator, Denominator;
    }

    public struct SwapChainDescription1
    {
        public uint Width, Height, BufferCount;
        public Format Format;
        public SampleDescription SampleDescription;
        public Usage BufferUsage;
        public SwapEffect SwapEffect;
    }

    /// <summary>
    /// Every member of this swap chain throws NotSupportedException in this stub instead of calling
    /// the native swap chain as Vortice.DXGI does.
    /// </summary>
    public class IDXGISwapChain1 : Vortice.Direct3D11.ComObject
    {
        public T GetBuffer<T>(uint buffer) where T : Vortice.Direct3D11.ComObject => throw NoGpu();
        public void ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat, SwapChainFlags flags) => throw NoGpu();
        public void Present(uint syncInterval, PresentFlags flags) => throw NoGpu();
    }

    public class IDXGIAdapter : Vortice.Direct3D11.ComObject { }

    public class IDXGIFactory2 : Vortice.Direct3D11.ComObject
    {
        public IDXGISwapChain1 CreateSwapChainForHwnd(Vortice.Direct3D11.ComObject device, IntPtr hwnd, SwapChainDescription1 desc) => throw NoGpu();
    }

    public static class DXGI
    {
        /// <summary>
        /// This always throws NotSupportedException, where the real Vortice.DXGI call creates a
        /// DXGI factory.
        /// </summary>
        public static T CreateDXGIFactory1<T>() where T : Vortice.Direct3D11.ComObject =>
            throw new NotSupportedException("DXGI no existe en esta maquina (stand-in).");
    }
}

namespace Vortice.Direct3D11
{
    using SharpGen.Runtime;
    using Vortice.DXGI;

    public abstract class ComObject : IDisposable
    {
        protected static NotSupportedException NoGpu() =>
            new("Direct3D 11 no existe en esta maquina (stand-in): sin dispositivo de GPU.");
        /// <summary>
        /// QueryInterface always throws in this stub, whereas the real ComObject asks the native
        /// object for the interface.
        /// </summary>
        public T QueryInterface<T>() where T : ComObject => throw NoGpu();
        /// <summary>
        /// Dispose does nothing in this stub, unlike Vortice, where it releases the native COM
        /// reference.
        /// </summary>
        public void Dispose() { }
    }

    public static class D3D11
    {
        /// <summary>
        /// This throws NotSupportedException instead of calling Direct3D 11 and returning its
        /// Result as Vortice does, so callers get an exception here rather than a failing HRESULT.
        /// </summary>
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, Vortice.Direct3D.DriverType driverType, DeviceCreationFlags flags,
            Vortice.Direct3D.FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext) =>
            throw new NotSupportedException("Direct3D 11 no existe en esta maquina (stand-in): sin dispositivo de GPU.");
    }

    [Flags] public enum DeviceCreationFlags : uint { BgraSupport = 0x20, VideoSupport = 0x800 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [Flags] public enum BindFlags : uint { None = 0 }
    [Flags] public enum CpuAccessFlags : uint { None = 0, Write = 0x10000, Read = 0x20000 }
    [Flags] public enum ResourceOptionFlags : uint { None = 0 }
    public enum MapMode { Read = 1, Write = 2 }
    [Flags] public enum MapFlags : uint { None = 0 }
    public enum VideoProcessorInputViewDimension { Texture2D = 1 }
    public enum VideoProcessorOutputViewDimension { Texture2D = 1 }
    public enum VideoFrameFormat { Progressive = 0 }
    public enum VideoUsage { PlaybackNormal = 0 }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public struct MappedSubresource
    {
        public IntPtr DataPointer;
        public uint RowPitch;
    }

    public struct Texture2DVpiv { public uint MipSlice, ArraySlice; }

    public struct VideoProcessorInputViewDescription
    {
        public uint FourCC;
        public VideoProcessorInputViewDimension ViewDimension;
        public Texture2DVpiv Texture2D;
    }

    public struct VideoProcessorOutputViewDescription
    {
        public VideoProcessorOutputViewDimension ViewDimension;
    }

    public struct VideoProcessorContentDescription
    {
        public VideoFrameFormat InputFrameFormat;
        public Rational InputFrameRate, OutputFrameRate;
        public uint InputWidth, InputHeight, OutputWidth, OutputHeight;
        public VideoUsage Usage;
    }

    public struct VideoColor { }

    public struct VideoProcessorStream
    {
        public bool Enable;
        public ID3D11VideoProcessorInputView InputSurface;
    }

    public class ID3D11Texture2D : ComObject
    {
        public Texture2DDescription Description => throw NoGpu();
    }
    public class ID3D11VideoProcessorEnumerator : ComObject { }
    public class ID3D11VideoProcessor : ComObject { }
    public class ID3D11VideoProcessorInputView : ComObject { }
    public class ID3D11VideoProcessorOutputView : ComObject { }

    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => throw NoGpu();
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void CopyResource(ComObject destination, ComObject source) => throw NoGpu();
        public MappedSubresource Map(ComObject resource, uint subresource, MapMode mode, MapFlags flags) => throw NoGpu();
        public void Unmap(ComObject resource, uint subresource) => throw NoGpu();
    }

    public class ID3D11VideoDevice : ComObject
    {
        public Result CreateVideoProcessorEnumerator(ref VideoProcessorContentDescription desc, out ID3D11VideoProcessorEnumerator enumerator) => throw NoGpu();
        public Result CreateVideoProcessor(ID3D11VideoProcessorEnumerator enumerator, uint rateConversionIndex, out ID3D11VideoProcessor processor) => throw NoGpu();
        public Result CreateVideoProcessorInputView(ComObject resource, ID3D11VideoProcessorEnumerator enumerator, VideoProcessorInputViewDescription desc, out ID3D11VideoProcessorInputView view) => throw NoGpu();
        public Result CreateVideoProcessorOutputView(ComObject resource, ID3D11VideoProcessorEnumerator enumerator, VideoProcessorOutputViewDescription desc, out ID3D11VideoProcessorOutputView view) => throw NoGpu();
    }

    public class ID3D11VideoContext : ComObject
    {
        public void VideoProcessorSetOutputBackgroundColor(ID3D11VideoProcessor processor, bool yCbCr, VideoColor color) => throw NoGpu();
        public void VideoProcessorSetOutputTargetRect(ID3D11VideoProcessor processor, bool enable, RawRect? rect) => throw NoGpu();
        public void VideoProcessorSetStreamSourceRect(ID3D11VideoProcessor processor, uint streamIndex, bool enable, RawRect rect) => throw NoGpu();
        public void VideoProcessorSetStreamDestRect(ID3D11VideoProcessor processor, uint streamIndex, bool enable, RawRect rect) => throw NoGpu();
        public void VideoProcessorBlt(ID3D11VideoProcessor processor, ID3D11VideoProcessorOutputView view, uint outputFrame, uint streamCount, VideoProcessorStream[] streams) => throw NoGpu();
    }
}
