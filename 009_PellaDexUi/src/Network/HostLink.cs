using PellaDex.Net.Messages;
using PellaDex.Net.Server;
using PellaDex.Sim;
using PellaDex.Sim.Commands;

namespace PellaDex.Ui.Network;

/// <summary>
/// The host's link to the game: the server is ticked and runs the local commands, and the
/// host's own events are added to those it reports.
/// </summary>
public sealed class HostLink(GameServer server) : IGameLink
{
    public GameServer Server { get; } = server;

    public StepEvents? Tick(GameSession session, long now)
    {
        StepEvents? remote = Server.Tick(now);
        // A null from the server means no step ran. Otherwise the host's own events for its player
        // are added to the remote ones.
        return remote is null ? null : remote.Value | session.Game.TakeEvents(session.Local);
    }

    public StepEvents Send(GameSession session, Command command) =>
        Server.ApplyLocal(command) | session.Game.TakeEvents(session.Local);

    /// <summary>
    /// Notices come straight from the game for the local player, not through the server.
    /// </summary>
    public IReadOnlyList<GameNotice> TakeNotices(GameSession session) => session.Game.TakeNotices(session.Local);

    public void Say(string text) => Server.Say(text);

    public IReadOnlyList<SessionNewsMessage> TakeNews() => Server.TakeNews();

    public bool IsHost => true;

    public void VotePause(bool yes)
    {
        // A host does not vote.
    }

    /// <summary>
    /// The chat is copied into (Player, Text) pairs, the same as the client.
    /// </summary>
    public IReadOnlyList<(int Player, string Text)> TakeChat() => [.. Server.TakeChat().Select(c => (c.From, c.Text))];
}
