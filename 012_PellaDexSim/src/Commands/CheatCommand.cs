/*
 * Sealed Command record holding a player and a Cheat value, and passing Player to the base record.
 */
namespace PellaDex.Sim.Commands;

public sealed record CheatCommand(int Player, Cheat Cheat) : Command(Player);
