namespace PellaDex.Sim.Commands;

/// <summary>The player's answer to a treaty proposal.</summary>
public sealed record TreatyReplyCommand(int Player, int Other, int State, int Value) : Command(Player);
