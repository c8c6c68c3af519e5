using PellaDex.Sim;
using PellaDex.Sim.Setup;

namespace PellaDex.Tests.Sim;

public class NewGameTests
{
    private static List<ulong> Hashes(uint seed, int ticks)
    {
        var tables = TestTables.Loaded;
        Game game = NewGame.Create(TestTables.Setup(seed, tables), tables);
        var hashes = new List<ulong> { game.Hash() };
        for (int i = 0; i < ticks; i++)
        {
            game.Step();
            hashes.Add(game.Hash());
        }
        return hashes;
    }

    /// <summary>A new game for a human and computer opponents steps tick by tick; the same setup and seed
    /// give the same state hash at every tick, another seed a different one.</summary>
    [Fact]
    public void SameSeedSameHashesEveryTick()
    {
        List<ulong> first = Hashes(7, 150), again = Hashes(7, 150), other = Hashes(8, 150);
        Assert.Equal(first, again);
        Assert.NotEqual(first[0], other[0]);
        // The game moves: the state is not the same from one stretch of ticks to the next.
        Assert.True(first.Distinct().Count() > 10);
    }

    /// <summary>A setup outside what a game can hold is refused before anything is built: no players,
    /// more humans than players, or a difficulty outside 1 to 5.</summary>
    [Fact]
    public void ImpossibleSetupsAreRefused()
    {
        var tables = TestTables.Loaded;
        GameSetup fine = TestTables.Setup(1, tables);
        Assert.Throws<ArgumentOutOfRangeException>(() => NewGame.Create(fine with { TotalPlayers = 0, Humans = [] }, tables));
        Assert.Throws<ArgumentOutOfRangeException>(() => NewGame.Create(fine with { TotalPlayers = 17 }, tables));
        Assert.Throws<ArgumentOutOfRangeException>(() => NewGame.Create(fine with { Humans = [.. fine.Humans, .. fine.Humans], TotalPlayers = 1 }, tables));
        Assert.Throws<ArgumentOutOfRangeException>(() => NewGame.Create(fine with { Difficulty = 6 }, tables));
        Assert.Equal(4, NewGame.Create(fine, tables).Players.Count);
    }
}
