/*
 * Sealed Command record holding a player, From and To numbers, and a name.
 */
namespace PellaDex.Sim.Commands;

public sealed record CopyPlanCommand(int Player, int From, int To, string Name) : Command(Player);
