namespace PellaDex.Data.Tables.Tech;

/// <summary>ECM's accessors: a single strength.</summary>
public sealed record Ecm(int Strength) : TechDetails;
