namespace PellaDex.Sim.Commands;

/// <summary>
/// Set the funding <paramref name="Value"/> for a planet.
/// </summary>
public sealed record FundingCommand(int Player, int Planet, int Value) : Command(Player);
