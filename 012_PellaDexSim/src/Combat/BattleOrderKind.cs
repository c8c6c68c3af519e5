namespace PellaDex.Sim.Combat;

/// <summary>
/// What one order in a battle is.
/// </summary>
public enum BattleOrderKind
{
    /// <summary>
    /// Starts at 1, so the default 0 is no order kind.
    /// </summary>
    Move = 1,
    Face,
    Target,
    Attack,
    FightersAttack,
    FightersDefend,
    RecallFighter,
    ToggleAutoLaunch,
    Horizontal,
    Vertical,
    RightDiagonal,
    LeftDiagonal,
    Retreat,
    /// <summary>An attack by a ship that rams its target.</summary>
    Suicide,
}
