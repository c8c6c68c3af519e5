using System.Buffers.Binary;
using System.Text;

namespace PellaDex.Sim.Saving.Original;

/// <summary>Sequential reader for the classic format's primitives: little-endian integers,
/// IEEE doubles, length-prefixed Pascal strings, and raw byte runs. A big-endian mark
/// (0x4D4D) flips integer byte order; strings and byte arrays stay as-is.</summary>
internal sealed class OriginalStream
{
    /// <summary>
    /// Closes each block but End() reads its place without comparing it to this value.
    /// </summary>
    public const int EndMarker = 1997;

    private readonly BinaryReader _in;
    private bool _swap;

    public OriginalStream(Stream stream)
    {
        // leaveOpen keeps the caller's stream open when the reader is disposed. Strings are
        // decoded by Windows1252 below, so the reader's encoding does not reach them.
        _in = new BinaryReader(stream, Encoding.Latin1, leaveOpen: true);
    }

    /// <summary>Reads the byte-order mark that follows the section name.</summary>
    public bool ReadMark()
    {
        ushort mark = _in.ReadUInt16();
        // Any mark other than 0x4D4D leaves little-endian order, even an invalid one, so callers
        // must check the return value.
        _swap = mark == 0x4D4D;
        return mark == 0x4949 || mark == 0x4D4D;
    }

    public int Int32()
    {
        int v = _in.ReadInt32();
        return _swap ? BinaryPrimitives.ReverseEndianness(v) : v;
    }

    public short Int16()
    {
        short v = _in.ReadInt16();
        return _swap ? BinaryPrimitives.ReverseEndianness(v) : v;
    }

    public byte Byte() => _in.ReadByte();

    public sbyte SByte() => _in.ReadSByte();

    public bool Bool() => _in.ReadByte() != 0;

    public double Double()
    {
        // Each 32-bit half is byte-swapped on its own and the low half is always read first, so a
        // big-endian mark does not swap the two words.
        uint low = (uint)Int32();
        uint high = (uint)Int32();
        return BitConverter.Int64BitsToDouble((long)high << 32 | low);
    }

    /// <summary>Reads a Pascal string as single-byte text; the encoding is unknown beyond
    /// ASCII and high bytes are decoded as WINDOWS-1252, so they stay distinct characters
    /// that round-trip.</summary>
    public string String()
    {
        short length = Int16();
        // A negative length reads nothing. Near the end of the stream ReadBytes can return fewer
        // bytes than asked, without throwing.
        return Windows1252(_in.ReadBytes(Math.Max(0, (int)length)));
    }

    public byte[] Bytes(int count) => _in.ReadBytes(count);

    /// <summary>Reads a block terminator without checking it.</summary>
    public void End() => Int32();

    private static string Windows1252(byte[] bytes)
    {
        var chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            // Only 0x80 to 0x9F differ from Latin-1; every other byte maps to the char with the
            // same code.
            chars[i] = bytes[i] is >= 0x80 and <= 0x9F
                ? _high[bytes[i] - 0x80]
                : (char)bytes[i];
        }

        return new string(chars);
    }

    /// <summary>
    /// Indexed by byte minus 0x80, so it must hold exactly 32 entries.
    /// </summary>
    private static readonly char[] _high =
    [
        '€', '\x81', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\x8D', 'Ž', '\x8F',
        '\x90', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\x9D', 'ž', 'Ÿ',
    ];
}
