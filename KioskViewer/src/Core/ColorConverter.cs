using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace KioskViewer.Core;

/// <summary>
/// BGRA &lt;-&gt; NV12 (BT.601, rango limitado: Y 16..235, UV 16..240). El converter tiene el
/// tamano del encoder; un frame de otro tamano (captura) se escala antes de convertir.
/// </summary>
public sealed class ColorConverter : IDisposable
{
    /// <summary>Tamano NV12 de un frame 1920x1080.</summary>
    public static int Nv12Size => 1920 * 1080 * 3 / 2;

    private readonly int _width;
    private readonly int _height;
    private Bitmap? _scaled;

    public ColorConverter(int width, int height)
    {
        _width = width;
        _height = height;
    }

    public int Nv12ByteSize => _width * _height * 3 / 2;

    public unsafe void BgraToNv12(Bitmap frame, byte[] nv12)
    {
        Bitmap src = frame;
        if (frame.Width != _width || frame.Height != _height)
        {
            _scaled ??= new Bitmap(_width, _height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(_scaled))
            {
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.DrawImage(frame, new Rectangle(0, 0, _width, _height));
            }
            src = _scaled;
        }

        var data = src.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            byte* basePtr = (byte*)data.Scan0;
            int ySize = _width * _height;
            // Bloques 2x2: cuatro Y y un par UV con el promedio del bloque.
            for (int y = 0; y < _height; y += 2)
            {
                byte* r0 = basePtr + y * data.Stride;
                byte* r1 = r0 + data.Stride;
                int uv = ySize + (y / 2) * _width;
                for (int x = 0; x < _width; x += 2)
                {
                    int sr = 0, sg = 0, sb = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        byte* p = (k < 2 ? r0 : r1) + (x + (k & 1)) * 4;
                        int b = p[0], g = p[1], r = p[2];
                        nv12[(y + (k >> 1)) * _width + x + (k & 1)] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                        sr += r; sg += g; sb += b;
                    }
                    sr >>= 2; sg >>= 2; sb >>= 2;
                    nv12[uv + x] = (byte)(((-38 * sr - 74 * sg + 112 * sb + 128) >> 8) + 128);
                    nv12[uv + x + 1] = (byte)(((112 * sr - 94 * sg - 18 * sb + 128) >> 8) + 128);
                }
            }
        }
        finally { src.UnlockBits(data); }
    }

    public static unsafe Bitmap Nv12ToBgra(byte[] nv12, int w, int h)
    {
        if (nv12.Length < w * h * 3 / 2) throw new ArgumentException("buffer NV12 incompleto", nameof(nv12));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            int ySize = w * h;
            for (int y = 0; y < h; y++)
            {
                byte* row = (byte*)data.Scan0 + y * data.Stride;
                int uv = ySize + (y / 2) * w;
                for (int x = 0; x < w; x++)
                {
                    int c = 298 * (nv12[y * w + x] - 16);
                    int d = nv12[uv + (x & ~1)] - 128;
                    int e = nv12[uv + (x & ~1) + 1] - 128;
                    row[x * 4] = Clamp((c + 516 * d + 128) >> 8);
                    row[x * 4 + 1] = Clamp((c - 100 * d - 208 * e + 128) >> 8);
                    row[x * 4 + 2] = Clamp((c + 409 * e + 128) >> 8);
                    row[x * 4 + 3] = 255;
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    public void Dispose()
    {
        _scaled?.Dispose();
        _scaled = null;
    }
}
