namespace PellaDex.Sim.Players;

/// <summary>
/// Tech levels and the per-player scaling of a tech's size, cost, research cost and build cost.
/// </summary>
public static class TechLevels
{
	// The highest level; the cube root is searched in 0..TableTop.
	private const int TableTop = 304;

	/// <summary>The integer cube root of <paramref name="value"/>, at most <see cref="TableTop"/>; 0 for negative values.</summary>
	public static int Level(long value)
	{
		if (value < 0) return 0;
		int low = 0, high = TableTop;
		while (low < high)
		{
			// Rounding mid up lets low = mid always make progress; with (low + high) / 2 the loop
			// would never end once high = low + 1.
			var mid = (low + high + 1) / 2;
			// The cube is taken in long to match value; Level(27) is 3 and Level(26) is 2.
			if ((long)mid * mid * mid <= value) low = mid; else high = mid - 1;
		}
		return low;
	}

	/// <summary>The tech's size, scaled for the player.</summary>
	public static int Size(TechInfo tech, Player player) => Scaled(tech, tech.Size, player);

	/// <summary>The tech's cost, scaled for the player.</summary>
	public static int Cost(TechInfo tech, Player player) => Scaled(tech, tech.Cost, player);

	/// <summary>The research cost by the species' rating of the tech's research field: rating -1
	/// multiplies it by 125%, rating 1 by 75%, anything else by 100%.</summary>
	public static int ResearchCost(TechInfo tech, Player player)
	{
		if (player is null) return tech.ResearchCost;
		// ResearchLevels is indexed by the research field, so the field must be a valid index into
		// it.
		var scale = player.Species.ResearchLevels[tech.ResearchField] switch { -1 => 125, 1 => 75, _ => 100 };
		// Integer division truncates: a cost of 10 at 75% gives 7.
		return tech.ResearchCost * scale / 100;
	}

	/// <summary>The build cost: 80% for the AkHo on class ids 6009 and 6010, 100% otherwise.</summary>
	public static int BuildCost(TechInfo tech, Player player)
	{
		var scale = (player?.Species.Is(Species.AkHo) == true && tech.ClassId is 6009 or 6010) ? 80 : 100;
		return tech.BuildCost * scale / 100;
	}

	/// <summary>Cost and Size shared: class id 6010 is never scaled; otherwise the value is scaled by
	/// the tech's level against the player's research level, between 50% and 100%.</summary>
	private static int Scaled(TechInfo tech, int value, Player player)
	{
		if (player is null || tech.ClassId == 6010) return value;
		// With d = tech level minus player level, the scale is (d + 215) * 5: d = -15 or more
		// gives 100%, d = -35 gives 900 (90%), and d = -115 or less gives 50%.
		var scale = (Level(tech.ResearchCost) - Level(player.ResearchTotal) + 215) * 5;
		scale = Math.Clamp(scale, 500, 1000);
		// Truncated per‰: a value of 75 at a scale of 900 gives 67.
		return value * scale / 1000;
	}
}
