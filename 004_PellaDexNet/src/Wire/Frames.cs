using System.Buffers.Binary;

namespace PellaDex.Net.Wire;

/// <summary>
/// Cuts the byte stream into messages: a four-byte little-endian body length, the type tag, then the body.
/// Reads take exactly one frame's bytes, so whatever follows stays in the stream for whoever takes it over.
/// </summary>
public static class Frames
{
    private const int Head = 5;

    /// <summary>
    /// The next frame, or null when the stream ended cleanly between frames. A stream that ends inside a
    /// frame throws <see cref="EndOfStreamException"/>; a length past <see cref="NetProtocol.MaxMessage"/>
    /// is refused before anything is allocated.
    /// </summary>
    public static (MessageType Type, byte[] Payload)? Read(Stream stream)
    {
        byte[] head = new byte[Head];
        int got = stream.Read(head, 0, Head);
        if (got == 0) return null;
        stream.ReadExactly(head, got, Head - got);

        int length = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (length < 0 || length > NetProtocol.MaxMessage) throw new InvalidDataException(NetText.MessageTooLarge);
        byte[] payload = new byte[length];
        stream.ReadExactly(payload);
        return ((MessageType)head[4], payload);
    }

    /// <summary>
    /// One Write for the whole frame, so a WebSocket carries it as one message and two writers never
    /// interleave inside one.
    /// </summary>
    public static void Write(Stream stream, MessageType type, byte[] payload)
    {
        byte[] frame = new byte[Head + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        frame[4] = (byte)type;
        payload.CopyTo(frame, Head);
        stream.Write(frame);
        stream.Flush();
    }
}
