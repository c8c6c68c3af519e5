using PellaDex.Sim.Players;

namespace PellaDex.Sim.Commands;

/// <summary>
/// Order one fleet. <paramref name="Kind"/> picks the order; <paramref name="Target"/>,
/// <paramref name="X"/> and <paramref name="Y"/> are its arguments, and <paramref name="Replace"/>
/// says whether the order replaces the fleet's current orders.
/// </summary>
public sealed record FleetOrderCommand(int Player, int Fleet, FleetOrderKind Kind,
                                       int Target, int X, int Y, bool Replace) : Command(Player);
