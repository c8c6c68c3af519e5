/*
 * Immutable command record holding a target, kind and level, and passing Player on to the base
 * Command.
 */
namespace PellaDex.Sim.Commands;

public sealed record AddMissionCommand(int Player, int Target, int Kind, int Level) : Command(Player);
