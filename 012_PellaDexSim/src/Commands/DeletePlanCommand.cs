namespace PellaDex.Sim.Commands;

/// <summary>
/// Delete one of the player's saved plans, picked by <paramref name="Slot"/>.
/// </summary>
public sealed record DeletePlanCommand(int Player, int Slot) : Command(Player);
