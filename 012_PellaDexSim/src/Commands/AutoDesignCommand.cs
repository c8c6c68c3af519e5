/*
 * Sealed Command record holding a player, a hull number and a name, and passing Player to the base
 * record.
 */
namespace PellaDex.Sim.Commands;

public sealed record AutoDesignCommand(int Player, int Hull, string Name) : Command(Player);
