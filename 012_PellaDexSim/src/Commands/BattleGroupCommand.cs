/*
 * Sealed Command record holding a player, a Ships array and a group number. Record equality
 * compares Ships by reference, not by its contents.
 */
namespace PellaDex.Sim.Commands;

public sealed record BattleGroupCommand(int Player, int[] Ships, int Group) : Command(Player);
