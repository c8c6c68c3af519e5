using PellaDex.Sim;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Tests.Sim;

public class CommandTests
{
    /// <summary>Commands applied through Game.Apply change the game as they say: a research allocation, a
    /// fleet route, a new design and a colony plan.</summary>
    [Fact]
    public void CommandsChangeTheGame()
    {
        var tables = TestTables.Loaded;
        Game game = NewGame.Create(TestTables.Setup(5, tables), tables);
        Player human = game.Players.Single(p => !p.IsAi);

        // The allocation takes what the other fields leave of the hundred.
        int others = human.Research.Sum() - human.Research[0];
        game.Apply(new AllocationCommand(human.Index, 0, 100));
        Assert.Equal(100 - others, human.Research[0]);
        game.Apply(new AllocationCommand(human.Index, 0, 3));
        Assert.Equal(3, human.Research[0]);

        // A design is saved into the first free slot, with the parts it names.
        game.Apply(new SaveDesignCommand(human.Index, new DesignSpec(1, 0, "Picket",
            [new DesignPart(1, -1, 1), new DesignPart(3, 0, 2)])));
        Design picket = Assert.Single(human.Designs.OfType<Design>(), d => d.Name == "Picket");
        Assert.Equal(2, picket.Weapons.Single().Count);
        Assert.Same(tables.Tech(1), picket.StarDrive!.Tech);

        // A colony takes another of its owner's plans.
        Colony home = human.Colonies.Single();
        int plan = home.Plan == 1 ? 2 : 1;
        game.Apply(new ColonyPlanCommand(human.Index, home.Planet.ObjectId, plan));
        Assert.Equal(plan, home.Plan);

        // A fleet routed to the star beyond a jump point sets off and gets there.
        Fleet fleet = human.Fleets.First();
        int from = fleet.Star;
        int to = game.Universe.Stars[from].Wormholes.First().Partner!.Star;
        game.Apply(new FleetRouteCommand(human.Index, fleet.ObjectId, to, FleetOrderKind.Move, true, []));
        Assert.NotEmpty(fleet.Orders);
        for (int tick = 0; tick < 3000 && fleet.Star != to; tick++) game.Step();
        Assert.Equal(to, fleet.Star);
    }

    /// <summary>A battle order reaches the ships of the battle it names, also when another battle was
    /// started after it.</summary>
    [Fact]
    public void BattleOrdersReachTheBattleTheyName()
    {
        var tables = TestTables.Loaded;
        Game game = NewGame.Create(TestTables.Setup(5, tables), tables);
        Player human = game.Players.Single(p => !p.IsAi), ai = game.Players.First(p => p.IsAi);
        Fleet Armed(Player p, Star star)
        {
            Fleet fleet = game.CreateFleet(p, star, star.Planets[0]);
            fleet.AddShip(game.NewShip(p.Designs.OfType<Design>().First()), tables.Tech);
            return fleet;
        }
        Star[] stars = [.. game.Universe.Stars.Where(s => s.Planets.Count > 0).Take(2)];
        game.StartFleetBattle(Armed(human, stars[0]), Armed(ai, stars[0]));
        game.StartFleetBattle(Armed(human, stars[1]), Armed(ai, stars[1]));
        Battle first = game.Battles[1];
        List<BattleShip> own = first.Ships[human.Index];
        game.Apply(new BattleOrderCommand(human.Index,
            new BattleOrder(BattleOrderKind.Move, first.Id, -1, -1, 1800, 1800, [.. own.Select(s => s.Id)])));
        Assert.All(own, s => Assert.NotNull(s.Goal));
    }

    /// <summary>A footprint on the battle grid's far edge marks only its own cells: cell (3, 180) is
    /// the last of its column, and marking it leaves (4, 0) free.</summary>
    [Fact]
    public void AFootprintOnTheGridsFarEdgeKeepsToItsCells()
    {
        var battle = new Battle(0);
        battle.MarkFootprint(70, 3610, 5, 7);
        Assert.Equal((7, 0), (battle.Cell(3, 180), battle.Cell(4, 0)));
    }

    /// <summary>A tech taught while a research slot works on it is learned once: one learned event, and
    /// the slot is free.</summary>
    [Fact]
    public void TechTaughtWhileResearchedIsLearnedOnce()
    {
        var tables = TestTables.Loaded;
        Game game = NewGame.Create(TestTables.Setup(5, tables), tables);
        Player human = game.Players.Single(p => !p.IsAi);
        ResearchSlot slot = human.ResearchSlots.First(s => s.Tech != -1);
        int tech = slot.Tech, learned = 0;
        game.Happened += (_, e) => learned += e.Kind == ModEventKind.TechLearned ? 1 : 0;
        game.TeachTech(human, tables.Tech(tech));
        Assert.Equal(1, learned);
        Assert.True(human.Knows(tech));
        Assert.NotEqual(tech, slot.Tech);
    }
}
