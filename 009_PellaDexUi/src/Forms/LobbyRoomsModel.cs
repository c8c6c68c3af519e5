using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using PellaDex.Forms;
using PellaDex.Net.Lobby;
using PellaDex.Ui.Screens;

namespace PellaDex.Ui.Forms;

/// <summary>
/// The multiplayer room list: the rooms on the lobby server, who is in each, and the mods the host
/// wants played. New room, join the picked one, chat, back to GAME START.
/// </summary>
public sealed class LobbyRoomsModel : Observable
{
    UiApp _app;

    public LobbyRoomsModel(UiApp app)
    {
        _app = app;
        // The chat collection comes from the shared feed rather than a new list.
        Chat = LobbyFeed.Chat(app);
        Refresh();
    }

    public string Title => $"ROOMS  -  {_app.PlayerName}";
    public ObservableCollection<RoomItem> Rooms { get; } = new();
    public ObservableCollection<string> Chat { get; }

    int _picked = -1;
    public int Picked { get => _picked; set { if (Set(ref _picked, value)) Describe(); } }

    string _details = "";
    public string Details { get => _details; private set => Set(ref _details, value); }

    bool _canJoin;
    public bool CanJoin { get => _canJoin; private set => Set(ref _canJoin, value); }

    string _password = "";
    /// <summary>For a new room's password, and for joining a room that has one.</summary>
    public string Password { get => _password; set => Set(ref _password, value); }

    string _say = "";
    public string Say { get => _say; set => Set(ref _say, value); }

    string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    LobbyClient? Lobby => _app.Lobby;
    RoomInfo? PickedRoom => Picked >= 0 && Picked < Rooms.Count ? Rooms[Picked].Room : null;

    /// <summary>
    /// New rooms hold up to 8 players, and the password may be empty.
    /// </summary>
    public void OnNewRoom() => Lobby?.CreateRoom($"{_app.PlayerName}'s game", Password, 8);

    public void OnJoin()
    {
        // A room already in a game cannot be joined. The typed password goes with every join.
        if (PickedRoom is { InGame: false } room) Lobby?.JoinRoom(room.Id, Password);
    }

    public void OnSay()
    {
        if (Lobby is { } lobby) LobbyFeed.Say(lobby, Say);
        Say = "";
    }

    public void OnLeave()
    {
        // Leaving the list drops the lobby connection entirely and reopens the multiplayer menu.
        Lobby?.Dispose();
        _app.Lobby = null;
        _app.OpenMultiplayerMenu = true;
        _app.Switch(ScreenMode.GameStart);
    }

    public void Tick()
    {
        bool? changed = LobbyFeed.Pump(_app, Chat);
        // Joining or creating a room moves to the waiting room; everything else is the list.
        if (changed == true && Lobby?.Room != null) _app.Switch(ScreenMode.LobbyRoom);
        else if (changed == true) Refresh();
    }

    void Refresh()
    {
        if (Lobby is not { } lobby) return;
        // The selection is kept by room id, since indices shift when the list is rebuilt. It
        // becomes -1 when that room is gone.
        int? keep = PickedRoom?.Id;
        Rooms.Clear();
        foreach (RoomInfo room in lobby.Rooms) Rooms.Add(new RoomItem(room));
        Picked = keep is null ? -1 : Rooms.ToList().FindIndex(r => r.Room.Id == keep);
        if (lobby.Refusal is { } refusal) { Status = refusal; lobby.Refusal = null; }
        // Picked only describes on a change, so a room kept at the same index is described again
        // here.
        Describe();
    }

    void Describe()
    {
        RoomInfo? room = PickedRoom;
        CanJoin = room is not null && !room.InGame;
        Details = room is null ? ""
            : string.Format(CultureInfo.InvariantCulture,
                "{0}{1}, {2} {3}/{4}, {5} {6}. {7} {8}",
                "Host ", room.Host, "Players", room.Players, room.MaxPlayers,
                "Password", room.Locked ? "yes" : "no", "Mods:", ModNames(room.Mods));
    }

    /// <summary>The mods a room asks for, by the names this install has files for.</summary>
    string ModNames(string set)
    {
        var names = set.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(key => {
                string id = key.Split('@')[0];
                // Keys read id@version#suffix. A key without '@' gives an empty version.
                string version = key.Split('@').ElementAtOrDefault(1)?.Split('#')[0] ?? "";
                return (_app.AvailableMods.FirstOrDefault(m => m.Id == id)?.Name ?? id) + " " + version;
            }).ToList();
        // An empty set shows as "none".
        return names.Count == 0 ? "none" : string.Join(", ", names);
    }
}
