using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using PellaDex.Data.Tables;
using PellaDex.Forms;
using PellaDex.Forms.Controls;
using PellaDex.Forms.Layout;
using PellaDex.Net;
using PellaDex.Net.Client;
using PellaDex.Net.Lobby;
using PellaDex.Sim;
using PellaDex.Sim.Setup;
using PellaDex.Ui.Network;
using PellaDex.Ui.Screens;

namespace PellaDex.Ui.Forms;

/// <summary>
/// A room before the game: its members and what each of them flies. The host picks the settings and
/// mods and starts the game; every client then moves on to the game screen.
/// </summary>
public sealed class LobbyRoomModel : Observable
{
    UiApp _app;
    IReadOnlyList<RaceTemplate> _stock;
    IReadOnlyList<RaceTemplate> _designed;
    bool _refreshing;
    bool _starting;
    GameClient? _client;

    public LobbyRoomModel(UiApp app)
    {
        _app = app;
        _stock = app.Assets.LoadStockSpecies();
        _designed = new List<RaceTemplate>(app.CustomSpecies);
        List<string> species = new();
        species.AddRange(_stock.Select(s => s.Name));
        species.AddRange(_designed.Select(s => $"{s.Name} (designed)"));
        Species = new ReadOnlyCollection<string>(species);
        app.LobbyChat.Clear();
        Chat = new ObservableCollection<string>();
        // While this flag is set, the values below do not reach the lobby. The constructor then
        // sends one choice at the end instead of one per property.
        _refreshing = true;
        SpeciesIndex = PreferredSpecies;
        // Maps a stored preference onto the 1-based flag range. For example, a stored 45 gives 45
        // % 30 + 1 = 16.
        Flag = app.Preferences.Get("FlagID") % 30 + 1;
        // For example, a stored 20 gives 20 % 16 + 1 = 5, within the 16 colours.
        Color = app.Preferences.Get("FleetID") % 16 + 1;
        _refreshing = false;
        Refresh();
        Choose();
    }

    /// <summary>The preferred species from the settings, clamped to the stock species.</summary>
    int PreferredSpecies => Math.Clamp(_app.Preferences.Get("PreferredSpecies"), 0, _stock.Count - 1);

    string _title = "";
    public string Title { get => _title; private set => Set(ref _title, value); }

    public ObservableCollection<string> Members { get; } = new();
    public ObservableCollection<string> Chat { get; }

    public IReadOnlyList<string> Species { get; }
    int _speciesIndex;

    string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    string _say = "";
    public string Say { get => _say; set => Set(ref _say, value); }

    bool _isHost;
    /// <summary>The host starts the game and picks the settings and mods.</summary>
    public bool IsHost { get => _isHost; private set { if (Set(ref _isHost, value)) { Changed(nameof(HostOnly)); Changed(nameof(MemberOnly)); } } }
    public Visibility HostOnly => IsHost ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MemberOnly => IsHost ? Visibility.Collapsed : Visibility.Visible;

    bool _canStart;
    public bool CanStart { get => _canStart; private set => Set(ref _canStart, value); }

    bool _ready;
    public bool Ready
    {
        get => _ready;
        // Only a player's own change is sent. Values mirrored from the room during a refresh, or
        // set after the start, stay local.
        set { if (Set(ref _ready, value) && !_refreshing && !_starting) Lobby?.SetReady(value); }
    }

    public int SpeciesIndex
    {
        get => _speciesIndex;
        set { if (Set(ref _speciesIndex, value)) Choose(); }
    }

    int _flag = 1;
    /// <summary>One of 30 flags.</summary>
    public int Flag { get => _flag; set { if (Set(ref _flag, value)) { Changed(nameof(FlagImage)); Choose(); } } }
    /// <summary>
    /// Flag 1 maps to Empire:1000 and flag 30 to Empire:1029.
    /// </summary>
    public string FlagImage => $"Empire:{(Flag - 1 + 1000).ToString(CultureInfo.InvariantCulture)}";

    int _color = 1;
    /// <summary>One of 16 fleet colors.</summary>
    public int Color { get => _color; set { if (Set(ref _color, value)) { Changed(nameof(ShipSmall)); Changed(nameof(ShipMedium)); Choose(); } } }
    /// <summary>
    /// Each colour is 1000 apart. Colour 1 gives Combat:1101 and colour 3 gives Combat:3101.
    /// </summary>
    public string ShipSmall => $"Combat:{((Color - 1) * 1000 + 1101).ToString(CultureInfo.InvariantCulture)}";
    public string ShipMedium => $"Combat:{((Color - 1) * 1000 + 1301).ToString(CultureInfo.InvariantCulture)}";

    int _stars = RoomSettings.Default.Stars;
    /// <summary>The size a started game uses. The host picks it.</summary>
    public int Stars { get => _stars; set { if (Set(ref _stars, value)) SendSettings(); } }

    int _opponents = RoomSettings.Default.Opponents;
    public int Opponents { get => _opponents; set { if (Set(ref _opponents, value)) SendSettings(); } }

    int _difficulty = RoomSettings.Default.Difficulty;
    public int Difficulty { get => _difficulty; set { if (Set(ref _difficulty, value)) SendSettings(); } }

    LobbyClient? Lobby => _app.Lobby;

    /// <summary>
    /// The mods page. The host sees its own mods, enabled ones first, and turns and orders them;
    /// everyone else sees the room's mods and whether their own files match them.
    /// </summary>
    public ObservableCollection<object> Mods { get; } = new();
    int _modIndex = -1;
    public int ModIndex { get => _modIndex; set => Set(ref _modIndex, value); }
    string _modStatus = "";
    public string ModStatus { get => _modStatus; private set => Set(ref _modStatus, value); }

    /// <summary>The order/toggle list behind <see cref="Mods"/>, so a press names the row it was on.</summary>
    List<ModListing> _modOrder = new();

    public void OnModToggle()
    {
        // ModIndex is a row of _modOrder. Remove fails for a disabled mod, so it is added instead,
        // at the end of the enabled order.
        if (!IsHost || _starting || ModIndex < 0 || ModIndex >= _modOrder.Count) return;
        string id = _modOrder[ModIndex].Id;
        if (!_app.EnabledMods.Remove(id)) _app.EnabledMods.Add(id);
        ReloadOwn();
    }

    public void OnModUp() => MoveMod(-1);
    public void OnModDown() => MoveMod(1);

    void MoveMod(int by)
    {
        if (!IsHost || _starting || ModIndex < 0 || ModIndex >= _modOrder.Count) return;
        int at = _app.EnabledMods.IndexOf(_modOrder[ModIndex].Id);
        // Only enabled mods have a place in the order; a disabled row does not move.
        if (at < 0) return;
        // Moving the first mod up or the last down leaves it where it is.
        int to = Math.Clamp(at + by, 0, _app.EnabledMods.Count - 1);
        string id = _app.EnabledMods[at];
        _app.EnabledMods.RemoveAt(at);
        _app.EnabledMods.Insert(to, id);
        ReloadOwn();
    }

    /// <summary>
    /// The host's own game resources rebuild from its files and what is switched on now, and the new
    /// fingerprint is posted. No-op without a mods loader or a lobby.
    /// </summary>
    void ReloadOwn()
    {
        if (_app.LoadMods == null || Lobby is not { } lobby) return;
        _app.LoadMods(null);
        lobby.SetMods(_app.ModFingerprint);
    }

    void RefreshMods(LobbyClient lobby, RoomInfo room)
    {
        Mods.Clear();
        if (IsHost)
        {
            // Enabled mods come first, in their order; enabled ids this install has no files for drop out.
            var dangling = _app.EnabledMods.Select(id => _app.AvailableMods.FirstOrDefault(m => m.Id == id))
                .OfType<ModListing>();
            _modOrder = [.. dangling, .. _app.AvailableMods.Where(m => !_app.EnabledMods.Contains(m.Id))
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)];
            foreach (ModListing m in _modOrder)
                Mods.Add(new ToggleItem($"{m.Name} {m.Version}", _app.EnabledMods.Contains(m.Id)));
            ModStatus = _modOrder.Count == 0
                ? "No mods: put them in the mods folder beside the config file."
                : "The room plays your mods. Turn them on and off here; the players fetch them from you.";
            return;
        }
        // Each key the room wants, marked where our own files don't match it.
        var have = _app.ModFingerprint.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);
        foreach (string key in room.Mods.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // A key reads id@version, and the version may carry a #suffix. Only the text before
            // '#' is shown, and a key without '@' shows no version.
            string id = key.Split('@')[0];
            // A mod this install has no files for shows by its id.
            string name = _app.AvailableMods.FirstOrDefault(m => m.Id == id)?.Name ?? id;
            Mods.Add($"{name} {key.Split('@').ElementAtOrDefault(1)?.Split('#')[0]}{(have.Contains(key) ? "" : " (fetching)")}");
        }
        string? progress = _app.ModSync.Status;
        ModStatus = progress is { Length: > 0 } ? progress
            : room.Mods.Length == 0 ? "The room plays without mods." : "You have the room's mods.";
    }

    public void OnSay()
    {
        if (Lobby is { } lobby) LobbyFeed.Say(lobby, Say);
        // The typed line is cleared even when there is no lobby to send it to.
        Say = "";
    }

    public void OnStart()
    {
        if (!_starting) Lobby?.StartGame();
    }

    public void OnLeave()
    {
        // Once the start has begun, the room cannot be left from here.
        if (_starting) return;
        Lobby?.LeaveRoom();
        _app.LobbyChat.Clear();
        _app.Switch(ScreenMode.LobbyRooms);
    }

    public void Tick(long now)
    {
        bool? changed = LobbyFeed.Pump(_app, Chat);
        // A null result from the feed ends this tick.
        if (changed is null || Lobby is not { } lobby) return;
        // The room is gone for this client, so it goes back to the list.
        if (lobby.Room == null) { _app.Switch(ScreenMode.LobbyRooms); return; }
        // While a member's mods transfer reports progress, the page follows it.
        if (changed == true || (!IsHost && ModStatus != _app.ModSync.Status && _app.ModSync.Status.Length > 0)) Refresh();
        // The start is handled only once; _starting also blocks further choices, mod edits and
        // leaving.
        if (lobby.Starting is { } starting && !_starting)
        {
            _starting = true;
            Status = "Starting the game...";
            if (lobby.IsHost)
            {
                // The host builds the game from the room's choices; everyone else joins it over the relay.
                _app.Request(new HostRequest(HostRequestKind.StartNetworkGame, null, null, Choices(lobby)));
            }
            else if (_app.Tables?.Invoke() is { } tables)
            {
                _client = new GameClient(lobby.OpenRelay(starting.Tickets[0], false), tables, _app.PlayerName);
            }
        }
        if (_client is { Game: { } game, Player: >= 0 } client)
        {
            // The client is cleared before it is handed to the link, so Closed does not dispose
            // it.
            _client = null;
            _app.NetworkGameStarted(game, game.Players[client.Player], new ClientLink(client), now);
            return;
        }
        _client?.Pump();
    }

    /// <summary>If the screen goes away before the game has started, detach from the relay.</summary>
    public void Closed() => _client?.Dispose();

    /// <summary>The choices the game starts from: one seat per member, in room order, and the room's settings.</summary>
    NetworkChoices Choices(LobbyClient lobby)
    {
        // An unset flag or colour (negative) falls back to the seat index, and the modulo keeps it
        // in range. For example, member 2 with no flag gets flag 2.
        var seats = lobby.Members.Select((m, i) => new NetworkSeat(m.Name,
            m.Choice.Flag >= 0 ? m.Choice.Flag % 30 : i,
            m.Choice.Color >= 0 ? m.Choice.Color % 16 : i,
            SeatSpecies.For(m.Choice, i, _stock, _app.Assets.Strings))).ToList();
        RoomSettings settings = lobby.Room?.Settings ?? RoomSettings.Default;
        // Ticks / 10000 is milliseconds, and % 25000 keeps the seed within 0 to 24999.
        return new NetworkChoices((uint)(DateTime.Now.Ticks / 10000 % 25000), settings.Stars, settings.Opponents, settings.Difficulty, seats);
    }

    void Choose()
    {
        if (_refreshing || _starting) return;
        // Indices past the stock species pick a designed one. With 10 stock species, index 10 is
        // _designed[0].
        RaceTemplate? designed = SpeciesIndex >= _stock.Count && SpeciesIndex - _stock.Count < _designed.Count
            ? _designed[SpeciesIndex - _stock.Count] : null;
        // Flag and colour go out zero-based, while the screen counts from 1. A designed species is
        // sent as -1 with its packed template.
        Lobby?.Choose(designed is null ? new SeatChoice(SpeciesIndex, Flag - 1, Color - 1, null)
            : new SeatChoice(-1, Flag - 1, Color - 1, SeatSpecies.Pack(designed)));
    }

    void SendSettings()
    {
        // Only the host sends settings; values set while refreshing came from the room already.
        if (!_refreshing && IsHost) Lobby?.SetSettings(new RoomSettings(Stars, Opponents, Difficulty));
    }

    void Refresh()
    {
        if (Lobby is not { } lobby || lobby.Room is not { } room) return;
        // Every property set from the room below would otherwise be sent back to the lobby.
        _refreshing = true;
        try
        {
            Title = room.Name;
            IsHost = lobby.IsHost;
            Changed(nameof(HostOnly));
            Changed(nameof(MemberOnly));
            Members.Clear();
            for (int i = 0; i < lobby.Members.Count; i++)
            {
                RoomMember m = lobby.Members[i];
                string species = SeatSpecies.For(m.Choice, i, _stock, _app.Assets.Strings).Name;
                // A member whose mods differ from the host's is still fetching them; CanStart waits on it too.
                string mods = i > 0 && m.Mods != lobby.Members[0].Mods ? " (fetching mods)" : "";
                Members.Add(m.Name + (i == 0 ? " (host)" : m.Ready ? " - ready" : "") + " - " + species + mods);
            }
            int stars = room.Settings.Stars, opponents = room.Settings.Opponents, difficulty = room.Settings.Difficulty;
            Stars = stars; Opponents = opponents; Difficulty = difficulty;
            RoomMember? me = lobby.Members.FirstOrDefault(m => m.Member == lobby.Member);
            if (me != null)
            {
                Ready = me.Ready;
                // A seat without an explicit species shows the preferred one.
                if (me.Choice is { Species: < 0, Custom: null }) SpeciesIndex = PreferredSpecies;
            }
            RefreshMods(lobby, room);
            // This needs at least one other member. The host's own ready mark does not count.
            bool everyoneReady = lobby.Members.Count > 1 && lobby.Members.Skip(1).All(m => m.Ready && m.Mods == lobby.Members[0].Mods);
            CanStart = IsHost && everyoneReady && !_starting;
            Status = lobby.Refusal is { } refusal ? refusal
                : _starting ? "Starting the game..."
                : IsHost ? everyoneReady ? "Everyone is ready. START when you are." : "Waiting for everyone to be ready."
                : "Mark yourself READY; the host starts the game.";
            // A refusal is shown once, then cleared so the next refresh does not repeat it.
            lobby.Refusal = null;
        }
        finally { _refreshing = false; }
    }
}
