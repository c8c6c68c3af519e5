namespace PellaDex.Sim;

/// <summary>
/// The defects of the original game this build corrects, one flag each.
/// </summary>
[Flags]
public enum Fixes
{
    /// <summary>
    /// Each fix is its own bit, so any set combines with |; None turns all off.
    /// </summary>
    None = 0,
    ComputerKeepsShips = 1 << 0,
    ScrapUnderWork = 1 << 1,
    ShipyardOverflow = 1 << 2,
    FleetsJoinBattles = 1 << 3,
    PlanetBattleSides = 1 << 4,
    ShotsHitPlanets = 1 << 5,
    ShotsLeadTrue = 1 << 6,
    ExperienceOnce = 1 << 7,
    OwnYardRefits = 1 << 8,
    ColonizeNeedsShip = 1 << 9,
    TradeKeepsAllShips = 1 << 10,
    StrangersIndifferent = 1 << 11,
}
