using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Sockets;
using PellaDex.Forms;
using PellaDex.Forms.Layout;
using PellaDex.Net.Lan;
using PellaDex.Net.Lobby;
using PellaDex.Ui.Screens;

namespace PellaDex.Ui.Forms;

// The lobby connect panel: how this session reaches a lobby, by a LAN
// search, the public lobby or a private address, and the wait until a
// server has seated it.
public sealed class LobbyConnectModel : Observable, IDisposable
{
    // How often a LAN search is repeated while listening, in ticks.
    private const int ScanEvery = 100;

    private readonly UiApp _app;
    private LanScan? _scan;
    private int _sinceScan;

    public ObservableCollection<string> Found { get; } = [];
    /// <summary>
    /// Found is the display text of FoundLobbies, entry for entry, and Picked indexes both. A
    /// Picked of -1 means nothing is picked.
    /// </summary>
    public List<LanLobby> FoundLobbies { get; } = [];

    public LobbyConnectModel(UiApp app)
    {
        _app = app;
        Name = app.PlayerName;
        // Status must be set before Choice. The Choice setter keeps a non-empty Status only while
        // app.LobbyStatus is still set, then clears it, so a refusal is shown once.
        Status = app.LobbyStatus ?? "";
        // Assigning through the setter also sets Address and Status and starts or stops the LAN
        // scan. An unset choice opens on Private.
        Choice = app.LobbyChoice == default
            ? LobbyChoice.Private : app.LobbyChoice;
    }

    private int _picked = -1;
    public int Picked { get => _picked; set => Set(ref _picked, value); }

    private LobbyChoice _choice;
    public LobbyChoice Choice
    {
        get => _choice;
        private set
        {
            _choice = value;
            // The choice is kept on the app so the panel reopens on the same reach.
            _app.LobbyChoice = value;
            // A private address belongs to that reach; the other two have none
            // to remember.
            Address = value == LobbyChoice.Private ? _app.LobbyAddress : "";
            // A fresh visit says what the choice is for; coming back to the
            // panel after a refused connection says why, once.
            if (Status.Length is 0 || _app.LobbyStatus is null)
                Status = value switch
                {
                    LobbyChoice.Lan =>
                        "Lobbies on this network are listed as they answer. "
                        + "Pick one, give the name the others will see you by, "
                        + "then CONNECT.",
                    LobbyChoice.Public =>
                        "Give the name the others will see you by, then "
                        + "CONNECT.",
                    LobbyChoice.Private =>
                        "Type the lobby's address or DNS name, as host, "
                        + "host:port or wss://host, and the name the others "
                        + "will see you by. Then CONNECT.",
                    _ => ""
                };
            _app.LobbyStatus = null;
            // The LAN panel scans while it is up and only then.
            if (value == LobbyChoice.Lan) StartScan();
            else StopScan();
            foreach (var p in new[]
            {
                nameof(ListShown), nameof(AddressShown), nameof(PublicShown),
                nameof(Heading), nameof(AddressLabel)
            })
                Changed(p);
        }
    }
    public Visibility ListShown => Choice == LobbyChoice.Lan
        ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AddressShown => Choice == LobbyChoice.Private
        ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PublicShown => Choice == LobbyChoice.Public
        ? Visibility.Visible : Visibility.Collapsed;

    // The address the public lobby is reached at, named under the option.
    public string PublicLine => "Lobby: " + _app.PublicLobbyAddress;

    public string Heading => Choice switch
    {
        LobbyChoice.Lan => "LAN (TCP/IP)",
        LobbyChoice.Public => "PUBLIC LOBBY",
        _ => "PRIVATE LOBBY"
    };
    public string AddressLabel =>
        "Lobby address: host, host:port, or wss://host";

    private string _address = "";
    public string Address { get => _address; set => Set(ref _address, value); }

    private string _name = "";
    // The name is kept as it is typed: the player's start panel decides what it
    // does with a blank, and that panel may not have been shown yet.
    public string Name
    {
        get => _name;
        set
        {
            // A blank name leaves the app's name as it was. OnConnect still writes the trimmed
            // name through, even when it is blank.
            if (Set(ref _name, value) && value.Trim().Length > 0)
                _app.PlayerName = value.Trim();
        }
    }

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    public void OnBack()
    {
        _app.Lobby?.Dispose();
        _app.Lobby = null;
        _app.OpenMultiplayerMenu = true;
        _app.Switch(ScreenMode.GameStart, push: false);
    }

    public void OnConnect()
    {
        string address;
        if (Choice == LobbyChoice.Lan)
        {
            if (Picked < 0 || Picked >= FoundLobbies.Count)
            {
                Status = "Pick a lobby from the list first.";
                return;
            }
            address = FoundLobbies[Picked].Address;
        }
        else if (Choice == LobbyChoice.Public)
            address = _app.PublicLobbyAddress ?? "";
        else
        {
            address = Address.Trim();
            // The address is remembered even when it then fails to parse, so the panel shows it
            // again.
            _app.LobbyAddress = address;
        }
        _app.PlayerName = Name.Trim();
        if (!LobbyAddress.TryParse(address, out var parsed))
        {
            Status = "That is not an address.";
            return;
        }
        // The old connection is dropped only after the new address parses, so a bad entry leaves
        // it in place.
        _app.Lobby?.Dispose();
        _app.Lobby = null;
        Status = "Connecting...";
        try
        {
            // Only socket, timeout and IO failures are caught and shown. Any other exception
            // leaves this method with the app holding no lobby.
            _app.Lobby = new LobbyClient(parsed, _app.PlayerName,
                _app.ModFingerprint);
        }
        catch (Exception e) when (e is SocketException or TimeoutException
            or IOException)
        {
            Status = "Could not reach the lobby: " + e.Message;
        }
        // The screen's loop sees how this ends, in Tick.
    }

    // One pass of the loop: pump the lobby, watch for it to end, and listen.
    public void Tick()
    {
        if (_scan is not null)
        {
            // With ScanEvery at 100, a search goes out on the 100th tick after the last one.
            // ShowFound runs every tick but returns early when nothing has changed.
            if (++_sinceScan >= ScanEvery)
            {
                _sinceScan = 0;
                _scan.Send();
            }
            ShowFound(_scan.Found);
        }
        var lobby = _app.Lobby;
        if (lobby is null) return;
        lobby.Pump();
        // The session is seated. Dispose only stops the scan, and the lobby stays on the app for
        // the rooms screen.
        if (lobby.Member > 0)
        {
            _app.LobbyStatus = null;
            Dispose();
            _app.Switch(ScreenMode.LobbyRooms, push: false);
        }
        else if (lobby.Refusal is not null || !lobby.Connected)
        {
            Status = lobby.Refusal ?? "The connection to the lobby was lost.";
            lobby.Dispose();
            _app.Lobby = null;
        }
    }

    public void Dispose()
    {
        StopScan();
    }

    private void StartScan()
    {
        // Disposing any earlier scan also empties the list, so picking LAN again starts from
        // nothing.
        StopScan();
        try
        {
            _scan = new LanScan(10421, _app.LanHosts, _app.LanScanAlso.ToArray());
            _scan.Send();
            _sinceScan = 0;
        }
        catch (SocketException e)
        {
            Status = "Cannot look for lobbies on this network: " + e.Message;
        }
    }

    private void StopScan()
    {
        _scan?.Dispose();
        _scan = null;
        FoundLobbies.Clear();
        Found.Clear();
        _foundKey = "";
        Picked = -1;
    }

    // Replaces the listed lobbies when their set has changed, keeping the
    // choice with the lobby it was made on by its address, so a lobby that
    // goes and comes back is the same choice, and one the search stops
    // finding simply is no longer there to pick.
    private string _foundKey = "";
    private void ShowFound(IReadOnlyList<LanLobby> lobbies)
    {
        // Address, name and player count make the key, so a change in any of them rebuilds the
        // list. A change in version alone does not.
        var key = string.Join('\n', lobbies.Select(l =>
            l.Address + " " + l.Name + " " + l.Players));
        if (key == _foundKey) return;
        _foundKey = key;
        var kept = Picked >= 0 && Picked < FoundLobbies.Count
            ? FoundLobbies[Picked].Address : null;
        FoundLobbies.Clear();
        FoundLobbies.AddRange(lobbies);
        Found.Clear();
        foreach (var l in lobbies)
        {
            // A lobby kept on another version shows because it did answer;
            // saying so here is why its players cannot join from this game.
            var other = l.Version == 4 ? "" : "  another version";
            Found.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}  {1}  ({2} in it){3}",
                l.Name, l.Address, l.Players, other));
        }
        // With nothing kept, a lone lobby is picked for the player. A kept address that is no
        // longer listed gives -1.
        Picked = kept is null ? FoundLobbies.Count == 1 ? 0 : -1
            : FoundLobbies.FindIndex(l => l.Address == kept);
    }
}

// <summary>
// The shared half of the room and the lobby screen: the conversation kept on
// the app so the screens that follow show it.
// </summary>
internal static class LobbyFeed
{
    // The most lines the room keeps before the older ones drop off the top,
    // which is how far back its scroll will go.
    private const int MaxChat = 200;

    // The lines already said, for a screen joining a conversation under way.
    public static ObservableCollection<string> Chat(UiApp app)
    {
        // This is a copy, so the screen can trim its own lines apart from the app's.
        var chat = new ObservableCollection<string>();
        foreach (var line in app.LobbyChat) chat.Add(line);
        return chat;
    }

    // One pass over what the lobby brought since the last. Null when the
    // connection is gone and the app has gone back to the connect panel;
    // false when the lobby's pump reports it is done; true otherwise.
    public static bool? Pump(UiApp app, ObservableCollection<string> chat)
    {
        var lobby = app.Lobby;
        if (lobby is null || !lobby.Connected)
        {
            app.Lobby?.Dispose();
            app.Lobby = null;
            app.LobbyStatus = "The connection to the lobby was lost.";
            app.Switch(ScreenMode.LobbyConnect, push: false);
            return null;
        }
        // On false, no chat is taken this pass.
        if (!lobby.Pump()) return false;
        foreach (var said in lobby.TakeChat())
        {
            var line = said.From + ": " + said.Text;
            app.LobbyChat.Add(line);
            chat.Add(line);
        }
        // The two lists are trimmed separately to the last 200 lines. At 205 lines, the oldest 5
        // go.
        if (app.LobbyChat.Count > MaxChat)
            app.LobbyChat.RemoveRange(0, app.LobbyChat.Count - MaxChat);
        while (chat.Count > MaxChat) chat.RemoveAt(0);
        return true;
    }

    // Sends what the player typed. The server echoes it back to them, so the
    // line the player sees is the one every member does.
    public static void Say(LobbyClient lobby, string text)
    {
        // Whitespace-only input is not sent. Other text goes as typed, untrimmed.
        if (text.Trim().Length > 0) lobby.Say(text);
    }
}
