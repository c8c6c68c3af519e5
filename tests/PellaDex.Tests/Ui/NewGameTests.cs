using PellaDex.Data.Tables;
using PellaDex.Ui;
using PellaDex.Ui.Screens;

namespace PellaDex.Tests.Ui;

/// <summary>A new game, screen by screen: species, the player's own design, the setup, the start.</summary>
public class NewGameTests
{
    private sealed class MemorySpecies : ICustomSpecies
    {
        public List<RaceTemplate> Stored { get; } = [];
        public IReadOnlyList<RaceTemplate> Load() => Stored;
        public void Save(IReadOnlyList<RaceTemplate> species) { Stored.Clear(); Stored.AddRange(species); }
    }

    [Fact]
    public void StockSpeciesThroughSetupStartsTheGame()
    {
        var app = StandIn.App();
        app.Switch(ScreenMode.SpeciesSelection);
        // The lineup's next figure, then ACCEPT takes the shown stock species to the setup.
        app.Click(11103);
        var shown = app.StockSpecies[((SpeciesSelectionScreen)app.Current).Slot];
        Assert.Equal(1, ((SpeciesSelectionScreen)app.Current).Slot);
        app.Click(11800);
        Assert.Equal(ScreenMode.GameSetup, app.Mode);
        Assert.Same(shown, app.ChosenSpecies);

        // Stars as the spinner reports them, opponents and difficulty as the spinners are set, a
        // name, then START asks the host for the game.
        var window = app.Current.Window;
        app.Current.Handle(new UiMessage(10002, 30), 0);
        window.Get<PellaDex.Ui.Widgets.SpinnerPane>(10003).Value = 3;
        window.Get<PellaDex.Ui.Widgets.SpinnerPane>(10004).Value = 2;
        app.Step();
        window.Get<PellaDex.Ui.Widgets.TextEditPane>(10005).Text = "Vega";
        var start = Assert.Single(app.Click(10100), r => r.Kind == HostRequestKind.StartGame);
        Assert.Equal(("Vega", 30, 3, 2), (start.Choices!.Name, start.Choices.Stars, start.Choices.Opponents, start.Choices.Difficulty));
        Assert.Same(shown, start.Choices.Species);

        // The host's answer: the game it made.
        app.GameStarted(StandIn.Launcher.Start(start.Choices), 10);
        Assert.Equal(ScreenMode.MainControl, app.Mode);
        Assert.Equal("Vega", app.Session!.Local.Name);
        Assert.Equal(4, app.Session.Game.Players.Count);
    }

    [Fact]
    public void DesignedSpeciesIsSavedAndOfferedAgain()
    {
        var store = new MemorySpecies();
        var app = StandIn.App();
        app.CustomSpeciesStore = store;
        app.Switch(ScreenMode.SpeciesSelection);
        app.Click(11105);
        Assert.Equal(ScreenMode.PlayerDesign, app.Mode);
        app.Current.Window.Get<PellaDex.Ui.Widgets.TextEditPane>(11341).Text = "Glimmer";
        app.Click(11303);
        Assert.Equal(ScreenMode.GameSetup, app.Mode);
        Assert.Equal("Glimmer", Assert.Single(store.Stored).Name);
        Assert.Equal("Glimmer", app.ChosenSpecies!.Name);

        // A new run reads it back and the custom list shows it.
        var again = StandIn.App();
        again.CustomSpeciesStore = store;
        again.Switch(ScreenMode.SpeciesSelection);
        again.Click(11803);
        var screen = (SpeciesSelectionScreen)again.Current;
        Assert.True(screen.ShowsCustom);
        Assert.Equal("Glimmer", again.CustomSpecies[screen.CustomIndex].Name);
    }
}
