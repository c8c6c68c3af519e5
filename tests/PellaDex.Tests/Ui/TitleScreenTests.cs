/*
 * Drives the title screen of a fresh UiApp through the StandIn helpers. Each test clicks panes by
 * id, or through the screen's own pane properties, then checks the screen mode, a caption or the
 * host requests that follow. The load test first saves a running game into MemorySaves and goes
 * back to the title with NewGame before it picks that save.
 */
using PellaDex.Ui;
using PellaDex.Ui.Screens;

namespace PellaDex.Tests.Ui;

/// <summary>The title screen, as the game opens it.</summary>
public class TitleScreenTests
{
    [Fact]
    public void SinglePlayerNewGameOpensSpeciesSelection()
    {
        var app = StandIn.App();
        // Drawn counts the non-zero pixels of a classic framebuffer, so any positive count shows
        // the title painted something.
        Assert.True(app.Drawn() > 0);
        app.Click(31100);
        Assert.False(app.Current.Window.Get(31100).Visible);
        app.Click(31105);
        Assert.Equal(ScreenMode.SpeciesSelection, app.Mode);
    }

    [Fact]
    public void OptionsLicensesAndMultiplayerOpenTheirScreens()
    {
        var app = StandIn.App();
        app.Click(((GameStartScreen)app.Current).OptionsPane);
        Assert.Equal(ScreenMode.Options, app.Mode);
        app.Switch(ScreenMode.GameStart);
        app.Click(((GameStartScreen)app.Current).LicensesPane);
        Assert.Equal(ScreenMode.Licenses, app.Mode);
        app.Switch(ScreenMode.GameStart);
        // Multiplayer offers the lobbies in the main buttons' places; without a public lobby, Private
        // Lobby is the second.
        app.Click(31101);
        Assert.Equal("Private Lobby", app.Current.Window.Get<PellaDex.Ui.Widgets.ButtonPane>(31101).Caption);
        app.Click(31101);
        Assert.Equal(ScreenMode.LobbyConnect, app.Mode);
        Assert.Equal(PellaDex.Ui.Forms.LobbyChoice.Private, app.LobbyChoice);
    }

    [Fact]
    public void ExitAsksTheHostToQuit()
    {
        var app = StandIn.App();
        var requests = app.Click(31104);
        Assert.Contains(requests, r => r.Kind == HostRequestKind.Quit);
    }

    [Fact]
    public void LoadListsTheSavesAndLoadsThePickedOne()
    {
        var app = StandIn.InGame();
        var saves = new MemorySaves();
        app.SaveGames = saves;
        Assert.True(app.SaveGame("First"));
        long tick = app.Session!.Game.Tick;
        app.NewGame();
        Assert.Equal(ScreenMode.GameStart, app.Mode);
        app.Click(31100);
        app.Click(31106);
        // MemorySaves holds only the save made above, so the list has exactly one row, which
        // ActivateRow then double-clicks.
        Assert.Single(app.Current.Window.Get<PellaDex.Ui.Widgets.ListBoxPane>(31111).Rows);
        app.ActivateRow(31111, 0);
        Assert.Equal(ScreenMode.MainControl, app.Mode);
        // The tick read before NewGame has to come back with the loaded session.
        Assert.Equal(tick, app.Session!.Game.Tick);
    }
}
