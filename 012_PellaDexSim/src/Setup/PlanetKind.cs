namespace PellaDex.Sim.Setup;

/// <summary>A kind of planet (the immutable table data). Fields follow the loaded table.</summary>
public sealed record PlanetKind(string Key, string Name, int Like, double Weight, int Breathing, int RatingBonus);
