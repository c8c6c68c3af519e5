namespace PellaDex.Data.Tables.Tech;

/// <summary>The fleet's drive within a star system: the velocity it makes, and its fuel
/// usage.</summary>
public sealed record StarDrive(
        int Speed,
        byte FuelUsage) : TechDetails;
