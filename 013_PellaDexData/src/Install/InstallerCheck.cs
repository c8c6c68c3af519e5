using System.Buffers.Binary;
using System.Text;
using PellaDex.Data.Installer;

namespace PellaDex.Data.Install;

/// <summary>
/// Tells the two Pax Imperia installer builds apart from just their bytes.
/// </summary>
public static class InstallerCheck {
    // The tag Inno's loader puts at the front of its offset table.
    private static readonly byte[] _tableMark = [0x72, 0x44, 0x6C, 0x50, 0x74, 0x53, 0xCD, 0xE6, 0xD7, 0x7B, 0x0B, 0x2A];
    /// <summary>
    /// Only the prefix without a version, so any Inno version counts here; SetupIndex checks the
    /// exact version later.
    /// </summary>
    private static readonly byte[] _setupDataMark = Encoding.ASCII.GetBytes("Inno Setup Setup Data (");
    /// <summary>
    /// The stub keeps this name as UTF-16LE, hence Encoding.Unicode.
    /// </summary>
    private static readonly byte[] _stubName = Encoding.Unicode.GetBytes("GOG Galaxy - Game Installer");

    // The table sits within the front of the file.
    private const int SearchLength = 8 << 20;

    public static InstallerKind Identify(string path) {
        try {
            using FileStream file = File.OpenRead(path);
            // At most 8 MiB is read, and smaller files are read whole.
            var head = new byte[(int)Math.Min(file.Length, SearchLength)];
            file.ReadExactly(head);

            if (head.Length < 2 || head[0] != 'M' || head[1] != 'Z')
                return InstallerKind.Unknown;

            // A table that points at readable setup data marks the offline build; otherwise the stub's name marks the GOG Galaxy one.
            LoaderTable? table = FindTable(head);
            // A table whose setup offset doesn't hold the marker falls through to the stub-name
            // check.
            if (table is { } found && HasSetupData(file, found.SetupData))
                return InstallerKind.Offline;

            return head.AsSpan().IndexOf(_stubName) >= 0 ? InstallerKind.GalaxyStub : InstallerKind.Unknown;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // A file gone between choosing and reading it, or one without read access, is an installer this cannot take.
            return InstallerKind.Unknown;
        }
    }

    /// <summary>
    /// The loader's offset table in <paramref name="file"/>, or null when it has none.
    /// </summary>
    internal static LoaderTable? ReadTable(Stream file) {
        // Always reads from the start, leaving the stream after the head it read.
        file.Position = 0;
        var head = new byte[(int)Math.Min(file.Length, SearchLength)];
        file.ReadExactly(head);
        return FindTable(head);
    }

    /// <summary>
    /// The loader's offset table within <paramref name="head"/>, if present.
    /// </summary>
    private static LoaderTable? FindTable(byte[] head) {
        int mark = head.AsSpan().IndexOf(_tableMark);
        // The table's fields run to byte 28 after the mark: SetupData at 20 and FileData at 24, 4
        // bytes each.
        if (mark < 0 || mark + _tableMark.Length + 28 > head.Length)
            return null;

        Span<byte> table = head.AsSpan(mark + _tableMark.Length);
        return new LoaderTable(
            SetupData: BinaryPrimitives.ReadUInt32LittleEndian(table[20..]),
            FileData: BinaryPrimitives.ReadUInt32LittleEndian(table[24..]));
    }

    private static bool HasSetupData(FileStream file, long offset) {
        // An offset past the end returns false instead of letting ReadExactly throw.
        if (offset + _setupDataMark.Length > file.Length)
            return false;
        var mark = new byte[_setupDataMark.Length];
        file.Position = offset;
        file.ReadExactly(mark);
        return mark.AsSpan().SequenceEqual(_setupDataMark);
    }
}
