namespace PellaDex.Sim.Commands;

/// <summary>
/// Abandons an owned planet.
/// </summary>
public sealed record AbandonCommand(int Player, int Planet) : Command(Player);
