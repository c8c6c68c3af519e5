using PellaDex.Sim.Players;

namespace PellaDex.Sim;

/// <summary>
/// The opposition's mind.
/// </summary>
public interface IComputerPlayer
{
    /// <summary>
    /// Think receives the game and the one player it decides for.
    /// </summary>
    void Think(Game game, Player player, int period);
}
