using System.IO;

namespace PellaDex.Data.Compression;

// LZMA2 as the installer packs a chunk: one byte naming the dictionary size, then
// chunks, each either stored or LZMA-coded, each headed by a control byte, up to a
// control byte of 0.
internal sealed class Lzma2Stream : Stream
{
    private readonly Stream _input;
    private readonly OutWindow _window;
    private readonly LzmaDecoder _decoder;

    // What is left of the chunk being read out, and whether it is stored.
    private int _left;
    private bool _stored;
    private bool _ended;
    private bool _needProperties = true;

    /// <summary>
    /// <paramref name="expected"/> is how much output is wanted at most, which bounds the
    /// window however large the dictionary claims to be.
    /// </summary>
    public Lzma2Stream(Stream input, long expected)
    {
        _input = input;
        int dictionary = Next();
        // 40 names 4 GiB less one; past that nothing.
        if (dictionary > 40)
            throw new InvalidDataException(Strings.LzmaCorrupt);
        long size = dictionary == 40 ? uint.MaxValue : (2L | (dictionary & 1)) << (dictionary / 2 + 11);
        _window = new OutWindow(size, expected);
        _decoder = new LzmaDecoder(_window);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
        => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        int filled = 0;
        while (filled < buffer.Length)
        {
            if (_left == 0)
            {
                // A chunk's coded units end with it: one still being written means damage.
                if (_decoder.Pending)
                    throw new InvalidDataException(Strings.LzmaCorrupt);
                if (_ended || !NextChunk())
                    break;
                continue;
            }
            var part = buffer.Slice(filled, Math.Min(_left, buffer.Length - filled));
            int got;
            if (_stored)
            {
                got = _input.Read(part);
                if (got == 0)
                    throw new InvalidDataException(Strings.LzmaTruncated);
                foreach (byte b in part[..got])
                    _window.Put(b);
            }
            else
            {
                got = _decoder.Decode(part);
                if (got == 0)
                    throw new InvalidDataException(Strings.LzmaCorrupt);
            }
            filled += got;
            _left -= got;
        }
        return filled;
    }

    // Reads a chunk's header; false at the end marker.
    private bool NextChunk()
    {
        int control = Next();
        if (control == 0)
        {
            _ended = true;
            return false;
        }
        if (control is 1 or 2)
        {
            // Stored: 1 also starts a fresh dictionary.
            if (control == 1)
                _window.Reset();
            _stored = true;
            _left = (Next() << 8 | Next()) + 1;
            return true;
        }
        if (control < 0x80)
            throw new InvalidDataException(Strings.LzmaCorrupt);

        // Bits 5 and 6: 0 keeps everything, 1 resets the state, 2 also reads new properties,
        // 3 also starts a fresh dictionary. The low five bits are the size's top bits.
        int reset = (control >> 5) & 3;
        _left = ((control & 0x1F) << 16 | Next() << 8 | Next()) + 1;
        int packed = (Next() << 8 | Next()) + 1;
        if (reset == 3)
            _window.Reset();
        if (reset >= 2)
        {
            _decoder.SetProperties(Next());
            _needProperties = false;
        }
        else if (_needProperties)
            throw new InvalidDataException(Strings.LzmaCorrupt);
        if (reset >= 1)
            _decoder.ResetState();

        // Every LZMA chunk starts the range coder afresh on exactly its packed bytes.
        var data = new byte[packed];
        try
        {
            _input.ReadExactly(data);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException(Strings.LzmaTruncated);
        }
        _decoder.Range.Start(new MemoryStream(data));
        _stored = false;
        return true;
    }

    private int Next()
    {
        int b = _input.ReadByte();
        if (b < 0)
            throw new InvalidDataException(Strings.LzmaTruncated);
        return b;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
