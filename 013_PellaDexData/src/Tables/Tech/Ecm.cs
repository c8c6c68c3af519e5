namespace PellaDex.Data.Tables.Tech;

/// <summary>ECM's accessors (ECM.pas:18-26): a single strength.</summary>
public sealed record Ecm(int Strength) : TechDetails;
