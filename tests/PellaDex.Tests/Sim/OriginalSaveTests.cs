using PellaDex.Ai;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Saving.Original;

namespace PellaDex.Tests.Sim;

public class OriginalSaveTests
{
    /// <summary>The original game's own save files load: a save built the way OriginalSaveReader reads one
    /// is known as one and comes back, as SaveFolder loads it, as a game that plays on.</summary>
    [Fact]
    public void OriginalSaveLoadsAndPlays()
    {
        var tables = TestTables.Loaded;
        byte[] bytes = OriginalSaveWriter.Write();
        Assert.True(OriginalSave.IsSave(new MemoryStream(bytes)));
        Assert.False(SaveFile.IsSave(new MemoryStream(bytes)));

        (Game game, int star, int selected) = OriginalSave.Load(new MemoryStream(bytes), tables, new ComputerPlayer());

        Assert.Equal((0, 200), (star, selected));
        Assert.Equal(((2105 - 2100) * 100L + 30) * 4, game.Tick);
        Assert.Equal(["Sol", "Vega"], game.Universe.Stars.Select(s => s.Name));
        // The jump points are joined to each other across the two stars.
        Wormhole hole = game.Universe.Stars[0].Wormholes.Single();
        Assert.Equal(1, hole.Partner!.Star);

        Player human = game.Players[0], computer = game.Players[1];
        Assert.Equal(("Tester", false, 4, 3), (human.Name, human.IsAi, human.Flag, human.FleetColor));
        Assert.True(computer.IsAi);
        Assert.Equal(Treaty.War, human.Treaties[1].Level());
        Assert.Equal(2500, human.Money);
        Assert.True(human.Knows(10) && !computer.Knows(10));
        Assert.Equal((14, 7), (human.ResearchSlots[0].Tech, human.ResearchSlots[0].Progress));

        Colony home = human.Colonies.Single();
        Assert.Equal("Terra", home.Planet.Name);
        Assert.Same(human, home.Planet.Owner);
        Assert.Equal(30, home.CurrentPopulation);
        Assert.Equal(TechInfo.ShipyardKind, home.Structures.Single().Tech.Kind);
        Assert.Equal((0, home.Planet.Slot), (human.HomeStar, human.HomePlanetSlot));

        Fleet fleet = game.Universe.Stars[0].Fleets.Single();
        Assert.Same(human, fleet.Owner);
        Assert.Same(home.Planet, fleet.OrbitCenter);
        Design scout = fleet.Ships.Single();
        Assert.Equal(("Scout", 40), (scout.Name, scout.Structure));
        Assert.Same(tables.Tech(3), scout.Weapons.Single().Tech);

        // The loaded game plays on.
        ulong before = game.Hash();
        for (int i = 0; i < 400; i++) game.Step();
        Assert.NotEqual(before, game.Hash());
    }
}
