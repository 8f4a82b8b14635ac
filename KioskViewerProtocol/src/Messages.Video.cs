using System;
using MessagePack;

namespace KioskViewer.Protocol;

[MessagePackObject]
public class VideoFrameMsg
{
    [Key(0)] public string SessionToken { get; set; } = "";
    [Key(1)] public long TimestampUtc { get; set; }
    /// <summary>
    /// FrameAckMsg echoes this number back to confirm the frame.
    /// </summary>
    [Key(2)] public long SequenceNumber { get; set; }
    [Key(3)] public byte[] Data { get; set; } = Array.Empty<byte>();
    [Key(4)] public bool IsKeyframe { get; set; }
    [Key(5)] public int Width { get; set; }
    [Key(6)] public int Height { get; set; }
    /// <summary>
    /// A byte codec id; 1 is the default when the sender leaves it unset.
    /// </summary>
    [Key(7)] public byte Codec { get; set; } = 1;
}

[MessagePackObject]
public class FrameAckMsg
{
    [Key(0)] public long SequenceNumber { get; set; }
}
