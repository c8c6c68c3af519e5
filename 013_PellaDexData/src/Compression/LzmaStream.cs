using System.IO;

namespace PellaDex.Data.Compression;

// A decompression stream, as they are read: bytes are asked for a few at a
// time and the decoder produces them as whole units whenever is convenient.
internal sealed class LzmaStream : Stream
{
    private readonly LzmaDecoder _decoder;

    /// <summary>
    /// A stream as the installer packs one: the properties byte and the little-endian
    /// dictionary size, then the range-coded data, read from <paramref name="input"/> as the
    /// output is asked for.
    /// </summary>
    public LzmaStream(Stream input)
    {
        Span<byte> header = stackalloc byte[5];
        try
        {
            input.ReadExactly(header);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException(Strings.LzmaTruncated);
        }
        _decoder = new LzmaDecoder(new OutWindow(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[1..])));
        _decoder.SetProperties(header[0]);
        _decoder.ResetState();
        _decoder.Range.Start(input);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// The decoded length is not known here, and the stream only reads forward.
    /// </summary>
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
        => Read(buffer.AsSpan(offset, count));

    /// <summary>
    /// Fewer bytes than asked come back only after the end marker, and 0 once nothing is left.
    /// </summary>
    public override int Read(Span<byte> buffer) => _decoder.Decode(buffer);
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
