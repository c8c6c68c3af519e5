/*
 * Sealed Command record holding a player and a mission number, and passing Player to the base
 * record.
 */
namespace PellaDex.Sim.Commands;

public sealed record CancelMissionCommand(int Player, int Mission) : Command(Player);
