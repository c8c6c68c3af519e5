using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PellaDex.Net.Messages;
using PellaDex.Net.State;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Time;

namespace PellaDex.Net.Server;

/// <summary>
///     The authoritative game, running on the host. Every player command — the host's own and each remote player's —
///     is
///     applied here and nowhere else; the clients only mirror what it decides. It applies each command to the [Game] at the
///     moment it arrives, which already orders them.
/// </summary>
public sealed class GameServer : IDisposable {
    private readonly List<RemotePlayer> _clients = [];
    private readonly ConcurrentQueue<Connection> _arriving = new();
    private readonly List<(long Tick, Command Command)> _log = [];
    private readonly List<ChatMessage> _chat = [];
    private readonly List<SessionNewsMessage> _news = [];
    private readonly string _mods;
    private readonly int _host;
    private TcpListener? _listener;
    /// <summary>
    /// Starts set so the very first Tick sends every seated player a state.
    /// </summary>
    private bool _changed = true;
    private long? _lastUpdate;
    private int? _speedSent;
    /// <summary>A proposed pause awaiting every connected human, tagged with the clock time at which it lapses.</summary>
    private (HashSet<int> Pending, long Due)? _vote;
    private long _now;
    /// <summary>Whether a pause vote is open, so the host can say it is waiting on the table.</summary>
    public bool Voting => _vote is not null;
    /// <summary>The host proposes a pause: at once solo, otherwise to the table for <see cref="PauseVoteTime"/>.</summary>
    public void RequestPause() {
        // Only live, seated remote players vote; the host's own proposal counts as its yes.
        HashSet<int> human = [.. _clients.Where(c => c.Player >= 0 && !c.Connection.Closed).Select(c => c.Player)];
        // With nobody to ask, the pause takes effect at once.
        if (human.Count == 0) { Clock.SetSpeed(0); return; }
        // A proposal made while one is open is ignored.
        if (_vote is null) {
            // The window runs from the last Tick's time, not the moment of the request.
            _vote = (human, _now + PauseVoteTime);
            Tell(new SessionNewsMessage(SessionNews.PauseVoteOpened, _host, 1), false);
        }
    }

    /// <summary>
    ///     Ends the vote. When it passed the clock also stops. Every player, and the host, is told how it ended.
    /// </summary>
    private void CloseVote(bool passed) {
        _vote = null;
        if (passed) { Clock.SetSpeed(0); }
        Tell(new SessionNewsMessage(SessionNews.PauseVoteClosed, _host, passed ? 1 : 0), true);
    }

    /// <param name="seat">The host's own seat, never offered to anyone; -1 for a server that plays no seat.</param>
    public GameServer(Game game, GameClock clock, int seat, string mods = "") {
        Game = game;
        Clock = clock;
        _host = seat;
        _mods = mods;
    }

    public Game Game { get; }
    public GameClock Clock { get; }

    /// <summary>
    ///     Every command applied since the session began, in order, each stamped with the tick it landed on.
    /// </summary>
    public IReadOnlyList<(long Tick, Command Command)> Log => _log;

    /// <summary>The remote human players with a live connection and a seat.</summary>
    public IEnumerable<int> Seated => _clients.Where(c => c.Player >= 0 && !c.Connection.Closed).Select(c => c.Player);

    /// <summary>Starts accepting remote players on <paramref name="port" />. Returns the port actually bound.</summary>
    public int Listen(int port) {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true, Name = "PellaDex server accept" }.Start(_listener);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    /// <summary>Seats a player that connected through the lobby relay rather than `Listen`.</summary>
    public void Accept(Connection connection) { _arriving.Enqueue(connection); }

    /// <summary>The host says something, and it goes to every connected player.</summary>
    public void Say(string text) { Relay(new ChatMessage(_host, Trim(text))); }

    /// <summary>What has been said since the last call — the host reads it once a frame.</summary>
    public IReadOnlyList<ChatMessage> TakeChat() {
        ChatMessage[] said = [.. _chat];
        _chat.Clear();
        return said;
    }

    /// <summary>
    ///     Applies a command that began on the host — menus and hotkeys do — through the same path as every remote one.
    /// </summary>
    public StepEvents ApplyLocal(Command command) { return Apply(command); }

    /// <summary>
    ///     Advances the game to when the clock is due, accepts anyone who has dialled in, applies what remote players
    ///     asked
    ///     for, and — at most every <see cref="UpdateInterval" /> — sends each of them the state.
    /// </summary>
    /// <returns>The step's outcome when a turn was due, otherwise `null`.</returns>
    public StepEvents? Tick(long now) {
        // The accept thread only enqueues; the client list is touched on this thread alone.
        while (_arriving.TryDequeue(out Connection? connection)) { _clients.Add(new RemotePlayer(connection)); }

        foreach (RemotePlayer client in _clients.ToList()) { Pump(client); }

        // Leavers are announced before they are removed below; a connection that never got a seat
        // goes silently.
        foreach (RemotePlayer lost in _clients.Where(c => c.Connection.Closed && c.Player >= 0).ToList()) {
            LeaveReason why = lost.Connection.Error is null ? LeaveReason.Left : LeaveReason.TimedOut;
            Tell(new SessionNewsMessage(SessionNews.PlayerLeft, lost.Player, (int)why), true);
        }

        _clients.RemoveAll(c => c.Connection.Closed);

        _now = now;
        if (_vote is { } vote) {
            // A vote ends as passed once nobody is pending, and as failed when its time runs out.
            vote.Pending.RemoveWhere(p => !_clients.Any(c => c.Player == p)); // One who dropped is not waited for.
            if (vote.Pending.Count == 0) { CloseVote(true); }
            else if (now >= vote.Due) { CloseVote(false); }
        }

        // The first pass only records the speed; later changes go to remote players.
        if (_speedSent != Clock.Speed) {
            if (_speedSent is not null) { Tell(new SessionNewsMessage(SessionNews.SpeedChanged, _host, Clock.Speed), false); }

            _speedSent = Clock.Speed;
        }

        StepEvents? events = null;
        Clock.InCombat = Game.InCombat;
        // Once the game is over the clock no longer advances it.
        if (!Game.Over && Clock.Poll(now)) {
            events = Game.Step();
            _changed = true;
        }

        // The first send is immediate; after that at most one every UpdateInterval. E.g. last send
        // at 180, now 250: 70 < 100, so it waits, and _changed stays set until it goes.
        if (_changed && (_lastUpdate is not { } last || now - last >= UpdateInterval)) {
            SendStates();
            _lastUpdate = now;
            _changed = false;
        }

        return events;
    }

    public void Dispose() {
        _listener?.Stop();
        foreach (RemotePlayer client in _clients) { client.Connection.Dispose(); }
    }

    private void Pump(RemotePlayer client) {
        while (client.Connection.TryReceive(out NetMessage? message)) {
            switch (message) {
                // A second hello from a seated player matches no case and is dropped.
                case HelloMessage hello when client.Player < 0:
                    Seat(client, hello);
                    break;
                case CommandMessage carrier when client.Player >= 0:
                    // Dropped unless it decodes, belongs to the sender's own seat and is not a
                    // cheat.
                    if (ReadCommand(carrier.Command) is { } command && command.Player == client.Player &&
                        command is not CheatCommand) {
                        Apply(command);
                    }

                    break;
                // Honoured even before seating; the next image sent is whole.
                case SnapshotRequestMessage:
                    client.LastSent = null;
                    _changed = true;
                    break;
                case SessionNewsMessage { Kind: SessionNews.PauseVoteCast } cast: {
                    // A yes removes the voter from the pending set; any other value fails the
                    // whole vote. Casts from players not pending are ignored.
                    if (client.Player >= 0 && _vote is { } vote && vote.Pending.Contains(client.Player)) {
                        if (cast.Value == 1) { vote.Pending.Remove(client.Player); }
                        else { CloseVote(false); }
                    }

                    break;
                }
                case ChatMessage said when client.Player >= 0:
                    Relay(new ChatMessage(client.Player, Trim(said.Text)));
                    break;
            }
        }
    }

    private void Seat(RemotePlayer client, HelloMessage hello) {
        // The host's seat is never offered, and a seat whose connection closed is free again.
        HashSet<int> taken = Seated.Append(_host).ToHashSet();
        List<Player> open = Game.Players.Where(p => !p.IsAi && !p.Eliminated && !taken.Contains(p.Index)).ToList();
        // A player who comes back under the same name gets their old seat if it is still open.
        Player? seat = open.FirstOrDefault(p => p.Name == hello.Name) ?? open.FirstOrDefault();

        // The first failing check gives the reason: protocol 4 only, then an exact mod string,
        // then a free seat.
        string? refused = hello.Protocol != NetProtocol.Version
            ? "The server runs another version of the game."
            : hello.Mods != _mods
                ? "The server runs another set of mods."
                : seat is null
                    ? "The game has no free seat."
                    : null;

        if (refused is not null || seat is null) {
            client.Connection.Send(new RefusedMessage(refused ?? "The game has no free seat."));
            client.Connection.Dispose();
            return;
        }

        client.Player = seat.Index;
        // Without a previous image, the first state this player receives is whole.
        client.LastSent = null;
        client.Connection.Send(new WelcomeMessage(seat.Index));
        _changed = true;
    }

    private StepEvents Apply(Command command) {
        // Stamped with the tick before the command changes the game.
        _log.Add((Game.Tick, command));
        _changed = true;
        return Game.Apply(command);
    }

    /// <summary>
    /// A payload that reads as something other than a Command also yields null; other exception
    /// types propagate.
    /// </summary>
    private Command? ReadCommand(byte[] bytes) {
        try {
            using MemoryStream source = new(bytes);
            // Loaded commands never carry an AI or extra mod assemblies.
            return SaveFile.Read(source, Game.Tables, null, []) as Command;
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or NotSupportedException) {
            // A malformed command is dropped.
            return null;
        }
    }

    /// <summary>Sends a full image to everyone who has none, and each one its own diff against what it has.</summary>
    private void SendStates() {
        List<RemotePlayer> clients = _clients.Where(c => c.Player >= 0 && !c.Connection.Closed).ToList();
        if (clients.Count == 0) { return; }

        // Each player's events and notices are their own; they are taken before the image is made.
        Dictionary<RemotePlayer, (StepEvents Events, NoticeData[] Notices)> news = clients.ToDictionary(
            c => c,
            c => {
                // Indexed by seat, so seat numbers must match positions in Game.Players.
                Player mine = Game.Players[c.Player];
                return (Game.TakeEvents(mine), Game.TakeNotices(mine).Select(n => NoticeData.Of(n, Game)).ToArray());
            });

        byte[] full;
        using (MemoryStream writer = new()) {
            SaveFile.Write(writer, Game, Game.Tables, null);
            full = writer.ToArray();
        }

        // One hash for the whole table, sent with each player's diff.
        ulong hash = Game.Hash();
        foreach (RemotePlayer client in clients) {
            bool first = client.LastSent is null;
            // A first image is diffed against nothing, and the flag tells the client so.
            byte[] diff = StateDiff.Encode(full, client.LastSent ?? []);
            (StepEvents events, NoticeData[] notices) = news[client];
            client.Connection.Send(new StateMessage(Game.Tick, hash, first, full.Length, diff, events, notices));
            // Kept as the base for this player's next diff.
            client.LastSent = full;
        }
    }

    /// <summary>
    ///     Everything reported about the roster since the last call — the host reads it once a frame, as [TakeChat].
    /// </summary>
    public IReadOnlyList<SessionNewsMessage> TakeNews() {
        SessionNewsMessage[] news = [.. _news];
        _news.Clear();
        return news;
    }

    /// <summary>
    ///     Tells every seated player, and the host too when <paramref name="includeHost" /> is set — which it is not for
    ///     news that began with the host.
    /// </summary>
    private void Tell(SessionNewsMessage news, bool includeHost) {
        Broadcast(news);
        if (includeHost) { _news.Add(news); }
    }

    /// <summary>
    ///     Puts a line to every seated player, its sender included, and keeps it for the host.
    /// </summary>
    private void Relay(ChatMessage line) {
        // A line that is empty after trimming is not sent or kept.
        if (line.Text.Length == 0) { return; }

        Broadcast(line);
        _chat.Add(line);
    }

    /// <summary>Chat is drawn over the game, so a line is kept short whoever wrote it.</summary>
    public const int MaxChat = 200;

    /// <summary>
    /// Whitespace goes first, then the cut: 250 characters become the first 200.
    /// </summary>
    private static string Trim(string text) {
        text = text.Trim();
        return text.Length <= MaxChat ? text : text[..MaxChat];
    }

    private void Broadcast(NetMessage message) {
        foreach (RemotePlayer client in _clients.Where(c => c.Player >= 0)) { client.Connection.Send(message); }
    }

    private void AcceptLoop(object? state) {
        TcpListener listener = (TcpListener)state!;
        try {
            // Runs until Dispose stops the listener.
            while (true) { _arriving.Enqueue(Connection.Accept(listener.AcceptTcpClient())); }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) {
            // The listener was stopped, which is how the host stops waiting for more guests.
        }
    }

    /// <summary>How often players are sent the game, once it has changed.</summary>
    public const int UpdateInterval = 100;

    /// <summary>
    ///     How long the table has, once a proposal is made, to agree with the host.
    /// </summary>
    public const int PauseVoteTime = 30000;
}
