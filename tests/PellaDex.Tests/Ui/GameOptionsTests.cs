/*
 * Drives the game options screen of a running game by clicking numbered window controls and typing
 * into fields. An in-memory MemorySaves is put in place of the app's ISaveGames, so tests can read
 * what was saved and edit the mod list each save records. The Type helper is shared by the tests
 * for entering text into a field.
 */
using PellaDex.Ui;
using PellaDex.Ui.Screens;
using PellaDex.Ui.Widgets;

namespace PellaDex.Tests.Ui;

/// <summary>The game options screen: saving and loading through ISaveGames, the mods a save was played
/// with, a new game and quitting.</summary>
public class GameOptionsTests
{
    /// <summary>
    /// Focuses the field by clicking it, types the text, commits it with Return, then steps once so
    /// the screen acts on the entry.
    /// </summary>
    private static void Type(UiApp app, int field, string text)
    {
        app.Click(field);
        app.Typed(text, 0);
        app.Key(UiKey.Return, false, 0);
        app.Step();
    }

    [Fact]
    public void SavesUnderATypedNameAndLoadsItBack()
    {
        var app = StandIn.InGame();
        var saves = new MemorySaves();
        app.SaveGames = saves;
        app.Command(UiCommand.GameOptions);
        Assert.Equal(ScreenMode.GameOptions, app.Mode);
        app.Click(32002);
        Type(app, 32014, "Alpha");
        Assert.True(saves.Saved.ContainsKey("Alpha"));
        // The player is told, in a notice with a single button.
        Assert.IsType<ConfirmPopup>(app.Popup);
        app.Click(44002);
        Assert.Null(app.Popup);

        // The game runs on for thirty steps between the save and the load; the loaded game is then
        // checked by identity against the object the in-memory store kept.
        for (int i = 0; i < 30; i++) app.Step(i * 100);
        app.Click(32001);
        app.ActivateRow(32044, 0);
        Assert.Equal(ScreenMode.MainControl, app.Mode);
        Assert.Same(saves.Saved["Alpha"].Game, app.Session!.Game);
    }

    [Fact]
    public void ASaveOfModsNotTurnedOnIsNotLoaded()
    {
        var app = StandIn.InGame();
        var saves = new MemorySaves();
        app.SaveGames = saves;
        Assert.True(app.SaveGame("Modded"));
        // Rewrites the stored mod list so the save names bounty at version 1.0, which the app
        // neither lists nor has enabled.
        saves.Mods["Modded"] = ["bounty@1.0"];
        app.Command(UiCommand.GameOptions);
        app.Click(32001);
        // The save's only row is blocked with a warning, and LoadGame refuses it, leaving the
        // session's game as it was.
        var row = Assert.IsType<SaveRow>(Assert.Single(app.Current.Window.Get<ListBoxPane>(32044).Rows));
        Assert.True(row.Blocked);
        Assert.StartsWith("Mods not loaded", row.Warning);
        var game = app.Session!.Game;
        Assert.False(app.LoadGame("Modded", 0));
        Assert.Same(game, app.Session!.Game);

        // The mod turned on in another version loads, with the change told.
        app.AvailableMods.Add(new ModListing("bounty", "Bounty", "1.1", ""));
        app.EnabledMods.Add("bounty");
        // With bounty listed at 1.1 and enabled, the save is no longer blocked; the version
        // differs from the saved 1.0, so a changed-mods warning is given and the load goes ahead.
        Assert.False(app.SaveBlocked("Modded"));
        Assert.StartsWith("Mods changed since this save", app.SaveWarning("Modded"));
        Assert.True(app.LoadGame("Modded", 0));
    }

    [Fact]
    public void APlanCopiedIsRenamedAsItsNameIsTypedAndRubbedOut()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.GameOptions);
        // EDIT PROFILES, then COPY into the first free slot; its name box takes the new name.
        app.Click(32051);
        app.Click(32025);
        var screen = (GameOptionsScreen)app.Current;
        var local = app.Session!.Local;
        app.Click(32013);
        app.Typed("AB", 0);
        app.Step();
        // The box holds an existing name plus the typed "AB", so only its ending is checked;
        // Backspace then removes exactly the last character, with one Step after each edit.
        string typed = local.PlanNames[screen.PlanSlot];
        Assert.EndsWith("AB", typed);
        app.Key(UiKey.Backspace, false, 0);
        app.Step();
        Assert.Equal(typed[..^1], local.PlanNames[screen.PlanSlot]);
    }

    [Fact]
    public void NewGameAndQuitLeaveTheGame()
    {
        var app = StandIn.InGame();
        app.Command(UiCommand.GameOptions);
        app.Click(32004);
        Assert.Equal(ScreenMode.GameStart, app.Mode);
        Assert.Null(app.Session);

        // A second app is used for quitting, since the first one has already left its game.
        var other = StandIn.InGame();
        other.Command(UiCommand.GameOptions);
        Assert.Contains(other.Click(32005), r => r.Kind == HostRequestKind.Quit);
    }
}
