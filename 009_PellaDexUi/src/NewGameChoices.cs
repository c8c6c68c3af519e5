using PellaDex.Data.Tables;

namespace PellaDex.Ui;

/// <summary>Setup of a new game: the seed, generator size, opponent count and difficulty, and the commanding player.</summary>
public sealed record NewGameChoices(uint Seed, int Stars, int Opponents, int Difficulty, string Name, int Flag, int FleetColor, RaceTemplate Species);
