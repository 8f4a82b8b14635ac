using KioskViewer.Protocol;
using MessagePack;
using Xunit;

namespace KioskViewerProtocol.Tests;

public class PipeProtocolTests
{
    [Fact]
    public async Task Frame_written_is_read_back_with_type_and_payload()
    {
        var ms = new MemoryStream();
        var sent = new VideoFrameMsg { SessionToken = "t", SequenceNumber = 7, Data = new byte[] { 1, 2, 3 }, IsKeyframe = true, Width = 640, Height = 360 };
        await PipeProtocol.WriteFrameAsync(ms, MessageType.VideoFrame, sent, CancellationToken.None);
        await PipeProtocol.WriteFrameAsync(ms, MessageType.FrameAck, new FrameAckMsg { SequenceNumber = 7 }, CancellationToken.None);
        ms.Position = 0;

        var (type, payload) = await PipeProtocol.ReadFrameAsync(ms, CancellationToken.None);
        Assert.Equal(MessageType.VideoFrame, type);
        var got = MessagePackSerializer.Deserialize<VideoFrameMsg>(payload);
        Assert.Equal(("t", 7L, true, 640, 360), (got.SessionToken, got.SequenceNumber, got.IsKeyframe, got.Width, got.Height));
        Assert.Equal(new byte[] { 1, 2, 3 }, got.Data);

        var (type2, payload2) = await PipeProtocol.ReadFrameAsync(ms, CancellationToken.None);
        Assert.Equal(MessageType.FrameAck, type2);
        Assert.Equal(7, MessagePackSerializer.Deserialize<FrameAckMsg>(payload2).SequenceNumber);
    }

    [Theory]
    [InlineData(0u)]
    [InlineData(5_000_001u)]
    public async Task Frame_length_out_of_range_is_refused(uint length)
    {
        var header = new byte[5];
        BitConverter.GetBytes(length).CopyTo(header, 0);
        header[4] = (byte)MessageType.VideoFrame;
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeProtocol.ReadFrameAsync(new MemoryStream(header), CancellationToken.None));
    }

    [Fact]
    public async Task Stream_ending_inside_a_frame_throws_end_of_stream()
    {
        var ms = new MemoryStream();
        await PipeProtocol.WriteFrameAsync(ms, MessageType.ClipboardText, new ClipboardTextMsg { Text = "hola" }, CancellationToken.None);
        var cut = ms.ToArray().AsSpan(0, (int)ms.Length - 2).ToArray();
        await Assert.ThrowsAsync<EndOfStreamException>(() => PipeProtocol.ReadFrameAsync(new MemoryStream(cut), CancellationToken.None));
    }
}
