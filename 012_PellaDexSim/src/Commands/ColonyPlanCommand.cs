/*
 * Sealed Command record holding a player, a planet number and a plan number.
 */
namespace PellaDex.Sim.Commands;

public sealed record ColonyPlanCommand(int Player, int Planet, int Plan) : Command(Player);
