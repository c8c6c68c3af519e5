using System.Reflection;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Saving;

/// <summary>The savegame file: a header, then one tagged value - the whole game.</summary>
public static class SaveFile
{
    public const uint Magic = 0x5653_4748;
    public const int Version = 2;

    /// <summary>True iff the stream holds a savegame this writer produced.</summary>
    public static bool IsSave(Stream stream)
    {
        Span<byte> bytes = stackalloc byte[4];
        // A stream shorter than four bytes gives false instead of throwing. Either way the stream
        // has moved past the bytes read.
        return stream.ReadAtLeast(bytes, 4, false) == 4 && System.BitConverter.ToUInt32(bytes) == Magic;
    }

    public static void Write(
        Stream stream, object root, GameTables tables,
        IReadOnlyList<string>? mods = null)
    {
        var writer = new SaveWriter(stream, tables);
        // Version 2 names the mods the saved game was played with, in load order.
        writer.WriteHeader(Version, mods ?? Array.Empty<string>());
        writer.Value(root);
        writer.Flush();
    }

    /// <summary>
    /// The mods a game written by <see cref="Write"/> was played with, from its header alone - or
    /// null for one saved before naming them. A stream that is no save throws InvalidDataException.
    /// </summary>
    public static IReadOnlyList<string>? ReadMods(Stream stream)
    {
        // leaveOpen keeps the caller's stream open when the reader is disposed.
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != Magic)
            throw new InvalidDataException("Not a PellaDex saved game.");
        // Saves before version 2 hold no mod list, so reading stops after the version.
        if (reader.ReadInt32() < 2)
            return null;
        int count = reader.ReadInt32();
        // A count outside 0 to 1000 is treated as a stream that is no save, before any list is
        // allocated.
        if (count is < 0 or > 1000)
            throw new InvalidDataException("Not a PellaDex saved game.");
        var mods = new List<string>(count);
        for (int i = 0; i < count; i++)
            mods.Add(reader.ReadString());
        return mods;
    }

    /// <summary>
    /// Reads a game written by <see cref="Write"/>. Every computer-player field of the loaded game
    /// is set to <paramref name="computerPlayers"/>, left null where none is given (a command, or
    /// only the header wanted); the saved types are looked up in <paramref name="assemblies"/>.
    /// </summary>
    public static object Read(
        Stream stream, GameTables tables, IComputerPlayer? computerPlayers = null,
        params Assembly[] assemblies)
    {
        var reader = new SaveReader(stream, tables, computerPlayers, assemblies);
        int version = reader.ReadHeader();
        // Older versions are read on; only a newer one is refused. The header, mods included, has
        // already been read by then.
        if (version > Version)
            throw new InvalidDataException($"The saved game is from a newer version ({version}).");

        return reader.Value();
    }
}
