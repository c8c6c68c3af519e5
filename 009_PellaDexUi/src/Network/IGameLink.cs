using PellaDex.Sim;
using PellaDex.Sim.Commands;
namespace PellaDex.Ui.Network;

/// <summary>
/// The host side's attachment to a live session: what the screens talk to while a game runs.
/// Keep the network outside the view and the single-player run stays exactly what it is.
/// </summary>
public interface IGameLink
{
    /// <summary>Applies what the network delivered since the last tick, and reports a resolution when one ran.</summary>
    StepEvents? Tick(GameSession session, long now);
    /// <summary>Ships a command to the whole session, answered with its events.</summary>
    StepEvents Send(GameSession session, Command command);
    /// <summary>
    /// Notices are per session, but TakeNews and TakeChat take no session.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<GameNotice> TakeNotices(GameSession session);
    void Say(string text);
    System.Collections.Generic.IReadOnlyList<PellaDex.Net.Messages.SessionNewsMessage> TakeNews();
    void VotePause(bool yes);
    bool IsHost { get; }
    /// <summary>
    /// Each chat entry pairs a player number with its text.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<(int Player, string Text)> TakeChat();
}
