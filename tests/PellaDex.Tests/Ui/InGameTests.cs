/*
 * Runs a game under way from the bridge in a fresh in-game app. The tests advance the app with
 * Step at rising times 50 apart and read the game's Tick to see whether the simulation moved.
 * Screens are reached by bridge clicks or by UiCommand, and the console is driven one typed
 * character at a time, with Return running the line.
 */
using PellaDex.Ui;
using PellaDex.Ui.Screens;
using PellaDex.Ui.Widgets;

namespace PellaDex.Tests.Ui;

/// <summary>A game under way: the bridge, time and speed, the research screen, the developer console.</summary>
public class InGameTests
{
    [Fact]
    public void BridgeRunsTheGameAndItsStationsOpenTheirScreens()
    {
        var app = StandIn.InGame();
        Assert.Equal(ScreenMode.MainControl, app.Mode);
        long start = app.Session!.Game.Tick;
        // Sixty-one steps from 0 to 3000; the tick only has to rise, not by a set amount.
        for (long now = 0; now <= 3000; now += 50) app.Step(now);
        Assert.True(app.Session.Game.Tick > start);
        // The bridge's date line shows the session's Date text.
        Assert.Equal(app.Session.Date, app.Current.Window.Get<TextLinePane>(22109).Text);
        Assert.True(app.Drawn() > 0);

        app.Click(22002);
        Assert.Equal(ScreenMode.Research, app.Mode);
        app.Command(UiCommand.Bridge);
        Assert.Equal(ScreenMode.MainControl, app.Mode);
        app.Click(22007);
        Assert.Equal(ScreenMode.GameOptions, app.Mode);
    }

    [Fact]
    public void SpeedKeysChangeTheClockAndPauseHoldsIt()
    {
        var app = StandIn.InGame();
        var clock = app.Session!.Clock;
        int speed = clock.Speed;
        app.Command(UiCommand.SpeedUp);
        // SpeedUp raises the clock's speed by exactly one and puts the new value at the end of the
        // notice.
        Assert.Equal(speed + 1, clock.Speed);
        Assert.EndsWith((speed + 1).ToString(), app.Notice);
        app.Command(UiCommand.Pause);
        Assert.True(clock.Paused);
        long tick = app.Session.Game.Tick;
        for (long now = 0; now <= 2000; now += 50) app.Step(now);
        // While paused, forty-one steps from 0 to 2000 leave the tick unchanged.
        Assert.Equal(tick, app.Session.Game.Tick);
    }

    [Fact]
    public void ResearchAllocatesTheFieldsThroughTheSpinners()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.Research);
        Assert.Equal(ScreenMode.Research, app.Mode);
        var local = app.Session!.Local;
        // The field tabs show their fields' technologies; a spinner's change sends the allocation.
        app.Click(18002);
        // The click picks field tab 1 as the session's ResearchField.
        Assert.Equal(1, app.Session.ResearchField);
        // The fields share a hundred points, so the most funded one is turned down.
        int field = Enumerable.Range(0, 5).MaxBy(f => local.Research[f]);
        // Lowering by 20, floored at 0, keeps the total within the hundred points: 35 becomes 15,
        // and 10 becomes 0.
        int lower = Math.Max(0, local.Research[field] - 20);
        app.Current.Window.Get<SpinnerPane>(18020 + field).Value = lower;
        // Both the spinner value and its message are given before stepping, and the stored
        // allocation must then equal the lowered value.
        app.Current.Handle(new UiMessage(18020 + field, lower), 0);
        app.Step(0);
        Assert.Equal(lower, local.Research[field]);
        Assert.True(app.Drawn() > 0);
    }

    [Fact]
    public void ConsoleCheatsOnlyOnceCheatsAreOn()
    {
        var app = StandIn.InGame();
        // Types the line one character at a time and runs it with Return.
        void Run(string line)
        {
            foreach (char c in line) app.Typed(c.ToString(), 0);
            app.Key(UiKey.Return, false, 0);
        }
        app.Command(UiCommand.Console);
        Assert.True(app.Console.Open);
        double money = app.Session!.Local.Money;
        Run("money");
        // With cheats off, "money" is refused with a hint as the last output line, and the money
        // stays the same.
        Assert.Equal("Cheats are off. Type: cheats on", app.Console.Output[^1]);
        Assert.Equal(money, app.Session.Local.Money);
        Run("cheats on");
        Run("money");
        Assert.True(app.Session.Local.Money > money);
        Run("players");
        // "players" marks the local player's line with " (you)".
        Assert.Contains(app.Console.Output, line => line.EndsWith(" (you)"));
        // The same console command closes the console again.
        app.Command(UiCommand.Console);
        Assert.False(app.Console.Open);

        // The developer screen lists the players; its fourth button gives the picked one every
        // technology.
        app.Command(UiCommand.Console);
        Run("devwindow");
        Assert.Equal(ScreenMode.Developer, app.Mode);
        Assert.Equal(app.Session.Game.Players.Count, app.Current.Window.Get<ListBoxPane>(27001).Rows.Count);
        // Player 0's known-tech count is taken before the click and must grow after it.
        int known = app.Session.Game.Players[0].KnownTechs.Count;
        app.Click(27006);
        Assert.True(app.Session.Game.Players[0].KnownTechs.Count > known);
    }
}
