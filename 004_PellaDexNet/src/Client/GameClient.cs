using System.IO.Compression;
using PellaDex.Net.Messages;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Setup;
using PellaDex.Net.State;

namespace PellaDex.Net.Client;

/// <summary>
/// The game's half of a connection, as the game screen's: sends what it does, takes in what the host says happened.
/// <para>
/// All of this is called from the game screen's thread; the connection's own thread delivers into it, and is the only thing touching the connection itself.
/// </para>
/// </summary>
public sealed class GameClient : IDisposable
{
    private readonly Connection _connection;
    private readonly GameTables _tables;
    /// <summary>
    /// The decoded bytes of the last state taken in; each partial state is decoded against them.
    /// </summary>
    private byte[]? _last;
    /// <summary>
    /// Set after a desync until a full state arrives; partial states are dropped meanwhile.
    /// </summary>
    private bool _awaitingSnapshot;
    private readonly List<GameNotice> _notices = [];
    /// <summary>
    /// Held until a state is taken in, then turned into notices against the game as it then stands.
    /// </summary>
    private readonly List<NoticeData> _pendingNotices = [];
    private readonly List<ChatMessage> _chat = [];
    private readonly List<SessionNewsMessage> _news = [];
    /// <summary>
    /// Flags from every state are OR'd together until taken.
    /// </summary>
    private StepEvents _events;

    public GameClient(Connection connection, GameTables tables, string name, string mods = "")
    {
        _connection = connection;
        _tables = tables;
        // Sent at once; Player stays -1 until the welcome arrives.
        connection.Send(new HelloMessage(NetProtocol.Version, name, mods));
    }

    /// <summary>Which player of the host's game this connection is; -1 until the host's welcome is taken in.</summary>
    public int Player { get; private set; } = -1;

    /// <summary>Why the host would not have it, when it did not; null until then.</summary>
    public string? Refusal { get; private set; }

    /// <summary>The local copy of the game, from the host's first state.</summary>
    public Game? Game { get; private set; }

    /// <summary>How many times the local copy and the host's disagreed.</summary>
    public int Desyncs { get; private set; }

    /// <summary>False once the host has closed down or the line has gone.</summary>
    public bool Connected
    {
        get
        {
            return !_connection.Closed;
        }
    }

    /// <summary>
    /// Takes in what the host has sent since this was last called.
    /// </summary>
    /// <returns>True when a state was taken in and <see cref="Game"/> turned over.</returns>
    public bool Pump()
    {
        bool fresh = false;

        // Drains everything queued, so several states in one call are each applied in turn.
        while (_connection.TryReceive(out NetMessage? message))
        {
            switch (message)
            {
                case WelcomeMessage welcome:
                    {
                        Player = welcome.Player;
                        break;
                    }
                case RefusedMessage refused:
                    {
                        Refusal = refused.Reason;
                        break;
                    }
                case StateMessage state:
                    {
                        // One good state among several is enough to return true.
                        fresh |= Take(state);
                        break;
                    }
                case ChatMessage chat:
                    {
                        _chat.Add(chat);
                        break;
                    }
                case SessionNewsMessage news:
                    {
                        _news.Add(news);
                        break;
                    }

                default:
                    break;
            }
        }

        return fresh;
    }

    /// <summary>
    /// Sends a command for the host to carry out.
    /// </summary>
    public void Send(Command command)
    {
        using MemoryStream file = new();
        SaveFile.Write(file, command, _tables);
        _connection.Send(new CommandMessage(file.ToArray()));
    }

    /// <summary>Says a line to everyone in the game, the speaker included.</summary>
    public void Say(string text)
    {
        // Before the welcome this speaks as player -1.
        _connection.Send(new ChatMessage(Player, text));
    }

    public void VotePause(bool yes)
    {
        // The vote goes as 1 for yes and 0 for no.
        _connection.Send(new SessionNewsMessage(SessionNews.PauseVoteCast, Player, yes ? 1 : 0));
    }

    /// <summary>
    /// Hands over the events the latest states brought, taking them away.
    /// </summary>
    public StepEvents TakeEvents()
    {
        StepEvents events = _events;
        _events = StepEvents.None;

        return events;
    }

    /// <summary>
    /// Hands over the notices the latest states brought, taking them away.
    /// </summary>
    /// <value>Every notice once, oldest first, written against the copy a state brought them in with.</value>
    public IReadOnlyList<GameNotice> TakeNotices()
    {
        List<GameNotice> notices = [.. _notices];
        _notices.Clear();

        return notices;
    }

    /// <summary>
    /// Hands over what the session has told everyone since this was last taken, taking it away.
    /// </summary>
    /// <value>Every one of them once, oldest first.</value>
    public IReadOnlyList<SessionNewsMessage> TakeNews()
    {
        List<SessionNewsMessage> news = [.. _news];
        _news.Clear();

        return news;
    }

    /// <summary>Everything said since this was last called, oldest first.</summary>
    public IReadOnlyList<ChatMessage> TakeChat()
    {
        List<ChatMessage> chat = [.. _chat];
        _chat.Clear();

        return chat;
    }

    /// <summary>
    /// Corrupts the kept state, so that the next partial state fails its check and a full one is asked for.
    /// </summary>
    public void SpoilLastState()
    {
        if (_last is not null && _last.Length > 0)
        {
            // Flips every 97th byte from an eighth of the way in. A 1000-byte state changes at
            // 125, 222 and so on up to 998, ten bytes in all.
            for (int i = _last.Length / 8; i < _last.Length; i += 97)
            {
                _last[i] ^= 0x5A;
            }
        }
    }

    /// <summary>
    /// Lets go of the connection.
    /// </summary>
    /// <remarks>The game itself is left as it last was, for whatever is shown for it after.</remarks>
    public void Dispose()
    {
        _connection.Dispose();
    }

    private bool Take(StateMessage state)
    {
        // Events and notices are gathered even from a state that is then dropped; its notices wait
        // for the next good one.
        _events |= state.Events;
        _pendingNotices.AddRange(state.Notices);

        if (!state.Full && (_last is null || _awaitingSnapshot))
        {
            // A delta on a state not there says nothing to us: our own request is on its way back for the state we lost.
            return false;
        }

        Game? copy = null;
        byte[]? bytes = null;

        try
        {
            // A full state decodes against an empty base.
            bytes = StateDiff.Decode(state.Payload, state.Length, state.Full ? [] : _last);
            using MemoryStream from = new(bytes);

            copy = SaveFile.Read(from, _tables) as Game;
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or NotSupportedException or InvalidCastException or ArgumentException or IndexOutOfRangeException or KeyNotFoundException)
        {
            copy = null;
        }

        // Checked before the merge, so a bad state never touches Game.
        if (copy is null || bytes is null || copy.Hash() != state.Hash)
        {
            Desync();

            return false;
        }

        if (Game is null)
        {
            Game = copy;
        }
        else
        {
            // Merging keeps the same Game object, so references held by the screen stay good.
            StateMerge.Into(Game, copy);
        }

        // The merged game must come out as the host's state too; otherwise a full state is asked for.
        if (Game.Hash() != state.Hash)
        {
            Desync();

            return false;
        }

        // Kept only once both hashes match, so the next partial state decodes against a known-good
        // base.
        _last = bytes;
        _awaitingSnapshot = false;
        // Notices are written against the merged game.
        _notices.AddRange(_pendingNotices.Select(n => n.ToNotice(Game)));
        _pendingNotices.Clear();

        return true;
    }

    private void Desync()
    {
        Desyncs++;
        _last = null;
        _awaitingSnapshot = true;
        // While awaiting, partial states return early, so one request stands until a full state
        // comes.
        _connection.Send(new SnapshotRequestMessage());
    }
}
