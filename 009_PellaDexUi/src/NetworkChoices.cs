using System.Collections.Generic;
using PellaDex.Data.Tables;

namespace PellaDex.Ui;

/// <summary>Setup of a network game: the seed, generator size, opponent count, difficulty and the human seats.</summary>
public sealed record NetworkChoices(uint Seed, int Stars, int Opponents, int Difficulty, IReadOnlyList<NetworkSeat> Humans);

/// <summary>A human seat in a network game.</summary>
public sealed record NetworkSeat(string Name, int Flag, int FleetColor, RaceTemplate Species);
