namespace PellaDex.Sim;

/// <summary>
/// The cheats the debug build answers to.
/// </summary>
public enum Cheat
{
    /// <summary>
    /// Members carry no explicit values, so their order sets their numbers.
    /// </summary>
    GiveLotsOfMoney,
    BuildAll,
    /// <summary>Kills the player.</summary>
    KillPlayer,
    /// <summary>All technology.</summary>
    ResearchAll,
    EspionageSucceeded,
    MoreShips,
    ColonizeSectors,
    ExploreAll,
    PlanetCombat,
    FleetCombat,
    SpecialTest,
}
