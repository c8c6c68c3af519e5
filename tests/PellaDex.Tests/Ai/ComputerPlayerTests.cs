using PellaDex.Ai;
using PellaDex.Sim;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;
using PellaDex.Tests.Sim;

namespace PellaDex.Tests.Ai;

public class ComputerPlayerTests
{
    private static (int Colonies, int Ships, int Techs) Holdings(Player p) =>
        (p.Colonies.Count, p.Fleets.Sum(f => f.Ships.Count), p.KnownTechs.Count);

    private static int[] Treaties(Game game) =>
        [.. game.Players.SelectMany(p => game.Players.Select(o => p.Treaties[o.Index].Level()))];

    /// <summary>The computer players play: over some thousands of ticks their colonies, ships and known
    /// techs grow, and treaties change.</summary>
    [Fact]
    public void ComputerPlayersGrowAndTreat()
    {
        // The invented tables, not the stand-in data's: on those no tech is learned in the few
        // thousand ticks a test can take.
        var tables = TestTables.Make();
        Game game = NewGame.Create(TestTables.Setup(11, tables, players: 6, stars: 16), tables, new ComputerPlayer());
        var ai = game.Players.Where(p => p.IsAi).ToList();
        var before = ai.Select(Holdings).ToList();
        int[] treaties = Treaties(game);
        bool treatiesChanged = false;
        for (int tick = 0; tick < 2000 && !game.Over; tick++)
        {
            game.Step();
            if (tick % 100 == 0 && !Treaties(game).SequenceEqual(treaties)) treatiesChanged = true;
        }
        var after = ai.Select(Holdings).ToList();
        Assert.True(after.Sum(h => h.Colonies) > before.Sum(h => h.Colonies), $"colonies {before.Sum(h => h.Colonies)} -> {after.Sum(h => h.Colonies)}");
        Assert.True(after.Sum(h => h.Ships) > before.Sum(h => h.Ships), $"ships {before.Sum(h => h.Ships)} -> {after.Sum(h => h.Ships)}");
        Assert.True(after.Sum(h => h.Techs) > before.Sum(h => h.Techs), $"techs {before.Sum(h => h.Techs)} -> {after.Sum(h => h.Techs)}");
        Assert.True(treatiesChanged);
    }
}
