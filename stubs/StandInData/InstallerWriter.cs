// Writes stand-ins for the original game's proprietary files: a stand-in for GOG's offline
// installer of the game (and for its small Galaxy installer), in the layout GogInstaller and
// InstallerCheck read: an "MZ" file with the loader's offset table, the setup index's heading
// and its two blocks, then the file data in "zlb\x1a" chunks.
using System.Security.Cryptography;
using System.Text;
using PellaDex.Data.Png;

namespace PellaDex.StandIn;

public static class InstallerWriter
{
    /// <summary>Inno's compression settings the index can name.</summary>
    public const int Stored = 0, Lzma = 3, Lzma2 = 4;

    private static readonly byte[] _tableMark = [0x72, 0x44, 0x6C, 0x50, 0x74, 0x53, 0xCD, 0xE6, 0xD7, 0x7B, 0x0B, 0x2A];
    private const int TableAt = 0x100, SetupAt = 0x200;

    /// <summary>One file the installer puts down: its destination as the index keeps it, and its bytes.</summary>
    public sealed record Item(string Destination, byte[] Bytes, bool UserFile = true, string Check = "");

    /// <summary>
    /// Every file under <paramref name="gameFolder"/> as "{app}\..." entries, plus the kinds the
    /// extraction leaves out: one in {app}\__support, one outside {app} and one not flagged as the
    /// user's.
    /// </summary>
    public static List<Item> ItemsOf(string gameFolder)
    {
        var items = Directory.GetFiles(gameFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(f => new Item(@"{app}\" + Path.GetRelativePath(gameFolder, f).Replace('/', '\\'), File.ReadAllBytes(f)))
            .ToList();
        items.Add(new(@"{app}\__support\app\support.txt", "stand-in support file"u8.ToArray()));
        items.Add(new(@"{tmp}\setup-helper.dll", "stand-in helper"u8.ToArray()));
        items.Add(new(@"{app}\unins000.dat", "stand-in uninstaller data"u8.ToArray(), UserFile: false));
        return items;
    }

    /// <summary>
    /// Writes the installer. With <paramref name="compression"/> Lzma or Lzma2 every chunk is packed
    /// that way; the files share chunks of up to <paramref name="perChunk"/> files, and each file
    /// whose name ends in ".exe" goes through the call filter first.
    /// </summary>
    public static void Write(string path, IReadOnlyList<Item> items, int compression = Lzma2, int perChunk = 4)
    {
        var fileData = new Bytes();
        var data = new List<(long Chunk, long InChunk, long Size, long ChunkSize, byte[] Sha1, bool Filtered, bool Packed)>();
        for (int first = 0; first < items.Count; first += perChunk)
        {
            var group = items.Skip(first).Take(perChunk).ToList();
            var plain = new MemoryStream();
            long chunk = fileData.Length;
            var entries = new List<(long InChunk, long Size, byte[] Sha1, bool Filtered)>();
            foreach (var item in group)
            {
                var bytes = item.Bytes.ToArray();
                bool filtered = item.Destination.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                if (filtered) CallFilterApply.Apply(bytes);
                entries.Add((plain.Length, bytes.Length, SHA1.HashData(item.Bytes), filtered));
                plain.Write(bytes);
            }
            byte[] packed = compression switch
            {
                Lzma => LzmaLiterals.Stream(plain.ToArray()),
                Lzma2 => StandIn.Lzma2.Stream(plain.ToArray()),
                _ => plain.ToArray(),
            };
            fileData.Raw("zlb\u001A"u8).Raw(packed);
            foreach (var e in entries) data.Add((chunk, e.InChunk, e.Size, packed.Length, e.Sha1, e.Filtered, compression != Stored));
        }

        // The first block: the header's 31 texts, the nine counts (only files and data entries),
        // the fixed fields with the compression setting among them, the 46 header flags; then one
        // entry per file.
        var index = new Bytes();
        for (int i = 0; i < 31; i++) index.I32(0);
        index.I32(0).I32(0).I32(0).I32(0).I32(0).I32(0).I32(0).I32(items.Count).I32(items.Count);
        index.Zeros(28).Zeros(20).Zeros(12).Zeros(28).Zeros(12).Zeros(5).U8(compression).Zeros(2).Zeros(2).Zeros(8);
        index.Zeros(6);
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            index.I32(0);
            Utf16(index, item.Destination);
            index.I32(0).I32(0).I32(0).I32(0).I32(0);
            Utf16(index, item.Check);
            index.I32(0).I32(0).Zeros(20).I32(i).Zeros(14).Zeros(4).U8(item.UserFile ? 0 : 1);
        }

        // The second block: one data entry per file, in the same order.
        var dataBlock = new Bytes();
        foreach (var d in data)
        {
            int flags = (d.Filtered ? 1 << 4 : 0) | (d.Packed ? 1 << 7 : 0);
            dataBlock.Zeros(8).I32((int)d.Chunk).U64((ulong)d.InChunk).U64((ulong)d.Size).U64((ulong)d.ChunkSize)
                .Raw(d.Sha1).Zeros(16).U8(flags).U8(flags >> 8);
        }

        var setup = new Bytes();
        var heading = new byte[64];
        Encoding.ASCII.GetBytes("Inno Setup Setup Data (5.5.0) (u)").CopyTo(heading, 0);
        setup.Raw(heading);
        Block(setup, LzmaLiterals.Stream(index.ToArray()), squashed: true);
        Block(setup, dataBlock.ToArray(), squashed: false);

        var setupBytes = setup.ToArray();
        long fileDataAt = SetupAt + setupBytes.Length;
        var file = new Bytes().Raw("MZ"u8).Zeros(TableAt - 2).Raw(_tableMark)
            .I32(1).I32((int)(fileDataAt + fileData.Length)).I32(0).I32(0).I32(0).I32(SetupAt).I32((int)fileDataAt).I32(0);
        file.Zeros(SetupAt - file.Length).Raw(setupBytes).Raw(fileData.ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, file.ToArray());
    }

    /// <summary>The small Galaxy installer: an "MZ" file holding its name in UTF-16 and no setup data.</summary>
    public static void WriteGalaxyStub(string path) =>
        File.WriteAllBytes(path, new Bytes().Raw("MZ"u8).Zeros(0x3E).Raw(Encoding.Unicode.GetBytes("GOG Galaxy - Game Installer")).Zeros(64).ToArray());

    /// <summary>A length in bytes, then UTF-16LE text.</summary>
    private static void Utf16(Bytes b, string s)
    {
        var bytes = Encoding.Unicode.GetBytes(s);
        b.I32(bytes.Length).Raw(bytes);
    }

    /// <summary>
    /// An index block: the crc of the five bytes after it, the stored length, whether it is
    /// squashed, then the contents in pieces of up to 4096 bytes, each after its own crc.
    /// </summary>
    private static void Block(Bytes b, byte[] contents, bool squashed)
    {
        var pieces = new Bytes();
        for (int at = 0; at < contents.Length; at += 4096)
        {
            var piece = contents.AsSpan(at, Math.Min(4096, contents.Length - at));
            pieces.U32(Crc32.Compute(piece)).Raw(piece);
        }
        var head = new Bytes().I32(pieces.Length).U8(squashed ? 1 : 0).ToArray();
        b.U32(Crc32.Compute(head)).Raw(head).Raw(pieces.ToArray());
    }
}
