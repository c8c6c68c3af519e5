namespace PellaDex.Sim.Commands;

/// <summary>A click on the treaty dialogue for another player in a given state.</summary>
public sealed record TreatyClickCommand(int Player, int Other, int State) : Command(Player);
