namespace PellaDex.Sim.Commands;

/// <summary>
/// Dismiss one of the player's governors, picked by <paramref name="Advisor"/>.
/// </summary>
public sealed record FireGovernorCommand(int Player, int Advisor) : Command(Player);
