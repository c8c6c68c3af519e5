using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui;
using PellaDex.Ui.Battle;
using PellaDex.Ui.Screens;
using PellaDex.Ui.Widgets;

namespace PellaDex.Tests.Ui;

/// <summary>The jobs of the game's screens that change the game: fleets split and sent, battle
/// groups and orders, trades and spy missions, an orbital built, a governor promoted.</summary>
public class MoreScreensTests
{
    /// <summary>A game whose player has a fleet of every design at its first colony, from the
    /// console's ships cheat.</summary>
    private static (UiApp App, Fleet Fleet) WithBigFleet()
    {
        var app = StandIn.InGame();
        app.Console.Run("cheats on");
        app.Console.Run("ships");
        return (app, app.Session!.Local.Fleets.First(f => f.Ships.Count > 1));
    }

    [Fact]
    public void SectorDisplaySplitsMarkedShipsOffARoutedFleetAndTogglesItsInterdiction()
    {
        var (app, fleet) = WithBigFleet();
        var session = app.Session!;
        session.SetCurrentStar(fleet.Star);
        session.Select(fleet);
        app.Command(UiCommand.SectorDisplay);
        // INTERDICT, the fleet's standing mission, is toggled by the fleet group's button.
        app.Click(13224);
        Assert.True(fleet.Intercepting);

        // A click on a ship of the fleet panel leaves it out; the route the map's right click gives
        // takes the rest and leaves the marked ship behind in a fleet of its own.
        var panel = app.Current.Window.Get<FleetPanelPane>(13901);
        app.Press(panel.Left + 10, panel.Top + 10, 1);
        int left = Assert.Single(session.LeftOut);
        var stars = session.Game.Universe.Stars;
        var target = stars.Where(s => s.Index != fleet.Star && session.Game.CanReach(fleet, s.Index))
            .MinBy(s => Math.Pow(s.X - stars[fleet.Star].X, 2) + Math.Pow(s.Y - stars[fleet.Star].Y, 2))!;
        int count = session.Local.Fleets.Count;
        var (x, y) = app.Current.Window.Get<MapPane>(13101).ToPane(target.X, target.Y);
        app.MouseMove(x, y, 0);
        app.MouseDown(x, y, 1, 0, right: true);
        app.MouseUp(x, y);
        app.Step();
        Assert.Equal(count + 1, session.Local.Fleets.Count);
        Assert.DoesNotContain(fleet.Ships, s => s.ShipId == left);
        Assert.Contains(session.Local.Fleets, f => f != fleet && f.Ships.Any(s => s.ShipId == left) && f.Orders.Count == 0);
        Assert.NotEmpty(fleet.Orders);
    }

    [Fact]
    public void SectorDisplaysColonizeButtonSendsTheColonyShipToThePlanetClicked()
    {
        var app = StandIn.InGame();
        var session = app.Session!;
        var fleet = session.Local.Fleets.First(f => PellaDex.Sim.Game.ColonyShips(f) > 0);
        var planet = session.Game.Universe.Stars[fleet.Star].Planets.First(p => p.Colony is null && p.Class != 5);
        session.SetCurrentStar(fleet.Star);
        session.Select(fleet);
        app.Command(UiCommand.SectorDisplay);
        // COLONIZE, then a click on the free planet in the system view.
        app.Click(13225);
        var (x, y) = app.Current.Window.Get<MapPane>(13100).ToSystemPane(planet.X, planet.Y);
        app.Press(x, y, 1);
        Assert.Equal(FleetMode.Colonize, fleet.Mode);
        Assert.Same(planet, Assert.Single(fleet.Orders).Target);
    }

    /// <summary>Steps the game until the console's fleetcombat battle is on, then opens the combat
    /// screen.</summary>
    internal static UiApp CombatScreen()
    {
        var app = StandIn.InGame();
        app.Console.Run("cheats on");
        app.Console.Run("fleetcombat");
        for (long now = 0; now < 60_000 && !app.Session!.Game.InCombat; now += 50) app.Step(now);
        Assert.True(app.Session!.Game.InCombat);
        app.Command(UiCommand.Mode20);
        Assert.Equal(ScreenMode.Combat, app.Mode);
        return app;
    }

    /// <summary>The combat screen with its order bar shown.</summary>
    private static UiApp InBattle()
    {
        var app = CombatScreen();
        if (!app.Session!.CombatControls) app.Click(24151);
        app.Step(60_000);
        return app;
    }

    [Fact]
    public void CombatPutsTheSelectedShipsInABattleGroupAndPicksTheGroupAgain()
    {
        var app = InBattle();
        var field = app.Current.Window.Get<BattleFieldPane>(24001);
        var own = field.Battle!.Ships[app.Session!.Local.Index];
        // 0 picks every own ship, shift-1 makes them group 1, 1 picks that group.
        app.Typed("0", 0);
        Assert.Equal(own.Count, field.Selection.Count);
        app.Typed("!", 0);
        Assert.All(own, s => Assert.Equal(1, s.Ship.CombatGroup));
        app.Typed("2", 0);
        Assert.Empty(field.Selection);
        app.Typed("1", 0);
        Assert.Equal(own.Count(s => !s.Dead), field.Selection.Count);
    }

    [Fact]
    public void CombatsRetreatButtonOrdersTheSelectedShipsOut()
    {
        var app = InBattle();
        var field = app.Current.Window.Get<BattleFieldPane>(24001);
        var own = field.Battle!.Ships[app.Session!.Local.Index];
        app.Typed("0", 0);
        app.Step(60_000);
        Assert.True(app.Current.Window.Get(24107).Shown);
        app.Click(24107);
        // State 8 is retreating.
        Assert.All(own.Where(s => !s.Dead), s => Assert.Equal(8, s.State));
    }

    /// <summary>A game in which the player has met the other empires: each offers neutrality and
    /// the player's side accepts.</summary>
    private static UiApp Met()
    {
        var app = StandIn.InGame();
        var game = app.Session!.Game;
        var local = app.Session.Local;
        foreach (var other in game.Players.Where(p => p != local))
            game.Apply(new TreatyReplyCommand(local.Index, other.Index, Treaty.Neutral, Treaty.InForce));
        return app;
    }

    [Fact]
    public void TradePopupSendsTheOfferedStarMapToThePickedEmpire()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.ForeignAffairs);
        // TRADE on the first empire of the strip.
        app.Current.Handle(new UiMessage(15002, 0), 0);
        var target = Assert.IsType<TradePopup>(app.Popup).Package.Target;
        // ADD on the given side, INFORMATION, ADD the star map, DONE, SEND.
        app.Click(41203);
        app.Click(41306);
        app.Click(41302);
        app.Click(41301);
        Assert.Single(app.Popup!.Window.Get<ListBoxPane>(41207).Rows);
        app.Click(41201);
        Assert.Null(app.Popup);
        var sent = Assert.Single(target.Packages);
        Assert.Same(app.Session!.Local, sent.Proposer);
        Assert.True(sent.Offered.Map);
    }

    [Fact]
    public void MissionPopupOrdersASpyMissionTheConsoleCarriesOut()
    {
        var app = Met();
        var local = app.Session!.Local;
        app.Command(UiCommand.ForeignAffairs);
        app.Current.Handle(new UiMessage(15004, 0), 0);
        var popup = Assert.IsType<MissionPopup>(app.Popup);
        // The third subcategory (reveal systems), then RUN; the mission is listed on the screen, and
        // the console's spies cheat carries out the player's missions.
        app.Click(40005);
        Assert.Equal(7, popup.Kind);
        app.Click(40001);
        Assert.Null(app.Popup);
        var mission = Assert.Single(local.Missions);
        Assert.Equal((7, 0), (mission.Kind, mission.Level));
        app.Step(0);
        Assert.Single(app.Current.Window.Get<ListBoxPane>(15034).Rows);
        app.Console.Run("cheats on");
        app.Console.Run("spies");
        app.Step(1000);
        Assert.Empty(local.Missions);
    }

    [Fact]
    public void SectorDisplayOrdersAnOrbitalThePlanetarySurfacesQueueBuilds()
    {
        var app = StandIn.InGame();
        app.Console.Run("cheats on");
        app.Console.Run("research");
        var session = app.Session!;
        var colony = session.Local.Colonies[0];
        session.SetCurrentStar(session.Game.Universe.Stars.First(s => s.Planets.Contains(colony.Planet)).Index);
        session.Select(colony.Planet);
        // BUILD ORBITAL on the planet panel, then the first orbital the colony may have.
        app.Command(UiCommand.SectorDisplay);
        app.Click(13207);
        int button = Enumerable.Range(13231, 6).First(id => app.Current.Window.Get(id).Shown);
        int before = colony.Structures.Sum(s => s.Count);
        app.Click(button);
        Assert.Equal(before + 1, colony.Structures.Sum(s => s.Count));
        var built = colony.Structures[0];

        app.Command(UiCommand.PlanetarySurface);
        Assert.Equal(ScreenMode.PlanetarySurface, app.Mode);
        // The new orbital heads the construction queue; the subsidy spinner speeds it, and once
        // built it leaves the queue.
        var queue = app.Current.Window.Get<ListBoxPane>(14101);
        Assert.Same(built, Assert.IsType<WorkRow>(queue.Rows[0]).Repair);
        app.Current.Handle(new UiMessage(14029, 200), 0);
        long now = 0;
        for (; now < 2_000_000 && built.Percent < 100; now += 1000) app.Step(now);
        Assert.True(built.Percent >= 100);
        Assert.DoesNotContain(queue.Rows, r => ((WorkRow)r).Repair == built);
    }

    [Fact]
    public void GovernorPopupPromotesTheGovernorToTheScreensAdvisor()
    {
        var app = StandIn.InGame();
        var local = app.Session!.Local;
        app.Command(UiCommand.DomesticPolicy);
        app.Click(17038);
        var governor = local.Advisors.First(a => a.IsGovernor);
        int star = governor.Star;
        // PROMOTE makes the listed governor the domestic advisor (role 2); a new governor takes his star.
        app.Click(39001);
        Assert.Equal(2, governor.Role);
        Assert.Contains(local.Advisors, a => a != governor && a.IsGovernor && a.Star == star);
        app.Click(39002);
        Assert.Null(app.Popup);
    }
}
