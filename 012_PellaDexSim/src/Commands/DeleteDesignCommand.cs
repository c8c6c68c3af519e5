/*
 * Sealed Command record holding a player and a slot number, and passing Player to the base record.
 */
namespace PellaDex.Sim.Commands;

public sealed record DeleteDesignCommand(int Player, int Slot) : Command(Player);
