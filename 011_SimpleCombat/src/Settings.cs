using System;
using System.Collections.Generic;
using System.IO;
using PellaDex.Data.Toml;

namespace SimpleCombat;

/// <summary>
/// The mod's combat constants, read from a `.toml` file, with the documented defaults when the
/// file is absent.
/// </summary>
public sealed record Settings
{
	/// <summary>A combat round every so many base ticks. Default 5.</summary>
	public int RoundEvery { get; init; } = 5;

	/// <summary>Distance within which two opposed stacks engage. Default 50.</summary>
	public double EngageDistance { get; init; } = 50;

	/// <summary>Share of a move order's declared power left for an attack. Default 0.25.</summary>
	public double AttackShare { get; init; } = 0.25;

	/// <summary>Rate of a stack's short-range damage against small craft. Default 0.5.</summary>
	public double ShortRangeVsSmallCraft { get; init; } = 0.5;

	/// <summary>Rate of a stack's drone damage against small craft. Default 0.5.</summary>
	public double DronesVsSmallCraft { get; init; } = 0.5;

	/// <summary>Part given to the most stopped opponent rather than spread. Default 0.8.</summary>
	public double MostStopped { get; init; } = 0.8;

	/// <summary>Share of every round other weapons spend on population. Default 0.5.</summary>
	public double OtherWeaponsOnPeople { get; init; } = 0.5;

	/// <summary>Population removed per population-killing attack that hits. Default 0.02.</summary>
	public double PopulationPerAttack { get; init; } = 0.02;

	/// <summary>Population at or below which a surface stack captures. Default 0.5.</summary>
	public double CaptureAt { get; init; } = 0.5;

	/// <summary>Mines laid per minelaying unit. Default 75.</summary>
	public double MinesPerUnit { get; init; } = 75;

	/// <summary>Per-minelayer strike power each surface round. Default 0.02.</summary>
	public double MineStrikes { get; init; } = 0.02;

	/// <summary>Per-minelayer strike power dealt to a swept stack each surface round. Default 0.15.</summary>
	public double SweptStrikes { get; init; } = 0.15;

	/// <summary>Per-sweeper attenuation of a swept stack's exposure per surface round. Default 0.05.</summary>
	public double SweepRate { get; init; } = 0.05;

	/// <summary>Share of a round's hits charged to the mine net. Default 0.25.</summary>
	public double MineDamageShare { get; init; } = 0.25;

	/// <summary>Veterancy gained per combat round. Default 1.</summary>
	public int ExperiencePerRound { get; init; } = 1;

	/// <summary>Damage a round of orbital fire deals to an equal enemy stack. Default 1.5.</summary>
	public double OrbitalPower { get; init; } = 1.5;

	/// <summary>Share of orbital power lost to reload. Default 0.5.</summary>
	public double OrbitalReloadShare { get; init; } = 0.5;

	/// <summary>Approach steps a stack advances per round. Default 30.</summary>
	public double ApproachStepsPerRound { get; init; } = 30;

	/// <summary>Rounds a stack stays approaching after its last move order. Default 10.</summary>
	public int MostApproachRounds { get; init; } = 10;

	/// <summary>The documented defaults.</summary>
	public static Settings Default { get; } = new();

	/// <summary>
	/// Read `path` (a missing file supplies the defaults): the file's top-level keys, each bounded
	/// where needed, falling back to the defaults for absent or non-numeric values.
	/// </summary>
	public static Settings Read(string path)
	{
		// A missing file returns the shared Default instance itself. That is harmless only because
		// every property is init-only, so callers cannot change it.
		if (!File.Exists(path)) return Default;
		var t = TomlReader.Parse(File.ReadAllText(path));
		// TOML integers arrive as long and floats as double, so both `engage_distance = 50` and
		// `engage_distance = 50.0` are read. A string, boolean, table or any other value under a
		// known key silently gives the default rather than an error.
		static double N(Dictionary<string, object> t, string key, double fallback)
			=> t.TryGetValue(key, out var v) ? v is long i ? i : v is double d ? d : fallback : fallback;
		// Fallbacks come from the property initializers through Default, so each default is
		// written in only one place.
		var defaults = Default;
		// Only some keys are bounded; the rest pass through as written, negatives included.
		// Integer settings truncate toward zero before their floor applies, so `round_every = 2.9`
		// gives 2 and `round_every = 0.7` gives 0, then 1. Clamped examples: `most_stopped = 1.4`
		// gives 1, and `orbital_reload_share = 0` gives 0.05. Keys not named here are ignored.
		return new Settings
		{
			RoundEvery = Math.Max(1, (int)N(t, "round_every", defaults.RoundEvery)),
			EngageDistance = Math.Max(0, N(t, "engage_distance", defaults.EngageDistance)),
			AttackShare = N(t, "attack_share", defaults.AttackShare),
			ShortRangeVsSmallCraft = N(t, "short_range_vs_small_craft", defaults.ShortRangeVsSmallCraft),
			DronesVsSmallCraft = N(t, "drones_vs_small_craft", defaults.DronesVsSmallCraft),
			MostStopped = Math.Clamp(N(t, "most_stopped", defaults.MostStopped), 0, 1),
			OtherWeaponsOnPeople = N(t, "other_weapons_on_people", defaults.OtherWeaponsOnPeople),
			PopulationPerAttack = N(t, "population_per_attack", defaults.PopulationPerAttack),
			CaptureAt = N(t, "capture_at", defaults.CaptureAt),
			MinesPerUnit = N(t, "mines_per_unit", defaults.MinesPerUnit),
			MineStrikes = N(t, "mine_strikes", defaults.MineStrikes),
			SweptStrikes = N(t, "swept_strikes", defaults.SweptStrikes),
			SweepRate = N(t, "sweep_rate", defaults.SweepRate),
			MineDamageShare = N(t, "mine_damage_share", defaults.MineDamageShare),
			ExperiencePerRound = Math.Max(0, (int)N(t, "experience_per_round", defaults.ExperiencePerRound)),
			OrbitalPower = Math.Max(0, N(t, "orbital_power", defaults.OrbitalPower)),
			OrbitalReloadShare = Math.Clamp(N(t, "orbital_reload_share", defaults.OrbitalReloadShare), 0.05, 1),
			ApproachStepsPerRound = Math.Max(1, N(t, "approach_steps_per_round", defaults.ApproachStepsPerRound)),
			MostApproachRounds = Math.Max(0, (int)N(t, "most_approach_rounds", defaults.MostApproachRounds)),
		};
	}
}
