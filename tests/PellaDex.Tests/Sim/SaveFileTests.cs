using PellaDex.Ai;
using PellaDex.Sim;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Setup;

namespace PellaDex.Tests.Sim;

public class SaveFileTests
{
    /// <summary>A game written with SaveFile.Write reads back with SaveFile.Read to the same state hash, and
    /// plays on as the original does; ReadMods reads the save's mod list from its header.</summary>
    [Fact]
    public void SavedGameReadsBackAndPlaysOn()
    {
        var tables = TestTables.Loaded;
        Game game = NewGame.Create(TestTables.Setup(9, tables), tables, new ComputerPlayer());
        for (int i = 0; i < 150; i++) game.Step();

        using var stream = new MemoryStream();
        SaveFile.Write(stream, game, tables, ["bounty", "simplecombat"]);
        stream.Position = 0;
        Assert.Equal(["bounty", "simplecombat"], SaveFile.ReadMods(stream));
        stream.Position = 0;
        var loaded = Assert.IsType<Game>(SaveFile.Read(stream, tables, new ComputerPlayer()));

        Assert.Equal(game.Hash(), loaded.Hash());
        for (int i = 0; i < 100; i++)
        {
            game.Step();
            loaded.Step();
        }
        Assert.Equal(game.Hash(), loaded.Hash());
    }

    /// <summary>A version 1 save names no mods: ReadMods gives null. Anything else is no save, and a save
    /// from a newer version is not read.</summary>
    [Fact]
    public void OldSavesNoSavesAndNewerSaves()
    {
        var old = new MemoryStream();
        using (var writer = new BinaryWriter(old, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(SaveFile.Magic);
            writer.Write(1);
        }
        old.Position = 0;
        Assert.Null(SaveFile.ReadMods(old));
        Assert.Throws<InvalidDataException>(() => SaveFile.ReadMods(new MemoryStream([1, 2, 3, 4, 2, 0, 0, 0])));
        var newer = new MemoryStream();
        SaveFile.Write(newer, 1, TestTables.Loaded);
        newer.Position = 4;
        newer.Write(BitConverter.GetBytes(SaveFile.Version + 1));
        newer.Position = 0;
        Assert.Throws<InvalidDataException>(() => SaveFile.Read(newer, TestTables.Loaded));
    }

    /// <summary>A set reads back as a set that finds each of its items, and an array of arrays of a
    /// generic type reads back.</summary>
    [Fact]
    public void SetsAndArraysOfGenericArraysReadBack()
    {
        var items = Enumerable.Range(0, 50).Select(_ => new Item()).ToList();
        List<int>[][] jagged = [[[1, 2]]];
        using var stream = new MemoryStream();
        SaveFile.Write(stream, new object[] { items, items.ToHashSet(), jagged }, TestTables.Loaded);
        stream.Position = 0;
        var loaded = (object[])SaveFile.Read(stream, TestTables.Loaded, null, typeof(Item).Assembly);

        Assert.True(((List<Item>)loaded[0]).All(((HashSet<Item>)loaded[1]).Contains));
        Assert.Equal([1, 2], ((List<int>[][])loaded[2])[0][0]);
    }

    private sealed class Item { }
}
