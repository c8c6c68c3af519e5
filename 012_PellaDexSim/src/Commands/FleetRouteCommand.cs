namespace PellaDex.Sim.Commands;

using PellaDex.Sim.Players;

/// <summary>
/// Point a fleet at a star, optionally splitting the vehicles in <paramref name="SplitOff"/> off.
/// <paramref name="Kind"/> is how the fleet gets there, and <paramref name="Replace"/> says whether
/// the route replaces the fleet's current orders.
/// </summary>
public sealed record FleetRouteCommand(int Player, int Fleet, int Star, FleetOrderKind Kind,
                                       bool Replace, int[] SplitOff) : Command(Player);
