using System.Net.Sockets;
using PellaDex.Net.Messages;
using PellaDex.Net.Transport;

namespace PellaDex.Net.Lobby;

/// <summary>
/// One person at a lobby: rooms are listed and joined from here until one of them starts a game.
/// </summary>
public sealed class LobbyClient : IDisposable
{
    readonly Connection _connection;
    readonly LobbyAddress _address;
    readonly List<LobbyChatMessage> _chat = [];

    /// <summary>How many chunks go out per pump, so mods flow while the game still does.</summary>
    const int ChunksPerPump = 8;

    /// <summary>
    /// Chunks already cut by Queue, waiting for Pump to send them.
    /// </summary>
    readonly Queue<ModChunkMessage> _sending = [];
    /// <summary>
    /// One stream per mod being downloaded; chunks for a key not present here are dropped.
    /// </summary>
    readonly Dictionary<string, MemoryStream> _receiving = new(StringComparer.Ordinal);
    readonly List<(string Key, byte[] Package)> _received = [];

    bool _left;
    IReadOnlyList<RoomInfo> _rooms = [];
    IReadOnlyList<RoomMember> _members = [];

    public LobbyClient(string host, int port, string name, string mods = "")
        : this(new LobbyAddress(host, port), name, mods)
    {
    }

    public LobbyClient(LobbyAddress address, string name, string mods = "")
    {
        _address = address;
        _connection = new Connection(address.Open());
        _connection.Send(new LobbyHelloMessage(NetProtocol.Version, name, mods));
    }

    /// <summary>This member's lobby id, given by the server at welcome.</summary>
    public int Member { get; private set; }

    /// <summary>The room being joined, or null while in the lobby itself.</summary>
    public RoomInfo? Room { get; private set; }

    /// <summary>Whether this member is the host of <see cref="Room" />; the host starts the games.</summary>
    public bool IsHost => Room is not null && Members.Count > 0 && Members[0].Member == Member;

    /// <summary>Why the last action was refused, or null.</summary>
    public string? Refusal { get; set; }

    /// <summary>The game about to begin, with its relay ticket inside until it has been read.</summary>
    public GameStartingMessage? Starting { get; private set; }

    public bool Connected => !_connection.Closed;

    /// <summary>
    /// The bytes of a mod this client offers, or null to refuse the request.
    /// </summary>
    public Func<string, byte[]?>? PackageFor { get; set; }

    /// <summary>Mods being received from other members, with how many bytes each has.</summary>
    public IReadOnlyList<(string Key, long Received, long Total)> Downloads =>
        [.. _receiving.Select(r => (r.Key, r.Value.Length, _totals.GetValueOrDefault(r.Key)))];

    /// <summary>Changes this member's mod list from the lobby, with no game underway.</summary>
    public void SetMods(string mods) => _connection.Send(new ModSetMessage(mods));

    /// <summary>Asks the host of this member's room for one of its mods.</summary>
    public void RequestMod(string key)
    {
        // A download that already holds bytes is left running; an entry still at zero bytes is
        // replaced and asked for again.
        if (_receiving.TryGetValue(key, out MemoryStream? pending) && pending.Length > 0)
        {
            return;
        }

        _receiving[key] = new MemoryStream();
        _connection.Send(new ModRequestMessage(key));
    }

    /// <summary>Mods received in full since the last call, named by key.</summary>
    public IReadOnlyList<(string Key, byte[] Package)> TakeMods()
    {
        // Copied before clearing, so the caller's list survives the next call.
        IReadOnlyList<(string Key, byte[] Package)> taken = _received.ToList();
        _received.Clear();
        return taken;
    }

    /// <summary>The rooms currently open, as of the last listing.</summary>
    public IReadOnlyList<RoomInfo> Rooms => _rooms;

    /// <summary>Who is in this client's room, host first.</summary>
    public IReadOnlyList<RoomMember> Members => _members;

    /// <summary>Gets anything the lobby has sent, and says whether anything arrived.</summary>
    public bool Pump()
    {
        bool received = false;
        while (_connection.TryReceive(out NetMessage? message))
        {
            received = true;
            switch (message)
            {
                case LobbyWelcomeMessage welcome:
                    Member = welcome.Member;
                    break;

                case RefusedMessage refused:
                    Refusal = refused.Reason;
                    break;

                case RoomListMessage listing:
                    _rooms = listing.Rooms;
                    break;

                // Leaving sets the room aside at once, and states still on the way from the room
                // must not put this member back into something it asked to leave.
                case RoomStateMessage state when !_left:
                    Room = state.Room;
                    _members = state.Members;
                    break;

                case RoomClosedMessage closed:
                    Room = null;
                    _members = [];
                    Refusal = closed.Reason;
                    break;

                case LobbyChatMessage chat:
                    _chat.Add(chat);
                    break;

                case GameStartingMessage starting:
                    Starting = starting;
                    break;

                // The lobby asks the host of this room for one of its mods; this client is that host,
                // and answers with the package the caller offered or with nothing.
                case ModRequestMessage asked:
                    // With no PackageFor set, or a null answer, the request goes unanswered.
                    byte[]? offered = PackageFor?.Invoke(asked.Key);
                    if (offered is not null)
                    {
                        Queue(asked.Key, offered);
                    }
                    break;

                // A large mod comes in pieces; a piece that does not line up with what has
                // arrived so far, or runs past the package's total, is ignored.
                case ModChunkMessage chunk:
                    if (_receiving.TryGetValue(chunk.Key, out MemoryStream? arriving))
                    {
                        // Example: with 16 bytes held, only a chunk at offset 16 is taken, and
                        // only if 16 plus its length stays within its total.
                        if (chunk.Offset == arriving.Length && chunk.Offset + chunk.Data.Length <= chunk.Total)
                        {
                            arriving.Write(chunk.Data);
                            _totals[chunk.Key] = chunk.Total;
                            // An empty package, total 0, completes on its one empty chunk.
                            if (arriving.Length >= chunk.Total)
                            {
                                _receiving.Remove(chunk.Key);
                                _totals.Remove(chunk.Key);
                                _received.Add((chunk.Key, arriving.ToArray()));
                            }
                        }
                    }
                    break;
            }
        }

        // A few chunks each time round goes out, so sending a mod neither stalls the rest nor
        // sends faster than the connection will take it.
        for (int sent = 0; sent < ChunksPerPump && _sending.TryDequeue(out ModChunkMessage? next); sent++)
        {
            _connection.Send(next);
        }

        return received;
    }

    /// <summary>Cut into chunks now so the pump only needs to send: an empty package is one empty chunk.</summary>
    void Queue(string key, byte[] package)
    {
        // The offset == 0 test gives an empty package its single chunk; otherwise a package of 2.5
        // × MaxData bytes becomes chunks at 0, MaxData and 2 × MaxData, the last one half full.
        for (int offset = 0; offset < package.Length || offset == 0; offset += ModChunkMessage.MaxData)
        {
            int taken = Math.Min(ModChunkMessage.MaxData, package.Length - offset);
            _sending.Enqueue(new ModChunkMessage(key, package.Length, offset, package.AsSpan(offset, taken).ToArray()));
            if (package.Length == 0)
            {
                break;
            }
        }
    }

    readonly Dictionary<string, long> _totals = new(StringComparer.Ordinal);

    /// <summary>Asks for the room list; the answer arrives on a later pump.</summary>
    public void RefreshRooms() => _connection.Send(new RoomListRequestMessage());

    /// <summary>
    /// Creates a room and becomes its host.
    /// </summary>
    public void CreateRoom(string name, string password, int maxPlayers)
    {
        // Clears the leave flag so states from the new room are accepted.
        _left = false;
        _connection.Send(new CreateRoomMessage(name, password, maxPlayers));
    }

    public void JoinRoom(int room, string password)
    {
        // Clears the leave flag so states from the joined room are accepted.
        _left = false;
        _connection.Send(new JoinRoomMessage(room, password));
    }

    public void LeaveRoom()
    {
        _left = true;
        _connection.Send(new LeaveRoomMessage());
        // Cleared locally at once rather than when the lobby answers, so the room is gone even
        // before the next pump.
        Room = null;
        _members = [];
    }

    public void SetReady(bool ready) => _connection.Send(new SetReadyMessage(ready));

    public void Say(string text) => _connection.Send(new LobbyChatMessage("", text));

    /// <summary>From the host, with every member ready: every game of the room begins together.</summary>
    public void StartGame() => _connection.Send(new StartGameMessage());

    public void Choose(SeatChoice choice) => _connection.Send(new SeatChoiceMessage(choice));

    /// <summary>From the host: changes the room's settings.</summary>
    public void SetSettings(RoomSettings settings) => _connection.Send(new RoomSettingsMessage(settings));

    public IReadOnlyList<LobbyChatMessage> TakeChat()
    {
        List<LobbyChatMessage> taken = [.. _chat];
        _chat.Clear();
        return taken;
    }

    /// <summary>
    /// Opens a second connection to the same address, introduces it to the relay as this room's
    /// <paramref name="host"/> or seat end, and hands back the connection that game will play on.
    /// </summary>
    public Connection OpenRelay(RelayTicket ticket, bool host)
    {
        // The relay hello is written straight onto the stream, making it the first frame the relay
        // sees before any Connection reads or writes.
        Stream stream = _address.Open();
        (Wire.MessageType type, byte[] payload) = Wire.MessageCodec.Encode(new RelayHelloMessage(ticket.Token, host));
        Wire.Frames.Write(stream, type, payload);
        return new Connection(stream);
    }

    public void Dispose() => _connection.Dispose();
}

/// <summary>One member at the lobby, as the lobby knows them.</summary>
internal sealed class LobbyMember(Connection connection)
{
    public Connection Connection { get; } = connection;
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Mods { get; set; } = "";
    public Room? Room { get; set; }
    public bool Ready { get; set; }
    public SeatChoice Choice { get; set; } = SeatChoice.Default;
}
