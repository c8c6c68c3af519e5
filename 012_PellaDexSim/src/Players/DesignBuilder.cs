/*
 * Builds a computer player's ship design by filling the hull's capacity in a fixed order: a star
 * drive matched to the hull type, then tactical drive, sensor, ECM, one shield, quality, optional
 * armor, fighter bays, fuel for colony ships, bombs and finally weapons by mode. Most parts get a
 * budget that is a per-type fraction of the hull capacity, rounded by Budget. Candidates come
 * either from LastKnown and LastFitting, which take the last known tech of a kind in table order,
 * or from BestScoring, which ranks by damage per reload per size. Each Design.Add recalculates the
 * design's cost, space and structure.
 */
using System;
using System.Linq;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Setup;

namespace PellaDex.Sim.Players;

/// <summary>
/// Computer player ship design (Humans.c / six-race). Port of the
/// DesignBuilding subsystem: lastSupportedTech (id scans),
/// teDesignFill (per-kind drive/tactical/sensor) and the fill/damage
/// loops of computerDesignShips.
/// </summary>
internal static class DesignBuilder
{
	/// <summary>
	/// Colony ships get quality 0 (factor 0.5 in Design's table); every other type gets quality 4
	/// (factor 2.0).
	/// </summary>
	private const int ColonyShipType = 2;
	private const int ColonyShipQuality = 0;
	private const int WarshipQuality = 4;
	/// <summary>
	/// Used as the armor budget, so any known armor is taken regardless of size.
	/// </summary>
	private const int NoSizeLimit = 99999;

	/// <summary>
	/// Builds a ship design for the player. (Original Humans.c
	/// computerDesignShips.)
	/// </summary>
	public static void Build(Game game, int type, Design design,
		Player player)
	{
		var tables = game.Tables;
		// The hull is set first because its Capacity is the basis for every budget below.
		design.SetHull(tables.Hulls[type]);
		if (player.IsAi)
			design.Name = tables.DesignNames[type + 27]; // designAutoName
		int freeCap = design.Hull.Capacity;
		int space = freeCap;

		// teDesignFill per drive rating: the last known drive the hull
		// type supports by rating.
		if (LastKnown(tables, player, TechKind.Drive,
			t => DriveFits(t, type)) is { } drive)
		{
			design.Add(drive, -1);
			// Assigned rather than subtracted because the drive is the first deduction; with no
			// fitting drive, space stays at the full capacity.
			space = freeCap - TechLevels.Size(drive, player);
		}

		// AddLastFitting returns 0 when nothing fits, leaving space unchanged. Example: capacity
		// 100 and type 0 give a tactical budget of 0.30 * 100 = 30.
		space -= AddLastFitting(design, tables, player, TechKind.Tactical,
			Budget(freeCap, Tactical[type]));
		space -= AddLastFitting(design, tables, player, TechKind.Sensor,
			Budget(freeCap, Sensor[type]));
		space -= AddLastFitting(design, tables, player, TechKind.Ecm,
			Budget(freeCap, Ecm[type]));

		int shieldBudget = Budget(freeCap, Shield[type]);
		foreach (int kind in new[]
		{
			TechKind.Shield,
			TechKind.PersonalShield,
			TechKind.HeavyShield
		})
		{
			if (LastFitting(tables, player, kind, shieldBudget) is { } shield)
			{
				design.Add(shield, -1);
				space -= TechLevels.Size(shield, player);
				// Shield kinds are tried in order, and the break keeps it to a single shield whose
				// size is deducted once.
				break;
			}
		}

		design.SetQuality(type == ColonyShipType
			? ColonyShipQuality
			: WarshipQuality);

		if (player.IsAi && type != 0 && type != ColonyShipType
			&& (type is 4 or 5 || game.Random.Next(100) + 1 < 31))
		{
			// Armor draws on no budget share, so its size can push space below the shares taken
			// from it later.
			space -= AddLastFitting(design, tables, player,
				TechKind.Armor, NoSizeLimit);
		}

		// Fighters.
		int fightersBudget = Budget(freeCap, Fighters[type]);
		// Design.Add merges repeats of the same tech and mode into one component's Count. Example:
		// type 5 with capacity 200 gets a budget of 86; bays of size 30 are added twice, leaving
		// 26.
		while (LastFitting(tables, player, TechKind.FighterBay,
			fightersBudget) is { } fighter)
		{
			design.Add(fighter, -1);
			int used = TechLevels.Size(fighter, player);
			space -= used;
			fightersBudget -= used;
		}

		if (type == ColonyShipType)
		{
			if (LastKnown(tables, player, TechKind.Fuel,
				_ => true) is { } fuel)
			{
				design.Add(fuel, -1);
				space -= TechLevels.Size(fuel, player);
			}
		}

		// Bombs.
		int bombsBudget = Budget(freeCap, Bombs[type]);
		while (BestScoring(tables, player,
			new[] { TechKind.Bomb }, bombsBudget) is { } bomb)
		{
			design.Add(bomb, 0);
			int used = TechLevels.Size(bomb, player);
			space -= used;
			bombsBudget -= used;
		}

		// Weapons.
		int rem = space;
		// Type 5 gets the whole remainder here; only the first beam in table order is used,
		// installed in mode 3.
		int energyBudget = Budget(rem, FirstEnergy[type]);
		if (tables.OfKind(TechKind.WeaponBeam).FirstOrDefault()
			is { } firstBeam && player.KnownTechs.Contains(firstBeam.Id))
		{
			while (firstBeam is not null
				&& player.KnownTechs.Contains(firstBeam.Id)
				&& TechLevels.Size(firstBeam, player) <= energyBudget)
			{
				design.Add(firstBeam, 3);
				int used = TechLevels.Size(firstBeam, player);
				rem -= used;
				energyBudget -= used;
			}
		}

		// Both mode budgets are shares of space, not of rem, so the beam fill above does not
		// shrink them; rem still tracks the overall remainder.
		rem = FillWeapons(design, tables, player,
			Budget(space, Weapons1[type]), 1, rem);
		rem = FillWeapons(design, tables, player,
			Budget(space, Weapons2[type]), 2, rem);

		if (type != ColonyShipType)
		{
			// Non-colony ships spend whatever rem is left on mode-0 weapons.
			while (BestScoring(tables, player, WeaponKinds,
				rem) is { } weapon)
			{
				design.Add(weapon, 0);
				rem -= TechLevels.Size(weapon, player);
			}
		}
	}

	private static int FillWeapons(Design design, GameTables tables,
		Player player, int budget, int mode, int rem)
	{
		// b limits this mode's own spending, while rem is the shared remainder handed back to
		// Build.
		int b = budget;
		while (BestScoring(tables, player, WeaponKinds, b) is { } weapon)
		{
			design.Add(weapon, mode);
			int used = TechLevels.Size(weapon, player);
			rem -= used;
			b -= used;
		}

		return rem;
	}

	/// <summary>
	/// The per-type budget share of a space, converted with x87
	/// rounding. (Original jmp_ComputerPlayerBestFit budget.)
	/// </summary>
	private static int Budget(int space, double fraction) =>
		X87.ToInt(space * fraction);

	/// <summary>
	/// Maps a drive's hull-class rating to the hull types it can carry; any rating other than 2, 3
	/// or 5 matches no type.
	/// </summary>
	private static bool DriveFits(TechInfo drive, int type) =>
		drive.MaxHullClass switch
		{
			2 => type <= 2,
			3 => type == 3,
			5 => type is 4 or 5,
			_ => false
		};
	/// <summary>
	/// LastOrDefault makes later table entries win over earlier ones.
	/// </summary>
	private static TechInfo? LastKnown(GameTables tables, Player player,
		int kind, Func<TechInfo, bool> test) =>
		tables.OfKind(kind).LastOrDefault(
			t => player.KnownTechs.Contains(t.Id) && test(t));
	private static TechInfo? LastFitting(GameTables tables, Player player,
		int kind, int budget) =>
		LastKnown(tables, player, kind,
			t => TechLevels.Size(t, player) <= budget);
	private static int AddLastFitting(Design design, GameTables tables,
		Player player, int kind, int budget)
	{
		if (LastFitting(tables, player, kind, budget) is not { } tech)
			return 0;
		design.Add(tech, -1);
		return TechLevels.Size(tech, player);
	}

	/// <summary>
	/// The best tech by damage-per-reload over size, with fire-control
	/// kinds weighted 1.3 and all others 0.5. (Original scoring loop.)
	/// </summary>
	private static TechInfo? BestScoring(GameTables tables,
		Player player, int[] kinds, int budget)
	{
		TechInfo? best = null;
		double bestScore = 0;
		foreach (int kind in kinds)
			foreach (var tech in tables.OfKind(kind))
			{
				int size = TechLevels.Size(tech, player);
				if (!player.KnownTechs.Contains(tech.Id) || size > budget)
					continue;
				// Original x87 loop: float64 accumulation of the four
				// damage bands, multiplied by the 0.5/1.3 factor.
				double score = (tech.Damage[3] + (double)tech.Damage[2]
					+ tech.Damage[1] + tech.Damage[0])
					/ tech.Reload / size
					* (kind == TechKind.WeaponFireControl ? 1.3 : 0.5);
				// Because of <=, ties go to the later tech in scan order. A known, fitting tech
				// scoring zero is still chosen, since bestScore starts at 0. Example: damages 4,
				// 4, 4, 0 with reload 2 and size 6 score 12 / 2 / 6 * 0.5 = 0.5.
				if (bestScore <= score)
				{
					best = tech;
					bestScore = score;
				}
			}

		return best;
	}

	/// <summary>
	/// Per-type design fill fractions (Humans.c Design Data).
	/// </summary>
	private static readonly double[] Tactical =
	{
		0.30, 0.30, 0.10, 0.30, 0.30, 0.25
	};
	/// <summary>
	/// Every fraction table is indexed by hull type 0 through 5.
	/// </summary>
	private static readonly double[] Sensor =
	{
		0.05, 0.05, 0.00, 0.05, 0.05, 0.02
	};
	private static readonly double[] Ecm =
	{
		0.05, 0.05, 0.00, 0.05, 0.05, 0.05
	};
	private static readonly double[] Shield =
	{
		0.10, 0.10, 0.00, 0.10, 0.10, 0.05
	};
	private static readonly double[] Fighters =
	{
		0.00, 0.00, 0.00, 0.00, 0.00, 0.43
	};
	private static readonly double[] Bombs =
	{
		0.00, 0.06, 0.00, 0.06, 0.06, 0.02
	};
	private static readonly double[] FirstEnergy =
	{
		0.20, 0.20, 0.00, 0.20, 0.20, 1.00
	};
	private static readonly double[] Weapons1 =
	{
		0.15, 0.15, 0.00, 0.15, 0.15, 0.00
	};
	private static readonly double[] Weapons2 =
	{
		0.15, 0.15, 0.00, 0.15, 0.15, 0.00
	};
	/// <summary>
	/// The order of these kinds decides ties in BestScoring.
	/// </summary>
	private static readonly int[] WeaponKinds =
	[
		TechKind.WeaponBeam,
		TechKind.WeaponMissiles,
		TechKind.WeaponFireControl,
		TechKind.WeaponPointDefense
	];
}
