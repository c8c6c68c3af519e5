using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaDex.Sim.Players;

/// <summary>
/// A player's annual-report history series: fifty samples of the
/// year-end empire statistics, initialized to -1 (the report graphs
/// later samples zero by starting at SampleIndex + 1). (Original
/// PlayerStructure history block; recorded in EndTurnSub section 16.)
/// Unread by the rules engine; tracked so the blob layer can byte-match.
/// </summary>
public sealed class EmpireHistory
{
	/// <summary>
	/// There are ten series, one per statistic constant, each holding Samples entries that start at
	/// Empty.
	/// </summary>
	private readonly int[][] _series = Enumerable.Range(0, 10)
		.Select(_ => Enumerable.Repeat(-1, Samples).ToArray()).ToArray();

	internal void Restore(int statistic, int sample, int value)
		=> _series[statistic][sample] = value;

	/// <summary>
	/// The chart order (ReportChartStructureInGame entries 0-9):
	/// money, planets, fleet strength, population, research,
	/// production, production in shipyards, internal spying,
	/// technology, score.
	/// </summary>
	public const int Samples = 50;
	public const int Empty = -1;

	public const int Money = 0;
	public const int Colonies = 1;
	public const int FleetStrength = 2;
	public const int Population = 3;
	public const int Research = 4;
	public const int Construction = 5;
	public const int YardWork = 6;
	public const int Espionage = 7;
	public const int TechsKnown = 8;
	public const int Score = 9;

	public IReadOnlyList<int> Series(int statistic) => _series[statistic];

	/// <summary>End of turn: shift left and store.</summary>
	internal void Append(int statistic, int value)
	{
		var series = _series[statistic];
		// A non-empty last entry means the series is full: the oldest sample is dropped, the rest
		// shift left, and the new value goes last. Otherwise the value fills the first empty
		// entry.
		if (series[Samples - 1] != Empty)
		{
			Array.Copy(series, 1, series, 0, Samples - 1);
			series[Samples - 1] = value;
		}
		else
		{
			series[Array.IndexOf(series, Empty)] = value;
		}
	}

	public void AddTo(StateHash hash)
	{
		// All 500 values are hashed in statistic order, empty entries included.
		foreach (var series in _series)
			foreach (int value in series)
				hash.Add(value);
	}
}
