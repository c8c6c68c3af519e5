namespace PellaDex.Sim.Setup;

/// <summary>One saved design: its name, hull, quality and parts.</summary>
public sealed record DesignTemplate(string Name, int Hull, int Quality, IReadOnlyList<(int Tech, int Slot, int Count)> Parts);

/// <summary>What a game is built on, fixed before its first tick: the seed, the number of stars,
/// the player count, the difficulty and the human players.</summary>
public sealed record GameSetup(
  uint Seed,
  int StarCount,
  int TotalPlayers,
  int Difficulty,
  IReadOnlyList<HumanPlayerSetup> Humans);
