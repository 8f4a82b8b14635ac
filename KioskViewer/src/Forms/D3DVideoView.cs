using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using KioskViewer.Core;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ColorConverter = KioskViewer.Core.ColorConverter;

namespace KioskViewer.Forms
{
    /// <summary>
    /// Visor de vídeo por GPU: sube el NV12 del frame a una textura y el
    /// video processor de hardware (VideoProcessorBlt) convierte a BGRA y escala
    /// con la calidad del ASIC, dejando el resultado en el back buffer de un
    /// swap chain.
    /// Si la inicialización falla, cae a un render GDI (ColorConverter) para no
    /// romper el control en hardware sin las features necesarias.
    /// Va atado a un HWND.
    /// </summary>
    public sealed partial class D3DVideoView : Control
    {
        // ---- estado D3D (accedido bajo _lock) ----
        private ID3D11Device _device;
        private ID3D11DeviceContext _context;
        private ID3D11VideoDevice _videoDevice;
        private ID3D11VideoContext _videoContext;
        private IDXGISwapChain1 _swapChain;

        private ID3D11VideoProcessorEnumerator _vpEnum;
        private ID3D11VideoProcessor _vp;

        private ID3D11Texture2D _nv12Tex;     // destino de entrada (GPU)
        private ID3D11Texture2D _nv12Staging; // destino staging (CPU write)
        private ID3D11VideoProcessorInputView _inView;

        private int _texW, _texH;
        private int _scWidth, _scHeight;      // tamaño actual del swap chain
        /// <summary>
        /// Written on the UI thread by the size and visibility handlers and read under the lock by
        /// the render thread, so the swap chain only resizes at a frame boundary.
        /// </summary>
        private volatile int _clientW, _clientH; // del control; leído por el hilo del receptor

        /// <summary>
        /// Decides every frame between the GPU and GDI paths. It only ever goes from true to false,
        /// after a failed self-test or a live render exception.
        /// </summary>
        private volatile bool _ok;
        private bool _loggedRenderParams;
        /// <summary>
        /// Kept for TryMapToVideo, which runs on the UI thread and needs the size of the picture
        /// currently shown.
        /// </summary>
        private volatile int _frameW, _frameH; // tamaño del último frame recibido
        private readonly object _lock = new object();

        // Fallback GDI (usado si _ok == false)
        private Bitmap _fallbackBmp;
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "KioskViewer_video.log");

        private static void Log(string msg) => FileLog.Write(LogPath, "[D3D]", msg);

        // FPS del render (se cuenta en RenderNv12)
        private int _fpsFrames;
        private DateTime _fpsSince = DateTime.UtcNow;

        public D3DVideoView()
        {
            // Opaque with user painting keeps Windows from erasing the background, so the swap
            // chain output is not wiped between presents.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            BackColor = System.Drawing.Color.Black;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Seeded before Initialize so the first EnsureSwapChainSize already knows the panel
            // size.
            _clientW = ClientSize.Width;
            _clientH = ClientSize.Height;

            try
            {
                Initialize();
                Log("D3D init OK");
                // Only reached if Initialize did not throw. A device that initializes but draws
                // wrong colours is still sent to GDI here.
                RunSelfTest();
            }
            catch (Exception ex)
            {
                _ok = false;
                Log($"D3D init FALLO -> usando GDI.{Environment.NewLine}{ex}");
            }
        }

        /// <summary>
        /// Verifica que el camino NV12→GPU real (nv12tex+staging+VPBlt)
        /// produce color correcto. Corre un frame blanco por el pipeline real y
        /// lee el centro del back buffer (en un staging nuevo). Si no
        /// sale ~blanco, el render por GPU está roto de verdad y pasa a GDI.
        /// </summary>
        private void RunSelfTest()
        {
            try
            {
                // NV12 frame 1920x1080 (FHD).
                int w = 1920, h = 1080;
                byte[] nv12 = new byte[ColorConverter.Nv12Size]; // FHD size
                // Y plane: all 235 (white)
                int ySize = w * h;
                // 235 is full white in limited-range luma, and 128 chroma adds no colour, so a
                // correct conversion gives near 255,255,255.
                for (int i = 0; i < ySize; i++) nv12[i] = 235;
                // UV plane: all 128 (neutral chroma -> grayscale)
                for (int i = ySize; i < nv12.Length; i++) nv12[i] = 128;

                // compute and render with present=false
                lock (_lock)
                {
                    RenderD3DCore(nv12, w, h, present: false);
                    var (R, G, B) = ReadBackCenterPixel();
                    // A 160 threshold allows for range and matrix differences while still catching
                    // black, green or garbage output.
                    bool whitish = R > 160 && G > 160 && B > 160;
                    _ok = whitish;
                    Log($"AUTOTEST D3D: pixel central R={R} G={G} B={B} (esperado ~255,255,255) -> {(whitish ? "OK, render por GPU" : "FALLO, salida incorrecta -> usando GDI")}");
                }
            }
            catch (Exception ex)
            {
                _ok = false;
                Log($"AUTOTEST D3D excepcion -> usando GDI.{Environment.NewLine}{ex}");
            }
        }

        private unsafe (int R, int G, int B) ReadBackCenterPixel()
        {
            // The back buffer cannot be mapped directly, so its contents go through a CPU-readable
            // copy.
            using var backBuf = _swapChain.GetBuffer<ID3D11Texture2D>(0);
            var desc = backBuf.Description;
            // Create a fresh STAGING texture and copy into it.
            // A fresh staging resource has no frame in flight.
            ID3D11Texture2D stagingCopy = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = desc.Width,
                Height = desc.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = desc.Format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None
            });
            try
            {
                _context.CopyResource(stagingCopy, backBuf);
                var map = _context.Map(stagingCopy, 0, MapMode.Read, MapFlags.None);
                try
                {
                    int cx = (int)desc.Width / 2, cy = (int)desc.Height / 2;
                    // Offset is row pitch times row plus 4 bytes per pixel. Rows may be padded, so
                    // the width cannot be used as the stride.
                    byte* row = (byte*)map.DataPointer + cy * (int)map.RowPitch + cx * 4;
                    // BGRA byte order: B=0, G=1, R=2
                    return (row[2], row[1], row[0]);
                }
                finally { _context.Unmap(stagingCopy, 0); }
            }
            finally
            {
                stagingCopy.Dispose();
            }
        }

        /// <summary>
        /// Destino (dónde se dibuja el vídeo dentro del panel) centrado, sin
        /// estirar: escala por el eje que se queda corto, así el texto del
        /// escritorio del tótem conserva su proporción. Función pura.
        /// </summary>
        private static Rectangle ComputeDestRect(int cw, int ch, int fw, int fh)
        {
            // Degenerate sizes return the whole panel, at least 1x1, so callers never get a zero
            // or negative rectangle.
            if (cw <= 0 || ch <= 0 || fw <= 0 || fh <= 0)
                return new Rectangle(0, 0, Math.Max(1, cw), Math.Max(1, ch));
            // Example: panel 1000x1000, frame 1920x1080. The scale is min(0.521, 0.926) = 0.521,
            // giving a 1000x562 rectangle at (0,219).
            double scale = Math.Min((double)cw / fw, (double)ch / fh);
            int dw = Math.Max(1, (int)Math.Round(fw * scale));
            int dh = Math.Max(1, (int)Math.Round(fh * scale));
            return new Rectangle((cw - dw) / 2, (ch - dh) / 2, dw, dh);
        }

        /// <summary>
        /// Convierte un punto del panel a coordenadas relativas del vídeo 0..1,
        /// descartando las franjas negras del letterbox, para que el clic
        /// remoto caiga en su sitio aunque las proporciones no coincidan.
        /// </summary>
        public bool TryMapToVideo(Point p, out float relX, out float relY)
        {
            int fw = _frameW, fh = _frameH;
            relX = relY = 0f;
            if (fw <= 0 || fh <= 0) return false;
            var dest = ComputeDestRect(ClientSize.Width, ClientSize.Height, fw, fh);
            if (dest.Width <= 0 || dest.Height <= 0) return false;
            // With that rectangle, a click at (500,500) maps to (0.5, 0.5). Clicks in the bars
            // fall outside 0..1 and return false.
            relX = (float)(p.X - dest.X) / dest.Width;
            relY = (float)(p.Y - dest.Y) / dest.Height;
            return relX >= 0 && relX <= 1 && relY >= 0 && relY <= 1;
        }

        public void RenderNv12(byte[] nv12, int w, int h)
        {
            // Stored before rendering so click mapping follows the new size even if this frame
            // fails to draw.
            _frameW = w;
            _frameH = h;
            CountFps();
            if (_ok)
            {
                try { RenderD3D(nv12, w, h); }
                catch (Exception ex)
                {
                    Log($"Render D3D fallo en vivo -> GDI.{Environment.NewLine}{ex}");
                    // Turned off before the GDI call so the failing GPU path is never retried, and
                    // this same frame is still shown.
                    _ok = false;
                    RenderGdi(nv12, w, h);
                }
            }
            else RenderGdi(nv12, w, h);
        }

        private void CountFps()
        {
            _fpsFrames++;
            double secs = (DateTime.UtcNow - _fpsSince).TotalSeconds;
            // Logs roughly once per second and counts both paths, so the log shows which mode is
            // active.
            if (secs >= 1.0)
            {
                Log($"FPS render: {_fpsFrames / secs:F0} (modo {(_ok ? "D3D/GPU" : "GDI/CPU")})");
                _fpsFrames = 0;
                _fpsSince = DateTime.UtcNow;
            }
        }

        private void RenderD3D(byte[] nv12, int w, int h)
        {
            lock (_lock)
            {
                EnsureSwapChainSize();
                RenderD3DCore(nv12, w, h, true);
            }
        }

        private void EnsureSwapChainSize()
        {
            int cw = _clientW, ch = _clientH;
            if (cw <= 0 || ch <= 0 || _swapChain == null) return;
            if (cw == _scWidth && ch == _scHeight) return;
            try
            {
                // Zero count and Unknown format keep the existing buffer count and format and
                // change only the size.
                _swapChain.ResizeBuffers(0, (uint)cw, (uint)ch, Format.Unknown, SwapChainFlags.None);
                // Recorded only after a successful resize, so a failed resize is attempted again
                // on the next frame.
                _scWidth = cw; _scHeight = ch;
                Log($"swapchain resize -> {cw}x{ch}");
            }
            catch (Exception ex) { Log("resize: " + ex.Message); }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            _clientW = ClientSize.Width;
            _clientH = ClientSize.Height;
            // The lock stops the resize from running in the middle of a render on the receiver
            // thread.
            if (_ok) lock (_lock) EnsureSwapChainSize();
        }

        /// <param name="present">
        /// false = render de prueba (self-test): dibuja el frame en el back buffer
        /// pero sin Present, para no pisar el visor mientras arranca.
        /// </param>
        private unsafe void RenderD3DCore(byte[] nv12, int w, int h, bool present)
        {
            // Missing D3D objects mean Initialize did not complete, so the frame is skipped
            // silently.
            if (_swapChain == null || _device == null || _videoDevice == null || _videoContext == null) 
                return;

            // El buffer tiene que cubrir el plano Y (w*h) y el UV (h/2 filas de w).
            if (nv12 == null || w <= 0 || h <= 0 ||
                nv12.Length < (long)w * h + (long)(h / 2) * w)
                return;

            // Must run before EnsureTexture. It compares against _texW/_texH, which EnsureTexture
            // updates, so in the other order a size change would leave the old processor.
            EnsureProcessor(w, h);
            EnsureTexture(w, h);

            // ---- Subir plano Y ----
            var map = _context.Map(_nv12Staging, 0, MapMode.Write, MapFlags.None);
            byte* yDst = (byte*)map.DataPointer;
            // The driver's row pitch can exceed w, so every row is copied on its own.
            int pitch = (int)map.RowPitch;
            fixed (byte* yPtr = nv12)
            {
                for (int y = 0; y < h; y++)
                    Buffer.MemoryCopy(yPtr + y * w, yDst + y * pitch, w, w);
                // ---- Subir plano UV (NV12 chroma interleaved) ----
                byte* uvSrc = yPtr + (w * h);
                // In the mapped NV12 surface the UV plane begins after h rows of pitch, not after
                // w*h bytes.
                byte* uvDst = yDst + (pitch * h);
                for (int y = 0; y < h / 2; y++)
                    Buffer.MemoryCopy(uvSrc + y * w, uvDst + y * pitch, w, w);
            }
            _context.Unmap(_nv12Staging, 0);
            // Staging memory cannot feed the video processor, so the data is copied to the
            // Default-usage texture.
            _context.CopyResource(_nv12Tex, _nv12Staging);

            // ---- Input view ----
            if (_inView == null)
            {
                var inDesc = new VideoProcessorInputViewDescription
                {
                    FourCC = 0,
                    ViewDimension = VideoProcessorInputViewDimension.Texture2D
                };
                inDesc.Texture2D.MipSlice = 0;
                inDesc.Texture2D.ArraySlice = 0;
                _videoDevice.CreateVideoProcessorInputView(_nv12Tex, _vpEnum, inDesc, out _inView)
                    .CheckError();
            }

            // ---- Backbuffer como target ----
            using var backBuf = _swapChain.GetBuffer<ID3D11Texture2D>(0);
            var bDesc = backBuf.Description;
            var outDesc = new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D
            };
            // The output view is created per frame because the back buffer object can change after
            // ResizeBuffers. It is released once the frame is finished.
            _videoDevice.CreateVideoProcessorOutputView(
                backBuf, _vpEnum, outDesc, out var outView).CheckError();

            // Computed from the back buffer size, not the control size, because that is the
            // surface the processor writes into.
            var dest = ComputeDestRect((int)bDesc.Width, (int)bDesc.Height, w, h);
            if (!_loggedRenderParams)
            {
                _loggedRenderParams = true;
                Log($"render params: frame={w}x{h} nv12Len={nv12.Length} backbuffer={bDesc.Width}x{bDesc.Height} {bDesc.Format} dest={dest.Left},{dest.Top},{dest.Width}x{dest.Height}");
            }

            // ---- VP state (set on every frame) ----
            // Background: black letterbox.
            try
            {
                // Some drivers reject the background colour call. Ignoring the error keeps the blt
                // working, with whatever background the driver uses.
                _videoContext.VideoProcessorSetOutputBackgroundColor(_vp, false, default(VideoColor));
            }
            catch { }
            // A null target rect makes the whole back buffer the target, so the bars around dest
            // are filled with the background.
            _videoContext.VideoProcessorSetOutputTargetRect(_vp, false, null);
            _videoContext.VideoProcessorSetStreamSourceRect(
                _vp, 0, true, new Vortice.RawRect(0, 0, w, h));
            _videoContext.VideoProcessorSetStreamDestRect(
                _vp, 0, true, new Vortice.RawRect(dest.Left, dest.Top, dest.Right, dest.Bottom));

            // ---- Blt ----
            var stream = new VideoProcessorStream
            {
                Enable = true,
                InputSurface = _inView
            };
            _videoContext.VideoProcessorBlt(
                _vp,
                outView,
                0,
                1,
                new[] { stream });

            // The self-test leaves its frame unpresented and reads it back instead.
            if (present)
            {
                _swapChain.Present(0, PresentFlags.None);
                _hasPresented = true;
            }
            outView.Dispose();
        }

        private void RenderGdi(byte[] nv12, int w, int h)
        {
            Bitmap bmp;
            // A conversion failure drops this frame and keeps the previous bitmap on screen.
            try { bmp = ColorConverter.Nv12ToBgra(nv12, w, h); }
            catch { return; }
            Bitmap prev;
            // Swapped under the lock so OnPaint never picks up a bitmap that is being disposed.
            lock (_lock) { prev = _fallbackBmp; _fallbackBmp = bmp; }
            // Disposed outside the lock. OnPaint draws under the same lock, so once swapped out the
            // old bitmap is neither handed out nor still being drawn.
            prev?.Dispose();
            // Invalidate sólo, dejo que el WM_PAINT lo programe Windows sin
            // forzar un Update() síncrono.
            try { Invalidate(); }
            catch { }
        }

        private volatile bool _hasPresented;

        protected override void OnPaint(PaintEventArgs e)
        {
            // In GPU mode the picture comes from Present, and GDI only clears the panel before the
            // first presented frame.
            if (_ok)
            {
                // El vídeo llena el swap chain entero, así que el OnPaint GDI
                // no lo pinta encima. Sólo el 1er paint (antes del 1er frame)
                // se limpia a negro para evitar el flash.
                if (!_hasPresented) e.Graphics.Clear(Color.Black);
                return;
            }
            // Vista previa del fallback GDI.
            Bitmap bmp;
            lock (_lock)
            {
                bmp = _fallbackBmp;
                if (bmp != null)
                {
                    var dest = ComputeDestRect(ClientSize.Width, ClientSize.Height,
                                               bmp.Width, bmp.Height);
                    e.Graphics.Clear(Color.Black);
                    e.Graphics.DrawImage(bmp, dest);
                }
                else e.Graphics.Clear(Color.Black);
            }
        }

        // Cuando el panel deja de estar oculto CON vídeo (re-selección /
        // primera conexión), el swap chain puede estar congelado en el último
        // render con letterbox en una orientación vieja → se fuerza un clear +
        // re-blt con el tamaño actual.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && _ok && _swapChain != null)
            {
                // Resetting this makes the next paint clear to black until a new frame is
                // presented at the current size.
                _hasPresented = false;
                _clientW = ClientSize.Width;
                _clientH = ClientSize.Height;
                lock (_lock) EnsureSwapChainSize();
                Invalidate();
            }
        }

        // El vídeo ya cubre todo el panel (incluidas las franjas negras del
        // letterbox): no se pinta el fondo, para evitar parpadeo.
        protected override void OnPaintBackground(PaintEventArgs e) { }

        // ---- helpers ----

        private void EnsureProcessor(int w, int h)
        {
            // A processor exists per input size. Its enumerator is rebuilt with it because the
            // input view refers to that enumerator.
            if (_vp != null && _texW == w && _texH == h) return;
            _vp?.Dispose();
            _vpEnum?.Dispose();

            var content = new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputWidth = (uint)w,
                InputHeight = (uint)h,
                OutputWidth = (uint)w,
                OutputHeight = (uint)h,
                InputFrameRate = new Rational(60, 1),
                OutputFrameRate = new Rational(60, 1),
                Usage = VideoUsage.PlaybackNormal
            };
            _videoDevice.CreateVideoProcessorEnumerator(ref content, out _vpEnum).CheckError();
            _videoDevice.CreateVideoProcessor(_vpEnum, 0, out _vp).CheckError();
        }

        private void EnsureTexture(int w, int h)
        {
            if (_nv12Tex != null && _texW == w && _texH == h) return;
            _nv12Tex?.Dispose();
            _nv12Staging?.Dispose();
            // The input view points at the texture being replaced, so it is released and rebuilt
            // lazily.
            _inView?.Dispose();
            _inView = null;

            var gpuDesc = new Texture2DDescription
            {
                Width = (uint)w,
                Height = (uint)h,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None, // el staging->gpu usa CopyResource
                CPUAccessFlags = CpuAccessFlags.Write,
                MiscFlags = ResourceOptionFlags.None
            };
            _nv12Staging = _device.CreateTexture2D(gpuDesc);

            var gpuTargetDesc = new Texture2DDescription
            {
                Width = (uint)w,
                Height = (uint)h,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.NV12,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };
            _nv12Tex = _device.CreateTexture2D(gpuTargetDesc);
            _texW = w; _texH = h;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Taken so disposal cannot overlap a render running on the receiver thread. Views
                // and processors are released before the device that created them.
                lock (_lock)
                {
                    _fallbackBmp?.Dispose();
                    _inView?.Dispose();
                    _nv12Tex?.Dispose();
                    _nv12Staging?.Dispose();
                    _vp?.Dispose();
                    _vpEnum?.Dispose();
                    _swapChain?.Dispose();
                    _videoContext?.Dispose();
                    _videoDevice?.Dispose();
                    _context?.Dispose();
                    _device?.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
