using System;
using System.Threading.Tasks;
using MessagePack;

namespace KioskViewer.Protocol;

public static class PipeProtocol
{
    /// <summary>
    /// One ReadAsync may return fewer bytes than asked, so this loops until exactly count bytes
    /// fill buffer from offset.
    /// </summary>
    public static async Task ReadExactAsync(System.IO.Stream stream, byte[] buffer, int offset, int count, System.Threading.CancellationToken ct)
    {
        int totalRead = 0;
        while (totalRead < count)
        {
            int bytesRead = await stream.ReadAsync(buffer.AsMemory(offset + totalRead, count - totalRead), ct);
            // A zero-byte read means the peer closed; throwing stops a half-read frame from being
            // parsed.
            if (bytesRead == 0) throw new System.IO.EndOfStreamException("Pipe closed unexpectedly.");
            totalRead += bytesRead;
        }
    }

    /// <summary>
    /// Frame layout: 4-byte little-endian length, 1 type byte, then length-1 payload bytes. The
    /// length counts the type byte.
    /// </summary>
    public static async Task<(MessageType Type, byte[] Payload)> ReadFrameAsync(System.IO.Stream stream, System.Threading.CancellationToken ct)
    {
        byte[] lenBuf = new byte[5];
        await ReadExactAsync(stream, lenBuf, 0, 5, ct);

        uint length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(lenBuf.AsSpan(0, 4));
        MessageType type = (MessageType)lenBuf[4];

        // Zero would leave no room for the type byte.
        if (length < 1) throw new System.IO.InvalidDataException($"Frame length invalido: {length}");
        // Caps allocation at 5,000,000 bytes so a corrupt or hostile length cannot force a huge
        // buffer.
        if (length > 5_000_000) throw new System.IO.InvalidDataException($"Frame too large: {length}");

        // Example: length 11 gives a 10-byte payload; length 1 gives an empty payload and no read.
        int payloadLen = (int)length - 1;
        byte[] payload = payloadLen > 0 ? new byte[payloadLen] : Array.Empty<byte>();
        if (payloadLen > 0)
            await ReadExactAsync(stream, payload, 0, payloadLen, ct);

        return (type, payload);
    }

    /// <summary>
    /// Writes the same layout ReadFrameAsync expects; the flush pushes the frame out before
    /// returning.
    /// </summary>
    public static async Task WriteFrameAsync<T>(System.IO.Stream stream, MessageType type, T message, System.Threading.CancellationToken ct)
    {
        byte[] payload = MessagePackSerializer.Serialize(message);
        // Adds 1 for the type byte; a payload above 4,999,999 bytes will be refused by the reader.
        uint length = (uint)(payload.Length + 1);

        byte[] lenBuf = new byte[5];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(lenBuf.AsSpan(0, 4), length);
        lenBuf[4] = (byte)type;

        await stream.WriteAsync(lenBuf, ct);
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }
}
