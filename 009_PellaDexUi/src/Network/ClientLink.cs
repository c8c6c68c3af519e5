using PellaDex.Net.Client;
using PellaDex.Net.Messages;
using PellaDex.Sim;
using PellaDex.Sim.Commands;

namespace PellaDex.Ui.Network;

/// <summary>
/// A player's link to the host's game: commands go up, the turn's events, notices, news
/// and chat come back down.
/// </summary>
public sealed class ClientLink(GameClient client) : IGameLink
{
    public GameClient Client { get; } = client;

    public StepEvents? Tick(GameSession session, long now)
    {
        bool gotEvents = Client.Pump();
        StepEvents events = Client.TakeEvents();
        // null means nothing arrived this tick. If Pump reported a message, empty events are still
        // returned rather than null.
        return gotEvents || events != StepEvents.None ? events : null;
    }

    // A client never runs a command locally: the host is the only execution engine.
    public StepEvents Send(GameSession session, Command command)
    {
        // The command's effects come back later through Tick, so nothing is reported here.
        Client.Send(command);
        return StepEvents.None;
    }

    public IReadOnlyList<GameNotice> TakeNotices(GameSession session) => Client.TakeNotices();

    public void Say(string text) => Client.Say(text);

    public IReadOnlyList<SessionNewsMessage> TakeNews() => Client.TakeNews();

    public bool IsHost => false;

    public void VotePause(bool yes) => Client.VotePause(yes);

    /// <summary>
    /// The chat is copied into (Player, Text) pairs.
    /// </summary>
    public IReadOnlyList<(int Player, string Text)> TakeChat() => [.. Client.TakeChat()
        .Select(c => (c.From, c.Text))];
}
