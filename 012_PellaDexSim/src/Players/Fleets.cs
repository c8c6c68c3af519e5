namespace PellaDex.Sim.Players;

/// <summary>
/// What an order of a fleet is.
/// </summary>
public enum FleetOrderKind
{
    Move = 1,
    ToggleIntercept,
    Colonize,
    Attack,
}

/// <summary>
/// What a fleet is doing in its system.
/// </summary>
public enum FleetMode
{
    /// <summary>
    /// None is 0, so an unset mode defaults to it.
    /// </summary>
    None,
    Colonize,
    Attack,
}
