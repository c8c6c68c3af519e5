/*
 * Opens in-game screens as the game does, by UiCommand or by switching mode, on a game under way.
 * Each test works through one screen by clicking numbered controls, by sending a control's own
 * UiMessage through Current.Handle, or by pressing at pane coordinates. Popups that a screen opens
 * sit in app.Popup, and each test closes them and checks it is null again. Drawn() above zero is
 * the recurring check that the screen painted. RightClick moves the pointer, presses and releases
 * the right button at one point, then steps so the screen handles it.
 */
using PellaDex.Sim.Players;
using PellaDex.Ui;
using PellaDex.Ui.Screens;
using PellaDex.Ui.Widgets;

namespace PellaDex.Tests.Ui;

/// <summary>The game's screens past the bridge, each opened as the game opens it and used once.</summary>
public class GameScreensTests
{
    private static void RightClick(UiApp app, int x, int y)
    {
        app.MouseMove(x, y, 0);
        app.MouseDown(x, y, 1, 0, right: true);
        app.MouseUp(x, y);
        app.Step();
    }

    [Fact]
    public void SectorMapSelectsAStarAndRoutesTheSelectedFleetByAClick()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.SectorDisplay);
        Assert.Equal(ScreenMode.SectorDisplay, app.Mode);
        var session = app.Session!;
        var galaxy = app.Current.Window.Get<MapPane>(13101);
        var stars = session.Game.Universe.Stars;
        var fleet = session.Local.Fleets.First();
        var home = stars[fleet.Star];
        // The star nearest the fleet's, which its drive reaches.
        var target = stars.Where(s => s != home && session.Game.CanReach(fleet, s.Index))
            .MinBy(s => Math.Pow(s.X - home.X, 2) + Math.Pow(s.Y - home.Y, 2))!;

        // ToPane turns the star's galaxy coordinates into the map pane's; a left press there makes
        // that star current.
        var (x, y) = galaxy.ToPane(target.X, target.Y);
        app.Press(x, y, 1);
        Assert.Equal(target.Index, session.CurrentStar);

        // A star the fleet's drive can reach is used, so the right click on it with the fleet
        // selected yields orders.
        session.Select(fleet);
        RightClick(app, x, y);
        Assert.NotEmpty(fleet.Orders);
        Assert.True(app.Drawn() > 0);
    }

    [Fact]
    public void DomesticPolicySpendsAndReplacesTheAdvisorThroughTheGovernorPopup()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.DomesticPolicy);
        Assert.Equal(ScreenMode.DomesticPolicy, app.Mode);
        var local = app.Session!.Local;
        // The research spending spinner reports a new value; the budget follows.
        app.Current.Handle(new UiMessage(17015, 40), 0);
        // The message value 40 arrives as the first spending entry.
        Assert.Equal(40, local.Spending[0]);
        Assert.NotEmpty(app.Current.Window.Get<ListBoxPane>(17001).Rows);
        app.Click(17038);
        Assert.IsType<GovernorPopup>(app.Popup);
        // The click on the governor popup closes it.
        app.Click(39002);
        Assert.Null(app.Popup);
    }

    [Fact]
    public void ForeignAffairsComparesTheEmpires()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.ForeignAffairs);
        Assert.Equal(ScreenMode.ForeignAffairs, app.Mode);
        app.Click(15003);
        Assert.IsType<ComparePopup>(app.Popup);
        Assert.True(app.Drawn() > 0);
        app.Click(42004);
        app.Click(42001);
        Assert.Null(app.Popup);
    }

    [Fact]
    public void VictoryTellsTheOutcomeAndObservesOrLeaves()
    {
        var app = StandIn.InGame();
        app.Switch(ScreenMode.Victory);
        Assert.True(app.Drawn() > 0);
        // A player still in the game has won: entry 1 of the outcome list.
        Assert.Equal(app.Assets.Strings.Get(new(110, 1)), app.Current.Window.Get<TextLinePane>(16001).Text);
        // One button stays in the game and returns to the bridge; after a second switch the other
        // ends the game and leaves no session.
        app.Click(16004);
        Assert.Equal(ScreenMode.MainControl, app.Mode);
        app.Switch(ScreenMode.Victory);
        app.Click(16003);
        Assert.Equal(ScreenMode.GameStart, app.Mode);
        Assert.Null(app.Session);
    }

    [Fact]
    public void FleetCommandListsTheFleetsAndAPickedFleetsShips()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.FleetCommand);
        Assert.Equal(ScreenMode.FleetCommand, app.Mode);
        var local = app.Session!.Local;
        var fleets = app.Current.Window.Get<ListBoxPane>(20041);
        Assert.Equal(local.Fleets.Count, fleets.Rows.Count);
        // VisibleRows gives each shown row with its pane position; the first row is pressed twice,
        // just inside its corner, before the selection is read.
        var (_, x, y) = fleets.VisibleRows().First();
        app.Press(x + 2, y + 2, 1);
        app.Press(x + 2, y + 2, 1);
        var picked = ((FleetRow)fleets.Selected!).Fleet;
        Assert.Equal(picked.Ships.Count, app.Current.Window.Get<ListBoxPane>(20043).Rows.Count);
        // UPGRADE offers the picked fleet's ships the designs they may be refitted to.
        app.Current.Handle(new UiMessage(20005, 0), 0);
        Assert.IsType<UpgradePopup>(app.Popup);
        Assert.Equal(picked.Ships.Count, app.Popup!.Window.Get<ListBoxPane>(20703).Rows.Count);
        app.Click(20702);
        Assert.Null(app.Popup);
        // Activating the fleet shows it on the sector map.
        app.Press(x + 2, y + 2, 2);
        Assert.Equal(ScreenMode.SectorDisplay, app.Mode);
        Assert.Same(picked, app.Session.Selection);
    }

    [Fact]
    public void ShipDesignSavesANewDesignAndDeletesItOnConfirmation()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.ShipDesign);
        Assert.Equal(ScreenMode.ShipDesign, app.Mode);
        var designs = app.Session!.Local.Designs;
        // Designs keeps null entries, so counts skip them; a saved design adds exactly one
        // non-null entry.
        int before = designs.Count(d => d is not null);
        // NEW starts a design from the one shown, CLEAR empties it, a tactical drive picked from the
        // available list is fitted; ACCEPT saves it under its name.
        app.Click(26004);
        app.Click(26005);
        app.Click(26014);
        app.ActivateRow(26033, 0);
        Assert.NotNull(((ShipDesignScreen)app.Current).Editing!.TacticalDrive);
        app.Current.Window.Get<TextEditPane>(26036).Text = "Lancer";
        // The name is set on the field directly, then a message naming field 26036 is handled so
        // the screen takes the name up before the accept click.
        app.Current.Handle(new UiMessage(1106, 26036), 0);
        app.Click(26007);
        Assert.Equal(before + 1, designs.Count(d => d is not null));
        var saved = designs.First(d => d?.Name == "Lancer")!;

        // DELETE asks first; YES removes the design shown.
        app.Click(26003);
        Assert.IsType<ConfirmPopup>(app.Popup);
        app.Click(44002);
        // YES removes the saved design instance from Designs, checked by reference.
        Assert.DoesNotContain(saved, designs);
        Assert.True(app.Drawn() > 0);
    }

    [Fact]
    public void PlanetarySurfaceStepsTheColonysPlanAndFundsIt()
    {
        var app = StandIn.InGame();
        var colony = app.Session!.Local.Colonies[0];
        // The colony's planet is selected and its star made current first, so the surface screen
        // opens on that colony.
        app.Session.Select(colony.Planet);
        app.Session.SetCurrentStar(app.Session.Game.Universe.Stars.First(s => s.Planets.Contains(colony.Planet)).Index);
        app.Command(UiCommand.PlanetarySurface);
        Assert.Equal(ScreenMode.PlanetarySurface, app.Mode);
        Assert.Equal(colony.Planet.Name, app.Current.Window.Get<TextLinePane>(14004).Text);
        int plan = colony.Plan;
        // The click moves the colony's Plan to another value and fills the plan text.
        app.Click(14033);
        Assert.NotEqual(plan, colony.Plan);
        Assert.NotEqual("", app.Current.Window.Get<TextLinePane>(14034).Text);
        // Funding takes the message's value as is: 3 sent, 3 stored.
        app.Current.Handle(new UiMessage(14029, 3), 0);
        Assert.Equal(3, colony.Funding);
        Assert.True(app.Drawn() > 0);
    }

    [Fact]
    public void CombatShowsTheBattleOnItsFieldAndMinimap()
    {
        // Reuses the combat setup from MoreScreensTests; the field pane must show the game's first
        // battle.
        var app = MoreScreensTests.CombatScreen();
        var field = app.Current.Window.Get<PellaDex.Ui.Battle.BattleFieldPane>(24001);
        Assert.Same(app.Session.Game.Battles[0], field.Battle);
        // Forty steps, 50 apart from 60000 up to 62000, run the battle before drawing.
        for (long now = 60_000; now < 62_000; now += 50) app.Step(now);
        Assert.True(app.Drawn() > 0);
    }

    [Fact]
    public void ForeignAffairsOpensTheTradeAndMissionPopupsOnThePickedEmpire()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.ForeignAffairs);
        // The first empire of the strip is picked; the buttons' own messages open the popups.
        app.Current.Handle(new UiMessage(15002, 0), 0);
        var trade = Assert.IsType<TradePopup>(app.Popup);
        // The trade package opened from the strip is proposed by the local player.
        Assert.Same(app.Session!.Local, trade.Package.Proposer);
        app.Click(41203);
        app.Click(41301);
        Assert.True(app.Drawn() > 0);
        app.Click(41202);
        Assert.Null(app.Popup);

        app.Current.Handle(new UiMessage(15004, 0), 0);
        Assert.IsType<MissionPopup>(app.Popup);
        Assert.True(app.Drawn() > 0);
        app.Click(40002);
        Assert.Null(app.Popup);
    }

    [Fact]
    public void AnIncomingTreatyOfferIsAnsweredInTheOfferPopup()
    {
        var app = StandIn.InGame();
        var game = app.Session!.Game;
        var local = app.Session.Local;
        var other = game.Players.First(p => p != local);
        // The other empire proposes trade routes (state 2).
        game.Apply(new PellaDex.Sim.Commands.TreatyClickCommand(other.Index, local.Index, 2));
        // The proposal shows as 3 in slot 2 of the local player's treaty with the proposer; after
        // the answer the slot no longer holds 3.
        Assert.Equal(3, local.Treaties[other.Index].Slot(2));
        app.Command(UiCommand.ForeignAffairs);
        // Opening the screen selects the pending offer row, so message 15009 acts on that offer.
        Assert.IsType<TreatyOfferRow>(app.Current.Window.Get<ListBoxPane>(15033).Selected);
        app.Current.Handle(new UiMessage(15009, 0), 0);
        Assert.IsType<OfferPopup>(app.Popup);
        app.Click(43002);
        Assert.Null(app.Popup);
        Assert.NotEqual(3, local.Treaties[other.Index].Slot(2));
    }
}
