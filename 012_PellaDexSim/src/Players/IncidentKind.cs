namespace PellaDex.Sim.Players;

/// <summary>
/// The things a race remembers that another race did.
/// </summary>
public enum IncidentKind
{
    /// <summary>
    /// Members take implicit values from 0 in order, so moving or inserting one renumbers all after
    /// it. In each Given/Received pair, Given records the other race giving to this one, and
    /// Received records this race giving to the other.
    /// </summary>
    TradeRoutes,
    /// <summary>They offered to research with it.</summary>
    JointResearch,
    Disposition,
    /// <summary>They are stronger than it.</summary>
    Stronger,
    /// <summary>They attacked one of its enemies.</summary>
    EnemyAttacked,
    /// <summary>They attacked one of its friends.</summary>
    FriendAttacked,
    /// <summary>It caught their agent.</summary>
    SpyCaught,
    /// <summary>They took one of its colonies.</summary>
    ColonyTaken,
    /// <summary>They destroyed its ships.</summary>
    ShipDestroyed,
    /// <summary>They destroyed its structures.</summary>
    StructureDestroyed,
    /// <summary>They attacked its planets.</summary>
    PlanetAttacked,
    /// <summary>They attacked its fleets.</summary>
    FleetAttacked,
    /// <summary>They gave it ships.</summary>
    ShipsGiven,
    /// <summary>It gave them ships.</summary>
    ShipsReceived,
    /// <summary>They gave it colonies.</summary>
    PlanetsGiven,
    /// <summary>It gave them colonies.</summary>
    PlanetsReceived,
    /// <summary>They gave it technology.</summary>
    TechsGiven,
    /// <summary>It gave them technology.</summary>
    TechsReceived,
    /// <summary>They gave it credits.</summary>
    CreditsGiven,
    /// <summary>It gave them credits.</summary>
    CreditsReceived,
    /// <summary>They gave it the map.</summary>
    MapGiven,
    /// <summary>It gave them the map.</summary>
    MapReceived,
    /// <summary>They refused to trade.</summary>
    TradeRejected,
}
