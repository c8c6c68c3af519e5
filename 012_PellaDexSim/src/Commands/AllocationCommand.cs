/*
 * Immutable command record pairing a field number with a value, and passing Player on to the base
 * Command.
 */
namespace PellaDex.Sim.Commands;

public sealed record AllocationCommand(int Player, int Field, int Value) : Command(Player);
