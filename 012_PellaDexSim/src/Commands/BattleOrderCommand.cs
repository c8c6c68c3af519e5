/*
 * Sealed Command record holding a player and one BattleOrder value from the Combat namespace.
 */
using PellaDex.Sim.Combat;

namespace PellaDex.Sim.Commands;

public sealed record BattleOrderCommand(int Player, BattleOrder Order) : Command(Player);
