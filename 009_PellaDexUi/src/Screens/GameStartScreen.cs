/*
 * Runs the title menu: the main buttons, two copied Options and Licenses buttons, a single-player
 * submenu, a save-loading group and a multiplayer menu. Handle turns button messages into showing
 * or hiding groups of panes, or into switching the app to another screen mode. The multiplayer
 * menu reuses the first four main-button ids as its slots, so while _multiplayerMenu is set every
 * message goes to HandleMultiplayerMenu instead of the main switch. PlaceMainButtons lays buttons
 * out from places captured in the constructor, so those places must be read before any relayout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Data;
using PellaDex.Data.Views;
using PellaDex.Ui.Forms;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

public sealed class GameStartScreen : Screen
{
    public const int ViewId = 31000;
    public const int PaletteIndex = 1;

    private const int SinglePlayer = 31100;
    private const int Multiplayer = 31101;
    private const int ReplayIntro = 31102;
    private const int Credits = 31103;
    private const int Exit = 31104;
    private const int NewGame = 31105;
    private const int LoadGame = 31106;
    private const int PreviousMenu = 31107;
    private const int LoadGroup = 31108;
    private const int LoadButton = 31109;
    private const int LoadGroupCancel = 31110;
    private const int SaveList = 31111;
    private const int SaveActivated = 31211;
    private const int OptionsButton = 31190;
    private const int LicensesButton = 31191;

    private static readonly int[] _mainButtons = { SinglePlayer, Multiplayer, ReplayIntro, Credits, Exit };
    private static readonly int[] _singlePlayerButtons = { NewGame, LoadGame, PreviousMenu };
    /// <summary>
    /// These are the same ids as SinglePlayer, Multiplayer, ReplayIntro and Credits: the
    /// multiplayer menu recaptions those four buttons rather than using panes of its own.
    /// </summary>
    private static readonly int[] _multiplayerSlots = { 31100, 31101, 31102, 31103 };

    private readonly ButtonPane _options;
    private readonly ButtonPane _licenses;
    // The click rectangles of the five main buttons, captured once, so every
    // relayout starts from the original places.
    private readonly (int Left, int Top, int Width, int Height)[] _mainPlaces;
    /// <summary>
    /// True while those four buttons act as multiplayer slots; Handle routes on it.
    /// </summary>
    private bool _multiplayerMenu;

    public GameStartScreen(UiApp app)
        : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId))
    {
        app.Assets.Cursor.Show(170);
        _mainPlaces = _mainButtons
            .Select(id => Window.Get(id))
            .Select(b => (b.Left, b.Top, b.Width, b.Height))
            .ToArray();
        // Options and Licenses are copies of the Credits button under their
        // own ids.
        ButtonPane credits = Window.Get<ButtonPane>(Credits);
        // The `with` copies keep all of the Credits node except the id, so clicks on the copy
        // arrive as OptionsButton.
        _options = new ButtonPane(
            credits.Node with { Base = credits.Node.Base with { Id = OptionsButton } },
            credits.Left, credits.Top, credits.Details) { Caption = "Options" };
        Window.AddOverlay(_options);
        _licenses = new ButtonPane(
            credits.Node with { Base = credits.Node.Base with { Id = LicensesButton } },
            credits.Left, credits.Top, credits.Details) { Caption = "Licenses" };
        Window.AddOverlay(_licenses);
        // All seven buttons, both copies included, get PictureIsBackground set.
        foreach (ButtonPane button in _mainButtons.Select(id => Window.Get<ButtonPane>(id))
            .Append(_options).Append(_licenses))
            button.PictureIsBackground = true;
        var (left, _, width, height) = _mainPlaces[0];
        // Licenses sits below the menu, aligned with the first button: with a height of 30 its top
        // is 480 - 30 - 6 = 444. PlaceMainButtons places Options instead.
        _licenses.Place(left, 480 - height - 6, width, height);
        PlaceMainButtons(true);

        // The app flag is cleared here, so the multiplayer menu opens only on this one
        // construction.
        if (app.OpenMultiplayerMenu)
        {
            app.OpenMultiplayerMenu = false;
            ShowMultiplayerMenu(true);
        }
    }

    public ButtonPane OptionsPane => _options;

    public ButtonPane LicensesPane => _licenses;

    public override void Handle(UiMessage message, long now)
    {
        // The slot ids equal main-button ids, so the main-menu cases must not run while the
        // multiplayer menu is up.
        if (_multiplayerMenu)
        {
            HandleMultiplayerMenu(message.Message);
            return;
        }
        switch (message.Message)
        {
            case SinglePlayer:
                Show(_mainButtons, false);
                _options.Visible = false;
                _licenses.Visible = false;
                Show(_singlePlayerButtons, true);
                break;
            case PreviousMenu:
                Show(_singlePlayerButtons, false);
                Show(_mainButtons, true);
                _options.Visible = true;
                _licenses.Visible = true;
                break;
            case LicensesButton:
                App.Switch(ScreenMode.Licenses);
                break;
            case OptionsButton:
                App.Switch(ScreenMode.Options);
                break;
            case LoadGame:
                Show(_singlePlayerButtons, false);
                // The load group takes the place of the single-player buttons, and FillSaves
                // rebuilds the list each time it opens.
                Window.Get(LoadGroup).Visible = true;
                FillSaves();
                break;
            case SaveList:
                // Choosing a name that is not blocked arms the Load button.
                Window.Get(LoadButton).Enabled = Window.Get<ListBoxPane>(SaveList).Selected
                    is SaveRow { Blocked: false };
                break;
            case LoadButton:
            case SaveActivated:
                // Loads the selected SaveRow by its name; with no selection nothing happens.
                if (Window.Get<ListBoxPane>(SaveList).Selected is SaveRow slot)
                    App.LoadGame(slot.Name, now);
                break;
            case LoadGroupCancel:
                Window.Get(LoadGroup).Visible = false;
                Show(_singlePlayerButtons, true);
                break;
            case ReplayIntro:
                App.Request(new HostRequest(HostRequestKind.PlayMovie, "PAX2.mp4"));
                break;
            case Exit:
                App.Request(new HostRequest(HostRequestKind.Quit));
                break;
            case NewGame:
                App.Switch(ScreenMode.SpeciesSelection);
                break;
            case Multiplayer:
                // With a lobby link the rooms open at once, otherwise the
                // multiplayer menu.
                if (App.Lobby is not null)
                    App.Switch(ScreenMode.LobbyRooms);
                else
                    ShowMultiplayerMenu(true);
                break;
        }
    }

    // The multiplayer menu's entries: LAN always, the public lobby when its
    // address is known, then the private lobby and Previous Menu.
    private List<(string Label, LobbyChoice Choice)> MultiplayerEntries()
    {
        var entries = new List<(string, LobbyChoice)> { ("LAN (TCP/IP)", LobbyChoice.Lan) };
        if (App.PublicLobbyAddress is not null) entries.Add(("Public Lobby", LobbyChoice.Public));
        entries.Add(("Private Lobby", LobbyChoice.Private));
        entries.Add(("Previous Menu", LobbyChoice.None));
        return entries;
    }

    // The slot picks the choice, Previous Menu returns to the main menu.
    private void HandleMultiplayerMenu(int button)
    {
        // IndexOf gives -1 for a message that is not a slot id. A slot past the entry count is
        // ignored too: without a public lobby there are three entries, so slot 3 does nothing.
        int slot = Array.IndexOf(_multiplayerSlots, button);
        var entries = MultiplayerEntries();
        if (slot < 0 || slot >= entries.Count) return;
        LobbyChoice choice = entries[slot].Choice;
        if (choice == LobbyChoice.None)
            ShowMultiplayerMenu(false);
        else
        {
            // The lobby status is cleared before the connect screen opens.
            App.LobbyChoice = choice;
            App.LobbyStatus = null;
            App.Switch(ScreenMode.LobbyConnect);
        }
    }

    private void ShowMultiplayerMenu(bool shown)
    {
        _multiplayerMenu = shown;
        var entries = MultiplayerEntries();
        for (int i = 0; i < _multiplayerSlots.Length; i++)
        {
            ButtonPane button = Window.Get<ButtonPane>(_multiplayerSlots[i]);
            // Closing the menu sets all four captions to null and makes all four visible again;
            // opening it hides slots with no entry, such as Credits when there are only three
            // entries.
            button.Caption = shown && i < entries.Count ? entries[i].Label : null;
            button.Visible = !shown || i < entries.Count;
        }
        Window.Get(Exit).Visible = !shown;
        _options.Visible = !shown;
        _licenses.Visible = !shown;
        // The open menu uses the five original places with Exit hidden; closing it returns to the
        // six-row layout that includes Options.
        PlaceMainButtons(!shown);
    }

    // Five rows at the captured places, or six rows with Options spread
    // evenly over the same span.
    private void PlaceMainButtons(bool withOptions)
    {
        if (!withOptions)
        {
            for (int i = 0; i < _mainButtons.Length; i++)
            {
                var (left, top, width, height) = _mainPlaces[i];
                Window.Get(_mainButtons[i]).Place(left, top, width, height);
            }
            return;
        }
        Pane[] buttons = { Window.Get(SinglePlayer), Window.Get(Multiplayer), _options, Window.Get(ReplayIntro), Window.Get(Credits), Window.Get(Exit) };
        var first = _mainPlaces[0];
        var last = _mainPlaces[^1];
        for (int i = 0; i < buttons.Length; i++)
        {
            // Integer interpolation between the first and last captured tops: with tops 100 and
            // 300 the six rows land at 100, 140, 180, 220, 260 and 300. All six take the first
            // button's left, width and height.
            int top = first.Top + (last.Top - first.Top) * i / (buttons.Length - 1);
            buttons[i].Place(first.Left, top, first.Width, first.Height);
        }
    }

    // Every save, in reverse order, blocked rows included.
    private void FillSaves()
    {
        ListBoxPane list = Window.Get<ListBoxPane>(SaveList);
        list.Clear();
        // Without a save store the list stays empty. Walking backwards puts the last name first.
        var names = App.SaveGames?.Names() ?? Array.Empty<string>();
        for (int i = names.Count - 1; i >= 0; i--)
            list.Add(new SaveRow(names[i])
            {
                Warning = App.SaveWarning(names[i]),
                Blocked = App.SaveBlocked(names[i])
            });
        // Load starts disabled until a SaveList message arms it for an unblocked row.
        Window.Get(LoadButton).Enabled = false;
    }

    private void Show(int[] ids, bool visible)
    {
        foreach (int id in ids) Window.Get(id).Visible = visible;
    }
}
