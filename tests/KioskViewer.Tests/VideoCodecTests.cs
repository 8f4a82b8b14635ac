using System.Drawing;
using KioskViewer.Core;
using Xunit;
using ColorConverter = KioskViewer.Core.ColorConverter;

namespace KioskViewer.Tests;

public class VideoCodecTests
{
    private static Bitmap Frame(int w, int h, int step)
    {
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.FillRectangle(Brushes.Red, 8 + step * 6, h / 4, w / 5, h / 3);
        g.FillEllipse(Brushes.Navy, w / 2, h / 2 - step * 3, w / 6, h / 5);
        return bmp;
    }

    // Mean absolute difference per channel over every pixel.
    private static double Difference(Bitmap a, Bitmap b)
    {
        long sum = 0;
        for (int y = 0; y < a.Height; y++)
            for (int x = 0; x < a.Width; x++)
            {
                Color p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                sum += Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
            }
        return sum / (3.0 * a.Width * a.Height);
    }

    [Theory]
    [InlineData(320, 240)]
    public void Frames_go_through_encoder_and_decoder_and_come_back_like_the_source(int w, int h)
    {
        using var encoder = new H264Encoder(w, h, 30, 2_000_000);
        using var decoder = new H264Decoder();
        encoder.Init();
        decoder.Init();

        var keyframes = new List<bool>();
        for (int i = 0; i < 12; i++)
        {
            if (i == 8) encoder.RequestKeyframe();
            using var source = Frame(w, h, i);
            var units = encoder.EncodeFrame(source);
            Assert.NotEmpty(units);
            keyframes.Add(units[0].IsKeyframe);
            byte[]? nv12 = null;
            foreach (var unit in units) nv12 = decoder.Decode(unit.Data, w, h) ?? nv12;
            Assert.NotNull(nv12);
            Assert.Equal(w * h * 3 / 2, nv12!.Length);
            using var decoded = ColorConverter.Nv12ToBgra(nv12, w, h);
            Assert.True(Difference(source, decoded) < 10, $"frame {i} differs by {Difference(source, decoded)}");
        }
        Assert.True(keyframes[0]);
        Assert.False(keyframes[1]);
        Assert.False(keyframes[7]);
        Assert.True(keyframes[8]);
    }

    [Fact]
    public void Color_converter_round_trips_and_scales_to_its_size()
    {
        using var source = Frame(64, 48, 1);
        using var same = new ColorConverter(64, 48);
        var nv12 = new byte[same.Nv12ByteSize];
        same.BgraToNv12(source, nv12);
        using (var back = ColorConverter.Nv12ToBgra(nv12, 64, 48))
            Assert.True(Difference(source, back) < 8);

        // White is Y 235, and a bitmap twice the converter's size comes out at the converter's size.
        using var big = Frame(128, 96, 1);
        using var half = new ColorConverter(64, 48);
        nv12 = new byte[half.Nv12ByteSize];
        half.BgraToNv12(big, nv12);
        Assert.Equal(235, nv12[0]);
        using var scaled = ColorConverter.Nv12ToBgra(nv12, 64, 48);
        Assert.True(Difference(source, scaled) < 20);
    }
}
