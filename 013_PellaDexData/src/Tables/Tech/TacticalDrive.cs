namespace PellaDex.Data.Tables.Tech;

/// <summary>The fleet's engines within combat — combat velocity and the defensive
/// modifier every ship of that fleet carries.</summary>
public sealed record TacticalDrive(
        int CombatSpeed,
        short DefenseBonus) : TechDetails;
