namespace PellaDex.Sim;

/// <summary>
/// A mod's rating of a colony: its attack strength and its durability. Null where no mod rates one.
/// </summary>
public sealed record ColonyRating(int Attack, int Defense);
