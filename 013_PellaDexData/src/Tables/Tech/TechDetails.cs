namespace PellaDex.Data.Tables.Tech;

/// <summary>The kind-specific portion of a technology record — what a star's, a planet's
/// or a ship's technology does, and how much of it there is.</summary>
public abstract record TechDetails;
