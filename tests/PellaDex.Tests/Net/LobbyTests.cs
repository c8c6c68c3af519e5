/*
 * Checks one lobby process that the whole test class shares through an xUnit class fixture. Each
 * test uses its own name prefix because the lobby keeps its players and rooms between tests.
 * Clients are LobbyClients, and each wait pumps them with Until. The tests cover login over TCP
 * and WebSocket and the refusals, the plain HTTP answer, rooms, chat, mod transfer with the
 * lobby's cache, and the UDP beacon with LanScan.
 */
using System.Net;
using System.Net.Sockets;
using PellaDex.Net;
using PellaDex.Net.Lan;
using PellaDex.Net.Lobby;
using PellaDex.Net.Messages;
using static PellaDex.Tests.Net.LobbyProcess;

namespace PellaDex.Tests.Net;

/// <summary>One pelladex-lobby process the lobby's tests share; each test uses names of its own.</summary>
public sealed class SharedLobby : IDisposable
{
    /// <summary>
    /// xUnit makes one for each test class that asks for it and disposes it after that class's last
    /// test.
    /// </summary>
    public SharedLobby() => (Lobby, Port) = Started();

    public LobbyProcess Lobby { get; }
    public int Port { get; }

    public void Dispose() => Lobby.Dispose();
}

public class LobbyTests(SharedLobby shared) : IClassFixture<SharedLobby>
{
    readonly int _port = shared.Port;

    LobbyClient Join(string name, string mods = "")
    {
        LobbyClient client = new("127.0.0.1", _port, name, mods);
        // Returns on a refusal as well as on a member id, so a caller must check which one came;
        // Member stays 0 while the client is not admitted.
        Until(() => client.Member > 0 || client.Refusal is not null, client);
        return client;
    }

    [Fact]
    public void PlayersLogInOverTcpAndWebSocketAndClashesAreRefused()
    {
        using LobbyClient tcp = Join("Login Ann");
        // The WebSocket address uses the same port as the TCP line.
        Assert.True(LobbyAddress.TryParse($"ws://127.0.0.1:{_port}/", out LobbyAddress web));
        using LobbyClient ws = new(web, "Login Bob");
        Until(() => ws.Member > 0, ws);
        Assert.NotEqual(tcp.Member, ws.Member);

        using LobbyClient twin = new("127.0.0.1", _port, "LOGIN ANN");
        Until(() => !twin.Connected, twin);
        Assert.Equal(NetText.NameTaken, twin.Refusal);
        Assert.Equal(0, twin.Member);

        using Connection old = new(new LobbyAddress("127.0.0.1", _port).Open());
        old.Send(new LobbyHelloMessage(NetProtocol.Version - 1, "Login Cy", ""));
        NetMessage? answer = null;
        Until(() => old.TryReceive(out answer));
        Assert.Equal(new RefusedMessage(NetText.WrongLobbyVersion), answer);
        // The lobby closes the line after the refusal; a null Error means it ended cleanly between
        // frames.
        Until(() => old.Closed);
        Assert.Null(old.Error);
    }

    /// <summary>Browsing the lobby's port gets its plain answer, whole: the stated length is the body's.</summary>
    [Fact]
    public async Task PlainHttpGetsTheWholeAnswer()
    {
        using HttpClient http = new();
        // GetStringAsync reads the body to the stated length, so exact equality shows the whole
        // body arrived.
        Assert.Equal("PellaDex lobby\r\n", await http.GetStringAsync($"http://127.0.0.1:{_port}/"));
    }

    [Fact]
    public void RoomsAreListedJoinedLeftSetUpAndStarted()
    {
        using LobbyClient host = Join("Rooms Host"), guest = Join("Rooms Guest"), late = Join("Rooms Late");
        // Every wait pumps all three clients, so each one handles the updates the others cause.
        LobbyClient[] all = [host, guest, late];

        host.CreateRoom("Locked table", "pw", 2);
        Until(() => host.Room is not null, all);
        int room = host.Room!.Id;
        Assert.True(host.IsHost);
        Until(() => late.Rooms.Any(r => r.Id == room), all);
        RoomInfo listed = late.Rooms.Single(r => r.Id == room);
        // One player of two, locked because it has a password, and not yet in a game.
        Assert.Equal(("Locked table", "Rooms Host", 1, 2, true, false), (listed.Name, listed.Host, listed.Players, listed.MaxPlayers, listed.Locked, listed.InGame));

        guest.JoinRoom(room, "nope");
        Until(() => guest.Refusal is not null, all);
        Assert.Equal(NetText.WrongPassword, guest.Refusal);
        guest.JoinRoom(room, "pw");
        // Waits on both sides: the guest sees its room and the host sees two members.
        Until(() => guest.Room?.Id == room && host.Members.Count == 2, all);
        Assert.False(guest.IsHost);
        late.JoinRoom(room, "pw");
        // The room holds 2 and is full, so the third join is refused.
        Until(() => late.Refusal is not null, all);
        Assert.Equal(NetText.RoomFull, late.Refusal);

        // The seat choice, readiness and the host's settings reach everyone at the table; settings are held to their ranges.
        guest.Choose(new SeatChoice(1, 2, 3, [7, 8]));
        // Out-of-range values are clamped: 500 becomes 100, 99 becomes 14 and 0 becomes 1, as the
        // assertion below shows.
        host.SetSettings(new RoomSettings(500, 99, 0));
        Until(() => host.Members[1].Choice.Flag == 2 && guest.Room!.Settings.Stars != 30, all);
        Assert.Equal(new byte[] { 7, 8 }, host.Members[1].Choice.Custom);
        Assert.Equal(new RoomSettings(100, 14, 1), guest.Room!.Settings);

        // Refused while the guest is not ready, with NotAllReady.
        host.StartGame();
        Until(() => host.Refusal is not null, all);
        Assert.Equal(NetText.NotAllReady, host.Refusal);
        guest.SetReady(true);
        Until(() => host.Members[1].Ready, all);
        host.StartGame();
        Until(() => host.Starting is not null && guest.Starting is not null, all);
        // Exactly one ticket, for the guest; the host is named in Host, not in a ticket, and the
        // guest gets the same ticket.
        RelayTicket ticket = Assert.Single(host.Starting!.Tickets);
        Assert.Equal((host.Member, guest.Member), (host.Starting.Host, ticket.Member));
        Assert.Equal(ticket, Assert.Single(guest.Starting!.Tickets));

        // Cleared so that the next wait sees a new refusal, not the earlier RoomFull.
        late.Refusal = null;
        late.JoinRoom(room, "pw");
        Until(() => late.Refusal is not null, all);
        Assert.Equal(NetText.RoomInGame, late.Refusal);

        // A room with no password is open to all; a member leaving stays out, the host leaving closes it.
        late.CreateRoom("", "", 4);
        Until(() => late.Room is not null, all);
        // An empty name gives the room its host's name, and an empty password leaves it unlocked.
        Assert.Equal(("Rooms Late", false), (late.Room!.Name, late.Room.Locked));
        // The guest first leaves the started room, then joins the open one.
        guest.LeaveRoom();
        guest.JoinRoom(late.Room.Id, "");
        Until(() => late.Members.Count == 2, all);
        guest.LeaveRoom();
        Until(() => late.Members.Count == 1, all);
        guest.JoinRoom(late.Room.Id, "");
        Until(() => guest.Room is not null, all);
        // The host leaving closes the room: the guest's Room becomes null with HostLeft, and the
        // room drops from the listing.
        late.LeaveRoom();
        Until(() => guest.Room is null, all);
        Assert.Equal(NetText.HostLeft, guest.Refusal);
        Until(() => guest.Rooms.All(r => r.Host != "Rooms Late"), all);
    }

    [Fact]
    public void ChatReachesTheRoomOrTheLobby()
    {
        using LobbyClient ann = Join("Chat Ann"), bob = Join("Chat Bob"), cy = Join("Chat Cy"), dee = Join("Chat Dee");
        LobbyClient[] all = [ann, bob, cy, dee];
        cy.CreateRoom("Chat room", "", 2);
        Until(() => cy.Room is not null, all);
        dee.JoinRoom(cy.Room!.Id, "");
        Until(() => dee.Room is not null, all);

        ann.Say("  hello lobby ");
        cy.Say("hello room");
        // One list for each client, in the order of all.
        List<LobbyChatMessage>[] heard = [[], [], [], []];
        Until(() =>
        {
            // TakeChat hands over the lines that arrived since the last call, so they are added up
            // across rounds.
            for (int i = 0; i < all.Length; i++) heard[i].AddRange(all[i].TakeChat());
            return heard.All(h => h.Count > 0);
        }, all);
        LobbyChatMessage inLobby = new("Chat Ann", "hello lobby"), inRoom = new("Chat Cy", "hello room");
        // Ann and Bob, outside any room, hear only the lobby line, with its spaces trimmed; Cy and
        // Dee hear only the room line.
        Assert.Equal(new[] { inLobby, inLobby, inRoom, inRoom }, heard.Select(h => Assert.Single(h)));
    }

    [Fact]
    public void AModComesFromTheHostInChunksAndThenFromTheCache()
    {
        // 600,000 bytes, each (i * 7) cut to a byte; the test expects a package this size to go
        // over in chunks.
        byte[] package = [.. Enumerable.Range(0, 600_000).Select(i => (byte)(i * 7))];
        int asked = 0;
        using LobbyClient host = Join("Mods Host", "base,big"), one = Join("Mods One"), two = Join("Mods Two");
        // Counts each time the lobby asks the host; only "big" has a package, and any other key
        // gets null.
        host.PackageFor = key => { asked++; return key == "big" ? package : null; };
        LobbyClient[] all = [host, one, two];
        host.CreateRoom("Mods", "", 3);
        Until(() => host.Room is not null, all);
        one.JoinRoom(host.Room!.Id, "");
        two.JoinRoom(host.Room.Id, "");
        Until(() => host.Members.Count == 3, all);

        one.RequestMod("big");
        // Just after the request, Downloads has one entry for "big" with both counters at 0; once
        // the mod arrives the entry is gone.
        Assert.Equal(("big", 0L, 0L), Assert.Single(one.Downloads));
        List<(string Key, byte[] Package)> got = [];
        Until(() => { got.AddRange(one.TakeMods()); return got.Count > 0; }, all);
        Assert.Equal("big", got[0].Key);
        Assert.Equal(package, got[0].Package);
        Assert.Empty(one.Downloads);

        // The second member is answered from the lobby's copy; the host is not asked again.
        two.RequestMod("big");
        got.Clear();
        // Only two is pumped, so the host does not get to answer; asked stays at 1, which shows
        // the lobby answered from its copy.
        Until(() => { got.AddRange(two.TakeMods()); return got.Count > 0; }, two);
        Assert.Equal(package, got[0].Package);
        Assert.Equal(1, asked);
    }

    [Fact]
    public void TheBeaconAnswersAndLanScanFindsTheLobby()
    {
        using LobbyClient seen = Join("Lan Ann");
        using UdpClient asker = new(new IPEndPoint(IPAddress.Loopback, 0));
        // Receive gives up after Wait with a SocketException instead of hanging.
        asker.Client.ReceiveTimeout = Wait;
        // The beacon question goes over UDP to the lobby's own port number.
        asker.Send(LanDiscovery.Question.ToArray(), LanDiscovery.Question.Length, new IPEndPoint(IPAddress.Loopback, _port));
        IPEndPoint from = new(IPAddress.Any, 0);
        LanLobby? answer = LanDiscovery.Read(asker.Receive(ref from), from.Address.ToString());
        Assert.NotNull(answer);
        Assert.Equal(($"127.0.0.1:{_port}", NetProtocol.Version), (answer.Address, answer.Version));
        // At least one because Lan Ann is connected; players from other tests may be counted too.
        Assert.True(answer.Players >= 1);

        using LanScan scan = new(_port, [], new IPEndPoint(IPAddress.Loopback, _port));
        Until(() =>
        {
            // Sent again each round, since a UDP question or answer can be lost.
            scan.Send();
            Thread.Sleep(50);
            return scan.Found.Any(l => l.Address == $"127.0.0.1:{_port}");
        });
        Assert.Equal(answer.Name, scan.Found.First(l => l.Port == _port).Name);
    }
}
