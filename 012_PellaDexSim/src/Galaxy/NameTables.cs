namespace PellaDex.Sim.Galaxy;

/// <summary>
/// The name tables behind new games: star names, orbit numerals and the prefix of jump points.
/// </summary>
public sealed record NameTables(
	IReadOnlyList<string> StarNames,
	IReadOnlyList<string> OrbitNumerals,
	string JumpPrefix);
