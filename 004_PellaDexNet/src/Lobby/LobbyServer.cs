using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PellaDex.Net.Lan;
using PellaDex.Net.Messages;
using PellaDex.Net.Transport;
using PellaDex.Net.Wire;

namespace PellaDex.Net.Lobby;

/// <summary>
/// The lobby: one TCP port on the host's machine. Every player connects to it first; WebSocket
/// wrapping is per-connection and sensed from the bytes, so one listener serves the
/// game client, the website, and the relayed players. The lobby runs no game — it seats
/// rooms, and when a host declares the game started its part is done.
/// </summary>
public sealed class LobbyServer : IDisposable
{
    /// <summary>
    /// Names are measured after trimming, so surrounding spaces never count against the 24
    /// characters.
    /// </summary>
    public const int MaxName = 24;
    public const int MaxChat = 200;

    public const int MinPlayers = 2;
    public const int MaxPlayers = 8;

    /// <summary>A new connection gets to say what it is within ten seconds, or it is refused.</summary>
    const int FirstMessageWait = 10000;

    /// <summary>
    /// 512 MiB across all cached packages together, and 64 MiB for any single package.
    /// </summary>
    public const long MaxModCache = 536870912L;
    public const long MaxModPackage = 67108864L;
    /// <summary>
    /// The mod set is one comma-separated string, so this caps its length in characters. A longer
    /// set is ignored, and the member keeps its earlier one.
    /// </summary>
    private const int MaxModSet = 8192;

    /// <summary>
    /// Arrival threads only enqueue here. Only Tick moves members into _members, so the list is
    /// touched by the game thread alone.
    /// </summary>
    private readonly ConcurrentQueue<LobbyMember> _arriving = new();
    private readonly List<LobbyMember> _members = new();
    private readonly List<Room> _rooms = new();
    private readonly Relay _relay = new();
    private readonly ModCache _mods = new(MaxModCache);
    private int _nextMember = 1;
    private int _nextRoom = 1;
    private TcpListener? _listener;
    private LanBeacon? _beacon;
    /// <summary>
    /// This is a copy of MemberCount that the beacon's callback reads, so the callback never
    /// enumerates _members.
    /// </summary>
    private volatile int _memberCount;
    private long _now;

    public string Name { get; set; } = Environment.MachineName;

    /// <summary>
    /// Connections that have not been welcomed yet keep Id 0 and are not counted.
    /// </summary>
    public int MemberCount => _members.Count(m => m.Id > 0);
    public int RoomCount => _rooms.Count;
    public bool Discoverable => _beacon?.Listening ?? false;

    /// <summary>Starts listening; the port is the configured one, or — asked 0 — any free one.</summary>
    public int Listen(int port)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();

        new Thread(AcceptLoop) { IsBackground = true, Name = "PellaDex lobby accept" }
            .Start(_listener);

        // Asked for port 0, the system picks the port, so the real one is read back for the beacon
        // and the caller.
        int bound = ((IPEndPoint)_listener.LocalEndpoint).Port;

        // The discovery beacon advertises this lobby on the LAN. The beacon owns its
        // socket; the lobby only supplies what a passer-by deserves to see — its name, its port,
        // who is here, and which game it runs.
        _beacon = new LanBeacon(bound,
            () => new LanLobby(Name, "", bound, NetProtocol.Version, _memberCount));

        return bound;
    }

    /// <summary>One pass a frame: accept the newcomers, react to their messages, drop the gone.</summary>
    public void Tick(long now)
    {
        // Kept so that Start stamps tickets on the same clock that Relay.Expire is later given.
        _now = now;

        while (_arriving.TryDequeue(out var member)) _members.Add(member);

        foreach (var member in _members.ToList())
        {
            while (member.Connection.TryReceive(out var message)) Handle(member, message);
        }

        // Leave runs first, while the member still knows its room, so the room is closed or
        // updated for the others. Forget then drops any upload the member owed.
        foreach (var member in _members.Where(m => m.Connection.Closed).ToList())
        {
            Leave(member);
            _mods.Forget(member);
            _members.Remove(member);
        }

        _relay.Expire(now);
        _memberCount = MemberCount;
    }

    public void Dispose()
    {
        _listener?.Stop();
        _beacon?.Dispose();
        foreach (var m in _members) m.Connection.Dispose();
    }

    // ---- messages --------------------------------------------------------------------

    private void Handle(LobbyMember member, NetMessage message)
    {
        // Ids start at 1, so 0 always means no hello has been accepted yet. Anything else from
        // such a connection is ignored.
        if (member.Id == 0)
        {
            if (message is LobbyHelloMessage hello) Welcome(member, hello);
            return;
        }

        switch (message)
        {
            case RoomListRequestMessage:
                member.Connection.Send(RoomList());
                break;
            // A message whose guard fails matches no case and is silently dropped.
            case CreateRoomMessage create when member.Room == null:
                Create(member, create);
                break;
            case JoinRoomMessage join when member.Room == null:
                Join(member, join);
                break;
            case LeaveRoomMessage when member.Room != null:
                Leave(member);
                member.Connection.Send(RoomList());
                break;
            case SetReadyMessage ready when member.Room is { InGame: false } r:
                member.Ready = ready.Ready;
                SendRoom(r);
                break;
            case SeatChoiceMessage choice when member.Room is { InGame: false } r:
                member.Choice = choice.Choice;
                SendRoom(r);
                break;
            case LobbyChatMessage chat:
                Chat(member, chat.Text);
                break;
            case ModSetMessage set when set.Mods.Length <= MaxModSet:
                member.Mods = set.Mods;
                if (member.Room is { InGame: false } room)
                {
                    SendRoom(room);

                    // Only a host's change also goes to members outside rooms, through the room
                    // list.
                    if (room.Host == member) RoomsChanged();
                }
                break;
            // This has no InGame check, so mods can still be fetched after the game starts. Only
            // keys in the host's set are served.
            case ModRequestMessage request when member.Room is { } r && InSet(r.Host.Mods, request.Key):
                RequestMod(member, r, request.Key);
                break;
            // Only the room's host may upload, and only keys it advertised. ModCache also refuses
            // chunks it never asked this host for. Waiters are filtered against _members.
            case ModChunkMessage chunk when member.Room is { } r && r.Host == member
                && InSet(member.Mods, chunk.Key):
                if (_mods.Add(chunk.Key, member.Id, chunk.Total, chunk.Offset, chunk.Data, MaxModPackage)
                        is { } done)
                {
                    // A requested answer: send the whole package to those still waiting for it.
                    foreach (var waiter in done.Waiting.Where(_members.Contains))
                        SendPackage(waiter, chunk.Key, done.Package);
                }
                break;
            case RoomSettingsMessage settings when member.Room is { InGame: false } r
                && r.Host == member:
                // The host's numbers — clamped to what the class sizes permit. The opponent
                // count itself leaves however many seats the humans do not fill.
                var asked = settings.Settings;
                // For example, with room for 4 players the host may ask for 0 to 12 opponents.
                // With 8 players the range is 0 to 8.
                r.Settings = new RoomSettings(
                    Math.Clamp(asked.Stars, 20, 100),
                    Math.Clamp(asked.Opponents, 0, 16 - r.MaxPlayers),
                    Math.Clamp(asked.Difficulty, 1, 5));
                SendRoom(r);
                RoomsChanged();   // the lobby's list shows the room's settings
                break;
            case StartGameMessage when member.Room is { InGame: false } r && r.Host == member:
                Start(r);
                break;
        }
    }

    private void Welcome(LobbyMember member, LobbyHelloMessage hello)
    {
        string name = hello.Name.Trim();
        // Checks run one message at a time, so two hellos with the same name on one pass cannot
        // both pass. The first is given its id before the second is checked. The comparison
        // ignores case and only looks at welcomed members.
        string? refusal =
            hello.Protocol != NetProtocol.Version ? "The lobby runs another version of the game."
            : name.Length is 0 or > MaxName ? "Names are 1 to 24 characters."
            : _members.Any(m => m.Id > 0 && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                ? "That name is already in the lobby."
            : null;

        if (refusal != null)
        {
            member.Connection.Send(new RefusedMessage(refusal));
            // The refused member keeps Id 0, so nothing it sends afterwards is acted on.
            member.Connection.Dispose();
            return;
        }

        // Ids are never reused while the server runs, and both ModCache and relay tickets rely on
        // that.
        member.Id = _nextMember++;
        member.Name = name;
        member.Mods = hello.Mods;
        member.Connection.Send(new LobbyWelcomeMessage(member.Id));
        member.Connection.Send(RoomList());
    }

    private void Create(LobbyMember member, CreateRoomMessage create)
    {
        string name = create.Name.Trim();
        // An empty name falls back to the creator's name. Asking for 12 players yields 8, and
        // asking for 0 yields 2.
        var room = new Room(
            _nextRoom++,
            name.Length == 0 ? member.Name : name[..Math.Min(name.Length, MaxName)],
            create.Password,
            Math.Clamp(create.MaxPlayers, MinPlayers, MaxPlayers),
            member);

        _rooms.Add(room);
        member.Room = room;
        member.Ready = false;
        SendRoom(room);
        RoomsChanged();
    }

    private void Join(LobbyMember member, JoinRoomMessage join)
    {
        var room = _rooms.FirstOrDefault(r => r.Id == join.Room);
        string? refusal = room is null ? "That room is gone."
            : room.InGame ? "That room's game has started."
            : room.Members.Count >= room.MaxPlayers ? "That room is full."
            : room.Password.Length > 0 && room.Password != join.Password ? "Wrong password."
            : null;

        // Whenever refusal is null, room is already non-null. The extra check only lets the
        // compiler treat room as non-null below.
        if (refusal != null || room is null)
        {
            member.Connection.Send(new RefusedMessage(refusal ?? "That room is gone."));
            return;
        }

        room.Members.Add(member);
        member.Room = room;
        member.Ready = false;
        SendRoom(room);
        RoomsChanged();
    }

    private void Leave(LobbyMember member)
    {
        if (member.Room is not { } room) return;

        // The member is cleared before SendRoom, so the update reaches only those still in the
        // room.
        member.Room = null;
        member.Ready = false;
        room.Members.Remove(member);

        if (room.Host == member)
        {
            _rooms.Remove(room);
            foreach (var m in room.Members)
            {
                // The members' rooms are cleared before the RoomsChanged call below, so they also
                // receive the fresh list.
                m.Room = null;
                m.Ready = false;
                m.Connection.Send(new RoomClosedMessage("The host left."));
            }
        }
        else
        {
            SendRoom(room);
        }

        RoomsChanged();
    }

    private void Chat(LobbyMember member, string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;

        var message = new LobbyChatMessage(member.Name, text[..Math.Min(text.Length, MaxChat)]);

        // Inside a room, chat reaches the room's members, the sender included. Outside, it reaches
        // every welcomed member who is not in a room.
        IEnumerable<LobbyMember> audience = member.Room is { } room ? room.Members
            : _members.Where(m => m.Id > 0 && m.Room == null);

        foreach (var heard in audience) heard.Connection.Send(message);
    }

    private void Start(Room room)
    {
        // The host's own Ready flag is never checked.
        if (room.Members.Count < MinPlayers
            || room.Members.Any(m => m != room.Host && !m.Ready))
        {
            room.Host.Connection.Send(new RefusedMessage("Not everyone is ready."));
            return;
        }

        // Every player runs the same catalogue: a host who will start a game without
        // the room's mods gets that told, not a game that breaks.
        if (!room.ModsMatch)
        {
            room.Host.Connection.Send(new RefusedMessage("Not everyone has the room's mods yet."));
            return;
        }

        // InGame is set before anything is sent. From then on, joins, ready changes, seat choices
        // and settings for this room are refused.
        room.InGame = true;

        // The host's tickets go first: it is running the game, and it is what gives the relayed
        // players anything to talk to. Each remote player gets one ticket with their peer id.
        var tickets = room.Members.Where(m => m != room.Host)
            .Select(m => new RelayTicket(m.Id, Relay.NewToken())).ToArray();

        // Tickets are registered before any token is sent out, so an arrival can never reach the
        // relay ahead of its ticket.
        foreach (var t in tickets) _relay.Issue(t.Token, _now);

        // The host gets every ticket, and each player gets only its own.
        room.Host.Connection.Send(new GameStartingMessage(room.Host.Id, tickets));
        foreach (var t in tickets)
        {
            room.Members.First(m => m.Id == t.Member)
                .Connection.Send(new GameStartingMessage(room.Host.Id, [t]));
        }

        SendRoom(room);
        RoomsChanged();
    }

    /// <summary>
    /// The set is split exactly on commas with no trimming, so "a, b" holds " b" but not "b".
    /// </summary>
    private static bool InSet(string set, string key)
        => set.Split(',').Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// A member asks for a mod the host holds: the lobby sends its cached copy when it has one;
    /// otherwise the member waits for it, and the host is asked once unless an answer is
    /// already coming.
    /// </summary>
    private void RequestMod(LobbyMember member, Room room, string key)
    {
        if (_mods.Get(key) is { } cached)
        {
            SendPackage(member, key, cached);
            return;
        }

        // The member is recorded as waiting before the early return, so a request made while an
        // upload is already arriving is still answered.
        _mods.Wait(key, member);
        if (_mods.Coming(key) || room.Host == member) return;

        _mods.Expect(key, room.Host.Id);
        room.Host.Connection.Send(new ModRequestMessage(key));
    }

    private static void SendPackage(LobbyMember member, string key, byte[] package)
    {
        // Packages go out in 256 KiB chunks. For example, 600000 bytes go as offsets 0, 262144 and
        // 524288, and the last chunk holds 75712 bytes. An empty package still sends one chunk, so
        // the receiver learns its total of 0.
        for (int offset = 0; offset < package.Length || offset == 0; offset += ModChunkMessage.MaxData)
        {
            int take = Math.Min(ModChunkMessage.MaxData, package.Length - offset);
            member.Connection.Send(new ModChunkMessage(key, package.Length, offset,
                package.AsSpan(offset, take).ToArray()));
            if (package.Length == 0) break;
        }
    }

    /// <summary>Every member of a room gets the room's new state.</summary>
    private void SendRoom(Room room)
    {
        var message = new RoomStateMessage(room.Info, room.Roster);
        foreach (var m in room.Members) m.Connection.Send(message);
    }

    /// <summary>Everyone not in a room sees the room list change; roomies do not.</summary>
    private void RoomsChanged()
    {
        var message = RoomList();
        foreach (var m in _members.Where(m => m.Id > 0 && m.Room == null))
            m.Connection.Send(message);
    }

    private RoomListMessage RoomList() => new(_rooms.Select(r => r.Info).ToArray());

    /// <summary>The connections arrive on their own threads; the game thread never blocks on one.</summary>
    private void AcceptLoop(object? state)
    {
        var listener = (TcpListener)state!;

        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                // Nagle's coalescing is turned off, so small lobby messages leave at once.
                client.NoDelay = true;
                // Each arrival gets its own thread, so a slow handshake cannot hold up accepting
                // others.
                new Thread(() => Sort(client)) { IsBackground = true, Name = "PellaDex lobby arrival" }.Start();
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Reads and wraps the new connection, then either queues it as a lobby connection (its hello
    /// follows) or — when its first message is a relay hello — files it as a game player's plaintext
    /// stream. A refused or unreadable stream is simply dropped.
    /// </summary>
    private void Sort(TcpClient client)
    {
        try
        {
            var stream = Unwrap(client.GetStream());
            if (stream == null) { client.Dispose(); return; }

            // The first message must come within ten seconds. Afterwards the timeout is lifted so
            // an idle member is not cut off.
            stream.ReadTimeout = FirstMessageWait;
            var frame = Frames.Read(stream);
            var first = frame is { } f ? MessageCodec.Decode(f.Type, f.Payload) : null;
            stream.ReadTimeout = Timeout.Infinite;

            switch (first)
            {
                case LobbyHelloMessage:
                    // The hello has already been read off the stream, so it travels with the
                    // connection.
                    _arriving.Enqueue(new LobbyMember(new Connection(stream, client, first)));
                    return;
                case RelayHelloMessage relay:
                    // Arrive returns false for an unknown ticket or a side that already came. That
                    // case falls through and the connection is closed.
                    if (_relay.Arrive(relay.Token, relay.Host, stream)) return; // the relay owns it now
                    break;
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException)
        {
        }

        client.Dispose();
    }

    /// <summary>
    /// Peeks the first four bytes: the start of a WebSocket handshake gets the connection wrapped
    /// frame by frame; anything else is already the protocol.
    /// </summary>
    private static Stream? Unwrap(NetworkStream raw)
    {
        raw.ReadTimeout = FirstMessageWait;

        var head = new byte[4];
        int got = 0;
        while (got < head.Length)
        {
            // Read may return fewer bytes than asked for, so the loop keeps reading. A return of 0
            // means the peer closed early.
            int n = raw.Read(head, got, head.Length - got);
            if (n == 0) return null;
            got += n;
        }

        if (head.AsSpan().SequenceEqual("GET "u8))
        {
            // The four bytes already read belong to the HTTP request, so they are handed to the
            // handshake.
            var socket = WebSocketHandshake.Accept(raw, head);
            return socket == null ? null : new BinaryWebSocketStream(socket);
        }

        // The four bytes are replayed in front of the stream, so the protocol reader sees them.
        return new PrefixedStream(head, raw);
    }

}
