using System.Buffers.Binary;
using System.Text;

namespace PellaDex.Data.Installer;

/// <summary>
/// Sequential reader over the decompressed Inno 5.5.0 Unicode setup index, in the little-endian byte order Inno keeps on disk.
/// </summary>
internal sealed class IndexReader {
    private Stream _input;
    /// <summary>
    /// Shared by the fixed-width reads and overwritten on each call; eight bytes fits the widest,
    /// U64.
    /// </summary>
    private readonly byte[] _scratch = new byte[8];

    public IndexReader(Stream input) {
        _input = input;
    }

    public byte U8() {
        _input.ReadExactly(_scratch, 0, 1);
        return _scratch[0];
    }

    public ushort U16() {
        _input.ReadExactly(_scratch, 0, 2);
        return BinaryPrimitives.ReadUInt16LittleEndian(_scratch);
    }

    public uint U32() {
        _input.ReadExactly(_scratch, 0, 4);
        return BinaryPrimitives.ReadUInt32LittleEndian(_scratch);
    }

    public ulong U64() {
        _input.ReadExactly(_scratch, 0, 8);
        return BinaryPrimitives.ReadUInt64LittleEndian(_scratch);
    }

    public byte[] Bytes(int count) {
        byte[] bytes = new byte[count];
        _input.ReadExactly(bytes);
        return bytes;
    }

    public void Skip(int count) {
        // Reads and discards in 256-byte steps rather than seeking, so it also works on a stream
        // that cannot seek.
        Span<byte> scratch = stackalloc byte[256];
        while (count > 0) {
            int take = Math.Min(count, scratch.Length);
            _input.ReadExactly(scratch[..take]);
            count -= take;
        }
    }

    /// <summary>
    /// A length-prefixed UTF-16LE string; Inno's Unicode edition keeps every
    /// name and path this way.
    /// </summary>
    public string Text() {
        // The prefix counts bytes, not characters. A prefix above int.MaxValue turns negative
        // through the cast, e.g. 0x80000000, and anything over 64 MiB is refused.
        int length = (int)U32();
        if (length < 0 || length > 64 << 20)
            throw new InvalidDataException("The installer is damaged: download it again from your GOG library.");

        return Encoding.Unicode.GetString(Bytes(length));
    }

    public void SkipTexts(int count) {
        for (int i = 0; i < count; i++) {
            int length = (int)U32();
            if (length < 0)
                throw new InvalidDataException("The installer is damaged: download it again from your GOG library.");

            Skip(length);
        }
    }

    /// <summary>
    /// Inno's sets of settings are packed one bit each and padded to whole
    /// bytes; <paramref name="count"/> is how many settings the set holds.
    /// </summary>
    public ulong Flags(int count) {
        // Rounds up to whole bytes: 46 settings take 6 bytes and 10 take 2.
        int bytes = (count + 7) / 8;
        ulong flags = 0;
        for (int i = 0; i < bytes; i++)
            flags |= (ulong)U8() << (8 * i);
        if (bytes == 3)
            U8();                                        // Inno keeps these sets at 8, 16 or 32 bits
        return flags;
    }

    public void SkipWindowsVersions() {
        Skip(20);
    }
}
