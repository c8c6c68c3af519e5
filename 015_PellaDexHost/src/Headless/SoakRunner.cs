using System.Globalization;
using System.Security.Cryptography;
using PellaDex.Ai;
using PellaDex.Data.Tables;
using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Players;
using PellaDex.Sim.Setup;

namespace PellaDex.Host.Headless;

/// <summary>Plays a game of computer players only, without a window, and logs how it goes over a long run:
/// eliminations, wars, alliances, battles and what each empire holds.</summary>
internal static class SoakRunner
{
	/// <summary>
	/// Reports fall on ticks that are multiples of this, such as 20,000 and 40,000.
	/// </summary>
	private const int ReportEvery = 20_000;

	/// <summary>Plays the game ticks at a time, reporting how things stand every <see cref="ReportEvery"/>: the wars and
	/// alliances, how many battles so far, and what each empire is left with.</summary>
	public static int Run(string dataFolder, Replay settings, int maxTicks, TextWriter log, ModHost? mods = null)
	{
		mods ??= ModHost.None;
		GameTables tables = HeadlessRunner.Tables(dataFolder, mods, log);
		Game game = NewGame.Create(new GameSetup(
			settings.Seed, settings.Stars, settings.Players, settings.Difficulty,
			Humans: Array.Empty<HumanPlayerSetup>()), tables, new ComputerPlayer());
		mods.NewGame(game);

		int battles = 0;
		bool inCombat = false;
		int eliminated = 0;
		// Stops at maxTicks even if the game is still going. If maxTicks is already reached, no
		// step runs, but the closing report below still prints.
		while (game.Tick < maxTicks && !game.Over)
		{
			game.Step();
			// Counts only the step where combat begins, so a battle lasting many ticks adds one.
			if (game.InCombat && !inCombat)
			{
				battles++;
			}

			inCombat = game.InCombat;

			int gone = game.Players.Count(p => p.Eliminated);
			// Several players eliminated on the same tick produce a single log line.
			if (gone != eliminated)
			{
				eliminated = gone;
				log.WriteLine(string.Format(Strings.SoakEliminated, game.Tick));
			}

			// A report tick that falls during combat is skipped, not moved to a later tick.
			if (game.Tick % ReportEvery == 0 && !game.InCombat)
			{
				Report(game, battles, log);
			}
		}

		Report(game, battles, log);
		log.WriteLine(game.Over
			? string.Format(Strings.SoakOver, game.Tick)
			: string.Format(Strings.SoakNotOver, game.Tick));
		// What the mods logged over the game, each line marked with its mod's id.
		foreach (string line in mods.Messages)
		{
			log.WriteLine(line);
		}

		// Returns 0 whether or not the game ended.
		return 0;
	}

	private static void Report(Game game, int battles, TextWriter log)
	{
		int wars = 0;
		int alliances = 0;
		foreach (Player a in game.Players.Where(p => !p.Eliminated))
		{
			// Index > a.Index visits each pair of survivors once, reading only a's side of the
			// treaty.
			foreach (Player b in game.Players.Where(p => !p.Eliminated && p.Index > a.Index))
			{
				int level = a.Treaties[b.Index].Level();
				wars += level == 0 ? 1 : 0;
				// Level 200 counts as neither war nor alliance, and prints as "-".
				alliances += level is >= 4 and not 200 ? 1 : 0;
			}
		}

		log.WriteLine(string.Format(Strings.SoakTick, game.Tick, wars, alliances, battles));
		foreach (Player player in game.Players)
		{
			// Lists every other player in turn, eliminated ones too, so each column keeps its
			// place from one report to the next.
			string treaties = string.Join(" ", game.Players
				.Where(q => q != player)
				.Select(q => Level(player.Treaties[q.Index].Level())));
			log.WriteLine(string.Format(
				Strings.SoakPlayer,
				player.Index, player.Eliminated ? "out" : "in", player.Colonies.Count, player.Fleets.Count,
				player.Fleets.Sum(f => f.Ships.Count), player.KnownTechs.Count, (long)player.Money,
				player.Missions.Count, treaties));
		}
	}

	private static string Level(int level) => level switch
	{
		0 => "W",
		200 => "-",
		_ => level.ToString(CultureInfo.InvariantCulture)
	};
}
