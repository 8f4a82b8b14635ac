using System;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace KioskViewer.Forms
{
    public sealed partial class D3DVideoView
    {
        /// <summary>
        /// Dispositivo D3D11 con soporte de vídeo, su video device/context y el swap
        /// chain de la ventana del control. Si algo falla lanza, y OnHandleCreated
        /// deja el control en el camino GDI.
        /// </summary>
        private void Initialize()
        {
            D3D11.D3D11CreateDevice(null, DriverType.Hardware,
                DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                new[] { FeatureLevel.Level_11_0 }, out _device, out _context).CheckError();
            _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
            _videoContext = _context.QueryInterface<ID3D11VideoContext>();

            _scWidth = Math.Max(1, _clientW);
            _scHeight = Math.Max(1, _clientH);
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            _swapChain = factory.CreateSwapChainForHwnd(_device, Handle, new SwapChainDescription1
            {
                Width = (uint)_scWidth,
                Height = (uint)_scHeight,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Usage.RenderTargetOutput,
                BufferCount = 2,
                SwapEffect = SwapEffect.FlipDiscard
            });
        }
    }
}
