namespace PellaDex.Sim.Combat;

/// <summary>
/// One order given in a battle turn.
/// </summary>
public sealed record BattleOrder(
    BattleOrderKind Kind,
    int BattleId,
    int TargetId,
    int OrbitalId,
    int X,
    int Y,
    IReadOnlyList<int> ShipIds);
