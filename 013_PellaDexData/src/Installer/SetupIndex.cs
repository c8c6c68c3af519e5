/*
 * Reads an Inno Setup 5.5.0 Unicode index from an installer stream and keeps the compression
 * setting, the file entries and the data entries. Read checks the 64-byte version string at the
 * given offset. It then opens two compressed blocks in turn through IndexBlock: the first holds
 * the header, the records that PassOver reads past, and the file entries; the second holds the
 * data entries. Every helper shares one IndexReader and must consume exactly its record's bytes,
 * because each later field is found only by position. The counts read in Header decide how many
 * records of each kind follow.
 */
using System.Text;

namespace PellaDex.Data.Installer;

/// <summary>
/// The parts of Inno Setup's compressed index that say where the game's files live: the
/// setting that chose its compressor and one entry per file and per data block.
/// </summary>
internal sealed class SetupIndex {
    public const string SupportedVersion = "Inno Setup Setup Data (5.5.0) (u)";

    // What precedes the file entries; every variable-length text takes a 4-byte size prefix, so most are skipped.
    private const int HeaderTexts = 31;
    /// <summary>
    /// Flags rounds 46 bits up to six bytes, so bit 37 falls in the fifth byte.
    /// </summary>
    private const int HeaderFlagCount = 46;
    private const int EncryptionUsedFlag = 37;
    /// <summary>
    /// Thirty-two file flags take four bytes, and ten data flags take two.
    /// </summary>
    private const int FileFlagCount = 32;
    private const int DataFlagCount = 10;

    public IReadOnlyList<FileEntry> Files { get; }
    public IReadOnlyList<DataEntry> Data { get; }
    /// <summary>
    /// The raw compressor byte from the header, kept as read without checking it against any known
    /// value.
    /// </summary>
    public int Compression { get; }

    private SetupIndex(IReadOnlyList<FileEntry> files, IReadOnlyList<DataEntry> data, int compression) {
        Files = files;
        Data = data;
        Compression = compression;
    }

    public static SetupIndex Read(Stream file, long offset) {
        file.Position = offset;
        Span<byte> head = stackalloc byte[64];
        file.ReadExactly(head);
        // The 64 bytes hold the version text padded with NULs, so trimming them lets the
        // 33-character supported string compare equal.
        string version = Encoding.ASCII.GetString(head).TrimEnd('\0');
        if (version != SupportedVersion)
            throw new InvalidDataException($"The installer is in a form this cannot read ({version}); only GOG's installer setup_pax_imperia_2.0.0.12.exe is known.");

        IndexCounts counts;
        int compression;
        var files = new List<FileEntry>();
        List<DataEntry> data;

        // The data entries sit in a second block, opened only after this one is disposed, so the
        // counts must be taken from this block first.
        using (Stream index = IndexBlock.Open(file)) {
            var r = new IndexReader(index);
            (counts, compression) = Header(r);
            PassOver(r, counts);                              // languages, messages, permissions, the component trees
            for (int i = 0; i < counts.Files; i++)
                files.Add(ReadFile(r));
        }

        // Header caps counts.Data at 100,000, so the cast and this capacity stay small.
        data = new List<DataEntry>((int)counts.Data);
        using (Stream block = IndexBlock.Open(file)) {
            var r = new IndexReader(block);
            for (int i = 0; i < counts.Data; i++)
                data.Add(ReadData(r));
        }

        return new SetupIndex(files, data, compression);
    }

    private static (IndexCounts Counts, int Compression) Header(IndexReader r) {
        r.SkipTexts(HeaderTexts);

        // Nine consecutive counts whose order is set by the IndexCounts constructor; PassOver,
        // Read and the cap below all depend on that order.
        var counts = new IndexCounts(
            r.U32(),
            r.U32(),
            r.U32(),
            r.U32(),
            r.U32(),
            r.U32(),
            r.U32(),
            r.U32(),
            r.U32());

        r.Skip(28);
        // Only the file, data and message counts are capped, and each is rejected above 100,000.
        if (counts.Files > 100_000 || counts.Data > 100_000 || counts.Messages > 100_000)
            throw new InvalidDataException("The installer is damaged: download it again from your GOG library.");

        r.SkipWindowsVersions();                          // MinVersion, OnlyBelowVersion
        r.Skip(12);
        r.Skip(28);
        r.Skip(12);
        r.Skip(5);
        byte compression = r.U8();
        r.Skip(2);
        r.Skip(2);
        r.Skip(8);

        // The file data could have been password-locked and this reader never keys it, so refuse that up front.
        if ((r.Flags(HeaderFlagCount) & (1UL << EncryptionUsedFlag)) != 0)
            throw new InvalidDataException("The installer's files are locked with a password.");

        return (counts, compression);
    }

    private static void PassOver(IndexReader r, IndexCounts counts) {
        for (int i = 0; i < counts.Languages; i++) {
            r.SkipTexts(DataFlagCount);
            r.Skip(21);
        }

        for (int i = 0; i < counts.Messages; i++) {
            r.SkipTexts(2);
            r.Skip(4);
        }

        for (int i = 0; i < counts.Permissions; i++)
            r.SkipTexts(1);

        for (int i = 0; i < counts.Types; i++) {
            r.SkipTexts(4);
            r.SkipWindowsVersions();
            // A one-bit set still takes a whole byte.
            r.Flags(1);
            r.Skip(9);
        }

        for (int i = 0; i < counts.Components; i++) {
            r.SkipTexts(5);
            r.Skip(13);
            r.SkipWindowsVersions();
            r.Flags(5);
            r.Skip(8);
        }

        for (int i = 0; i < counts.Tasks; i++) {
            r.SkipTexts(6);
            r.Skip(5);
            r.SkipWindowsVersions();
            r.Flags(5);
        }

        for (int i = 0; i < counts.Directories; i++) {
            r.SkipTexts(7);
            r.Skip(4);
            r.SkipWindowsVersions();
            r.Skip(2);
            r.Flags(5);
        }
    }

    /// <summary>
    /// Only the destination, check, block number and whether the type byte is zero are kept;
    /// the rest is read past.
    /// </summary>
    private static FileEntry ReadFile(IndexReader r) {
        // Of the first three texts only the second, the destination, is kept; the check text is
        // the seventh.
        r.SkipTexts(1);
        string destination = r.Text();
        r.SkipTexts(2);
        r.SkipTexts(3);
        string check = r.Text();
        r.SkipTexts(2);
        r.SkipWindowsVersions();
        uint block = r.U32();
        r.Skip(14);

        r.Flags(FileFlagCount);
        byte type = r.U8();

        return new FileEntry(destination, block, check, type == 0);
    }

    private static DataEntry ReadData(IndexReader r) {
        r.Skip(8);

        ulong offset = r.U32();
        // The 64-bit fields are cast to long, so any stored value at or above 2^63 turns negative
        // and is rejected below.
        long offsetInChunk = (long)r.U64();
        long size = (long)r.U64();
        long chunkSize = (long)r.U64();
        byte[] sha1 = r.Bytes(20);
        r.Skip(16);
        // Bits 4, 7 and 6 of these two bytes become CallsFiltered, Compressed and Encrypted.
        ulong flags = r.Flags(DataFlagCount);

        if (chunkSize < 0 || offsetInChunk < 0 || size < 0)
            throw new InvalidDataException("The installer is damaged: download it again from your GOG library.");

        return new DataEntry(
            ChunkOffset: (long)offset,
            OffsetInChunk: offsetInChunk,
            Size: size,
            ChunkSize: chunkSize,
            Sha1: sha1,
            CallsFiltered: (flags & (1UL << 4)) != 0,
            Compressed: (flags & (1UL << 7)) != 0,
            Encrypted: (flags & (1UL << 6)) != 0);
    }
}
